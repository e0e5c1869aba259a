/*
 * Manages this window's part in office LAN archive sync: it builds an account authority from the
 * server claims, loads or saves the encrypted mailbox configuration, and starts or stops a mailbox
 * runtime that runs transfer cycles in the background. The fields _archiveLanAuthority,
 * _archiveLanConfiguration, _archiveLanMailbox, _archiveLanStop and _archiveLanStartGeneration are
 * shared by every method here. After each await, the code compares references or the generation
 * number so that results from superseded work are thrown away instead of installed. The setup
 * click handlers capture UI values on the dispatcher and run file and crypto work through
 * ArchiveLanSetupWork. Before they commit a new configuration and restart the runtime, they check
 * the authority again. The path helpers choose between the primary's dedicated storage root, a
 * received replica the user opened, and the default archive database.
 */
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
using Imaging = System.Drawing.Imaging;
using Media = System.Windows.Media;
using Input = System.Windows.Input;
using System.Text;
using System.Web.UI.WebControls;
using WinForms = System.Windows.Forms;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfMediaColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using System.Data.SQLite;
using System.Windows.Media;
using System.Windows.Threading;


namespace talrorix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each setup click handler returns early while this is true. The handlers set it before
        /// their awaited work and clear it in finally, so only one setup action runs at a time.
        /// </summary>
        bool _archiveLanWorkerBusy;

        /// <summary>
        /// Replaces the current authority with one built from the server state. If the office,
        /// device or primary id no longer matches the loaded configuration, the runtime stops and
        /// the configuration is dropped. The identity file is written, and the mailbox
        /// configuration is loaded from disk if none is held in memory. If a newer call has
        /// installed a different authority by the time the await returns, this call changes nothing
        /// more.
        /// </summary>
        async void UpdateLocalArchiveLanAuthority()
        {
            // Declared outside the try so the catch can tell whether FromServer itself failed
            // (still null) or a later step failed.
            talrorix.AdvancedArchive.Infrastructure.ArchiveLanAccountAuthority authority = null;
            try
            {
                authority = talrorix.AdvancedArchive.Infrastructure.ArchiveLanAccountAuthority.FromServer(
                    IsAppAuthenticated, _advancedArchiveServerClaims, GetArchiveSyncHwid());
                // A mismatch on any of the three ids means the stored configuration belongs to
                // another office or role. Keeping it would start a mailbox under the wrong
                // identity.
                if (_archiveLanConfiguration != null && (_archiveLanConfiguration.OfficeId != authority.OfficeId ||
                    _archiveLanConfiguration.DeviceId != authority.DeviceId ||
                    _archiveLanConfiguration.PrimaryDeviceId != authority.PrimaryDeviceId))
                {
                    StopArchiveLanRuntime();
                    _archiveLanConfiguration = null;
                    // Clearing this makes ArchiveLocalDatabasePath and ArchiveLocalAttachmentRoot
                    // fall back to this device's own paths.
                    _archiveSelectedReplicaRoot = "";
                }
                // Invalidate the previous snapshot before any asynchronous state load.
                if (_archiveLanAuthority != null)
                    _archiveLanAuthority.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
                // The expiry change above affects the old object itself, so every lambda or
                // mailbox that captured it is affected too, not just this field.
                _archiveLanAuthority = authority;
                if (_archiveLanMailbox != null) _archiveLanMailbox.RefreshAuthority(authority);
                // Root, binding and the current configuration are copied into locals so the worker
                // lambda does not read window fields.
                string root = ArchiveLanPrivateRoot();
                string binding = LanBinding();
                var current = _archiveLanConfiguration;
                var loaded = await ArchiveLanSetupWork.LatestAsync(ArchiveLanSetupChannel, (token) =>
                {
                    token.ThrowIfCancellationRequested();
                    // The identity file is rewritten on every call, so it always reflects the
                    // newest authority, encrypted with the device binding.
                    talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.SavePrivate(Path.Combine(root, ArchiveLanIdentityFileName), authority, binding);
                    string path = Path.Combine(root, ArchiveLanMailboxFileName);
                    // A configuration already in memory is passed back unchanged. Otherwise the
                    // saved mailbox file is decrypted if it exists, and null is returned if it
                    // does not.
                    return current == null
                        ? (File.Exists(path) ? AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.LoadPrivate<talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxConfiguration>(path, binding) : null)
                        : current;
                });
                // Another call replaced the authority during the await; its own load owns the
                // state now.
                if (!ReferenceEquals(_archiveLanAuthority, authority)) return;
                // Only fills an empty slot, so a configuration installed meanwhile by a setup
                // handler is not overwritten.
                if (_archiveLanConfiguration == null)
                    _archiveLanConfiguration = loaded;
                // StopArchiveLanRuntime clears the mailbox but keeps the configuration, so a later
                // authority update restarts the runtime from the same configuration.
                if (_archiveLanMailbox == null && _archiveLanConfiguration != null)
                    StartArchiveLanRuntime();
                UpdateArchiveLanControls();
            }
            catch (OperationCanceledException) { }
            catch
            {
                // The runtime is stopped only when building the authority failed or this call's
                // authority is still the current one. A failure in a superseded call leaves the
                // newer runtime alone.
                if (authority == null || ReferenceEquals(authority, _archiveLanAuthority))
                    StopArchiveLanRuntime();
            }
        }

        /// <summary>
        /// Tears down everything tied to the current authority: pending starts, the cycle loop,
        /// remote search, remote preview and the mailbox. The configuration and the selected
        /// replica root are kept.
        /// </summary>
        void StopArchiveLanRuntime()
        {
            // Bumping the generation makes any StartArchiveLanRuntime still awaiting its mailbox
            // revoke the result instead of installing it.
            _archiveLanStartGeneration++;
            if (_archiveLanAuthority != null)
                _archiveLanAuthority.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
            // Cancelling this token ends the background cycle loop and reaches the data host,
            // which was given the same token.
            if (_archiveLanStop != null) _archiveLanStop.Cancel();
            if (_archiveRemoteSearch != null) _archiveRemoteSearch.Cancel();
            if (_archiveRemotePreviewStop != null) _archiveRemotePreviewStop.Cancel();
            if (_archiveLanMailbox != null) _archiveLanMailbox.Revoke();
            // Once the field no longer points at the mailbox, the cycle loop's reference check
            // also fails, so the loop exits even between delays.
            _archiveLanMailbox = null;
            _archiveLanAuthority = null;
            _archiveLanSummary = "";
            _archiveLanStatusError = "";
            // The receipt cache and its key are reset together so the next UI refresh rebuilds the
            // received-archive list from scratch.
            _archiveLanReceipts = null;
            _archiveLanReceiptsKey = "";
            if (_cmbLanReceived != null) _cmbLanReceived.ItemsSource = null;
        }

        /// <summary>
        /// The primary, once configured, keeps its own database in the replica folder under the
        /// storage root, for example StorageRoot\ReplicaFolder\DatabaseFile. Every other case uses
        /// the default path of a database opened with a read-only context for SyncUsername.
        /// </summary>
        string ArchiveOwnDatabasePath()
        {
            return _archiveLanAuthority != null && _archiveLanAuthority.IsPrimary && _archiveLanConfiguration != null
                ? Path.Combine(_archiveLanConfiguration.StorageRoot, ArchiveReplicaFolderName, ArchiveDatabaseFileName)
                : new AdvancedArchiveDatabase(new ArchiveSecurityContext(SyncUsername, SyncUsername, "", ArchivePermission.Read)).DatabasePath;
        }

        /// <summary>
        /// Chooses the attachment folder by the same rule as ArchiveOwnDatabasePath, so database
        /// and files always come from the same place.
        /// </summary>
        string ArchiveOwnAttachmentRoot()
        {
            if (_archiveLanAuthority != null && _archiveLanAuthority.IsPrimary && _archiveLanConfiguration != null)
                return Path.Combine(_archiveLanConfiguration.StorageRoot, ArchiveReplicaFolderName, ArchiveAttachmentFolderName);
            var context = new ArchiveSecurityContext(SyncUsername, SyncUsername, "", ArchivePermission.Read);
            return new ArchiveAttachmentStore(new AdvancedArchiveDatabase(context), context).RootPath;
        }

        /// <summary>
        /// A replica root set by OpenArchiveSource overrides this device's own database; an empty
        /// or whitespace value counts as unset.
        /// </summary>
        string ArchiveLocalDatabasePath()
        {
            return !string.IsNullOrWhiteSpace(_archiveSelectedReplicaRoot)
                ? Path.Combine(_archiveSelectedReplicaRoot, ArchiveDatabaseFileName) : ArchiveOwnDatabasePath();
        }

        /// <summary>
        /// Uses the same override rule as ArchiveLocalDatabasePath, so an opened received archive
        /// shows its own attachments.
        /// </summary>
        string ArchiveLocalAttachmentRoot()
        {
            return !string.IsNullOrWhiteSpace(_archiveSelectedReplicaRoot)
                ? Path.Combine(_archiveSelectedReplicaRoot, ArchiveAttachmentFolderName) : ArchiveOwnAttachmentRoot();
        }

        /// <summary>
        /// The store is bound to ArchiveLocalAttachmentRoot, so opening a received archive also
        /// redirects attachment reads and writes, capped at DailyScanMaxFileBytes.
        /// </summary>
        ArchiveAttachmentStore CreateAdvancedArchiveAttachmentStore()
        {
            return new ArchiveAttachmentStore(_advancedArchiveDatabase,
                _advancedArchiveSecurityContext, ArchiveLocalAttachmentRoot(), DailyScanMaxFileBytes);
        }

        /// <summary>
        /// Builds a new mailbox for the current authority and configuration, replacing any existing
        /// one. The mailbox is installed only if no stop, newer start or authority change happened
        /// during construction. The method then refreshes the UI, starts the three-second cycle
        /// loop and starts the LAN data host.
        /// </summary>
        async void StartArchiveLanRuntime()
        {
            var authority = _archiveLanAuthority;
            var config = _archiveLanConfiguration;
            if (authority == null || config == null) return;
            // This start's generation number; Stop or a later start increments the field, and the
            // check after the await detects it.
            int generation = ++_archiveLanStartGeneration;
            if (_archiveLanStop != null) _archiveLanStop.Cancel();
            if (_archiveLanMailbox != null) _archiveLanMailbox.Revoke();
            _archiveLanMailbox = null;
            // Each start gets a fresh token source; the previous one was cancelled just above so
            // its loop ends.
            _archiveLanStop = new System.Threading.CancellationTokenSource();
            var cancellation = _archiveLanStop.Token;
            string root = ArchiveLanPrivateRoot();
            // Paths are computed now from the current authority. For a primary they point under
            // the storage root, otherwise at the default archive.
            string database = ArchiveOwnDatabasePath();
            string files = ArchiveOwnAttachmentRoot();
            try
            {
                var mailbox = await ArchiveLanSetupWork.LatestAsync(ArchiveLanSetupChannel, (token) =>
                    new talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailbox(authority, config, root, database, files, config.LegacySourceRoot), cancellation);
                // Any of the three conditions means this start is stale, so the new mailbox is
                // revoked rather than leaked or installed.
                if (cancellation.IsCancellationRequested || generation != _archiveLanStartGeneration ||
                    !ReferenceEquals(authority, _archiveLanAuthority))
                {
                    mailbox.Revoke();
                    return;
                }
                // The authority is checked once more just before the mailbox is installed. A
                // failed check revokes the mailbox, ends in the catch below and leaves it unset.
                try { authority.DemandLive(); } catch { mailbox.Revoke(); throw; }
                _archiveLanMailbox = mailbox;
                await RefreshArchiveLanUiSnapshotAsync();
                // Runs one cycle, then waits three seconds, so consecutive cycles start about
                // cycle time plus 3 s apart. Cycle failures are swallowed so the loop keeps going.
                // It stops on cancellation or once another mailbox is installed.
                _ = Task.Run(async () =>
                {
                    while (!cancellation.IsCancellationRequested && ReferenceEquals(mailbox, _archiveLanMailbox))
                    {
                        try { await RunArchiveLanCycleAsync(false).ConfigureAwait(false); }
                        catch { }
                        try { await Task.Delay(3000, cancellation).ConfigureAwait(false); }
                        catch (OperationCanceledException) { break; }
                    }
                }, cancellation);
                // The data host gets the same database, private root and token as the loop.
                StartArchiveLanDataHost(authority, database, root, cancellation);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception)
            {
                // An error is shown only if this start is still the latest; failures of superseded
                // starts stay silent.
                if (generation == _archiveLanStartGeneration && _txtLanStatus != null)
                    _txtLanStatus.Text = exception.Message;
            }
        }

        /// <summary>
        /// Runs one mailbox transfer on a worker thread. A non-primary first enqueues its current
        /// snapshot, at most every 30 seconds unless force is set. After 5 seconds without
        /// completion the status shows a still-running message, but the method still waits for the
        /// transfer to end. The gate is always released and the UI refreshed afterwards.
        /// </summary>
        async Task RunArchiveLanCycleAsync(bool force)
        {
            var mailbox = _archiveLanMailbox;
            var stop = _archiveLanStop;
            if (mailbox == null || stop == null) return;
            // A zero timeout makes this non-blocking: if a cycle is already running, the call
            // returns at once instead of queueing, even when force is set.
            if (!await _archiveLanCycleGate.WaitAsync(0)) return;
            try
            {
                var token = stop.Token;
                var transfer = Task.Run(() =>
                {
                    // Refreshing is forced on request, but otherwise limited to once every 30 seconds.
                    if (_archiveLanAuthority != null && !_archiveLanAuthority.IsPrimary &&
                        (force || DateTime.UtcNow - _archiveLanLastSnapshotUtc > TimeSpan.FromSeconds(30)))
                    {
                        try
                        {
                            // With a snapshot at t=0 s, a cycle at t=20 s skips it and one at t=31
                            // s enqueues again. The timestamp moves only after a successful
                            // enqueue, so a refused enqueue is retried on the next cycle.
                            mailbox.EnqueueCurrentSnapshot(token);
                            _archiveLanLastSnapshotUtc = DateTime.UtcNow;
                        }
                        catch (UnauthorizedAccessException) { }
                    }
                    mailbox.ProcessOnce(force, token);
                }, token);
                // The delay shares the token, so on cancellation it completes first. The
                // cancellation check on the next line then suppresses the status message.
                var completed = await Task.WhenAny(transfer, Task.Delay(5000, token)).ConfigureAwait(false);
                // Application.Current is checked so nothing is posted to the dispatcher while the
                // application is shutting down.
                if (!ReferenceEquals(completed, transfer) && !token.IsCancellationRequested && Application.Current != null)
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The message is shown only if this cycle's mailbox is still current; a
                        // replaced runtime must not report on the old one.
                        if (ReferenceEquals(mailbox, _archiveLanMailbox))
                        {
                            _archiveLanStatusError = talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailbox.TransferStillRunningMessage;
                            UpdateArchiveLanControls();
                        }
                    }));
                // Persist the exception that was actually returned by the transfer task.
                await transfer.ConfigureAwait(false);
            }
            catch (OperationCanceledException) { }
            catch (Exception exception) { App.WriteStartupDiagnostic("LanTransfer:" + exception.GetType().Name); }
            finally
            {
                // Released in finally so a failed cycle never blocks later ones; every successful
                // WaitAsync(0) reaches this.
                _archiveLanCycleGate.Release();
                if (Application.Current != null)
                    Dispatcher.BeginInvoke(new Action(async () => await RefreshArchiveLanUiSnapshotAsync()));
            }
        }

        /// <summary>
        /// The path is checked with ArchiveLanPathSafety.Root and then created. Only a newly
        /// created directory gets a protected ACL: inheritance is cut, and only the current user,
        /// LocalSystem and Administrators get full control, inherited by subfolders and files. A
        /// directory that already existed keeps its ACL unchanged.
        /// </summary>
        static void MakePrivateDedicatedDirectory(string path)
        {
            talrorix.AdvancedArchive.Infrastructure.ArchiveLanPathSafety.Root(path, false);
            bool existed = Directory.Exists(path);
            Directory.CreateDirectory(path);
            if (existed) return;
            var security = new System.Security.AccessControl.DirectorySecurity();
            // true cuts inheritance from the parent, and false discards the inherited rules
            // instead of copying them, so only the three rules added below remain.
            security.SetAccessRuleProtection(true, false);
            foreach (var identity in new[] { WindowsIdentity.GetCurrent().User,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
                security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(identity,
                    System.Security.AccessControl.FileSystemRights.FullControl,
                    System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                    System.Security.AccessControl.PropagationFlags.None,
                    System.Security.AccessControl.AccessControlType.Allow));
            Directory.SetAccessControl(path, security);
        }

        /// <summary>
        /// Makes this device the LAN primary. It requires the verified primary role,
        /// policy-management rights and a UNC share path, and the user picks a parent folder. The
        /// worker derives a dedicated storage folder, publishes an instance id, migrates the
        /// existing local archive if needed, and saves the encrypted configuration. After that the
        /// runtime restarts and the window switches back to its own archive.
        /// </summary>
        async void ConfigureArchiveLanPrimary_Click(object sender, RoutedEventArgs e)
        {
            if (!IsVerifiedArchivePrimary() || !_canManageArchivePolicies || _archiveLanWorkerBusy)
            {
                if (TxtArchivePolicyStatus != null) TxtArchivePolicyStatus.Text = "فقط مدیر بایگانی می‌تواند نقش همگام اصلی را تنظیم کند.";
                return;
            }
            string share = (_txtLanShare.Text ?? "").Trim();
            // The share must be a UNC path; the check is ordinal and only looks at the leading two
            // backslashes.
            if (!share.StartsWith(@"\\", StringComparison.Ordinal)) { _txtLanStatus.Text = "مسیر اشتراک باید با \\ شروع شود."; return; }
            using (var picker = new Forms.FolderBrowserDialog { Description = "محل ذخیرهٔ صندوق شخصی این دستگاه" })
            {
                if (picker.ShowDialog() != Forms.DialogResult.OK) return;
                _archiveLanWorkerBusy = true;
                try
                {
                    // Capture UI state before leaving the Dispatcher.
                    DateTime managementUntil = _archiveSyncViewExpiresUtc;
                    // The management expiry (_archiveSyncViewExpiresUtc), authority,
                    // configuration, chosen folder and paths are read here on the dispatcher,
                    // before the worker runs.
                    var authority = _archiveLanAuthority;
                    var previous = _archiveLanConfiguration;
                    string selectedPath = picker.SelectedPath;
                    string hwid = GetArchiveSyncHwid();
                    string privateRoot = ArchiveLanPrivateRoot();
                    string binding = LanBinding();
                    string oldDatabasePath = ArchiveLocalDatabasePath();
                    string oldAttachmentPath = ArchiveLocalAttachmentRoot();
                    var configuration = await ArchiveLanSetupWork.RunAsync((token) =>
                    {
                        if (authority == null || !authority.IsPrimary) throw new UnauthorizedAccessException();
                        // The user selects a parent. The mailbox always lives below one
                        // generated, ACL-protected office directory.
                        // Never configure the removable media/share root directly.
                        string storageRoot = Path.Combine(talrorix.AdvancedArchive.Infrastructure.ArchiveLanPathSafety.Root(selectedPath, false),
                            "VeldemexOfficeSync" + talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.HashText(authority.OfficeId).Substring(0, HashPrefixLength));
                        // storageRoot is the checked parent plus a folder named from a fixed
                        // prefix and the first HashPrefixLength characters of HashText(OfficeId).
                        // The same office under the same parent therefore always maps to the same
                        // folder.
                        talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailbox.ValidateStorageRoot(storageRoot, authority.OfficeId);
                        MakePrivateDedicatedDirectory(storageRoot);
                        string sharedSetupRoot = talrorix.AdvancedArchive.Infrastructure.ArchiveLanPathSafety.Child(storageRoot, ArchiveSharedSetupFolderName);
                        Directory.CreateDirectory(sharedSetupRoot);
                        // A first setup gets a new configuration whose device and primary ids are
                        // both this HWID, plus a random instance id. Otherwise the existing
                        // configuration is copied by a serialize/deserialize round trip, so edits
                        // here do not touch the live object until commit.
                        var config = previous == null ? new talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxConfiguration
                        {
                            OfficeId = authority.OfficeId,
                            DeviceId = hwid,
                            PrimaryDeviceId = hwid,
                            Peers = new List<talrorix.AdvancedArchive.Infrastructure.ArchiveLanPeer>(),
                            InstanceId = Guid.NewGuid().ToString("N")
                        }
                            : talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.Deserialize<talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxConfiguration>(
                                talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.Serialize(previous));
                        // An already configured primary can only be reconfigured under the same
                        // storage folder, which means choosing the same parent folder again.
                        if (previous != null && config.StorageRoot != storageRoot)
                            throw new InvalidOperationException("مسیر محلی درگاه تنظیم‌شده را نمی‌توان با شاخهٔ اختصاصی جدید ادغام کرد.");
                        if (string.IsNullOrWhiteSpace(config.PrivateKey))
                        {
                            // The RSA pair is generated once and reused on later runs, so the
                            // public fingerprint stays stable across reconfiguration.
                            using (var key = new System.Security.Cryptography.RSACryptoServiceProvider(3072))
                            {
                                // With PersistKeyInCsp off, the key is not kept in a Windows key
                                // container; its material lives only in the configuration as XML.
                                key.PersistKeyInCsp = false;
                                config.PrivateKey = key.ToXmlString(true);
                                config.PublicKey = key.ToXmlString(false);
                            }
                        }
                        config.StorageRoot = storageRoot;
                        config.SharedRoot = talrorix.AdvancedArchive.Infrastructure.ArchiveLanPathSafety.Root(share, true);
                        // Publish only a random, globally unique identity.
                        talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.AtomicWrite(
                            Path.Combine(sharedSetupRoot, ArchiveSharedInstanceFileName), System.Text.Encoding.UTF8.GetBytes(config.InstanceId));
                        // The id is written inside the storage folder but read back through
                        // SharedRoot. The check therefore passes only when the UNC share actually
                        // exposes the setup folder just written.
                        if (!File.Exists(Path.Combine(config.SharedRoot, ArchiveSharedInstanceFileName)) ||
                            File.ReadAllText(Path.Combine(config.SharedRoot, ArchiveSharedInstanceFileName)) != config.InstanceId)
                            throw new IOException("هویت یکتای اشتراک در مسیر پایهٔ همگام‌سازی منتشر نشد: " + sharedSetupRoot);

                        // Move the existing local replica to this device's private mailbox store.
                        string migrationSource = oldDatabasePath, migrationFiles = oldAttachmentPath;
                        // Migration runs only while the dedicated replica has no database yet and
                        // the old local database exists, so a rerun never overwrites an existing
                        // replica.
                        string activeSource = Path.Combine(storageRoot, ArchiveReplicaFolderName, ArchiveDatabaseFileName);
                        bool sourceActive = File.Exists(activeSource);
                        if (!sourceActive && File.Exists(migrationSource))
                        {
                            var migrationContext = authority.TransportContext();
                            var migrationDatabase = new AdvancedArchiveDatabase(migrationSource, migrationContext);
                            migrationDatabase.Initialize();
                            string snapshotRoot = Path.Combine(privateRoot, "migration-" + Guid.NewGuid().ToString("N"));
                            // A fresh random recovery key protects the temporary full backup. It
                            // is saved encrypted next to the snapshot before the backup is made,
                            // so the snapshot can still be opened if the restore fails.
                            string recoveryKey = Convert.ToBase64String(talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.Random(DailyRecoveryTagLength));
                            talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.SavePrivate(snapshotRoot + ".recovery", recoveryKey, binding);
                            var backup = new talrorix.AdvancedArchive.Infrastructure.ArchiveBackupService(
                                migrationDatabase, new ArchiveAttachmentStore(migrationDatabase, migrationContext, migrationFiles, DailyScanMaxFileBytes), migrationContext);
                            backup.CreateFullBackup(snapshotRoot, recoveryKey);
                            backup.RestoreToEmptyDirectory(snapshotRoot, recoveryKey, Path.Combine(storageRoot, ArchiveReplicaFolderName));
                        }
                        // Revalidate before the configuration is committed.
                        authority.DemandLive();
                        // Do not save the configuration once the management view has expired.
                        if (DateTime.UtcNow >= managementUntil) throw new System.UnauthorizedAccessException();
                        // The configuration is saved only after the last authority and expiry
                        // checks pass; any earlier throw leaves the saved file unchanged.
                        talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.SavePrivate(Path.Combine(privateRoot, ArchiveLanMailboxFileName), config, binding);
                        return config;
                    });
                    // If the authority was replaced during setup, the result is discarded and the
                    // handler's catch shows the cancellation message.
                    if (!ReferenceEquals(authority, _archiveLanAuthority)) throw new System.OperationCanceledException();
                    authority.DemandLive();
                    _archiveLanConfiguration = configuration;
                    StartArchiveLanRuntime();
                    // Reconnect to this device's mailbox instead of holding a remote replica path.
                    _archiveSelectedReplicaRoot = "";
                    InvalidateAdvancedArchiveSession();
                    // The fingerprint is the first HashPrefixLength characters of HashText over
                    // the public key, the same value an operator can compare on other devices.
                    _txtLanStatus.Text = "درگاه اشتراک روی این دستگاه فعال شد. اثر انگشت عمومی: " + talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.HashText(configuration.PublicKey).Substring(0, HashPrefixLength);
                }
                catch (Exception exception) { _txtLanStatus.Text = exception.Message; }
                finally { _archiveLanWorkerBusy = false; }
            }
        }

        /// <summary>
        /// Issues a password-protected pairing file for the selected non-primary device. The file
        /// carries only the office, device and primary ids, the shared root, instance id, public
        /// key and that device's peer entry, and never the private key or storage root. The peer is
        /// added to the primary's saved configuration.
        /// </summary>
        async void ExportArchiveLanPeer_Click(object sender, RoutedEventArgs e)
        {
            var row = DgArchiveDevices.SelectedItem as ArchiveDeviceRow;
            if (!IsVerifiedArchivePrimary() || !_canManageArchivePolicies || row == null || row.IsPrimary ||
                _archiveLanConfiguration == null || _archiveLanWorkerBusy) return;
            // The suggested file name uses up to the first eight HWID characters; Math.Min covers
            // shorter ids.
            var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "کلید همزمانی امن|*.ksync", FileName = "archive-pairing-" + row.Hwid.Substring(0, Math.Min(8, row.Hwid.Length)) + ".ksync" };
            if (dialog.ShowDialog() != true) return;
            _archiveLanWorkerBusy = true;
            try
            {
                DateTime managementUntil = _archiveSyncViewExpiresUtc;
                var previous = _archiveLanConfiguration;
                var authority = _archiveLanAuthority;
                string password = _pwdLanPairing.Password;
                string path = dialog.FileName;
                string device = row.Hwid;
                string root = ArchiveLanPrivateRoot();
                string binding = LanBinding();
                var configuration = await ArchiveLanSetupWork.RunAsync((token) =>
                {
                    authority.DemandLive();
                    var setupConfig = talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.Deserialize<talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxConfiguration>(
                        talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.Serialize(previous));
                    // An existing peer is reused, so exporting again for the same device keeps its
                    // secret. Only an unknown device gets a new random secret.
                    var peer = setupConfig.Peers.FirstOrDefault(x => x.DeviceId == device);
                    if (peer == null) { peer = new talrorix.AdvancedArchive.Infrastructure.ArchiveLanPeer { DeviceId = device, Secret = Convert.ToBase64String(talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.Random(DailyRecoveryTagLength)) }; setupConfig.Peers.Add(peer); }
                    byte[] payload = talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.ExportPairing(new talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxConfiguration
                    {
                        OfficeId = authority.OfficeId,
                        DeviceId = device,
                        PrimaryDeviceId = authority.PrimaryDeviceId,
                        SharedRoot = setupConfig.SharedRoot,
                        InstanceId = setupConfig.InstanceId,
                        PublicKey = setupConfig.PublicKey,
                        Peers = new List<talrorix.AdvancedArchive.Infrastructure.ArchiveLanPeer> { peer }
                    }, password);
                    // Authority and management expiry are checked after the slow encryption step
                    // and before anything is written to disk.
                    authority.DemandLive();
                    if (DateTime.UtcNow >= managementUntil) throw new System.UnauthorizedAccessException();
                    File.WriteAllBytes(path, payload);
                    authority.DemandLive();
                    talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.SavePrivate(Path.Combine(root, ArchiveLanMailboxFileName), setupConfig, binding);
                    return setupConfig;
                });
                // A replaced authority returns silently here. The pairing file may already be
                // written, but the configuration in memory is left as it was.
                if (!ReferenceEquals(authority, _archiveLanAuthority)) return;
                authority.DemandLive();
                _archiveLanConfiguration = configuration;
                StartArchiveLanRuntime();
                _pwdLanPairing.Clear();
                _txtLanStatus.Text = "کلید همزمانی AES-256/HMAC برای دستگاه انتخاب‌شده صادر شد. اشتراک عمومی برای گیرنده فعال نیست.";
            }
            catch (Exception exception) { _txtLanStatus.Text = exception.Message; }
            finally { _archiveLanWorkerBusy = false; }
        }

        /// <summary>
        /// The primary picks the selected device's certificate file; its thumbprint and expiry are
        /// approved for that device in the LAN store the data host reads.
        /// </summary>
        async void ApproveArchiveLanCertificate_Click(object sender, RoutedEventArgs e)
        {
            var row = DgArchiveDevices.SelectedItem as ArchiveDeviceRow;
            if (!IsVerifiedArchivePrimary() || !_canManageArchivePolicies || row == null || row.IsPrimary ||
                _archiveLanConfiguration == null || _archiveLanWorkerBusy || DateTime.UtcNow >= _archiveSyncViewExpiresUtc) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "گواهی دستگاه|*.cer;*.crt" };
            if (dialog.ShowDialog() != true) return;
            _archiveLanWorkerBusy = true;
            try
            {
                // The store sits in a "private" subfolder of the LAN private root and is opened
                // with the window's current archive security context.
                var store = new ArchiveLanSyncStore(Path.Combine(ArchiveLanPrivateRoot(), "private"), _advancedArchiveSecurityContext);
                string path = dialog.FileName, device = row.Hwid;
                await ArchiveLanSetupWork.RunAsync((token) =>
                {
                    // The certificate is disposed after use; only its thumbprint and its NotAfter
                    // converted to UTC are stored for the device.
                    using (var certificate = new X509Certificate2(path)) { store.Initialize(); store.ApproveDeviceCertificate(device, device, certificate.Thumbprint, certificate.NotAfter.ToUniversalTime()); }
                    return true;
                });
                _txtLanStatus.Text = "گواهی دستگاه انتخاب‌شده تأیید شد.";
            }
            catch (Exception exception) { _txtLanStatus.Text = exception.Message; }
            finally { _archiveLanWorkerBusy = false; }
        }

        /// <summary>
        /// Joins this non-primary device to the primary's mailbox from a pairing file and the
        /// password typed in. The decrypted configuration must name this office, this device, the
        /// current primary and no private key. StorageRoot is cleared, and an optional existing
        /// archive folder, checked against the registered root, is recorded as the legacy source to
        /// transfer.
        /// </summary>
        async void ImportArchiveLanPeer_Click(object sender, RoutedEventArgs e)
        {
            // Any verified primary is excluded; only secondary devices import pairing files.
            if (IsVerifiedArchivePrimary() || _archiveLanWorkerBusy) return;
            var authority = _archiveLanAuthority;
            if (authority == null) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "کلید همزمانی امن|*.ksync" };
            if (dialog.ShowDialog() != true) return;
            // Optionally select a private archive copy on this device to transfer into the
            // encrypted primary mailbox.
            string sourcePath = null;
            using (var folder = new Forms.FolderBrowserDialog { Description = "پوشهٔ بایگانی فعلی همین دستگاه (اختیاری)", SelectedPath = _archiveRootPath ?? "" })
                if (folder.ShowDialog() == Forms.DialogResult.OK) sourcePath = folder.SelectedPath;
            string path = dialog.FileName;
            string password = _pwdLanPairing.Password;
            string hwid = GetArchiveSyncHwid();
            string root = ArchiveLanPrivateRoot();
            string binding = LanBinding();
            string registeredRoot = LoadArchiveRootPath();
            _archiveLanWorkerBusy = true;
            try
            {
                var configuration = await ArchiveLanSetupWork.RunAsync((token) =>
                {
                    authority.DemandLive();
                    // The size is checked before the file is read, so an oversized file is
                    // rejected without being loaded into memory.
                    if (new FileInfo(path).Length > ArchiveLanMailboxCrypto.MaximumEnvelope) throw new InvalidDataException();
                    var setupConfig = talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.ImportPairing<talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxConfiguration>(File.ReadAllBytes(path), password);
                    // A pairing file meant for another device, office or primary, one that names
                    // the primary itself, or one carrying a private key, is rejected as
                    // unauthorized.
                    if (setupConfig.OfficeId != authority.OfficeId || setupConfig.DeviceId != hwid || setupConfig.PrimaryDeviceId != authority.PrimaryDeviceId || setupConfig.DeviceId == setupConfig.PrimaryDeviceId || !string.IsNullOrEmpty(setupConfig.PrivateKey)) throw new UnauthorizedAccessException();
                    // A secondary has no storage root; ArchiveOwnDatabasePath uses StorageRoot
                    // only for a primary, so this device keeps its default archive.
                    setupConfig.StorageRoot = null;
                    setupConfig.LegacySourceRoot = sourcePath == null ? null : talrorix.AdvancedArchive.Infrastructure.ArchiveLanPathSafety.RequireArchiveSource(sourcePath, registeredRoot);
                    authority.DemandLive();
                    talrorix.AdvancedArchive.Infrastructure.ArchiveLanMailboxCrypto.SavePrivate(Path.Combine(root, ArchiveLanMailboxFileName), setupConfig, binding);
                    return setupConfig;
                });
                if (!ReferenceEquals(authority, _archiveLanAuthority)) return;
                authority.DemandLive();
                _archiveLanConfiguration = configuration;
                StartArchiveLanRuntime();
                _pwdLanPairing.Clear();
                _txtLanStatus.Text = "کلید همزمانی امن این دستگاه ثبت شد و همگام‌سازی خودکار از سرور شروع می‌شود.";
            }
            catch (Exception exception) { _txtLanStatus.Text = exception.Message; }
            finally { _archiveLanWorkerBusy = false; }
        }

        /// <summary>
        /// Opens a received snapshot on the primary. The receipt's stored Directory must resolve to
        /// the same full path the mailbox derives for it, otherwise the request is refused.
        /// </summary>
        void OpenReceivedArchive_Click(object sender, RoutedEventArgs e)
        {
            var receipt = _cmbLanReceived.SelectedItem as talrorix.AdvancedArchive.Infrastructure.ArchiveLanSnapshotReceipt;
            var mailbox = _archiveLanMailbox;
            if (receipt == null || mailbox == null || !IsVerifiedArchivePrimary()) return;
            try
            {
                string received = mailbox.ReceivedDirectory(receipt);
                // Comparing normalized full paths means relative segments in the stored directory
                // cannot point the view outside the mailbox's received location.
                if (Path.GetFullPath(receipt.Directory) != Path.GetFullPath(received)) throw new UnauthorizedAccessException();
                OpenArchiveSource(received);
            }
            catch (Exception exception) { if (_txtLanStatus != null) _txtLanStatus.Text = exception.Message; }
        }

        /// <summary>
        /// Pointing the selected replica root at the path redirects ArchiveLocalDatabasePath and
        /// ArchiveLocalAttachmentRoot. The session is invalidated so the archive reopens against
        /// the new location before the sync frame is shown.
        /// </summary>
        void OpenArchiveSource(string path)
        {
            // Only a primary device may open a received archive.
            if (!IsVerifiedArchivePrimary()) return;
            _archiveSelectedReplicaRoot = path;
            InvalidateAdvancedArchiveSession();
            HideAllPopups();
            ShowFrame(SyncFrame);
        }
    }
}
