using System;
using talrorix.AdvancedArchive.Domain;
using Xunit;

namespace talrorix.Tests
{
    public class ArchiveDocumentTests
    {
        [Fact]
        public void DraftMovesToTemporaryOnlyWhenItsContentIsComplete()
        {
            var document = new ArchiveDocument { OfficeId = "office-1", DocumentTypeCode = "sale", Title = "سند فروش" };
            Assert.Equal(2, document.ValidateFor(ArchiveDocumentStatus.Temporary).Count);
            document.CaseNumber = "14";
            document.DocumentDatePersian = "۱۴۰۲/۵/۷";
            document.NormalizeAndValidateDates();
            Assert.Empty(document.ValidateFor(ArchiveDocumentStatus.Temporary));
            document.TransitionTo(ArchiveDocumentStatus.Temporary, null);
            Assert.Equal(ArchiveDocumentStatus.Temporary, document.Status);
            Assert.Equal(2, document.ValidateFor(ArchiveDocumentStatus.Final).Count);
        }
    }
}
