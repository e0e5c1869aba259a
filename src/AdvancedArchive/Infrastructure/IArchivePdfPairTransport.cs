/*
 * Sends one queued PDF pair using a pairing secret, returns a receipt, and reports its transport
 * version.
 */
#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS0168,CS0219,CS8625,CA1416

namespace talrorix.AdvancedArchive.Infrastructure
{
    public interface IArchivePdfPairTransport
    {
        string TransportVersion { get; }
        Domain.ArchiveLanReceipt SendPair(Domain.ArchiveLanQueueItem item, byte[] pairingSecret);
    }
}
