/*
 * Defines the plain data shapes that LawCacheStore writes to and reads from JSON, plus a few
 * computed display labels. LawCacheIndex holds the LawRecord entries of index.json, and
 * LawFeatureCache holds the list entries of lists.json. LawDetails and LawBookCache each get a
 * file of their own, and LawLibraryCatalog with its categories and book definitions comes from the
 * bundled catalog file. Collection properties start as empty lists, so a newly constructed object
 * holds no null list. Read-only properties build display text from the stored fields and fall back
 * to fixed Persian labels when those fields are blank.
 */
using System;
using System.Collections.Generic;

namespace talrorix.Laws
{
    public sealed class LawRecord
    {
        public string Ids { get; set; }
        public string Title { get; set; }
        public string ApproveDate { get; set; }
        public string Approver { get; set; }
        public string Status { get; set; }
        public string DocumentType { get; set; }
        public string DocumentReference { get; set; }
        public string SourceUrl { get; set; }
        public DateTime ListCheckedUtc { get; set; }
        public DateTime SubjectCheckedUtc { get; set; }
        public string MetadataOrigin { get; set; }
        public bool DocumentTypeVerified { get; set; }
        public bool IsFavorite { get; set; }
        public DateTime LastViewedUtc { get; set; }
        public List<string> Subjects { get; set; } = new List<string>();

        public string SubjectDisplay
        {
            get
            {
                // A null or empty Subjects list gives a fixed placeholder label. Otherwise the
                // subjects are joined with an Arabic comma and a space, so subjects A and B give
                // "A، B".
                if (Subjects == null || Subjects.Count == 0) return "بدون موضوع کاربردی";
                return string.Join("، ", Subjects);
            }
        }

        public string StatusDisplay
        {
            get
            {
                // A blank Status is shown as the default in-force label, while the stored Status
                // stays blank.
                return string.IsNullOrWhiteSpace(Status) ? "مصوب/لازم‌الاجرا" : Status;
            }
        }

        public string DocumentTypeDisplay
        {
            get
            {
                // A non-blank DocumentType always wins, and the title-based guess below runs only
                // when it is blank.
                if (!string.IsNullOrWhiteSpace(DocumentType)) return DocumentType;

                // A null Title counts as empty, and leading whitespace is trimmed. The prefix
                // tests run in order and the first match decides; StartsWith(string) compares
                // using the current culture.
                string title = (Title ?? "").TrimStart();
                if (title.StartsWith("قانون") || title.StartsWith("الحاق") || title.StartsWith("اصلاح"))
                    return "قانون";
                // Spellings with a zero-width non-joiner, with a plain space and with an
                // alternative letter are each listed, since a prefix test matches only the form
                // given.
                if (title.StartsWith("آیین‌نامه") || title.StartsWith("آیین نامه") || title.StartsWith("آئین‌نامه"))
                    return "آیین‌نامه";
                if (title.StartsWith("دستورالعمل"))
                    return "دستورالعمل";
                if (title.StartsWith("استاندارد") || title.StartsWith("نشریه"))
                    return "استاندارد";
                if (title.StartsWith("تفسیر") || title.StartsWith("نظریه"))
                    return "تفسیر";
                if (title.StartsWith("مصوبه"))
                    return "مصوبه";

                // A title matching none of the prefixes, including an empty one, gets the generic
                // other-document label.
                return "سایر سند";
            }
        }
    }

    /// <summary>
    /// Full text and metadata for one document, which LawCacheStore saves in a file named from Ids.
    /// CheckedUtc stays default(DateTime) until it is set.
    /// </summary>
    public sealed class LawDetails
    {
        public string Ids { get; set; }
        public string InternalId { get; set; }
        public string Text { get; set; }
        public string LawType { get; set; }
        public string NotificationNumber { get; set; }
        public string OfficialGazetteNumber { get; set; }
        public string Executor { get; set; }
        public string Status { get; set; }
        public string RelationsText { get; set; }
        public DateTime CheckedUtc { get; set; }
    }

