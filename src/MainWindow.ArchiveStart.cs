/*
 * Joins the archive screens to the main window. At construction it adds the archive menus, reads
 * the recordings root, runs sign-in once the window first renders, and hooks cleanup to closing.
 * Sign-in sets IsAppAuthenticated and UserMobile, which the lease, the device list and the policy
 * editor then read. Opening the archive page passes the entry gate, builds a security context from
 * the server claims, and only then opens the database. All reads and writes go through
 * ArchiveUiWork with the session's token, and _advancedArchiveUiGeneration lets results that
 * belong to an ended session be dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using talrorix.Utils;

namespace talrorix
{
    /// <summary>
    /// The archive screens' shared state and the steps that join them to the start: sign-in, the
    /// archive menu, the device list, the workspace loaded from its template, reads and writes
    /// over the archive work queue, and the closing steps.
    /// </summary>
    public partial class MainWindow
    {
        // Length of the hash prefixes shown as the public fingerprint and used in folder names.
        private const int HashPrefixLength = 16;
        // A national identifier has ten digits.
        private const int NationalIdentifierLength = 10;
        private const int ArchiveScanTimeoutSeconds = 120;
        private const string ArchiveLanSetupChannel = "LanSetupReplace";
        private const string ArchiveLanMailboxFileName = "configuration.secure";
        private const string ArchiveLanIdentityFileName = "identity.secure";
        // A received snapshot is opened as advanced-archive.sqlite beside its attachments folder.
        private const string ArchiveDatabaseFileName = "advanced-archive.sqlite";
        private const string ArchiveAttachmentFolderName = "attachments";
        // The mailbox checks its instance at StorageRoot\mailbox\instance.txt.
        private const string ArchiveSharedSetupFolderName = "mailbox";
        private const string ArchiveSharedInstanceFileName = "instance.txt";
        private const string ArchiveReplicaFolderName = "replica";

        /// <summary>Server claims kept besides the adaa_* keys: those the resolver, the LAN authority and the primary checks read.</summary>
        private static readonly HashSet<string> ArchiveLeaseClaimKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "IsAuthenticated", "IssuerType", "Source", "Code", "AuthenticationMode", "MustChangePassword", "OfficeId", "PersonId",
            "RoleCode", "jti", "PermissionVersion", "iat", "exp", "Permissions", "UnitTitle", "display_name",
            "hardware_id_match", "lan_access_enabled", "isBanned", "authorization_state", "subscription_state", "token_kind",
            "token_audience", "session_expires_utc", "server_time_utc", "company_id", "primary_hwid", "person_id",
            "is_primary_hwid", "devices", "admin_role", "archive_lease_active", "archive_primary_hwid", "archive_primary_heartbeat"
        };

        /// <summary>
        /// Only the reception needs a name. Its value 5 is a workspace index, which
        /// ApplyAdvancedArchiveWorkspace maps to tab index 4.
        /// </summary>
        private enum AdvancedArchiveWorkspace { Reception = 5 }

        // Sign-in state, set by SignInAtStartAsync.
        private bool IsAppAuthenticated { get; set; }
        private string UserMobile { get; set; }
        private bool _hasActiveAccess;
        /// <summary>
        /// Falls back to the text local when no mobile number is known, so the sync user name is
        /// never empty.
        /// </summary>
        private string SyncUsername => string.IsNullOrWhiteSpace(UserMobile) ? "local" : UserMobile;
        /// <summary>The backend's answer to check_login.php: an active subscription.</summary>
        private bool HasActiveAccess() { return IsAppAuthenticated && _hasActiveAccess; }

        // Archive session and workspace.
        private ArchiveSecurityContext _advancedArchiveSecurityContext;
        private AdvancedArchiveDatabase _advancedArchiveDatabase;
        /// <summary>
        /// The open that is still running, shared by concurrent callers of
        /// EnsureAdvancedArchiveReadyAsync.
        /// </summary>
        private Task<bool> _advancedArchiveReadyTask;
        /// <summary>
        /// Incremented by InvalidateAdvancedArchiveSession. Async work reads it before awaiting and
        /// drops its result if it changed, so a late result never reaches a newer session.
        /// </summary>
        private int _advancedArchiveUiGeneration;
        /// <summary>
        /// The SessionFingerprint of the context that the open database was built for; a mismatch
        /// makes the next ready check build a new one.
        /// </summary>
        private string _advancedArchiveContextKey = "";
        /// <summary>
        /// The id of the document in the editor. ReadArchiveAsync compares a read's scope with it
        /// and drops results for a document that is no longer being edited.
        /// </summary>
        private string _editingAdvancedArchiveDocumentId = "";
        private string _archiveSelectedReplicaRoot = "";
        private bool _archiveRemoteView;
        private string _archiveRemoteSnapshotId;
        private CancellationTokenSource _archiveRemoteSearch, _archiveRemotePreviewStop, _aaLongOperation;
        private SemaphoreSlim _archiveRemotePreviewGate;
        private bool _archiveCatalogLoaded;
        private int _archiveSelectionGeneration;
        private int _advancedArchiveWorkspaceIndex;
        private ArchiveUiWorkQueue _archiveUiWork, _archivePreviewWork, _archiveLanSetupWork;
        /// <summary>
        /// Each queue is created on first use. They are kept apart, so
        /// InvalidateAdvancedArchiveSession can cancel the reads and the previews separately.
        /// </summary>
        private ArchiveUiWorkQueue ArchiveUiWork => _archiveUiWork ?? (_archiveUiWork = new ArchiveUiWorkQueue());
        private ArchiveUiWorkQueue ArchivePreviewWork => _archivePreviewWork ?? (_archivePreviewWork = new ArchiveUiWorkQueue());
        /// <summary>
        /// Decoded previews keyed with ordinal comparison; RememberArchivePreview caps the cache at
        /// 32 entries.
        /// </summary>
        private readonly Dictionary<string, BitmapSource> ArchivePreviewCache = new Dictionary<string, BitmapSource>(StringComparer.Ordinal);
        private string _aaSummaryWorkbookPath;
        private InstantRegistrationImportPreview _aaImportPreview;
        private CancellationTokenSource _aaImportCancellation;
        private int _aaSearchPage = 1, _aaLegacySearchGeneration, _aaRecordedReadGeneration;
        private string _aaStandaloneLegacyFolder = "", _aaStandaloneLegacyStableId = "";
        private string _aaRecordedRoot = "", _aaRecordedRelativeFolder = "", _aaRecordedStableId = "";
        private string _archiveScannerAvailability;

        // Entry gate.
        private readonly ArchivePreviewGate _archivePreviewGate = new ArchivePreviewGate();
        private bool _archivePageRequested, _archivePreviewUiLoaded, _archivePreviewUiLoading, _archivePreviewEntryBusy;
        private int _archivePreviewAttemptGeneration;
        private IInputElement _archivePreviewPreviousFocus;

        // Lease, device list and LAN runtime.
        private Task _archiveLeaseRefreshTask, _archiveLanStatusRefreshTask;
        private CancellationTokenSource _archiveLeaseRequestStop, _archiveLanStop;
        private bool _archiveLeaseBusy, _archivePolicySaveBusy, _canManageArchivePolicies;
        private DispatcherTimer _archiveLeaseTimer;
        /// <summary>
        /// MinValue means no view lease is known. LoadArchiveDevicesAsync sets it from
        /// archive_lease_until.
        /// </summary>
        private DateTime _archiveSyncViewExpiresUtc = DateTime.MinValue;
        private List<ArchiveDeviceRow> _archiveDeviceRows;
        private ArchiveLanAccountAuthority _archiveLanAuthority;
        private ArchiveLanMailboxConfiguration _archiveLanConfiguration;
        private ArchiveLanMailbox _archiveLanMailbox;
        private int _archiveLanStartGeneration;
        /// <summary>
        /// One permit with a maximum of one, so only one LAN cycle runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _archiveLanCycleGate = new SemaphoreSlim(1, 1);
        private DateTime _archiveLanLastSnapshotUtc = DateTime.MinValue;
        private string _archiveLanSummary = "", _archiveLanStatusError = "", _archiveLanReceiptsKey = "";
        private IList<ArchiveLanSnapshotReceipt> _archiveLanReceipts;
        private TextBox _txtLanShare;
        private PasswordBox _pwdLanPairing;
        private ComboBox _cmbLanReceived;
        private TextBlock _txtLanStatus;

        // Workspace controls: named elements of the workspace template, set by BindArchivePreviewControls.
        private DataGrid DgAAPeople, DgAAImportPreview, DgAAImportHistory, DgAAPersonCandidates, DgAADocuments,
            DgAALegacyRecordings, DgAAAttachments, DgAAFields, DgAAChecklist, DgAARecordedFiles;
        private TextBox TxtAAPersonFirstName, TxtAAPersonLastName, TxtAAPersonCompany, TxtAAPersonNationalId, TxtAAPersonPhone,
            TxtAAPersonRole, TxtAAPersonSearch, TxtAALegacySerial, TxtAALegacyYear, TxtAASearch, TxtAASearchPerson,
            TxtAASearchFieldValue, TxtAADocumentTitle, TxtAACaseNumber, TxtAASequenceNumber, TxtAAStableSabtId,
            TxtAADocumentDate, TxtAACaseDate;
        private TextBlock TxtAAStatus, TxtAAImportSummary, TxtAAImportProgress, TxtAAPageState, TxtAAActiveFilters, TxtAALegacyState,
            TxtAASelectedDocumentContext, TxtAAScannerState, TxtAAOfficeContext, TxtAAGalleryPreviewState, TxtAARecordedFilesState,
            TxtAASearchHint, TxtAAEmptyState, LblAAFormTitle, TxtAATotalDocuments, TxtAADrafts, TxtAATemporary, TxtAAFinal,
            TxtAAPeople, TxtAATodayDocuments, TxtAAScannedDocuments;
        private ComboBox CmbAAPersonType, CmbAASearchField, CmbAAFilterType, CmbAADocumentType;
        private Button BtnAAImportCommit, BtnAAImportCancel;
        private Image ImgAAAttachmentPreview;
        private TabControl TabsAdvancedArchive;
        private Panel PanelAADocumentEditor;
        private ItemsControl ItemsAAThirtyDayTrend;
        private FrameworkElement AAWorkspaceDashboard;

        /// <summary>Called once by the constructor: menus, root path, sign-in when shown, closing steps.</summary>
        private void InitializeArchiveScreens()
        {
            // An unset setting gives an empty root.
            _archiveRootPath = LoadArchiveRootPath();
            AddMenuButton("files", "بایگانی پیشرفته", (s, e) => OpenAdvancedArchivePage());
            // Shows the sync frame first, then completes sign-in if needed, renews the lease,
            // reloads the devices and probes the LAN host. Each step is awaited in turn, so the
            // device list is read after the lease renewal.
            AddMenuButton("archive_sync", "همگام‌سازی بایگانی", async (s, e) =>
            {
                HideAllPopups();
                ShowFrame(SyncFrame);
                // A sign-in cancelled or failed at start is offered again here.
                if (!IsAppAuthenticated) await SignInAtStartAsync();
                await RefreshArchiveLeaseAsync(true);
                await LoadArchiveDevicesAsync();
                await ProbeArchiveLanDataHostAsync();
            });
            UpdateArchiveMenuVisibility();
            InitializeArchiveLanControls();
            // Sign-in waits until the window has rendered, so its dialog has a visible owner.
            ContentRendered += async (s, e) => await SignInAtStartAsync();
            // Teardown runs in order: entry gate, pending lease request, LAN runtime, lease timer,
            // and finally the archive session, which revokes its context and cancels queued work.
            Closing += (s, e) =>
            {
                ResetArchivePreviewGate();
                CancelArchiveLeaseRequest();
                StopArchiveLanRuntime();
                if (_archiveLeaseTimer != null) _archiveLeaseTimer.Stop();
                InvalidateAdvancedArchiveSession();
            };
        }

        /// <summary>
        /// The saved login when its session still holds; else a plain dialog asks the mobile number
        /// and login_user.php issues the session. check_login.php tells whether access is active.
        /// </summary>
        private async Task SignInAtStartAsync()
        {
            // Returns at once when already signed in, so both the render hook and the sync menu
            // can call it.
            if (IsAppAuthenticated) return;
            try
            {
                string mobile = LoginManager.GetSavedLogin();
                Dictionary<string, object> status = null;
                // check_login is tried only when both a saved mobile number and a server session
                // token exist; otherwise status stays null and the loop asks for a number.
                if (!string.IsNullOrWhiteSpace(mobile) && !string.IsNullOrWhiteSpace(LoginManager.GetServerSessionToken()))
                    status = await ApiService.PostAsync("check_login.php", new Dictionary<string, string> { { "mobile", mobile } });
                // Repeats until check_login reports success. Each pass asks for a number, logs in,
                // saves the number and the session token, and checks again. A failed login becomes
                // the status, so its message shows on the next pass, while a null reply shows no
                // message. An empty or cancelled entry leaves without signing in.
                while (status == null || GetDictString(status, "status") != "success")
                {
                    mobile = AskSignInMobile(status == null ? "" : GetDictString(status, "message"));
                    if (string.IsNullOrWhiteSpace(mobile)) return;
                    var login = await ApiService.PostAsync("login_user.php", new Dictionary<string, string> { { "mobile", mobile } });
                    if (login == null || GetDictString(login, "status") != "success") { status = login ?? new Dictionary<string, object>(); continue; }
                    LoginManager.SaveLogin(mobile);
                    LoginManager.SaveServerSessionToken(GetDictString(login, "session_token"));
                    status = await ApiService.PostAsync("check_login.php", new Dictionary<string, string> { { "mobile", mobile } });
                }
                UserMobile = mobile;
                IsAppAuthenticated = true;
                // has_sub counts as active only when it is true in any letter case or 1, per
                // ArchiveFlag.
                _hasActiveAccess = ArchiveFlag(status, "has_sub");
                App.WriteStartupDiagnostic("signed_in", _hasActiveAccess ? "active" : "inactive");
                // The usage report is started and discarded without being awaited; sign-in does
                // not wait for its outcome.
                _ = AppUsageReporter.ReportAppLaunchAsync(mobile, GetDictString(status, "company"), _hasActiveAccess, false, 0, GetDictString(status, "subscription_state"), status);
                UpdateArchiveMenuVisibility();
                // The lease is renewed first, then its periodic refresh starts, and then the
                // device list is loaded.
                await RefreshArchiveLeaseAsync(true);
                StartArchiveLeaseRefresh();
                await LoadArchiveDevicesAsync();
            }
            catch (Exception ex) { App.WriteStartupDiagnostic("sign_in_failed", ex.GetType().Name); }
        }

        /// <summary>A plain modal dialog for the mobile number; null when cancelled.</summary>
        private string AskSignInMobile(string error)
        {
            // Built in code and laid out right to left, with the number box left to right.
            // IsCancel lets Esc close the dialog without a true result.
            var dialog = new Window { Owner = this, Title = "ورود", Width = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = FlowDirection.RightToLeft, ResizeMode = ResizeMode.NoResize };
            var body = new StackPanel { Margin = new Thickness(16) };
            body.Children.Add(new TextBlock { Text = "شماره تلفن همراه:", Margin = new Thickness(0, 0, 0, 6) });
            var box = new TextBox { FlowDirection = FlowDirection.LeftToRight, Padding = new Thickness(4) };
            body.Children.Add(box);
            if (!string.IsNullOrWhiteSpace(error)) body.Children.Add(new TextBlock { Text = error, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            var ok = new Button { Content = "ورود", IsDefault = true, Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
            ok.Click += (s, e) => dialog.DialogResult = true;
            buttons.Children.Add(ok);
            buttons.Children.Add(new Button { Content = "انصراف", IsCancel = true, Padding = new Thickness(16, 4, 16, 4) });
            body.Children.Add(buttons);
            dialog.Content = body;
            dialog.Loaded += (s, e) => box.Focus();
            // The entry is trimmed, so an entry of only spaces becomes empty, which the caller
            // treats as a cancel.
            return dialog.ShowDialog() == true ? box.Text.Trim() : null;
        }

        /// <summary>The archive menu: the entry gate, then the page, then the remote view or the local archive.</summary>
        private async void OpenAdvancedArchivePage()
        {
            // Set even when the gate then refuses entry.
            _archivePageRequested = true;
            if (!TryEnterArchivePreview()) return;
            HideAllPopups();
            ShowFrame(Page_بایگانی_پیشرفته);
            // When the remote archive is shown instead, the local archive is not opened.
            if (await ShowRemoteArchiveIfRequiredAsync()) return;
            OnAdvancedArchivePageShown();
        }

        /// <summary>Opens the archive if needed, then loads the catalog, dashboard, documents and people.</summary>
        private async void OnAdvancedArchivePageShown()
        {
            // Only the local view needs the database opened; in the remote view the loads below
            // run without it.
            if (!_archiveRemoteView && !await EnsureAdvancedArchiveReadyAsync()) return;
            if (_advancedArchiveSecurityContext != null && TxtAAOfficeContext != null && !_archiveRemoteView)
                TxtAAOfficeContext.Text = _advancedArchiveSecurityContext.OfficeTitle;
            LoadAdvancedArchiveCatalog();
            RefreshAdvancedArchiveDashboard();
            RefreshAdvancedArchiveDocuments();
            RefreshAdvancedArchivePeople();
            // Import history is read only when the session has the Import permission.
            if (_advancedArchiveSecurityContext != null && _advancedArchiveSecurityContext.Has(ArchivePermission.Import)) RefreshAdvancedArchiveImportHistory();
        }

        /// <summary>The registered archive (recordings) root from the ArchiveRootPath setting; "" when unset.</summary>
        private string LoadArchiveRootPath()
        {
            // A missing setting and a blank one both give an empty string.
            return (ConfigurationManager.AppSettings["ArchiveRootPath"] ?? "").Trim();
        }

        /// <summary>
        /// A null dictionary, a missing key or a null value gives an empty string. Other values are
        /// converted with the invariant culture; for example, the boolean true becomes True.
        /// </summary>
        private static string GetDictString(IDictionary<string, object> values, string key)
        {
            object value;
            return values != null && values.TryGetValue(key, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : "";
        }

        private static bool ArchiveFlag(IDictionary<string, object> values, string key)
        {
            string value = GetDictString(values, key);
            // The case-insensitive match lets a converted boolean True count. The text 1 also
            // counts; everything else, including 0 and an empty value, does not.
            return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1";
        }

        private string GetArchiveSyncHwid() { return SystemUtils.GetHwid(); }

        /// <summary>
        /// The base body of archive sync calls: this machine's hardware id and the signed-in mobile
        /// number, which is empty when signed out.
        /// </summary>
        private Dictionary<string, string> GetArchiveSyncBasePayload()
        {
            return new Dictionary<string, string> { { "hwid", GetArchiveSyncHwid() }, { "mobile", UserMobile ?? "" } };
        }

        /// <summary>
        /// The Code claim, or an empty string when there are no claims or no code.
        /// </summary>
        private string GetAdvancedArchiveAuthorizationFailureCode() { return GetDictString(_advancedArchiveServerClaims, "Code"); }

        private void ShowVerifiedOfficeWithoutArchiveAuthority()
        {
            if (TxtAAOfficeContext != null)
                TxtAAOfficeContext.Text = GetDictString(_advancedArchiveServerClaims, "UnitTitle") + " — بدون مجوز بایگانی پیشرفته";
        }

        /// <summary>The office's devices and their send/view policy, from the device policy claims.</summary>
        private async Task LoadArchiveDevicesAsync()
        {
            if (!IsAppAuthenticated) return;
            try
            {
                // A non-success status, or a missing devices list, leaves the grid with an empty
                // list; a non-success status also shows the server's message.
                var result = await ApiService.PostAsync("/api/admin/device_policy", GetArchiveSyncBasePayload());
                var rows = new List<ArchiveDeviceRow>();
                object raw;
                string primary = GetDictString(result, "archive_primary_hwid");
                if (GetDictString(result, "status") == "success" && result.TryGetValue("devices", out raw) && raw is IEnumerable)
                    foreach (var item in (IEnumerable)raw)
                    {
                        var device = item as IDictionary<string, object>;
                        if (device == null) continue;
                        long version;
                        long.TryParse(GetDictString(device, "version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out version);
                        // A row is primary when its hardware id equals archive_primary_hwid, and a
                        // missing or bad version parses to 0. Items that are not dictionaries are
                        // skipped.
                        rows.Add(new ArchiveDeviceRow { Hwid = GetDictString(device, "hardware_id"), IsPrimary = GetDictString(device, "hardware_id") == primary, ViewEnabled = ArchiveFlag(device, "View_Enabled"), SendEnabled = ArchiveFlag(device, "Send_Enabled"), SettingsVersion = version });
                    }
                DateTime until;
                // Parsed with the current culture using round-trip styles, so a trailing Z or
                // offset is honoured, then converted to UTC; a missing or unparsable value gives
                // MinValue.
                _archiveSyncViewExpiresUtc = DateTime.TryParse(GetDictString(result, "archive_lease_until"), null, DateTimeStyles.RoundtripKind, out until) ? until.ToUniversalTime() : DateTime.MinValue;
                // Policies can be edited only by a full_admin with can_sync, working on the
                // primary device itself.
                _canManageArchivePolicies = GetDictString(result, "admin_role") == "full_admin" && ArchiveFlag(result, "can_sync") && primary == GetArchiveSyncHwid();
                _archiveDeviceRows = rows;
                DgArchiveDevices.ItemsSource = rows;
                if (TxtArchivePolicyStatus != null && GetDictString(result, "status") != "success") TxtArchivePolicyStatus.Text = GetDictString(result, "message");
                UpdateArchiveLanControls();
            }
            catch (Exception ex) { if (TxtArchivePolicyStatus != null) TxtArchivePolicyStatus.Text = ex.Message; }
            UpdateArchivePolicyEditor();
        }

        private void UpdateArchivePolicyEditor()
        {
            // The grid is enabled only for a manager and not while a save is running; the editor
            // host needs only sign-in.
            if (DgArchiveDevices != null) DgArchiveDevices.IsEnabled = _canManageArchivePolicies && !_archivePolicySaveBusy;
            if (ArchivePolicyEditorHost != null) ArchivePolicyEditorHost.IsEnabled = IsAppAuthenticated;
        }

        private void RefreshAdvancedArchiveLanStatus()
        {
            if (TxtAALanDataStatus == null) return;
            // With no mailbox a fixed not-configured text is shown; otherwise the LAN summary,
            // followed by the last error after a bar when there is one.
            TxtAALanDataStatus.Text = _archiveLanMailbox == null ? "درگاه شبکهٔ محلی بایگانی روی این دستگاه تنظیم نشده است."
                : _archiveLanSummary + (string.IsNullOrEmpty(_archiveLanStatusError) ? "" : " | " + _archiveLanStatusError);
        }

        /// <summary>Builds the archive session from the server claims, cut to view rights where RestrictArchiveViewContext says.</summary>
        private bool TryCreateAdvancedArchiveContext(out ArchiveSecurityContext context, out string error)
        {
            context = null;
            ArchiveSecurityContext resolved;
            // Resolution uses the sign-in state and the cached server claims, and its error text
            // is returned unchanged.
            if (!ArchiveAuthorizationResolver.TryResolve(IsAppAuthenticated, _advancedArchiveServerClaims, out resolved, out error)) return false;
            context = RestrictArchiveViewContext(resolved);
            return true;
        }

        /// <summary>Opens the local (or selected replica) archive for the current claims once; later calls reuse it.</summary>
        private Task<bool> EnsureAdvancedArchiveReadyAsync()
        {
            // A running open is shared. Once it has finished, the next call starts a new check,
            // which returns true at once while the session is unchanged.
            if (_advancedArchiveReadyTask != null && !_advancedArchiveReadyTask.IsCompleted) return _advancedArchiveReadyTask;
            return _advancedArchiveReadyTask = EnsureAdvancedArchiveReadyCoreAsync();
        }

        private async Task<bool> EnsureAdvancedArchiveReadyCoreAsync()
        {
            if (_archiveRemoteView) { SetAdvancedArchiveStatus(AdvancedArchiveStrings.RemoteArchiveView, true); return false; }
            var current = _advancedArchiveSecurityContext;
            // Reuse needs an open database, a context with Read permission, and a fingerprint
            // equal to the one the database was opened for.
            if (_advancedArchiveDatabase != null && current != null && current.Has(ArchivePermission.Read) && current.SessionFingerprint == _advancedArchiveContextKey) return true;
            ArchiveSecurityContext context;
            string error;
            if (!TryCreateAdvancedArchiveContext(out context, out error))
            {
                SetAdvancedArchiveAvailability(false);
                SetAdvancedArchiveStatus(error, true);
                return false;
            }
            // The generation is read before the slow initialize. If the session is invalidated
            // meanwhile, the new database is discarded and false is returned.
            int generation = _advancedArchiveUiGeneration;
            var database = new AdvancedArchiveDatabase(ArchiveLocalDatabasePath(), context);
            // Initialize runs on the thread pool, and any error message from it becomes the
            // status.
            try { await Task.Run(() => database.Initialize()); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); return false; }
            if (generation != _advancedArchiveUiGeneration) return false;
            _advancedArchiveSecurityContext = context;
            _advancedArchiveDatabase = database;
            _advancedArchiveContextKey = context.SessionFingerprint;
            SetAdvancedArchiveAvailability(true);
            ApplyArchiveReadOnlyControls();
            return true;
        }

        /// <summary>Ends the open archive session: its context is revoked and pending work and previews are dropped.</summary>
        private void InvalidateAdvancedArchiveSession()
        {
            // The generation is incremented first, so in-flight reads and opens see the change
            // when they resume.
            _advancedArchiveUiGeneration++;
            if (_advancedArchiveSecurityContext != null) _advancedArchiveSecurityContext.Revoke();
            _advancedArchiveSecurityContext = null;
            _advancedArchiveDatabase = null;
            _advancedArchiveContextKey = "";
            _archiveCatalogLoaded = false;
            if (_archiveUiWork != null) _archiveUiWork.CancelAll();
            if (_archivePreviewWork != null) _archivePreviewWork.CancelAll();
            // Previews decoded under the ended session are dropped along with its work.
            ArchivePreviewCache.Clear();
        }

        /// <summary>
        /// Runs a read on the archive work queue; channel names the lane (a newer read on it
        /// supersedes the older one). apply runs on the UI thread only while the session, and the
        /// document given as scope, are still current. Cancellation is silent; errors become the status.
        /// </summary>
        private async Task ReadArchiveAsync<T>(string channel, Func<AdvancedArchiveDatabase, CancellationToken, T> read, Action<T> apply, int debounceMilliseconds = 0, string scope = null)
        {
            // The database and context are read now, so the read uses the session that was current
            // when it was called.
            var database = _advancedArchiveDatabase;
            var context = _advancedArchiveSecurityContext;
            if (database == null || context == null) return;
            int generation = _advancedArchiveUiGeneration;
            try
            {
                // A superseded read or an ended session surfaces as OperationCanceledException,
                // which is ignored below.
                T value = await ArchiveUiWork.LatestAsync(channel, token => read(database, token), context.SessionCancellationToken, debounceMilliseconds);
                // Results are dropped when the session has changed, or when a scoped read's
                // document is no longer the one being edited.
                if (generation != _advancedArchiveUiGeneration || (scope != null && scope != _editingAdvancedArchiveDocumentId)) return;
                apply(value);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (generation == _advancedArchiveUiGeneration) SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>Runs a write on the archive work queue; errors and cancellation reach the caller.</summary>
        private async Task<T> WriteArchiveAsync<T>(Func<AdvancedArchiveDatabase, CancellationToken, T> write)
        {
            // Opens the archive first when needed; if it cannot be opened, the write throws
            // instead of running.
            if (!await EnsureAdvancedArchiveReadyAsync()) throw new InvalidOperationException(Strings.ArchiveSessionNotOpen);
            var database = _advancedArchiveDatabase;
            // The write shares the queue with reads and is cancelled together with the session.
            return await ArchiveUiWork.RunAsync(token => write(database, token), _advancedArchiveSecurityContext.SessionCancellationToken);
        }

        private void SetAdvancedArchiveStatus(string message, bool isError = false)
        {
            if (TxtAAStatus == null) return;
            TxtAAStatus.Text = message ?? "";
            // Errors are shown in firebrick and other messages in dark slate gray; a null message
            // clears the text.
            TxtAAStatus.Foreground = isError ? Brushes.Firebrick : Brushes.DarkSlateGray;
        }

        private void SetAdvancedArchiveAvailability(bool available)
        {
            if (TabsAdvancedArchive != null) TabsAdvancedArchive.IsEnabled = available;
            if (AAWorkspaceDashboard != null) AAWorkspaceDashboard.IsEnabled = available;
        }

        private void ApplyAdvancedArchiveWorkspace(AdvancedArchiveWorkspace workspace) { ApplyAdvancedArchiveWorkspace((int)workspace); }

        /// <summary>Workspace 0 is the dashboard; workspaces 1 to 5 are the tabs, 5 (tab 4) the reception.</summary>
        private void ApplyAdvancedArchiveWorkspace(int index)
        {
            _advancedArchiveWorkspaceIndex = index;
            // Index 0 shows only the dashboard. Any other index hides it and selects tab index
            // minus one, so 5 selects tab 4.
            if (AAWorkspaceDashboard != null) AAWorkspaceDashboard.Visibility = index == 0 ? Visibility.Visible : Visibility.Collapsed;
            if (TabsAdvancedArchive != null)
            {
                TabsAdvancedArchive.Visibility = index == 0 ? Visibility.Collapsed : Visibility.Visible;
                if (index > 0) TabsAdvancedArchive.SelectedIndex = index - 1;
            }
            if (index == 0) RefreshAdvancedArchiveDashboard();
            if (index == (int)AdvancedArchiveWorkspace.Reception) RefreshAdvancedArchiveGallery();
        }

        private void TabsAdvancedArchive_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only changes raised by the tab control itself count, because SelectionChanged
            // bubbles up from inner selectors such as the grids. The index check prevents a loop
            // when ApplyAdvancedArchiveWorkspace sets SelectedIndex.
            if (ReferenceEquals(e.OriginalSource, TabsAdvancedArchive) && TabsAdvancedArchive.SelectedIndex >= 0 && _advancedArchiveWorkspaceIndex != TabsAdvancedArchive.SelectedIndex + 1)
                ApplyAdvancedArchiveWorkspace(TabsAdvancedArchive.SelectedIndex + 1);
        }

        private void BtnAAShowDashboard_Click(object sender, RoutedEventArgs e) { ApplyAdvancedArchiveWorkspace(0); }

        private void BtnAAShowWorkspace_Click(object sender, RoutedEventArgs e) { ApplyAdvancedArchiveWorkspace(AdvancedArchiveWorkspace.Reception); }

        private async void BtnArchiveDevicesRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The lease is renewed first: the device settings can only be sent inside its window.
            await RefreshArchiveLeaseAsync(true);
            await LoadArchiveDevicesAsync();
        }

        private ArchiveSearchCriteria BuildAdvancedArchiveSearchCriteria()
        {
            // Unbound controls give empty text or a null code, so criteria can be built before the
            // template is bound.
            return new ArchiveSearchCriteria
            {
                Text = TxtAASearch == null ? "" : TxtAASearch.Text.Trim(),
                DocumentTypeCode = (CmbAAFilterType?.SelectedItem as ArchiveDocumentTypeItem)?.Code,
                FieldCode = (CmbAASearchField?.SelectedItem as ArchiveSearchFieldDefinition)?.FieldCode,
                FieldText = TxtAASearchFieldValue == null ? "" : TxtAASearchFieldValue.Text.Trim(),
                PersonText = TxtAASearchPerson == null ? "" : TxtAASearchPerson.Text.Trim()
            };
        }

        /// <summary>Sets the workspace fields from the named elements of the loaded template, and registers their names on the window.</summary>
        private void BindArchivePreviewControls(FrameworkElement workspace)
        {
            // Walks the logical tree depth first with an explicit stack. Children that are not
            // elements, such as plain strings, are pushed too, but they bind nothing and have no
            // children of their own.
            var pending = new Stack<object>();
            pending.Push(workspace);
            while (pending.Count > 0)
            {
                var item = pending.Pop();
                var element = item as FrameworkElement;
                if (element != null && !string.IsNullOrEmpty(element.Name))
                {
                    // A private instance field with the element's exact name receives it only when
                    // the types are compatible; a field of the same name but another type is left
                    // alone.
                    var field = typeof(MainWindow).GetField(element.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                    if (field != null && field.FieldType.IsInstanceOfType(element)) field.SetValue(this, element);
                    // A name that is already registered is kept, because registering the same name
                    // twice throws.
                    if (FindName(element.Name) == null) RegisterName(element.Name, element);
                }
                var node = item as DependencyObject;
                if (node != null) foreach (var child in LogicalTreeHelper.GetChildren(node)) pending.Push(child);
            }
        }

        /// <summary>Decodes an image off the UI thread into a frozen bitmap, at most 1600 pixels wide.</summary>
        private static BitmapImage DecodeArchivePreview(Stream input, CancellationToken token)
        {
            // Cancellation is checked before and after the decode but not during it, so a decode
            // that has started runs to the end before its result is discarded.
            token.ThrowIfCancellationRequested();
            var image = ArchivePreviewGate.Decode(input);
            token.ThrowIfCancellationRequested();
            return image;
        }

        private void RememberArchivePreview(string key, BitmapSource preview)
        {
            // When the cache holds 32 entries it is cleared completely before the new one is
            // added, so it never holds more than 32.
            if (ArchivePreviewCache.Count >= 32) ArchivePreviewCache.Clear();
            ArchivePreviewCache[key] = preview;
        }

        private CancellationTokenSource BeginAdvancedArchiveLongOperation(string message)
        {
            // Starting a new long operation cancels the previous one. The new source is linked to
            // the session's token, so ending the session cancels it as well.
            if (_aaLongOperation != null) _aaLongOperation.Cancel();
            _aaLongOperation = CancellationTokenSource.CreateLinkedTokenSource(_advancedArchiveSecurityContext.SessionCancellationToken);
            SetAdvancedArchiveStatus(message);
            return _aaLongOperation;
        }

        private void CompleteAdvancedArchiveLongOperation(CancellationTokenSource operation)
        {
            if (operation == null) return;
            // The field is cleared only for the current operation, so completing one that was
            // already replaced keeps its successor; the source is disposed in either case.
            if (ReferenceEquals(_aaLongOperation, operation)) _aaLongOperation = null;
            operation.Dispose();
        }

        /// <summary>
        /// On the primary device, serves its archive to the office's approved devices over mutual
        /// TLS on TALRORIX_ARCHIVE_LAN_DATA_PORT, with the certificate settings the client reads
        /// (MainWindow.ArchiveSync.cs); without a port nothing is served.
        /// </summary>
        private void StartArchiveLanDataHost(ArchiveLanAccountAuthority authority, string database, string root, CancellationToken cancellation)
        {
            int port;
            // Runs only on the primary device, with a non-zero port given as plain digits, without
            // sign or spaces; in any other case it returns without serving.
            if (!authority.IsPrimary || !int.TryParse(Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_DATA_PORT"), NumberStyles.None, CultureInfo.InvariantCulture, out port) || port == 0) return;
            string thumbprint = ArchiveLanCertificateValidator.Normalize(Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_CERT_THUMBPRINT"));
            // The LocalMachine store is used only for that exact value; anything else uses the
            // current user's store.
            StoreLocation location = Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_CERT_LOCATION") == "LocalMachine" ? StoreLocation.LocalMachine : StoreLocation.CurrentUser;
            X509Certificate2 certificate;
            using (X509Store store = new X509Store(StoreName.My, location))
            {
                // OpenExistingOnly makes opening fail if the store does not exist, instead of
                // creating it.
                store.Open(OpenFlags.OpenExistingOnly);
                // The certificate is matched on its normalized thumbprint and must have a private
                // key.
                certificate = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(c => ArchiveLanCertificateValidator.Normalize(c.Thumbprint) == thumbprint && c.HasPrivateKey);
            }
            if (certificate == null) throw new InvalidOperationException("LAN data certificate is unavailable.");
            // The service reads the current authority through a callback, falling back to the one
            // passed in while none is stored, and keeps its own database and private folder under
            // root.
            var service = new ArchiveLanDataService(database, Path.Combine(root, "lan-data.sqlite"), Path.Combine(root, "private"), new ArchiveLanSessionAuthority(() => _archiveLanAuthority ?? authority), authority.OfficeId);
            var host = new ArchiveLanDataTlsHost(service, IPAddress.Any, port, certificate, Environment.GetEnvironmentVariable("TALRORIX_ARCHIVE_LAN_CERT_SUBJECT"));
            // The host runs on the thread pool without being awaited and stops through the
            // cancellation token.
            _ = Task.Run(() => host.RunAsync(cancellation), cancellation);
        }
    }
}
