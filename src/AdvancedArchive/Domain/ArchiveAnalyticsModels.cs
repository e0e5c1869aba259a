/*
 * Analytics rows: per-day document counts with a derived chart bar height, and ranges of missing
 * sequence numbers.
 */
using System;
using System.Linq;

namespace talrorix.AdvancedArchive.Domain
{
    public sealed class ArchiveDailyTrendItem
    {
        public String DateIso { get; set; }
        public String DatePersian { get; set; }
        public Int32 DocumentCount { get; set; }
        /// <summary>
        /// The height is 4 plus 4 per document, capped at 80. For example, 0 gives 4, 5 gives 24,
        /// and 19 or more gives 80.
        /// </summary>
        public Double BarHeight { get { return Math.Min(80.0, 4.0 + DocumentCount * 4.0); } }
    }

    public sealed class ArchiveMissingSequenceRange
    {
        public Int64 FromNumber { get; set; }
        public Int64 ToNumber { get; set; }
        public Int64 MissingCount { get; set; }
        public String RuleStatus { get; set; }
    }
}