    /// <summary>
    /// The whole index persisted as index.json. A new instance has ResumePage 1, SubjectResumeIndex
    /// 0 and no laws, which is also what LoadIndex returns for a missing or unreadable file.
    /// </summary>
    public sealed class LawCacheIndex
    {
        public int ResumePage { get; set; } = 1;
        public DateTime LastPartialSyncUtc { get; set; }
        public DateTime LastFullSyncUtc { get; set; }
        public DateTime LastSubjectSyncUtc { get; set; }
        public List<LawRecord> Laws { get; set; } = new List<LawRecord>();
        public int SubjectResumeIndex { get; set; }
        public int LastReportedTotal { get; set; }
    }

    public sealed class LawSearchPage
    {
        public List<LawRecord> Items { get; set; } = new List<LawRecord>();
        public int TotalCount { get; set; }
        public int TotalPages { get; set; }
        public int EffectivePageSize { get; set; }
        public bool HasMore { get; set; }
        public string SearchQuery { get; set; }
        public string Filters { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Progress of one index scope. A new scope starts at NextPage 1 with a PageSize of 500 and
    /// IsComplete false.
    /// </summary>
    public sealed class LawIndexScopeState
    {
        public string ScopeKey { get; set; }
        public string TypeTitle { get; set; }
        public int ReportedTotal { get; set; }
        public int TotalPages { get; set; }
        public int FetchedPages { get; set; }
        public int UniqueCount { get; set; }
        public int FailedPages { get; set; }
        public int NextPage { get; set; } = 1;
        public int PageSize { get; set; } = 500;
        public string RunId { get; set; }
        public bool IsComplete { get; set; }
        public string LastError { get; set; }
        public DateTime LastSuccessUtc { get; set; }
        public DateTime CompletedUtc { get; set; }
    }

    public sealed class LawIndexCoverage
    {
        public int UniqueDocumentCount { get; set; }
        public int TopicCount { get; set; }
        public int DocumentsWithApprover { get; set; }
        public int DocumentsWithVerifiedType { get; set; }
        public List<LawIndexScopeState> Scopes { get; set; } = new List<LawIndexScopeState>();
    }

    public sealed class LawIndexSearchResult
    {
        public List<LawRecord> Items { get; set; } = new List<LawRecord>();
        public int TotalCount { get; set; }
        public long ElapsedMilliseconds { get; set; }
    }

    /// <summary>
    /// A cached list identified by Key, holding the items gathered so far. A new entry starts at
    /// NextPage 1 with HasMore false.
    /// </summary>
    public sealed class LawListCacheEntry
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public List<LawRecord> Items { get; set; } = new List<LawRecord>();
        public int NextPage { get; set; } = 1;
        public DateTime LastSuccessUtc { get; set; }
        public bool HasMore { get; set; }
    }

    public sealed class LawFeatureCache
    {
        public List<LawListCacheEntry> Lists { get; set; } = new List<LawListCacheEntry>();
    }

    internal sealed class LawSearchPlan
    {
        public string Phrase { get; set; }
        public bool IncludeLaw { get; set; }
        public bool IncludeRegulation { get; set; }
        public bool IncludeVote { get; set; }
        public bool IncludeOpinion { get; set; }
        public string DocumentType { get; set; }
    }

    /// <summary>
    /// One document-type scope of the global index sync: Key names it to the site and the index,
    /// Title is shown in the status and the report.
    /// </summary>
    internal sealed class LawGlobalScope
    {
        public string Key { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// ToString returns Title, so anything that formats a branch through ToString, such as a list
    /// control, shows its title.
    /// </summary>
    internal sealed class LawBranchDefinition
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public List<LawSearchPlan> Plans { get; set; } = new List<LawSearchPlan>();
        public override string ToString() { return Title; }
    }


