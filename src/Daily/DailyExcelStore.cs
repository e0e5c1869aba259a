using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace talrorix
{
    /// <summary>One row of the office's daily Excel report, kept by its unique code (Id).</summary>
    public sealed class DailyExcelRecord
    {
        public string Id { get; set; }
        public string DocumentCode { get; set; }
        public string OfficeCode { get; set; }
        public string Sequence { get; set; }
        public string DocumentDate { get; set; }
        public string CaseNumber { get; set; }
        public string Title { get; set; }
        /// <summary>ComputeHash of Fields, taken when the row was read.</summary>
        public string SourceHash { get; set; }
        /// <summary>The row's cells, one per daily Excel header.</summary>
        public string[] Fields { get; set; }

        /// <summary>
        /// Lower-case hex SHA-256 of the cells, each written as its UTF-8 length and bytes, so that
        /// moving text from one cell to the next changes the hash.
        /// </summary>
        public static string ComputeHash(string[] fields)
        {
            using (var sha = SHA256.Create())
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8))
            {
                foreach (string field in fields ?? new string[0])
                {
                    writer.Write(field != null);
                    writer.Write(field ?? string.Empty);
                }
                writer.Flush();
                var hex = new StringBuilder(64);
                foreach (byte b in sha.ComputeHash(buffer.ToArray())) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }

    public sealed class DailyExcelImportStats
    {
        public int NewCount { get; set; }
        public int Conflicts { get; set; }
        public int Unchanged { get; set; }
    }

    /// <summary>
    /// The daily Excel records of one archive root in a SQLite file. Every call opens and closes
    /// its own connection (no pooling), so the file is free to be moved once a call returns.
    /// </summary>
    public sealed class DailyExcelStore
    {
        private readonly string _databasePath;

        public DailyExcelStore(string root) : this(root, DatabasePath(root)) { }

        public DailyExcelStore(string root, string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath)) throw new ArgumentNullException(nameof(databasePath));
            _databasePath = databasePath;
        }

        /// <summary>Where the daily Excel database of an archive root lives.</summary>
        public static string DatabasePath(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentNullException(nameof(root));
            return Path.Combine(root, "daily-excel", "daily-excel.sqlite");
        }

        /// <summary>All records in the order they were imported; empty when no database exists yet.</summary>
        public List<DailyExcelRecord> LoadAll()
        {
            var records = new List<DailyExcelRecord>();
            // A missing database is not created by reading: its absence is what the restore
            // screens check for.
            if (!File.Exists(_databasePath)) return records;
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            using (var connection = Open())
            using (var command = new SQLiteCommand("SELECT id, document_code, office_code, sequence, document_date, case_number, title, source_hash, fields FROM daily_excel ORDER BY rowid", connection))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    records.Add(new DailyExcelRecord
                    {
                        Id = reader.GetString(0),
                        DocumentCode = Text(reader, 1),
                        OfficeCode = Text(reader, 2),
                        Sequence = Text(reader, 3),
                        DocumentDate = Text(reader, 4),
                        CaseNumber = Text(reader, 5),
                        Title = Text(reader, 6),
                        SourceHash = Text(reader, 7),
                        Fields = json.Deserialize<string[]>(Text(reader, 8))
                    });
                }
            }
            return records;
        }

        /// <summary>
        /// Adds records whose Id is new. A record already stored with the same SourceHash counts
        /// as unchanged; one with another hash is a conflict and the stored row is kept.
        /// </summary>
        public DailyExcelImportStats Import(IEnumerable<DailyExcelRecord> records)
        {
            if (records == null) throw new ArgumentNullException(nameof(records));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_databasePath)));
            var stats = new DailyExcelImportStats();
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            using (var connection = Open())
            {
                using (var create = new SQLiteCommand("CREATE TABLE IF NOT EXISTS daily_excel (id TEXT PRIMARY KEY NOT NULL, document_code TEXT, office_code TEXT, sequence TEXT, document_date TEXT, case_number TEXT, title TEXT, source_hash TEXT NOT NULL, fields TEXT NOT NULL)", connection))
                    create.ExecuteNonQuery();
                using (var transaction = connection.BeginTransaction())
                {
                    foreach (var record in records)
                    {
                        if (record == null || string.IsNullOrWhiteSpace(record.Id)) throw new InvalidDataException("ردیف اکسل روزانه شناسه یکتا ندارد.");
                        object stored;
                        using (var find = new SQLiteCommand("SELECT source_hash FROM daily_excel WHERE id = @id", connection, transaction))
                        {
                            find.Parameters.AddWithValue("@id", record.Id);
                            stored = find.ExecuteScalar();
                        }
                        if (stored != null && stored != DBNull.Value)
                        {
                            if (string.Equals((string)stored, record.SourceHash, StringComparison.Ordinal)) stats.Unchanged++;
                            else stats.Conflicts++;
                            continue;
                        }
                        using (var insert = new SQLiteCommand("INSERT INTO daily_excel (id, document_code, office_code, sequence, document_date, case_number, title, source_hash, fields) VALUES (@id, @code, @office, @sequence, @date, @case, @title, @hash, @fields)", connection, transaction))
                        {
                            insert.Parameters.AddWithValue("@id", record.Id);
                            insert.Parameters.AddWithValue("@code", (object)record.DocumentCode ?? DBNull.Value);
                            insert.Parameters.AddWithValue("@office", (object)record.OfficeCode ?? DBNull.Value);
                            insert.Parameters.AddWithValue("@sequence", (object)record.Sequence ?? DBNull.Value);
                            insert.Parameters.AddWithValue("@date", (object)record.DocumentDate ?? DBNull.Value);
                            insert.Parameters.AddWithValue("@case", (object)record.CaseNumber ?? DBNull.Value);
                            insert.Parameters.AddWithValue("@title", (object)record.Title ?? DBNull.Value);
                            insert.Parameters.AddWithValue("@hash", record.SourceHash ?? string.Empty);
                            insert.Parameters.AddWithValue("@fields", json.Serialize(record.Fields ?? new string[0]));
                            insert.ExecuteNonQuery();
                        }
                        stats.NewCount++;
                    }
                    transaction.Commit();
                }
            }
            return stats;
        }

        private SQLiteConnection Open()
        {
            var connection = new SQLiteConnection("Data Source=" + _databasePath + ";Pooling=False");
            connection.Open();
            return connection;
        }

        private static string Text(SQLiteDataReader reader, int column)
        {
            return reader.IsDBNull(column) ? null : reader.GetString(column);
        }
    }
}
