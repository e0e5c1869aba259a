/*
 * Carries archive snapshots from secondary devices to one primary device, and read-only queries
 * back the other way, as sealed files in a shared folder tree. On a secondary,
 * EnqueueCurrentSnapshot writes a full backup into the private queue and records a job.
 * ProcessOnce then copies the packet and a notice into the device's outbox folder and picks up
 * receipts sealed with the primary's private key. On the primary, ProcessOnce restores each
 * noticed packet into an incoming directory, commits and returns a receipt, and answers .paask
 * requests with .paanswer files. ReadAsync and DownloadAttachment write those requests and poll
 * for the answers. Shared state is guarded by _gate, and every operation re-reads the authority,
 * so Revoke stops all later calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>Independent private mailbox with different primary and secondary roots.</summary>
    public sealed class ArchiveLanMailbox
    {
        /// <summary>
        /// Not readonly because RefreshAuthority replaces it. It is read only through Authority(),
        /// under _gate.
        /// </summary>
        private ArchiveLanAccountAuthority _authority;
        private readonly ArchiveLanMailboxConfiguration _configuration;
        /// <summary>
        /// Fixed at construction. _privateRoot holds the queue and the sync store, _database and
        /// _attachments are the local live archive, _legacy is null when no legacy folder was
        /// given, and _queueRoot is privateRoot\queue.
        /// </summary>
        private readonly string _privateRoot, _database, _attachments, _legacy, _queueRoot;
        /// <summary>
        /// Only Revoke sets this, and nothing in this class clears it, so once set, Authority() and
        /// RefreshAuthority throw on every later call.
        /// </summary>
        private bool _revoked;
        /// <summary>
        /// Guards _authority, _revoked and _lastError. It is held only for those field accesses and
        /// never across file or database work.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Cleared at the start of ProcessOnce. Each later failure overwrites it, so after a pass
        /// it holds only the last failure.
        /// </summary>
        private string _lastError = String.Empty;
        /// <summary>
        /// The authority must be live, and its office, device and primary device must equal the
        /// configuration's. The roots are then resolved, the queue folder is created, the rules for
        /// the device's role are checked, and the private sync store is initialized.
        /// </summary>
        public ArchiveLanMailbox(ArchiveLanAccountAuthority authority, ArchiveLanMailboxConfiguration configuration, string privateRoot, string database, string attachments, string legacy)
        {
            authority.DemandLive();
            if (configuration.OfficeId != authority.OfficeId || configuration.DeviceId != authority.DeviceId || configuration.PrimaryDeviceId != authority.PrimaryDeviceId) throw new UnauthorizedAccessException("استيراد پروندۀ صندوق همگام‌سازی با حساب فعال یکسان نیست.");
            _authority = authority;
            _configuration = configuration;
            _privateRoot = ArchiveLanPathSafety.Root(privateRoot, false);
            _database = Path.GetFullPath(database);
            _attachments = ArchiveLanPathSafety.Root(attachments, false);
            // A blank legacy argument becomes null, and DataRevision skips hashing legacy files
            // when the value is null.
            _legacy = String.IsNullOrWhiteSpace(legacy) ? null : ArchiveLanPathSafety.Root(legacy, true);
            _queueRoot = ArchiveLanPathSafety.Child(_privateRoot, "queue");
            // Created up front so EnqueueCurrentSnapshot can write packets straight into it.
            Directory.CreateDirectory(_queueRoot);
            // Role split: the primary must hold the private key that seals receipts and answers,
            // and its storage root must pass the length check. A secondary must hold no private
            // key, and its peer list must have exactly one entry, its own device, so it carries
            // only its own shared secret.
            if (authority.IsPrimary)
            {
                if (String.IsNullOrWhiteSpace(configuration.PrivateKey)) throw new CryptographicException("کلید خصوصی صندوق مرکزی موجود نیست.");
                ValidateStorageRoot(configuration.StorageRoot, authority.OfficeId);
            }
            else if (!String.IsNullOrEmpty(configuration.PrivateKey) || configuration.Peers == null || configuration.Peers.Count != 1 || configuration.Peers[0].DeviceId != authority.DeviceId)
            {
                throw new UnauthorizedAccessException("صندوق ارسالی یک دستگاه نمی‌تواند کلید خصوصی سایر پست‌چی‌ها را در اختیار داشته باشد.");
            }
            // Runs last, so no store is initialized for a configuration that failed a check.
            Store().InitializeMailbox();
        }
        /// <summary>
        /// Throws when the longest path built under the root could exceed 250 characters. The fixed
        /// parts add 9+1+32+6+1+32+42 = 123. For example, root "C:\A" (4 characters) and a
        /// 10-character office give 4+123+10 = 137, which passes, while a 130-character root gives
        /// 263 and is refused.
        /// </summary>
        public static void ValidateStorageRoot(string root, string office)
        {
            string full = ArchiveLanPathSafety.Root(root, false);
            // Counts only letters, digits, '-' and '_' in the office id, capped at 48. A null
            // office counts as 0.
            int officeLength = Math.Min(48, (office ?? String.Empty).Count(c => Char.IsLetterOrDigit(c) || c == '-' || c == '_'));
            int worst = full.Length + "\\mailbox\\".Length + 1 + 32 + 6 + officeLength + 1 + 32 + 42;
            if (worst > 250) throw new PathTooLongException("مسیر نهایی پیوست همگام‌سازی طولانی است. یک ریشۀ کوتاه‌تر مانند Z: یا C:\\A انتخاب کنید.");
        }
        /// <summary>
        /// Swaps in a newer authority for the same office, device and primary, for example one with
        /// changed device rules. Rule() and Store() read it on their next call.
        /// </summary>
        public void RefreshAuthority(ArchiveLanAccountAuthority value)
        {
            // The identity is checked against the fixed configuration before liveness, so another
            // office or device is refused even when its authority is live.
            if (value.OfficeId != _configuration.OfficeId || value.DeviceId != _configuration.DeviceId || value.PrimaryDeviceId != _configuration.PrimaryDeviceId) throw new UnauthorizedAccessException("تغییر هویت دفتر یا دستگاه در صندوق فعال پشتیبانی نمی‌شود.");
            value.DemandLive();
            lock (_gate)
            {
                if (_revoked) throw new UnauthorizedAccessException("صندوق همگام‌سازی به‌دلیل تغییر یا حذف حساب دستگاه بسته شده است.");
                _authority = value;
            }
        }
        /// <summary>
        /// Closes the mailbox for good. Every public operation goes through Authority(), so each
        /// later call throws UnauthorizedAccessException.
        /// </summary>
        public void Revoke()
        {
            lock (_gate) _revoked = true;
        }
        /// <summary>
        /// Single gate for every operation: under the lock it refuses a revoked mailbox and
        /// re-demands liveness, so an expired authority fails here rather than partway through
        /// later I/O.
        /// </summary>
        private ArchiveLanAccountAuthority Authority()
        {
            lock (_gate)
            {
                if (_revoked) throw new UnauthorizedAccessException("صندوق همگام‌سازی به‌دلیل تغییر یا حذف حساب دستگاه بسته شده است.");
                _authority.DemandLive();
                return _authority;
            }
        }
        /// <summary>
        /// Builds a new store on each call with the current authority's transport context, so a
        /// refreshed authority takes effect at once.
        /// </summary>
        private ArchiveLanSyncStore Store() { return new ArchiveLanSyncStore(Path.Combine(_privateRoot, "private"), Authority().TransportContext()); }
        private ArchiveLanDeviceRule Rule(string device)
        {
            // Looked up in the current authority's device list, so permission changes made through
            // RefreshAuthority apply to the next check. A device that is not listed is refused.
            ArchiveLanDeviceRule rule = Authority().Devices.FirstOrDefault(d => d.DeviceId == device);
            if (rule == null) throw new UnauthorizedAccessException("دستگاه فرستندۀ همگام‌سازی در فهرست مجوزها یافت نشد.");
            return rule;
        }
        private ArchiveLanPeer Peer(string device)
        {
            // Peers come from the fixed configuration. A null list is treated as empty, so the
            // lookup throws instead of failing on null.
            ArchiveLanPeer peer = (_configuration.Peers ?? new List<ArchiveLanPeer>()).FirstOrDefault(p => p.DeviceId == device);
            if (peer == null) throw new UnauthorizedAccessException("دستگاه مقابل در میان پست‌چی‌های مجاز این دفتر نیست.");
            return peer;
        }
        /// <summary>
        /// Both roles address the same layout: a secondary uses the configured SharedRoot, and the
        /// primary uses StorageRoot\mailbox.
        /// </summary>
        private string MailRoot()
        {
            if (!Authority().IsPrimary) return ArchiveLanPathSafety.Root(_configuration.SharedRoot, true);
            return ArchiveLanPathSafety.Child(_configuration.StorageRoot, "mailbox");
        }
        /// <summary>
        /// The section is split on backslashes into path segments, and the first 32 characters of
        /// the device id's hash are appended. For example, "private\outbox" for device D becomes
        /// MailRoot\private\outbox\&lt;32 hash characters&gt;, so raw device ids never appear in
        /// paths.
        /// </summary>
        private string MailDirectory(string section, string device) { return ArchiveLanPathSafety.Child(MailRoot(), section.Split('\\').Concat(new[] { ArchiveLanMailboxCrypto.HashText(device).Substring(0, 32) }).ToArray()); }
        public string LastError { get { lock (_gate) return _lastError; } }
        public string Summary() { return Store().SnapshotSummary(); }
        /// <summary>
        /// Only the primary keeps received snapshots. A secondary gets UnauthorizedAccessException.
        /// </summary>
        public IList<ArchiveLanSnapshotReceipt> Received() { if (!Authority().IsPrimary) throw new UnauthorizedAccessException(); return Store().LatestReceivedSnapshots(); }
        /// <summary>
        /// Accepts a receipt only on the primary and only for its own office. The id must be a
        /// hyphenated GUID, and the stored directory must resolve to
        /// StorageRoot\incoming\&lt;id&gt;.
        /// </summary>
        public string ReceivedDirectory(ArchiveLanSnapshotReceipt receipt)
        {
            if (!Authority().IsPrimary || receipt.OfficeId != Authority().OfficeId) throw new UnauthorizedAccessException();
            Guid id;
            if (!Guid.TryParseExact(receipt.Id, "D", out id)) throw new InvalidDataException();
            string expected = ArchiveLanPathSafety.Child(_configuration.StorageRoot, "incoming", receipt.Id);
            // The comparison is on full paths and ignores case. The returned value is the
            // recomputed path, not the receipt's own string.
            if (!String.Equals(Path.GetFullPath(receipt.Directory), expected, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException();
            return expected;
        }
        /// <summary>
        /// A send is allowed only from a non-primary source to the primary, and only while the
        /// source's rule has SendEnabled.
        /// </summary>
        private void DemandSend(string source, string destination)
        {
            ArchiveLanAccountAuthority authority = Authority();
            if (source == authority.PrimaryDeviceId || destination != authority.PrimaryDeviceId || !Rule(source).SendEnabled) throw new UnauthorizedAccessException("ارسال در فهرست مجوزهای محلی این دستگاه فعال نیست.");
        }
        /// <summary>
        /// Computes a revision hash of the office's data. The ledger starts as "0", becomes the
        /// highest audit global_sequence for the office when the database file exists, and then
        /// gets "|relative path|SHA-256" appended for each legacy archive file in ordinal path
        /// order. For example, sequence 42 with no legacy folder hashes "42".
        /// </summary>
        public static string DataRevision(string database, string office, string legacy)
        {
            string ledger = "0";
            if (File.Exists(database))
            {
                // Opened read-only and without pooling, so the revision check holds no pooled
                // handle to the live file.
                using (var connection = new System.Data.SQLite.SQLiteConnection("Data Source=" + database + ";Read Only=True;Pooling=False"))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // COALESCE turns an office with no audit events into 0, the same value as
                        // a missing database.
                        command.CommandText = "SELECT COALESCE(MAX(global_sequence),0) FROM audit_events WHERE office_id=@office";
                        command.Parameters.AddWithValue("@office", office);
                        ledger = Convert.ToString(command.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }
            if (!String.IsNullOrWhiteSpace(legacy) && Directory.Exists(legacy))
            {
                // Sorting ordinally makes the ledger independent of the order of directory
                // enumeration. Substring removes the legacy prefix, so moving the legacy root
                // alone does not change the hash.
                foreach (string path in ArchiveLanPathSafety.ArchiveFiles(legacy).OrderBy(f => f, StringComparer.Ordinal)) ledger += "|" + path.Substring(legacy.Length) + "|" + ArchiveLanFileHash.Sha256File(path);
            }
            return ArchiveLanMailboxCrypto.HashText(ledger);
        }
        /// <summary>
        /// Returns false on the primary, or when a snapshot of the same revision was already
        /// recorded for this sender and primary. Otherwise it writes a full backup to
        /// queue\&lt;guid&gt;.pachat and records a job, which SendPending later moves.
        /// </summary>
        public bool EnqueueCurrentSnapshot(CancellationToken cancellation)
        {
            ArchiveLanAccountAuthority authority = Authority();
            if (authority.IsPrimary) return false;
            DemandSend(authority.DeviceId, authority.PrimaryDeviceId);
            ArchiveSecurityContext context = authority.TransportContext();
            var database = new AdvancedArchiveDatabase(_database, context);
            // The live database is initialized before the revision is read and the backup is
            // taken.
            database.Initialize();
            string revision = DataRevision(_database, authority.OfficeId, _legacy);
            ArchiveLanSyncStore store = Store();
            // Duplicate suppression: unchanged data yields the same revision, so no new backup is
            // made.
            if (store.HasSnapshotRevision(authority.DeviceId, authority.PrimaryDeviceId, revision)) return false;
            ArchiveLanPeer peer = Peer(authority.DeviceId);
            string id = Guid.NewGuid().ToString("D");
            string path = ArchiveLanPathSafety.Child(_queueRoot, id + ".pachat");
            var attachments = new ArchiveAttachmentStore(database, context, _attachments, 104857600L);
            // The backup is given the device's shared secret, the same secret the primary later
            // passes to RestoreToEmptyDirectory for this sender.
            ArchiveBackupResult backup = new ArchiveBackupService(database, attachments, context, _legacy).CreateFullBackup(path, peer.Secret, cancellation);
            // The job records the backup's hash and size, which every later copy of the packet is
            // checked against.
            store.EnqueueSnapshot(new ArchiveLanSnapshotJob { Id = id, OfficeId = authority.OfficeId, Sender = authority.DeviceId, Recipient = authority.PrimaryDeviceId, Revision = revision, Sha256 = backup.Sha256, Size = backup.SizeBytes, Path = path });
            return true;
        }
        /// <summary>
        /// Copies a packet only when its size and SHA-256 match the expected values, through a
        /// temporary file, so a half-written or altered copy never appears under the destination
        /// name.
        /// </summary>
        private static void CopyVerified(string source, string destination, string expected, long size, CancellationToken cancellation)
        {
            // The size must be from 1 byte up to 536,870,912 bytes (512 MiB) and must equal the
            // source file's length before any copying.
            if (size < 1 || size > 512L * 1024 * 1024 || new FileInfo(source).Length != size) throw new InvalidDataException("اندازۀ بستۀ همگام‌سازی با ظرف رمزدار مطابقت ندارد.");
            ArchiveLanPathSafety.CheckReparse(source);
            ArchiveLanPathSafety.CheckReparse(destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // An existing destination is kept, never overwritten. A matching hash counts as
            // already copied, and a different hash throws.
            if (File.Exists(destination))
            {
                if (ArchiveLanFileHash.Sha256File(destination) != expected) throw new InvalidDataException("بستۀ مقصد هم‌نام محتوای متفاوت دارد. فایل موجود برای دفاع در برابر تخته برداشته نشد.");
                return;
            }
            // A random 8-character suffix keeps parallel or leftover temporary files from
            // colliding.
            string temporary = destination + ".new" + Guid.NewGuid().ToString("D").Substring(0, 8) + ".tmp";
            try
            {
                // CreateNew fails rather than reuse a stray temporary file, and FileShare.None
                // blocks readers while the copy is written.
                using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read), output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536]; int read;
                    // Cancellation is checked after each 64 KiB block, so a large copy stops
                    // promptly. The finally block then removes the partial file.
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancellation.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
                    // Flush(true) pushes the data to disk before it is re-hashed and renamed.
                    output.Flush(true);
                }
                // The written copy is re-hashed rather than trusting the source read, so
                // corruption during the write is caught before the rename.
                if (new FileInfo(temporary).Length != size || ArchiveLanFileHash.Sha256File(temporary) != expected) throw new InvalidDataException("امضای SHA-256 بستۀ محلی با ظرف رمزدار مطابقت ندارد.");
                // File.Move throws if the destination appeared in the meantime. The finally block
                // then deletes the temporary file.
                File.Move(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Compares identity fields but not Size or Path. A null first argument, such as a missing
        /// identity file's contents, gives false.
        /// </summary>
        private static bool SameSnapshot(ArchiveLanSnapshotJob a, ArchiveLanSnapshotJob b)
        {
            return a != null && a.Id == b.Id && a.OfficeId == b.OfficeId && a.Sender == b.Sender && a.Recipient == b.Recipient && a.Revision == b.Revision && a.Sha256 == b.Sha256;
        }
        /// <summary>
        /// Refuses to work unless MailRoot\instance.txt exists and its whole text equals the
        /// configured InstanceId, so a mail root of another setup is never used.
        /// </summary>
        private void CheckInstance()
        {
            string shared = ArchiveLanPathSafety.Child(MailRoot(), "instance.txt");
            if (!File.Exists(shared) || File.ReadAllText(shared) != _configuration.InstanceId) throw new UnauthorizedAccessException("صندوق ریشۀ اشتراکی با خانوادۀ مرکز همگام‌سازی یکسان نیست.");
        }
        /// <summary>
        /// Runs one pass for the device's role. The primary receives snapshots before answering
        /// read requests, and a secondary sends its pending jobs. Any escaping exception is
        /// recorded in LastError and rethrown.
        /// </summary>
        public void ProcessOnce(bool force, CancellationToken cancellation)
        {
            lock (_gate) _lastError = String.Empty;
            try
            {
                cancellation.ThrowIfCancellationRequested(); Authority().DemandLive(); CheckInstance();
                // Authority() is re-read at this point, so a revocation between the checks and
                // here still throws.
                if (Authority().IsPrimary) { ReceiveSnapshots(cancellation); ProcessReadRequests(cancellation); }
                else SendPending(force, cancellation);
            }
            catch (Exception ex) { lock (_gate) _lastError = ex is UnauthorizedAccessException ? ex.Message : ex.GetType().Name; throw; }
        }
        /// <summary>
        /// Sends each pending job by copying its packet and then a sealed notice into the device's
        /// outbox, and acknowledges jobs whose receipt from the primary has appeared. A failing job
        /// is marked failed in the store, and the loop moves on.
        /// </summary>
        private void SendPending(bool force, CancellationToken cancellation)
        {
            ArchiveLanAccountAuthority authority = Authority();
            ArchiveLanDeviceRule rule = Rule(authority.DeviceId);
            // A device whose sending was disabled returns quietly rather than throwing, so
            // ProcessOnce does not record an error.
            if (!rule.SendEnabled) return;
            // The shared secret is decoded once and used both to seal notices and to open
            // receipts.
            byte[] secret = Convert.FromBase64String(Peer(authority.DeviceId).Secret);
            ArchiveLanSyncStore store = Store();
            foreach (ArchiveLanSnapshotJob job in store.PendingSnapshots(force))
            {
                // Each job has its own try. Cancellation is rethrown to end the whole pass, and
                // any other failure goes to SnapshotFailed with the message for permission errors
                // or just the type name otherwise.
                try
                {
                    cancellation.ThrowIfCancellationRequested(); DemandSend(job.Sender, job.Recipient);
                    // The trailing separator in the prefix test rejects sibling folders such as
                    // "queue2" that merely begin with the queue path.
                    if (!job.Path.StartsWith(_queueRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("مسیر بستۀ همگام‌سازی در پوشۀ امن صف نیست.");
                    string outboxDevice = MailDirectory("private\\outbox", authority.DeviceId);
                    string inboxDevice = MailDirectory("exchange\\dispatches", authority.DeviceId);
                    Directory.CreateDirectory(outboxDevice); Directory.CreateDirectory(inboxDevice);
                    string dispatch = ArchiveLanPathSafety.Child(outboxDevice, job.Id + ".pachat");
                    // A different file already at the dispatch name is renamed aside with a GUID
                    // suffix, because CopyVerified would otherwise throw on the hash mismatch.
                    if (File.Exists(dispatch) && ArchiveLanFileHash.Sha256File(dispatch) != job.Sha256) File.Move(dispatch, dispatch + ".conflict-" + Guid.NewGuid().ToString("D"));
                    // The packet is copied before the notice is written, so a notice seen by the
                    // primary always follows a fully verified packet.
                    CopyVerified(job.Path, dispatch, job.Sha256, job.Size, cancellation);
                    // The notice carries every job field except Path, so the local queue location
                    // never reaches the shared folder.
                    var marker = new ArchiveLanSnapshotJob { Id = job.Id, OfficeId = job.OfficeId, Sender = job.Sender, Recipient = job.Recipient, Revision = job.Revision, Sha256 = job.Sha256, Size = job.Size };
                    ArchiveLanMailboxCrypto.AtomicWrite(ArchiveLanPathSafety.Child(outboxDevice, job.Id + ".paynotice"), ArchiveLanMailboxCrypto.Seal(marker, secret, null));
                    string receiptPath = ArchiveLanPathSafety.Child(inboxDevice, job.Id + ".parescue");
                    if (File.Exists(receiptPath))
                    {
                        // The receipt is opened with the primary's public key as well as the
                        // secret, so a receipt sealed only with the shared secret is not accepted.
                        ArchiveLanSnapshotReceipt receipt = ArchiveLanMailboxCrypto.Open<ArchiveLanSnapshotReceipt>(ReadEnvelope(receiptPath), secret, _configuration.PublicKey);
                        // The receipt must name this office, this device, the primary, and the
                        // job's id and revision before the job is acknowledged.
                        if (receipt.OfficeId != authority.OfficeId || receipt.Sender != authority.DeviceId || receipt.Primary != authority.PrimaryDeviceId || receipt.Id != job.Id || receipt.Revision != job.Revision) throw new UnauthorizedAccessException("رسید امضاشدۀ صندوق ارسالی هویت دفتر یا دستگاه را تغییر داده است.");
                        store.SnapshotAcknowledged(receipt);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { store.SnapshotFailed(job, ex is UnauthorizedAccessException ? ex.Message : ex.GetType().Name); }
            }
        }
        /// <summary>
        /// Reads a sealed file only if it passes the reparse check and is no larger than 8,392,704
        /// bytes.
        /// </summary>
        private static byte[] ReadEnvelope(string path)
        {
            ArchiveLanPathSafety.CheckReparse(path);
            if (new FileInfo(path).Length > 8392704) throw new InvalidDataException();
            return File.ReadAllBytes(path);
        }
        /// <summary>
        /// Restores noticed packets on the primary. A notice whose packet is already recorded with
        /// the same hash skips the restore and simply gets its receipt written again, so a lost
        /// receipt is recovered on the next pass.
        /// </summary>
        private void ReceiveSnapshots(CancellationToken cancellation)
        {
            ArchiveLanAccountAuthority authority = Authority();
            foreach (ArchiveLanPeer peer in (_configuration.Peers ?? new List<ArchiveLanPeer>()).ToArray())
            {
                // Peers whose rule is missing or has sending disabled are skipped without an
                // error.
                if (!authority.Devices.Any(d => d.DeviceId == peer.DeviceId && d.SendEnabled)) continue;
                string inboxDevice = MailDirectory("private\\outbox", peer.DeviceId);
                if (!Directory.Exists(inboxDevice)) continue;
                // At most the 8 oldest notices per peer are taken in a pass, ordered by last write
                // time, which bounds the work done in one ProcessOnce call.
                foreach (string marker in Directory.GetFiles(inboxDevice, "*.paynotice").OrderBy(File.GetLastWriteTimeUtc).Take(8))
                {
                    // Any failure other than cancellation is written to LastError, and the notice
                    // stays in place, so it is retried on the next pass.
                    try
                    {
                        cancellation.ThrowIfCancellationRequested(); DemandSend(peer.DeviceId, authority.PrimaryDeviceId);
                        byte[] secret = Convert.FromBase64String(peer.Secret);
                        ArchiveLanSnapshotJob job = ArchiveLanMailboxCrypto.Open<ArchiveLanSnapshotJob>(ReadEnvelope(marker), secret, null);
                        // The notice must carry a hyphenated GUID id, this office, this peer as
                        // sender and the primary as recipient, and its file name must equal
                        // <id>.paynotice, so a notice copied under another name is refused.
                        Guid parsedId; if (!Guid.TryParseExact(job.Id, "D", out parsedId) || job.OfficeId != authority.OfficeId || job.Sender != peer.DeviceId || job.Recipient != authority.PrimaryDeviceId || Path.GetFileName(marker) != job.Id + ".paynotice") throw new UnauthorizedAccessException("نشان بسته با مسیر یا هویت فرستنده و دفتر آن یکسان نیست.");
                        ArchiveLanSyncStore store = Store();
                        ArchiveLanSnapshotReceipt stored = store.ReceivedSnapshot(peer.DeviceId, job.Id);
                        // Once a receipt is committed, a notice with the same id but a different
                        // hash is refused, and the earlier restore stays as it is.
                        if (stored != null && stored.Sha256 != job.Sha256) throw new InvalidDataException("همان بستۀ همگام‌سازی با محتوای رسید قبلاً انتشار یافته ولی نشان تازه دارای خلاصۀ امضا متفاوت است؛ نسخۀ قبلی حفظ شد.");
                        if (stored == null)
                        {
                            string incomingRoot = ArchiveLanPathSafety.Child(_configuration.StorageRoot, "incoming");
                            Directory.CreateDirectory(incomingRoot);
                            string packet = ArchiveLanPathSafety.Child(incomingRoot, job.Id + ".pachat");
                            // The packet is copied into StorageRoot\incoming\<id>.pachat and
                            // verified against the notice's hash and size. That copy is left in
                            // place after the restore.
                            CopyVerified(ArchiveLanPathSafety.Child(inboxDevice, job.Id + ".pachat"), packet, job.Sha256, job.Size, cancellation);
                            string directory = ArchiveLanPathSafety.Child(incomingRoot, job.Id);
                            ArchiveSecurityContext context = authority.TransportContext();
                            var database = new AdvancedArchiveDatabase(_database, context);
                            database.Initialize();
                            // The restore goes into a uniquely named staging folder and is moved
                            // into place only after its identity file is written. A crash
                            // therefore leaves a staging folder, never a partial directory under
                            // the final name.
                            if (!Directory.Exists(directory))
                            {
                                string stage = ArchiveLanPathSafety.Child(incomingRoot, ".restore-in-progress-" + Guid.NewGuid().ToString("D"));
                                new ArchiveBackupService(database, new ArchiveAttachmentStore(database, context, _attachments, 104857600L), context).RestoreToEmptyDirectory(packet, peer.Secret, stage, cancellation);
                                ArchiveLanMailboxCrypto.AtomicWrite(ArchiveLanPathSafety.Child(stage, "snapshot-identity.json"), System.Text.Encoding.UTF8.GetBytes(ArchiveLanMailboxCrypto.Serialize(job)));
                                Directory.Move(stage, directory);
                            }
                            else
                            {
                                string identityPath = ArchiveLanPathSafety.Child(directory, "snapshot-identity.json");
                                // A directory left from an earlier, uncommitted pass is reused
                                // only if its identity file matches this notice. Any other content
                                // throws, and the directory is kept.
                                if (!File.Exists(identityPath) || !SameSnapshot(ArchiveLanMailboxCrypto.Deserialize<ArchiveLanSnapshotJob>(File.ReadAllText(identityPath)), job)) throw new InvalidDataException("صندوق آزمایشی همان مسیر نشان قبلی را نگه داشته ولی صحت بستۀ همگام‌سازی قبلاً expose نشده است؛ مقصد متفاوت حفظ شد.");
                            }
                            // The identity file is rewritten in both branches, so it always holds
                            // the job that is about to be committed.
                            ArchiveLanMailboxCrypto.AtomicWrite(ArchiveLanPathSafety.Child(directory, "snapshot-identity.json"), System.Text.Encoding.UTF8.GetBytes(ArchiveLanMailboxCrypto.Serialize(job)));
                            // Permission is checked again after the possibly long restore, so a
                            // send right withdrawn in the meantime stops the commit.
                            cancellation.ThrowIfCancellationRequested(); DemandSend(peer.DeviceId, authority.PrimaryDeviceId);
                            stored = new ArchiveLanSnapshotReceipt { Id = job.Id, OfficeId = authority.OfficeId, Sender = peer.DeviceId, Primary = authority.PrimaryDeviceId, Revision = job.Revision, Sha256 = job.Sha256, Directory = directory, ReceivedUtc = DateTime.UtcNow.ToString("O") };
                            store.CommitReceivedSnapshot(stored);
                        }
                        string outboxDevice = MailDirectory("exchange\\dispatches", peer.DeviceId);
                        Directory.CreateDirectory(outboxDevice);
                        // The receipt is sealed with the primary's private key, which the sender
                        // checks with its public key, and goes to exchange\dispatches for that
                        // device.
                        ArchiveLanMailboxCrypto.AtomicWrite(ArchiveLanPathSafety.Child(outboxDevice, job.Id + ".parescue"), ArchiveLanMailboxCrypto.Seal(stored, secret, _configuration.PrivateKey));
                        // The notice is deleted only after the receipt is written, so a failure
                        // before this point leads to a retry.
                        File.Delete(marker);
                        string packetPath = ArchiveLanPathSafety.Child(inboxDevice, job.Id + ".pachat");
                        if (File.Exists(packetPath)) File.Delete(packetPath);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { lock (_gate) _lastError = "بستۀ همگام‌سازی رد شد: " + peer.DeviceId + " - " + ex.GetType().Name + " - " + ex.Message; }
                }
            }
        }
        /// <summary>
        /// Answers up to 8 fresh requests per peer with sealed answers. Any device on the rule list
        /// can ask, and permission to view is checked per command.
        /// </summary>
        private void ProcessReadRequests(CancellationToken cancellation)
        {
            ArchiveLanAccountAuthority authority = Authority();
            foreach (ArchiveLanPeer peer in (_configuration.Peers ?? new List<ArchiveLanPeer>()).ToArray())
            {
                if (!authority.Devices.Any(d => d.DeviceId == peer.DeviceId)) continue;
                string requestFolder = MailDirectory("exchange\\requests", peer.DeviceId);
                if (!Directory.Exists(requestFolder)) continue;
                // A request is eligible only if its file was written within the last 5 minutes and
                // has no answer yet, so answered or stale requests are not processed again.
                foreach (string path in Directory.GetFiles(requestFolder, "*.paask").Where(f=>File.GetLastWriteTimeUtc(f)>DateTime.UtcNow.AddMinutes(-5) && !File.Exists(Path.ChangeExtension(f,".paanswer"))).Take(8))
                {
                    try
                    {
                        cancellation.ThrowIfCancellationRequested(); byte[] secret = Convert.FromBase64String(peer.Secret);
                        ArchiveLanReadRequest request = ArchiveLanMailboxCrypto.Open<ArchiveLanReadRequest>(ReadEnvelope(path), secret, null);
                        // The sealed request must match this office, this peer and the primary,
                        // and its file name must be <id>.paask. Its CreatedUtc must be within 5
                        // minutes of now in either direction, which limits replay of old requests.
                        Guid parsedId; if (!Guid.TryParseExact(request.Id, "D", out parsedId) || request.OfficeId != authority.OfficeId || request.Source != peer.DeviceId || request.Primary != authority.PrimaryDeviceId || Math.Abs((DateTime.UtcNow - request.CreatedUtc.ToUniversalTime()).TotalMinutes) > 5 || Path.GetFileName(path) != request.Id + ".paask") throw new UnauthorizedAccessException("شناسه، مسیر یا هویت دستگاه پرسش با محتوای امضاشده یکسان نیست.");
                        ArchiveLanDeviceRule rule = Rule(peer.DeviceId);
                        // Every answer carries the peer's current view and send flags, including
                        // answers to "connect", which need no view right.
                        var result = new ArchiveLanReadResult { Id = request.Id, OfficeId = authority.OfficeId, Source = peer.DeviceId, Primary = authority.PrimaryDeviceId, ViewEnabled = rule.ViewEnabled, SendEnabled = rule.SendEnabled };
                        try
                        {
                            if (request.Command != "connect")
                            {
                                if (!rule.ViewEnabled) throw new UnauthorizedAccessException();
                                ArchiveSecurityContext context = authority.TransportContext();
                                string db = _database, attachments = _attachments, label = String.Empty, source = authority.PrimaryDeviceId;
                                IList<ArchiveLanSnapshotReceipt> snapshots = Store().LatestReceivedSnapshots();
                                // Without a SnapshotId the live archive is read. Otherwise Single
                                // throws on an unknown or repeated id, and the path comes from
                                // ReceivedDirectory, which checks that it lies under incoming.
                                if (!String.IsNullOrEmpty(request.SnapshotId))
                                {
                                    ArchiveLanSnapshotReceipt snapshot = snapshots.Single(r => r.Id == request.SnapshotId);
                                    string incomingDirectory = ReceivedDirectory(snapshot);
                                    db = Path.Combine(incomingDirectory, "advanced-archive.sqlite");
                                    attachments = Path.Combine(incomingDirectory, "attachments");
                                    label = snapshot.Id; source = snapshot.Sender;
                                }
                                var database = new AdvancedArchiveDatabase(db, context);
                                database.Initialize();
                                if (request.Command == "search")
                                {
                                    // The query is cut to at most 256 characters, and a null query
                                    // becomes empty.
                                    string query = (request.Query ?? String.Empty).Substring(0, Math.Min(256, (request.Query ?? String.Empty).Length));
                                    var rows = new List<ArchiveLanReadDocument>();
                                    AddReadRows(rows, database, query, label, source);
                                    // Results from the live archive (or the requested snapshot)
                                    // come first, then up to 32 other received snapshots, until
                                    // the total reaches 50 rows.
                                    foreach (ArchiveLanSnapshotReceipt snapshot in snapshots.Where(r => r.Id != label).Take(32))
                                    {
                                        if (rows.Count >= 50) break;
                                        // Each older snapshot is opened from its own incoming
                                        // directory and adds rows until the 50-row cap is reached.
                                        var old = new AdvancedArchiveDatabase(Path.Combine(ReceivedDirectory(snapshot), "advanced-archive.sqlite"), context); old.Initialize();
                                        AddReadRows(rows, old, query, snapshot.Id, snapshot.Sender);
                                    }
                                    result.Documents = rows;
                                }
                                else if (request.Command == "document") { result.Document = database.GetDocument(request.DocumentId); result.DocumentStatus = (int)result.Document.Status; result.Attachments = database.GetAttachments(request.DocumentId).ToList(); }
                                else if (request.Command == "file")
                                {
                                    // Single throws when the attachment id does not belong to the
                                    // document, and the error becomes a generic error answer.
                                    ArchiveAttachmentInfo info = database.GetAttachments(request.DocumentId).Single(a => a.AttachmentId == request.AttachmentId);
                                    // Attachments over 104,857,600 bytes are refused. The offset
                                    // must lie in [0, size), so a finished download cannot request
                                    // another part.
                                    if (info.SizeBytes > 104857600 || request.Offset < 0 || request.Offset >= info.SizeBytes) throw new InvalidDataException("محدودۀ بازۀ فایل معتبر نیست.");
                                    // Each answer holds at most 1,048,576 bytes starting at the
                                    // offset. For example, a 2,500,000-byte file at offset
                                    // 2,097,152 returns 402,848 bytes. Short reads are looped
                                    // over, and an early end of stream throws.
                                    using (var stream = new ArchiveAttachmentStore(database, context, attachments, 104857600L).OpenReadVerified(info.StorageKey, info.Sha256)) { stream.Position = request.Offset; int count = (int)Math.Min(1048576L, info.SizeBytes - request.Offset); result.FileBytes = new byte[count]; int got = 0; while (got < count) { int read = stream.Read(result.FileBytes, got, count - got); if (read <= 0) throw new EndOfStreamException(); got += read; } result.FileName = info.FileName; result.FileLength = info.SizeBytes; result.Offset = request.Offset; }
                                }
                                else throw new InvalidDataException();
                                // The view right is read again after the work, so a right
                                // withdrawn during a slow query sends an error instead of data.
                                if (!Rule(peer.DeviceId).ViewEnabled) throw new UnauthorizedAccessException();
                            }
                        }
                        catch (Exception ex) { result = new ArchiveLanReadResult { Id = request.Id, OfficeId = authority.OfficeId, Source = peer.DeviceId, Primary = authority.PrimaryDeviceId, ViewEnabled = Rule(peer.DeviceId).ViewEnabled, SendEnabled = Rule(peer.DeviceId).SendEnabled, Error = ex is UnauthorizedAccessException ? "مجوز مشاهده برای این دستگاه فعال نیست." : "پاسخ امن این پست‌چی ایجاد نشد." }; }
                        // Liveness is checked once more before the answer is written, so a revoked
                        // authority answers nothing.
                        cancellation.ThrowIfCancellationRequested(); Authority().DemandLive();
                        // The answer goes next to the request as .paanswer, sealed with the
                        // private key. Its existence also keeps the request out of later passes.
                        ArchiveLanMailboxCrypto.AtomicWrite(Path.ChangeExtension(path, ".paanswer"), ArchiveLanMailboxCrypto.Seal(result, secret, _configuration.PrivateKey));
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) { lock (_gate) _lastError = "پرسش فقط-خواندنی رد شد: " + ex.GetType().Name; if (File.Exists(path)) File.Move(path, path + ".malformed-" + Guid.NewGuid().ToString("D")); }
                }
            }
        }

        /// <summary>
        /// Asks for only the remaining slots: the last argument is 50 minus the rows already
        /// collected, so with 44 rows at most 6 more are added. Rows are tagged with their snapshot
        /// id (empty for the live archive) and source device.
        /// </summary>
        private static void AddReadRows(List<ArchiveLanReadDocument> rows, AdvancedArchiveDatabase db, string query, string snapshot, string source)
        {
            foreach (ArchiveDocumentSummary x in db.SearchDocuments(query, 1, 50 - rows.Count)) rows.Add(new ArchiveLanReadDocument { Id = x.Id, Title = x.Title, TemporaryNumber = x.TemporaryNumber, CaseNumber = x.CaseNumber, DocumentDatePersian = x.DocumentDatePersian, StatusTitle = x.StatusTitle, RevisionNumber = x.RevisionNumber, SnapshotId = snapshot, SourceDeviceId = source });
        }
        /// <summary>
        /// Runs the polling request on the thread pool. A token already cancelled prevents the work
        /// from starting.
        /// </summary>
        public Task<ArchiveLanReadResult> ReadAsync(string command, string query, string document, string attachment, CancellationToken cancellation, string snapshot = null, long offset = 0)
        {
            return Task.Run(() => ReadCoreAsync(command, query, document, attachment, cancellation, snapshot, offset), cancellation);
        }
        /// <summary>
        /// Writes a sealed request into the device's requests folder, then polls every 200 ms for
        /// up to 15 seconds for the answer. Before each wait it checks cancellation and liveness.
        /// </summary>
        private async Task<ArchiveLanReadResult> ReadCoreAsync(string command, string query, string document, string attachment, CancellationToken cancellation, string snapshot, long offset)
        {
            // Only a secondary may ask, and only when the mail root belongs to the same setup.
            ArchiveLanAccountAuthority authority=Authority(); if(authority.IsPrimary) throw new InvalidOperationException(); CheckInstance();
            string requestFolder = MailDirectory("exchange\\requests", authority.DeviceId); Directory.CreateDirectory(requestFolder);
            string id = Guid.NewGuid().ToString("D"); byte[] key = Convert.FromBase64String(Peer(authority.DeviceId).Secret); string path = ArchiveLanPathSafety.Child(requestFolder, id + ".paask"), reply=Path.ChangeExtension(path,".paanswer");
            // The request is sealed with the shared secret alone, because a secondary holds no
            // private key. CreatedUtc lets the primary enforce its 5-minute window.
            var request = new ArchiveLanReadRequest { Id = id, OfficeId = authority.OfficeId, Source = authority.DeviceId, Primary = authority.PrimaryDeviceId, CreatedUtc = DateTime.UtcNow, Command = command, Query = query, DocumentId = document, AttachmentId = attachment, SnapshotId = snapshot, Offset = offset }; ArchiveLanMailboxCrypto.AtomicWrite(path, ArchiveLanMailboxCrypto.Seal(request, key, null)); DateTime deadline=DateTime.UtcNow.AddSeconds(15);
            // An answer must be opened with the primary's public key and must repeat this
            // request's id, office, device and primary. Otherwise it throws, and both files are
            // left in place.
            while(DateTime.UtcNow<deadline){ cancellation.ThrowIfCancellationRequested(); Authority().DemandLive(); if(File.Exists(reply)){ ArchiveLanReadResult r=ArchiveLanMailboxCrypto.Open<ArchiveLanReadResult>(ReadEnvelope(reply),key,_configuration.PublicKey); if(r.Id!=id || r.OfficeId!=authority.OfficeId || r.Source!=authority.DeviceId || r.Primary!=authority.PrimaryDeviceId) throw new UnauthorizedAccessException("هویت پاسخ با مقصد پرسش یکسان نیست."); File.Delete(path); File.Delete(reply); return r; } await Task.Delay(200,cancellation).ConfigureAwait(false);}
            // An unanswered request is taken back, so the primary does not answer it later.
            File.Delete(path); File.Delete(reply);
            // Reached when no answer arrived within the 15-second deadline.
            throw new TimeoutException("پست‌چی مرکزی در پنج دقیقه پاسخ موجودیت امضاشده نداد؛ صندوق زنده باز نشد، پرسش پاک شد و حساب محلی همچنان وضعیت بسته را دارد.");
        }
        /// <summary>
        /// Shown while a transfer runs past its status wait; it names no device, path or error.
        /// </summary>
        public const string TransferStillRunningMessage = "انتقال همگام‌سازی هنوز در جریان است؛ نتیجه پس از پایان آن نمایش داده می‌شود.";
        /// <summary>
        /// Fetches an attachment from the primary in 1 MiB "file" answers into root\remote-files,
        /// named by its hash. A local copy that already has the hash is used as it is; a download
        /// whose hash or length differs is deleted and refused.
        /// </summary>
        public async Task<string> DownloadAttachment(string root, string document, string attachment, string kind, string sha256, CancellationToken cancellation, string snapshot = null)
        {
            // Only a 64-character hexadecimal hash is accepted. It becomes the file name, so it is
            // checked before any path is built.
            if (String.IsNullOrWhiteSpace(sha256) || sha256.Length != 64 || !sha256.All(Uri.IsHexDigit)) throw new InvalidDataException("خلاصۀ فایل پیوست نامعتبر است.");
            string folder = ArchiveLanPathSafety.Child(ArchiveLanPathSafety.Root(root, false), "remote-files");
            Directory.CreateDirectory(folder);
            // The name is lower-cased, so hashes that differ only in case share one cached file.
            string local = ArchiveLanPathSafety.Child(folder, sha256.ToLowerInvariant());
            // The file is reused only when its content still hashes to the expected value.
            // Otherwise it is downloaded again and replaced.
            if (File.Exists(local) && String.Equals(ArchiveLanFileHash.Sha256File(local), sha256, StringComparison.OrdinalIgnoreCase)) return local;
            string temporary = local + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // -1 marks that no part has arrived yet. The first answer fixes the length,
                    // and every later part must report the same value.
                    long length = -1;
                    // Each part is requested at the current file length, so the offsets chain
                    // without gaps. For example, a 2,500,000-byte file takes parts at 0, 1,048,576
                    // and 2,097,152.
                    while (length < 0 || output.Length < length)
                    {
                        ArchiveLanReadResult part = await ReadAsync("file", null, document, attachment, cancellation, snapshot, output.Length).ConfigureAwait(false);
                        if (!String.IsNullOrEmpty(part.Error)) throw new UnauthorizedAccessException(part.Error);
                        // An empty part, a gap or overlap in the offset, or a change in the
                        // reported length throws, which stops a download that would never end or
                        // would be misaligned.
                        if (part.FileBytes == null || part.FileBytes.Length == 0 || part.Offset != output.Length || (length >= 0 && part.FileLength != length)) throw new InvalidDataException("پاسخ فایل پست‌چی مرکزی ناپیوسته است.");
                        length = part.FileLength;
                        output.Write(part.FileBytes, 0, part.FileBytes.Length);
                    }
                    output.Flush(true);
                }
                if (!String.Equals(ArchiveLanFileHash.Sha256File(temporary), sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("خلاصۀ فایل دریافتی با پیوست یکسان نیست.");
                // A cached file with the wrong hash is removed before the verified download takes
                // its name.
                if (File.Exists(local)) File.Delete(local);
                File.Move(temporary, local);
                return local;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
}
