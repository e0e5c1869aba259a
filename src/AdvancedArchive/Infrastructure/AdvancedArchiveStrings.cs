namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// Texts and codes of the advanced archive screens. The LAN commands must equal the commands
    /// the primary's mailbox answers (ArchiveLanMailbox.ProcessReadRequests).
    /// </summary>
    public static partial class AdvancedArchiveStrings
    {
        public const string ArchiveLanSearch = "search";
        public const string ArchiveLanDocument = "document";
    }
}
