/*
 * Stores the advanced archive in one SQLite file and provides the reads and writes for documents,
 * their fields and checklists, people and party links, attachments, dashboard figures and
 * instant-registration imports. Each public method first checks a permission on the security
 * context, then opens its own unpooled connection. The schema and seed types are created lazily
 * the first time an instance opens a connection. Most methods work inside a transaction that also
 * writes journal rows to ChangeEvent and audit_events. Every query is scoped to the context's
 * office. Documents carry an optimistic revision number: an update or status change succeeds only
 * while the stored revision equals the caller's. Status moves Draft to Temporary to Final through
 * Transition, which assigns a per-year temporary number, and CommitImportBatch turns a preview
 * into documents row by row, resuming by file fingerprint.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// The advanced archive's SQLite store. Every call is bound to one security context: rows are
    /// read and written only for its office, each action demands its permission, and every change
    /// is journalled in ChangeEvent and audit_events.
    /// </summary>
    public sealed class AdvancedArchiveDatabase
    {
        /// <summary>
        /// Supplies the office, actor, role, session fingerprint and permissions for every call. It
        /// is fixed at construction, so one instance always acts for one identity.
        /// </summary>
        private readonly ArchiveSecurityContext _context;
        /// <summary>
        /// Tracked per instance: each new object runs Initialize on its first Open. The flag is set
        /// only after the seed transaction commits, so a failed Initialize leaves it false and the
        /// next Open tries again.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Without a path, the database goes to a fixed file under the user's local application
        /// data folder.
        /// </summary>
        public AdvancedArchiveDatabase(ArchiveSecurityContext context)
            : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroRix", "AdvancedArchive", "advanced-archive.sqlite"), context) { }

        public AdvancedArchiveDatabase(string databasePath, ArchiveSecurityContext context)
        {
            if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("مسیر پایگاه بایگانی الزامی است.", "databasePath");
            if (context == null) throw new ArgumentNullException("context");
            // Path.GetFullPath resolves a relative path against the current directory at
            // construction time, so later changes of directory do not move the database.
            DatabasePath = Path.GetFullPath(databasePath);
            _context = context;
        }

        public string DatabasePath { get; private set; }
        public string OfficeId { get { return _context.OfficeId; } }
        public string ActorId { get { return _context.ActorId; } }
        public string RoleCode { get { return _context.RoleCode; } }
        public string SessionFingerprint { get { return _context.SessionFingerprint; } }
        public long PermissionVersion { get { return _context.PermissionVersion; } }
        /// <summary>
        /// ImportCandidate reads this. Imported people are linked without review only when the
        /// context holds ManagePeople.
        /// </summary>
        public bool CanAutomaticallyLinkImportedPeople { get { return _context.Has(ArchivePermission.ManagePeople); } }

        /// <summary>
        /// Column order matters. LoadDocument reads these columns by index (status at 15, revision
        /// at 16), and InsertDocument binds its VALUES list in the same order.
        /// </summary>
        const string DocumentColumns = "id,office_id,stable_sabt_id,case_number,sequence_number,temporary_number,document_type_code,document_type_version,title,document_date_canonical,document_date_persian,document_date_original,case_date_canonical,case_date_persian,case_date_original,status,revision_number,created_at_utc,updated_at_utc";

        /// <summary>
        /// Every statement uses IF NOT EXISTS, so the schema can run against an existing file.
        /// Field values and checklist items have one row per document and code, which is why their
        /// writes use INSERT OR REPLACE. Temporary numbers must be unique within an office only
        /// when present, through a partial index. An import fingerprint is unique per office, and
        /// recording_links holds at most one folder per document. The REFERENCES clauses are
        /// enforced only because Connect turns foreign keys on for each connection.
        /// </summary>
        const string Schema = @"
CREATE TABLE IF NOT EXISTS document_types(code TEXT NOT NULL, version INTEGER NOT NULL, group_code TEXT NOT NULL, group_title TEXT NOT NULL, title TEXT NOT NULL, needs_completion INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(code,version));
CREATE TABLE IF NOT EXISTS document_type_fields(type_code TEXT NOT NULL, type_version INTEGER NOT NULL, field_code TEXT NOT NULL, title TEXT NOT NULL, data_type TEXT NOT NULL, is_required INTEGER NOT NULL, sort_order INTEGER NOT NULL, PRIMARY KEY(type_code,type_version,field_code));
CREATE TABLE IF NOT EXISTS document_type_checklist(type_code TEXT NOT NULL, type_version INTEGER NOT NULL, item_code TEXT NOT NULL, title TEXT NOT NULL, is_required INTEGER NOT NULL, sort_order INTEGER NOT NULL, PRIMARY KEY(type_code,type_version,item_code));
CREATE TABLE IF NOT EXISTS documents(id TEXT PRIMARY KEY, office_id TEXT NOT NULL, stable_sabt_id TEXT, case_number TEXT, sequence_number TEXT, temporary_number TEXT, document_type_code TEXT NOT NULL, document_type_version INTEGER NOT NULL, title TEXT NOT NULL, document_date_canonical TEXT, document_date_persian TEXT, document_date_original TEXT, case_date_canonical TEXT, case_date_persian TEXT, case_date_original TEXT, status INTEGER NOT NULL, revision_number INTEGER NOT NULL, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_documents_office ON documents(office_id, updated_at_utc);
CREATE INDEX IF NOT EXISTS ix_documents_stable ON documents(office_id, stable_sabt_id, case_number);
CREATE UNIQUE INDEX IF NOT EXISTS ux_documents_temporary ON documents(office_id, temporary_number) WHERE temporary_number IS NOT NULL AND temporary_number<>'';
CREATE TABLE IF NOT EXISTS field_values(document_id TEXT NOT NULL REFERENCES documents(id), field_code TEXT NOT NULL, value TEXT NOT NULL, source_name TEXT, source_header TEXT, source_row INTEGER, updated_at_utc TEXT NOT NULL, PRIMARY KEY(document_id,field_code));
CREATE TABLE IF NOT EXISTS checklist_items(document_id TEXT NOT NULL REFERENCES documents(id), item_code TEXT NOT NULL, is_checked INTEGER NOT NULL, attachment_id TEXT, updated_at_utc TEXT NOT NULL, PRIMARY KEY(document_id,item_code));
CREATE TABLE IF NOT EXISTS people(id TEXT PRIMARY KEY, office_id TEXT NOT NULL, person_type INTEGER NOT NULL, first_name TEXT, last_name TEXT, company_name TEXT, national_identifier TEXT, phone TEXT, created_at_utc TEXT NOT NULL, updated_at_utc TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS ix_people_national ON people(office_id, national_identifier);
CREATE TABLE IF NOT EXISTS party_links(document_id TEXT NOT NULL REFERENCES documents(id), person_id TEXT NOT NULL REFERENCES people(id), role_code TEXT NOT NULL, sort_order INTEGER NOT NULL, PRIMARY KEY(document_id,person_id,role_code));
CREATE TABLE IF NOT EXISTS attachments(id TEXT PRIMARY KEY, office_id TEXT NOT NULL, document_id TEXT NOT NULL REFERENCES documents(id), file_name TEXT NOT NULL, storage_key TEXT NOT NULL, sha256 TEXT NOT NULL, size_bytes INTEGER NOT NULL, mime_type TEXT NOT NULL, created_at_utc TEXT NOT NULL, rotation_degrees INTEGER NOT NULL DEFAULT 0, sort_order INTEGER NOT NULL, label TEXT);
CREATE TABLE IF NOT EXISTS import_batches(id TEXT PRIMARY KEY, office_id TEXT NOT NULL, fingerprint TEXT NOT NULL, summary_hash TEXT NOT NULL, detail_hash TEXT NOT NULL, status TEXT NOT NULL, record_count INTEGER NOT NULL, imported_count INTEGER NOT NULL DEFAULT 0, skipped_count INTEGER NOT NULL DEFAULT 0, conflict_count INTEGER NOT NULL DEFAULT 0, actor_id TEXT NOT NULL, created_at_utc TEXT NOT NULL, completed_at_utc TEXT, UNIQUE(office_id,fingerprint));
CREATE TABLE IF NOT EXISTS import_person_candidates(id TEXT PRIMARY KEY, batch_id TEXT NOT NULL REFERENCES import_batches(id), office_id TEXT NOT NULL, document_id TEXT, display_name TEXT, national_identifier TEXT, role_code TEXT, confidence REAL NOT NULL, review_status TEXT NOT NULL, person_id TEXT, reviewed_at_utc TEXT);
CREATE TABLE IF NOT EXISTS recording_links(document_id TEXT PRIMARY KEY REFERENCES documents(id), office_id TEXT NOT NULL, relative_folder TEXT NOT NULL, stable_sabt_id TEXT NOT NULL, linked_at_utc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS ChangeEvent(ChangeID INTEGER PRIMARY KEY AUTOINCREMENT, OfficeID TEXT NOT NULL, EventCode TEXT NOT NULL, EntityID TEXT NOT NULL, ActorID TEXT NOT NULL, CreatedAtUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS audit_events(global_sequence INTEGER PRIMARY KEY AUTOINCREMENT, office_id TEXT NOT NULL, actor_id TEXT NOT NULL, session_fingerprint TEXT NOT NULL, event_code TEXT NOT NULL, entity_id TEXT NOT NULL, detail TEXT, created_at_utc TEXT NOT NULL);";

        // The document types the instant-registration import maps to (InstantRegistrationExcelImporter.MapType).
        static readonly string[][] SeedTypes =
        {
            new[] { "TRANSFER_HEADER", "انتقال قطعی" }, new[] { "TENDER", "واگذاری" }, new[] { "EXCHANGE", "معاوضه" },
            new[] { "HERITAGE", "انتقال ملک" }, new[] { "DONATION", "هبه" }, new[] { "TITLE_TRANSFER", "صلح" },
            new[] { "SETTLEMENT", "تقسیم‌نامه" }, new[] { "ORDER", "اجرای حکم" }, new[] { "MOVABLE", "قطعی اموال منقول" }, new[] { "OTHER", "سایر اسناد" }
        };
        /// <summary>
        /// Each field's sort_order is its index in this array, and the same field set is seeded for
        /// every type in SeedTypes.
        /// </summary>
        static readonly string[][] SeedFields =
        {
            new[] { InstantRegistrationStandardFields.RecordNumber, "کد سند ثبت" }, new[] { InstantRegistrationStandardFields.RegistrationNumber, "شماره ثبت" },
            new[] { InstantRegistrationStandardFields.TitleSerial, "شماره سند مالکیت" }, new[] { InstantRegistrationStandardFields.TitleType, "نوع سند مالکیت" },
            new[] { InstantRegistrationStandardFields.SaleTitleSerialCode, "سریال سند مالکیت قبلی" }, new[] { InstantRegistrationStandardFields.BookSerial, "شماره دفتر املاک ثبت" },
            new[] { InstantRegistrationStandardFields.PageNumber, "شماره صفحه دفتر" }, new[] { InstantRegistrationStandardFields.Deed, "محل امضای سند" },
            new[] { InstantRegistrationStandardFields.InvolvedParties, "معرفی اشخاص درگیر" }, new[] { InstantRegistrationStandardFields.BuyerSuffix, "پسوند نام خریدار/منتقل‌الیه" },
            new[] { InstantRegistrationStandardFields.BuyerFirstName, "نام خریدار/منتقل‌الیه" }, new[] { InstantRegistrationStandardFields.BuyerLastName, "نام خانوادگی خریدار/منتقل‌الیه" },
            new[] { InstantRegistrationStandardFields.BuyerFatherName, "نام پدر خریدار/منتقل‌الیه" }, new[] { InstantRegistrationStandardFields.BuyerBirthDate, "تاریخ تولد منتقل‌الیه" },
            new[] { InstantRegistrationStandardFields.BuyerBirthPlace, "محل تولد خریدار" }, new[] { InstantRegistrationStandardFields.BuyerMobileNumber, "شماره همراه (خریدار یا منتقل‌الیه)" },
            new[] { InstantRegistrationStandardFields.Occupation, "شغل" }
        };
        /// <summary>
        /// Only the first item, by index, is seeded as required.
        /// </summary>
        static readonly string[][] SeedChecklist = { new[] { "SIGNED_ORIGINAL", "تصویر سند امضاشده" }, new[] { "IDENTITY_DOCUMENTS", "مدارک هویتی طرفین" }, new[] { "OWNERSHIP_TITLE", "سند مالکیت" } };

        /// <summary>
        /// Creates the folder, the tables and the built-in document types; safe to call again.
        /// </summary>
        public void Initialize()
        {
            // GetDirectoryName gives null or empty for a root or bare path, and then no folder is
            // created.
            var folder = Path.GetDirectoryName(DatabasePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            // Connect is used here instead of Open. Open calls Initialize while _initialized is
            // still false, so using it here would recurse.
            using (var c = Connect())
            using (var t = c.BeginTransaction())
            {
                // Schema and seed rows share one transaction, so a failure leaves neither half
                // applied.
                Exec(c, t, Schema);
                foreach (var type in SeedTypes)
                {
                    // INSERT OR IGNORE keeps any row already present, so running Initialize again
                    // never overwrites an existing type, field or checklist title. Every seeded
                    // type is version 1 in group INSTANT.
                    Exec(c, t, "INSERT OR IGNORE INTO document_types(code,version,group_code,group_title,title,needs_completion) VALUES(@c,1,'INSTANT','ثبت آنی',@t,0);", P("@c", type[0]), P("@t", type[1]));
                    // BuyerBirthDate is the only seeded field typed as a date. Example: the first
                    // entry of SeedFields gets sort_order 0, the second 1.
                    for (int i = 0; i < SeedFields.Length; i++)
                        Exec(c, t, "INSERT OR IGNORE INTO document_type_fields(type_code,type_version,field_code,title,data_type,is_required,sort_order) VALUES(@c,1,@f,@t,@d,0,@s);", P("@c", type[0]), P("@f", SeedFields[i][0]), P("@t", SeedFields[i][1]), P("@d", SeedFields[i][0] == InstantRegistrationStandardFields.BuyerBirthDate ? ArchiveDataTypes.Date : ArchiveDataTypes.Text), P("@s", i));
                    for (int i = 0; i < SeedChecklist.Length; i++)
                        Exec(c, t, "INSERT OR IGNORE INTO document_type_checklist(type_code,type_version,item_code,title,is_required,sort_order) VALUES(@c,1,@i,@t,@r,@s);", P("@c", type[0]), P("@i", SeedChecklist[i][0]), P("@t", SeedChecklist[i][1]), P("@r", i == 0 ? 1 : 0), P("@s", i));
                }
                t.Commit();
            }
            _initialized = true;
        }

        // ---- documents -------------------------------------------------------------------

        /// <summary>
        /// Throws InvalidOperationException when this office holds no document with the id.
        /// </summary>
        public ArchiveDocument GetDocument(string documentId)
        {
            // The permission check comes before the connection is opened, so a refused call never
            // triggers Initialize. Every public method below follows this order.
            _context.Demand(ArchivePermission.Read);
            // A null transaction reads outside any transaction. LoadDocument throws both for an
            // absent id and for an id that belongs to another office.
            using (var c = Open()) return LoadDocument(c, null, documentId);
        }

        public string InsertDraft(ArchiveDocument document)
        {
            _context.Demand(ArchivePermission.Create);
            if (document == null) throw new ArgumentNullException("document");
            // Only documents already in Draft status are accepted; numbering and status changes
            // happen later through Transition.
            if (document.Status != ArchiveDocumentStatus.Draft) throw new InvalidOperationException("فقط پیش‌نویس قابل ثبت است.");
            // An id supplied by the caller is kept; otherwise a new GUID is formatted as 32 hex
            // digits without hyphens.
            if (string.IsNullOrWhiteSpace(document.Id)) document.Id = Guid.NewGuid().ToString("N");
            // The office and the temporary number are overwritten, so a caller can neither place a
            // draft in another office nor preset its number.
            document.OfficeId = OfficeId;
            document.TemporaryNumber = null;
            // Dates are normalized before validation, so ValidateFor sees the canonical forms.
            document.NormalizeAndValidateDates();
            Require(document.ValidateFor(ArchiveDocumentStatus.Draft));
            // Every new document starts at revision 1. The first UpdateDraft must quote that
            // revision.
            document.RevisionNumber = 1;
            document.CreatedAtUtc = document.UpdatedAtUtc = DateTime.UtcNow;
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                // The type is checked inside the insert's transaction, so the type row is read in
                // the same transaction as the write.
                RequireType(c, t, document.DocumentTypeCode, document.DocumentTypeVersion);
                InsertDocument(c, t, document);
                Journal(c, t, "DocumentCreated", document.Id, null);
                t.Commit();
            }
            return document.Id;
        }

        /// <summary>
        /// Optimistic: the document's RevisionNumber must be the stored one, and only a draft
        /// changes (a temporary one only takes a missing stable id); otherwise InvalidOperationException. On success the revision goes up by one.
        /// </summary>
        public void UpdateDraft(ArchiveDocument document)
        {
            _context.Demand(ArchivePermission.Edit);
            // Unlike InsertDraft, a null document raises ArgumentException here, not
            // ArgumentNullException.
            if (document == null || string.IsNullOrWhiteSpace(document.Id)) throw new ArgumentException("شناسه سند الزامی است.", "document");
            document.OfficeId = OfficeId;
            document.NormalizeAndValidateDates();
            Require(document.ValidateFor(ArchiveDocumentStatus.Draft));
            var now = DateTime.UtcNow;
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                RequireType(c, t, document.DocumentTypeCode, document.DocumentTypeVersion);
                // The WHERE clause is the whole concurrency check: the row must be in this office,
                // still Draft and at the caller's revision. The same statement increments the
                // revision. Temporary number, status and creation time are never changed here.
                int changed = Exec(c, t, @"UPDATE documents SET stable_sabt_id=@stable,case_number=@case,sequence_number=@seq,document_type_code=@type,document_type_version=@ver,title=@title,
document_date_canonical=@ddc,document_date_persian=@ddp,document_date_original=@ddo,case_date_canonical=@cdc,case_date_persian=@cdp,case_date_original=@cdo,revision_number=revision_number+1,updated_at_utc=@u
WHERE id=@id AND office_id=@o AND status=@draft AND revision_number=@rev;",
                    P("@stable", document.StableSabtId), P("@case", document.CaseNumber), P("@seq", document.SequenceNumber), P("@type", document.DocumentTypeCode), P("@ver", document.DocumentTypeVersion), P("@title", document.Title),
                    P("@ddc", document.DocumentDateCanonical), P("@ddp", document.DocumentDatePersian), P("@ddo", document.DocumentDateOriginal), P("@cdc", document.CaseDateCanonical), P("@cdp", document.CaseDatePersian), P("@cdo", document.CaseDateOriginal),
                    P("@u", Iso(now)), P("@id", document.Id), P("@o", OfficeId), P("@draft", (int)ArchiveDocumentStatus.Draft), P("@rev", document.RevisionNumber));
                // Zero rows means the revision moved on, the document left Draft, or it does not
                // exist. The stored row is reloaded to tell which; LoadDocument throws for a
                // missing one.
                if (changed != 1)
                {
                    // A locked (non-draft) document at the same revision passes unchanged when the
                    // form still holds its stored content, as the save before a finalization does.
                    var stored = LoadDocument(c, t, document.Id);
                    // This early return commits nothing, journals nothing and leaves the caller's
                    // RevisionNumber unchanged.
                    if (stored.Status != ArchiveDocumentStatus.Draft && stored.RevisionNumber == document.RevisionNumber && SameContent(stored, document)) return;
                    // A temporary document whose stored stable id is empty takes the typed one when the
                    // rest of its content is unchanged, so it can then be made final.
                    bool fillsStable = stored.Status == ArchiveDocumentStatus.Temporary && stored.RevisionNumber == document.RevisionNumber && string.IsNullOrWhiteSpace(stored.StableSabtId);
                    // The typed stable id is copied onto the stored copy first, so SameContent can
                    // then fail only on some other field. Example: the stored row is Temporary at
                    // revision 4 with an empty stable id, and the form is at revision 4 with the
                    // stable id filled in and nothing else changed; the second UPDATE sets the id
                    // and the revision becomes 5.
                    if (fillsStable) stored.StableSabtId = document.StableSabtId;
                    // The conditions short-circuit in this order: no stable-id fill, any other
                    // change, or a lost race on the revision. Each ends in the same exception, and
                    // only the last one runs the UPDATE. That UPDATE needs no status condition
                    // because the stored status was just checked as Temporary.
                    if (!fillsStable || !SameContent(stored, document) || Exec(c, t, "UPDATE documents SET stable_sabt_id=@stable,revision_number=revision_number+1,updated_at_utc=@u WHERE id=@id AND office_id=@o AND revision_number=@rev;",
                        P("@stable", document.StableSabtId), P("@u", Iso(now)), P("@id", document.Id), P("@o", OfficeId), P("@rev", document.RevisionNumber)) != 1)
                    throw new InvalidOperationException("سند در این فاصله تغییر کرده یا دیگر پیش‌نویس نیست؛ آن را دوباره باز کنید.");
                }
                Journal(c, t, "DocumentUpdated", document.Id, null);
                t.Commit();
            }
            // The caller's copy follows the stored increment only after the commit, so a thrown
            // update leaves it at the old revision.
            document.RevisionNumber++;
            document.UpdatedAtUtc = now;
        }

        /// <summary>
        /// Null and empty strings count as equal, and comparison is ordinal. Only the Persian date
        /// texts are compared, not the canonical or original forms. Status, temporary number and
        /// timestamps are ignored.
        /// </summary>
        static bool SameContent(ArchiveDocument a, ArchiveDocument b)
        {
            Func<string, string, bool> same = (x, y) => string.Equals(x ?? string.Empty, y ?? string.Empty, StringComparison.Ordinal);
            return same(a.StableSabtId, b.StableSabtId) && same(a.CaseNumber, b.CaseNumber) && same(a.SequenceNumber, b.SequenceNumber) && same(a.DocumentTypeCode, b.DocumentTypeCode) && a.DocumentTypeVersion == b.DocumentTypeVersion
                && same(a.Title, b.Title) && same(a.DocumentDatePersian, b.DocumentDatePersian) && same(a.CaseDatePersian, b.CaseDatePersian);
        }

        public void TransitionDocument(string documentId, ArchiveDocumentStatus status, string reason)
        {
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                // The document is loaded inside the transaction before the permission check
                // because the permission depends on its current status. For example, Final to
                // Temporary needs ReopenFinal.
                var document = LoadDocument(c, t, documentId);
                _context.Demand(TransitionPermission(document.Status, status));
                Transition(c, t, document, status, reason);
                t.Commit();
            }
        }

        /// <summary>
        /// Takes a draft through Temporary (numbering it) to Final in one transaction, so a
        /// failure leaves the document as it was.
        /// </summary>
        public void FinalizeDocumentAtomic(string documentId)
        {
            // Only Finalize is demanded, also for the Draft-to-Temporary step that
            // TransitionDocument would check against Edit.
            _context.Demand(ArchivePermission.Finalize);
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                var document = LoadDocument(c, t, documentId);
                // The same object carries the new temporary number and revision into the second
                // Transition, so its revision check matches the row the first step just wrote. A
                // document already Temporary goes straight to Final.
                if (document.Status == ArchiveDocumentStatus.Draft) Transition(c, t, document, ArchiveDocumentStatus.Temporary, string.Empty);
                Transition(c, t, document, ArchiveDocumentStatus.Final, string.Empty);
                t.Commit();
            }
        }

        /// <summary>
        /// Examples: Draft to Temporary needs Edit; Final to Temporary needs ReopenFinal; any move
        /// to Final or Archived needs Finalize; to Cancelled needs Delete. Every other target,
        /// Draft included, needs Edit.
        /// </summary>
        static ArchivePermission TransitionPermission(ArchiveDocumentStatus from, ArchiveDocumentStatus to)
        {
            if (to == ArchiveDocumentStatus.Temporary) return from == ArchiveDocumentStatus.Final ? ArchivePermission.ReopenFinal : ArchivePermission.Edit;
            if (to == ArchiveDocumentStatus.Final || to == ArchiveDocumentStatus.Archived) return ArchivePermission.Finalize;
            if (to == ArchiveDocumentStatus.Cancelled) return ArchivePermission.Delete;
            return ArchivePermission.Edit;
        }

        void Transition(SQLiteConnection c, SQLiteTransaction t, ArchiveDocument document, ArchiveDocumentStatus next, string reason)
        {
            // CanTransitionTo judges the move, together with its reason, before anything is
            // numbered or written.
            if (!document.CanTransitionTo(next, reason)) throw new InvalidOperationException("انتقال وضعیت سند مجاز نیست.");
            // A document gets its temporary number the first time it leaves Draft for Temporary.
            if (next == ArchiveDocumentStatus.Temporary && string.IsNullOrWhiteSpace(document.TemporaryNumber))
            {
                // The year is the Persian calendar year of the local clock, and numbers count up
                // within it per office. Example: in year Y with 12 numbers already starting "Y-",
                // the next is Y-00013. A number already present is rejected by the unique index on
                // office and temporary number, which throws and rolls back the transaction.
                var year = new PersianCalendar().GetYear(DateTime.Now).ToString(CultureInfo.InvariantCulture);
                long used = Convert.ToInt64(Scalar(c, t, "SELECT COUNT(1) FROM documents WHERE office_id=@o AND temporary_number LIKE @p;", P("@o", OfficeId), P("@p", year + "-%")), CultureInfo.InvariantCulture);
                document.TemporaryNumber = year + "-" + (used + 1).ToString("00000", CultureInfo.InvariantCulture);
            }
            // Validation runs after numbering, so the rules for Temporary can require the number.
            Require(document.ValidateFor(next));
            // The revision is captured before TransitionTo, and the UPDATE matches on it. A change
            // made since LoadDocument therefore leaves the update with no row.
            int revision = document.RevisionNumber;
            document.TransitionTo(next, reason);
            // updated_at_utc is taken from the document after TransitionTo. The temporary number
            // is written on every transition, not only the one that assigns it.
            if (Exec(c, t, "UPDATE documents SET status=@s,temporary_number=@n,revision_number=revision_number+1,updated_at_utc=@u WHERE id=@id AND office_id=@o AND revision_number=@rev;",
                P("@s", (int)next), P("@n", document.TemporaryNumber), P("@u", Iso(document.UpdatedAtUtc)), P("@id", document.Id), P("@o", OfficeId), P("@rev", revision)) != 1)
                throw new InvalidOperationException("سند در این فاصله تغییر کرده است.");
            document.RevisionNumber = revision + 1;
            // The event code is "DocumentStatus" followed by the target status name, for example
            // DocumentStatusFinal. The reason is stored as the detail.
            Journal(c, t, "DocumentStatus" + next, document.Id, reason);
        }

        public void SaveFieldValue(string documentId, string fieldCode, string value)
        {
            _context.Demand(ArchivePermission.Edit);
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                var document = LoadDocument(c, t, documentId);
                // Field values change only while the document is Draft. The field code must be
                // defined for the document's exact type code and version.
                if (document.Status != ArchiveDocumentStatus.Draft) throw new InvalidOperationException("فیلدهای سند فقط در پیش‌نویس قابل ویرایش است.");
                if (Scalar(c, t, "SELECT 1 FROM document_type_fields WHERE type_code=@t AND type_version=@v AND field_code=@f;", P("@t", document.DocumentTypeCode), P("@v", document.DocumentTypeVersion), P("@f", fieldCode)) == null)
                    throw new InvalidOperationException("این فیلد برای نوع سند تعریف نشده است.");
                // A blank value deletes the row instead of storing an empty string. Any other
                // value is trimmed and upserted with no source information.
                if (string.IsNullOrWhiteSpace(value)) Exec(c, t, "DELETE FROM field_values WHERE document_id=@d AND field_code=@f;", P("@d", document.Id), P("@f", fieldCode));
                else WriteField(c, t, document.Id, new ImportFieldValue { FieldCode = fieldCode, Value = value.Trim(), SourceName = null, SourceHeader = null });
                // The journal detail is the field code, also when the value was deleted.
                Journal(c, t, "FieldSaved", document.Id, fieldCode);
                t.Commit();
            }
        }

        public void SetChecklistItem(string documentId, string itemCode, bool isChecked, string attachmentId)
        {
            _context.Demand(ArchivePermission.Edit);
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                // The document's status is not checked here, so checklist items can be set at any
                // status.
                var document = LoadDocument(c, t, documentId);
                if (Scalar(c, t, "SELECT 1 FROM document_type_checklist WHERE type_code=@t AND type_version=@v AND item_code=@i;", P("@t", document.DocumentTypeCode), P("@v", document.DocumentTypeVersion), P("@i", itemCode)) == null)
                    throw new InvalidOperationException("این مورد برای نوع سند تعریف نشده است.");
                // An attachment given here must belong to this same document and office. A blank
                // attachment id is stored as NULL.
                if (!string.IsNullOrWhiteSpace(attachmentId) && Scalar(c, t, "SELECT 1 FROM attachments WHERE id=@a AND document_id=@d AND office_id=@o;", P("@a", attachmentId), P("@d", document.Id), P("@o", OfficeId)) == null)
                    throw new InvalidOperationException("پیوست به این سند تعلق ندارد.");
                // INSERT OR REPLACE keeps one row per document and item and replaces its check
                // state, attachment and time.
                Exec(c, t, "INSERT OR REPLACE INTO checklist_items(document_id,item_code,is_checked,attachment_id,updated_at_utc) VALUES(@d,@i,@c,@a,@u);",
                    P("@d", document.Id), P("@i", itemCode), P("@c", isChecked ? 1 : 0), P("@a", string.IsNullOrWhiteSpace(attachmentId) ? null : attachmentId), P("@u", Iso(DateTime.UtcNow)));
                Journal(c, t, "ChecklistSet", document.Id, itemCode);
                t.Commit();
            }
        }

        public IList<ArchiveDocumentTypeItem> GetDocumentTypes()
        {
            _context.Demand(ArchivePermission.Read);
            var list = new List<ArchiveDocumentTypeItem>();
            using (var c = Open())
                Read(c, null, "SELECT code,version,group_code,group_title,title,needs_completion FROM document_types ORDER BY group_title,title,version;", r => list.Add(new ArchiveDocumentTypeItem { Code = S(r[0]), Version = I(r[1]), GroupCode = S(r[2]), GroupTitle = S(r[3]), Title = S(r[4]), NeedsCompletion = I(r[5]) != 0 }));
            return list;
        }

        public IList<ArchiveSearchFieldDefinition> GetSearchFieldDefinitions()
        {
            _context.Demand(ArchivePermission.Read);
            // The fields the document types hold, so every field offered can match a stored value.
            var list = new List<ArchiveSearchFieldDefinition>();
            // Rows are grouped by code and title, so a code defined with two different titles
            // yields two entries. With MIN as the only aggregate, SQLite takes data_type and
            // group_title from the row that holds the smallest sort_order. With only the seeded
            // types, the result is one entry per field in SeedFields order.
            using (var c = Open())
                Read(c, null, "SELECT f.field_code,f.title,f.data_type,t.group_title,MIN(f.sort_order) FROM document_type_fields f JOIN document_types t ON t.code=f.type_code AND t.version=f.type_version GROUP BY f.field_code,f.title ORDER BY MIN(f.sort_order),f.field_code;",
                    r => list.Add(new ArchiveSearchFieldDefinition { FieldCode = S(r[0]), Title = S(r[1]), DataType = S(r[2]), GroupTitle = S(r[3]), SortOrder = I(r[4]) }));
            return list;
        }

        public IList<ArchiveFieldDefinitionItem> GetFieldDefinitions(string documentId)
        {
            _context.Demand(ArchivePermission.Read);
            var list = new List<ArchiveFieldDefinitionItem>();
            using (var c = Open())
            {
                var d = LoadDocument(c, null, documentId);
                // The LEFT JOIN lists every field of the document's type and version. Value is
                // empty where nothing is saved, because S turns NULL into an empty string.
                Read(c, null, "SELECT f.field_code,f.title,f.data_type,f.is_required,f.sort_order,v.value FROM document_type_fields f LEFT JOIN field_values v ON v.document_id=@d AND v.field_code=f.field_code WHERE f.type_code=@t AND f.type_version=@v ORDER BY f.sort_order;",
                    r => list.Add(new ArchiveFieldDefinitionItem { FieldCode = S(r[0]), Title = S(r[1]), DataType = S(r[2]), IsRequired = I(r[3]) != 0, SortOrder = I(r[4]), Value = S(r[5]) }),
                    P("@d", d.Id), P("@t", d.DocumentTypeCode), P("@v", d.DocumentTypeVersion));
            }
            return list;
        }

        public IList<ArchiveChecklistDefinitionItem> GetChecklistDefinitions(string documentId)
        {
            _context.Demand(ArchivePermission.Read);
            var list = new List<ArchiveChecklistDefinitionItem>();
            using (var c = Open())
            {
                var d = LoadDocument(c, null, documentId);
                Read(c, null, "SELECT k.item_code,k.title,k.is_required,k.sort_order,i.is_checked,i.attachment_id FROM document_type_checklist k LEFT JOIN checklist_items i ON i.document_id=@d AND i.item_code=k.item_code WHERE k.type_code=@t AND k.type_version=@v ORDER BY k.sort_order;",
                    r => list.Add(new ArchiveChecklistDefinitionItem { ItemCode = S(r[0]), Title = S(r[1]), IsRequired = I(r[2]) != 0, SortOrder = I(r[3]), IsChecked = I(r[4]) != 0, AttachmentId = S(r[5]) }),
                    P("@d", d.Id), P("@t", d.DocumentTypeCode), P("@v", d.DocumentTypeVersion));
            }
            return list;
        }

        // ---- search ----------------------------------------------------------------------

        /// <summary>
        /// Free-text search over number, title, case and stable id; the latest changed first.
        /// </summary>
        public IList<ArchiveDocumentSummary> SearchDocuments(string query, int page, int pageSize)
        {
            // A plain search is the advanced search with only text and paging, sorted by the most
            // recent change first.
            return SearchDocumentsAdvanced(new ArchiveSearchCriteria { Text = query, Page = page, PageSize = pageSize, SortBy = "UpdatedAtUtc", SortDescending = true });
        }

        public IList<ArchiveDocumentSummary> SearchDocumentsAdvanced(ArchiveSearchCriteria criteria)
        {
            _context.Demand(ArchivePermission.Search);
            // A null criteria object is treated as a new, empty one.
            criteria = criteria ?? new ArchiveSearchCriteria();
            // The office filter is always the first condition. Each optional filter adds a clause
            // and its parameters, and all clauses are joined with AND.
            var where = new List<string> { "d.office_id=@o" };
            var args = new List<SQLiteParameter> { P("@o", OfficeId) };
            if (!string.IsNullOrWhiteSpace(criteria.Text))
            {
                where.Add("(d.title LIKE @q ESCAPE '\\' OR d.case_number LIKE @q ESCAPE '\\' OR d.sequence_number LIKE @q ESCAPE '\\' OR d.temporary_number LIKE @q ESCAPE '\\' OR d.stable_sabt_id LIKE @q ESCAPE '\\')");
                args.Add(P("@q", Like(criteria.Text, true)));
            }
            if (!string.IsNullOrWhiteSpace(criteria.DocumentTypeCode)) { where.Add("d.document_type_code=@type"); args.Add(P("@type", criteria.DocumentTypeCode)); }
            if (criteria.Status.HasValue) { where.Add("d.status=@status"); args.Add(P("@status", (int)criteria.Status.Value)); }
            // Both date bounds are inclusive comparisons of canonical yyyy-MM-dd text. A document
            // with no canonical date falls outside any bound, because comparing NULL is never
            // true.
            if (!string.IsNullOrWhiteSpace(criteria.FromDocumentDateCanonical)) { where.Add("d.document_date_canonical>=@from"); args.Add(P("@from", criteria.FromDocumentDateCanonical.Trim())); }
            if (!string.IsNullOrWhiteSpace(criteria.ToDocumentDateCanonical)) { where.Add("d.document_date_canonical<=@to"); args.Add(P("@to", criteria.ToDocumentDateCanonical.Trim())); }
            // A document matches when one of its linked people contains the text in first and last
            // name joined by a space, in company name or in national id.
            if (!string.IsNullOrWhiteSpace(criteria.PersonText))
            {
                where.Add("EXISTS(SELECT 1 FROM party_links l JOIN people p ON p.id=l.person_id WHERE l.document_id=d.id AND (TRIM(COALESCE(p.first_name,'')||' '||COALESCE(p.last_name,'')) LIKE @person ESCAPE '\\' OR p.company_name LIKE @person ESCAPE '\\' OR p.national_identifier LIKE @person ESCAPE '\\'))");
                args.Add(P("@person", Like(criteria.PersonText, true)));
            }
            var code = string.IsNullOrWhiteSpace(criteria.FieldCode) ? null : criteria.FieldCode.Trim();
            // IsEmpty needs a field code. It matches documents with no row for that field or only
            // a blank value. Without a code it falls through to the text branch below, where it
            // acts as a contains match.
            if (criteria.FieldOperator == ArchiveSearchOperator.IsEmpty && code != null)
            {
                where.Add("NOT EXISTS(SELECT 1 FROM field_values v WHERE v.document_id=d.id AND v.field_code=@fc AND TRIM(v.value)<>'')");
                args.Add(P("@fc", code));
            }
            else if (!string.IsNullOrWhiteSpace(criteria.FieldText))
            {
                string condition;
                var text = criteria.FieldText.Trim();
                // Equals is exact text, and StartsWith anchors the pattern at the start. Between
                // compares text, so '9' sorts after '10', and a missing second value turns Between
                // into an equality on the first. Any other operator is a contains match.
                if (criteria.FieldOperator == ArchiveSearchOperator.Equals) { condition = "v.value=@fv"; args.Add(P("@fv", text)); }
                else if (criteria.FieldOperator == ArchiveSearchOperator.StartsWith) { condition = "v.value LIKE @fv ESCAPE '\\'"; args.Add(P("@fv", Like(text, false))); }
                else if (criteria.FieldOperator == ArchiveSearchOperator.Between) { condition = "v.value BETWEEN @fv AND @fv2"; args.Add(P("@fv", text)); args.Add(P("@fv2", (criteria.FieldSecondValue ?? text).Trim())); }
                else { condition = "v.value LIKE @fv ESCAPE '\\'"; args.Add(P("@fv", Like(text, true))); }
                // Without a field code the value may match any field of the document.
                if (code != null) { condition += " AND v.field_code=@fc"; args.Add(P("@fc", code)); }
                where.Add("EXISTS(SELECT 1 FROM field_values v WHERE v.document_id=d.id AND " + condition + ")");
            }
            string sort;
            // Only these fixed column names can reach ORDER BY, so the sort text never comes from
            // the caller. Anything else, null included, sorts by canonical document date.
            switch (criteria.SortBy ?? string.Empty)
            {
                case "Title": sort = "d.title"; break;
                case "CaseNumber": sort = "d.case_number"; break;
                case "SequenceNumber": sort = "d.sequence_number"; break;
                case "TemporaryNumber": sort = "d.temporary_number"; break;
                case "CreatedAtUtc": sort = "d.created_at_utc"; break;
                case "UpdatedAtUtc": sort = "d.updated_at_utc"; break;
                default: sort = "d.document_date_canonical"; break;
            }
            // Page size is clamped to 1–500 and the page to at least 1. Example: page 3 of size 20
            // gives OFFSET 40, and a page size of 0 becomes 1. The offset is computed as a long so
            // a large page number cannot overflow int.
            int size = Math.Max(1, Math.Min(criteria.PageSize, 500)), page = Math.Max(1, criteria.Page);
            args.Add(P("@limit", size)); args.Add(P("@offset", (long)(page - 1) * size));
            var list = new List<ArchiveDocumentSummary>();
            using (var c = Open())
                Read(c, null, "SELECT d.id,d.temporary_number,d.sequence_number,d.title,d.case_number,d.document_date_persian,d.status,d.revision_number FROM documents d WHERE " + string.Join(" AND ", where) +
                    " ORDER BY " + sort + (criteria.SortDescending ? " DESC" : " ASC") + ",d.updated_at_utc DESC,d.id LIMIT @limit OFFSET @offset;",
                    r => list.Add(new ArchiveDocumentSummary { Id = S(r[0]), TemporaryNumber = S(r[1]), SequenceNumber = S(r[2]), Title = S(r[3]), CaseNumber = S(r[4]), DocumentDatePersian = S(r[5]), StatusTitle = StatusTitle((ArchiveDocumentStatus)I(r[6])), RevisionNumber = I(r[7]) }),
                    args.ToArray());
            return list;
        }

        static string StatusTitle(ArchiveDocumentStatus status)
        {
            switch (status)
            {
                case ArchiveDocumentStatus.Draft: return "پیش‌نویس";
                case ArchiveDocumentStatus.Temporary: return "موقت";
                case ArchiveDocumentStatus.Final: return "قطعی";
                case ArchiveDocumentStatus.Cancelled: return "ابطال‌شده";
                // Archived and any other stored value both read as archived.
                default: return "بایگانی‌شده";
            }
        }

        // ---- people ----------------------------------------------------------------------

        public string SavePerson(ArchivePerson person)
        {
            _context.Demand(ArchivePermission.ManagePeople);
            if (person == null) throw new ArgumentNullException("person");
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                WritePerson(c, t, person);
                t.Commit();
            }
            return person.Id;
        }

        void WritePerson(SQLiteConnection c, SQLiteTransaction t, ArchivePerson person)
        {
            // New people get a GUID with hyphens, unlike documents and import batches, which use
            // the 32-digit form.
            if (string.IsNullOrWhiteSpace(person.Id)) person.Id = Guid.NewGuid().ToString("D");
            person.OfficeId = OfficeId;
            // The national id has its digits normalized and hyphens removed before validation. A
            // null id becomes empty.
            person.NationalIdentifier = (PersianDateValue.NormalizeDigits(person.NationalIdentifier ?? string.Empty) ?? string.Empty).Replace("-", string.Empty);
            Require(person.Validate());
            person.UpdatedAtUtc = DateTime.UtcNow;
            // One set of parameter values serves both the UPDATE and the INSERT. created_at_utc is
            // written only on insert, so an update keeps the original creation time.
            var args = new[] { P("@id", person.Id), P("@o", OfficeId), P("@t", (int)person.PersonType), P("@f", person.FirstName), P("@l", person.LastName), P("@co", person.CompanyName), P("@n", person.NationalIdentifier), P("@ph", person.Phone), P("@c", Iso(person.CreatedAtUtc)), P("@u", Iso(person.UpdatedAtUtc)) };
            // The UPDATE is limited to this office. An id that exists in another office updates
            // nothing, and the INSERT that follows then fails on the primary key. The INSERT
            // receives cloned parameters rather than the objects already added to the UPDATE
            // command.
            if (Exec(c, t, "UPDATE people SET person_type=@t,first_name=@f,last_name=@l,company_name=@co,national_identifier=@n,phone=@ph,updated_at_utc=@u WHERE id=@id AND office_id=@o;", args) == 0)
                Exec(c, t, "INSERT INTO people(id,office_id,person_type,first_name,last_name,company_name,national_identifier,phone,created_at_utc,updated_at_utc) VALUES(@id,@o,@t,@f,@l,@co,@n,@ph,@c,@u);", args.Select(a => (SQLiteParameter)a.Clone()).ToArray());
            Journal(c, t, "PersonSaved", person.Id, null);
        }

        public void LinkParty(ArchivePartyLink link)
        {
            _context.Demand(ArchivePermission.Edit);
            if (link == null) throw new ArgumentNullException("link");
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                WriteLink(c, t, link.DocumentId, link.PersonId, link.RoleCode, link.SortOrder);
                t.Commit();
            }
        }

        void WriteLink(SQLiteConnection c, SQLiteTransaction t, string documentId, string personId, string role, int sortOrder)
        {
            // This call only checks that the document exists in this office; the loaded object is
            // discarded.
            LoadDocument(c, t, documentId);
            if (Scalar(c, t, "SELECT 1 FROM people WHERE id=@p AND office_id=@o;", P("@p", personId), P("@o", OfficeId)) == null) throw new InvalidOperationException("شخص در این دفتر یافت نشد.");
            // Roles are trimmed and upper-cased, so "buyer " and "BUYER" are the same role.
            role = (role ?? string.Empty).Trim().ToUpperInvariant();
            if (role.Length == 0) throw new InvalidOperationException("نقش شخص در سند الزامی است.");
            // A sort order of zero or less appends the link. With links at 1 and 2 the new one
            // gets 3, and a document with no links starts at 1.
            if (sortOrder <= 0) sortOrder = Convert.ToInt32(Scalar(c, t, "SELECT COALESCE(MAX(sort_order),0)+1 FROM party_links WHERE document_id=@d;", P("@d", documentId)), CultureInfo.InvariantCulture);
            // The key is document, person and role. Linking the same person in the same role again
            // replaces its sort order, while a different role adds a second link.
            Exec(c, t, "INSERT OR REPLACE INTO party_links(document_id,person_id,role_code,sort_order) VALUES(@d,@p,@r,@s);", P("@d", documentId), P("@p", personId), P("@r", role), P("@s", sortOrder));
            // The journal detail joins the person id and the role with a vertical bar.
            Journal(c, t, "PartyLinked", documentId, personId + "|" + role);
        }

        public IList<ArchivePersonSummary> SearchPeople(string query, int page, int pageSize)
        {
            _context.Demand(ArchivePermission.Read);
            int size = Math.Max(1, Math.Min(pageSize, 500)), current = Math.Max(1, page);
            var list = new List<ArchivePersonSummary>();
            // An empty query becomes the pattern "%%", and the @q='%%' test then lets every person
            // of the office through. Otherwise name, company, national id or phone must contain
            // the text. The last column counts the distinct documents the person is linked to, and
            // results come newest update first.
            using (var c = Open())
                Read(c, null, @"SELECT p.id,p.person_type,p.first_name,p.last_name,p.company_name,p.national_identifier,p.phone,(SELECT COUNT(DISTINCT l.document_id) FROM party_links l WHERE l.person_id=p.id)
FROM people p WHERE p.office_id=@o AND (@q='%%' OR TRIM(COALESCE(p.first_name,'')||' '||COALESCE(p.last_name,'')) LIKE @q ESCAPE '\' OR p.company_name LIKE @q ESCAPE '\' OR p.national_identifier LIKE @q ESCAPE '\' OR p.phone LIKE @q ESCAPE '\')
ORDER BY p.updated_at_utc DESC,p.id LIMIT @l OFFSET @off;",
                    r =>
                    {
                        var type = (ArchivePersonType)I(r[1]);
                        // Legal persons show their company name. Others show first and last name,
                        // trimmed so that a missing first name leaves no leading space.
                        list.Add(new ArchivePersonSummary { Id = S(r[0]), PersonType = type, DisplayName = type == ArchivePersonType.Legal ? S(r[4]) : (S(r[2]) + " " + S(r[3])).Trim(), NationalIdentifier = S(r[5]), Phone = S(r[6]), LinkedDocuments = I(r[7]) });
                    }, P("@o", OfficeId), P("@q", Like(query ?? string.Empty, true)), P("@l", size), P("@off", (long)(current - 1) * size));
            return list;
        }

        // ---- attachments -----------------------------------------------------------------

        public IList<ArchiveAttachmentInfo> GetAttachments(string documentId)
        {
            _context.Demand(ArchivePermission.Read);
            var list = new List<ArchiveAttachmentInfo>();
            using (var c = Open())
                Read(c, null, "SELECT id,document_id,file_name,storage_key,sha256,size_bytes,mime_type,created_at_utc,rotation_degrees,sort_order,label FROM attachments WHERE document_id=@d AND office_id=@o ORDER BY sort_order,created_at_utc,id;",
                    r => list.Add(new ArchiveAttachmentInfo { AttachmentId = S(r[0]), DocumentId = S(r[1]), FileName = S(r[2]), StorageKey = S(r[3]), Sha256 = S(r[4]), SizeBytes = Convert.ToInt64(r[5], CultureInfo.InvariantCulture), MimeType = S(r[6]), CreatedAtUtc = S(r[7]), RotationDegrees = I(r[8]), SortOrder = I(r[9]), Label = S(r[10]) }),
                    P("@d", documentId), P("@o", OfficeId));
            return list;
        }

        /// <summary>
        /// Called by ArchiveAttachmentStore once the file is stored; the attachment goes last.
        /// </summary>
        internal void AddAttachment(ArchiveAttachmentInfo info)
        {
            _context.Demand(ArchivePermission.ManageFiles);
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                // Checks that the document belongs to this office before counting its attachments.
                LoadDocument(c, t, info.DocumentId);
                // Any sort order set by the caller is replaced. The first attachment gets 1, and
                // each later one gets one more than the current highest. Rotation always starts at
                // 0.
                info.SortOrder = Convert.ToInt32(Scalar(c, t, "SELECT COALESCE(MAX(sort_order),0)+1 FROM attachments WHERE document_id=@d;", P("@d", info.DocumentId)), CultureInfo.InvariantCulture);
                Exec(c, t, "INSERT INTO attachments(id,office_id,document_id,file_name,storage_key,sha256,size_bytes,mime_type,created_at_utc,rotation_degrees,sort_order,label) VALUES(@id,@o,@d,@f,@k,@h,@s,@m,@c,0,@so,@l);",
                    P("@id", info.AttachmentId), P("@o", OfficeId), P("@d", info.DocumentId), P("@f", info.FileName), P("@k", info.StorageKey), P("@h", info.Sha256), P("@s", info.SizeBytes), P("@m", info.MimeType), P("@c", info.CreatedAtUtc), P("@so", info.SortOrder), P("@l", info.Label));
                Journal(c, t, "AttachmentAdded", info.DocumentId, info.AttachmentId);
                t.Commit();
            }
        }

        /// <summary>
        /// Rotation is kept within 0-359 in quarter turns. Moving to an order another attachment
        /// of the document holds swaps the two.
        /// </summary>
        public void UpdateAttachmentViewState(string documentId, string attachmentId, int rotationDegrees, int sortOrder, string label)
        {
            _context.Demand(ArchivePermission.ManageFiles);
            // Negative multiples of 90 also pass this check; they are normalized below.
            if (rotationDegrees % 90 != 0) throw new InvalidOperationException("چرخش باید مضربی از ۹۰ درجه باشد.");
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                // The current sort order is read first. It proves the attachment belongs to this
                // document and office, and it is the slot a displaced attachment moves into.
                var old = Scalar(c, t, "SELECT sort_order FROM attachments WHERE id=@a AND document_id=@d AND office_id=@o;", P("@a", attachmentId), P("@d", documentId), P("@o", OfficeId));
                if (old == null) throw new InvalidOperationException("پیوست در این سند یافت نشد.");
                // This is the swap. If B holds the target order 5 and A currently holds 2, B moves
                // to 2 before A takes 5. When no other attachment holds 5, nothing changes here.
                Exec(c, t, "UPDATE attachments SET sort_order=@old WHERE document_id=@d AND office_id=@o AND sort_order=@new AND id<>@a;", P("@old", old), P("@d", documentId), P("@o", OfficeId), P("@new", sortOrder), P("@a", attachmentId));
                // Rotation is folded into 0–359: -90 becomes 270 and 450 becomes 90. The label is
                // overwritten on every call, null included.
                Exec(c, t, "UPDATE attachments SET rotation_degrees=@r,sort_order=@s,label=@l WHERE id=@a;", P("@r", ((rotationDegrees % 360) + 360) % 360), P("@s", sortOrder), P("@l", label), P("@a", attachmentId));
                Journal(c, t, "AttachmentViewChanged", documentId, attachmentId);
                t.Commit();
            }
        }

        // ---- dashboard -------------------------------------------------------------------

        public AdvancedArchiveDashboardCounts GetDashboardCounts()
        {
            _context.Demand(ArchivePermission.Read);
            // Local midnight, converted to UTC, bounds "today", so the day follows the local
            // calendar while stored times stay UTC strings compared as text.
            var today = DateTime.Today.ToUniversalTime();
            var args = new[] { P("@o", OfficeId), P("@from", Iso(today)), P("@to", Iso(today.AddDays(1))) };
            var counts = new AdvancedArchiveDashboardCounts();
            using (var c = Open())
                Read(c, null, @"SELECT COUNT(1),SUM(status=0),SUM(status=1),SUM(status=2),SUM(created_at_utc>=@from AND created_at_utc<@to),
(SELECT COUNT(1) FROM people WHERE office_id=@o),(SELECT COUNT(DISTINCT document_id) FROM attachments WHERE office_id=@o),
(SELECT COUNT(1) FROM attachments WHERE office_id=@o AND created_at_utc>=@from AND created_at_utc<@to) FROM documents WHERE office_id=@o;",
                    r => { counts.TotalDocuments = I(r[0]); counts.DraftDocuments = I(r[1]); counts.TemporaryDocuments = I(r[2]); counts.FinalDocuments = I(r[3]); counts.TodayDocuments = I(r[4]); counts.People = I(r[5]); counts.ScannedDocuments = I(r[6]); counts.TodayScans = I(r[7]); }, args);
            return counts;
        }

        /// <summary>
        /// Documents created on each of the last thirty local days, oldest first, today last.
        /// </summary>
        public IList<ArchiveDailyTrendItem> GetThirtyDayTrend()
        {
            _context.Demand(ArchivePermission.Read);
            // first is local midnight 29 days back, so the 30 slots run from that day through
            // today.
            var first = DateTime.Today.AddDays(-29);
            var days = new int[30];
            using (var c = Open())
                Read(c, null, "SELECT created_at_utc FROM documents WHERE office_id=@o AND created_at_utc>=@from;", r =>
                {
                    // Each creation time is converted back to a local date, and its day offset
                    // picks the slot: created yesterday gives 28, today gives 29. Rows outside the
                    // window, such as future times, are dropped.
                    int index = (int)(ParseUtc(r[0]).ToLocalTime().Date - first).TotalDays;
                    if (index >= 0 && index < 30) days[index]++;
                }, P("@o", OfficeId), P("@from", Iso(first.ToUniversalTime())));
            var calendar = new PersianCalendar();
            return Enumerable.Range(0, 30).Select(i =>
            {
                var day = first.AddDays(i);
                // DateIso is the Gregorian date. DatePersian is the same day in the Persian
                // calendar, written as year/month/day with zero padding.
                return new ArchiveDailyTrendItem { DateIso = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), DatePersian = string.Format(CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00}", calendar.GetYear(day), calendar.GetMonth(day), calendar.GetDayOfMonth(day)), DocumentCount = days[i] };
            }).ToList();
        }

        // ---- import ----------------------------------------------------------------------

        public IList<ImportBatchSummary> GetImportHistory(int maxRows)
        {
            _context.Demand(ArchivePermission.Import);
            var list = new List<ImportBatchSummary>();
            using (var c = Open())
                Read(c, null, "SELECT id,status,record_count,imported_count,skipped_count,conflict_count,created_at_utc FROM import_batches WHERE office_id=@o ORDER BY created_at_utc DESC,id LIMIT @l;",
                    r => list.Add(new ImportBatchSummary { BatchId = S(r[0]), Status = S(r[1]), RecordCount = I(r[2]), ImportedCount = I(r[3]), SkippedCount = I(r[4]), ConflictCount = I(r[5]), CreatedAtUtc = ParseUtc(r[6]) }),
                    P("@o", OfficeId), P("@l", Math.Max(1, maxRows)));
            return list;
        }

        /// <summary>
        /// Candidates still awaiting review; a blank batch id lists those of every batch.
        /// </summary>
        public IList<ImportPersonCandidateReview> GetPendingPersonCandidates(string batchId)
        {
            _context.Demand(ArchivePermission.ManagePeople);
            var list = new List<ImportPersonCandidateReview>();
            using (var c = Open())
                Read(c, null, "SELECT id,batch_id,document_id,display_name,national_identifier,role_code,confidence,review_status FROM import_person_candidates WHERE office_id=@o AND review_status='Pending' AND (@b='' OR batch_id=@b) ORDER BY batch_id,document_id,id LIMIT 1000;",
                    r => list.Add(new ImportPersonCandidateReview { CandidateId = S(r[0]), BatchId = S(r[1]), DocumentId = S(r[2]), DisplayName = S(r[3]), NationalIdentifier = S(r[4]), RoleCode = S(r[5]), Confidence = Convert.ToDouble(r[6], CultureInfo.InvariantCulture), ReviewStatus = S(r[7]) }),
                    P("@o", OfficeId), P("@b", batchId ?? string.Empty));
            return list;
        }

        /// <summary>
        /// Links a pending candidate's document to an existing person, or to the new person
        /// given, and closes the candidate.
        /// </summary>
        public void ApprovePersonCandidate(string candidateId, string existingPersonId, ArchivePerson newPerson, string roleCode)
        {
            _context.Demand(ArchivePermission.ManagePeople);
            // Both ManagePeople and Edit are demanded, since approval may create a person and
            // links that person to a document.
            _context.Demand(ArchivePermission.Edit);
            using (var c = Open())
            using (var t = c.BeginTransaction())
            {
                string documentId = null, candidateRole = null; bool found = false;
                // Only a Pending candidate of this office is found; an approved or unknown
                // candidate throws.
                Read(c, t, "SELECT document_id,role_code FROM import_person_candidates WHERE id=@id AND office_id=@o AND review_status='Pending';", r => { found = true; documentId = S(r[0]); candidateRole = S(r[1]); }, P("@id", candidateId), P("@o", OfficeId));
                if (!found) throw new InvalidOperationException("نامزد شخص در صف بازبینی یافت نشد.");
                string personId;
                // An existing person id takes precedence over newPerson, which is saved only when
                // no id is given.
                if (!string.IsNullOrWhiteSpace(existingPersonId)) personId = existingPersonId;
                else if (newPerson != null) { WritePerson(c, t, newPerson); personId = newPerson.Id; }
                else throw new InvalidOperationException("شخص موجود یا شخص جدید باید تعیین شود.");
                // With a document, WriteLink checks the person and appends the link, using the
                // given role or else the candidate's. Without a document, only the person's
                // presence in this office is checked.
                if (!string.IsNullOrWhiteSpace(documentId)) WriteLink(c, t, documentId, personId, string.IsNullOrWhiteSpace(roleCode) ? candidateRole : roleCode, 0);
                else if (Scalar(c, t, "SELECT 1 FROM people WHERE id=@p AND office_id=@o;", P("@p", personId), P("@o", OfficeId)) == null) throw new InvalidOperationException("شخص در این دفتر یافت نشد.");
                // The candidate update and its journal entry commit together with any new person
                // and link, or not at all.
                Exec(c, t, "UPDATE import_person_candidates SET review_status='Approved',person_id=@p,reviewed_at_utc=@u WHERE id=@id;", P("@p", personId), P("@u", Iso(DateTime.UtcNow)), P("@id", candidateId));
                Journal(c, t, "PersonCandidateApproved", candidateId, personId);
                t.Commit();
            }
        }

        /// <summary>
        /// Imports a preview built in this same session. Rows already in the archive are skipped,
        /// rows with a conflict only when their key is approved; each row commits on its own, so a
        /// cancelled batch keeps what it imported and a later commit of the same file resumes it.
        /// A completed file is not imported again; only its recording links are refreshed.
        /// </summary>
        public InstantRegistrationImportResult CommitImportBatch(InstantRegistrationImportPreview preview, ISet<string> approvedConflictKeys, CancellationToken cancellationToken)
        {
            _context.Demand(ArchivePermission.Import);
            _context.Demand(ArchivePermission.Create);
            if (preview == null || preview.Items == null) throw new ArgumentNullException("preview");
            // Compared on what a lease renewal in place keeps, so a preview made before a renewal still commits.
            if (!string.Equals(preview.OfficeId, OfficeId, StringComparison.Ordinal) || !string.Equals(preview.ActorId, ActorId, StringComparison.Ordinal) || !string.Equals(preview.RoleCode, RoleCode, StringComparison.Ordinal) || preview.PermissionVersion != PermissionVersion)
                throw new UnauthorizedAccessException("پیش‌نمایش در نشست دیگری ساخته شده است؛ آن را دوباره بسازید.");
            // A null set approves no conflicts.
            var approved = approvedConflictKeys ?? new HashSet<string>();
            var result = new InstantRegistrationImportResult();
            using (var c = Open())
            {
                string status = null;
                // The batch is found by file fingerprint. For a Running or Cancelled batch the id
                // is reused, so this run resumes it.
                Read(c, null, "SELECT id,status FROM import_batches WHERE office_id=@o AND fingerprint=@f;", r => { result.BatchId = S(r[0]); status = S(r[1]); }, P("@o", OfficeId), P("@f", preview.Fingerprint));
                // A completed file only refreshes recording links for rows whose document already
                // exists, all in one transaction. Nothing is imported and the batch row is not
                // touched.
                if (status == "Completed")
                {
                    result.WasAlreadyCompleted = true;
                    using (var t = c.BeginTransaction())
                    {
                        foreach (var item in preview.Items)
                        {
                            var existing = Scalar(c, t, "SELECT id FROM documents WHERE office_id=@o AND stable_sabt_id=@s AND case_number=@c;", P("@o", OfficeId), P("@s", item.StableSabtId), P("@c", item.CaseNumber));
                            if (existing != null && LinkRecording(c, t, preview, item, S(existing))) result.LinkedRecordings++;
                        }
                        t.Commit();
                    }
                    return result;
                }
                if (status == null)
                {
                    result.BatchId = Guid.NewGuid().ToString("N");
                    // The new batch row is written without a transaction, so it commits at once
                    // and remains even if the row loop fails.
                    Exec(c, null, "INSERT INTO import_batches(id,office_id,fingerprint,summary_hash,detail_hash,status,record_count,actor_id,created_at_utc) VALUES(@id,@o,@f,@sh,@dh,'Running',@n,@a,@u);",
                        P("@id", result.BatchId), P("@o", OfficeId), P("@f", preview.Fingerprint), P("@sh", preview.SummaryFileHash), P("@dh", preview.DetailFileHash), P("@n", preview.Items.Count), P("@a", ActorId), P("@u", Iso(DateTime.UtcNow)));
                }
                foreach (var item in preview.Items)
                {
                    // Cancellation is checked only between rows, so a row already started always
                    // finishes and commits.
                    if (cancellationToken.IsCancellationRequested) { result.WasCancelled = true; break; }
                    // A conflicting row is counted and skipped unless its SourceKey is in the
                    // approved set.
                    if (!string.IsNullOrWhiteSpace(item.ConflictCode) && !approved.Contains(item.SourceKey)) { result.Conflicts++; continue; }
                    using (var t = c.BeginTransaction())
                    {
                        // Existing documents are matched on office, stable id and case number.
                        var existing = Scalar(c, t, "SELECT id FROM documents WHERE office_id=@o AND stable_sabt_id=@s AND case_number=@c;", P("@o", OfficeId), P("@s", item.StableSabtId), P("@c", item.CaseNumber));
                        if (existing != null)
                        {
                            // A row this batch imported in an earlier run is not counted as skipped.
                            if (Scalar(c, t, "SELECT 1 FROM audit_events WHERE office_id=@o AND event_code=@e AND entity_id=@d AND detail=@b;", P("@o", OfficeId), P("@e", "DocumentImported"), P("@d", S(existing)), P("@b", result.BatchId)) == null) result.SkippedAsExisting++;
                            // A recording link is still refreshed for a row that already exists.
                            if (LinkRecording(c, t, preview, item, S(existing))) result.LinkedRecordings++;
                            t.Commit();
                            continue;
                        }
                        // A new row's document, non-blank fields, person candidates, recording
                        // link and journal share one transaction. The DocumentImported entry
                        // carries the batch id, which is how a later run recognises its own rows.
                        var document = ImportedDocument(c, t, item);
                        InsertDocument(c, t, document);
                        foreach (var field in item.Fields) if (!string.IsNullOrWhiteSpace(field.Value)) WriteField(c, t, document.Id, field);
                        foreach (var candidate in item.PersonCandidates) ImportCandidate(c, t, result, document.Id, candidate);
                        if (LinkRecording(c, t, preview, item, document.Id)) result.LinkedRecordings++;
                        Journal(c, t, "DocumentImported", document.Id, result.BatchId);
                        t.Commit();
                        // Imported is counted only after the row has committed.
                        result.Imported++;
                    }
                }
                using (var t = c.BeginTransaction())
                {
                    // imported_count adds this run's imports to those of earlier runs.
                    // skipped_count keeps the larger value, because a resumed run meets the same
                    // existing rows again. conflict_count is replaced. Example: run one skips 5
                    // and imports 40 before it is cancelled, then run two skips the same 5 and
                    // imports 60, giving imported 100 and skipped 5. A cancelled batch keeps
                    // completed_at_utc NULL.
                    Exec(c, t, "UPDATE import_batches SET status=@s,imported_count=imported_count+@i,skipped_count=MAX(skipped_count,@k),conflict_count=@x,completed_at_utc=@u WHERE id=@id;",
                        P("@s", result.WasCancelled ? "Cancelled" : "Completed"), P("@i", result.Imported), P("@k", result.SkippedAsExisting), P("@x", result.Conflicts), P("@u", result.WasCancelled ? null : Iso(DateTime.UtcNow)), P("@id", result.BatchId));
                    Journal(c, t, result.WasCancelled ? "ImportBatchCancelled" : "ImportBatchCompleted", result.BatchId, null);
                    t.Commit();
                }
            }
            return result;
        }

        ArchiveDocument ImportedDocument(SQLiteConnection c, SQLiteTransaction t, InstantRegistrationImportItem item)
        {
            string typeCode = item.DocumentTypeCode, typeTitle = null;
            // The type is looked up at version 1 only. An unknown code becomes OTHER with its
            // seeded title, and an empty item title takes the type's title.
            Read(c, t, "SELECT title FROM document_types WHERE code=@c AND version=1;", r => typeTitle = S(r[0]), P("@c", typeCode));
            if (typeTitle == null) { typeCode = "OTHER"; typeTitle = "سایر اسناد"; }
            var document = new ArchiveDocument { OfficeId = OfficeId, StableSabtId = item.StableSabtId, CaseNumber = item.CaseNumber, SequenceNumber = item.SequenceNumber, DocumentTypeCode = typeCode, Title = string.IsNullOrWhiteSpace(item.Title) ? typeTitle : item.Title, DocumentDatePersian = item.DocumentDatePersian, CaseDatePersian = item.CaseDatePersian };
            // A date the calendar rejects is kept only as the original text.
            try { document.NormalizeAndValidateDates(); }
            catch (FormatException) { document.DocumentDateOriginal = item.DocumentDatePersian; document.DocumentDatePersian = null; document.CaseDateOriginal = item.CaseDatePersian; document.CaseDatePersian = null; }
            // An invalid draft throws here. That rolls back this row's transaction and ends the
            // whole commit, while rows committed earlier stay.
            Require(document.ValidateFor(ArchiveDocumentStatus.Draft));
            return document;
        }

        void ImportCandidate(SQLiteConnection c, SQLiteTransaction t, InstantRegistrationImportResult result, string documentId, InstantRegistrationPersonCandidate candidate)
        {
            string personId = null;
            // Automatic linking needs a candidate not flagged for review and the ManagePeople
            // permission. Otherwise the candidate waits as Pending.
            if (!candidate.RequiresReview && CanAutomaticallyLinkImportedPeople)
            {
                var nationalId = PersianDateValue.NormalizeDigits(candidate.NationalIdentifier ?? string.Empty) ?? string.Empty;
                // With a national id, the earliest-created person of the office holding that id is
                // reused.
                if (nationalId.Length > 0) personId = S(Scalar(c, t, "SELECT id FROM people WHERE office_id=@o AND national_identifier=@n ORDER BY created_at_utc LIMIT 1;", P("@o", OfficeId), P("@n", nationalId)));
                if (string.IsNullOrEmpty(personId))
                {
                    var person = new ArchivePerson { PersonType = ArchivePersonType.Natural, FirstName = candidate.DisplayName, NationalIdentifier = nationalId };
                    // Otherwise a natural person is created from the display name, but only if it
                    // passes validation. A failure leaves the candidate pending instead of
                    // throwing.
                    if (person.Validate().Count == 0) { WritePerson(c, t, person); personId = person.Id; }
                }
                if (!string.IsNullOrEmpty(personId)) WriteLink(c, t, documentId, personId, candidate.RoleCode, 0);
            }
            bool linked = !string.IsNullOrEmpty(personId);
            if (linked) result.AutoLinkedPeople++; else result.PendingPersonReviews++;
            // Every candidate is recorded, linked or not, with status AutoLinked or Pending and
            // the linked person id. A missing candidate id gets a new GUID.
            Exec(c, t, "INSERT INTO import_person_candidates(id,batch_id,office_id,document_id,display_name,national_identifier,role_code,confidence,review_status,person_id) VALUES(@id,@b,@o,@d,@n,@ni,@r,@c,@s,@p);",
                P("@id", string.IsNullOrWhiteSpace(candidate.CandidateId) ? Guid.NewGuid().ToString("N") : candidate.CandidateId), P("@b", result.BatchId), P("@o", OfficeId), P("@d", documentId), P("@n", candidate.DisplayName), P("@ni", candidate.NationalIdentifier),
                P("@r", candidate.RoleCode), P("@c", candidate.Confidence), P("@s", linked ? "AutoLinked" : "Pending"), P("@p", personId));
        }

        bool LinkRecording(SQLiteConnection c, SQLiteTransaction t, InstantRegistrationImportPreview preview, InstantRegistrationImportItem item, string documentId)
        {
            // Nothing is written or counted unless ArchiveRecordingResolver.Verify accepts the
            // item for this preview. The link is keyed by document, so a newer link replaces the
            // old folder.
            if (!ArchiveRecordingResolver.Verify(preview, item)) return false;
            Exec(c, t, "INSERT OR REPLACE INTO recording_links(document_id,office_id,relative_folder,stable_sabt_id,linked_at_utc) VALUES(@d,@o,@f,@s,@u);", P("@d", documentId), P("@o", OfficeId), P("@f", item.RecordingRelativeFolder), P("@s", item.StableSabtId), P("@u", Iso(DateTime.UtcNow)));
            Journal(c, t, "RecordingLinked", documentId, item.RecordingRelativeFolder);
            return true;
        }

        /// <summary>
        /// The recording folder linked to the document, relative to the recording root; empty
        /// when none is linked.
        /// </summary>
        public string GetRecordedFolderRelativePath(string documentId)
        {
            _context.Demand(ArchivePermission.Read);
            // S turns a missing row into an empty string.
            using (var c = Open()) return S(Scalar(c, null, "SELECT relative_folder FROM recording_links WHERE document_id=@d AND office_id=@o;", P("@d", documentId), P("@o", OfficeId)));
        }

        // ---- plumbing --------------------------------------------------------------------

        SQLiteConnection Open()
        {
            if (!_initialized) Initialize();
            return Connect();
        }

        SQLiteConnection Connect()
        {
            // Pooling is off, so each call's connection is really closed when it is disposed.
            var connection = new SQLiteConnection("Data Source=" + DatabasePath + ";Version=3;Pooling=False;");
            connection.Open();
            // Both settings apply per connection, so they are set on every open. Foreign keys make
            // the REFERENCES clauses enforced, and busy_timeout waits up to 5000 ms for a lock
            // instead of failing at once.
            Exec(connection, null, "PRAGMA foreign_keys=ON;PRAGMA busy_timeout=5000;");
            return connection;
        }

        ArchiveDocument LoadDocument(SQLiteConnection c, SQLiteTransaction t, string documentId)
        {
            ArchiveDocument document = null;
            Read(c, t, "SELECT " + DocumentColumns + " FROM documents WHERE id=@id AND office_id=@o;", r =>
            {
                document = new ArchiveDocument
                {
                    Id = S(r[0]), OfficeId = S(r[1]), StableSabtId = S(r[2]), CaseNumber = S(r[3]), SequenceNumber = S(r[4]), TemporaryNumber = S(r[5]), DocumentTypeCode = S(r[6]), DocumentTypeVersion = I(r[7]), Title = S(r[8]),
                    DocumentDateCanonical = S(r[9]), DocumentDatePersian = S(r[10]), DocumentDateOriginal = S(r[11]), CaseDateCanonical = S(r[12]), CaseDatePersian = S(r[13]), CaseDateOriginal = S(r[14]),
                    RevisionNumber = I(r[16]), CreatedAtUtc = ParseUtc(r[17]), UpdatedAtUtc = ParseUtc(r[18])
                };
                // Status is restored through SetStatusFromStorage after the object is built, not
                // assigned like the other columns.
                document.SetStatusFromStorage((ArchiveDocumentStatus)I(r[15]));
            }, P("@id", documentId ?? string.Empty), P("@o", OfficeId));
            // A null id is searched as an empty string, which matches no document and so throws
            // like an unknown id.
            if (document == null) throw new InvalidOperationException("سند در این دفتر یافت نشد.");
            return document;
        }

        void InsertDocument(SQLiteConnection c, SQLiteTransaction t, ArchiveDocument d)
        {
            // The office column always takes the context's office, not d.OfficeId.
            Exec(c, t, "INSERT INTO documents(" + DocumentColumns + ") VALUES(@id,@o,@stable,@case,@seq,@tmp,@type,@ver,@title,@ddc,@ddp,@ddo,@cdc,@cdp,@cdo,@status,@rev,@c,@u);",
                P("@id", d.Id), P("@o", OfficeId), P("@stable", d.StableSabtId), P("@case", d.CaseNumber), P("@seq", d.SequenceNumber), P("@tmp", d.TemporaryNumber), P("@type", d.DocumentTypeCode), P("@ver", d.DocumentTypeVersion), P("@title", d.Title),
                P("@ddc", d.DocumentDateCanonical), P("@ddp", d.DocumentDatePersian), P("@ddo", d.DocumentDateOriginal), P("@cdc", d.CaseDateCanonical), P("@cdp", d.CaseDatePersian), P("@cdo", d.CaseDateOriginal),
                P("@status", (int)d.Status), P("@rev", d.RevisionNumber), P("@c", Iso(d.CreatedAtUtc)), P("@u", Iso(d.UpdatedAtUtc)));
        }

        void WriteField(SQLiteConnection c, SQLiteTransaction t, string documentId, ImportFieldValue field)
        {
            Exec(c, t, "INSERT OR REPLACE INTO field_values(document_id,field_code,value,source_name,source_header,source_row,updated_at_utc) VALUES(@d,@f,@v,@sn,@sh,@sr,@u);",
                P("@d", documentId), P("@f", field.FieldCode), P("@v", field.Value), P("@sn", field.SourceName), P("@sh", field.SourceHeader), P("@sr", field.SourceRow), P("@u", Iso(DateTime.UtcNow)));
        }

        static void RequireType(SQLiteConnection c, SQLiteTransaction t, string code, int version)
        {
            if (Scalar(c, t, "SELECT 1 FROM document_types WHERE code=@c AND version=@v;", P("@c", code), P("@v", version)) == null) throw new InvalidOperationException("نوع سند تعریف نشده است.");
        }

        void Journal(SQLiteConnection c, SQLiteTransaction t, string eventCode, string entityId, string detail)
        {
            // Both journal rows share one timestamp and commit or roll back with the change they
            // record. A null entity id is stored as empty, and only audit_events keeps the session
            // fingerprint and the detail.
            var now = Iso(DateTime.UtcNow);
            Exec(c, t, "INSERT INTO ChangeEvent(OfficeID,EventCode,EntityID,ActorID,CreatedAtUtc) VALUES(@o,@e,@id,@a,@u);", P("@o", OfficeId), P("@e", eventCode), P("@id", entityId ?? string.Empty), P("@a", ActorId), P("@u", now));
            Exec(c, t, "INSERT INTO audit_events(office_id,actor_id,session_fingerprint,event_code,entity_id,detail,created_at_utc) VALUES(@o,@a,@f,@e,@id,@d,@u);", P("@o", OfficeId), P("@a", ActorId), P("@f", SessionFingerprint), P("@e", eventCode), P("@id", entityId ?? string.Empty), P("@d", detail), P("@u", now));
        }

        static void Require(IList<string> errors)
        {
            // All messages go into one InvalidOperationException, one per line. A null or empty
            // list passes.
            if (errors != null && errors.Count > 0) throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
        }

        static string Like(string text, bool contains)
        {
            // The backslash is escaped first so the escapes added for % and _ are not doubled.
            // Example: a contains search for 5%_a gives %5\%\_a%, and a prefix search for AB gives
            // AB%.
            var escaped = text.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            return (contains ? "%" : string.Empty) + escaped + "%";
        }

        /// <summary>
        /// Local times are converted to UTC, and Unspecified ones are taken as already UTC. The
        /// round-trip format keeps stored times fixed-width, so comparing them as text orders them
        /// in time.
        /// </summary>
        static string Iso(DateTime value) { return (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Unparseable or empty text yields DateTime.MinValue instead of an exception.
        /// </summary>
        static DateTime ParseUtc(object value) { DateTime parsed; return DateTime.TryParse(S(value), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed.ToUniversalTime() : DateTime.MinValue; }
        /// <summary>
        /// Null values are bound as DBNull so they reach SQLite as NULL.
        /// </summary>
        static SQLiteParameter P(string name, object value) { return new SQLiteParameter(name, value ?? DBNull.Value); }
        static string S(object value) { return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture); }
        static int I(object value) { return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture); }

        static int Exec(SQLiteConnection c, SQLiteTransaction t, string sql, params SQLiteParameter[] args)
        {
            // Returns the number of affected rows, which UpdateDraft, Transition and WritePerson
            // use to detect that no row matched.
            using (var command = c.CreateCommand()) { command.Transaction = t; command.CommandText = sql; command.Parameters.AddRange(args); return command.ExecuteNonQuery(); }
        }

        static object Scalar(SQLiteConnection c, SQLiteTransaction t, string sql, params SQLiteParameter[] args)
        {
            // A NULL result and no row at all both come back as null, which callers treat as "not
            // found".
            using (var command = c.CreateCommand()) { command.Transaction = t; command.CommandText = sql; command.Parameters.AddRange(args); var value = command.ExecuteScalar(); return value == DBNull.Value ? null : value; }
        }

        static void Read(SQLiteConnection c, SQLiteTransaction t, string sql, Action<SQLiteDataReader> row, params SQLiteParameter[] args)
        {
            using (var command = c.CreateCommand())
            {
                command.Transaction = t; command.CommandText = sql; command.Parameters.AddRange(args);
                // The callback runs while the reader is open, so it must copy values out rather
                // than keep the reader.
                using (var reader = command.ExecuteReader()) while (reader.Read()) row(reader);
            }
        }
    }
}
