/*
 * Plain data carriers for archive search and related lists: searchable field definitions, search
 * filter and paging criteria, person summaries, per-type field and checklist entries with their
 * current values, and import batch and person-candidate review rows. None of these classes holds
 * logic beyond constructor defaults and display titles. All filtering, paging and review behavior
 * lives in the code that consumes them.
 */
using System;

namespace talrorix.AdvancedArchive.Domain
{
    public sealed class ArchiveSearchFieldDefinition
    {
        public string FieldCode { get; set; }
        public string Title { get; set; }
        public string DataType { get; set; }
        public string GroupTitle { get; set; }
        public int SortOrder { get; set; }
        /// <summary>
        /// Joins group and field titles as "Group / Title". A null group yields a string that
        /// starts with " / ".
        /// </summary>
        public string DisplayTitle { get { return GroupTitle + " / " + Title; } }
    }
    public sealed class ArchiveSearchCriteria
    {
        /// <summary>
        /// The defaults ask for the first page of 50 rows, a Contains match for the field filter,
        /// and sorting on DocumentDateCanonical with SortDescending set. Callers override only the
        /// members they assign.
        /// </summary>
        public ArchiveSearchCriteria() { Page = 1; PageSize = 50; FieldOperator = ArchiveSearchOperator.Contains; SortBy = "DocumentDateCanonical"; SortDescending = true; }
        public string Text { get; set; }
        public string DocumentTypeCode { get; set; }
        /// <summary>
        /// Nullable, so an unset status can be told apart from every enum value, including the
        /// default one.
        /// </summary>
        public ArchiveDocumentStatus? Status { get; set; }
        public string FromDocumentDateCanonical { get; set; }
        public string ToDocumentDateCanonical { get; set; }
        public string PersonText { get; set; }
        public string FieldText { get; set; }
        public string FieldCode { get; set; }
        public ArchiveSearchOperator FieldOperator { get; set; }
        /// <summary>
        /// Second operand for the field filter. Whether it is read depends on how the consuming
        /// code interprets FieldOperator.
        /// </summary>
        public string FieldSecondValue { get; set; }
        public string SortBy { get; set; }
        public bool SortDescending { get; set; }
        /// <summary>
        /// Page defaults to 1. Neither Page nor PageSize is range-checked here.
        /// </summary>
        public int Page { get; set; }
        public int PageSize { get; set; }
    }
    public sealed class ArchivePersonSummary
    {
        public string Id { get; set; }
        public ArchivePersonType PersonType { get; set; }
        public string DisplayName { get; set; }
        public string NationalIdentifier { get; set; }
        public string Phone { get; set; }
        public int LinkedDocuments { get; set; }
    }
    public sealed class ArchiveFieldDefinitionItem
    {
        public string FieldCode { get; set; }
        public string Title { get; set; }
        public string DataType { get; set; }
        public bool IsRequired { get; set; }
        public int SortOrder { get; set; }
        public string Value { get; set; }
    }
    public sealed class ArchiveChecklistDefinitionItem
    {
        public string ItemCode { get; set; }
        public string Title { get; set; }
        public bool IsRequired { get; set; }
        public int SortOrder { get; set; }
        public bool IsChecked { get; set; }
        public string AttachmentId { get; set; }
    }
    public sealed class ImportPersonCandidateReview
    {
        public string CandidateId { get; set; }
        public string BatchId { get; set; }
        public string DocumentId { get; set; }
        public string DisplayName { get; set; }
        public string NationalIdentifier { get; set; }
        public string RoleCode { get; set; }
        /// <summary>
        /// Stored as a double, with no range enforced by this class.
        /// </summary>
        public double Confidence { get; set; }
        public string ReviewStatus { get; set; }
    }
    public sealed class ImportBatchSummary
    {
        public string BatchId { get; set; }
        public string Status { get; set; }
        public int RecordCount { get; set; }
        public int ImportedCount { get; set; }
        public int SkippedCount { get; set; }
        public int ConflictCount { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
