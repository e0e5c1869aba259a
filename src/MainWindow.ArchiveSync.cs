/*
 * Handles the archive sync side of the main window. It toggles a device's send permission on the
 * server and refreshes the archive lease, rebuilding the server claims that control menu
 * visibility and archive access. It also probes a LAN data host over TLS with a client
 * certificate, and builds and updates the LAN mailbox controls. RefreshArchiveLeaseAsync hands
 * back any in-flight refresh, so callers join one request, and a 40-second timer drives it in the
 * background. Most methods read _advancedArchiveServerClaims, so IsVerifiedArchivePrimary and the
 * LAN controls depend on it being current. LAN status reads run off the UI thread and are dropped
 * if the mailbox changed meanwhile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using talrorix.Utils;
using WinForms = System.Windows.Forms;
using Alignment = System.Windows.HorizontalAlignment;
using Brushes = System.Windows.Media.Brushes;
using ButtonStyle = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using FontFamily = System.Windows.Media.FontFamily;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Label = System.Windows.Controls.Label;
using LineBreak = System.Windows.Documents.LineBreak;
using Paragraph = System.Windows.Documents.Paragraph;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Run = System.Windows.Documents.Run;
using TextBox = System.Windows.Controls.TextBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Vector = System.Windows.Vector;
using Window = System.Windows.Window;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;
using WpfSize = System.Windows.Size;

namespace talrorix
{
    public partial class MainWindow : Window
    {
        private async void BtnArchiveToggleSend_Click(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the device row; a click from any other sender or from an
            // unbound button is ignored.
            ArchiveDeviceRow row = (sender as Button)?.DataContext as ArchiveDeviceRow;
            if (row == null) return;
            // The view flag is passed through unchanged and the send flag is inverted, so each
            // click toggles only the send permission.
            await SaveArchiveDeviceSettingsAsync(row, row.ViewEnabled, !row.SendEnabled);
        }
        private async Task SaveArchiveDeviceSettingsAsync(ArchiveDeviceRow row, bool view, bool send)
        {
            // Returns silently while another save is running, when the user can't manage policies,
            // for the primary device, or once _archiveSyncViewExpiresUtc has passed. The busy flag
            // keeps repeated clicks from posting overlapping changes.
            if (_archivePolicySaveBusy || !_canManageArchivePolicies || row.IsPrimary || DateTime.UtcNow >= _archiveSyncViewExpiresUtc) return;
            _archivePolicySaveBusy = true;
            try
            {
                Dictionary<string,string> payload = GetArchiveSyncBasePayload();
                payload[ "hwid" ] = row.Hwid;
                payload[ "archive_view_remote" ] = view ? "1" : "0";
                payload[ "archive_sync_send" ] = send ? "1" : "0";
                // The row's settings version travels with the change and is formatted with the
                // invariant culture so no locale separators appear.
                payload[ "version" ] = row.SettingsVersion.ToString( CultureInfo.InvariantCulture );
                Dictionary<string,object> result = await ApiService.PostAsync( "/api/admin/device_settings", payload );
                // Success requires the reply's status to be exactly "success"; a null reply counts
                // as failure.
                bool success = result != null && GetDictString( result, "status" ) == "success";
                // The device list and lease are reloaded whether or not the save succeeded, so
                // rows show the server's state. The forced lease refresh skips the display cache.
                await LoadArchiveDevicesAsync( );
                await RefreshArchiveLeaseAsync(true);
                if( TxtArchivePolicyStatus != null ) TxtArchivePolicyStatus.Text = success ? " ШŞЩ†ШžЫŚũ…ШŠŚŚ ЩЩˆШąЫŚ Ъ¬Эو ШŞШŤЫŚЫąŰ± Ы°ЩˆШ°Ьنши." : "ШŞЩ†ШžЫŚũ…ШŠŚŚ ШąЫŚШŠŰŠŰŚ Ы° Ы° ШłШ±Щ?ЩˆШŤ ЩЩˆШ§Э ŰŚŰŚЩˆЬبŰŚ Ы´ШŻ.";
            }
            catch
            {
                if( TxtArchivePolicyStatus != null ) TxtArchivePolicyStatus.Text = "Ш·Ш§ЫŚЫŚ Ы¨ ŰżЩ†ШŞŰŠШŹŰŚЪ¯Ыś ШłШ±Щ?ЩˆШŤ ЩЩˆШ§Э ЩЩˆШŻ.";
            }
            finally { _archivePolicySaveBusy = false; UpdateArchivePolicyEditor(); }
        }
        private void UpdateArchiveMenuVisibility()
        {
            Button button;
            // The files menu is hidden when not authenticated, or when the claims carry
            // archive_view_remote and it is false; a claims set without that key leaves the menu
            // visible.
            if( _menuButtons != null && _menuButtons.TryGetValue( "files", out button ))
                button.Visibility = !IsAppAuthenticated || (_advancedArchiveServerClaims.ContainsKey( "archive_view_remote" ) && !ArchiveFlag( _advancedArchiveServerClaims, "archive_view_remote" )) ?  Visibility.Collapsed :  Visibility.Visible;
        }
/// <summary>
/// Claims count as fresh only when all of these hold: full_admin with can_sync, a lease end more
/// than 15 seconds ahead, and a primary heartbeat less than 40 seconds old. For example, a lease
/// ending 10 seconds from now fails the margin and forces a refresh. A date that doesn't parse in
/// round-trip form also fails.
/// </summary>
private bool ArchiveLeaseDisplayCacheValid()
{
    DateTime leaseUntil;
    DateTime heartbeat;
    return ArchiveFlag(_advancedArchiveServerClaims, "can_sync") &&
           GetDictString(_advancedArchiveServerClaims, "admin_role") == "full_admin" &&
           DateTime.TryParse(GetDictString(_advancedArchiveServerClaims, "archive_lease_until"), null, DateTimeStyles.RoundtripKind, out leaseUntil) &&
           leaseUntil.ToUniversalTime() > DateTime.UtcNow.AddSeconds(15) &&
           DateTime.TryParse(GetDictString(_advancedArchiveServerClaims, "archive_primary_heartbeat"), null, DateTimeStyles.RoundtripKind, out heartbeat) &&
           heartbeat.ToUniversalTime() > DateTime.UtcNow.AddSeconds(-40);
}

/// <summary>
/// A refresh still running is returned instead of starting a second one, so force skips only the
/// cache check, never the join. When the cache is valid, an already completed task is returned.
/// </summary>
private Task RefreshArchiveLeaseAsync(bool force = false)
{
    if (_archiveLeaseRefreshTask != null && !_archiveLeaseRefreshTask.IsCompleted) return _archiveLeaseRefreshTask;
    if (!force && ArchiveLeaseDisplayCacheValid()) return Task.FromResult(0);
    return _archiveLeaseRefreshTask = RefreshArchiveLeaseCoreAsync();
}

private void CancelArchiveLeaseRequest()
{
    // Cancels only the request currently running; with no request in flight the field is null and
    // nothing happens.
    if (_archiveLeaseRequestStop != null) _archiveLeaseRequestStop.Cancel();
}

private async Task RefreshArchiveLeaseCoreAsync()
{
    // Skips the refresh when one is already busy, the app isn't authenticated, or no mobile number
    // is set.
    if( _archiveLeaseBusy || !IsAppAuthenticated || String.IsNullOrWhiteSpace( UserMobile )) return;
    _archiveLeaseBusy = true;
    // The token source is stored in the field so CancelArchiveLeaseRequest can reach it, and kept
    // locally so finally disposes this same instance.
    var requestStop = _archiveLeaseRequestStop = new CancellationTokenSource();
    try
    {
        await SystemUtils.PrepareHardwareIdentityAsync().ConfigureAwait(true);

        string requestedMobile = UserMobile;
        // The session token is captured before posting so it can be compared after the reply
        // arrives.
        string requestedSession = await Task.Run(() => LoginManager.GetServerSessionToken(), requestStop.Token).ConfigureAwait(true);
        Dictionary<string,object> result = await ApiService.PostAsync( "/api/admin/archive_lease", GetArchiveSyncBasePayload(), requestStop.Token ).ConfigureAwait(true);
        // A no_session reply triggers one retry against the device_policy endpoint, and that reply
        // replaces the lease reply for all checks below.
        if( result != null && GetDictString( result, "message" ) == "no_session" )
        {
            App.WriteStartupDiagnostic("archive_lan_session_heal_start", null);
            result = await ApiService.PostAsync( "/api/admin/device_policy", GetArchiveSyncBasePayload(), requestStop.Token ).ConfigureAwait(true);
        }

        // If the user logged out, the mobile changed, or the session token changed during the
        // awaits, the reply is discarded so it can't overwrite claims belonging to a newer login.
        bool sameSession = IsAppAuthenticated && UserMobile == requestedMobile &&
            await Task.Run(() => LoginManager.GetServerSessionToken(), requestStop.Token).ConfigureAwait(true) == requestedSession;
        if( !sameSession ) return;

        // An error status, login_required, or an anonymous_not_allowed: message tears down the LAN
        // runtime, remote view, replica choice and archive session. The claims are left holding
        // only role anonymous, which hides archive features.
        if( result != null && (GetDictString( result, "status" ) == "error" || GetDictString( result, "message" ) == "login_required" || GetDictString( result, "message" ).StartsWith( "anonymous_not_allowed:", StringComparison.Ordinal )))
        {
            StopArchiveLanRuntime();
            _archiveRemoteView = false;
            _archiveSelectedReplicaRoot = String.Empty;
            InvalidateAdvancedArchiveSession();
            _advancedArchiveServerClaims.Clear();
            _advancedArchiveServerClaims[ "role" ] = "anonymous";
            SetAdvancedArchiveAvailability(false);
            SetAdvancedArchiveStatus("ШŻШłШȘШąШłЫŚ ЫŚЩˆЩ±Ыł ЩÖŰŚШŞШYZ bu โ€” Ыł Ъ©ЫŚШŻ Ш§ШŞШ­Ш§ШŻ ЩЩŕШ§Щ?ЩŠŮ¨\u202cЩ ЩŠЩ Щي Щ ЫD KycQV ШŞЩˆŪŚЩŠŪŚ ... Э ЩˆЫŚЩ? ŰŹŮ¨\u202cЫŚШŠŪŚ ШŻ Э Э´ШŞЩ‡Э Ш§Ъ? ШŞЩ? Щˆ ش Ы Э ЩÖШŞЩ† Э ЩÖлن Ы¬Э˜ЪŠЩ­ ŰŚ Ы³ Ъ©ЫŚШŻЫg ЩШą (Щ§Ы° ـ W9) Э Щˆ Э Ш§ЩŠŮŠ Э Ш®ŪŚ(Э¸بـt SX) Э¸Ь ЩˆШŹ Ш™ Ьو Э° سدŚ! Э Ъژ ШŻب Щžو Ы± Playback ЩÜШŞШšШŚШŹ Ч­Ш§Ы¨.", true);
                return;
        }
        // Any other non-success reply, or a null one, leaves the existing claims untouched.
        if( result == null || GetDictString( result, "status" ) != "success" ) return;
        // The claims are rebuilt from scratch on each successful refresh. Only "adaa_"-prefixed
        // keys, the listed names and ArchiveLeaseClaimKeys survive, and any other key in the reply is discarded.
        _advancedArchiveServerClaims = result
            .Where( pair => pair.Key.StartsWith("adaa_", StringComparison.Ordinal) || pair.Key == "role" || pair.Key == "sync_role" || pair.Key == "can_sync" || pair.Key == "archive_view_remote" || pair.Key == "archive_lease_until" || ArchiveLeaseClaimKeys.Contains( pair.Key ) )
            .ToDictionary( pair => pair.Key, pair => pair.Value, StringComparer.Ordinal );
        // The menu and LAN authority are updated from the new claims before authorization is
        // resolved, so they reflect the reply even if resolution then fails.
        UpdateArchiveMenuVisibility();
        UpdateLocalArchiveLanAuthority();
        App.WriteStartupDiagnostic("archive_lease_refresh code=" + GetAdvancedArchiveAuthorizationFailureCode(), null);
        ArchiveSecurityContext resolved;
        string error;
        // When the claims don't resolve to a security context, the archive is closed and the
        // resolver's error is shown.
        if( !ArchiveAuthorizationResolver.TryResolve( IsAppAuthenticated, _advancedArchiveServerClaims, out resolved, out error ) )
        {
            _archiveRemoteView = false;
            InvalidateAdvancedArchiveSession();
            SetAdvancedArchiveAvailability(false);
            ShowVerifiedOfficeWithoutArchiveAuthority();
            SetAdvancedArchiveStatus(error, true);
            return;
        }
        ArchiveSecurityContext context = RestrictArchiveViewContext(resolved);
        bool sessionOpen = (_archiveRemoteView || _advancedArchiveSecurityContext != null);
        // If a session is already open and its context accepts renewal under the same authority,
        // only the fingerprint key is refreshed. The open archive stays available without a
        // reload.
        if (sessionOpen && _advancedArchiveSecurityContext != null && _advancedArchiveSecurityContext.TryRenewSameAuthority(context))
        {
            _advancedArchiveContextKey = _advancedArchiveSecurityContext.SessionFingerprint;
            SetAdvancedArchiveAvailability(true);
            return;
        }
        // A device that isn't the verified primary but is allowed remote view switches to
        // read-only remote view using the new context.
        if( !IsVerifiedArchivePrimary() && ArchiveFlag( _advancedArchiveServerClaims, "archive_view_remote" ) )
        {
            InvalidateAdvancedArchiveSession();
            _archiveRemoteView = true;
            _advancedArchiveSecurityContext = context;
            ApplyArchiveReadOnlyControls();
            return;
        }
        // Otherwise this is the local path: the session is reset, and the archive is reloaded only
        // if its page was requested and becomes ready, with documents listed from index 0.
        _archiveRemoteView = false;
        InvalidateAdvancedArchiveSession();
        if( _archivePageRequested && await EnsureAdvancedArchiveReadyAsync() )
        {
            LoadAdvancedArchiveCatalog();
            RefreshAdvancedArchiveDashboard();
            RefreshAdvancedArchiveDocuments(0);
        }
    }
    catch
    {
        // Any failure, cancellation included, is only logged; claims and session state stay as
        // they were before the failing step.
        App.WriteStartupDiagnostic("archive_lease_refresh_failed", null);
    }
    finally
    {
        _archiveLeaseBusy = false;
        // The field is cleared only if it still holds this request's source, so a newer request's
        // source is never removed.
        if (ReferenceEquals(_archiveLeaseRequestStop, requestStop)) _archiveLeaseRequestStop = null;
        requestStop.Dispose();
    }
}

private void StartArchiveLeaseRefresh()
{
    // Only one timer is ever created; later calls do nothing.
    if (_archiveLeaseTimer != null) return;
    _archiveLeaseTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(40) };
    _archiveLeaseTimer.Tick += async (s, e) =>
    {
        // Each tick forces a refresh when background refresh is wanted. A refresh already running
        // is joined rather than duplicated.
        if (ShouldRefreshArchiveLeaseInBackground())
            await RefreshArchiveLeaseAsync(true).ConfigureAwait(true);
    };
    _archiveLeaseTimer.Start();
}

private bool ShouldRefreshArchiveLeaseInBackground()
{
    // Background refresh is wanted only when authenticated and either the archive page was opened
    // or a LAN configuration exists.
    return IsAppAuthenticated && (_archivePageRequested || _archiveLanConfiguration != null);
}
private async Task ProbeArchiveLanDataHostAsync()
        {
            RefreshAdvancedArchiveLanStatus();
            // The LAN host comes from an environment variable; without one, a status message is
            // shown and the probe stops.
            string host = Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_HOST");
            if (String.IsNullOrWhiteSpace(host)) { if (TxtAALanDataStatus != null) TxtAALanDataStatus.Text = "himalayan Ы° Ш§ЩŠŮ¨ Ps2 Ы° 9858." ; return; }
            if (!IsAppAuthenticated) return;
            // The lease is refreshed first (served from cache if still valid) so the request uses
            // current claims. The UI generation is captured to detect a page change during the
            // probe.
            await RefreshArchiveLeaseAsync(); int generation = _advancedArchiveUiGeneration;
            // A missing port variable becomes "0", and a non-numeric one throws into the catch.
            // The client certificate is the My-store entry whose normalized thumbprint matches and
            // that has a private key. A copy of it is used and disposed. The status text is
            // written only if the generation is unchanged and the user is still authenticated.
            try { ArchiveLanDataRequestContext request=ArchiveLanClientSession.Create(_advancedArchiveServerClaims,GetArchiveSyncHwid()); int port=Int32.Parse(Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_DATA_PORT")??"0",CultureInfo.InvariantCulture); string certThumb=ArchiveLanCertificateValidator.Normalize(Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_CERT_THUMBPRINT")); StoreLocation location=Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_CERT_LOCATION")=="LocalMachine"?StoreLocation.LocalMachine:StoreLocation.CurrentUser; using(X509Store store=new X509Store(StoreName.My,location)){store.Open(OpenFlags.OpenExistingOnly); X509Certificate2 found=store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c=>ArchiveLanCertificateValidator.Normalize(c.Thumbprint)==certThumb&&c.HasPrivateKey); if(found==null)throw new InvalidOperationException("Unexpected LAN data certificate is unavailable."); using(X509Certificate2 certificate=new X509Certificate2(found)){ArchiveLanDataTlsClient client=new ArchiveLanDataTlsClient(host,port,5000,certificate,Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_LEAF_THUMBPRINT"),Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_CERT_SUBJECT"));ArchiveLanDataServiceStatus status=await Task.Run(()=>client.GetStatus(request));if(generation!=_advancedArchiveUiGeneration||!IsAppAuthenticated)return; if(TxtAALanDataStatus!=null) TxtAALanDataStatus.Text=status.Connected?"LAN data TLS pin Step 7 UI probe passed; Э Ы­Эˆ ÚŠØŹ ЩÜŪŚЫ± Ъ†Ы Ьو Паан ЩЩˆШŻ.":"LAN data Э  ЫŚ status Ы < ЫśЩˆŚпп Ы°ЩŕШŻ.";App.WriteStartupDiagnostic("archive_lan_data_ui_probe_success",null);}}}
            catch { App.WriteStartupDiagnostic("archive_lan_data_ui_probe_failed", null); if (TxtAALanDataStatus != null) TxtAALanDataStatus.Text = "LAN data Step 7 UI probe Ы° 8 passed ePo Э«آ Ы­Эˆ ÚŠØŹ ЩÜŪŚЫ± Ъ†Ы Ьو Паан ЩЩˆШŻ."; }
        }

        /// <summary>
        /// Created on first use and then reused for all LAN setup work.
        /// </summary>
        private ArchiveUiWorkQueue ArchiveLanSetupWork => _archiveLanSetupWork ?? (_archiveLanSetupWork = new ArchiveUiWorkQueue());

        private async Task RefreshArchiveLanUiSnapshotAsync()
        {
            // A caller arriving while a read is in progress awaits that same read instead of
            // starting another.
            if (_archiveLanStatusRefreshTask != null && !_archiveLanStatusRefreshTask.IsCompleted)
            {
                await _archiveLanStatusRefreshTask;
                return;
            }
            await (_archiveLanStatusRefreshTask = ReadArchiveLanUiSnapshotAsync());
        }

        private async Task ReadArchiveLanUiSnapshotAsync()
        {
            // The mailbox is captured so results can be checked against whichever mailbox is
            // current when they arrive.
            ArchiveLanMailbox mailbox = _archiveLanMailbox;
            if (mailbox == null) return;
            // Primary status is computed on the UI thread before Task.Run because it reads the
            // claims; only a primary reads the received list.
            bool primary = IsVerifiedArchivePrimary();
            try
            {
                var readings = await Task.Run(() =>
                {
                    string summary = mailbox.Summary();
                    string error = mailbox.LastError;
                    IList<ArchiveLanSnapshotReceipt> received = primary ? mailbox.Received() : new List<ArchiveLanSnapshotReceipt>();
                    return new Tuple<string, string, IList<ArchiveLanSnapshotReceipt>>(summary, error, received);
                });
                // If the mailbox was replaced during the background read, these results are stale
                // and dropped.
                if (mailbox != _archiveLanMailbox) return;
                _archiveLanSummary = readings.Item1;
                _archiveLanStatusError = readings.Item2;
                _archiveLanReceipts = readings.Item3;
                UpdateArchiveLanControls();
                RefreshAdvancedArchiveLanStatus();
            }
            catch (Exception ex)
            {
                // Errors are recorded only for the mailbox that is still current.
                if (mailbox == _archiveLanMailbox)
                {
                    _archiveLanStatusError = ex.Message;
                    UpdateArchiveLanControls();
                }
            }
        }

        private string ArchiveLanPrivateRoot()
        {
            // The archive database's path is obtained by constructing AdvancedArchiveDatabase, and
            // its directory becomes the parent folder.
            string archiveDatabase=new AdvancedArchiveDatabase(new ArchiveSecurityContext("x","x",String.Empty,ArchivePermission.Read)).DatabasePath;
            // The folder name is ".lan_" plus the first 24 characters of a hash of hwid and admin
            // role. Each device and role combination therefore gets its own private folder.
            return Path.Combine(Path.GetDirectoryName(archiveDatabase),".lan_"+ArchiveLanMailboxCrypto.HashText(GetArchiveSyncHwid()+"|"+GetDictString(_advancedArchiveServerClaims,"admin_role")).Substring(0,24));
        }
        private string LanBinding()
        {
            // The same hwid|role string used in the folder hash, so saved data is tied to that
            // pair.
            return GetArchiveSyncHwid()+"|"+GetDictString(_advancedArchiveServerClaims,"admin_role");
        }
        private async void SaveLanConfiguration()
        {
            // Both fields are captured before any await; if either is null there is nothing to
            // save.
            ArchiveLanAccountAuthority authority = _archiveLanAuthority;
            ArchiveLanMailboxConfiguration configuration = _archiveLanConfiguration;
            if (authority == null || configuration == null) return;
            string root = ArchiveLanPrivateRoot(); string binding = LanBinding();
            // A serialize and deserialize round trip gives the background write its own copy,
            // unaffected by later edits to the live configuration.
            ArchiveLanMailboxConfiguration copy = ArchiveLanMailboxCrypto.Deserialize<ArchiveLanMailboxConfiguration>(ArchiveLanMailboxCrypto.Serialize(configuration));
            try
            {
                // Runs through the setup work queue on the setup channel. A cancelled run is
                // ignored, and any other error appears in the LAN status text.
                await ArchiveLanSetupWork.LatestAsync(ArchiveLanSetupChannel, (token) =>
                {
                    token.ThrowIfCancellationRequested();
                    // Authority is checked inside the work, right before writing, rather than at
                    // click time.
                    authority.DemandLive();
                    ArchiveLanMailboxCrypto.SavePrivate(Path.Combine(root, ArchiveLanMailboxFileName), copy, binding);
                    return true;
                }, CancellationToken.None).ConfigureAwait(true);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (_txtLanStatus != null) _txtLanStatus.Text = ex.Message; }
        }
        private void InitializeArchiveLanControls()
        {
            // Controls are built once: an existing status block means they are already there, and
            // a missing host means there is nowhere to put them.
            if (_txtLanStatus != null || ArchivePolicyEditorHost == null) return;
            WrapPanel shareRow=new WrapPanel();
            shareRow.Children.Add(new TextBlock{Text="ШąЩˆŪŚЫŚũ¨\u202c شШ§Ş Э\u00a0 Э° الÙ˜ Щ?ŪŚЩˆЩ§:",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4)});
            _txtLanShare=new TextBox{Width=255,Height=30,FlowDirection=FlowDirection.LeftToRight,Margin=new Thickness(4),ToolTip="ШąخьŕŚ Щžو ŪŚЫŚŪąЪ†Ы ЩˆЫŚЩ? "}; shareRow.Children.Add(_txtLanShare);
            Button share=new Button{Content="Щ±ШŻ ЩÖШšЩ?ЩˆЩ.",Height=32,Margin=new Thickness(4)}; share.Click+=ConfigureArchiveLanPrimary_Click; shareRow.Children.Add(share);
            _pwdLanPairing=new PasswordBox{Width=150,Height=30,Margin=new Thickness(4),ToolTip="ЩKz ŪŚЫŚŪąЪ† Ы¨ ش˜ Ч©ШŻ ŪŚŪąпЬš"}; shareRow.Children.Add(_pwdLanPairing);
            Button export=new Button{Content="ГW Э° الÙ˜ وSYnٹ(.lanpkg).",Height=32,Margin=new Thickness(4)}; export.Click+=ExportArchiveLanPeer_Click; shareRow.Children.Add(export);
            Button approve=new Button{Content="تأیید گواهی دستگاه",Height=32,Margin=new Thickness(4)}; approve.Click+=ApproveArchiveLanCertificate_Click; shareRow.Children.Add(approve);
            Button import=new Button{Content="Щپو шدЫ4 Э Ь ШŻ Э° CacheŰŚ Мٹ Ы¨.",Height=32,Margin=new Thickness(4)}; import.Click+=ImportArchiveLanPeer_Click; shareRow.Children.Add(import);
            // The transfer button runs a LAN cycle with true.
            Button transfer=new Button{Content="V5 Ы° Ыł ёЫ9Ы'аЩКЬو Ш§Ш®Ы¨. ЩЩˆ ШŻ Ы¨.",Height=32,Margin=new Thickness(4)}; transfer.Click+=async(s,e)=>await RunArchiveLanCycleAsync(true).ConfigureAwait(true); shareRow.Children.Add(transfer);
            ArchivePolicyEditorHost.Children.Add(shareRow);
            // The received list shows each receipt by its Id.
            WrapPanel receivedRow=new WrapPanel(); _cmbLanReceived=new ComboBox{Width=300,Height=30,Margin=new Thickness(4),DisplayMemberPath="Id"}; receivedRow.Children.Add(_cmbLanReceived);
            Button open=new Button{Content="Щˆ Мٹ ШŻШłШŞЩˆ. ЩKz ЩˆЫŚ",Height=32,Margin=new Thickness(4)}; open.Click+=OpenReceivedArchive_Click; receivedRow.Children.Add(open);
            Button local=new Button{Content="Щˆ Мٹ ۍ (ЩЩˆШŻ)Шłချ ŰŚЩˆŪŚЫŚũ¨\u202c ЫŹ8 ЩˆЫŚЩ? ЪŠЫŚŰŚЫŚũ¨\u202c.",Height=32,Margin=new Thickness(4)}; local.Click+=(s,e)=>OpenArchiveSource(String.Empty); receivedRow.Children.Add(local);
            Button reveal=new Button{Content="♀ЫŤEP. Ы° Щ†ŪŚ WV،XXSC Щˆ",Height=32,Margin=new Thickness(4)};
            reveal.Click+=async(s,e)=>{
                ArchiveLanSnapshotReceipt selected=_cmbLanReceived.SelectedItem as ArchiveLanSnapshotReceipt;
                ArchiveLanMailbox mailbox=_archiveLanMailbox;
                // Explorer opens the received directory only for a selected receipt, with a
                // mailbox present, on the verified primary. Process.Start runs off the UI thread.
                if(selected!=null&&mailbox!=null&&IsVerifiedArchivePrimary())
                {
                    try{await Task.Run(()=>Process.Start("explorer.exe",mailbox.ReceivedDirectory(selected)));}
                    catch(Exception ex){_txtLanStatus.Text=ex.Message;}
                }
            };
            receivedRow.Children.Add(reveal);
            ArchivePolicyEditorHost.Children.Add(receivedRow);
            _txtLanStatus=new TextBlock{Text="WӘ؞۴W§1Ы2Ыو & ۲Ш͘۴WՇ: 46 ,3u33:وü",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(4)}; ArchivePolicyEditorHost.Children.Add(_txtLanStatus);
        }
        private bool IsVerifiedArchivePrimary()
        {
            // Primary needs every condition: authenticated, full_admin, can_sync, an active lease,
            // and a primary hwid equal to this device's hwid. Unlike the cache check, an active
            // lease flag is required here.
            return IsAppAuthenticated && GetDictString(_advancedArchiveServerClaims,"admin_role")=="full_admin" && ArchiveFlag(_advancedArchiveServerClaims,"can_sync") && ArchiveFlag(_advancedArchiveServerClaims,"archive_lease_active") && GetDictString(_advancedArchiveServerClaims,"archive_primary_hwid")==GetArchiveSyncHwid();
        }
        private void UpdateArchiveLanControls()
        {
            // The share path is filled from the configuration only while the box is empty, so text
            // the user typed is not overwritten.
            if (_txtLanStatus==null) return; if (_archiveLanConfiguration!=null&&String.IsNullOrEmpty(_txtLanShare.Text)) _txtLanShare.Text=_archiveLanConfiguration.SharedRoot;
            if (_archiveLanMailbox==null) return; string error=_archiveLanStatusError??"";
            string textStatus="Ы°Ы: ЩKz Demsm9 2Ь╠Ъ¤: "+(_archiveLanConfiguration.StorageRoot??"WЫ7Ы@PL")+" ·u: "+_archiveLanSummary+" ,f§( "+error;
            // The status text is assigned only when it changed, avoiding redundant UI updates on
            // each refresh.
            if(_txtLanStatus.Text!=textStatus)_txtLanStatus.Text=textStatus;
            IList<ArchiveLanSnapshotReceipt> receivedItems=_archiveLanReceipts;
            // The key joins each receipt's Id and received time, so the combo box is rebound only
            // when the list actually changes. The previous selection is kept by Id, otherwise the
            // first receipt is selected.
            if (!IsVerifiedArchivePrimary()||receivedItems==null) return; string key=String.Join("|",receivedItems.Select(x=>x.Id+"@"+x.ReceivedUtc));
            if(key!=_archiveLanReceiptsKey){_archiveLanReceiptsKey=key;ArchiveLanSnapshotReceipt old=_cmbLanReceived.SelectedItem as ArchiveLanSnapshotReceipt; _cmbLanReceived.ItemsSource=receivedItems; _cmbLanReceived.SelectedItem=receivedItems.FirstOrDefault(x=>old!=null&&x.Id==old.Id)??receivedItems.FirstOrDefault();}
            // Each device row takes the first receipt whose Sender equals its hwid. The row is
            // notified only when its sync time, LAN state or error actually changed.
            if (_archiveDeviceRows!=null) foreach(ArchiveDeviceRow row in _archiveDeviceRows) { ArchiveLanSnapshotReceipt r=receivedItems.FirstOrDefault(x=>x.Sender==row.Hwid); string receivedAt=r==null?"ўѕзѬŤ ЫŚШŠŰŠŰŚ ЩЩˆШ§Э ŰŚŰŚЩˆЬهنیŪŚ.":r.ReceivedUtc; string lanState=row.IsPrimary?"Ы®Ы \"Ш±":(row.SendEnabled?"Ы°ۖ\": شЫś":"Ы°ۖ\": شЫś"); if(row.LastSync!=receivedAt||row.LanState!=lanState||row.SyncError!=error){row.LastSync=receivedAt;row.LanState=lanState;row.SyncError=error;row.NotifyAll();} }
        }
    }
}
