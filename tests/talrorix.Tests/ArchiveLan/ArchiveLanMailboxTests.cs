/*
 * Tests the file-based mailbox between the branch and the primary over the shared folder that
 * LanOffice creates, plus the encrypted full backup. A branch enqueues a snapshot, and ProcessOnce
 * passes on each side then move it: the branch writes a packet, the primary checks it, restores it
 * into its own received directory and answers with a signed receipt, and the branch's next pass
 * takes that receipt and clears its pending entry. Reads from the branch are answered only while
 * the primary keeps processing, so every ReadAsync runs inside ServePrimary. A packet altered by
 * even one byte is refused and nothing is received.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using talrorix.AdvancedArchive.Infrastructure;
using talrorix.AdvancedArchive.Domain;
using Xunit;

namespace talrorix.Tests.ArchiveLan
{
    public class ArchiveLanMailboxTests
    {
        [Fact]
        public async System.Threading.Tasks.Task BranchSnapshotIsRestoredByThePrimaryAndAcknowledgedBySignedReceipt()
        {
            using (var office = new LanOffice())
            {
                var branch = office.BranchMailbox(); var primary = office.PrimaryMailbox();
                string documentId;
                // The document goes into the branch's own database, not the primary's replica.
                office.AddDocument(office.Dir("b", "advanced-archive.sqlite"), office.Dir("b", "attachments"), office.Branch.TransportContext(), "سند شعبه", new byte[] { 1, 2, 3 }, out documentId);
                Assert.True(branch.EnqueueCurrentSnapshot(CancellationToken.None));
                // A second enqueue, with nothing changed in between, returns false.
                Assert.False(branch.EnqueueCurrentSnapshot(CancellationToken.None));
                // The branch's pass writes the packet into the shared mailbox folder.
                branch.ProcessOnce(false, CancellationToken.None);
                // The primary's pass reads, checks and restores the packet and records a receipt.
                primary.ProcessOnce(false, CancellationToken.None);
                Assert.Equal("", primary.LastError);
                var receipt = Assert.Single(primary.Received());
                // The summary agrees with the single receipt, which came from HW-B.
                Assert.Equal("HW-B:1", primary.Summary());
                // ReceivedDirectory names the folder the snapshot was restored into, and its
                // database is opened with the primary's context.
                var restored = new AdvancedArchiveDatabase(Path.Combine(primary.ReceivedDirectory(receipt), "advanced-archive.sqlite"), office.Primary.TransportContext());
                Assert.Equal("سند شعبه", restored.GetDocument(documentId).Title);
                // The branch's second pass picks up the primary's receipt.
                branch.ProcessOnce(false, CancellationToken.None);
                Assert.Equal("", branch.LastError);
                // With the receipt processed, the branch's sync store, opened on its own private
                // folder, lists no pending snapshots.
                Assert.Empty(new ArchiveLanSyncStore(office.Dir("b", "private"), office.Branch.TransportContext()).PendingSnapshots(true));
                // A search in that snapshot answers its rows once, under the snapshot and its sender.
                using (office.ServePrimary(primary))
                {
                    // Passing receipt.Id as the last argument limits the search to that restored
                    // snapshot.
                    var row = Assert.Single((await branch.ReadAsync(AdvancedArchiveStrings.ArchiveLanSearch, "شعبه", null, null, CancellationToken.None, receipt.Id)).Documents);
                    // Each returned row names both the snapshot it came from and the device that
                    // sent it.
                    Assert.Equal(new[] { receipt.Id, "HW-B" }, new[] { row.SnapshotId, row.SourceDeviceId });
                }
            }
        }

        [Fact]
        public void BackupPackageRestoresOnlyWithItsSecretIntoAnEmptyFolder()
        {
            using (var office = new LanOffice())
            {
                var context = office.Primary.TransportContext(); string documentId;
                var added = office.AddDocument(office.Dir("a", "advanced-archive.sqlite"), office.Dir("a", "attachments"), context, "سند", new byte[] { 4, 5 }, out documentId);
                var db = new AdvancedArchiveDatabase(office.Dir("a", "advanced-archive.sqlite"), context);
                var backup = new ArchiveBackupService(db, new ArchiveAttachmentStore(db, context, office.Dir("a", "attachments"), 1 << 20), context);
                // The package is protected with secret-1, and the method returns the package's
                // SHA-256.
                var result = backup.CreateFullBackup(office.Dir("pkg"), "secret-1");
                // The hash is taken over office.Dir("pkg") as a single file, so the package is one
                // file and not a folder.
                Assert.Equal(ArchiveLanFileHash.Sha256File(office.Dir("pkg")), result.Sha256);
                // A different secret fails with CryptographicException.
                Assert.Throws<System.Security.Cryptography.CryptographicException>(() => backup.RestoreToEmptyDirectory(office.Dir("pkg"), "secret-2", office.Dir("r1")));
                // One empty file is enough to make r2 a non-empty folder.
                Directory.CreateDirectory(office.Dir("r2")); File.WriteAllText(office.Dir("r2", "x"), "");
                // A non-empty target is refused with IOException even when the secret is correct.
                Assert.Throws<IOException>(() => backup.RestoreToEmptyDirectory(office.Dir("pkg"), "secret-1", office.Dir("r2")));
                backup.RestoreToEmptyDirectory(office.Dir("pkg"), "secret-1", office.Dir("r3"));
                var restored = new AdvancedArchiveDatabase(office.Dir("r3", "advanced-archive.sqlite"), context);
                var info = Assert.Single(restored.GetAttachments(documentId));
                // OpenReadVerified checks the restored file against the hash recorded when it was
                // added, and its length of 2 matches the bytes 4 and 5.
                using (var stream = new ArchiveAttachmentStore(restored, context, office.Dir("r3", "attachments"), 1 << 20).OpenReadVerified(info.StorageKey, added.Sha256)) Assert.Equal(2, stream.Length);
            }
        }

        [Fact]
        public void TamperedSnapshotPacketIsRefused()
        {
            using (var office = new LanOffice())
            {
                var branch = office.BranchMailbox(); var primary = office.PrimaryMailbox();
                Assert.True(branch.EnqueueCurrentSnapshot(CancellationToken.None));
                branch.ProcessOnce(false, CancellationToken.None);
                // After the branch's pass exactly one .pachat packet exists anywhere under the
                // mailbox.
                var packet = Directory.GetFiles(office.Dir("store", "mailbox"), "*.pachat", SearchOption.AllDirectories).Single();
                // XOR with 0x55 flips bits in the middle byte, so the packet differs from what was
                // sent in exactly that byte.
                var bytes = File.ReadAllBytes(packet); bytes[bytes.Length / 2] ^= 0x55; File.WriteAllBytes(packet, bytes);
                primary.ProcessOnce(false, CancellationToken.None);
                Assert.Empty(primary.Received());
                // The error begins with a fixed message naming the sender, HW-B, and the
                // InvalidDataException that caused the refusal.
                Assert.StartsWith("بستۀ همگام‌سازی رد شد: HW-B - InvalidDataException", primary.LastError);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task DocumentSavedInTheWindowIsInTheLanOffice()
        {
            using (var office = new LanOffice())
            {
                ArchiveSecurityContext window; string error;
                // The context is resolved from HW-P's claims the way a signed-in window would get
                // it, and the resolver's error text becomes the assertion message.
                Assert.True(ArchiveAuthorizationResolver.TryResolve(true, LanOffice.Claims("HW-P"), out window, out error), error);
                var database = office.Dir("store", "replica", "advanced-archive.sqlite"); string documentId;
                var before = ArchiveLanMailbox.DataRevision(database, office.Primary.OfficeId, null);
                office.AddDocument(database, office.Dir("store", "replica", "attachments"), window, "سند پنجره", new byte[] { 1 }, out documentId);
                // A save made under the window's context changes the data revision of the replica
                // database, which is how the change shows up for the LAN office.
                Assert.NotEqual(before, ArchiveLanMailbox.DataRevision(database, office.Primary.OfficeId, null));
                var branch = office.BranchMailbox();
                using (office.ServePrimary(office.PrimaryMailbox()))
                    Assert.Equal(documentId, Assert.Single((await branch.ReadAsync(AdvancedArchiveStrings.ArchiveLanSearch, "پنجره", null, null, CancellationToken.None)).Documents).Id);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task BranchReadsSearchDocumentAndFileFromThePrimary()
        {
            using (var office = new LanOffice())
            {
                var branch = office.BranchMailbox(); var primary = office.PrimaryMailbox();
                // The content is 1,048,576 + 100 = 1,048,676 bytes, just over 1 MiB, filled with i
                // * 7 cut down to a byte so the bytes vary.
                var content = Enumerable.Range(0, 1048576 + 100).Select(i => (byte)(i * 7)).ToArray();
                string documentId;
                var attachment = office.AddDocument(office.Dir("store", "replica", "advanced-archive.sqlite"), office.Dir("store", "replica", "attachments"), office.Primary.TransportContext(), "قرارداد اجاره", content, out documentId);
                using (office.ServePrimary(primary))
                {
                    var found = await branch.ReadAsync(AdvancedArchiveStrings.ArchiveLanSearch, "اجاره", null, null, CancellationToken.None);
                    Assert.Equal(documentId, Assert.Single(found.Documents).Id);
                    var document = await branch.ReadAsync(AdvancedArchiveStrings.ArchiveLanDocument, null, documentId, null, CancellationToken.None);
                    Assert.Equal("قرارداد اجاره", document.Document.Title);
                    Assert.Equal(attachment.AttachmentId, Assert.Single(document.Attachments).AttachmentId);
                    // The file is written under the branch folder and checked against the
                    // attachment's SHA-256, and the method returns the saved file's path.
                    var file = await branch.DownloadAttachment(office.Dir("b"), documentId, attachment.AttachmentId, "application/pdf", attachment.Sha256, CancellationToken.None);
                    Assert.Equal(content, File.ReadAllBytes(file));
                    // An unknown attachment id comes back as an Error string on the result instead
                    // of as an exception.
                    var missing = await branch.ReadAsync("file", null, documentId, "no-such-attachment", CancellationToken.None);
                    Assert.False(string.IsNullOrEmpty(missing.Error));
                }
            }
        }
    }
}
