/*
 * Reads the first worksheet of an .xlsx workbook straight from its zip package, finds a header row
 * by two required column labels, and turns each data row into an import item with standard field
 * values, a document type code and person candidates parsed from the parties column. Data flows
 * from OpenXmlSheetReader to FindHeader, which builds the column map, and then to ReadRecords,
 * which makes one record per stable-id and case-number pair; each cell passes through the same
 * cleaning helpers. Preview stamps the items with the workbook's SHA-256 hash and with session
 * values taken from the database. Commit recomputes that hash and refuses to continue if the file
 * changed, so it depends on a preview made earlier from the same path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using talrorix.AdvancedArchive.Domain;
using System.Threading;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public sealed class InstantRegistrationExcelImporter
    {
        /// <summary>
        /// Supplies the session identity values copied into each preview, the flag that decides
        /// whether person candidates may link automatically, and the commit operation itself.
        /// </summary>
        private readonly AdvancedArchiveDatabase _database;

        public InstantRegistrationExcelImporter(AdvancedArchiveDatabase database)
        {
            if (database == null) throw new ArgumentNullException("database");
            _database = database;
        }

        /// <summary>
        /// Throws when the path is blank or the file is missing. It also throws when no row carries
        /// both key headers, when the title, document-date, parties or registration column is
        /// absent, when any of the thirteen required labels is missing, or when no row has valid
        /// keys. Items are sorted by source key with ordinal comparison, so an unchanged file
        /// yields the same order.
        /// </summary>
        public InstantRegistrationImportPreview Preview(string workbookPath)
        {
            if (string.IsNullOrWhiteSpace(workbookPath) || !File.Exists(workbookPath)) throw new FileNotFoundException("فایل گزارش اکسل یافت نشد.");

            var rows = OpenXmlSheetReader.ReadFirstSheet(workbookPath);
            // The first row that holds both labels becomes the header. ReadRecords still scans
            // every row, including this one and any above it, and relies on its digit checks to
            // skip rows that are not data.
            var header = FindHeader(rows, "شماره مشخصه منحصر به فرد ثبت سند", "شماره پرونده");
            if (header == null || header.TitleColumn < 0 || header.DocumentDateColumn < 0 || header.PartiesColumn < 0 || header.RegistrationColumn < 0 || !HasOfficialThirteenColumns(header))
                throw new InvalidOperationException("فایل انتخاب‌شده حاوی سیزده ستون رسمی گزارش ثبت آنی نیست.");

            // False tags field values as DetailExcel and leaves CaseDate empty.
            var records = ReadRecords(rows, header, false);
            if (records.Count == 0) throw new InvalidOperationException("در فایل گزارش، ردیفی با شناسه پایدار ثبت سند و شناسه پرونده وجود ندارد.");

            var items = new List<InstantRegistrationImportItem>(records.Count);
            foreach (var pair in records.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                var record = pair.Value;
                // A RecordNumber field is appended only when the stable id yields an eight-digit
                // code, and it goes into the same list the item receives as Fields.
                string sabtSuffix = ExtractSabtDocumentCode(record.StableSabtId);
                if (!string.IsNullOrEmpty(sabtSuffix))
                    record.Fields.Add(new ImportFieldValue { FieldCode = InstantRegistrationStandardFields.RecordNumber, Value = sabtSuffix, SourceName = InstantRegistrationSourceNames.DetailExcel, SourceHeader = "شماره مشخصه منحصر به فرد ثبت سند", SourceRow = record.SourceRow });

                items.Add(new InstantRegistrationImportItem
                {
                    SourceKey = pair.Key,
                    StableSabtId = record.StableSabtId,
                    CaseNumber = record.CaseNumber,
                    ReportRowNumber = record.ReportRowNumber,
                    SequenceNumber = record.SequenceNumber,
                    DocumentDatePersian = record.DocumentDate,
                    CaseDatePersian = record.DocumentDate,
                    Title = record.Title,
                    DocumentTypeCode = MapType(record.Title, sabtSuffix),
                    SabtDocumentCode = sabtSuffix,
                    ConflictCode = string.Empty,
                    RawSourceText = Limit(record.RawText, 24000),
                    Fields = record.Fields,
                    PersonCandidates = ExtractPersonCandidates(record.PartiesSummary, "")
                });
                // When the database disallows automatic linking, every candidate of the item just
                // added is sent to review, including ones the parser judged confident.
                if (!_database.CanAutomaticallyLinkImportedPeople)
                    foreach (var candidate in items[items.Count - 1].PersonCandidates)
                        candidate.RequiresReview = true;
            }

            // The same workbook serves as both summary and detail, so both paths and both hashes
            // are equal, and Commit checks each. The fingerprint depends only on the file hash
            // plus a fixed suffix, so two previews of an unchanged file share it.
            var fileHash = FileHash(workbookPath);
            return new InstantRegistrationImportPreview { SummaryFileHash = fileHash, DetailFileHash = fileHash, SummaryFilePath = workbookPath, DetailFilePath = workbookPath, OfficeId = _database.OfficeId, ActorId = _database.ActorId, RoleCode = _database.RoleCode, SessionFingerprint = _database.SessionFingerprint, PermissionVersion = _database.PermissionVersion, CreatedAtUtc = DateTime.UtcNow, Fingerprint = HashText(fileHash + "single-sheet-parse-v1"), Items = items };
        }

        /// <summary>
        /// When importReviewedConflicts is true, every item with a non-blank ConflictCode counts as
        /// approved; otherwise the approved set is empty. A null preview is passed through and
        /// rejected by the other overload.
        /// </summary>
        public InstantRegistrationImportResult Commit(InstantRegistrationImportPreview preview, bool importReviewedConflicts)
        {
            var reviewed = new HashSet<string>(StringComparer.Ordinal);
            if (importReviewedConflicts && preview != null)
                foreach (var item in preview.Items)
                    if (!string.IsNullOrWhiteSpace(item.ConflictCode)) reviewed.Add(item.SourceKey);
            return Commit(preview, reviewed, CancellationToken.None);
        }

        public InstantRegistrationImportResult Commit(InstantRegistrationImportPreview preview, ISet<string> approvedConflictKeys, CancellationToken cancellationToken)
        {
            if (preview == null || preview.Items == null) throw new ArgumentNullException("preview");
            // Both hashes are recomputed from disk and compared case-insensitively with the stored
            // ones. A missing file or any byte change throws, so a preview cannot be committed
            // against a different file.
            if (!File.Exists(preview.SummaryFilePath) || !File.Exists(preview.DetailFilePath) || !string.Equals(FileHash(preview.SummaryFilePath), preview.SummaryFileHash, StringComparison.OrdinalIgnoreCase) || !string.Equals(FileHash(preview.DetailFilePath), preview.DetailFileHash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("فایل‌های گزارش اکسل پس از پیش‌نمایش تغییر کرده‌اند؛ بستهٔ اعتباریابی تازه را دوباره بسازید.");
            // A null approval set is replaced by an empty one before the database commits the
            // batch.
            return _database.CommitImportBatch(preview, approvedConflictKeys ?? new HashSet<string>(), cancellationToken);
        }


        /// <summary>
        /// Holds one data row before conversion. Its Fields list is handed to the import item as
        /// is, not copied.
        /// </summary>
        private sealed class RawImportRecord
        {
            public string StableSabtId, CaseNumber, ReportRowNumber, SequenceNumber, DocumentDate, CaseDate, Title, PartiesSummary, RawText;
            public int SourceRow;
            public IList<ImportFieldValue> Fields;
        }

        /// <summary>
        /// A row counts as data only when its stable id cleans to at least eight ASCII digits and
        /// its case number to at least four. For example, "1234 5678" loses its space, becomes
        /// "12345678" and passes, while "1234567" is skipped. The key is the stable id and the case
        /// number joined by "|".
        /// </summary>
        private static Dictionary<string, RawImportRecord> ReadRecords(List<SheetRow> rows, HeaderMap header, bool summary)
        {
            var output = new Dictionary<string, RawImportRecord>(StringComparer.Ordinal);
            foreach (var row in rows)
            {
                var stable = CleanToken(Value(row.Values, header.StableColumn));
                var caseNo = CleanToken(Value(row.Values, header.CaseColumn));
                if (stable.Length < 8 || caseNo.Length < 4 || !IsDigits(stable) || !IsDigits(caseNo)) continue;
                var key = stable + "|" + caseNo;
                var fields = new List<ImportFieldValue>();
                foreach (var pair in header.StandardFields)
                {
                    var value = CleanVisible(Value(row.Values, pair.Value)).Trim();
                    // Blank cells produce no field. Values are cut to 8000 characters and carry
                    // the header text and sheet row they came from.
                    if (!string.IsNullOrWhiteSpace(value)) fields.Add(new ImportFieldValue { FieldCode = pair.Key, Value = Limit(value, 8000), SourceName = summary ? InstantRegistrationSourceNames.SummaryExcel : InstantRegistrationSourceNames.DetailExcel, SourceHeader = header.Headers[pair.Value], SourceRow = row.RowNumber });
                }
                // The raw text joins every non-blank cell in column order, one per line, including
                // cells not mapped to any field.
                var raw = string.Join(Environment.NewLine, row.Values.OrderBy(x => x.Key).Select(x => CleanVisible(x.Value)).Where(x => !string.IsNullOrWhiteSpace(x)));
                // A repeated key aborts the whole read instead of merging or overwriting rows.
                if (output.ContainsKey(key)) throw new InvalidOperationException("در یک فایل گزارش، کلید ردیف ثبت سند و شماره پرونده تکراری است.");
                output[key] = new RawImportRecord { StableSabtId = stable, CaseNumber = caseNo, ReportRowNumber = CleanToken(Value(row.Values, header.ReportRowColumn)), Title = CleanTitle(Value(row.Values, header.TitleColumn)), DocumentDate = CleanToken(Value(row.Values, header.DocumentDateColumn)), CaseDate = summary ? CleanToken(Value(row.Values, header.CaseDateColumn)) : string.Empty, SequenceNumber = GetSequenceNumber(row.Values, header), PartiesSummary = CleanVisible(Value(row.Values, header.PartiesColumn)).Trim(), RawText = raw, Fields = fields, SourceRow = row.RowNumber };
            }
            return output;
        }

        /// <summary>
        /// Requires at least thirteen header cells and finds each listed label after label
        /// normalization. Extra columns are allowed.
        /// </summary>
        private static bool HasOfficialThirteenColumns(HeaderMap header)
        {
            string[] required = { "عنوان سند", "شماره مشخصه منحصر به فرد ثبت سند", "شماره پرونده", "شماره سند مالکیت", "نوع سند مالکیت", "شماره صفحه سند مالکیت", "شماره دفتر املاک ثبت", "شماره صفحه دفتر", "تاریخ سند انتقال", "معرفی اشخاص درگیر", "شماره ردیف گزارش", "شماره ثبت", "محل امضای سند" };
            if (header.Headers.Count < required.Length) return false;
            return required.All(name => FindColumn(header.Headers, name) >= 0);
        }

        /// <summary>
        /// Column numbers come from ColumnIndex, so A is 1, and -1 means the header was not found.
        /// Headers copies the whole header row. StandardFields maps each field code to its column.
        /// </summary>
        private sealed class HeaderMap
        {
            public int StableColumn, CaseColumn, TitleColumn, DocumentDateColumn, CaseDateColumn, SequenceColumn, ReportRowColumn, PartiesColumn, RegistrationColumn;
            public Dictionary<int, string> Headers;
            public Dictionary<string, int> StandardFields;
        }

        /// <summary>
        /// Returns the map for the first row where both labels match after normalization, or null.
        /// FindColumnAny tries its labels in order, so the first alternative wins when a sheet has
        /// both.
        /// </summary>
        private static HeaderMap FindHeader(List<SheetRow> rows, string stableHeader, string caseHeader)
        {
            foreach (var row in rows)
            {
                int stable = FindColumn(row.Values, stableHeader);
                int caseNo = FindColumn(row.Values, caseHeader);
                if (stable < 0 || caseNo < 0) continue;
                var map = new HeaderMap
                {
                    StableColumn = stable,
                    CaseColumn = caseNo,
                    TitleColumn = FindColumnAny(row.Values, "عنوان سند"),
                    DocumentDateColumn = FindColumnAny(row.Values, "تاریخ سند", "تاریخ سند انتقال"),
                    CaseDateColumn = FindColumnAny(row.Values, "تاریخ پرونده"),
                    SequenceColumn = FindColumnAny(row.Values, "شماره سریال"),
                    ReportRowColumn = FindColumn(row.Values, "شماره ردیف گزارش"),
                    RegistrationColumn = FindColumn(row.Values, "شماره ثبت"),
                    PartiesColumn = FindColumnAny(row.Values, "طرفین", "معرفی اشخاص درگیر"),
                    Headers = new Dictionary<int, string>(row.Values),
                    StandardFields = new Dictionary<string, int>()
                };
                // A missing header leaves its field unmapped rather than failing. Only the labels
                // checked in HasOfficialThirteenColumns are enforced.
                AddField(map, row.Values, InstantRegistrationStandardFields.BuyerSuffix, "پسوند نام خریدار/منتقل‌الیه");
                AddField(map, row.Values, InstantRegistrationStandardFields.BuyerFirstName, "نام خریدار/منتقل‌الیه");
                AddField(map, row.Values, InstantRegistrationStandardFields.BuyerLastName, "نام خانوادگی خریدار/منتقل‌الیه");
                AddField(map, row.Values, InstantRegistrationStandardFields.BuyerFatherName, "نام پدر خریدار/منتقل‌الیه");
                AddField(map, row.Values, InstantRegistrationStandardFields.BuyerBirthDate, "تاریخ تولد منتقل‌الیه");
                AddField(map, row.Values, InstantRegistrationStandardFields.BuyerBirthPlace, "محل تولد خریدار");
                AddField(map, row.Values, InstantRegistrationStandardFields.BuyerMobileNumber, "شماره همراه (خریدار یا منتقل‌الیه)");
                AddField(map, row.Values, InstantRegistrationStandardFields.Occupation, "شغل");
                AddField(map, row.Values, InstantRegistrationStandardFields.TitleSerial, "شماره سند مالکیت");
                AddField(map, row.Values, InstantRegistrationStandardFields.BookSerial, "شماره دفتر املاک ثبت");
                AddField(map, row.Values, InstantRegistrationStandardFields.SaleTitleSerialCode, "سریال سند مالکیت قبلی");
                AddField(map, row.Values, InstantRegistrationStandardFields.RegistrationNumber, "شماره ثبت");
                AddField(map, row.Values, InstantRegistrationStandardFields.TitleType, "نوع سند مالکیت");
                AddField(map, row.Values, InstantRegistrationStandardFields.PageNumber, "شماره صفحه دفتر");
                AddField(map, row.Values, InstantRegistrationStandardFields.Deed, "محل امضای سند");
                AddField(map, row.Values, InstantRegistrationStandardFields.InvolvedParties, "معرفی اشخاص درگیر");
                return map;
            }
            return null;
        }

        /// <summary>
        /// Uses the serial column when its cleaned value is all digits. Otherwise it takes the
        /// digits after the last slash of the registration value, so "123/45" gives "45" and "123"
        /// gives an empty string.
        /// </summary>
        private static string GetSequenceNumber(Dictionary<int, string> values, HeaderMap header)
        {
            string direct = CleanToken(Value(values, header.SequenceColumn));
            if (IsDigits(direct)) return direct;
            var match = Regex.Match(PersianDateValue.NormalizeDigits(CleanVisible(Value(values, header.RegistrationColumn))), @"/\s*([0-9]+)\s*$");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// A later call with the same code would replace the earlier column.
        /// </summary>
        private static void AddField(HeaderMap map, Dictionary<int, string> row, string code, string header)
        {
            int column = FindColumn(row, header);
            if (column >= 0) map.StandardFields[code] = column;
        }

        /// <summary>
        /// Splits the parties text into segments that each start with the marker word. The side
        /// label runs up to the colon, and the tail runs to the next marker or the end. Confidence
        /// is .99 when the tail begins with the name label, the name has at least three characters
        /// and the id passes the national-id check. It is .85 when an id and a name label are both
        /// found but the first case fails, and .45 otherwise. Only the .99 case skips review.
        /// </summary>
        private static IList<InstantRegistrationPersonCandidate> ExtractPersonCandidates(string detailText, string summaryNames)
        {
            var list = new List<InstantRegistrationPersonCandidate>();
            var normalized = NormalizeLabel(detailText); var start = "طرف";
            // The lazy tail and the lookahead stop each segment just before the next marker;
            // Singleline lets a segment span line breaks.
            foreach (System.Text.RegularExpressions.Match match in Regex.Matches(normalized, start + @"\s*([^:]*?)\s*:\s*(.*?)(?=" + start + @"|$)", System.Text.RegularExpressions.RegexOptions.Singleline)) {
                var side = match.Groups[1].Value; var tail = match.Groups[2].Value;
                var normalizedTail = PersianDateValue.NormalizeDigits(tail);
                // The 8–12 digit id must end the tail and is read from the digit-normalized text,
                // while the name is read from the original text.
                var idMatch = Regex.Match(normalizedTail, "\\s*([0-9]{8,12})\\s*$");
                var nameMatch = Regex.Match(tail, @"نام(?::|\s+)(.*?)(?:\s+خانوادگی[:\s]|$)");
                string id = idMatch.Success ? CleanToken(idMatch.Groups[1].Value) : string.Empty;
                // Without a name label, the whole tail, up to 120 characters, becomes the display
                // name.
                string name = nameMatch.Success ? nameMatch.Groups[1].Value.Trim() : Limit(tail.Trim(), 120);
                bool confident = nameMatch.Success && (tail.TrimStart().StartsWith("نام", StringComparison.Ordinal) || tail.TrimStart().StartsWith("نام:", StringComparison.Ordinal)) && IsValidNaturalNationalId(id) && name.Length >= 3;
                double confidence = confident ? .99 : id.Length > 0 && nameMatch.Success ? .85 : .45;
                list.Add(new InstantRegistrationPersonCandidate { CandidateId = Guid.NewGuid().ToString("N"), DisplayName = name, NationalIdentifier = id, RoleCode = RoleCode(side), Confidence = confidence, RequiresReview = !confident });
            }
            // The fallback runs only when no segment matched and summaryNames is non-blank. It
            // splits on Latin and Arabic commas, and each name gets role UNKNOWN, confidence .35
            // and review.
            if (list.Count == 0 && !string.IsNullOrWhiteSpace(summaryNames))
                foreach (var part in summaryNames.Split(new[] { ',', '،' }, StringSplitOptions.RemoveEmptyEntries))
                    list.Add(new InstantRegistrationPersonCandidate { CandidateId = Guid.NewGuid().ToString("N"), DisplayName = part.Trim(), NationalIdentifier = string.Empty, RoleCode = "UNKNOWN", Confidence = .35, RequiresReview = true });
            return list;
        }

        /// <summary>
        /// Needs exactly ten ASCII digits after normalization and rejects ten identical digits. The
        /// first nine digits are weighted 10 down to 2, and the sum is taken mod 11. The check
        /// digit must equal the remainder when it is below 2, otherwise 11 minus the remainder. For
        /// example, "0000000019" gives a sum of 2, so the check digit is 9, and the id is valid.
        /// </summary>
        private static bool IsValidNaturalNationalId(string raw)
        {
            var value = PersianDateValue.NormalizeDigits(raw ?? string.Empty);
            if (value.Length != 10 || value.Distinct().Count() == 1 || value.Any(c => c < '0' || c > '9')) return false;
            int sum = 0;
            for (int i = 0; i < 9; i++) sum += (value[i] - '0') * (10 - i);
            int remainder = sum % 11; int control = value[9] - '0';
            return control == (remainder < 2 ? remainder : 11 - remainder);
        }

        /// <summary>
        /// The checks run in this order, and the first keyword found decides the code. Only "موکل"
        /// must match exactly; every other check tests for containment. The title comes through
        /// CleanVisible, which drops the zero-width non-joiner, so the keywords are written without it.
        /// </summary>
        private static string RoleCode(string title)
        {
            // The representative phrases come first because they contain the plain buyer and
            // seller words and would otherwise be caught by the shorter checks.
            if (title.Contains("نماینده فروشنده")) return "SELLER_REPRESENTATIVE";
            if (title.Contains("نماینده خریدار")) return "BUYER_REPRESENTATIVE";
            if (title.Contains("فروشنده")) return "SELLER";
            if (title.Contains("خریدار")) return "BUYER";
            if (title.Contains("واگذارنده")) return "GRANTOR";
            if (title.Contains("انتقالدهنده") || title.Contains("منتقلکننده")) return "TRANSFEROR";
            if (title.Contains("واگذارگیرنده")) return "GRANTEE";
            if (title.Contains("منتقلالیه")) return "TRANSFEREE";
            if (title.Contains("مالک اصلی ملک")) return "PRIMARY_OWNER";
            if (title == "موکل") return "PRINCIPAL";
            if (title.Contains("شاهد") || title.Contains("شهود")) return "WITNESS";
            if (title.Contains("گواهی‌دهنده") || title.Contains("گواهی دهنده")) return "ATTESTOR";
            if (title.Contains("صادرکننده")) return "ISSUER";
            if (title.Contains("تنظیم")) return "DRAFTER";
            return "DIRECT";
        }

        /// <summary>
        /// Both sides are normalized before comparing. The first match in dictionary enumeration
        /// order is returned, or -1.
        /// </summary>
        private static int FindColumn(Dictionary<int, string> row, string exact)
        {
            foreach (var pair in row)
                if (NormalizeLabel(pair.Value) == NormalizeLabel(exact)) return pair.Key;
            return -1;
        }
        private static int FindColumnAny(Dictionary<int, string> row, params string[] labels)
        {
            foreach (var label in labels) { int c = FindColumn(row, label); if (c >= 0) return c; }
            return -1;
        }
        private static string NormalizeLabel(string value)
        {
            // Arabic yeh and kaf are mapped to their Persian forms, so labels typed with either
            // keyboard compare equal.
            return CleanVisible(value).Replace("ي", "ی").Replace("ك", "ک").Replace("‌", " ").Trim();
        }
        /// <summary>
        /// Removes only ordinary spaces after digit normalization, so "12 34" becomes "1234".
        /// </summary>
        private static string CleanToken(string value) { return PersianDateValue.NormalizeDigits(CleanVisible(value)).Replace(" ", string.Empty).Trim(); }
        /// <summary>
        /// Drops every character in the Unicode Format or Control category, such as tabs, line
        /// breaks inside a cell and zero-width joiners. Null or empty input gives an empty string.
        /// </summary>
        private static string CleanVisible(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            var sb = new StringBuilder();
            foreach (char ch in value)
            {
                var category = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category != UnicodeCategory.Format && category != UnicodeCategory.Control) sb.Append(ch);
            }
            return sb.ToString();
        }
        /// <summary>
        /// Accepts ASCII digits only, so other digit forms must be normalized first. An empty
        /// string returns false.
        /// </summary>
        private static bool IsDigits(string value) { foreach (char ch in value) if (ch < '0' || ch > '9') return false; return value.Length > 0; }
        /// <summary>
        /// A column of -1 or an absent cell gives an empty string, so callers never see null.
        /// </summary>
        private static string Value(Dictionary<int, string> row, int column) { string v; return column >= 0 && row.TryGetValue(column, out v) ? v : string.Empty; }
        private static string CleanTitle(string value)
        {
            string v = NormalizeLabel(value);
            // Drops a leading label word so only the title text remains.
            return v.StartsWith("عنوان", StringComparison.Ordinal) ? v.Substring("عنوان".Length).Trim() : v;
        }
        /// <summary>
        /// Prefers the first record's title when it is non-blank, otherwise the second's, or empty
        /// when the second is null.
        /// </summary>
        private static string ChooseTitle(RawImportRecord a, RawImportRecord b)
        {
            if (a != null && !string.IsNullOrWhiteSpace(a.Title)) return a.Title;
            return b != null ? b.Title : string.Empty;
        }
        private static bool EquivalentTitle(string a, string b)
        {
            // Counts titles as equivalent when either is blank or one normalized title contains
            // the other.
            return string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b) || NormalizeLabel(a).Contains(NormalizeLabel(b)) || NormalizeLabel(b).Contains(NormalizeLabel(a));
        }
        private static string ExtractSabtDocumentCode(string stableId)
        {
            // Returns the first run of exactly eight digits that follows whitespace and ends at a
            // word boundary, or an empty string; null input is treated as empty.
            var match = Regex.Match(stableId ?? string.Empty, @"\s([0-9]{8})\b");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }
        /// <summary>
        /// A code that parses as an integer decides the type by the inclusive ranges below, and an
        /// unmatched number returns OTHER without looking at the title. The title keywords are used
        /// only when the code does not parse, such as an empty code.
        /// </summary>
        private static string MapType(string title, string sabtCode)
        {
            int code;
            if (int.TryParse(sabtCode, NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
            {
                if (code == 111 || code == 112 || code == 115) return "TRANSFER_HEADER";
                if (code == 113 || code == 116) return "TENDER";
                if (code == 114 || code == 117) return "EXCHANGE";
                if (code >= 211 && code <= 234) return "HERITAGE";
                if (code >= 311 && code <= 323) return "DONATION";
                if (code == 331 || code == 334) return "TITLE_TRANSFER";
                if (code == 332 || code == 333) return "DONATION";
                if (code >= 411 && code <= 442) return "SETTLEMENT";
                if (code == 511) return "ORDER";
                return "OTHER";
            }
            var normalized = NormalizeLabel(title);
            if (normalized.Contains("قطعی اموال منقول")) return "MOVABLE";
            if (normalized.Contains("انتقال سند ملک")) return "HERITAGE";
            // This combined check must come before the plain keyword test on the next line, or
            // titles with both words would map to DONATION.
            if (normalized.Contains("صلح") && normalized.Contains("سهمیه")) return "TITLE_TRANSFER";
            if (normalized.Contains("سهمیه")) return "DONATION";
            if (normalized.Contains("سند رسمی")) return "TRANSFER_HEADER";
            return "OTHER";
        }

        /// <summary>
        /// Null becomes empty, and longer text is truncated to max characters.
        /// </summary>
        private static string Limit(string value, int max) { value = value ?? string.Empty; return value.Length <= max ? value : value.Substring(0, max); }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the file's bytes, 64 characters long, and is used
        /// to detect changes between Preview and Commit.
        /// </summary>
        private static string FileHash(string file) { using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant(); }
        /// <summary>
        /// Hashes the UTF-8 bytes of the text, with null treated as empty, into the same lowercase
        /// hex form.
        /// </summary>
        private static string HashText(string value) { using (var sha = SHA256.Create()) { return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant(); } }

        /// <summary>
        /// RowNumber is the sheet's 1-based row number, and Values maps ColumnIndex numbers to cell
        /// text.
        /// </summary>
        private sealed class SheetRow { public int RowNumber; public Dictionary<int, string> Values; }
        private static class OpenXmlSheetReader
        {
            private static readonly XNamespace Ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            /// <summary>
            /// Reads the worksheet part stored at the fixed path sheet1.xml, not the sheet the
            /// workbook lists first. Shared-string cells are resolved by index, inline strings are
            /// joined from their text runs, and every other cell type keeps the raw text of its
            /// value element.
            /// </summary>
            public static List<SheetRow> ReadFirstSheet(string path)
            {
                using (var stream = File.OpenRead(path))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
                {
                    var shared = ReadSharedStrings(archive);
                    var entry = archive.GetEntry("xl/worksheets/sheet1.xml");
                    if (entry == null) throw new InvalidOperationException("Worksheet not found");
                    using (var input = entry.Open())
                    {
                        var doc = XDocument.Load(input);
                        var rows = new List<SheetRow>();
                        foreach (var rowNode in doc.Descendants(Ns + "row"))
                        {
                            var values = new Dictionary<int, string>();
                            foreach (var cell in rowNode.Elements(Ns + "c"))
                            {
                                int column = ColumnIndex((string)cell.Attribute("r"));
                                var valueNode = cell.Element(Ns + "v");
                                string type = (string)cell.Attribute("t") ?? string.Empty;
                                string text = valueNode != null ? valueNode.Value : string.Empty;
                                // An index outside the shared-string table leaves the raw index
                                // text as the cell value.
                                if (type == "s" && int.TryParse(text, out int idx) && idx >= 0 && idx < shared.Count) text = shared[idx];
                                else if (type == "inlineStr") text = string.Concat(cell.Descendants(Ns + "t").Select(x => (string)x));
                                values[column] = text ?? string.Empty;
                            }
                            // Rows without cells are skipped, so the list holds only rows that
                            // carry values.
                            if (values.Count == 0) continue;
                            int oneBased;
                            // When the row's r attribute is missing or not a number, the position
                            // in the output list stands in for the row number.
                            if (!int.TryParse((string)rowNode.Attribute("r"), out oneBased)) oneBased = rows.Count + 1;
                            rows.Add(new SheetRow { RowNumber = oneBased, Values = values });
                        }
                        return rows;
                    }
                }
            }

            /// <summary>
            /// Each si item joins all of its t descendants, so rich-text runs merge into one
            /// string. When the workbook has no shared-string part, the list is empty.
            /// </summary>
            private static List<string> ReadSharedStrings(ZipArchive archive)
            {
                var output = new List<string>();
                var entry = archive.GetEntry("xl/sharedStrings.xml");
                if (entry == null) return output;
                using (var input = entry.Open())
                {
                    foreach (var item in XDocument.Load(input).Descendants(Ns + "si"))
                        output.Add(string.Concat(item.Descendants(Ns + "t").Select(x => (string)x)));
                }
                return output;
            }
            /// <summary>
            /// Reads the leading uppercase letters as a bijective base-26 number: "A1" gives 1,
            /// "Z3" gives 26 and "AB7" gives 1×26+2=28. It stops at the first digit, and a missing
            /// reference gives 0.
            /// </summary>
            private static int ColumnIndex(string reference)
            {
                int result = 0;
                string letters = reference ?? string.Empty;
                foreach (char ch in letters) { if (ch < 'A' || ch > 'Z') break; result = result * 26 + (ch - 'A' + 1); }
                return result;
            }
        }
    }
}
