using System.Collections.Generic;

namespace talrorix.Localization
{
    /// <summary>
    /// The program's one text facility: L(key, fallback) gives the table's text for a key, else
    /// the fallback; Get(key) gives the table's text, else the key. The LAN files call it as Txt
    /// and ArchiveLan. Codes that a peer compares (UnauthorizedAccess, InvalidRequest,
    /// FrameTooLarge, OK) are part of the wire protocol and must stay as they are.
    /// </summary>
    public static class Strings
    {
        static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            { "AdvancedArchive.Infrastructure.ArchiveLanCertificateStore.Saws", "The LAN certificate has no private key." },
            { "AdvancedArchive.Infrastructure.ArchiveLanCertificateStore.SavY", "The LAN certificate was not found in the current user's store." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.SavZ", "A writable stream is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.Savc", "The frame length is outside the allowed range." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.SavC", "A readable stream is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.Savz", "The connection closed in the middle of a frame." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.Sakv", "" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.Sanl", "The string is longer than the wire limit." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.Sanc", "The string length on the wire is invalid." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.Sand", "The string on the wire is truncated." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.San", "context" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.SanC", "document" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sanm", "MaxConcurrentClients" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanY", "IoTimeoutMilliseconds" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sany", "ConnectionDeadlineMilliseconds" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanZ", "ShutdownTimeoutMilliseconds" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanD", "Backlog" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.sanP", "service" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanA", "The server certificate with its private key is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanQ", "port" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanE", "options" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sancm", "The archive data host did not stop in time." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanR", "The archive data host is already running." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sans", "UnauthorizedAccess" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanG", "Access to the archive data service was refused." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sant", "InvalidRequest" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanH", "The archive data request is invalid." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sanu", "FrameTooLarge" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanI", "ServerError:" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sanv", "The archive data service could not complete the request." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.SanJ", "The archive data connection passed its deadline." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Sanw", "OK" },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.SawF", "This overload is disabled; pin the trusted server root." },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.SaWs", "The client certificate with its private key is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.Sawv", "Connection to the LAN peer timed out." },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.Sawn", "The LAN peer refused the pair: " },
        };

        public static string L(string key, string fallback)
        {
            string value;
            return key != null && Table.TryGetValue(key, out value) ? value : fallback;
        }

        public static string Get(string key) { return L(key, key); }
    }
}
