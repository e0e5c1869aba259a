/*
 * Decides which sync transports a mode permits and enforces the cloud rule for the whole process.
 * Configure sets a shared mode. DemandCloudDocumentEgress returns when that mode allows cloud
 * transfer; otherwise it records the endpoint, counts the attempt and throws. GetEvidence reports
 * the mode, the count and the last endpoint. The remaining classes carry LAN packets, receipts and
 * retry-queue entries.
 */
using System;
using System.Security.Cryptography;
using System.Threading;

namespace talrorix.AdvancedArchive.Domain
{
    public static class ArchiveSyncModePolicy
    {
        /// <summary>
        /// Cloud/API remains the default transport for document synchronization.
        /// LAN is a distinct package transport; it does not permit offline editing of core records.
        /// </summary>
        public static Boolean AllowsCloudDocumentTransfer(ArchiveSyncTransportMode mode)
        {
            // Only LanOnly blocks cloud transfer; CloudApi, Hybrid and any other value allow it.
            return mode != ArchiveSyncTransportMode.LanOnly;
        }

        public static Boolean AllowsLanPdfTransfer(ArchiveSyncTransportMode mode)
        {
            // Of the modes named here, Hybrid is the only one for which both this check and the
            // cloud check return true.
            return mode == ArchiveSyncTransportMode.LanOnly || mode == ArchiveSyncTransportMode.Hybrid;
        }

        public static Boolean AllowsOfflineStructuredDataEditing(ArchiveSyncTransportMode mode)
        {
            // The mode is ignored and false is returned for every mode, so no transport choice
            // enables offline editing.
            return false;
        }
    }
    public sealed class ArchiveCloudBoundaryEvidence
    {
        public ArchiveSyncTransportMode Mode { get; set; }
        public Int64 BlockedAttempts { get; set; }
        public String LastBlockedEndpoint { get; set; }
    }

    /// <summary>
    /// Process-wide last-resort boundary for document-egress network calls.
    /// </summary>
    public static class ArchiveCloudDocumentBoundary
    {
        /// <summary>
        /// The mode is stored as Int32 so that Interlocked and volatile reads can work on it. It
        /// starts as CloudApi, so cloud transfer is allowed until Configure changes it.
        /// </summary>
        private static Int32 _mode = (Int32)ArchiveSyncTransportMode.CloudApi;
        private static Int64 _blockedAttempts;
        private static String _lastBlockedEndpoint = String.Empty;
        public static void Configure(ArchiveSyncTransportMode mode)
        {
            // Enum.IsDefined rejects casts of undefined numbers before they reach the shared
            // field. The exchange then publishes the new mode to all threads.
            if (!Enum.IsDefined(typeof(ArchiveSyncTransportMode), mode)) throw new ArgumentOutOfRangeException("mode");
            Interlocked.Exchange(ref _mode, (Int32)mode);
        }

        public static void DemandCloudDocumentEgress(String endpoint)
        {
            // The mode is read once, so a concurrent Configure affects either the whole of this
            // call or none of it.
            if (ArchiveSyncModePolicy.AllowsCloudDocumentTransfer((ArchiveSyncTransportMode)Thread.VolatileRead(ref _mode))) return;

            // The endpoint is stored before the counter is bumped. A reader between the two steps
            // may see the new endpoint with the old count.
            Interlocked.Exchange(ref _lastBlockedEndpoint, (endpoint ?? string.Empty).Trim());
            Interlocked.Increment(ref _blockedAttempts);
            throw new UnauthorizedAccessException(ArchiveConfigurationCodes.SyncCloudBoundaryBlocked);
        }

        /// <summary>
        /// Each of the three values is read atomically but separately, so a snapshot can mix state
        /// from before and after a concurrent blocked attempt.
        /// </summary>
        public static ArchiveCloudBoundaryEvidence GetEvidence()
        {
            return new ArchiveCloudBoundaryEvidence
            {
                Mode = (ArchiveSyncTransportMode)Thread.VolatileRead(ref _mode),
                BlockedAttempts = Interlocked.Read(ref _blockedAttempts),
                LastBlockedEndpoint = Interlocked.CompareExchange(ref _lastBlockedEndpoint, null, null) ?? String.Empty
            };
        }
    }
    public sealed class ArchiveLanPacket
    {
        public String OfficeId { get; set; }
        public String SenderDeviceId { get; set; }
        public String RecipientDeviceId { get; set; }
        public String TransferId { get; set; }
        public String PairId { get; set; }
        public ArchiveLanFileKind Kind { get; set; }
        public Int64 Sequence { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public String FileName { get; set; }
        public Byte[] Nonce { get; set; }
        public Byte[] Payload { get; set; }
        public String Sha256 { get; set; }
    }

    public sealed class ArchiveLanReceipt
    {
        public Boolean Accepted { get; set; }
        public Boolean Duplicate { get; set; }
        public Boolean PairComplete { get; set; }
        public String PairId { get; set; }
        public String StatusCode { get; set; }
        public String Message { get; set; }
    }

    public sealed class ArchiveLanQueueItem
    {
        public String QueueId { get; set; }
        public String OfficeId { get; set; }
        public String PairId { get; set; }
        public String SenderDeviceId { get; set; }
        public String RecipientDeviceId { get; set; }
        public String FinalPath { get; set; }
        public String BackupPath { get; set; }
        public String FinalSha256 { get; set; }
        public String BackupSha256 { get; set; }
        public Int32 Attempts { get; set; }
        public DateTime NextAttemptUtc { get; set; }
        public String State { get; set; }
    }
}
