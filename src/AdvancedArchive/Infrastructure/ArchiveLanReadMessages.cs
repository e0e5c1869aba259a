/*
 * Message shapes for LAN read traffic. A request names a command with an optional query, document,
 * attachment or snapshot id and an offset. A result echoes the ids and reports view and send flags
 * or an error. It also carries a document list, one document with its status and attachments, or
 * file bytes with a name, length and offset.
 */
using talrorix.AdvancedArchive.Domain; using System; using System.Collections.Generic; using System.Linq;
namespace talrorix.AdvancedArchive.Infrastructure {
 /// <summary>
 /// CreatedUtc is a DateTime here, unlike the string timestamps used in the snapshot models.
 /// </summary>
 public sealed class ArchiveLanReadRequest { public string Id { get; set; } public string OfficeId { get; set; } public string Source { get; set; } public string Primary { get; set; } public DateTime CreatedUtc { get; set; } public string Command { get; set; } public string Query { get; set; } public string DocumentId { get; set; } public string AttachmentId { get; set; } public string SnapshotId { get; set; } public long Offset { get; set; } }
 public sealed class ArchiveLanReadDocument { public string Id { get; set; } public string Title { get; set; } public string TemporaryNumber { get; set; } public string CaseNumber { get; set; } public string DocumentDatePersian { get; set; } public string StatusTitle { get; set; } public int RevisionNumber { get; set; } public string SnapshotId { get; set; } public string SourceDeviceId { get; set; } }
 public sealed class ArchiveLanReadResult { public string Id { get; set; } public string OfficeId { get; set; } public string Source { get; set; } public string Primary { get; set; } public bool ViewEnabled { get; set; } public bool SendEnabled { get; set; } public string Error { get; set; } public List<ArchiveLanReadDocument> Documents { get; set; } public ArchiveDocument Document { get; set; } public int DocumentStatus { get; set; } public List<ArchiveAttachmentInfo> Attachments { get; set; } public byte[] FileBytes { get; set; } public string FileName { get; set; } public long FileLength { get; set; } public long Offset { get; set; } }
}
