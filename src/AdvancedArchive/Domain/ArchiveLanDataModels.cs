/*
 * Property bags for LAN data exchange between an office's devices. They carry a device's
 * certificate identity, the TLS connection settings and the context of each request. Results cover
 * a mutation outcome with duplicate and conflict flags, a recorded revision conflict, the service
 * status and a cursor-based page of change events. None of them validates input; only the TLS
 * settings and the change page set values in their constructors.
 */
using System;
using System.Collections.Generic;

namespace talrorix.AdvancedArchive.Domain
{
    public sealed class ArchiveLanDeviceIdentity
    {
        public String OfficeId { get; set; }
        public String DeviceId { get; set; }
        public String DisplayName { get; set; }
        public String CertificateThumbprint { get; set; }
        public DateTime CertificateNotAfterUtc { get; set; }
        public Boolean Approved { get; set; }
        public Boolean Revoked { get; set; }
    }

    public sealed class ArchiveLanTlsSettings
    {
        public ArchiveLanTlsSettings()
        {
            // These defaults apply only to objects built through this constructor, and callers
            // overwrite them for another port or timeout. The timeout is 15000 ms, which is 15
            // seconds.
            Port = 47531;
            TimeoutMilliseconds = 15000;
        }
        public String OfficeId { get; set; }
        public String LocalDeviceId { get; set; }
        public String RemoteDeviceId { get; set; }
        public String RemoteCertificateThumbprint { get; set; }
        public Int32 Port { get; set; }
        public Int32 TimeoutMilliseconds { get; set; }
    }

    public sealed class ArchiveLanDataRequestContext
    {
        public String OperationId { get; set; }
        public String OfficeId { get; set; }
        public String DeviceId { get; set; }
        public String CertificateThumbprint { get; set; }
        public String SessionToken { get; set; }
        public ArchiveSecurityContext SecurityContext { get; set; }
    }

    public sealed class ArchiveLanDataMutationResult
    {
        public Boolean Applied { get; set; }
        public Boolean DuplicateOperation { get; set; }
        public Boolean Conflict { get; set; }
        public String EntityId { get; set; }
        public Int32 RevisionNumber { get; set; }
        public String StatusCode { get; set; }
        public String ConflictId { get; set; }
    }

    public sealed class ArchiveLanDataConflict
    {
        public String ConflictId { get; set; }
        public String OfficeId { get; set; }
        public String EntityId { get; set; }
        /// <summary>
        /// Both revision numbers are kept side by side, so a conflict records what the caller
        /// expected and what was stored without comparing them here.
        /// </summary>
        public Int32 ExpectedRevision { get; set; }
        public Int32 CurrentRevision { get; set; }
        public String ActorId { get; set; }
        public String DeviceId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public String State { get; set; }
    }

    public sealed class ArchiveLanDataServiceStatus
    {
        public Boolean Connected { get; set; }
        public Boolean OfflineEditingEnabled { get; set; }
        public String Mode { get; set; }
        public Int32 PendingConflicts { get; set; }
        public DateTime ServerUtc { get; set; }
    }

    public sealed class ArchiveLanDataChange
    {
        public Int64 Cursor { get; set; }
        public String EventCode { get; set; }
        public String EntityId { get; set; }
        public String ActorId { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }

    public sealed class ArchiveLanDataChangePage
    {
        /// <summary>
        /// Changes starts as an empty list, so a fresh page can be iterated or appended to without
        /// a null check. The setter can still replace it.
        /// </summary>
        public ArchiveLanDataChangePage() { Changes = new List<ArchiveLanDataChange>(); }
        public Int64 NextCursor { get; set; }
        public Boolean HasMore { get; set; }
        public IList<ArchiveLanDataChange> Changes { get; set; }
    }
}
