/*
 * Holds one archived document's identity, numbering, type, title and dates, and guards its
 * lifecycle. Callers normalize the Persian dates with NormalizeAndValidateDates, check the
 * required fields for a target status with ValidateFor, and then move the status with
 * TransitionTo, which consults CanTransitionTo. Apart from that, Status can be set only through
 * SetStatusFromStorage. Two flat classes for list rows and document-type choices sit beside it.
 */
using System;
using System.Collections.Generic;

namespace talrorix.AdvancedArchive.Domain
{
    public sealed class ArchiveDocument
    {
        public string Id { get; set; }
        public string OfficeId { get; set; }
        public string StableSabtId { get; set; }
        public string CaseNumber { get; set; }
        public string SequenceNumber { get; set; }
        public string TemporaryNumber { get; set; }
        public string DocumentTypeCode { get; set; }
        public int DocumentTypeVersion { get; set; }
        public string Title { get; set; }
        public string DocumentDateCanonical { get; set; }
        public string DocumentDatePersian { get; set; }
        public string DocumentDateOriginal { get; set; }
        public string CaseDateCanonical { get; set; }
        public string CaseDatePersian { get; set; }
        public string CaseDateOriginal { get; set; }
        /// <summary>
        /// Status has a private setter, so a change made in code goes through TransitionTo and its
        /// rule check. SetStatusFromStorage is the only other writer.
        /// </summary>
        public ArchiveDocumentStatus Status { get; private set; }
        public int RevisionNumber { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }

        /// <summary>
        /// A new document gets a 32-character hex id (Guid format "N") and starts in Draft with
        /// type version 1 and revision 1. Both timestamps start equal.
        /// </summary>
        public ArchiveDocument()
        {
            Id = Guid.NewGuid().ToString("N");
            Status = ArchiveDocumentStatus.Draft;
            DocumentTypeVersion = 1;
            RevisionNumber = 1;
            CreatedAtUtc = DateTime.UtcNow;
            UpdatedAtUtc = CreatedAtUtc;
        }

        /// <summary>
        /// Restores a persisted status without checking CanTransitionTo and without touching
        /// UpdatedAtUtc. It suits loading a stored record but skips the transition rules.
        /// </summary>
        public void SetStatusFromStorage(ArchiveDocumentStatus status)
        {
            Status = status;
        }

        public void NormalizeAndValidateDates()
        {
            var documentDate = PersianDateValue.ParseOptional(DocumentDatePersian, "تاریخ سند");
            var caseDate = PersianDateValue.ParseOptional(CaseDatePersian, "تاریخ پرونده");
            // A date is rewritten only when parsing returns a value. In that case its original,
            // normalized Persian and canonical forms are replaced together so the three stay in
            // step. A null result leaves the existing fields as they were.
            if (documentDate != null)
            {
                DocumentDateOriginal = documentDate.Original;
                DocumentDatePersian = documentDate.NormalizedPersian;
                DocumentDateCanonical = documentDate.Canonical;
            }
            if (caseDate != null)
            {
                CaseDateOriginal = caseDate.Original;
                CaseDatePersian = caseDate.NormalizedPersian;
                CaseDateCanonical = caseDate.Canonical;
            }
        }