    /// <summary>
    /// Filled by LawCacheStore.LoadLibraryCatalog, which rejects a catalog with no categories. It
    /// also drops books lacking a LocalId or Title and categories lacking an Id, then sorts both
    /// lists by DisplayOrder.
    /// </summary>
    public sealed class LawLibraryCatalog
    {
        public List<LawLibraryCategory> Categories { get; set; } = new List<LawLibraryCategory>();
        public List<LawBookDefinition> Books { get; set; } = new List<LawBookDefinition>();
    }

    public sealed class LawLibraryCategory
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// ToString returns Title, so a category bound to a list or combo box shows its title.
        /// </summary>
        public override string ToString() { return Title; }
    }

    public sealed class LawBookDefinition
    {
        public string LocalId { get; set; }
        public string Title { get; set; }
        public string CategoryId { get; set; }
        public int DisplayOrder { get; set; }
        public string Ids { get; set; }
        public string SourceUrl { get; set; }
        public string ExpectedInternalId { get; set; }
        public int MinimumSectionCount { get; set; }
        public bool SourceVerified { get; set; }
        public bool IsCollection { get; set; }
        public string ParentLocalId { get; set; }
        public string DocumentType { get; set; }
        public string SourceTitle { get; set; }
        public string SourceApprovalDate { get; set; }
        public string SourceApprover { get; set; }
        /// <summary>
        /// IsCollection is tested first, so a collection shows the collection wording even when
        /// SourceVerified is false. An unverified single book gets a source-needs-confirmation
        /// suffix, and a verified one shows its bare Title.
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                if (IsCollection) return "مجموعه " + Title + " (بخش‌های داخلی جدا)";
                if (!SourceVerified) return Title + " — نیازمند تأیید منبع";
                return Title;
            }
        }
        public override string ToString() { return DisplayTitle; }
    }

    /// <summary>
    /// Cached text of one book, stored under books by LocalId. SaveBook compares ContentHash with
    /// the previous copy to decide whether to archive it. It names that archive after
    /// VersionReceivedUtc, or after the current time when VersionReceivedUtc is default(DateTime).
    /// </summary>
    public sealed class LawBookCache
    {
        public string LocalId { get; set; }
        public string Title { get; set; }
        public string Ids { get; set; }
        public string SourceUrl { get; set; }
        public string InternalId { get; set; }
        public string PlainText { get; set; }
        public string ContentHash { get; set; }
        public DateTime LastSuccessfulCheckUtc { get; set; }
        public DateTime VersionReceivedUtc { get; set; }
        public string SourceRevisionDate { get; set; }
        public string SourceFormat { get; set; }
        public bool NeedsReview { get; set; }
        public string ReviewReason { get; set; }
        public bool ChangeMatchingConfident { get; set; }
        public List<LawBookSection> Sections { get; set; } = new List<LawBookSection>();
        public List<string> ChangedSectionIds { get; set; } = new List<string>();
    }

    public sealed class LawBookSection
    {
        public int Order { get; set; }
        public string SourceId { get; set; }
        public string Text { get; set; }
        public string ArticleNumber { get; set; }
        public string Kind { get; set; }
        public bool Changed { get; set; }
        /// <summary>
        /// Carriage returns and line feeds become spaces, the result is trimmed, and null Text
        /// gives an empty title. Text of up to 90 characters is returned whole. Longer text is cut
        /// to its first 90 characters plus "...", so 120 characters give 93.
        /// </summary>
        public string TocTitle
        {
            get
            {
                string value = (Text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                return value.Length <= 90 ? value : value.Substring(0, 90) + "...";
            }
        }
        /// <summary>
        /// A changed section is prefixed with a bullet and a space, so it stands out wherever
        /// TocDisplay or ToString is shown.
        /// </summary>
        public string TocDisplay { get { return (Changed ? "● " : "") + TocTitle; } }
        public override string ToString() { return TocDisplay; }
    }

    public sealed class LawBookUpdateResult
    {
        public LawBookCache Book { get; set; }
        public bool ContentChanged { get; set; }
        public string Message { get; set; }
        public bool ReviewRequired { get; set; }
    }
}
