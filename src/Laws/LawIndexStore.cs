/*
 * Keeps a local SQLite index of law records that are fetched page by page from a server and
 * grouped into named scopes. Each scope sync works as a run: StartOrResumeScope opens or continues
 * a run, SavePage and SaveVerifiedPage store pages into it, and FinalizeScope closes it once the
 * unique ids linked match the server's total. Every page write is checked against stored page
 * signatures and existing links, and a check that fails rolls back the whole page. Search and the
 * user lists read the documents table, and small tables keep favorites and view times per ids.
 * Most public methods call Initialize first and open a short-lived connection of their own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace talrorix.Laws
{
    internal sealed class LawIndexStore
    {
        /// <summary>
        /// Set once in the constructor; every connection opened by Open points at this file.
        /// </summary>
        private readonly string _databasePath;

        /// <summary>
        /// Builds the database path under the user's local application data folder and creates the
        /// folders if they are missing, so the SQLite file can be created there later without a
        /// directory error.
        /// </summary>
        public LawIndexStore()
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataPaths.RootFolderName, AppDataPaths.DataFolderName);
            Directory.CreateDirectory(directory);
            _databasePath = Path.Combine(directory, AppDataPaths.LawIndexDatabaseFileName);
        }

        public string DatabasePath { get { return _databasePath; } }

        /// <summary>
        /// Creates the file and every table, index and trigger if they are absent. Each statement
        /// uses IF NOT EXISTS inside one transaction, so calling this before every operation is
        /// repeatable and leaves existing data alone.
        /// </summary>
        public void Initialize()
        {
            if (!File.Exists(_databasePath))
            {
                SQLiteConnection.CreateFile(_databasePath);
            }

            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                // One row per document, keyed by its ids text; title_normalized holds the
                // NormalizeSearchText form that Search matches against, and first_seen_utc is set
                // only on insert.
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS documents (" +
                    "ids TEXT PRIMARY KEY, title TEXT NOT NULL, title_normalized TEXT NOT NULL, approve_date TEXT, approver TEXT, " +
                    "document_type TEXT, document_type_verified INTEGER NOT NULL DEFAULT 0, source_url TEXT, metadata_origin TEXT NOT NULL, " +
                    "first_seen_utc TEXT NOT NULL, last_seen_utc TEXT NOT NULL);");
                // One row per scope holding its sync progress: next page, page size, server
                // totals, fetched and failed page counters, the current run_id and the cached
                // unique_count of links in that run.
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS scopes (" +
                    "scope_key TEXT PRIMARY KEY, type_title TEXT NOT NULL, next_page INTEGER NOT NULL, page_size INTEGER NOT NULL, " +
                    "reported_total INTEGER NOT NULL DEFAULT -1, total_pages INTEGER NOT NULL DEFAULT 0, fetched_pages INTEGER NOT NULL DEFAULT 0, " +
                    "failed_pages INTEGER NOT NULL DEFAULT 0, is_complete INTEGER NOT NULL DEFAULT 0, run_id TEXT, last_error TEXT, " +
                    "last_success_utc TEXT, complete_utc TEXT, unique_count INTEGER NOT NULL DEFAULT 0);");
                // Links documents to a scope within a run. A document can belong to several scopes
                // and runs, and a link count per run decides whether a scope is complete.
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS scope_documents (" +
                    "scope_key TEXT NOT NULL, run_id TEXT, ids TEXT NOT NULL, " +
                    "PRIMARY KEY(scope_key, run_id, ids), FOREIGN KEY(ids) REFERENCES documents(ids));");
                // Pages finished in the current run, one row per scope and page number; the
                // signature lets SavePage spot the same content coming back under another page
                // number.
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS pages (" +
                    "scope_key TEXT NOT NULL, page_number INTEGER NOT NULL, page_size INTEGER NOT NULL, signature TEXT NOT NULL, item_count INTEGER NOT NULL, " +
                    "completed_utc TEXT NOT NULL, PRIMARY KEY(scope_key, page_number));");
                // View times and favorites are kept apart from documents with no foreign key, so
                // these rows stay even after the document is removed; GetUserList joins from
                // documents and only shows ones still present.
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS user_state (ids TEXT PRIMARY KEY, last_viewed_utc TEXT NOT NULL);");
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS user_favorites (ids TEXT PRIMARY KEY, is_favorite INTEGER NOT NULL DEFAULT 0, updated_utc TEXT NOT NULL);");
                // Key-value flags; ImportLegacyIndex uses a row here to make sure it runs only
                // once.
                Execute(connection, transaction, "CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT);");
                // External-content FTS5 table over documents, indexing the normalized title under
                // the documents rowid; it stores no text of its own and relies on the three
                // triggers below to stay in step.
                Execute(connection, transaction, "CREATE VIRTUAL TABLE IF NOT EXISTS document_fts USING fts5(ids UNINDEXED, title, content='documents', content_rowid='rowid', tokenize='unicode61 remove_diacritics 0');");
                // Each trigger mirrors one kind of change to documents into the FTS index; an
                // update removes the old entry and adds the new one, because an external-content
                // index cannot be edited in place.
                Execute(connection, transaction, "CREATE TRIGGER IF NOT EXISTS documents_ai AFTER INSERT ON documents BEGIN INSERT INTO document_fts(rowid,ids,title) VALUES (new.rowid,new.ids,new.title_normalized); END;");
                Execute(connection, transaction, "CREATE TRIGGER IF NOT EXISTS documents_ad AFTER DELETE ON documents BEGIN INSERT INTO document_fts(document_fts,rowid,ids,title) VALUES('delete',old.rowid,old.ids,old.title_normalized); END;");
                Execute(connection, transaction, "CREATE TRIGGER IF NOT EXISTS documents_au AFTER UPDATE ON documents BEGIN INSERT INTO document_fts(document_fts,rowid,ids,title) VALUES('delete',old.rowid,old.ids,old.title_normalized); INSERT INTO document_fts(rowid,ids,title) VALUES (new.rowid,new.ids,new.title_normalized); END;");
                Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_documents_type ON documents(document_type);");
                Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_documents_approve ON documents(approve_date);");
                Execute(connection, transaction, "CREATE INDEX IF NOT EXISTS ix_scope_documents_run ON scope_documents(scope_key, run_id);");
                transaction.Commit();
            }
        }

        /// <summary>
        /// Copies records from the older cache format into documents, linking each to the "laws"
        /// scope with no run id. Returns how many records were imported, or 0 when there is nothing
        /// to import or the import already ran.
        /// </summary>
        public int ImportLegacyIndex(LawCacheIndex legacy)
        {
            if (legacy == null || legacy.Laws == null || legacy.Laws.Count == 0) return 0;
            Initialize();
            using (SQLiteConnection connection = Open())
            {
                // The marker row makes the import one-shot: any value at all means it happened
                // before.
                using (SQLiteCommand marker = new SQLiteCommand("SELECT value FROM meta WHERE key='legacy-import-v1'", connection))
                {
                    if (marker.ExecuteScalar() != null) return 0;
                }
                using (SQLiteTransaction transaction = connection.BeginTransaction())
                {
                    int imported = 0;
                    // Records with a missing title or an ids that is not all digits are skipped
                    // and not counted.
                    foreach (LawRecord item in legacy.Laws.Where(IsUsableRecord))
                    {
                        UpsertDocument(connection, transaction, item, "legacy-cache", false);
                        LinkDocumentToScope(connection, transaction, item.Ids, "laws");
                        imported++;
                    }
                    // The marker is written in the same transaction as the documents, so a failed
                    // import leaves no marker and is tried again next time.
                    using (SQLiteCommand command = new SQLiteCommand("INSERT INTO meta(key,value) VALUES('legacy-import-v1',@value);", connection, transaction))
                    {
                        command.Parameters.AddWithValue("@value", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                        command.ExecuteNonQuery();
                    }
                    transaction.Commit();
                    return imported;
                }
            }
        }

        /// <summary>
        /// Ensures a scopes row exists, creating it on first use at page 1 with the requested page
        /// size and no run id, then returns the stored state. An existing row is left as it is,
        /// even if the title or size differ.
        /// </summary>
        public LawIndexScopeState GetScopeState(string scopeKey, string typeTitle, int requestedPageSize)
        {
            Initialize();
            using (SQLiteConnection connection = Open())
            {
                // INSERT OR IGNORE keeps any progress already saved; a new row has a NULL run_id,
                // which makes StartOrResumeScope open a run for it.
                using (SQLiteCommand command = new SQLiteCommand("INSERT OR IGNORE INTO scopes(scope_key,type_title,next_page,page_size) VALUES(@scope,@title,1,@size);", connection))
                {
                    command.Parameters.AddWithValue("@scope", scopeKey);
                    command.Parameters.AddWithValue("@title", typeTitle ?? string.Empty);
                    command.Parameters.AddWithValue("@size", requestedPageSize);
                    command.ExecuteNonQuery();
                }
                return ReadScope(connection, scopeKey);
            }
        }

        /// <summary>
        /// The state a sync pass starts from. A scope never synced reads as a fresh state without
        /// writing a row; a finished run is taken up again from page 1, since its next save starts
        /// a new run (StartOrResumeScope).
        /// </summary>
        public LawIndexScopeState GetScopeState(string scopeKey)
        {
            Initialize();
            using (SQLiteConnection connection = Open())
            {
                LawIndexScopeState state = ReadScope(connection, scopeKey) ?? new LawIndexScopeState { ScopeKey = scopeKey };
                if (state.IsComplete) state.NextPage = 1;
                return state;
            }
        }

        /// <summary>
        /// Keeps the current run when it is unfinished and uses the same page size; otherwise
        /// starts a new run with fresh counters and clears the scope's page rows. Returns the state
        /// as stored after that change.
        /// </summary>
        public LawIndexScopeState StartOrResumeScope(string scopeKey, string typeTitle, int requestedPageSize)
        {
            LawIndexScopeState state = GetScopeState(scopeKey, typeTitle, requestedPageSize);
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                string runId = state.RunId;
                // A new run is needed after a finished run, when no run exists yet, or when the
                // size changes; for example, a stored page size of 20 with a request for 50
                // restarts at page 1, since page numbers at 20 per page do not line up with pages
                // of 50.
                if (state.IsComplete || string.IsNullOrWhiteSpace(runId) || state.PageSize != requestedPageSize)
                {
                    runId = Guid.NewGuid().ToString("N");
                    using (SQLiteCommand archive = new SQLiteCommand("UPDATE pages SET page_size=-ABS(page_size), signature=signature || '|archived:' WHERE scope_key=@scope;", connection, transaction))
                    {
                        archive.Parameters.AddWithValue("@scope", scopeKey);
                        archive.ExecuteNonQuery();
                    }
                    using (SQLiteCommand delete = new SQLiteCommand("DELETE FROM pages WHERE scope_key=@scope;", connection, transaction))
                    {
                        delete.Parameters.AddWithValue("@scope", scopeKey);
                        delete.ExecuteNonQuery();
                    }
                    // failed_pages and unique_count are zeroed here too, so the new run's counters
                    // describe only that run; links from older runs stay in scope_documents under
                    // their old run_id.
                    using (SQLiteCommand reset = new SQLiteCommand("UPDATE scopes SET type_title=@title,next_page=1,page_size=@size,reported_total=-1,total_pages=0,fetched_pages=0,failed_pages=0,is_complete=0,run_id=@run,last_error=NULL,last_success_utc=NULL,complete_utc=NULL,unique_count=0 WHERE scope_key=@scope;", connection, transaction))
                    {
                        reset.Parameters.AddWithValue("@title", typeTitle ?? string.Empty);
                        reset.Parameters.AddWithValue("@size", requestedPageSize);
                        reset.Parameters.AddWithValue("@run", runId);
                        reset.Parameters.AddWithValue("@scope", scopeKey);
                        reset.ExecuteNonQuery();
                    }
                }
                transaction.Commit();
            }
            // Reads the row again so the caller sees the new run id and reset counters.
            return GetScopeState(scopeKey, typeTitle, requestedPageSize);
        }

        /// <summary>
        /// Stores one fetched page in the scope's current run in a single transaction: it upserts
        /// each usable record, links it to the run, records the page and advances the scope
        /// counters. Any thrown exception leaves the transaction uncommitted, so nothing from the
        /// page is kept.
        /// </summary>
        public void SavePage(string scopeKey, string typeTitle, LawSearchPage page, int pageNumber, string signature, string origin)
        {
            if (page == null) throw new ArgumentNullException("page");
            Initialize();
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                // A page whose signature is already stored under a different page number shows
                // that the server returned repeated or shifted content; the message includes the
                // stored page_size of the matching row.
                using (SQLiteCommand duplicate = new SQLiteCommand("SELECT page_size FROM pages WHERE scope_key=@scope AND signature=@signature AND page_number<>@page LIMIT 1;", connection, transaction))
                {
                    duplicate.Parameters.AddWithValue("@scope", scopeKey);
                    duplicate.Parameters.AddWithValue("@signature", signature ?? string.Empty);
                    duplicate.Parameters.AddWithValue("@page", pageNumber);
                    object stalePage = duplicate.ExecuteScalar();
                    if (stalePage != null)
                    {
                        throw new InvalidDataException("صفحه " + pageNumber + " تکراری یا منقضی بود و به اندازه صفحه " + Convert.ToInt32(stalePage) + " بازیابی نشد.");
                    }
                }

                // A run must already exist (StartOrResumeScope), since every link is tagged with
                // it; an empty or missing run id stops the save.
                string runId;
                using (SQLiteCommand runCommand = new SQLiteCommand("SELECT run_id FROM scopes WHERE scope_key=@scope;", connection, transaction))
                {
                    runCommand.Parameters.AddWithValue("@scope", scopeKey);
                    runId = Convert.ToString(runCommand.ExecuteScalar());
                }
                if (string.IsNullOrWhiteSpace(runId)) throw new InvalidOperationException("اجرای دریافت فهرست برای این حوزه شروع نشده است.");
                bool resaved;
                // A page saved again with the same number and signature is a retry. Its links
                // already exist, so the duplicate-link check below is skipped for it.
                using (SQLiteCommand saved = new SQLiteCommand("SELECT COUNT(*) FROM pages WHERE scope_key=@scope AND signature=@signature AND page_number=@page;", connection, transaction))
                {
                    saved.Parameters.AddWithValue("@scope", scopeKey);
                    saved.Parameters.AddWithValue("@signature", signature ?? string.Empty);
                    saved.Parameters.AddWithValue("@page", pageNumber);
                    resaved = Convert.ToInt32(saved.ExecuteScalar()) > 0;
                }

                int accepted = 0;
                int inserted = 0;
                // inserted counts only new links, because INSERT OR IGNORE reports 0 rows for an
                // ids already linked in this run. For example, 20 accepted records of which 3 were
                // linked by an earlier page give 17 and fail the check below.
                foreach (LawRecord item in page.Items.Where(IsUsableRecord))
                {
                    accepted++;
                    UpsertDocument(connection, transaction, item, origin, true, typeTitle);
                    using (SQLiteCommand link = new SQLiteCommand("INSERT OR IGNORE INTO scope_documents(scope_key,run_id,ids) VALUES(@scope,@run,@ids);", connection, transaction))
                    {
                        link.Parameters.AddWithValue("@scope", scopeKey);
                        link.Parameters.AddWithValue("@run", runId);
                        link.Parameters.AddWithValue("@ids", item.Ids);
                        inserted += link.ExecuteNonQuery();
                    }
                }
                // Each accepted record must add a new link for the current run, unless the same
                // page is saved again. If any ids was already linked, the exception rolls back the
                // whole transaction, including the document upserts, so a page that repeats
                // earlier items leaves no trace.
                if (!resaved && inserted != accepted)
                {
                    throw new InvalidDataException("صفحه " + pageNumber + " شامل " + (accepted - inserted) + " شناسه تکراری بود و ذخیره نشد.");
                }
                // Upsert keyed on scope and page number, so saving a page again replaces its
                // earlier size, signature and count. The stored size falls back to the item count
                // and can be 0 for an empty page.
                using (SQLiteCommand completed = new SQLiteCommand("INSERT INTO pages(scope_key,page_number,page_size,signature,item_count,completed_utc) VALUES(@scope,@page,@size,@signature,@count,@time) ON CONFLICT(scope_key,page_number) DO UPDATE SET page_size=excluded.page_size,signature=excluded.signature,item_count=excluded.item_count,completed_utc=excluded.completed_utc;", connection, transaction))
                {
                    completed.Parameters.AddWithValue("@scope", scopeKey);
                    completed.Parameters.AddWithValue("@page", pageNumber);
                    completed.Parameters.AddWithValue("@size", page.EffectivePageSize > 0 ? page.EffectivePageSize : page.Items.Count);
                    completed.Parameters.AddWithValue("@signature", signature ?? string.Empty);
                    completed.Parameters.AddWithValue("@count", page.Items.Count);
                    completed.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    completed.ExecuteNonQuery();
                }
                using (SQLiteCommand countCommand = new SQLiteCommand("SELECT COUNT(*) FROM scope_documents WHERE scope_key=@scope AND run_id=@run;", connection, transaction))
                {
                    countCommand.Parameters.AddWithValue("@scope", scopeKey);
                    countCommand.Parameters.AddWithValue("@run", runId);
                    Convert.ToInt32(countCommand.ExecuteScalar());
                }
                // MAX keeps next_page from moving backwards: with next_page at 5, saving page 3
                // offers 4 and leaves 5. fetched_pages goes up by one on each save, retries
                // included, and unique_count is recounted from the links of the scope's run.
                using (SQLiteCommand updateScope = new SQLiteCommand("UPDATE scopes SET type_title=@title,next_page=MAX(next_page,@next),page_size=@size,reported_total=@reported,total_pages=@pages,fetched_pages=fetched_pages+1,last_error=NULL,last_success_utc=@time,unique_count=(SELECT COUNT(*) FROM scope_documents WHERE scope_key=@scope AND run_id=scopes.run_id) WHERE scope_key=@scope;", connection, transaction))
                {
                    updateScope.Parameters.AddWithValue("@title", typeTitle ?? string.Empty);
                    updateScope.Parameters.AddWithValue("@next", pageNumber + 1);
                    // Falls back to the item count, with a floor of 1, when the page reports no
                    // size of its own.
                    updateScope.Parameters.AddWithValue("@size", page.EffectivePageSize > 0 ? page.EffectivePageSize : Math.Max(1, page.Items.Count));
                    updateScope.Parameters.AddWithValue("@reported", page.TotalCount);
                    updateScope.Parameters.AddWithValue("@pages", page.TotalPages);
                    updateScope.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    updateScope.Parameters.AddWithValue("@scope", scopeKey);
                    updateScope.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Counts a failed page and keeps its message as last_error, leaving the run and its pages
        /// as they are. If the scope has no row, nothing changes.
        /// </summary>
        public void SaveScopeFailure(string scopeKey, string message)
        {
            Initialize();
            using (SQLiteConnection connection = Open())
            using (SQLiteCommand command = new SQLiteCommand("UPDATE scopes SET failed_pages=failed_pages+1,last_error=@message WHERE scope_key=@scope;", connection))
            {
                command.Parameters.AddWithValue("@scope", scopeKey);
                command.Parameters.AddWithValue("@message", message ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Restarts the scope under a new run at its stored page size, keeping the message as its
        /// last error; documents still linked from other scopes or runs stay.
        /// </summary>
        public void ClearScopeSafely(string scopeKey, string message)
        {
            ResetUnpublishedScopeRun(scopeKey, message, GetScopeState(scopeKey).PageSize);
        }

        /// <summary>
        /// Saves one checked page of a scope into its current run (StartOrResumeScope starts a new
        /// run after a finished one or at another page size); the last page closes the run, which
        /// is complete when the unique ids linked match the server's total.
        /// </summary>
        public void SaveVerifiedPage(string scopeKey, string searchQuery, string filters, int pageNumber, int reportedTotal, int totalPages, string signature, bool hasMore, int pageSize, List<LawRecord> items)
        {
            // The filters text is used as the scope's type title. The order matters: the run must
            // be open before SavePage, and FinalizeScope only runs on the page that reports no
            // more results.
            StartOrResumeScope(scopeKey, filters, pageSize);
            LawSearchPage page = new LawSearchPage { Items = items ?? new List<LawRecord>(), TotalCount = reportedTotal, TotalPages = totalPages, EffectivePageSize = pageSize, HasMore = hasMore };
            SavePage(scopeKey, filters, page, pageNumber, signature, SearchOrigin(searchQuery, filters));
            if (!hasMore) FinalizeScope(scopeKey, reportedTotal, totalPages);
        }

        /// <summary>
        /// Records a page the server answered with no records. An empty page has no ids to sign,
        /// so without a signature it is kept under the search's own (query and filters). Returns
        /// whether the run closed as complete, that is the server reported no records either.
        /// </summary>
        public bool SaveVerifiedEmptyResultPage(string scopeKey, string searchQuery, string filters, string signature, int reportedTotal, int pageNumber, int totalPages, bool hasMore)
        {
            // The scope's stored page size is passed on, so StartOrResumeScope does not restart
            // the run for a size mismatch when the empty page carries no size of its own.
            int pageSize = GetScopeState(scopeKey).PageSize;
            StartOrResumeScope(scopeKey, filters, pageSize);
            LawSearchPage page = new LawSearchPage { TotalCount = reportedTotal, TotalPages = totalPages, EffectivePageSize = pageSize, HasMore = hasMore };
            // Without a signature, one is built from the query and filters, e.g. query "tax" with
            // filters "laws" gives "empty|tax|laws"; an empty page with that signature under
            // another page number is then refused by SavePage.
            SavePage(scopeKey, filters, page, pageNumber, string.IsNullOrEmpty(signature) ? "empty|" + searchQuery + "|" + filters : signature, SearchOrigin(searchQuery, filters));
            return !hasMore && FinalizeScope(scopeKey, reportedTotal, totalPages);
        }

        /// <summary>
        /// Builds the metadata origin text: filters "laws" with query "tax" give "laws: tax"; a
        /// blank query gives just the filters, or an empty string when filters is null.
        /// </summary>
        private static string SearchOrigin(string searchQuery, string filters)
        {
            return string.IsNullOrWhiteSpace(searchQuery) ? filters ?? string.Empty : filters + ": " + searchQuery;
        }

        /// <summary>
        /// Puts the scope into a new empty run at the given page size and stores the message as
        /// last_error. The page rows are removed, and documents that no scope_documents row refers
        /// to any more are deleted. Unlike StartOrResumeScope, failed_pages and type_title are
        /// kept.
        /// </summary>
        public void ResetUnpublishedScopeRun(string scopeKey, string message, int pageSize)
        {
            Initialize();
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                using (SQLiteCommand deletePages = new SQLiteCommand("DELETE FROM pages WHERE scope_key=@scope;", connection, transaction))
                {
                    deletePages.Parameters.AddWithValue("@scope", scopeKey);
                    deletePages.ExecuteNonQuery();
                }
                using (SQLiteCommand archivePages = new SQLiteCommand("UPDATE pages SET page_size=-ABS(page_size), signature=signature || '|archived:' WHERE scope_key=@scope;", connection, transaction))
                {
                    archivePages.Parameters.AddWithValue("@scope", scopeKey);
                    archivePages.ExecuteNonQuery();
                }
                // The new run id means links from the abandoned run no longer count toward
                // unique_count or completion, though those rows stay in scope_documents.
                using (SQLiteCommand reset = new SQLiteCommand("UPDATE scopes SET next_page=1,page_size=@size,reported_total=-1,total_pages=0,fetched_pages=0,is_complete=0,run_id=@run,last_error=@message,last_success_utc=NULL,complete_utc=NULL,unique_count=0 WHERE scope_key=@scope;", connection, transaction))
                {
                    // Clamped so a zero or negative size is stored as 1.
                    reset.Parameters.AddWithValue("@size", Math.Max(1, pageSize));
                    reset.Parameters.AddWithValue("@run", Guid.NewGuid().ToString("N"));
                    reset.Parameters.AddWithValue("@message", message ?? string.Empty);
                    reset.Parameters.AddWithValue("@scope", scopeKey);
                    reset.ExecuteNonQuery();
                }
                // Cleans up documents that no scope or run links to, across the whole table and
                // not only this scope.
                Execute(connection, transaction, "DELETE FROM documents WHERE ids NOT IN (SELECT ids FROM scope_documents);");
                transaction.Commit();
            }
        }

        /// <summary>
        /// Closes the current run, comparing its linked unique ids with the server's reported
        /// total. Returns true when they match; the scope is then marked complete, its page rows
        /// are removed and unlinked documents are deleted. Otherwise only the totals and an
        /// incomplete message are stored, and pages stay so the run can continue.
        /// </summary>
        public bool FinalizeScope(string scopeKey, int reportedTotal, int totalPages)
        {
            Initialize();
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                string runId;
                using (SQLiteCommand runCommand = new SQLiteCommand("SELECT run_id FROM scopes WHERE scope_key=@scope;", connection, transaction))
                {
                    runCommand.Parameters.AddWithValue("@scope", scopeKey);
                    runId = Convert.ToString(runCommand.ExecuteScalar());
                }
                int actual;
                using (SQLiteCommand count = new SQLiteCommand("SELECT COUNT(*) FROM scope_documents WHERE scope_key=@scope AND run_id=@run;", connection, transaction))
                {
                    count.Parameters.AddWithValue("@scope", scopeKey);
                    count.Parameters.AddWithValue("@run", runId ?? string.Empty);
                    actual = Convert.ToInt32(count.ExecuteScalar());
                }
                // A negative total, meaning unknown, never completes. For example, a report of 120
                // with 118 linked ids leaves the scope incomplete with last_error set, while 120
                // against 120 completes it.
                bool complete = reportedTotal >= 0 && actual == reportedTotal;
                if (complete)
                {
                    // Pages that share a signature get their page number added to it, so no two
                    // rows of the scope keep the same signature.
                    using (SQLiteCommand sealDuplicates = new SQLiteCommand("UPDATE pages SET signature=signature || '|sealed:' || page_number WHERE scope_key=@scope AND signature IN (SELECT signature FROM pages WHERE scope_key=@scope GROUP BY signature HAVING COUNT(*)>1);", connection, transaction))
                    {
                        sealDuplicates.Parameters.AddWithValue("@scope", scopeKey);
                        sealDuplicates.ExecuteNonQuery();
                    }
                    // Links written without a run, such as those from the legacy import, are moved
                    // into the finished run so that the run-filtered search below counts them; one
                    // the run already holds replaces its copy.
                    using (SQLiteCommand finalizeRun = new SQLiteCommand("UPDATE OR REPLACE scope_documents SET run_id=@run WHERE scope_key=@scope AND run_id IS NULL;", connection, transaction))
                    {
                        finalizeRun.Parameters.AddWithValue("@scope", scopeKey);
                        finalizeRun.Parameters.AddWithValue("@run", runId ?? string.Empty);
                        finalizeRun.ExecuteNonQuery();
                    }
                    // Page rows only serve duplicate checks within a run, so a finished run does
                    // not need them; the next run starts with none.
                    using (SQLiteCommand deletePages = new SQLiteCommand("DELETE FROM pages WHERE scope_key=@scope;", connection, transaction))
                    {
                        deletePages.Parameters.AddWithValue("@scope", scopeKey);
                        deletePages.ExecuteNonQuery();
                    }
                    // Deletes documents that no scope or run links to.
                    Execute(connection, transaction, "DELETE FROM documents WHERE ids NOT IN (SELECT ids FROM scope_documents);");
                }
                // is_complete, complete_utc and last_error all follow the same flag: a completed
                // run gets a time and no error, an incomplete one gets no time and the fixed
                // message.
                using (SQLiteCommand update = new SQLiteCommand("UPDATE scopes SET reported_total=@reported,total_pages=@pages,is_complete=@complete,complete_utc=CASE WHEN @complete=1 THEN @time ELSE NULL END,last_error=CASE WHEN @complete=1 THEN NULL ELSE @message END WHERE scope_key=@scope;", connection, transaction))
                {
                    update.Parameters.AddWithValue("@reported", reportedTotal);
                    update.Parameters.AddWithValue("@pages", totalPages);
                    update.Parameters.AddWithValue("@complete", complete ? 1 : 0);
                    update.Parameters.AddWithValue("@message", complete ? DBNull.Value : "نمایه ناقص است؛ تعداد یکتای رکوردها با عدد اعلام‌شده سرور برابر نیست.");
                    update.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                    update.Parameters.AddWithValue("@scope", scopeKey);
                    update.ExecuteNonQuery();
                }
                transaction.Commit();
                return complete;
            }
        }

        /// <summary>
        /// Returns one page of documents whose normalized title contains the normalized query, with
        /// the total match count, the user's favorite and view data, and the time taken. The count
        /// and page queries share the same FROM and WHERE text, so the total always matches the
        /// paged rows.
        /// </summary>
        public LawIndexSearchResult Search(string query, string typeKey, bool allTypes, bool newestFirst, int offset, int limit)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            Initialize();
            // The query goes through the same normalization as the stored titles. Punctuation,
            // including the LIKE wildcards % and _, becomes spaces, so user text adds no wildcards
            // of its own; an empty query becomes "%%" and matches every document.
            string normalized = NormalizeSearchText(query);
            string scope = ScopeForType(typeKey);
            using (SQLiteConnection connection = Open())
            {
                // The "laws", "regulations", "directives" and "orders" keys filter on fixed
                // document_type values or a name pattern. Of the keys ScopeForType maps, only
                // "resolutions" reaches the scope filter, which keeps documents linked in the
                // scope's current run, or in any run when the scope has no run id. If the scope
                // has no row at all, nothing matches. With allTypes set, no filter is added.
                string filterSql = string.Empty;
                if (!allTypes && typeKey == "laws")
                    filterSql = " AND d.document_type IN ('قانون','نظامنامه','آئین‌نامه','دستورالعمل')";
                else if (!allTypes && typeKey == "regulations")
                    filterSql = " AND d.document_type GLOB '*نامه*'";
                else if (!allTypes && typeKey == "directives")
                    filterSql = " AND d.document_type IN ('دستورالعمل','دستورالعمل‌های اجرایی')";
                else if (!allTypes && typeKey == "orders")
                    filterSql = " AND d.document_type='دستور'";
                else if (!allTypes && !string.IsNullOrWhiteSpace(scope))
                    filterSql = " AND EXISTS (SELECT 1 FROM scope_documents sd WHERE sd.ids=d.ids AND sd.scope_key=@scope AND EXISTS (SELECT 1 FROM scopes active_scope WHERE active_scope.scope_key=sd.scope_key AND (active_scope.run_id IS NULL OR sd.run_id=active_scope.run_id)))";

                // LEFT JOINs keep documents that have no favorite or view row; those columns then
                // read as NULL.
                string fromSql = "FROM documents d LEFT JOIN user_favorites f ON f.ids=d.ids LEFT JOIN user_state u ON u.ids=d.ids WHERE d.title_normalized LIKE @query" + filterSql;
                int total;
                // @scope is bound only when the filter text uses it, since the other filters have
                // no such parameter.
                using (SQLiteCommand countCommand = new SQLiteCommand("SELECT COUNT(*) " + fromSql, connection))
                {
                    countCommand.Parameters.AddWithValue("@query", "%" + normalized + "%");
                    if (fromSql.Contains("@scope")) countCommand.Parameters.AddWithValue("@scope", scope);
                    total = Convert.ToInt32(countCommand.ExecuteScalar());
                }
                LawIndexSearchResult result = new LawIndexSearchResult { TotalCount = total };
                // Relevance order puts exact title matches first, then titles that start with the
                // query, then the rest, each by title. Newest-first sorts approve_date as text, so
                // it follows whatever format the dates were stored in.
                string order = newestFirst
                    ? "d.approve_date DESC, d.title COLLATE NOCASE"
                    : "CASE WHEN d.title_normalized=@exact THEN 0 WHEN d.title_normalized LIKE @prefix THEN 1 ELSE 2 END,d.title COLLATE NOCASE";
                using (SQLiteCommand command = new SQLiteCommand("SELECT d.ids,d.title,d.approve_date,d.approver,d.document_type,d.document_type_verified,d.source_url,d.metadata_origin,f.is_favorite,u.last_viewed_utc " + fromSql + " ORDER BY " + order + " LIMIT @limit OFFSET @offset;", connection))
                {
                    command.Parameters.AddWithValue("@query", "%" + normalized + "%");
                    if (!newestFirst)
                    {
                        command.Parameters.AddWithValue("@exact", normalized);
                        command.Parameters.AddWithValue("@prefix", normalized + "%");
                    }
                    if (fromSql.Contains("@scope")) command.Parameters.AddWithValue("@scope", scope);
                    // limit is clamped to 1..100 and offset to at least 0; for example, a limit of
                    // 500 returns at most 100 rows, and a limit of 0 returns 1.
                    command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(100, limit)));
                    command.Parameters.AddWithValue("@offset", Math.Max(0, offset));
                    using (SQLiteDataReader reader = command.ExecuteReader()) while (reader.Read()) result.Items.Add(ReadRecord(reader));
                }
                result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                return result;
            }
        }

        /// <summary>
        /// Collects index-wide counts and the state of every scope in one connection.
        /// </summary>
        public LawIndexCoverage GetCoverage()
        {
            Initialize();
            using (SQLiteConnection connection = Open())
            {
                LawIndexCoverage coverage = new LawIndexCoverage();
                coverage.UniqueDocumentCount = ScalarInt(connection, "SELECT COUNT(*) FROM documents");
                coverage.TopicCount = ScalarInt(connection, "SELECT COUNT(*) FROM scopes");
                coverage.DocumentsWithApprover = ScalarInt(connection, "SELECT COUNT(*) FROM documents WHERE approver IS NOT NULL AND TRIM(approver)<>''");
                coverage.DocumentsWithVerifiedType = ScalarInt(connection, "SELECT COUNT(*) FROM documents WHERE document_type_verified=1");
                List<string> scopes = new List<string>();
                using (SQLiteCommand command = new SQLiteCommand("SELECT scope_key FROM scopes ORDER BY type_title,scope_key", connection))
                using (SQLiteDataReader reader = command.ExecuteReader()) while (reader.Read()) scopes.Add(Convert.ToString(reader[0]));
                // Scopes are read one by one with ReadScope, in the order of type title and then
                // key from the query above.
                foreach (string scope in scopes) coverage.Scopes.Add(ReadScope(connection, scope));
                return coverage;
            }
        }

        /// <summary>
        /// Stores the current UTC time as the last view of this ids, creating or updating its row;
        /// a blank ids does nothing. It does not check that the document exists.
        /// </summary>
        public void MarkViewed(string ids)
        {
            if (string.IsNullOrWhiteSpace(ids)) return;
            Initialize();
            using (SQLiteConnection connection = Open())
            using (SQLiteCommand command = new SQLiteCommand("INSERT INTO user_state(ids,last_viewed_utc) VALUES(@ids,@time) ON CONFLICT(ids) DO UPDATE SET last_viewed_utc=@time;", connection))
            {
                command.Parameters.AddWithValue("@ids", ids);
                command.Parameters.AddWithValue("@time", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Lists favorites, newest change first, or recently viewed documents, newest view first.
        /// Only documents still in the index appear, since the query starts from documents.
        /// </summary>
        public LawIndexSearchResult GetUserList(bool favoritesOnly, int limit)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            Initialize();
            using (SQLiteConnection connection = Open())
            {
                // A favorites row with is_favorite 0 counts as not favorite, so a toggled-off
                // document drops out of the list.
                string userFilter = favoritesOnly ? "f.is_favorite=1" : "u.last_viewed_utc IS NOT NULL";
                LawIndexSearchResult result = new LawIndexSearchResult();
                using (SQLiteCommand count = new SQLiteCommand("SELECT COUNT(*) FROM documents d LEFT JOIN user_favorites f ON f.ids=d.ids LEFT JOIN user_state u ON u.ids=d.ids WHERE " + userFilter, connection))
                    result.TotalCount = Convert.ToInt32(count.ExecuteScalar());
                using (SQLiteCommand command = new SQLiteCommand("SELECT d.ids,d.title,d.approve_date,d.approver,d.document_type,d.document_type_verified,d.source_url,d.metadata_origin,f.is_favorite,u.last_viewed_utc FROM documents d LEFT JOIN user_favorites f ON f.ids=d.ids LEFT JOIN user_state u ON u.ids=d.ids WHERE " + userFilter + " ORDER BY " + (favoritesOnly ? "f.updated_utc DESC" : "u.last_viewed_utc DESC") + " LIMIT @limit;", connection))
                {
                    // limit is clamped to 1..200; TotalCount is the full count, which can be more
                    // than the rows returned.
                    command.Parameters.AddWithValue("@limit", Math.Max(1, Math.Min(200, limit)));
                    using (SQLiteDataReader reader = command.ExecuteReader()) while (reader.Read()) result.Items.Add(ReadRecord(reader));
                }
                result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                return result;
            }
        }

        /// <summary>
        /// Flips the favorite flag for an ids and returns the new state. A missing row counts as
        /// not favorite, so the first call marks it and returns true. The read and the write share
        /// one transaction so both see the same row.
        /// </summary>
        public bool ToggleFavorite(string ids)
        {
            if (string.IsNullOrWhiteSpace(ids)) return false;
            Initialize();
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                int current = 0;
                using (SQLiteCommand existing = new SQLiteCommand("SELECT is_favorite FROM user_favorites WHERE ids=@ids;", connection, transaction))
                {
                    existing.Parameters.AddWithValue("@ids", ids);
                    object value = existing.ExecuteScalar();
                    if (value != null) current = Convert.ToInt32(value);
                }
                int next = current == 0 ? 1 : 0;
                // The time comes from SQLite's strftime in UTC with a trailing Z, not from .NET;
                // GetUserList orders favorites by this text.
                using (SQLiteCommand command = new SQLiteCommand("INSERT INTO user_favorites(ids,is_favorite,updated_utc) VALUES(@ids,@favorite,strftime('%Y-%m-%dT%H:%M:%fZ','now')) ON CONFLICT(ids) DO UPDATE SET is_favorite=@favorite,updated_utc=excluded.updated_utc;", connection, transaction))
                {
                    command.Parameters.AddWithValue("@ids", ids);
                    command.Parameters.AddWithValue("@favorite", next);
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
                return next == 1;
            }
        }

        /// <summary>
        /// Opens a new connection each call, drawing from the provider's pool, and the caller must
        /// dispose it.
        /// </summary>
        private SQLiteConnection Open()
        {
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + _databasePath + ";Version=3;Pooling=True;");
            connection.Open();
            using (SQLiteCommand pragma = new SQLiteCommand("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;", connection)) pragma.ExecuteNonQuery();
            return connection;
        }

        /// <summary>
        /// Runs one statement with no result inside the caller's transaction.
        /// </summary>
        private static void Execute(SQLiteConnection connection, SQLiteTransaction transaction, string sql)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection, transaction)) command.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts a document or merges a newer copy into the stored one. On conflict, title,
        /// normalized title, source link, origin and last_seen_utc are replaced; first_seen_utc and
        /// document_type_verified keep their stored values.
        /// </summary>
        private static void UpsertDocument(SQLiteConnection connection, SQLiteTransaction transaction, LawRecord item, string origin, bool typeVerified, string typeTitle = null)
        {
            string now = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            // An item with no type of its own takes the scope's type title, or an empty string.
            string type = string.IsNullOrWhiteSpace(item.DocumentType) ? (typeTitle ?? string.Empty) : item.DocumentType;
            // NULLIF turns an empty incoming date or approver into NULL, so COALESCE keeps the
            // stored value; blanks never erase known data. The type is replaced only by a verified
            // save or when the stored one is blank.
            using (SQLiteCommand command = new SQLiteCommand("INSERT INTO documents(ids,title,title_normalized,approve_date,approver,document_type,document_type_verified,source_url,metadata_origin,first_seen_utc,last_seen_utc) VALUES(@ids,@title,@normalized,@date,@approver,@type,@verified,@url,@origin,@now,@now) ON CONFLICT(ids) DO UPDATE SET title=@title,title_normalized=@normalized,approve_date=COALESCE(NULLIF(@date,''),approve_date),approver=COALESCE(NULLIF(@approver,''),approver),document_type=CASE WHEN @verified=1 OR document_type IS NULL OR TRIM(document_type)='' THEN @type ELSE document_type END,source_url=@url,metadata_origin=@origin,last_seen_utc=@now;", connection, transaction))
            {
                command.Parameters.AddWithValue("@ids", item.Ids);
                command.Parameters.AddWithValue("@title", item.Title.Trim());
                command.Parameters.AddWithValue("@normalized", NormalizeSearchText(item.Title));
                command.Parameters.AddWithValue("@date", item.ApproveDate ?? string.Empty);
                command.Parameters.AddWithValue("@approver", item.Approver ?? string.Empty);
                command.Parameters.AddWithValue("@type", type);
                command.Parameters.AddWithValue("@verified", typeVerified ? 1 : 0);
                // When the record has no source link, one is built from the escaped ids.
                command.Parameters.AddWithValue("@url", string.IsNullOrWhiteSpace(item.SourceUrl) ? "http://qavanin.ir/LawText?ids=" + Uri.EscapeDataString(item.Ids) : item.SourceUrl);
                command.Parameters.AddWithValue("@origin", origin ?? string.Empty);
                command.Parameters.AddWithValue("@now", now);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds a link with no run id, as the legacy import does; FinalizeScope later moves such
        /// links into the run it completes.
        /// </summary>
        private static void LinkDocumentToScope(SQLiteConnection connection, SQLiteTransaction transaction, string ids, string scopeKey)
        {
            using (SQLiteCommand command = new SQLiteCommand("INSERT OR IGNORE INTO scope_documents(ids,scope_key) VALUES(@ids,@scope);", connection, transaction))
            {
                command.Parameters.AddWithValue("@ids", ids);
                command.Parameters.AddWithValue("@scope", scopeKey);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Maps a row to a record by position, so the column order must match the SELECT lists in
        /// Search and GetUserList. NULL favorite and view columns, from documents with no user
        /// rows, read as not favorite and as default(DateTime).
        /// </summary>
        private static LawRecord ReadRecord(SQLiteDataReader reader)
        {
            return new LawRecord
            {
                Ids = Convert.ToString(reader[0]),
                Title = Convert.ToString(reader[1]),
                ApproveDate = Convert.ToString(reader[2]),
                Approver = Convert.ToString(reader[3]),
                DocumentType = Convert.ToString(reader[4]),
                DocumentTypeVerified = Convert.ToInt32(reader[5]) == 1,
                SourceUrl = Convert.ToString(reader[6]),
                MetadataOrigin = Convert.ToString(reader[7]),
                IsFavorite = !reader.IsDBNull(8) && Convert.ToInt32(reader[8]) == 1,
                LastViewedUtc = reader.IsDBNull(9) ? default(DateTime) : ParseUtc(Convert.ToString(reader[9]))
            };
        }

        /// <summary>
        /// Reads one scope row by key, or returns null when there is none.
        /// </summary>
        private static LawIndexScopeState ReadScope(SQLiteConnection connection, string scopeKey)
        {
            using (SQLiteCommand command = new SQLiteCommand("SELECT scope_key,type_title,next_page,page_size,reported_total,total_pages,fetched_pages,failed_pages,is_complete,run_id,last_error,last_success_utc,complete_utc,unique_count FROM scopes WHERE scope_key=@scope", connection))
            {
                command.Parameters.AddWithValue("@scope", scopeKey);
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    if (!reader.Read()) return null;
                    // Stored timestamps are parsed with ParseUtc; a NULL one becomes an empty
                    // string that fails to parse and comes back as default(DateTime).
                    return new LawIndexScopeState { ScopeKey = Convert.ToString(reader[0]), TypeTitle = Convert.ToString(reader[1]), NextPage = Convert.ToInt32(reader[2]), PageSize = Convert.ToInt32(reader[3]), ReportedTotal = Convert.ToInt32(reader[4]), TotalPages = Convert.ToInt32(reader[5]), FetchedPages = Convert.ToInt32(reader[6]), FailedPages = Convert.ToInt32(reader[7]), IsComplete = Convert.ToInt32(reader[8]) == 1, RunId = Convert.ToString(reader[9]), LastError = Convert.ToString(reader[10]), LastSuccessUtc = ParseUtc(Convert.ToString(reader[11])), CompletedUtc = ParseUtc(Convert.ToString(reader[12])), UniqueCount = Convert.ToInt32(reader[13]) };
                }
            }
        }

        /// <summary>
        /// Runs a scalar query that returns a count and converts it to int.
        /// </summary>
        private static int ScalarInt(SQLiteConnection connection, string sql)
        {
            using (SQLiteCommand command = new SQLiteCommand(sql, connection)) return Convert.ToInt32(command.ExecuteScalar());
        }

        /// <summary>
        /// A record is stored only with a non-blank title and an ids made of digits only; "12345"
        /// passes, while "12a" or " 123" fail. In .NET, \d also matches non-ASCII decimal digits.
        /// </summary>
        private static bool IsUsableRecord(LawRecord item)
        {
            return item != null && !string.IsNullOrWhiteSpace(item.Ids) && !string.IsNullOrWhiteSpace(item.Title) && Regex.IsMatch(item.Ids, "^\\d+$");
        }

        /// <summary>
        /// Normalizes titles and queries the same way so that LIKE matching lines up across
        /// spelling variants; for example, "Tax-Law  (A)" becomes "Tax Law A".
        /// </summary>
        internal static string NormalizeSearchText(string value)
        {
            // FormKC folds compatibility forms, then the Arabic yeh and kaf letters are mapped to
            // their Persian forms.
            string normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormKC).Replace('ي', 'ی').Replace('ى', 'ی').Replace('ك', 'ک');
            // Zero-width non-joiner and the direction marks are removed without leaving a space,
            // so the parts on either side join up.
            normalized = Regex.Replace(normalized, "[\\u200c\\u200e\\u200f\\u061c]", string.Empty);
            // Every punctuation mark and symbol becomes a space, then runs of whitespace collapse
            // to one and the ends are trimmed.
            normalized = Regex.Replace(normalized, "[\\p{P}\\p{S}]", " ");
            normalized = Regex.Replace(normalized, "\\s+", " ");
            return normalized.Trim();
        }

        /// <summary>
        /// Maps a type key to the scope whose links Search may filter on; "directives" shares the
        /// "regulations" scope, and an unknown key gives an empty string, which applies no scope
        /// filter.
        /// </summary>
        private static string ScopeForType(string typeKey)
        {
            if (typeKey == "laws") return "laws";
            if (typeKey == "regulations" || typeKey == "directives") return "regulations";
            if (typeKey == "orders") return "orders";
            if (typeKey == "resolutions") return "resolutions";
            return string.Empty;
        }

        /// <summary>
        /// Parses a stored timestamp, keeping its UTC or offset kind; text that fails to parse,
        /// including an empty string, gives default(DateTime).
        /// </summary>
        private static DateTime ParseUtc(string value)
        {
            DateTime parsed;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed : default(DateTime);
        }
    }
}
