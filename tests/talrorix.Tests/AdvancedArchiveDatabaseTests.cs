/*
 * Checks the archive database and attachment store end to end with xUnit facts. ArchiveKit gives
 * each fact a fresh SQLite file in its own temp folder, an office-1 context holding the clerk
 * permissions, and dated drafts. The facts drive the draft, temporary and final lifecycle,
 * revision checks, permission, office and revocation rules, people rules, paged and advanced
 * search, dashboard counts and attachment handling. No fact reuses another's file, so they share
 * no state and can run in any order.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using Xunit;

namespace talrorix.Tests
{
    static class ArchiveKit
    {
        /// <summary>
        /// The flags are joined with bitwise OR; ReopenFinal is not among them, which the first
        /// fact relies on when it expects reopening a final document to be refused.
        /// </summary>
        public const ArchivePermission Clerk = ArchivePermission.Read | ArchivePermission.Create | ArchivePermission.Edit | ArchivePermission.Finalize | ArchivePermission.Import | ArchivePermission.ManageFiles | ArchivePermission.Search | ArchivePermission.Scan | ArchivePermission.Report | ArchivePermission.ManagePeople;

        public static string TempFolder()
        {
            // A new GUID in N format, 32 hex digits without hyphens, gives each call its own
            // folder under a common talrorix-tests root, so the databases and stores of different
            // facts stay apart even in parallel runs.
            var path = Path.Combine(Path.GetTempPath(), "talrorix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static ArchiveSecurityContext Context(ArchivePermission permissions = Clerk, string office = "office-1")
        {
            return new ArchiveSecurityContext(office, "actor-1", "دفتر", permissions, "clerk");
        }

        public static AdvancedArchiveDatabase Database(out ArchiveSecurityContext context, string folder = null)
        {
            context = Context();
            // A caller-supplied folder lets a fact open further instances on the same file through
            // DatabasePath; those later instances skip Initialize because the file is already set
            // up here.
            var db = new AdvancedArchiveDatabase(Path.Combine(folder ?? TempFolder(), "advanced-archive.sqlite"), context);
            db.Initialize();
            return db;
        }

        public static ArchiveDocument Draft(string title, string caseNumber = "1402001", string stable = "")
        {
            // Every draft carries the Persian-calendar date 1402/05/07, which the first fact
            // expects stored canonically as 2023-07-29, and its stable id defaults to empty, so
            // finalizing it fails until one is set.
            return new ArchiveDocument { DocumentTypeCode = "OTHER", Title = title, CaseNumber = caseNumber, StableSabtId = stable, DocumentDatePersian = "1402/05/07" };
        }
    }

    public class AdvancedArchiveDatabaseTests
    {
        /// <summary>
        /// Follows one document from draft to temporary and a second from draft straight to final,
        /// checking optimistic revisions, field and checklist saves, the lock that temporary status
        /// puts on content, and the numbering shared by both documents.
        /// </summary>
        [Fact]
        public void DraftIsSavedLockedAtTemporaryAndFinalized()
        {
            var db = ArchiveKit.Database(out _);
            var id = db.InsertDraft(ArchiveKit.Draft("سند نخست"));
            var stored = db.GetDocument(id);
            Assert.Equal("2023-07-29", stored.DocumentDateCanonical);
            stored.Title = "سند ویرایش‌شده";
            db.UpdateDraft(stored);
            // The first successful update raises RevisionNumber from 1 to 2, which makes any copy
            // still holding 1 stale.
            Assert.Equal(2, db.GetDocument(id).RevisionNumber);
            // A second writer still holding revision 1 is refused.
            stored.RevisionNumber = 1;
            Assert.Throws<InvalidOperationException>(() => db.UpdateDraft(stored));

            db.SaveFieldValue(id, InstantRegistrationStandardFields.RegistrationNumber, "1234/56");
            // Only field codes in the document's definitions are accepted; an unknown code throws
            // instead of creating a field.
            Assert.Throws<InvalidOperationException>(() => db.SaveFieldValue(id, "unknown_field", "x"));
            db.SetChecklistItem(id, "SIGNED_ORIGINAL", true, null);
            Assert.Equal("1234/56", db.GetFieldDefinitions(id).Single(f => f.FieldCode == InstantRegistrationStandardFields.RegistrationNumber).Value);
            Assert.True(db.GetChecklistDefinitions(id).Single(i => i.ItemCode == "SIGNED_ORIGINAL").IsChecked);

            db.TransitionDocument(id, ArchiveDocumentStatus.Temporary, "");
            var temporary = db.GetDocument(id);
            Assert.Equal(ArchiveDocumentStatus.Temporary, temporary.Status);
            Assert.EndsWith("-00001", temporary.TemporaryNumber);
            // Saving the unchanged temporary copy succeeds and only the title change below is
            // refused, so the lock rejects changed content rather than every update call.
            db.UpdateDraft(temporary);
            temporary.Title = "تغییر پس از قفل";
            Assert.Throws<InvalidOperationException>(() => db.UpdateDraft(temporary));
            Assert.Throws<InvalidOperationException>(() => db.SaveFieldValue(id, InstantRegistrationStandardFields.RegistrationNumber, "9"));
            // Final needs the stable registration id.
            Assert.Throws<InvalidOperationException>(() => db.FinalizeDocumentAtomic(id));
            // The failed finalize leaves the status at Temporary, so nothing of the attempt is
            // kept.
            Assert.Equal(ArchiveDocumentStatus.Temporary, db.GetDocument(id).Status);

            var second = db.InsertDraft(ArchiveKit.Draft("سند دوم", "1402002", "1402123456789"));
            db.FinalizeDocumentAtomic(second);
            var final = db.GetDocument(second);
            Assert.Equal(ArchiveDocumentStatus.Final, final.Status);
            // The counter is shared across documents: the first took -00001 when made temporary,
            // so the second takes -00002 even though it went from draft to final in one call.
            Assert.EndsWith("-00002", final.TemporaryNumber);
            // Reopening a final document needs ReopenFinal, which a clerk lacks.
            Assert.Throws<UnauthorizedAccessException>(() => db.TransitionDocument(second, ArchiveDocumentStatus.Temporary, "اصلاح"));
        }

        /// <summary>
        /// Unlike the title change refused in the first fact, setting StableSabtId on a temporary
        /// document is accepted, and it is what lets FinalizeDocumentAtomic succeed.
        /// </summary>
        [Fact]
        public void TemporaryDocumentTakesItsStableIdAndIsFinalized()
        {
            var db = ArchiveKit.Database(out _);
            var id = db.InsertDraft(ArchiveKit.Draft("سند"));
            db.TransitionDocument(id, ArchiveDocumentStatus.Temporary, "");
            var temporary = db.GetDocument(id);
            temporary.StableSabtId = "1402123456789";
            db.UpdateDraft(temporary);
            db.FinalizeDocumentAtomic(id);
            Assert.Equal(ArchiveDocumentStatus.Final, db.GetDocument(id).Status);
        }

        /// <summary>
        /// Each offered field gets the same text, and a search on that field alone must return
        /// exactly this document; Single also proves no field search returns it twice.
        /// </summary>
        [Fact]
        public void EverySearchFieldOfferedFindsADocumentHoldingIt()
        {
            var db = ArchiveKit.Database(out _);
            var id = db.InsertDraft(ArchiveKit.Draft("سند"));
            var fields = db.GetSearchFieldDefinitions();
            foreach (var field in fields) db.SaveFieldValue(id, field.FieldCode, "مقدار");
            Assert.All(fields, f => Assert.Equal(id, db.SearchDocumentsAdvanced(new ArchiveSearchCriteria { FieldCode = f.FieldCode, FieldText = "مقدار" }).Single().Id));
        }

        /// <summary>
        /// A viewer holding only Read and Search may read but not insert or finalize. A clerk from
        /// office-2 on the same file gets InvalidOperationException, not an access error, and an
        /// empty search. Revoking a context after its instance exists still blocks the next read,
        /// so permissions are checked on each call.
        /// </summary>
        [Fact]
        public void ActionsNeedTheirPermissionAndStayInTheirOffice()
        {
            var folder = ArchiveKit.TempFolder();
            var db = ArchiveKit.Database(out _, folder);
            var id = db.InsertDraft(ArchiveKit.Draft("سند"));
            var viewer = new AdvancedArchiveDatabase(db.DatabasePath, ArchiveKit.Context(ArchivePermission.Read | ArchivePermission.Search));
            Assert.Equal("سند", viewer.GetDocument(id).Title);
            Assert.Throws<UnauthorizedAccessException>(() => viewer.InsertDraft(ArchiveKit.Draft("x")));
            Assert.Throws<UnauthorizedAccessException>(() => viewer.FinalizeDocumentAtomic(id));
            var other = new AdvancedArchiveDatabase(db.DatabasePath, ArchiveKit.Context(ArchiveKit.Clerk, "office-2"));
            Assert.Throws<InvalidOperationException>(() => other.GetDocument(id));
            Assert.Empty(other.SearchDocuments("", 1, 50));
            var context = ArchiveKit.Context();
            var revoked = new AdvancedArchiveDatabase(db.DatabasePath, context);
            context.Revoke();
            Assert.Throws<UnauthorizedAccessException>(() => revoked.GetDocument(id));
        }

        /// <summary>
        /// A natural person with the identifier 12ab and a legal person with no details are
        /// refused. An identifier typed in Persian digits is found by its ASCII digits, a padded
        /// role code is accepted, and a link to an unknown person id is refused.
        /// </summary>
        [Fact]
        public void PeopleAreValidatedLinkedAndFound()
        {
            var db = ArchiveKit.Database(out _);
            var doc = db.InsertDraft(ArchiveKit.Draft("سند"));
            Assert.Throws<InvalidOperationException>(() => db.SavePerson(new ArchivePerson { PersonType = ArchivePersonType.Natural, FirstName = "علی", NationalIdentifier = "12ab" }));
            Assert.Throws<InvalidOperationException>(() => db.SavePerson(new ArchivePerson { PersonType = ArchivePersonType.Legal }));
            var person = db.SavePerson(new ArchivePerson { PersonType = ArchivePersonType.Natural, FirstName = "علی", LastName = "رضایی", NationalIdentifier = "۰۰۰۰۰۰۰۰۱۹" });
            db.LinkParty(new ArchivePartyLink { DocumentId = doc, PersonId = person, RoleCode = " seller " });
            Assert.Throws<InvalidOperationException>(() => db.LinkParty(new ArchivePartyLink { DocumentId = doc, PersonId = "missing", RoleCode = "BUYER" }));
            var found = db.SearchPeople("0000000019", 1, 100).Single();
            Assert.Equal("علی رضایی", found.DisplayName);
            Assert.Equal(1, found.LinkedDocuments);
            Assert.Equal(doc, db.SearchDocumentsAdvanced(new ArchiveSearchCriteria { PersonText = "رضایی" }).Single().Id);
        }

        [Fact]
        public void SearchPagesAndFilters()
        {
            var db = ArchiveKit.Database(out _);
            for (int i = 1; i <= 5; i++) db.InsertDraft(ArchiveKit.Draft("قرارداد " + i, "14020" + i));
            var other = ArchiveKit.Draft("وکالت", "1402099"); other.DocumentTypeCode = "DONATION";
            var otherId = db.InsertDraft(other);
            db.SaveFieldValue(otherId, InstantRegistrationStandardFields.Occupation, "کارمند");
            db.TransitionDocument(otherId, ArchiveDocumentStatus.Temporary, "");

            Assert.Equal(6, db.SearchDocuments("", 1, 50).Count);
            var page1 = db.SearchDocuments("قرارداد", 1, 2);
            var page3 = db.SearchDocuments("قرارداد", 3, 2);
            Assert.Equal(2, page1.Count);
            Assert.Single(page3);
            Assert.Empty(page1.Select(x => x.Id).Intersect(page3.Select(x => x.Id)));
            Assert.Equal("قرارداد 5", page1[0].Title);
            // A lone % matches nothing, so it is read as literal text rather than as a
            // match-anything pattern.
            Assert.Empty(db.SearchDocuments("%", 1, 50));

            var byType = db.SearchDocumentsAdvanced(new ArchiveSearchCriteria { DocumentTypeCode = "DONATION", Status = ArchiveDocumentStatus.Temporary }).Single();
            Assert.Equal("موقت", byType.StatusTitle);
            Assert.Equal(otherId, db.SearchDocumentsAdvanced(new ArchiveSearchCriteria { FieldCode = InstantRegistrationStandardFields.Occupation, FieldText = "کارمند", FieldOperator = ArchiveSearchOperator.Equals }).Single().Id);
            // IsEmpty needs no FieldText and counts the five contracts that never got an
            // Occupation value.
            Assert.Equal(5, db.SearchDocumentsAdvanced(new ArchiveSearchCriteria { FieldCode = InstantRegistrationStandardFields.Occupation, FieldOperator = ArchiveSearchOperator.IsEmpty }).Count);
            Assert.Empty(db.SearchDocumentsAdvanced(new ArchiveSearchCriteria { FromDocumentDateCanonical = "2023-07-30" }));
        }

        /// <summary>
        /// Two documents created today, one made temporary, one person and one three-byte
        /// attachment on document a give, in order: total 2, draft 1, temporary 1, final 0, people
        /// 1, today 2, scanned 1, today scans 1.
        /// </summary>
        [Fact]
        public void DashboardCountsTodayAndTrend()
        {
            var db = ArchiveKit.Database(out var context);
            var a = db.InsertDraft(ArchiveKit.Draft("الف"));
            db.InsertDraft(ArchiveKit.Draft("ب"));
            db.TransitionDocument(a, ArchiveDocumentStatus.Temporary, "");
            db.SavePerson(new ArchivePerson { PersonType = ArchivePersonType.Natural, FirstName = "علی" });
            var file = Path.Combine(ArchiveKit.TempFolder(), "scan.pdf");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3 });
            new ArchiveAttachmentStore(db, context).Add(a, file);

            var counts = db.GetDashboardCounts();
            Assert.Equal(new[] { 2, 1, 1, 0, 1, 2, 1, 1 }, new[] { counts.TotalDocuments, counts.DraftDocuments, counts.TemporaryDocuments, counts.FinalDocuments, counts.People, counts.TodayDocuments, counts.ScannedDocuments, counts.TodayScans });
            var trend = db.GetThirtyDayTrend();
            // Thirty daily entries end with today at index 29, which holds both documents, so the
            // whole trend sums to 2.
            Assert.Equal(30, trend.Count);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), trend[29].DateIso);
            Assert.Equal(2, trend[29].DocumentCount);
            Assert.Equal(2, trend.Sum(x => x.DocumentCount));
        }

        /// <summary>
        /// Two adds of one 100 by 80 PNG make two attachments in insertion order. A rotation of 450
        /// is stored as 90, since 450 minus 360 is 90, and lowering the second's sort order by one
        /// puts it first. Cropping the centre at 0.5 gives a 50 by 40 JPEG whose bytes begin with
        /// the FF D8 start marker.
        /// </summary>
        [Fact]
        public void AttachmentsAreStoredVerifiedOrderedAndCropped()
        {
            var db = ArchiveKit.Database(out var context);
            var doc = db.InsertDraft(ArchiveKit.Draft("سند"));
            var folder = ArchiveKit.TempFolder();
            var image = Path.Combine(folder, "page.png");
            using (var bitmap = new Bitmap(100, 80)) bitmap.Save(image, ImageFormat.Png);
            var store = new ArchiveAttachmentStore(db, context, Path.Combine(folder, "store"), 1000000);
            var first = store.Add(doc, image);
            var second = store.Add(doc, image);
            var items = db.GetAttachments(doc);
            Assert.Equal(new[] { first.AttachmentId, second.AttachmentId }, items.Select(x => x.AttachmentId));
            Assert.Equal("image/png", items[0].MimeType);

            db.UpdateAttachmentViewState(doc, second.AttachmentId, 450, items[1].SortOrder - 1, "روی سند");
            items = db.GetAttachments(doc);
            Assert.Equal(new[] { second.AttachmentId, first.AttachmentId }, items.Select(x => x.AttachmentId));
            Assert.Equal(90, items[0].RotationDegrees);

            byte[] cropped;
            using (var input = store.OpenReadVerified(items[0].StorageKey, items[0].Sha256))
                cropped = new ArchiveImageCropService().CropCenter(input, 0.5);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, cropped.Take(2));
            using (var decoded = new Bitmap(new MemoryStream(cropped))) Assert.Equal(new Size(50, 40), decoded.Size);

            // Appending one character to the second attachment's stored file, now items[0], makes
            // its content differ from the recorded Sha256, so a verified open throws.
            File.AppendAllText(second.SafeStoredPath, "x");
            Assert.Throws<InvalidDataException>(() => store.OpenReadVerified(items[0].StorageKey, items[0].Sha256));
            Assert.Throws<UnauthorizedAccessException>(() => store.OpenReadVerified("../" + Path.GetFileName(image), items[0].Sha256));
            // The same store root with 10 in place of 1000000 makes Add of this image throw
            // InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new ArchiveAttachmentStore(db, context, Path.Combine(folder, "store"), 10).Add(doc, image));
        }
    }
}
