/*
 * Holds eight integer counts, each freely readable and settable, covering document, people and
 * scan totals for a dashboard; the class has no logic of its own.
 */
using System.Data.SQLite;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public sealed class AdvancedArchiveDashboardCounts
    {
        public int TotalDocuments { get; set; }
        public int DraftDocuments { get; set; }
        public int TemporaryDocuments { get; set; }
        public int FinalDocuments { get; set; }
        public int People { get; set; }
        public int TodayDocuments { get; set; }
        public int ScannedDocuments { get; set; }
        public int TodayScans { get; set; }
    }
}
