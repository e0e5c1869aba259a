/*
 * Keeps the LAN sync bookkeeping for one office in a SQLite file. It stores approved peer devices
 * with optional certificate thumbprints, an outbound queue of file pairs with retry backoff,
 * replay nonces, received pair parts, snapshot jobs and receipts, and an audit trail. Each public
 * method opens its own connection through Open and filters every query by the office id from the
 * security context. Most writes run in one transaction that also appends an audit row through
 * Audit before committing. Initialize, or InitializeMailbox which calls it, must run first so the
 * tables exist.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure {
    /// <summary>
    /// Holds only the resolved database path and the security context; no connection is kept
    /// between calls, since every method opens and disposes a fresh one.
    /// </summary>
    public sealed class ArchiveLanSyncStore {
        private readonly string _databasePath;
        private readonly ArchiveSecurityContext _context;
        public ArchiveLanSyncStore(string databasePath, ArchiveSecurityContext context) {
            if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentException("geçرText");
            if (context == null) throw new ArgumentNullException("context");
            // The path is made absolute once here, so a later change of the process working
            // directory does not move the database.
            _databasePath = Path.GetFullPath(databasePath);
            _context = context;
        }
        private SQLiteConnection Open() {
            // The connection is returned already open and the caller owns its disposal; pooling is
            // off and foreign keys are enabled per connection.
            var connection = new SQLiteConnection("Data Source=" + _databasePath + ";Version=3;Foreign Keys=True;Pooling=False;");
            connection.Open();
            using (var command = connection.CreateCommand()) {
                command.CommandText = "PRAGMA journal_mode=WAL;"; command.ExecuteNonQuery();
            }
            return connection;
        }
        public void Initialize() {
            _context.Demand(ArchivePermission.Read);
            // GetDirectoryName can return null or empty for a root path, hence the check before
            // creating the parent folder SQLite needs for a new file.
            string directory = Path.GetDirectoryName(_databasePath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                Exec(connection, transaction, "CREATE TABLE IF NOT EXISTS lan_devices(office_id TEXT NOT NULL,device_id TEXT NOT NULL,display_name TEXT NOT NULL,approved INTEGER NOT NULL DEFAULT 0,revoked INTEGER NOT NULL DEFAULT 0,approved_utc TEXT,approved_by TEXT,PRIMARY KEY(office_id,device_id));");
                // The certificate columns are added separately so a lan_devices table that already
                // exists without them gains them; on a brand-new table they are added right after
                // creation in the same transaction.
                AddColumnIfMissing(connection, transaction, "lan_devices", "certificate_thumbprint", "TEXT");
                AddColumnIfMissing(connection, transaction, "lan_devices", "certificate_not_after_utc", "TEXT");
                // UNIQUE(office_id,pair_id,recipient_device_id) is the key that EnqueuePair's
                // INSERT OR IGNORE, GetQueueItem and the failure and acknowledge updates all rely
                // on to find at most one row.
                Exec(connection, transaction, "CREATE TABLE IF NOT EXISTS lan_queue(queue_id TEXT PRIMARY KEY,office_id TEXT NOT NULL,pair_id TEXT NOT NULL,sender_device_id TEXT NOT NULL,recipient_device_id TEXT NOT NULL,final_path TEXT NOT NULL,backup_path TEXT NOT NULL,final_sha256 TEXT NOT NULL,backup_sha256 TEXT NOT NULL,state TEXT NOT NULL DEFAULT 'PC',attempts INTEGER NOT NULL DEFAULT 0,next_attempt_utc TEXT NOT NULL,last_error TEXT,created_utc TEXT NOT NULL,acknowledged_utc TEXT,UNIQUE(office_id,pair_id,recipient_device_id));");
                // The composite primary key is what lets TryRecordNonce detect a repeated nonce
                // from the same sender.
                Exec(connection, transaction, "CREATE TABLE IF NOT EXISTS lan_nonces(office_id TEXT NOT NULL,sender_device_id TEXT NOT NULL,nonce_hex TEXT NOT NULL,seen_utc TEXT NOT NULL,PRIMARY KEY(office_id,sender_device_id,nonce_hex));");
                // The primary key allows one stored part per kind per pair, which
                // RecordReceivedPart and the "count equals 2" completeness test depend on.
                Exec(connection, transaction, "CREATE TABLE IF NOT EXISTS lan_received_parts(office_id TEXT NOT NULL,pair_id TEXT NOT NULL,transfer_id TEXT NOT NULL,kind INTEGER NOT NULL,sender_device_id TEXT NOT NULL,sha256 TEXT NOT NULL,cipher_length INTEGER NOT NULL,sequence INTEGER NOT NULL,nonce_hex TEXT NOT NULL,stored_path TEXT NOT NULL,received_utc TEXT NOT NULL,PRIMARY KEY(office_id,pair_id,kind));");
                Exec(connection, transaction, "CREATE TABLE IF NOT EXISTS lan_audit(office_id TEXT NOT NULL,code TEXT NOT NULL,pair_id TEXT,actor TEXT,detail TEXT,created_utc TEXT NOT NULL);");
                // SQLite DDL is transactional, so if any statement above throws, none of the
                // tables or columns are committed.
                transaction.Commit();
            }
        }
        /// <summary>
        /// Upsert: an unknown device is inserted as approved, and an existing one, even a revoked
        /// one, is re-approved with its name replaced. The certificate columns are not touched on
        /// this path.
        /// </summary>
        public void ApproveDevice(string deviceId, string displayName) {
            _context.Demand(ArchivePermission.ManageRoles);
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                Exec(connection, transaction, "INSERT INTO lan_devices(office_id,device_id,display_name,approved,revoked,approved_utc,approved_by) VALUES(@o,@d,@n,1,0,@u,@a) ON CONFLICT(office_id,device_id) DO UPDATE SET display_name=@n,approved=1,revoked=0,approved_utc=@u,approved_by=@a;",
                    P("@o", _context.OfficeId), P("@d", Required(deviceId)), P("@n", (displayName ?? "").Trim()), P("@u", Utc()), P("@a", _context.ActorId));
                Audit(connection, transaction, "device.approved", null, deviceId);
                transaction.Commit();
            }
        }
        /// <summary>
        /// Same upsert as ApproveDevice, but it also stores a normalized thumbprint and expiry. The
        /// expiry check runs before the database is opened; for example, a notAfter four minutes
        /// from now fails with LAN_CERT_EXPIRED because it is within the five-minute margin.
        /// </summary>
        public void ApproveDeviceCertificate(string deviceId, string displayName, string certificateThumbprint, DateTime certificateNotAfterUtc) {
            _context.Demand(ArchivePermission.ManageRoles);
            string thumbprint = NormalizeThumbprint(certificateThumbprint);
            if (certificateNotAfterUtc.ToUniversalTime() <= DateTime.UtcNow.AddMinutes(5)) throw new ArgumentException("LAN_CERT_EXPIRED");
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                Exec(connection, transaction, "INSERT INTO lan_devices(office_id,device_id,display_name,approved,revoked,approved_utc,approved_by,certificate_thumbprint,certificate_not_after_utc) VALUES(@o,@d,@n,1,0,@u,@a,@t,@e) ON CONFLICT(office_id,device_id) DO UPDATE SET display_name=@n,approved=1,revoked=0,approved_utc=@u,approved_by=@a,certificate_thumbprint=@t,certificate_not_after_utc=@e;",
                    P("@o", _context.OfficeId), P("@d", Required(deviceId)), P("@n", (displayName ?? "").Trim()), P("@u", Utc()), P("@a", _context.ActorId), P("@t", thumbprint), P("@e", certificateNotAfterUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)));
                Audit(connection, transaction, "device.certificate.approved", null, "DEVICE=" + Required(deviceId) + " CERT=" + thumbprint);
                transaction.Commit();
            }
        }
        /// <summary>
        /// Clears approved, sets revoked, and reuses approved_utc and approved_by to record who
        /// revoked the device and when.
        /// </summary>
        public void RevokeDevice(string deviceId) {
            _context.Demand(ArchivePermission.ManageRoles);
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                // An affected-row count other than 1 means the device id is unknown for this
                // office; throwing before Commit discards the transaction, so no audit row is
                // written.
                if (Exec(connection, transaction, "UPDATE lan_devices SET revoked=1,approved=0,approved_utc=@u,approved_by=@a WHERE office_id=@o AND device_id=@d;", P("@u", Utc()), P("@a", _context.ActorId), P("@o", _context.OfficeId), P("@d", Required(deviceId))) != 1)
                    throw new InvalidOperationException("LAN_DEVICE_NOT_FOUND");
                Audit(connection, transaction, "device.revoked", null, deviceId);
                transaction.Commit();
            }
        }
        public bool IsDeviceApproved(string deviceId) {
            _context.Demand(ArchivePermission.Read);
            using (var connection = Open()) using (var command = connection.CreateCommand()) {
                // approved&(1-revoked) evaluates to 1 only when approved is 1 and revoked is 0.
                command.CommandText = "SELECT approved&(1-revoked) FROM lan_devices WHERE office_id=@o AND device_id=@d;";
                command.Parameters.Add(P("@o", _context.OfficeId)); command.Parameters.Add(P("@d", Required(deviceId)));
                // For an unknown device ExecuteScalar returns null, Convert.ToInt32(null) yields
                // 0, and the result is false.
                return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;
            }
        }
        public bool IsDeviceCertificateApproved(string deviceId, string certificateThumbprint, DateTime utcNow) {
            _context.Demand(ArchivePermission.Read);
            // The presented thumbprint is normalized the same way as at approval, so spaces,
            // dashes and letter case do not matter; a malformed thumbprint throws rather than
            // returning false.
            string thumbprint = NormalizeThumbprint(certificateThumbprint);
            using (var connection = Open()) using (var command = connection.CreateCommand()) {
                command.CommandText = "SELECT certificate_not_after_utc FROM lan_devices WHERE office_id=@o AND device_id=@d AND approved=1 AND revoked=0 AND certificate_thumbprint=@t;";
                command.Parameters.Add(P("@o", _context.OfficeId)); command.Parameters.Add(P("@d", Required(deviceId))); command.Parameters.Add(P("@t", thumbprint));
                object value = command.ExecuteScalar();
                // Devices approved through ApproveDevice have no stored expiry, so they never pass
                // this certificate check.
                if (value == null || value == DBNull.Value || string.IsNullOrWhiteSpace(S(value))) return false;
                DateTime expires;
                // An expiry that cannot be parsed gives false. The comparison is strict, so an
                // expiry equal to utcNow counts as expired.
                return DateTime.TryParse(S(value), null, DateTimeStyles.RoundtripKind, out expires) && expires.ToUniversalTime() > utcNow.ToUniversalTime();
            }
        }
        /// <summary>
        /// Returns null for an unknown device. Unlike IsDeviceApproved, it also returns revoked or
        /// unapproved devices, leaving the flags for the caller to check.
        /// </summary>
        public ArchiveLanDeviceIdentity GetDeviceIdentity(string deviceId) {
            _context.Demand(ArchivePermission.Read);
            using (var connection = Open()) using (var command = connection.CreateCommand()) {
                command.CommandText = "SELECT device_id,display_name,certificate_thumbprint,certificate_not_after_utc,approved,revoked FROM lan_devices WHERE office_id=@o AND device_id=@d;";
                command.Parameters.Add(P("@o", _context.OfficeId)); command.Parameters.Add(P("@d", Required(deviceId)));
                using (var reader = command.ExecuteReader()) {
                    if (!reader.Read()) return null;
                    DateTime notAfter = DateTime.MinValue;
                    // When there is no certificate, S returns "" and TryParse fails, which leaves
                    // notAfter at DateTime.MinValue.
                    DateTime.TryParse(S(reader["certificate_not_after_utc"]), null, DateTimeStyles.RoundtripKind, out notAfter);
                    return new ArchiveLanDeviceIdentity {
                        OfficeId = _context.OfficeId,
                        DeviceId = S(reader["device_id"]),
                        DisplayName = S(reader["display_name"]),
                        CertificateThumbprint = S(reader["certificate_thumbprint"]),
                        CertificateNotAfterUtc = notAfter,
                        Approved = Convert.ToInt32(reader["approved"], CultureInfo.InvariantCulture) == 1,
                        Revoked = Convert.ToInt32(reader["revoked"], CultureInfo.InvariantCulture) == 1
                    };
                }
            }
        }
        /// <summary>
        /// Both files must exist; each is hashed with SHA-256 and stored by absolute path. After
        /// the commit, the row is re-read through GetQueueItem on a new connection.
        /// </summary>
        public ArchiveLanQueueItem EnqueuePair(string pairId, string sender, string recipient, string finalPath, string backupPath) {
            _context.Demand(ArchivePermission.ManageFiles);
            if (!File.Exists(finalPath) || !File.Exists(backupPath)) throw new FileNotFoundException("PAIR_FILE_MISSING");
            // The generated id is used only if the insert below actually adds a row.
            string id = Guid.NewGuid().ToString("N");
            string now = Utc();
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                // If this pair and recipient are already queued, INSERT OR IGNORE keeps the
                // existing row with its id, hashes, state and attempts. The caller then gets that
                // older row back, although an audit row is still written.
                Exec(connection, transaction, "INSERT OR IGNORE INTO lan_queue(queue_id,office_id,pair_id,sender_device_id,recipient_device_id,final_path,backup_path,final_sha256,backup_sha256,next_attempt_utc,created_utc) VALUES(@q,@o,@p,@s,@r,@f,@b,@fh,@bh,@u,@u);",
                    P("@q", id), P("@o", _context.OfficeId), P("@p", Required(pairId)), P("@s", Required(sender)), P("@r", Required(recipient)), P("@f", Path.GetFullPath(finalPath)), P("@b", Path.GetFullPath(backupPath)), P("@fh", ArchiveLanFileHash.Sha256File(finalPath)), P("@bh", ArchiveLanFileHash.Sha256File(backupPath)), P("@u", now));
                Audit(connection, transaction, "queue.enqueued", pairId, null); transaction.Commit();
            }
            return GetQueueItem(pairId, recipient);
        }
        public ArchiveLanQueueItem GetQueueItem(string pairId, string recipient) {
            _context.Demand(ArchivePermission.Read);
            using (var connection = Open()) using (var command = connection.CreateCommand()) {
                command.CommandText = "SELECT * FROM lan_queue WHERE office_id=@o AND pair_id=@p AND recipient_device_id=@r;";
                command.Parameters.Add(P("@o", _context.OfficeId)); command.Parameters.Add(P("@p", Required(pairId))); command.Parameters.Add(P("@r", Required(recipient)));
                // NextAttemptUtc uses DateTime.Parse, which throws on a malformed value; rows
                // written by this class store it in "o" format. last_error, created_utc and
                // acknowledged_utc are not copied into the item.
                using (var r = command.ExecuteReader()) { if (!r.Read()) return null; return new ArchiveLanQueueItem { QueueId = S(r["queue_id"]), OfficeId = S(r["office_id"]), PairId = S(r["pair_id"]), SenderDeviceId = S(r["sender_device_id"]), RecipientDeviceId = S(r["recipient_device_id"]), FinalPath = S(r["final_path"]), BackupPath = S(r["backup_path"]), FinalSha256 = S(r["final_sha256"]), BackupSha256 = S(r["backup_sha256"]), State = S(r["state"]), Attempts = Convert.ToInt32(r["attempts"], CultureInfo.InvariantCulture), NextAttemptUtc = DateTime.Parse(S(r["next_attempt_utc"]), null, DateTimeStyles.RoundtripKind) }; }
            }
        }
        /// <summary>
        /// Counts every queue row for the office whose state is not 'RS', whether or not its next
        /// attempt is due yet.
        /// </summary>
        public int PendingCount() { using (var c = Open()) using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(1) FROM lan_queue WHERE office_id=@o AND state<>'RS';"; cmd.Parameters.Add(P("@o", _context.OfficeId)); return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Reads the current attempt count, increments it, and pushes next_attempt_utc out by an
        /// exponential delay, all inside one transaction together with the audit row.
        /// </summary>
        public void RecordQueueFailure(string pairId, string recipient, string error, DateTime utcNow) {
            _context.Demand(ArchivePermission.ManageFiles);
            using (var connection = Open()) using (var tx = connection.BeginTransaction()) {
                int attempts;
                using (var command = connection.CreateCommand()) {
                    command.Transaction = tx;
                    command.CommandText = "SELECT attempts FROM lan_queue WHERE office_id=@o AND pair_id=@p AND recipient_device_id=@r;";
                    // pairId and recipient are used as given, without Required, so they must match
                    // the trimmed values stored at enqueue exactly.
                    command.Parameters.Add(P("@o", _context.OfficeId)); command.Parameters.Add(P("@p", pairId)); command.Parameters.Add(P("@r", recipient));
                    // ExecuteScalar returns null when no queue row matches, which is reported as
                    // LAN_QUEUE_MISSING.
                    object value = command.ExecuteScalar(); if (value == null) throw new InvalidOperationException("LAN_QUEUE_MISSING"); attempts = Convert.ToInt32(value, CultureInfo.InvariantCulture) + 1;
                }
                // delay = 5·2^min(attempts,10) seconds, capped at 3600. Examples: attempts 1 gives
                // 10 s, 3 gives 40 s and 9 gives 2560 s; 10 gives 5120 s, which is capped to 3600,
                // and every later attempt stays at 3600.
                double delaySeconds = Math.Min(3600, Math.Pow(2, Math.Min(attempts, 10)) * 5);
                // The CASE keeps a row already in 'RS' (the state MarkPairAcknowledged sets) in
                // that state, so a late failure report does not reopen it. Any other state is set
                // back to 'PC'.
                Exec(connection, tx, "UPDATE lan_queue SET attempts=@a,next_attempt_utc=@n,last_error=@e,state=CASE WHEN state='RS' THEN 'RS' ELSE 'PC' END WHERE office_id=@o AND pair_id=@p AND recipient_device_id=@r;", P("@a", attempts), P("@n", utcNow.ToUniversalTime().AddSeconds(delaySeconds).ToString("o", CultureInfo.InvariantCulture)), P("@e", SanitizeError(error)), P("@u", Utc()), P("@o", _context.OfficeId), P("@p", pairId), P("@r", recipient));
                Audit(connection, tx, "retry.scheduled", pairId, "attempt=" + attempts.ToString(CultureInfo.InvariantCulture));
                tx.Commit();
            }
        }
        /// <summary>
        /// Newlines become spaces and the text is cut to 200 characters, so last_error stays one
        /// line. For example, a 250-character message keeps its first 200 characters.
        /// </summary>
        private static string SanitizeError(string value) {
            string safe = (value ?? "").Replace("\r", " ").Replace("\n", " ");
            return safe.Length <= 200 ? safe : safe.Substring(0, 200);
        }
        /// <summary>
        /// Removes spaces and dashes, upper-cases the text, then requires 40 to 128 hex digits.
        /// Other separators such as colons are not removed, so a colon-separated thumbprint is
        /// rejected.
        /// </summary>
        private static string NormalizeThumbprint(string value) {
            string text = (value ?? "").Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
            if (text.Length < 40 || text.Length > 128) throw new ArgumentException("LAN_CERT_THUMBPRINT_INVALID");
            for (int i = 0; i < text.Length; i++) if (!Uri.IsHexDigit(text[i])) throw new ArgumentException("LAN_CERT_THUMBPRINT_INVALID");
            return text;
        }
        /// <summary>
        /// Sets state 'RS' and stamps acknowledged_utc. Acknowledging an already acknowledged row
        /// still matches one row and only refreshes the timestamp.
        /// </summary>
        public void MarkPairAcknowledged(string pairId, string recipient) {
            _context.Demand(ArchivePermission.ManageFiles);
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                // Zero affected rows means no queue entry exists for this pair and recipient;
                // throwing before Commit discards the transaction.
                if (Exec(connection, transaction, "UPDATE lan_queue SET state='RS',acknowledged_utc=@u WHERE office_id=@o AND pair_id=@p AND recipient_device_id=@r;", P("@u", Utc()), P("@o", _context.OfficeId), P("@p", pairId), P("@r", recipient)) != 1)
                    throw new InvalidOperationException("LAN_QUEUE_MISSING");
                Audit(connection, transaction, "pair.acknowledged", pairId, null);
                transaction.Commit();
            }
        }
        /// <summary>
        /// Returns true only when a part of this kind is stored with the same hash, compared
        /// case-insensitively; a stored part with a different hash returns false. The out parameter
        /// reports whether the pair already holds two parts.
        /// </summary>
        public bool HasReceivedPart(string pairId, ArchiveLanFileKind kind, string sha256, out bool pairComplete) {
            using (var connection = Open()) using (var command = connection.CreateCommand()) {
                command.CommandText = "SELECT sha256 FROM lan_received_parts WHERE office_id=@o AND pair_id=@p AND kind=@k;";
                command.Parameters.Add(P("@o", _context.OfficeId)); command.Parameters.Add(P("@p", pairId)); command.Parameters.Add(P("@k", (int)kind));
                object value = command.ExecuteScalar();
                // The count is taken even when no part of this kind exists, so pairComplete is
                // always assigned.
                pairComplete = ReceivedPartCount(connection, pairId) == 2;
                return value != null && value != DBNull.Value && string.Equals(S(value), sha256, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Returns true the first time this office sees a given sender and nonce, and false on any
        /// repeat. A repeat makes INSERT OR IGNORE affect 0 rows because of the primary key.
        /// </summary>
        public bool TryRecordNonce(string sender, string nonceHex) {
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                int inserted = Exec(connection, transaction, "INSERT OR IGNORE INTO lan_nonces(office_id,sender_device_id,nonce_hex,seen_utc) VALUES(@o,@s,@n,@u);", P("@o", _context.OfficeId), P("@s", sender), P("@n", nonceHex), P("@u", Utc()));
                transaction.Commit();
                return inserted == 1;
            }
        }
        /// <summary>
        /// Refuses a second part of the same kind for a pair, inserts the part, and returns whether
        /// the pair now holds two parts.
        /// </summary>
        public bool RecordReceivedPart(ArchiveLanPacket packet, string relativePath) {
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                int exists;
                using (var command = connection.CreateCommand()) {
                    command.Transaction = transaction;
                    command.CommandText = "SELECT COUNT(1) FROM lan_received_parts WHERE office_id=@o AND pair_id=@p AND kind=@k;";
                    command.Parameters.Add(P("@o", _context.OfficeId)); command.Parameters.Add(P("@p", packet.PairId)); command.Parameters.Add(P("@k", (int)packet.Kind));
                    exists = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                // The explicit count gives a named PART_KIND_DUPLICATE error instead of a
                // primary-key constraint failure from the insert.
                if (exists != 0) throw new InvalidDataException("PART_KIND_DUPLICATE");
                // The nonce is stored as lowercase hex without dashes, and cipher_length is taken
                // from the payload byte length.
                Exec(connection, transaction, "INSERT INTO lan_received_parts(office_id,pair_id,transfer_id,kind,sender_device_id,sha256,cipher_length,sequence,nonce_hex,stored_path,received_utc) VALUES(@o,@p,@t,@k,@s,@h,@l,@q,@g,@r,@u);",
                    P("@o", _context.OfficeId), P("@p", packet.PairId), P("@t", packet.TransferId), P("@k", (int)packet.Kind), P("@s", packet.SenderDeviceId), P("@h", packet.Sha256), P("@l", packet.Payload.Length), P("@q", packet.Sequence), P("@g", BitConverter.ToString(packet.Nonce).Replace("-", "").ToLowerInvariant()), P("@r", relativePath), P("@u", Utc()));
                // The count runs inside the same transaction, so it already includes the row just
                // inserted.
                bool complete = ReceivedPartCount(connection, packet.PairId) == 2;
                // The audit code records whether this part completed the pair or was the first of
                // the two.
                Audit(connection, transaction, complete ? "pair.received" : "part.received", packet.PairId, packet.Kind.ToString());
                transaction.Commit();
                return complete;
            }
        }
        /// <summary>
        /// Counts a pair's parts of any kind; because the primary key allows one row per kind, 2
        /// means two distinct kinds are stored.
        /// </summary>
        private int ReceivedPartCount(SQLiteConnection c, string pairId) { using (var cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(1) FROM lan_received_parts WHERE office_id=@o AND pair_id=@p;"; cmd.Parameters.Add(P("@o", _context.OfficeId)); cmd.Parameters.Add(P("@p", pairId)); return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Writes through the caller's transaction, so the audit row commits or rolls back together
        /// with the change it describes. A null pair or detail is stored as SQL NULL.
        /// </summary>
        private void Audit(SQLiteConnection c, SQLiteTransaction t, string code, string pair, string detail) { Exec(c, t, "INSERT INTO lan_audit(office_id,code,pair_id,actor,detail,created_utc) VALUES(@o,@c,@p,@a,@d,@u);", P("@o", _context.OfficeId), P("@c", code), P("@p", pair == null ? DBNull.Value : pair), P("@a", _context.ActorId), P("@u", Utc()), P("@d", detail == null ? DBNull.Value : detail)); }
        /// <summary>
        /// Returns ExecuteNonQuery's affected-row count, which callers compare with 1 to detect
        /// missing rows.
        /// </summary>
        private static int Exec(SQLiteConnection c, SQLiteTransaction t, string sql, params SQLiteParameter[] p) { using (var cmd = c.CreateCommand()) { cmd.Transaction = t; cmd.CommandText = sql; if (p != null) cmd.Parameters.AddRange(p); return cmd.ExecuteNonQuery(); } }
        private static void AddColumnIfMissing(SQLiteConnection c, SQLiteTransaction t, string table, string column, string type) {
            using (var cmd = c.CreateCommand()) { cmd.Transaction = t; cmd.CommandText = "PRAGMA table_info(" + table + ");"; using (var r = cmd.ExecuteReader()) while (r.Read()) if (string.Equals(S(r["name"]), column, StringComparison.OrdinalIgnoreCase)) return; }
            Exec(c, t, "ALTER TABLE " + table + " ADD COLUMN " + column + " " + type + ";");
        }
        /// <summary>
        /// A null value becomes DBNull so SQLite stores NULL instead of failing to bind the
        /// parameter.
        /// </summary>
        private static SQLiteParameter P(string n, object v) { return new SQLiteParameter(n, v ?? DBNull.Value); }
        /// <summary>
        /// NULL and missing values read as "", so callers test for an empty string rather than
        /// null.
        /// </summary>
        private static string S(object v) { return v == null || v == DBNull.Value ? "" : Convert.ToString(v, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Rejects null, blank, or longer than 200 characters. The length is checked before
        /// trimming, and the trimmed value is returned.
        /// </summary>
        private static string Required(string v) { if (string.IsNullOrWhiteSpace(v) || v.Length > 200) throw new ArgumentException("LAN_INVALID_IDENTIFIER"); return v.Trim(); }
        private static string Utc() { return DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Runs Initialize first, then creates the two snapshot tables in a second transaction,
        /// with both CREATE statements sent in one command.
        /// </summary>
        public void InitializeMailbox() {
            Initialize();
            using (var connection = Open()) using (var transaction = connection.BeginTransaction()) {
                Exec(connection, transaction, "CREATE TABLE IF NOT EXISTS lan_snapshot_jobs(id TEXT PRIMARY KEY,office_id TEXT NOT NULL,sender_device_id TEXT NOT NULL,recipient_device_id TEXT NOT NULL,revision TEXT NOT NULL,sha256 TEXT NOT NULL,size INTEGER NOT NULL,final_path TEXT NOT NULL,state TEXT NOT NULL DEFAULT 'PC',attempts INTEGER NOT NULL DEFAULT 0,next_attempt_utc TEXT NOT NULL,last_error TEXT,created_utc TEXT NOT NULL,updated_utc TEXT NOT NULL,UNIQUE(office_id,sender_device_id,recipient_device_id,revision));CREATE TABLE IF NOT EXISTS lan_snapshot_receipts(office_id TEXT NOT NULL,id TEXT NOT NULL,sender_device_id TEXT NOT NULL,primary_file TEXT NOT NULL,revision TEXT NOT NULL,sha256 TEXT NOT NULL,directory TEXT NOT NULL,received_utc TEXT NOT NULL,PRIMARY KEY(office_id,id,sender_device_id));");
                transaction.Commit();
            }
        }

        /// <summary>
        /// True when any job row exists for this sender, recipient and revision, whatever its
        /// state.
        /// </summary>
        public bool HasSnapshotRevision(string sender,string recipient,string revision){using(var c=Open()) using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT COUNT(1) FROM lan_snapshot_jobs WHERE office_id=@o AND sender_device_id=@s AND recipient_device_id=@r AND revision=@v;";cmd.Parameters.Add(P("@o",_context.OfficeId));cmd.Parameters.Add(P("@s",sender));cmd.Parameters.Add(P("@r",recipient));cmd.Parameters.Add(P("@v",revision));return Convert.ToInt32(cmd.ExecuteScalar())>0;}}

        public void EnqueueSnapshot(ArchiveLanSnapshotJob job) {
            _context.Demand(ArchivePermission.ManageFiles);
            // Throws for a job from another office, a job addressed to its own sender, or a
            // missing snapshot file.
            if (job.OfficeId != _context.OfficeId || job.Sender == job.Recipient || !File.Exists(job.Path)) throw new UnauthorizedAccessException("LAN_SNAPSHOT_INVALID");
            using (var c = Open()) using (var t = c.BeginTransaction()) {
                // Because of UNIQUE(office,sender,recipient,revision), re-enqueueing the same
                // revision keeps the original row and ignores the new id.
                Exec(c,t,"INSERT OR IGNORE INTO lan_snapshot_jobs(id,office_id,sender_device_id,recipient_device_id,revision,sha256,size,final_path,next_attempt_utc,created_utc,updated_utc) VALUES(@i,@o,@s,@r,@v,@h,@z,@p,@u,@u,@u);",P("@i",job.Id),P("@o",job.OfficeId),P("@s",job.Sender),P("@r",job.Recipient),P("@v",job.Revision),P("@h",job.Sha256),P("@z",job.Size),P("@p",job.Path),P("@u",Utc()));
                Audit(c,t,"snapshot.enqueued",job.Id,"RODO UNREADABLE SNAPSHOT -> " + job.Sender);t.Commit();}
        }
        public IList<ArchiveLanSnapshotJob> PendingSnapshots(bool force){var list=new List<ArchiveLanSnapshotJob>();using(var c=Open())using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT * FROM lan_snapshot_jobs WHERE office_id=@o AND state<>'RS'"+(force?"":" AND next_attempt_utc<=@u")+" ORDER BY created_utc;";cmd.Parameters.Add(P("@o",_context.OfficeId));if(!force)cmd.Parameters.Add(P("@u",Utc()));using(var r=cmd.ExecuteReader())while(r.Read())list.Add(new ArchiveLanSnapshotJob{Id=S(r["id"]),OfficeId=_context.OfficeId,Sender=S(r["sender_device_id"]),Recipient=S(r["recipient_device_id"]),Revision=S(r["revision"]),Sha256=S(r["sha256"]),Size=Convert.ToInt64(r["size"]),Path=S(r["final_path"]),State=S(r["state"]),Attempts=Convert.ToInt32(r["attempts"]),Error=S(r["last_error"]),UpdatedUtc=S(r["updated_utc"])});}return list;}
        /// <summary>
        /// The attempt count comes from the passed job, not from the database. The delay is
        /// 3·2^min(n,6) seconds, capped at 120: n=1 gives 6 s, n=5 gives 96 s, and n=6 gives 192 s,
        /// capped to 120. The state is left unchanged and no audit row is written.
        /// </summary>
        public void SnapshotFailed(ArchiveLanSnapshotJob job,string error){int n=job.Attempts+1;using(var c=Open())using(var t=c.BeginTransaction()){Exec(c,t,"UPDATE lan_snapshot_jobs SET attempts=@a,next_attempt_utc=@n,last_error=@e,updated_utc=@u WHERE office_id=@o AND id=@i;",P("@a",n),P("@n",DateTime.UtcNow.AddSeconds(Math.Min(120,Math.Pow(2,Math.Min(n,6))*3)).ToString("o",CultureInfo.InvariantCulture)),P("@e",SanitizeError(error)),P("@u",Utc()),P("@o",_context.OfficeId),P("@i",job.Id));t.Commit();}}
        /// <summary>
        /// Marks the job done only when id, hash, sender, and the receipt's Primary (compared with
        /// recipient_device_id) all match. Any other affected-row count throws, so nothing commits.
        /// </summary>
        public void SnapshotAcknowledged(ArchiveLanSnapshotReceipt receipt){using(var c=Open())using(var t=c.BeginTransaction()){if(Exec(c,t,"UPDATE lan_snapshot_jobs SET state='RS',updated_utc=@u WHERE office_id=@o AND id=@i AND sha256=@h AND sender_device_id=@s AND recipient_device_id=@r;",P("@u",Utc()),P("@o",_context.OfficeId),P("@i",receipt.Id),P("@h",receipt.Sha256),P("@s",receipt.Sender),P("@r",receipt.Primary))!=1)throw new InvalidDataException("RODO SNAPSHOT ACK CORRELATION FAILED");Audit(c,t,"snapshot.acked",receipt.Id,null);t.Commit();}}
        /// <summary>
        /// Returns null when no receipt exists for this sender and id.
        /// </summary>
        public ArchiveLanSnapshotReceipt ReceivedSnapshot(string sender,string id){using(var c=Open())using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT * FROM lan_snapshot_receipts WHERE office_id=@o AND sender_device_id=@s AND id=@i;";cmd.Parameters.Add(P("@o",_context.OfficeId));cmd.Parameters.Add(P("@s",sender));cmd.Parameters.Add(P("@i",id));using(var r=cmd.ExecuteReader())return r.Read()?ReadReceipt(r):null;}}
        private ArchiveLanSnapshotReceipt ReadReceipt(SQLiteDataReader r){return new ArchiveLanSnapshotReceipt{OfficeId=_context.OfficeId,Id=S(r["id"]),Sender=S(r["sender_device_id"]),Primary=S(r["primary_file"]),Revision=S(r["revision"]),Sha256=S(r["sha256"]),Directory=S(r["directory"]),ReceivedUtc=S(r["received_utc"])};}
        /// <summary>
        /// Requires Restore permission, the same office, and a file named advanced-archive.sqlite
        /// inside the receipt directory. INSERT OR REPLACE then overwrites any earlier receipt with
        /// the same office, id and sender, keeping the receipt's own ReceivedUtc.
        /// </summary>
        public void CommitReceivedSnapshot(ArchiveLanSnapshotReceipt receipt){_context.Demand(ArchivePermission.Restore);if(receipt.OfficeId!=_context.OfficeId||!File.Exists(Path.Combine(receipt.Directory,"advanced-archive.sqlite")))throw new InvalidDataException("MISSING OR UNVERIFIED RODO PRIMARY");using(var c=Open())using(var t=c.BeginTransaction()){Exec(c,t,"INSERT OR REPLACE INTO lan_snapshot_receipts(office_id,id,sender_device_id,primary_file,revision,sha256,directory,received_utc) VALUES(@o,@i,@s,@p,@v,@h,@d,@u);",P("@o",_context.OfficeId),P("@i",receipt.Id),P("@s",receipt.Sender),P("@p",receipt.Primary),P("@v",receipt.Revision),P("@h",receipt.Sha256),P("@d",receipt.Directory),P("@u",receipt.ReceivedUtc));Audit(c,t,"snapshot.committed",receipt.Id,"RODO UNREADABLE SNAPSHOT -> "+receipt.Sender);t.Commit();}}
        /// <summary>
        /// Returns every receipt, grouped by sender with the newest first in each group, so the
        /// first row for each sender is its latest.
        /// </summary>
        public IList<ArchiveLanSnapshotReceipt> LatestReceivedSnapshots(){var list=new List<ArchiveLanSnapshotReceipt>();using(var c=Open())using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT * FROM lan_snapshot_receipts WHERE office_id=@o ORDER BY sender_device_id, received_utc DESC;";cmd.Parameters.Add(P("@o",_context.OfficeId));using(var r=cmd.ExecuteReader())while(r.Read())list.Add(ReadReceipt(r));}return list;}
        /// <summary>
        /// Produces one "sender:count" line per sender, sorted by sender and joined with
        /// Environment.NewLine; with no receipts it returns an empty string.
        /// </summary>
        public string SnapshotSummary(){using(var c=Open())using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT sender_device_id, COUNT(1) FROM lan_snapshot_receipts WHERE office_id=@o GROUP BY sender_device_id ORDER BY sender_device_id;";cmd.Parameters.Add(P("@o",_context.OfficeId));var values=new List<string>();using(var r=cmd.ExecuteReader())while(r.Read())values.Add(r.GetString(0)+":"+r.GetInt32(1));return string.Join(Environment.NewLine,values.ToArray());}}
    }
}
