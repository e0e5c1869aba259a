/*
 * Plain data models for importing records: each item carries its field values, its person
 * candidates and a recording match status, a preview holds items with derived tallies, and a
 * result holds the tallies of a finished import. The preview's counts are read-only and are
 * recomputed from Items on every read. Nothing here stores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// One imported value, together with the source name, header and row it came from.
    /// </summary>
    public sealed class ImportFieldValue
    {
        public string FieldCode { get; set; } = baa.cjg.aOQ();
        public string Value { get; set; } = baa.cjg.aOQ();
        public string SourceName { get; set; } = baa.cjg.aOQ();
        public string SourceHeader { get; set; } = baa.cjg.aOQ();
        public int SourceRow { get; set; }
    }

    /// <summary>
    /// The preview sorts candidates by RequiresReview. False adds to AutoPersonCount and true adds
    /// to PendingPersonReviewCount.
    /// </summary>
    public sealed class InstantRegistrationPersonCandidate
    {
        public string CandidateId { get; set; } = baa.cjg.aOQ();
        public string DisplayName { get; set; } = baa.cjg.aOQ();
        public string NationalIdentifier { get; set; } = baa.cjg.aOQ();
        public string RoleCode { get; set; } = baa.cjg.aOQ();
        public double Confidence { get; set; }
        public bool RequiresReview { get; set; }
    }

    public sealed class InstantRegistrationImportItem
    {
        public string SourceKey { get; set; } = baa.cjg.aOQ();
        public string StableSabtId { get; set; } = baa.cjg.aOQ();
        public string CaseNumber { get; set; } = baa.cjg.aOQ();
        public string ReportRowNumber { get; set; } = baa.cjg.aOQ();
        public string SequenceNumber { get; set; } = baa.cjg.aOQ();
        public string DocumentDatePersian { get; set; } = baa.cjg.aOQ();
        public string CaseDatePersian { get; set; } = baa.cjg.aOQ();
        public string Title { get; set; } = baa.cjg.aOQ();
        public string DocumentTypeCode { get; set; } = baa.cjg.aOQ();
        public string SabtDocumentCode { get; set; } = baa.cjg.aOQ();
        public string ConflictCode { get; set; } = baa.cjg.aOQ();
        /// <summary>
        /// The default comes from a different call than the other string defaults. The status is
        /// compared against ajK(), aOw() and aOX() in RecordingMatchTitle and in the preview's
        /// counts.
        /// </summary>
        public string RecordingMatchStatus { get; set; } = baa.cjg.aOD();
        /// <summary>
        /// Maps the status with string ==, which compares values ordinally. A status equal to aOw()
        /// gives aOY(). Any status matching none of the three, including null, gives aOZ().
        /// </summary>
        public string RecordingMatchTitle
        {
            get
            {
                string status = RecordingMatchStatus;
                if(status == baa.cjg.ajK())
                {
                    return baa.cjg.aOx();
                }

                if(status == baa.cjg.aOw())
                {
                    return baa.cjg.aOY();
                }

                if(status == baa.cjg.aOX())
                {
                    return baa.cjg.aOy();
                }

                return baa.cjg.aOZ();
            }
        }
        public string RecordingRelativeFolder { get; set; } = baa.cjg.aOQ();
        public bool ApprovedForImport { get; set; }
        public string RawSourceText { get; set; } = baa.cjg.aOQ();
        /// <summary>
        /// The preview enumerates Fields' sibling PersonCandidates and the items directly, so these
        /// lists must not be set to null.
        /// </summary>
        public IList<ImportFieldValue> Fields { get; set; } = new List<ImportFieldValue>();
        public IList<InstantRegistrationPersonCandidate> PersonCandidates { get; set; } = new List<InstantRegistrationPersonCandidate>();
    }

    public sealed class InstantRegistrationImportPreview
    {
        public string Fingerprint { get; set; } = baa.cjg.aOQ();
        public string SummaryFileHash { get; set; } = baa.cjg.aOQ();
        public string DetailFileHash { get; set; } = baa.cjg.aOQ();
        public string SummaryFilePath { get; set; } = baa.cjg.aOQ();
        public string DetailFilePath { get; set; } = baa.cjg.aOQ();
        public string RecordingRootPath { get; set; } = baa.cjg.aOQ();
        /// <summary>
        /// Counts items whose status equals ajK(). These are the same items whose title is aOx().
        /// </summary>
        public int MatchedRecordingCount { get => Items.Count(x => x.RecordingMatchStatus == baa.cjg.ajK()); }
        public int AmbiguousRecordingCount { get => Items.Count(x => x.RecordingMatchStatus == baa.cjg.aOw()); }
        /// <summary>
        /// Counts candidates, not items. Two items with two and one non-review candidates give 3.
        /// </summary>
        public int AutoPersonCount { get => Items.Sum(x => x.PersonCandidates.Count(p => !p.RequiresReview)); }
        public string OfficeId { get; set; } = baa.cjg.aOQ();
        public string ActorId { get; set; } = baa.cjg.aOQ();
        public string RoleCode { get; set; } = baa.cjg.aOQ();
        public string SessionFingerprint { get; set; } = baa.cjg.aOQ();
        public long PermissionVersion { get; set; }
        /// <summary>
        /// Set once when the object is constructed. A setter or deserializer can overwrite it.
        /// </summary>
        public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
        public IList<InstantRegistrationImportItem> Items { get; set; } = new List<InstantRegistrationImportItem>();
        /// <summary>
        /// An item whose ConflictCode is null, empty or whitespace-only does not count as a
        /// conflict.
        /// </summary>
        public int ConflictCount { get => Items.Count(x => !string.IsNullOrWhiteSpace(x.ConflictCode)); }
        /// <summary>
        /// The ordinal comparison counts "05" and "5" as a difference. Two nulls count as equal.
        /// </summary>
        public int DateDifferenceCount { get => Items.Count(x => !string.Equals(x.DocumentDatePersian, x.CaseDatePersian, StringComparison.Ordinal)); }
        /// <summary>
        /// Sums review candidates across all items. Items holding three and one give 4.
        /// </summary>
        public int PendingPersonReviewCount { get => Items.Sum(x => x.PersonCandidates.Count(p => p.RequiresReview)); }
    }

    /// <summary>
    /// Every tally is set by the caller. Nothing here ties them to the preview's computed counts.
    /// </summary>
    public sealed class InstantRegistrationImportResult
    {
        public string BatchId { get; set; } = baa.cjg.aOQ();
        public int Imported { get; set; }
        public int SkippedAsExisting { get; set; }
        public int Conflicts { get; set; }
        public int PendingPersonReviews { get; set; }
        public int AutoLinkedPeople { get; set; }
        public int LinkedRecordings { get; set; }
        public bool WasAlreadyCompleted { get; set; }
        public bool WasCancelled { get; set; }
    }
}
