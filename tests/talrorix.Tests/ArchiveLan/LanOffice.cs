/*
 * Builds a throwaway two-device office under the temp folder for the LAN tests. The constructor
 * makes account authorities from claims for HW-P and HW-B, creates a 1024-bit RSA pair whose
 * private half only the primary's configuration holds, and gives both configurations the same
 * random secret for peer HW-B. It then creates the shared mailbox folder with an instance marker
 * that matches both configurations. Helpers build mailboxes on those configurations, seed a draft
 * with one attachment, and run the primary's passes on a background thread, while Dispose deletes
 * the whole root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;

namespace talrorix.Tests.ArchiveLan
{
    /// <summary>
    /// One office on this machine: a primary (HW-P) whose storage root holds the shared mailbox
    /// folder, and a branch (HW-B) that sees that folder as its shared root, each with its own
    /// private root, archive database and attachments. Claims are shaped like the backend's.
    /// </summary>
    sealed class LanOffice : IDisposable
    {
        /// <summary>
        /// Ten hex characters of a new GUID give each office its own root, so tests running at the
        /// same time do not share folders.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lan-" + Guid.NewGuid().ToString("N").Substring(0, 10));
        public readonly ArchiveLanMailboxConfiguration PrimaryConfig, BranchConfig;
        public readonly ArchiveLanAccountAuthority Primary, Branch;
        /// <summary>
        /// Joins Root with any number of parts; with no parts it returns Root itself.
        /// </summary>
        public string Dir(params string[] parts) { var all = new List<string> { Root }; all.AddRange(parts); return Path.Combine(all.ToArray()); }

        public LanOffice()
        {
            Primary = ArchiveLanAccountAuthority.FromServer(true, Claims("HW-P"), "HW-P");
            Branch = ArchiveLanAccountAuthority.FromServer(true, Claims("HW-B"), "HW-B");
            string privateKey, publicKey;
            // PersistKeyInCsp = false keeps the generated key out of the machine's key store, and
            // both halves are exported as XML strings.
            using (var rsa = new RSACryptoServiceProvider(1024)) { rsa.PersistKeyInCsp = false; privateKey = rsa.ToXmlString(true); publicKey = rsa.ToXmlString(false); }
            // The peer secret is 32 random bytes encoded as Base64.
            var secret = Convert.ToBase64String(ArchiveLanMailboxCrypto.Random(32));
            // The primary's storage root is store, and the shared mailbox is a folder inside it.
            PrimaryConfig = new ArchiveLanMailboxConfiguration { OfficeId = Primary.OfficeId, DeviceId = "HW-P", PrimaryDeviceId = "HW-P", StorageRoot = Dir("store"), SharedRoot = Dir("store", "mailbox"), InstanceId = "inst-1", PrivateKey = privateKey, PublicKey = publicKey, Peers = new List<ArchiveLanPeer> { new ArchiveLanPeer { DeviceId = "HW-B", Secret = secret } } };
            // The branch has no StorageRoot and no private key, but it has the same shared root,
            // instance id, public key and peer secret as the primary.
            BranchConfig = new ArchiveLanMailboxConfiguration { OfficeId = Branch.OfficeId, DeviceId = "HW-B", PrimaryDeviceId = "HW-P", SharedRoot = Dir("store", "mailbox"), InstanceId = "inst-1", PublicKey = publicKey, Peers = new List<ArchiveLanPeer> { new ArchiveLanPeer { DeviceId = "HW-B", Secret = secret } } };
            Directory.CreateDirectory(Dir("store", "mailbox"));
            // The marker's text, inst-1, matches InstanceId in both configurations.
            File.WriteAllText(Dir("store", "mailbox", "instance.txt"), "inst-1");
        }

        /// <summary>
        /// Only HW-P gets is_primary_hwid true and the court_admin role, while every other hwid
        /// gets viewer. The session claim lasts an hour and exp only fifteen minutes, and the
        /// device list also holds HW-X under office 78, not 77.
        /// </summary>
        public static IDictionary<string, object> Claims(string hwid)
        {
            return new Dictionary<string, object>
            {
                { "hardware_id_match", true }, { "lan_access_enabled", "true" }, { "isBanned", false }, { "authorization_state", "Active" }, { "subscription_state", "Active" },
                { "token_kind", "Session" }, { "token_audience", "ArchiveLan" }, { "session_expires_utc", DateTime.UtcNow.AddHours(1).ToString("o") }, { "server_time_utc", DateTime.UtcNow.ToString("o") },
                { "company_id", "77" }, { "person_id", "9" }, { "primary_hwid", "HW-P" }, { "is_primary_hwid", hwid == "HW-P" },
                { "IsAuthenticated", "true" }, { "IssuerType", "DjangoServer" }, { "Source", "RemoteServer" }, { "AuthenticationMode", "AdvancedArchive" }, { "OfficeId", "77" }, { "PersonId", "9" },
                { "RoleCode", hwid == "HW-P" ? "court_admin" : "viewer" }, { "jti", "s-" + hwid }, { "PermissionVersion", "1" }, { "iat", DateTime.UtcNow.ToString("o") }, { "exp", DateTime.UtcNow.AddMinutes(15).ToString("o") },
                { "devices", new ArrayList { Device("HW-P"), Device("HW-B"), new Dictionary<string, object> { { "office_id", "78" }, { "hardware_id", "HW-X" } } } }
            };
        }
        /// <summary>
        /// The flags have mixed types on purpose of the data: a bool, the string "1" and an int.
        /// </summary>
        static Dictionary<string, object> Device(string hwid) { return new Dictionary<string, object> { { "office_id", "77" }, { "hardware_id", hwid }, { "View_Enabled", true }, { "Send_Enabled", "1" }, { "version", 3 } }; }

        /// <summary>
        /// The primary works on the replica database and attachments under store, with p as its
        /// private folder.
        /// </summary>
        public ArchiveLanMailbox PrimaryMailbox() { return new ArchiveLanMailbox(Primary, PrimaryConfig, Dir("p"), Dir("store", "replica", "advanced-archive.sqlite"), Dir("store", "replica", "attachments"), null); }
        /// <summary>
        /// The branch keeps its database, attachments and private data all under b.
        /// </summary>
        public ArchiveLanMailbox BranchMailbox() { return new ArchiveLanMailbox(Branch, BranchConfig, Dir("b"), Dir("b", "advanced-archive.sqlite"), Dir("b", "attachments"), null); }

        /// <summary>Saves a draft with one attachment in a device's archive.</summary>
        public ArchiveAttachmentResult AddDocument(string database, string attachments, ArchiveSecurityContext context, string title, byte[] content, out string documentId)
        {
            // The database is initialised before the first insert.
            var db = new AdvancedArchiveDatabase(database, context); db.Initialize();
            var id = db.InsertDraft(new ArchiveDocument { DocumentTypeCode = "OTHER", DocumentTypeVersion = 1, Title = title });
            // The source file gets a GUID name under Root, so repeated calls never overwrite each
            // other.
            var file = Dir("scan-" + Guid.NewGuid().ToString("N") + ".pdf"); File.WriteAllBytes(file, content);
            documentId = id;
            return new ArchiveAttachmentStore(db, context, attachments, 1 << 24).Add(id, file);
        }

        /// <summary>Runs the primary's passes in the background until disposed (at most 60 s).</summary>
        public IDisposable ServePrimary(ArchiveLanMailbox primary)
        {
            var stop = new CancellationTokenSource(60000);
            // Exceptions from a pass are swallowed and the loop waits 100 ms between passes; it
            // checks only whether the token reports cancellation.
            var loop = new Thread(() => { while (!stop.IsCancellationRequested) { try { primary.ProcessOnce(false, stop.Token); } catch { } Thread.Sleep(100); } }) { IsBackground = true };
            loop.Start();
            return stop;
        }

        /// <summary>
        /// Failures while deleting, such as files still held open, are ignored.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Root, true); } catch { } }
    }
}
