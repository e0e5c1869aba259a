/*
 * Tests three helpers: a lookup over legacy recording folders laid out as
 * root/1402/month-name/day/serial, a reader that lists and checks the recorded files of one id
 * inside such a folder, and a UI work queue that keeps only the newest request on each channel.
 * Folder builds that folder layout and fills it with one-character files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using talrorix.AdvancedArchive.Infrastructure;
using Xunit;

namespace talrorix.Tests
{
    public class ArchiveRecordingTests
    {
        static string Folder(string root, string month, string day, string serial, params string[] files)
        {
            // The year segment is always 1402.
            var folder = Path.Combine(root, "1402", month, day, serial);
            Directory.CreateDirectory(folder);
            foreach (var file in files) File.WriteAllText(Path.Combine(folder, file), "x");
            return folder;
        }

        [Fact]
        public void LegacyLookupFindsFoldersBySequenceNumber()
        {
            var root = ArchiveKit.TempFolder();
            Folder(root, PersianStrings.MonthMordad, "07", "56", "1402000000001.aec", "1402000000001-1.mp4");
            Folder(root, PersianStrings.MonthEsfand, "29", "56", "1402000000009-backup.aec");
            Folder(root, PersianStrings.MonthMehr, "01", "56", "1402000000003.aec", "1402000000004.aec");
            // The serial is given in Persian digits, and it still matches folders named 56. The
            // rows come back for the Mordad and Esfand folders in date order, and the Mehr folder
            // is not among them.
            var rows = ArchiveLegacyRecordingLookup.FindBySequence(root, "۵۶", "", CancellationToken.None);
            Assert.Equal(new[] { "1402-05-07", "1402-12-29" }, rows.Select(r => r.DocumentDate));
            // The Esfand folder holds only a -backup file, and its status differs from the Mordad
            // folder, which has the final file.
            Assert.Equal(new[] { PersianStrings.LegacyFinalFileConfirmed, PersianStrings.LegacyBackupFileOnlyNeedsReview }, rows.Select(r => r.StatusTitle));
            Assert.Equal(Path.Combine("1402", PersianStrings.MonthMordad, "07", "56"), rows[0].RelativeFolder);
            // A serial with a non-digit character is rejected, and so is the value "02" in the
            // third argument.
            Assert.Throws<InvalidOperationException>(() => ArchiveLegacyRecordingLookup.FindBySequence(root, "5a", "", CancellationToken.None));
            Assert.Throws<InvalidOperationException>(() => ArchiveLegacyRecordingLookup.FindBySequence(root, "56", "02", CancellationToken.None));
        }

        [Fact]
        public void RecordedFilesAreListedOnlyForTheirOwnIdInsideTheRoot()
        {
            var root = ArchiveKit.TempFolder();
            Folder(root, PersianStrings.MonthMordad, "07", "56", "1402000000001.aec", "page.jpg", "1402000000001-1.mp4", "notes.txt");
            var relative = Path.Combine("1402", PersianStrings.MonthMordad, "07", "56");
            // With true, three kinds are listed in this order; notes.txt is never listed.
            var files = ArchiveRecordedFileReader.ListFiles(root, relative, "1402000000001", true, CancellationToken.None);
            Assert.Equal(new[] { PersianStrings.KindAec, ArchiveRecordedFile.ImageKind, ArchiveRecordedFile.VideoKind }, files.Select(f => f.Kind));
            // With false, the same folder gives two files.
            Assert.Equal(2, ArchiveRecordedFileReader.ListFiles(root, relative, "1402000000001", false, CancellationToken.None).Count);
            Assert.True(ArchiveRecordedFileReader.VerifyFile(root, relative, "1402000000001", files[1], true, CancellationToken.None));
            // The date is given with a numeric month, 05, and the lookup returns the folder stored
            // under the month's name.
            Assert.Equal(relative, ArchiveRecordedFileReader.LocateExistingFolder(root, "1402/05/07", "56", "1402000000001"));
            // Asking for an id whose files are not in the folder throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => ArchiveRecordedFileReader.ListFiles(root, relative, "1402000000002", true, CancellationToken.None));
            // A relative path that climbs out of the given root with ".." is refused with
            // DirectoryNotFoundException.
            Assert.Throws<DirectoryNotFoundException>(() => ArchiveRecordedFileReader.ListFiles(Directory.CreateDirectory(Path.Combine(root, "other")).FullName, Path.Combine("..", relative), "1402000000001", true, CancellationToken.None));
        }

        [Fact]
        public async Task WorkQueueKeepsOnlyTheNewestRequestOfAChannel()
        {
            var queue = new ArchiveUiWorkQueue();
            var started = new ManualResetEventSlim(); var gate = new ManualResetEventSlim();
            // The older request signals started and then blocks on gate, so it is still running
            // when the newer one arrives.
            var older = queue.LatestAsync("search", token => { started.Set(); gate.Wait(5000); return 1; }, CancellationToken.None);
            Assert.True(started.Wait(5000));
            // The newer request is sent on the same channel while the older one is still blocked.
            var newer = queue.LatestAsync("search", token => 2, CancellationToken.None);
            gate.Set();
            // The older task ends as cancelled, even though its function would return 1.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => older);
            Assert.Equal(2, await newer);

            // The extra 5000 argument is passed with the request, and CancelAll cancels it before
            // it completes.
            var waiting = queue.LatestAsync("preview", token => 3, CancellationToken.None, 5000);
            queue.CancelAll();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting);
            // The wait for the queue to go idle is limited to five seconds, after which nothing is
            // pending.
            await queue.WaitForIdleAsync(new CancellationTokenSource(5000).Token);
            Assert.Equal(0, queue.Pending);
        }
    }
}
