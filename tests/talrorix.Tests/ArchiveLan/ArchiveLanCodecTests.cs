/*
 * These tests cover the LAN archive transport. The frame codec writes a length-prefixed message
 * with a size cap, and the binary wire codec round-trips contexts, documents and mutation results
 * with bounded strings. Account authority is built from live server claims produced by LanOffice,
 * and mailbox crypto protects pairing exports with a password and private files with a binding
 * string. Path safety keeps mailbox paths inside their root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using Xunit;

namespace talrorix.Tests.ArchiveLan
{
    public class ArchiveLanCodecTests
    {
        [Fact]
        public void FramesRoundTripAndAnOversizedLengthIsRefusedBeforeReading()
        {
            var stream = new MemoryStream();
            // A frame is a four-byte length followed by the payload; the { 5, 0, 0, 0, 1 } case
            // below shows the length is read little-endian.
            ArchiveLanDataFrameCodec.WriteFrame(stream, new byte[] { 9, 8, 7 });
            stream.Position = 0;
            Assert.Equal(new byte[] { 9, 8, 7 }, ArchiveLanDataFrameCodec.ReadFrame(stream));
            Assert.Throws<InvalidDataException>(() => ArchiveLanDataFrameCodec.WriteFrame(new MemoryStream(), new byte[ArchiveLanDataFrameCodec.MaxMessageBytes + 1]));
            // A length above MaxMessageBytes is refused on write, and on read as soon as the
            // prefix is seen, before any payload is read.
            Assert.Throws<InvalidDataException>(() => ArchiveLanDataFrameCodec.ReadFrame(new MemoryStream(BitConverter.GetBytes(ArchiveLanDataFrameCodec.MaxMessageBytes + 1))));
            // The prefix promises five bytes but only one follows, which raises
            // EndOfStreamException.
            Assert.Throws<EndOfStreamException>(() => ArchiveLanDataFrameCodec.ReadFrame(new MemoryStream(new byte[] { 5, 0, 0, 0, 1 })));
        }

        [Fact]
        public void WireCodecRoundTripsContextDocumentAndMutationAndRefusesBadStrings()
        {
            var buffer = new MemoryStream(); var w = new BinaryWriter(buffer);
            // A null DeviceId is written and comes back as "", and the certificate thumbprint is
            // not on the wire; it comes from the reader's argument.
            ArchiveLanDataWireCodec.WriteContext(w, new ArchiveLanDataRequestContext { SessionToken = "3|x", OperationId = "op", OfficeId = "office-77", DeviceId = null });
            ArchiveLanDataWireCodec.WriteDocument(w, new ArchiveDocument { Id = "d1", Title = "سند", DocumentTypeCode = "OTHER", DocumentTypeVersion = 2, RevisionNumber = 5 });
            ArchiveLanDataWireCodec.WriteMutation(w, new ArchiveLanDataMutationResult { Conflict = true, EntityId = "d1", RevisionNumber = 6, StatusCode = "RevisionConflict", ConflictId = "c" });
            buffer.Position = 0; var r = new BinaryReader(buffer);
            var context = ArchiveLanDataWireCodec.ReadContext(r, "THUMB");
            Assert.Equal(new[] { "3|x", "op", "office-77", "", "THUMB" }, new[] { context.SessionToken, context.OperationId, context.OfficeId, context.DeviceId, context.CertificateThumbprint });
            var document = ArchiveLanDataWireCodec.ReadDocument(r);
            Assert.Equal(new object[] { "d1", "سند", 2, 5 }, new object[] { document.Id, document.Title, document.DocumentTypeVersion, document.RevisionNumber });
            var mutation = ArchiveLanDataWireCodec.ReadMutation(r);
            // A mutation marked as a conflict reads back with Applied false.
            Assert.True(mutation.Conflict && !mutation.Applied && mutation.RevisionNumber == 6 && mutation.ConflictId == "c");
            Assert.Throws<InvalidDataException>(() => ArchiveLanDataWireCodec.WriteString(new BinaryWriter(new MemoryStream()), new string('x', ArchiveLanDataWireCodec.MaxStringBytes + 1)));
            // A negative length is refused; a one-byte payload of 0xff that is not valid text
            // fails with an ArgumentException-derived error.
            Assert.Throws<InvalidDataException>(() => ArchiveLanDataWireCodec.ReadString(new BinaryReader(new MemoryStream(BitConverter.GetBytes(-1)))));
            Assert.ThrowsAny<ArgumentException>(() => ArchiveLanDataWireCodec.ReadString(new BinaryReader(new MemoryStream(new byte[] { 1, 0, 0, 0, 0xff }))));
        }

        [Fact]
        public void AccountAuthorityComesFromLiveServerClaimsAndOnlyThePrimaryGetsRestore()
        {
            // The primary device's claims yield office-77 and actor office-9, two registered
            // devices, and a transport context that includes Restore and Search.
            var primary = ArchiveLanAccountAuthority.FromServer(true, LanOffice.Claims("HW-P"), "HW-P");
            Assert.Equal(new[] { "office-77", "office-9" }, new[] { primary.OfficeId, primary.ActorId });
            Assert.Equal(2, primary.Devices.Count);
            Assert.True(primary.TransportContext().Has(ArchivePermission.Restore | ArchivePermission.Search));
            var branch = ArchiveLanAccountAuthority.FromServer(true, LanOffice.Claims("HW-B"), "HW-B");
            Assert.False(branch.IsPrimary);
            // A branch device gets Backup and Create but not Restore.
            Assert.False(branch.TransportContext().Has(ArchivePermission.Restore));
            Assert.True(branch.TransportContext().Has(ArchivePermission.Backup | ArchivePermission.Create));
            // A hwid that does not match the claims is refused.
            Assert.Throws<UnauthorizedAccessException>(() => ArchiveLanAccountAuthority.FromServer(true, LanOffice.Claims("HW-B"), "HW-Z"));
            // Each case changes one claim: a Cloud token audience, a server time five minutes old,
            // or a branch claiming to be primary. Each alone is refused.
            foreach (var change in new[] { new KeyValuePair<string, object>("token_audience", "Cloud"), new KeyValuePair<string, object>("server_time_utc", DateTime.UtcNow.AddMinutes(-5).ToString("o")), new KeyValuePair<string, object>("is_primary_hwid", true) })
            {
                var claims = LanOffice.Claims("HW-B"); claims[change.Key] = change.Value;
                Assert.Throws<UnauthorizedAccessException>(() => ArchiveLanAccountAuthority.FromServer(true, claims, "HW-B"));
            }
            // Once ExpiresUtc has passed, no transport context is issued.
            branch.ExpiresUtc = DateTime.UtcNow.AddSeconds(-1);
            Assert.Throws<UnauthorizedAccessException>(() => branch.TransportContext());
        }

        [Fact]
        public void PairingFileOpensOnlyWithItsPasswordAndPrivateFilesOnlyWithTheirBinding()
        {
            using (var office = new LanOffice())
            {
                // The pairing export is sealed with the password, which must meet a minimum
                // length. Importing restores the peer secret and public key, and a wrong password
                // fails with CryptographicException.
                var pairing = ArchiveLanMailboxCrypto.ExportPairing(office.BranchConfig, "correct horse battery");
                var imported = ArchiveLanMailboxCrypto.ImportPairing<ArchiveLanMailboxConfiguration>(pairing, "correct horse battery");
                Assert.Equal(office.BranchConfig.Peers[0].Secret, imported.Peers[0].Secret);
                Assert.Equal(office.BranchConfig.PublicKey, imported.PublicKey);
                Assert.Throws<CryptographicException>(() => ArchiveLanMailboxCrypto.ImportPairing<ArchiveLanMailboxConfiguration>(pairing, "wrong horse battery"));
                Assert.Throws<ArgumentException>(() => ArchiveLanMailboxCrypto.ExportPairing(office.BranchConfig, "short"));

                var path = office.Dir("b", "mailbox.bin");
                // The private file is tied to its binding string; loading with another binding
                // fails.
                ArchiveLanMailboxCrypto.SavePrivate(path, office.PrimaryConfig, "binding-1");
                Assert.Equal(office.PrimaryConfig.PrivateKey, ArchiveLanMailboxCrypto.LoadPrivate<ArchiveLanMailboxConfiguration>(path, "binding-1").PrivateKey);
                Assert.ThrowsAny<CryptographicException>(() => ArchiveLanMailboxCrypto.LoadPrivate<ArchiveLanMailboxConfiguration>(path, "binding-2"));
            }
        }

        [Fact]
        public void MailboxPathsStayInsideTheirRoot()
        {
            var root = Path.GetTempPath();
            // Child returns the full path under the root and refuses "..", either slash, a
            // drive-relative name and blanks with IOException.
            Assert.Equal(Path.Combine(Path.GetFullPath(root), "a", "b"), ArchiveLanPathSafety.Child(root, "a", "b"));
            foreach (var bad in new[] { "..", "a\\b", "a/b", "c:x", " " }) Assert.Throws<IOException>(() => ArchiveLanPathSafety.Child(root, bad));
            Assert.Throws<IOException>(() => ArchiveLanPathSafety.Root("relative", true));
            // A source path other than the given root is refused, even one that lies under it.
            Assert.Throws<UnauthorizedAccessException>(() => ArchiveLanPathSafety.RequireArchiveSource(root, Path.Combine(root, "other")));
        }
    }
}
