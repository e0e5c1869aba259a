/*
 * Serves archive reads, searches, change polling and draft and person writes to LAN devices, and
 * checks every data call against a server session, an approved device certificate and, optionally,
 * one fixed office. Reads and writes go to an AdvancedArchiveDatabase built from the session's
 * security context. Draft and person saves are recorded in a journal kept in a separate SQLite
 * file, keyed by office and operation ID, so a retried operation returns its stored result instead
 * of being applied twice. A journaled write first calls BeginOrReplay, then ends with Complete on
 * success or Abandon on failure. ArchiveLanDataClient puts a local connected flag in front of some
 * of these calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// Server-owned LAN data adapter using a session/device/office envelope.
    /// </summary>
    public sealed class ArchiveLanDataService
    {
        /// <summary>
        /// Both database paths and the registry path are resolved to full paths once, in the
        /// constructor, so they do not depend on the working directory at the time of a request.
        /// </summary>
        private readonly string _archiveDatabasePath;
        private readonly string _serviceDatabasePath;
        private readonly string _lanRegistryPath;
        /// <summary>
        /// Resolves each request's session token into the security context that every later check
        /// and database call uses.
        /// </summary>
        private readonly ArchiveLanSessionAuthority _sessionAuthority;
        /// <summary>
        /// Null when no installation office was given, and then Validate skips the installation
        /// office check.
        /// </summary>
        private readonly string _expectedOfficeId;

        /// <summary>
        /// The true flag on Obsolete makes any call to this overload a compile error. The throw
        /// only runs if it is reached some other way, such as reflection.
        /// </summary>
        [Obsolete("Disabled insecure overload. Supply ArchiveLanSessionAuthority.", true)]
        public ArchiveLanDataService(string archiveDatabasePath, string serviceDatabasePath, string lanRegistryPath)
        {
            throw new NotSupportedException("ArchiveLanDataService requires active server session authority.");
        }

        public ArchiveLanDataService(string archiveDatabasePath, string serviceDatabasePath, string lanRegistryPath, ArchiveLanSessionAuthority sessionAuthority)
            : this(archiveDatabasePath, serviceDatabasePath, lanRegistryPath, sessionAuthority, null)
        {
        }

        /// <summary>
        /// Each path must be non-blank and at most 200 characters, and is trimmed before it is
        /// resolved. The journal schema is created here, so a bad service path or locked file fails
        /// at construction rather than on the first write.
        /// </summary>
        public ArchiveLanDataService(string archiveDatabasePath, string serviceDatabasePath, string lanRegistryPath, ArchiveLanSessionAuthority sessionAuthority, string expectedOfficeId)
        {
            if (sessionAuthority == null)
                throw new ArgumentNullException("sessionAuthority");

            _archiveDatabasePath = Path.GetFullPath(Required(archiveDatabasePath, "archive database path"));
            _serviceDatabasePath = Path.GetFullPath(Required(serviceDatabasePath, "LAN data service database path"));
            _lanRegistryPath = Path.GetFullPath(Required(lanRegistryPath, "LAN registry path"));
            _sessionAuthority = sessionAuthority;
            // A null, empty or whitespace office ID turns the fixed-office check off instead of
            // throwing.
            _expectedOfficeId = string.IsNullOrWhiteSpace(expectedOfficeId) ? null : Required(expectedOfficeId, "expected office identity");
            InitializeJournal();
        }

        /// <summary>
        /// Always true; no constructor in this class can build an instance without a session
        /// authority.
        /// </summary>
        public bool UsesServerSessionAuthority { get { return true; } }

        /// <summary>
        /// Connected, Mode and OfflineEditingEnabled are fixed values. Only PendingConflicts is
        /// read, as the count of unresolved conflict rows for the caller's office.
        /// </summary>
        public ArchiveLanDataServiceStatus GetStatus(ArchiveLanDataRequestContext request)
        {
            Validate(request, ArchivePermission.Read);
            return new ArchiveLanDataServiceStatus
            {
                Connected = true,
                OfflineEditingEnabled = false,
                Mode = "Connected",
                PendingConflicts = PendingConflicts(request.OfficeId),
                ServerUtc = DateTime.UtcNow
            };
        }

        public ArchiveDocument GetDocument(ArchiveLanDataRequestContext request, string documentId)
        {
            Validate(request, ArchivePermission.Read);
            return Database(request).GetDocument(documentId);
        }

        public IList<ArchiveDocumentSummary> Search(ArchiveLanDataRequestContext request, ArchiveSearchCriteria criteria)
        {
            Validate(request, ArchivePermission.Search);
            return Database(request).SearchDocumentsAdvanced(criteria);
        }

        /// <summary>
        /// Returns changes strictly after cursor, in ChangeID order. The caller passes back
        /// NextCursor to get the following page.
        /// </summary>
        public ArchiveLanDataChangePage GetChangesSince(ArchiveLanDataRequestContext request, long cursor, int pageSize)
        {
            Validate(request, ArchivePermission.Read);
            if (cursor < 0) throw new ArgumentOutOfRangeException("cursor");
            // Clamps the page size to between 1 and 200. For example, 0 becomes 1 and 500 becomes
            // 200.
            pageSize = Math.Max(1, Math.Min(pageSize, 200));

            // NextCursor starts at the given cursor, so an empty page hands back the same cursor
            // to poll again later.
            ArchiveLanDataChangePage page = new ArchiveLanDataChangePage { NextCursor = cursor };
            // Reads the archive file through its own connection, filtered only by office, rather
            // than through AdvancedArchiveDatabase.
            using (SQLiteConnection connection = OpenArchive())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT ChangeID,EventCode,EntityID,ActorID,CreatedAtUtc
FROM ChangeEvent
WHERE OfficeID=@o AND ChangeID>@c
ORDER BY ChangeID
LIMIT @l;";
                command.Parameters.AddWithValue("@o", request.OfficeId);
                command.Parameters.AddWithValue("@c", cursor);
                // Asks for one row more than the page holds, to detect further data. With pageSize
                // 50 the limit is 51, and a 51st row only sets HasMore.
                command.Parameters.AddWithValue("@l", pageSize + 1);
                using (SQLiteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        // The extra row is never added, so NextCursor stays at the last returned
                        // ChangeID and the next call starts on the extra row.
                        if (page.Changes.Count == pageSize) { page.HasMore = true; break; }
                        DateTime created;
                        // If the stored text does not parse, TryParse leaves created at
                        // DateTime.MinValue and the change is still returned.
                        DateTime.TryParse(S(reader["CreatedAtUtc"]), null, DateTimeStyles.RoundtripKind, out created);
                        ArchiveLanDataChange item = new ArchiveLanDataChange
                        {
                            Cursor = Convert.ToInt64(reader["ChangeID"], CultureInfo.InvariantCulture),
                            EventCode = S(reader["EventCode"]),
                            EntityId = S(reader["EntityID"]),
                            ActorId = S(reader["ActorID"]),
                            CreatedAtUtc = created
                        };
                        page.Changes.Add(item);
                        page.NextCursor = item.Cursor;
                    }
            }
            return page;
        }

        public ArchiveLanDataMutationResult CreateDraft(ArchiveLanDataRequestContext request, ArchiveDocument document)
        {
            Validate(request, ArchivePermission.Create);
            if (document == null) throw new ArgumentNullException("document");
            // A blank ID gets a new GUID on every call. A retry under the same operation ID must
            // therefore resend the generated ID, or its fingerprint will differ from the journal
            // row and be rejected.
            if (string.IsNullOrWhiteSpace(document.Id)) document.Id = Guid.NewGuid().ToString("D");
            // The office is overwritten from the request before the fingerprint is taken, so the
            // hash and the stored row use the session's office, not the one the client sent.
            document.OfficeId = request.OfficeId;
            document.NormalizeAndValidateDates();

            // Creates record expected revision 0 in the journal. A non-null result is a stored
            // earlier outcome and is returned without touching the archive.
            ArchiveLanDataMutationResult replay = BeginOrReplay(request, ArchiveLanDataOperationKind.CreateDraft, document.Id, 0, DocumentFingerprint(document));
            if (replay != null) return replay;

            try
            {
                AdvancedArchiveDatabase database = Database(request);
                try
                {
                    // A document with this ID and identical fingerprinted fields counts as already
                    // created and is reported as a duplicate at its current revision. If the
                    // lookup throws InvalidOperationException or UnauthorizedAccessException, the
                    // code goes on to insert.
                    ArchiveDocument existing = database.GetDocument(document.Id);
                    if (string.Equals(DocumentFingerprint(existing), DocumentFingerprint(document), StringComparison.Ordinal))
                    {
                        ArchiveLanDataMutationResult existingResult = Result(existing.Id, existing.RevisionNumber, "Duplicate");
                        existingResult.DuplicateOperation = true;
                        Complete(request, existingResult);
                        return existingResult;
                    }
                }
                catch (InvalidOperationException) { }
                catch (UnauthorizedAccessException) { }

                string created = database.InsertDraft(document);
                ArchiveDocument committed = database.GetDocument(created);
                ArchiveLanDataMutationResult result = Result(created, committed.RevisionNumber, "Created");
                Complete(request, result);
                return result;
            }
            catch
            {
                Abandon(request);
                throw;
            }
        }

        public ArchiveLanDataMutationResult UpdateDraft(ArchiveLanDataRequestContext request, ArchiveDocument document, int expectedRevision)
        {
            Validate(request, ArchivePermission.Edit);
            if (document == null || string.IsNullOrWhiteSpace(document.Id)) throw new ArgumentException("Document identity is required.");
            document.OfficeId = request.OfficeId;
            // The revision number is not part of DocumentFingerprint, so the journal hash depends
            // only on content, office and ID.
            document.RevisionNumber = expectedRevision;
            document.NormalizeAndValidateDates();

            ArchiveLanDataMutationResult replay = BeginOrReplay(request, ArchiveLanDataOperationKind.UpdateDraft, document.Id, expectedRevision, DocumentFingerprint(document));
            if (replay != null) return replay;

            AdvancedArchiveDatabase database = Database(request);
            try
            {
                ArchiveDocument current = database.GetDocument(document.Id);
                // Treats the update as already applied when the stored revision is exactly one
                // past the expected one and the content matches. For example, expected 4 with
                // stored revision 5 and the same fields returns Duplicate at 5.
                if (current.RevisionNumber == expectedRevision + 1 && string.Equals(DocumentFingerprint(current), DocumentFingerprint(document), StringComparison.Ordinal))
                {
                    ArchiveLanDataMutationResult existing = Result(current.Id, current.RevisionNumber, "Duplicate");
                    existing.DuplicateOperation = true;
                    Complete(request, existing);
                    return existing;
                }
                database.UpdateDraft(document);
                ArchiveDocument committed = database.GetDocument(document.Id);
                ArchiveLanDataMutationResult result = Result(committed.Id, committed.RevisionNumber, "Updated");
                Complete(request, result);
                return result;
            }
            catch (InvalidOperationException)
            {
                try
                {
                    ArchiveDocument current = database.GetDocument(document.Id);
                    string conflict = RecordConflict(request, document.Id, expectedRevision, current.RevisionNumber);
                    ArchiveLanDataMutationResult result = new ArchiveLanDataMutationResult
                    {
                        Applied = false,
                        Conflict = true,
                        EntityId = document.Id,
                        RevisionNumber = current.RevisionNumber,
                        StatusCode = "RevisionConflict",
                        ConflictId = conflict
                    };
                    Complete(request, result);
                    return result;
                }
                catch
                {
                    Abandon(request);
                    throw;
                }
            }
            catch
            {
                Abandon(request);
                throw;
            }
        }

        public ArchiveLanDataMutationResult SavePerson(ArchiveLanDataRequestContext request, ArchivePerson person)
        {
            Validate(request, ArchivePermission.ManagePeople);
            if (person == null) throw new ArgumentNullException("person");
            if (string.IsNullOrWhiteSpace(person.Id)) person.Id = Guid.NewGuid().ToString("D");
            person.OfficeId = request.OfficeId;
            ArchiveLanDataMutationResult replay = BeginOrReplay(request, ArchiveLanDataOperationKind.SavePerson, person.Id, 0, PersonFingerprint(person));
            if (replay != null) return replay;
            // The reported revision is always 1, whatever the database holds for this person.
            try { ArchiveLanDataMutationResult result = Result(Database(request).SavePerson(person), 1, "Saved"); Complete(request, result); return result; }
            catch { Abandon(request); throw; }
        }

        /// <summary>
        /// This call, SaveField and SetChecklist are validated but not journaled, so a retry runs
        /// the database call again.
        /// </summary>
        public void LinkParty(ArchiveLanDataRequestContext request, ArchivePartyLink link)
        {
            Validate(request, ArchivePermission.Edit);
            Database(request).LinkParty(link);
        }

        public void SaveField(ArchiveLanDataRequestContext request, string documentId, string fieldCode, string value)
        {
            Validate(request, ArchivePermission.Edit);
            Database(request).SaveFieldValue(documentId, fieldCode, value);
        }

        public void SetChecklist(ArchiveLanDataRequestContext request, string documentId, string itemCode, bool isChecked, string attachmentId)
        {
            Validate(request, ArchivePermission.Edit);
            Database(request).SetChecklistItem(documentId, itemCode, isChecked, attachmentId);
        }

        /// <summary>
        /// Checks run in this order: request present, operation and device IDs present,
        /// installation office, session resolution, permission, session office, then device
        /// certificate. Resolve stores the security context on the request, and Database and the
        /// journal methods read it, so Validate must run before them.
        /// </summary>
        private void Validate(ArchiveLanDataRequestContext request, ArchivePermission permission)
        {
            if (request == null) throw new UnauthorizedAccessException("Authenticated server context is required.");
            Required(request.OperationId, "operation identity");
            Required(request.DeviceId, "device identity");
            if (_expectedOfficeId != null && !string.Equals(request.OfficeId, _expectedOfficeId, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("Office identity does not match this LAN service installation.");
            request.SecurityContext = _sessionAuthority.Resolve(request.SessionToken, request.OfficeId, request.DeviceId, request.CertificateThumbprint);
            request.SecurityContext.Demand(permission);
            if (!string.Equals(request.OfficeId, request.SecurityContext.OfficeId, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("Session office does not match requested office.");
            // A new registry store is built and initialized on every call, and certificate
            // approval is checked against the current UTC time.
            ArchiveLanSyncStore store = new ArchiveLanSyncStore(_lanRegistryPath, request.SecurityContext);
            store.Initialize();
            if (!store.IsDeviceCertificateApproved(request.DeviceId, request.CertificateThumbprint, DateTime.UtcNow))
                throw new UnauthorizedAccessException("Device certificate approval is not active.");
        }

        /// <summary>
        /// Builds and initializes a new database object on each call, bound to this request's
        /// security context.
        /// </summary>
        private AdvancedArchiveDatabase Database(ArchiveLanDataRequestContext request)
        {
            AdvancedArchiveDatabase db = new AdvancedArchiveDatabase(_archiveDatabasePath, request.SecurityContext);
            db.Initialize();
            return db;
        }

        private SQLiteConnection Open() { return OpenPath(_serviceDatabasePath); }
        private SQLiteConnection OpenArchive() { return OpenPath(_archiveDatabasePath); }

        private static SQLiteConnection OpenPath(string path)
        {
            SQLiteConnection connection = new SQLiteConnection("Data Source=" + path + ";Version=3;Pooling=False;");
            connection.Open();
            using (SQLiteCommand command = connection.CreateCommand())
            { command.CommandText = "PRAGMA foreign_keys=ON;PRAGMA busy_timeout=5000;PRAGMA synchronous=FULL;"; command.ExecuteNonQuery(); }
            return connection;
        }

        private void InitializeJournal()
        {
            // Creates the service database folder first, because SQLite creates a missing file but
            // not a missing directory.
            string directory = Path.GetDirectoryName(_serviceDatabasePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                // The key on office and operation ID allows one journal row per operation ID in
                // each office. Status is Started, Completed or Abandoned.
                Exec(connection, transaction, @"
CREATE TABLE IF NOT EXISTS LanMutationJournal (
    OfficeID TEXT NOT NULL, OperationID TEXT NOT NULL, DeviceID TEXT NOT NULL, ActorID TEXT NOT NULL,
    OperationKind INTEGER NOT NULL, EntityID TEXT NOT NULL, ExpectedRevision INTEGER NOT NULL,
    PayloadHash TEXT NOT NULL, Status TEXT NOT NULL, StatusCode TEXT NOT NULL, ConflictID TEXT, RevisionNumber INTEGER NOT NULL,
    CreatedAtUtc TEXT NOT NULL, CompletedAtUtc TEXT,
    PRIMARY KEY (OfficeID,OperationID)
);
CREATE INDEX IF NOT EXISTS INX_LanMutation_Office_Status ON LanMutationJournal(OfficeID,Status);");
                // CREATE TABLE IF NOT EXISTS leaves an existing table unchanged, so columns
                // missing from such a table are added here inside the same transaction.
                EnsureColumn(connection, transaction, "LanMutationJournal", "PayloadHash", "TEXT NOT NULL DEFAULT ''");
                EnsureColumn(connection, transaction, "LanMutationJournal", "ConflictID", "TEXT");
                Exec(connection, transaction, @"
CREATE TABLE IF NOT EXISTS LanConflictRecord (
    ConflictID TEXT PRIMARY KEY,OfficeID TEXT NOT NULL,EntityID TEXT NOT NULL,
    ExpectedRevision INTEGER NOT NULL,CurrentRevision INTEGER NOT NULL,IncomingActorID TEXT NOT NULL,
    DeviceID TEXT NOT NULL,DetectedAtUtc TEXT NOT NULL,ResolvedAtUtc TEXT
);
CREATE INDEX IF NOT EXISTS INX_LanConflict_OfficeEntity ON LanConflictRecord(OfficeID,EntityID);");
                Exec(connection, transaction, @"
CREATE TABLE IF NOT EXISTS LanAuditEvent (
    AuditID INTEGER PRIMARY KEY AUTOINCREMENT,OfficeID TEXT NOT NULL,DeviceID TEXT NOT NULL,ActorID TEXT NOT NULL,
    EventCode TEXT NOT NULL,EntityID TEXT,CreatedAtUtc TEXT NOT NULL
);
CREATE INDEX IF NOT EXISTS INX_LanAudit_Office_CreatedUtc ON LanAuditEvent(OfficeID,CreatedAtUtc);");
                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns null when the caller should go ahead, after writing a Started row. Returns the
        /// stored result when the operation already completed. Throws when the ID is reused with
        /// different data or is still being worked on.
        /// </summary>
        private ArchiveLanDataMutationResult BeginOrReplay(ArchiveLanDataRequestContext r, ArchiveLanDataOperationKind kind, string entityId, int expectedRevision, string payloadHash)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                using (SQLiteCommand command = connection.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "SELECT Status,DeviceID,ActorID,OperationKind,EntityID,ExpectedRevision,PayloadHash,StatusCode,ConflictID,RevisionNumber,CreatedAtUtc,CompletedAtUtc FROM LanMutationJournal WHERE OfficeID=@o AND OperationID=@op;";
                    command.Parameters.AddWithValue("@o", r.OfficeId);
                    command.Parameters.AddWithValue("@op", r.OperationId);
                    using (SQLiteDataReader reader = command.ExecuteReader())
                        if (reader.Read())
                        {
                            string status = S(reader["Status"]);
                            // Every identifying field must equal the stored one: device, actor,
                            // kind, entity, expected revision and payload hash. Any difference is
                            // treated as an unauthorized reuse of the operation ID, not as a new
                            // operation.
                            if (!string.Equals(S(reader["DeviceID"]), r.DeviceId, StringComparison.Ordinal))
                                throw new UnauthorizedAccessException("Operation identity belongs to another device.");
                            if (!string.Equals(S(reader["ActorID"]), r.SecurityContext.ActorId, StringComparison.Ordinal))
                                throw new UnauthorizedAccessException("Operation identity belongs to another actor.");
                            if (I(reader["OperationKind"]) != (int)kind)
                                throw new UnauthorizedAccessException("Operation identity already has a different type.");
                            if (!string.Equals(S(reader["EntityID"]), entityId, StringComparison.Ordinal))
                                throw new UnauthorizedAccessException("Operation identity belongs to another entity.");
                            if (I(reader["ExpectedRevision"]) != expectedRevision)
                                throw new UnauthorizedAccessException("Operation identity belongs to another expected revision.");
                            if (!string.Equals(S(reader["PayloadHash"]), payloadHash, StringComparison.Ordinal))
                                throw new UnauthorizedAccessException("Operation identity belongs to another payload.");
                            // A completed row is replayed as a duplicate. Applied and Conflict
                            // follow the stored status code, and ConflictId comes back as an empty
                            // string when none was stored, because S maps null to "".
                            if (status == "Completed")
                            {
                                transaction.Commit();
                                return new ArchiveLanDataMutationResult
                                {
                                    Applied = S(reader["StatusCode"]) != "RevisionConflict",
                                    DuplicateOperation = true,
                                    Conflict = S(reader["StatusCode"]) == "RevisionConflict",
                                    EntityId = S(reader["EntityID"]),
                                    RevisionNumber = I(reader["RevisionNumber"]),
                                    StatusCode = S(reader["StatusCode"]),
                                    ConflictId = S(reader["ConflictID"])
                                };
                            }
                            DateTime createdUtc;
                            DateTime.TryParse(S(reader["CreatedAtUtc"]), null, DateTimeStyles.RoundtripKind, out createdUtc);
                            // A Started row younger than two minutes counts as in progress. A
                            // Started row started at minute 0 blocks a retry at minute 1 but not
                            // at minute 3, and an Abandoned row never blocks.
                            if (status != "Abandoned" && createdUtc > DateTime.UtcNow.AddMinutes(-2))
                                throw new InvalidOperationException("Operation identity is already being processed.");
                        }
                }
                // This takes over an existing Abandoned or stale Started row as a fresh Started
                // row. When no row matched, a fresh Started row is inserted. RevisionNumber 0 and
                // a null CompletedAtUtc mean no result exists yet.
                if (Exec(connection, transaction, "UPDATE LanMutationJournal SET Status='Started',StatusCode='Started',RevisionNumber=0,CompletedAtUtc=NULL,CreatedAtUtc=@u WHERE OfficeID=@o AND OperationID=@op;",
                    P("@u", Utc()), P("@o", r.OfficeId), P("@op", r.OperationId)) == 0)
                    Exec(connection, transaction, "INSERT INTO LanMutationJournal (OfficeID,OperationID,DeviceID,ActorID,OperationKind,EntityID,ExpectedRevision,PayloadHash,Status,StatusCode,RevisionNumber,CreatedAtUtc) VALUES (@o,@op,@d,@a,@k,@e,@r,@p,'Started','Started',0,@u);",
                        P("@o", r.OfficeId), P("@op", r.OperationId), P("@d", r.DeviceId), P("@a", r.SecurityContext.ActorId), P("@k", (int)kind), P("@e", entityId), P("@r", expectedRevision), P("@p", payloadHash), P("@u", Utc()));
                transaction.Commit();
                return null;
            }
        }
        /// <summary>
        /// Exactly one journal row must change. Otherwise the method throws, because the write
        /// happened but its result could not be recorded for replay.
        /// </summary>
        private void Complete(ArchiveLanDataRequestContext r, ArchiveLanDataMutationResult result)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                if (Exec(connection, transaction, "UPDATE LanMutationJournal SET Status='Completed',RevisionNumber=@r,StatusCode=@s,ConflictID=@c,CompletedAtUtc=@u WHERE OfficeID=@o AND OperationID=@op;",
                    P("@r", result.RevisionNumber), P("@s", result.StatusCode), P("@c", result.ConflictId), P("@u", Utc()), P("@o", r.OfficeId), P("@op", r.OperationId)) != 1)
                    throw new InvalidOperationException("Could not return committed mutation identity.");
                transaction.Commit();
            }
        }
        /// <summary>
        /// Does not check the row count, so abandoning an operation with no journal row is a no-op.
        /// </summary>
        private void Abandon(ArchiveLanDataRequestContext r)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                Exec(connection, transaction, "UPDATE LanMutationJournal SET Status='Abandoned',StatusCode='Abandoned',RevisionNumber=0,CompletedAtUtc=@u WHERE OfficeID=@o AND OperationID=@op;",
                    P("@u", Utc()), P("@o", r.OfficeId), P("@op", r.OperationId));
                transaction.Commit();
            }
        }
        /// <summary>
        /// Writes the conflict with a null ResolvedAtUtc, which is what PendingConflicts counts.
        /// </summary>
        private string RecordConflict(ArchiveLanDataRequestContext r, string entity, int expected, int current)
        {
            string conflict = Guid.NewGuid().ToString("D");
            using (SQLiteConnection connection = Open())
            using (SQLiteTransaction transaction = connection.BeginTransaction())
            {
                Exec(connection, transaction, "INSERT INTO LanConflictRecord (ConflictID,OfficeID,EntityID,ExpectedRevision,CurrentRevision,IncomingActorID,DeviceID,DetectedAtUtc) VALUES (@c,@o,@e,@x,@n,@a,@d,@u);",
                    P("@c", conflict), P("@o", r.OfficeId), P("@e", entity), P("@x", expected), P("@n", current), P("@a", r.SecurityContext.ActorId), P("@d", r.DeviceId), P("@u", Utc()));
                transaction.Commit();
            }
            return conflict;
        }
        private int PendingConflicts(string office)
        {
            using (SQLiteConnection connection = Open())
            using (SQLiteCommand command = connection.CreateCommand())
            {
                command.CommandText = "SELECT COUNT(*) FROM LanConflictRecord WHERE OfficeID=@o AND ResolvedAtUtc IS NULL;";
                command.Parameters.AddWithValue("@o", office);
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Writes one audit row in its own transaction. Audit itself joins whatever connection and
        /// transaction the caller passes.
        /// </summary>
        private void AuditSimple(ArchiveLanDataRequestContext r, string code, string entity) { using (SQLiteConnection c = Open()) using (SQLiteTransaction t = c.BeginTransaction()) { Audit(c, t, r, code, entity); t.Commit(); } }
        private static void Audit(SQLiteConnection c, SQLiteTransaction t, ArchiveLanDataRequestContext r, string code, string entity)
        { Exec(c, t, "INSERT INTO LanAuditEvent (OfficeID,DeviceID,ActorID,EventCode,EntityID,CreatedAtUtc) VALUES (@o,@d,@a,@e,@en,@u);", P("@o", r.OfficeId), P("@d", r.DeviceId), P("@a", r.SecurityContext.ActorId), P("@e", code), P("@en", entity), P("@u", Utc())); }
        private static void EnsureColumn(SQLiteConnection c, SQLiteTransaction t, string table, string column, string definition)
        {
            bool exists = false;
            using (SQLiteCommand command = c.CreateCommand()) { command.Transaction = t; command.CommandText = "PRAGMA table_info(" + table + ");"; using (SQLiteDataReader r = command.ExecuteReader()) while (r.Read()) if (string.Equals(S(r["name"]), column, StringComparison.OrdinalIgnoreCase)) { exists = true; break; } }
            if (!exists) Exec(c, t, "ALTER TABLE " + table + " ADD COLUMN " + column + " " + definition + ";");
        }
        /// <summary>
        /// Hashes the document's identifying and descriptive fields. Fields not listed here are
        /// left out of duplicate and replay checks.
        /// </summary>
        private static string DocumentFingerprint(ArchiveDocument d) { return Fingerprint(d.Id, d.OfficeId, d.StableSabtId, d.CaseNumber, d.SequenceNumber, d.DocumentTypeCode, d.DocumentTypeVersion.ToString(CultureInfo.InvariantCulture), d.Title, d.DocumentDatePersian, d.CaseDatePersian); }
        private static string PersonFingerprint(ArchivePerson p) { return Fingerprint(p.Id, p.OfficeId, ((int)p.PersonType).ToString(CultureInfo.InvariantCulture), p.FirstName, p.LastName, p.CompanyName, p.NationalIdentifier, p.Phone); }
        /// <summary>
        /// Joins the values with the U+001F separator before hashing, so ("ab","c") and ("a","bc")
        /// differ. String.Join writes a null element as empty, so null and "" hash the same. The
        /// result is 64 lowercase hex characters of SHA-256.
        /// </summary>
        private static string Fingerprint(params string[] values) { using (SHA256 sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(string.Join("\u001F", values ?? new string[0])))).Replace("-", "").ToLowerInvariant(); } }
        /// <summary>
        /// Builds an applied result. DuplicateOperation and Conflict stay false until the caller
        /// sets them.
        /// </summary>
        private static ArchiveLanDataMutationResult Result(string id, int revision, string code) { return new ArchiveLanDataMutationResult { Applied = true, EntityId = id, RevisionNumber = revision, StatusCode = code }; }
        /// <summary>
        /// Returns the affected row count, which BeginOrReplay uses to choose between update and
        /// insert, and which Complete checks for exactly one.
        /// </summary>
        private static int Exec(SQLiteConnection c, SQLiteTransaction t, string sql, params SQLiteParameter[] p) { using (SQLiteCommand command = c.CreateCommand()) { command.Transaction = t; command.CommandText = sql; if (p != null) command.Parameters.AddRange(p); return command.ExecuteNonQuery(); } }
        /// <summary>
        /// Null values become DBNull, so C# nulls are stored as SQL NULL.
        /// </summary>
        private static SQLiteParameter P(string n, object v) { return new SQLiteParameter(n, v ?? DBNull.Value); }
        private static string S(object v) { return (v == null || v == DBNull.Value) ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); }
        private static int I(object v) { return (v == null || v == DBNull.Value) ? 0 : Convert.ToInt32(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// The round-trip "o" format keeps the UTC marker, which the RoundtripKind parses in this
        /// class read back as UTC.
        /// </summary>
        private static string Utc() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// The 200-character limit is checked before trimming, so padding counts toward it. The
        /// exception message is only the label passed in.
        /// </summary>
        private static string Required(string v, string n) { if (string.IsNullOrWhiteSpace(v) || v.Length > 200) throw new ArgumentException(n); return v.Trim(); }
    }

    /// <summary>
    /// Gates three service calls behind a local flag. Connect and Disconnect only flip that flag,
    /// and all other checks stay in the service.
    /// </summary>
    public sealed class ArchiveLanDataClient
    {
        private readonly ArchiveLanDataService _service;
        private bool _connected;

        public ArchiveLanDataClient(ArchiveLanDataService service)
        {
            if (service == null) throw new ArgumentNullException("service");
            _service = service;
        }

        public void Connect() { _connected = true; }
        public void Disconnect() { _connected = false; }
        public bool IsConnected { get { return _connected; } }

        public ArchiveLanDataMutationResult UpdateDraft(ArchiveLanDataRequestContext request, ArchiveDocument document, int expectedRevision)
        {
            DemandConnected();
            return _service.UpdateDraft(request, document, expectedRevision);
        }
        public ArchiveDocument GetDocument(ArchiveLanDataRequestContext request, string id) { DemandConnected(); return _service.GetDocument(request, id); }
        public ArchiveLanDataChangePage PollChanges(ArchiveLanDataRequestContext request, long cursor, int pageSize) { DemandConnected(); return _service.GetChangesSince(request, cursor, pageSize); }
        private void DemandConnected() { if (!_connected) throw new InvalidOperationException("LAN mode is not connected."); }
    }
}
