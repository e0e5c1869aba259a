/*
 * These tests drive InstantRegistrationExcelImporter over small generated .xlsx files and a
 * temporary database from ArchiveKit. The flow is fixed: Preview parses rows into items,
 * ArchiveRecordingResolver optionally matches .aec files under a folder tree to items by stable
 * id, and Commit writes the items as one batch recorded in import history. Commit is checked for
 * repeats, which return the completed batch. It is also checked for refusing a changed workbook or
 * another session, for resuming a cancelled batch with the same id, and for counting skipped rows
 * correctly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Threading;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using Xunit;

namespace talrorix.Tests
{
    public class ArchiveImportTests
    {
        /// <summary>
        /// Thirteen Persian column titles, in the same order as the values Row produces; a sheet
        /// with only the first twelve makes Preview throw.
        /// </summary>
        static readonly string[] Header = { "عنوان سند", "شماره مشخصه منحصر به فرد ثبت سند", "شماره پرونده", "شماره سند مالکیت", "نوع سند مالکیت", "شماره صفحه سند مالکیت", "شماره دفتر املاک ثبت", "شماره صفحه دفتر", "تاریخ سند انتقال", "معرفی اشخاص درگیر", "شماره ردیف گزارش", "شماره ثبت", "محل امضای سند" };

        // Writes sheet1 of an .xlsx with inline-string cells, the part the importer reads.
        static string Workbook(string folder, params string[][] rows)
        {
            var path = Path.Combine(folder, "report.xlsx");
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open()))
            {
                writer.Write("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
                // Cell references use 'A' + column index with 1-based row numbers, which only
                // holds for up to 26 columns; the header has 13.
                for (int r = 0; r < rows.Length; r++)
                {
                    writer.Write("<row r=\"" + (r + 1) + "\">");
                    for (int c = 0; c < rows[r].Length; c++)
                        writer.Write("<c r=\"" + (char)('A' + c) + (r + 1) + "\" t=\"inlineStr\"><is><t>" + SecurityElement.Escape(rows[r][c]) + "</t></is></c>");
                    writer.Write("</row>");
                }
                writer.Write("</sheetData></worksheet>");
            }
            return path;
        }

        static string[] Row(string title, string stable, string caseNo, string parties, string registration)
        {
            // Every row gets the transfer date 1402/05/07 and report row number "1"; the other
            // unused columns stay empty.
            return new[] { title, stable, caseNo, "", "", "", "", "", "1402/05/07", parties, "1", registration, "" };
        }

        /// <summary>
        /// Only the file name matters to the resolver: the stable id plus ".aec", inside
        /// root/relative. The content is a placeholder.
        /// </summary>
        static void Recording(string root, string relative, string stable)
        {
            var folder = Path.Combine(root, relative);
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, stable + ".aec"), "x");
        }

        [Fact]
        public void ExcelPreviewResolvesRecordingsCommitsOnceAndQueuesPeople()
        {
            var folder = ArchiveKit.TempFolder();
            var db = ArchiveKit.Database(out _, folder);
            // The fourth row is not among the three preview items.
            var workbook = Workbook(folder, Header,
                Row("عنوان سند رسمی انتقال", "1402000000001", "14020001", "طرف فروشنده: نام علی خانوادگی رضایی 0000000019 طرف خریدار: شرکت نمونه", "1234/56"),
                Row("عنوان قطعی اموال منقول", "1402000000002", "14020002", "", "1234/57"),
                Row("عنوان سایر", "1402000000003", "14020003", "", "1234/58"),
                Row("متن", "12", "1", "", ""));
            var root = Path.Combine(folder, "recordings");
            // The first id has one folder and matches; the second has folders under days 07 and 08
            // and is ambiguous; the third sits directly in the root and gets no match. That gives
            // matched 1 and ambiguous 1.
            Recording(root, Path.Combine("1402", "مرداد", "07", "56"), "1402000000001");
            Recording(root, Path.Combine("1402", "مرداد", "07", "57"), "1402000000002");
            Recording(root, Path.Combine("1402", "مرداد", "08", "57"), "1402000000002");
            Recording(root, "", "1402000000003"); // directly in the root: no folder of its own

            var importer = new InstantRegistrationExcelImporter(db);
            var preview = importer.Preview(workbook);
            ArchiveRecordingResolver.Resolve(preview, root, CancellationToken.None);
            Assert.Equal(3, preview.Items.Count);
            var first = preview.Items[0];
            // SourceKey joins the stable id and the case number with '|'.
            Assert.Equal("1402000000001|14020001", first.SourceKey);
            // The leading "عنوان " is removed from the title, and the type code is derived from
            // the remaining text (TRANSFER_HEADER here, MOVABLE for the second row).
            Assert.Equal("سند رسمی انتقال", first.Title);
            Assert.Equal("TRANSFER_HEADER", first.DocumentTypeCode);
            // The sequence number is the part of "1234/56" after the slash, which is also the name
            // of the matched folder.
            Assert.Equal("56", first.SequenceNumber);
            Assert.Equal("MOVABLE", preview.Items[1].DocumentTypeCode);
            // The parties text splits at each "طرف" label, in order: the seller with a name and
            // national id 0000000019, then the company buyer.
            Assert.Equal(new[] { "SELLER", "BUYER" }, first.PersonCandidates.Select(p => p.RoleCode));
            // The seller with an identifier is linked automatically; the company without one waits
            // for review.
            Assert.Equal(new[] { 1, 1 }, new[] { preview.AutoPersonCount, preview.PendingPersonReviewCount });
            Assert.Equal(new[] { 1, 1 }, new[] { preview.MatchedRecordingCount, preview.AmbiguousRecordingCount });
            Assert.Equal(Path.Combine("1402", "مرداد", "07", "56"), first.RecordingRelativeFolder);
            Assert.Equal(PersianStrings.NoRecordingMatch, preview.Items[2].RecordingMatchStatus);

            var result = importer.Commit(preview, new HashSet<string>(), CancellationToken.None);
            Assert.False(result.WasAlreadyCompleted);
            // Three imported, none already present, one recording linked (the ambiguous and
            // unmatched ones are not), one person linked automatically and one review pending.
            Assert.Equal(new[] { 3, 0, 1, 1, 1 }, new[] { result.Imported, result.SkippedAsExisting, result.LinkedRecordings, result.AutoLinkedPeople, result.PendingPersonReviews });
            var document = db.SearchDocuments("1402000000001", 1, 10).Single();
            Assert.Equal(first.RecordingRelativeFolder, db.GetRecordedFolderRelativePath(document.Id));
            Assert.Equal("1234/56", db.GetFieldDefinitions(document.Id).Single(f => f.FieldCode == InstantRegistrationStandardFields.RegistrationNumber).Value);
            Assert.Equal(1, db.SearchPeople("0000000019", 1, 10).Single().LinkedDocuments);

            // Committing the same preview again creates nothing. It reports the finished batch
            // with the same id and its counts, and the document total stays at three.
            var again = importer.Commit(preview, new HashSet<string>(), CancellationToken.None);
            Assert.True(again.WasAlreadyCompleted);
            Assert.Equal(result.BatchId, again.BatchId);
            Assert.Equal(1, again.LinkedRecordings);
            Assert.Equal(3, db.SearchDocuments("", 1, 50).Count);
            var history = db.GetImportHistory(10).Single();
            // A single history row records the batch as Completed with 3 records and 3 imported.
            Assert.Equal(new object[] { "Completed", 3, 3 }, new object[] { history.Status, history.RecordCount, history.ImportedCount });

            var pending = db.GetPendingPersonCandidates(result.BatchId).Single();
            Assert.Equal(document.Id, pending.DocumentId);
            // Approving the candidate as a legal person under its shown name links it to the
            // document, so the person search finds it; the candidate is then gone, and approving
            // it again throws.
            db.ApprovePersonCandidate(pending.CandidateId, "", new ArchivePerson { PersonType = ArchivePersonType.Legal, CompanyName = pending.DisplayName }, pending.RoleCode);
            Assert.Empty(db.GetPendingPersonCandidates(""));
            Assert.Equal(document.Id, db.SearchDocumentsAdvanced(new ArchiveSearchCriteria { PersonText = "شرکت نمونه" }).Single().Id);
            Assert.Throws<InvalidOperationException>(() => db.ApprovePersonCandidate(pending.CandidateId, "", new ArchivePerson { PersonType = ArchivePersonType.Legal, CompanyName = "x" }, "BUYER"));
        }

        [Fact]
        public void PartyRolesFollowTheirLabels()
        {
            var folder = ArchiveKit.TempFolder();
            var importer = new InstantRegistrationExcelImporter(ArchiveKit.Database(out _, folder));
            // Labels containing a zero-width non-joiner resolve to their own roles, and "نماینده
            // فروشنده" becomes SELLER_REPRESENTATIVE rather than SELLER.
            var preview = importer.Preview(Workbook(folder, Header, Row("عنوان سند", "1402000000001", "14020001", "طرف نماینده فروشنده: حسن طرف منتقل\u200cالیه: مریم طرف انتقال\u200cدهنده: رضا", "")));
            Assert.Equal(new[] { "SELLER_REPRESENTATIVE", "TRANSFEREE", "TRANSFEROR" }, preview.Items.Single().PersonCandidates.Select(p => p.RoleCode));
        }

        [Fact]
        public void CommitRefusesAChangedFileOrAnotherSessionAndResumesACancelledBatch()
        {
            var folder = ArchiveKit.TempFolder();
            var db = ArchiveKit.Database(out _, folder);
            var workbook = Workbook(folder, Header, Row("عنوان سند", "1402000000001", "14020001", "", ""), Row("عنوان سند", "1402000000002", "14020002", "", ""));
            var importer = new InstantRegistrationExcelImporter(db);
            var preview = importer.Preview(workbook);
            // The second item gets a conflict code; the resume with true further down still
            // imports both items.
            preview.Items[1].ConflictCode = "DATE";

            // A second database object on the same file, under another actor and session, may not
            // commit this preview.
            var otherSession = new AdvancedArchiveDatabase(db.DatabasePath, new ArchiveSecurityContext("office-1", "actor-2", "", ArchiveKit.Clerk, "clerk", "session-2", 1, DateTime.MaxValue));
            Assert.Throws<UnauthorizedAccessException>(() => new InstantRegistrationExcelImporter(otherSession).Commit(preview, false));

            // An already-cancelled token still records a batch, marked Cancelled; resuming reuses
            // its id.
            var cancelled = importer.Commit(preview, new HashSet<string>(), new CancellationToken(true));
            Assert.True(cancelled.WasCancelled);
            Assert.Equal("Cancelled", db.GetImportHistory(5).Single().Status);
            var resumed = importer.Commit(preview, true);
            Assert.Equal(cancelled.BatchId, resumed.BatchId);
            Assert.Equal(2, resumed.Imported);

            // Appending one byte changes the workbook after preview, so Commit refuses the stale
            // preview.
            File.AppendAllText(workbook, " ");
            Assert.Throws<InvalidOperationException>(() => importer.Commit(preview, false));
            Assert.Throws<InvalidOperationException>(() => importer.Preview(Workbook(ArchiveKit.TempFolder(), Header.Take(12).ToArray(), Row("عنوان", "1402000000001", "14020001", "", ""))));
        }

        [Fact]
        public void APreviewMadeBeforeALeaseRenewalCommits()
        {
            var folder = ArchiveKit.TempFolder();
            var db = ArchiveKit.Database(out var context, folder);
            var importer = new InstantRegistrationExcelImporter(db);
            var preview = importer.Preview(Workbook(folder, Header, Row("عنوان سند", "1402000000001", "14020001", "", "")));
            // Renewal changes only the session id and the expiry; the preview taken before it
            // still commits, so the binding is to the authority, not to the session id.
            Assert.True(context.TryRenewSameAuthority(new ArchiveSecurityContext("office-1", "actor-1", "", ArchiveKit.Clerk, "clerk", "session-2", 1, DateTime.UtcNow.AddMinutes(15))));
            Assert.Equal(1, importer.Commit(preview, false).Imported);
        }

        // A field list that cancels the import once its row's fields are written.
        sealed class CancelAtRow : List<ImportFieldValue>, IEnumerable<ImportFieldValue>
        {
            /// <summary>
            /// The explicit interface re-implementation applies only when the fields are enumerated
            /// through IEnumerable&lt;ImportFieldValue&gt;; it cancels first and then hands back
            /// the list's own enumerator, so the row's values still flow.
            /// </summary>
            public readonly CancellationTokenSource Source = new CancellationTokenSource();
            IEnumerator<ImportFieldValue> IEnumerable<ImportFieldValue>.GetEnumerator() { Source.Cancel(); return GetEnumerator(); }
        }

        [Fact]
        public void AResumedBatchCountsOnlyRowsItDidNotImportAsSkipped()
        {
            var folder = ArchiveKit.TempFolder();
            var db = ArchiveKit.Database(out _, folder);
            // A draft with the first stable id already exists, so row one is skipped as existing.
            db.InsertDraft(ArchiveKit.Draft("موجود", "14020001", "1402000000001"));
            var importer = new InstantRegistrationExcelImporter(db);
            var preview = importer.Preview(Workbook(folder, Header, Row("عنوان سند", "1402000000001", "14020001", "", ""), Row("عنوان سند", "1402000000002", "14020002", "", ""), Row("عنوان سند", "1402000000003", "14020003", "", "")));
            var cancel = new CancelAtRow();
            preview.Items[1].Fields = cancel;
            // The first run skips row one, imports row two and is cancelled before row three.
            Assert.True(importer.Commit(preview, new HashSet<string>(), cancel.Source.Token).WasCancelled);
            importer.Commit(preview, new HashSet<string>(), new CancellationToken(true));
            // A second run with a pre-cancelled token resumes and stops at once; the batch's
            // SkippedCount stays 1, so row one is not counted twice.
            Assert.Equal(1, db.GetImportHistory(5).Single().SkippedCount);
            var resumed = importer.Commit(preview, false);
            // The final resume imports row three and counts only row one as skipped; row two,
            // imported by this batch earlier, is not counted as skipped.
            Assert.Equal(new[] { 1, 1 }, new[] { resumed.Imported, resumed.SkippedAsExisting });
        }
    }
}