        /// <summary>
        /// Collects every failed rule as a message rather than stopping at the first, so an empty
        /// list means the document passes. It does not change the document or its status.
        /// </summary>
        public IList<string> ValidateFor(ArchiveDocumentStatus target)
        {
            var errors = new List<string>();
            if (string.IsNullOrWhiteSpace(OfficeId)) errors.Add("دفتر سند الزامی است.");
            if (string.IsNullOrWhiteSpace(DocumentTypeCode)) errors.Add("نوع سند الزامی است.");
            if (DocumentTypeVersion < 1) errors.Add("نسخه نوع سند نامعتبر است.");
            if (string.IsNullOrWhiteSpace(Title)) errors.Add("عنوان سند الزامی است.");
            // This ordinal comparison applies to Temporary and to every status whose enum value is
            // greater, so it depends on the declaration order of ArchiveDocumentStatus.
            if (target >= ArchiveDocumentStatus.Temporary)
            {
                if (string.IsNullOrWhiteSpace(CaseNumber)) errors.Add("شماره پرونده قبل از اعتبار موقت سند الزامی است.");
                if (string.IsNullOrWhiteSpace(DocumentDateCanonical)) errors.Add("تاریخ سند قبل از اعتبار موقت سند الزامی است.");
            }
            // If Final is declared after Temporary, a Final target also gets the case-number and
            // date checks above, in addition to these numbering checks.
            if (target == ArchiveDocumentStatus.Final)
            {
                if (string.IsNullOrWhiteSpace(TemporaryNumber)) errors.Add("شماره موقت قبل از نهایی‌سازی باید تخصیص یافته باشد.");
                if (string.IsNullOrWhiteSpace(StableSabtId)) errors.Add("شماره پایدار ثبت قبل از نهایی‌سازی باید تخصیص یافته باشد.");
            }
            return errors;
        }

        /// <summary>
        /// Staying in the same status always passes. Draft may go to Temporary or Cancelled, and
        /// Temporary to Final or Cancelled. Final may go to Archived, or back to Temporary only
        /// with a non-blank reason. Cancelled may go back to Draft only with a reason. Anything
        /// else, including every move out of Archived, is refused. The reason is checked for
        /// presence only and is not stored.
        /// </summary>
        public bool CanTransitionTo(ArchiveDocumentStatus next, string reason)
        {
            if (Status == next) return true;
            if (Status == ArchiveDocumentStatus.Draft) return next == ArchiveDocumentStatus.Temporary || next == ArchiveDocumentStatus.Cancelled;
            if (Status == ArchiveDocumentStatus.Temporary) return next == ArchiveDocumentStatus.Final || next == ArchiveDocumentStatus.Cancelled;
            if (Status == ArchiveDocumentStatus.Final) return next == ArchiveDocumentStatus.Archived || (next == ArchiveDocumentStatus.Temporary && !string.IsNullOrWhiteSpace(reason));
            return Status == ArchiveDocumentStatus.Cancelled && next == ArchiveDocumentStatus.Draft && !string.IsNullOrWhiteSpace(reason);
        }

        /// <summary>
        /// Throws before any change when the move is refused. On success it refreshes UpdatedAtUtc,
        /// even for a same-status move, and leaves RevisionNumber as it was.
        /// </summary>
        public void TransitionTo(ArchiveDocumentStatus next, string reason)
        {
            if (!CanTransitionTo(next, reason)) throw new InvalidOperationException("انتقال وضعیت سند مجاز نیست.");
            Status = next;
            UpdatedAtUtc = DateTime.UtcNow;
        }
    }
    public sealed class ArchiveDocumentSummary
    {
        public string Id { get; set; }
        public string TemporaryNumber { get; set; }
        public string SequenceNumber { get; set; }
        public string Title { get; set; }
        public string CaseNumber { get; set; }
        public string DocumentDatePersian { get; set; }
        public string StatusTitle { get; set; }
        public int RevisionNumber { get; set; }
    }
    public sealed class ArchiveDocumentTypeItem
    {
        public string Code { get; set; }
        public int Version { get; set; }
        public string GroupCode { get; set; }
        public string GroupTitle { get; set; }
        public string Title { get; set; }
        public bool NeedsCompletion { get; set; }
        /// <summary>
        /// Joins group and type title with " / " and appends a marker suffix when NeedsCompletion
        /// is set. A null part becomes empty, so a null GroupTitle with Title "Lease" gives " /
        /// Lease".
        /// </summary>
        public string DisplayTitle { get { return GroupTitle + " / " + Title + (NeedsCompletion ? " (تکمیلی)" : ""); } }
    }
}
