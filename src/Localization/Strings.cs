/*
 * Looks up display texts by dotted key in one in-memory dictionary, which is built when the class
 * is first used and only read afterwards. L returns the table's value for a known key and the
 * caller's fallback for a null or unknown key. Get is L with the key as its own fallback, so a
 * missing entry shows the key itself. Some entries are parameter or option names or protocol codes
 * rather than sentences; for these, the value is the exact token that the code reports or
 * compares.
 */
using System.Collections.Generic;

namespace talrorix.Localization
{
    /// <summary>
    /// The program's one text facility: L(key, fallback) gives the table's text for a key, else
    /// the fallback; Get(key) gives the table's text, else the key. The LAN files call it as Txt.
    /// Codes that a peer compares (UnauthorizedAccess, InvalidRequest,
    /// FrameTooLarge, OK) are part of the wire protocol and must stay as they are.
    /// </summary>
    public static class Strings
    {
        /// <summary>
        /// Keys are namespace, class and member joined by dots, compared with the default
        /// case-sensitive comparer, so a key that differs only in case misses and falls back. A
        /// duplicate key in this initializer throws while the class initializes, which makes every
        /// lookup in the program fail.
        /// </summary>
        static readonly Dictionary<string, string> Table = new Dictionary<string, string>
        {
            { "AdvancedArchive.Infrastructure.ArchiveLanCertificateStore.NoPrivateKey", "The LAN certificate has no private key." },
            { "AdvancedArchive.Infrastructure.ArchiveLanCertificateStore.CertificateNotFound", "The LAN certificate was not found in the current user's store." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.WritableStreamRequired", "A writable stream is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.FrameLengthOutOfRange", "The frame length is outside the allowed range." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.ReadableStreamRequired", "A readable stream is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataFrameCodec.ClosedMidFrame", "The connection closed in the middle of a frame." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.EmptyString", "" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.StringTooLong", "The string is longer than the wire limit." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.InvalidStringLength", "The string length on the wire is invalid." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.StringTruncated", "The string on the wire is truncated." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.ContextParameter", "context" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataWireCodec.DocumentParameter", "document" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.MaxConcurrentClients", "MaxConcurrentClients" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.IoTimeoutMilliseconds", "IoTimeoutMilliseconds" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ConnectionDeadlineMilliseconds", "ConnectionDeadlineMilliseconds" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ShutdownTimeoutMilliseconds", "ShutdownTimeoutMilliseconds" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.Backlog", "Backlog" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ServiceParameter", "service" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ServerCertificateRequired", "The server certificate with its private key is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.PortParameter", "port" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.OptionsParameter", "options" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.StopTimedOut", "The archive data host did not stop in time." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.AlreadyRunning", "The archive data host is already running." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.UnauthorizedAccessCode", "UnauthorizedAccess" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.AccessRefused", "Access to the archive data service was refused." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.InvalidRequestCode", "InvalidRequest" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.InvalidRequest", "The archive data request is invalid." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.FrameTooLargeCode", "FrameTooLarge" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.ServerErrorCode", "ServerError:" },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.RequestFailed", "The archive data service could not complete the request." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.DeadlinePassed", "The archive data connection passed its deadline." },
            { "AdvancedArchive.Infrastructure.ArchiveLanDataTlsHost.OkCode", "OK" },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.OverloadDisabled", "This overload is disabled; pin the trusted server root." },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.ClientCertificateRequired", "The client certificate with its private key is required." },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.ConnectTimedOut", "Connection to the LAN peer timed out." },
            { "AdvancedArchive.Infrastructure.ArchiveLanTlsClient.PairRefused", "The LAN peer refused the pair: " },
        };

        /// <summary>
        /// TryGetValue throws on a null key, so null is checked first and sent straight to the
        /// fallback.
        /// </summary>
        public static string L(string key, string fallback)
        {
            string value;
            // For example, L with the StopTimedOut key returns the table's sentence, while
            // L("unknown", "x") and L(null, "x") both return x.
            return key != null && Table.TryGetValue(key, out value) ? value : fallback;
        }

        /// <summary>
        /// Get("missing.key") returns missing.key, and Get(null) returns null.
        /// </summary>
        public static string Get(string key) { return L(key, key); }
    }
}
