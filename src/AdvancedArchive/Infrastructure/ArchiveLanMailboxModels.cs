/*
 * Plain data shapes for the LAN mailbox, with no behavior: a snapshot transfer job, a receipt for
 * a received snapshot, a peer device with its secret, and the mailbox configuration.
 */
using talrorix.AdvancedArchive.Domain; using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Text;
namespace talrorix.AdvancedArchive.Infrastructure {
 /// <summary>
 /// Timestamps and state are held as strings, so no date or state format is enforced by this type.
 /// </summary>
 public sealed class ArchiveLanSnapshotJob { public string Id { get; set; } public string OfficeId { get; set; } public string Sender { get; set; } public string Recipient { get; set; } public string Revision { get; set; } public string Sha256 { get; set; } public long Size { get; set; } public string Path { get; set; } public string State { get; set; } public int Attempts { get; set; } public string Error { get; set; } public string UpdatedUtc { get; set; } }
 public sealed class ArchiveLanSnapshotReceipt { public string Id { get; set; } public string OfficeId { get; set; } public string Sender { get; set; } public string Primary { get; set; } public string Revision { get; set; } public string Sha256 { get; set; } public string Directory { get; set; } public string ReceivedUtc { get; set; } }
 /// <summary>
 /// Secret is held as a string, not as bytes.
 /// </summary>
 public sealed class ArchiveLanPeer { public string DeviceId { get; set; } public string Secret { get; set; } }
 /// <summary>
 /// Holds this device's and the primary device's ids, storage and shared roots, a private and a
 /// public key as strings, and the peer list.
 /// </summary>
 public sealed class ArchiveLanMailboxConfiguration { public string OfficeId { get; set; } public string DeviceId { get; set; } public string PrimaryDeviceId { get; set; } public string StorageRoot { get; set; } public string SharedRoot { get; set; } public string InstanceId { get; set; } public string LegacySourceRoot { get; set; } public string PrivateKey { get; set; } public string PublicKey { get; set; } public List<ArchiveLanPeer> Peers { get; set; } }
}
