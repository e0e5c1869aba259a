/*
 * Tests three parts of the daily Excel archive: DailyExcelStore, which imports records by id and
 * compares them by source hash; a stream wrapper that stops reading at a set length; and the
 * shadow vault reader. WriteVault builds a vault file in the layout the reader checks: an 8-byte
 * marker, the iteration count, the salt, the IV, the AES ciphertext of the records as JSON, and an
 * HMAC-SHA256 tag over everything before it. Each test instance works in its own temp root, which
 * Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace talrorix.Tests
{
    public class DailyArchiveTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "daily-" + Guid.NewGuid().ToString("N"));

        public DailyArchiveTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private static DailyExcelRecord Record(string id, string title)
        {
            // The field order matches the named properties, and SourceHash is computed from these
            // same fields, so each record built here is consistent.
            var fields = new[] { id, "102", "012345", "17", "14020705", "88", title };
            return new DailyExcelRecord { Id = id, DocumentCode = "102", OfficeCode = "012345", Sequence = "17", DocumentDate = "14020705", CaseNumber = "88", Title = title, Fields = fields, SourceHash = DailyExcelRecord.ComputeHash(fields) };
        }

        [Fact]
        public void StoreImportsNewRecordsKeepsStoredOnesAndCountsUnchangedAndConflicts()
        {
            var store = new DailyExcelStore(_root);
            Assert.Empty(store.LoadAll());
            // Loading from a new store returns nothing and does not create the database file.
            Assert.False(File.Exists(DailyExcelStore.DatabasePath(_root)));

            var first = store.Import(new[] { Record("1", "فروش"), Record("2", "اجاره") });
            Assert.Equal(2, first.NewCount);

            // Record 1 is identical and counts as unchanged, record 2 has a different title and
            // counts as a conflict, and record 3 is new.
            var second = store.Import(new[] { Record("1", "فروش"), Record("2", "رهن"), Record("3", "وکالت") });
            Assert.Equal(1, second.NewCount);
            Assert.Equal(1, second.Unchanged);
            Assert.Equal(1, second.Conflicts);

            var loaded = store.LoadAll();
            Assert.Equal(new[] { "1", "2", "3" }, loaded.Select(x => x.Id));
            // On a conflict the stored title is kept and the incoming one is not applied.
            Assert.Equal("اجاره", loaded[1].Title);
            Assert.Equal(Record("2", "اجاره").Fields, loaded[1].Fields);
            // The loaded fields still hash to the stored SourceHash.
            Assert.Equal(loaded[1].SourceHash, DailyExcelRecord.ComputeHash(loaded[1].Fields));

            // The restore builds the database under a temporary name and moves it into place.
            string temporary = Path.Combine(_root, "probe.sqlite");
            // The second argument sets the database file path inside the same root.
            var probe = new DailyExcelStore(_root, temporary);
            Assert.Equal(3, probe.Import(loaded).NewCount);
            File.Move(temporary, temporary + ".moved");
            // The database still loads after being moved, so it is complete in that one file.
            Assert.Equal(3, new DailyExcelStore(_root, temporary + ".moved").LoadAll().Count);

            // A blank id is refused with InvalidDataException.
            Assert.Throws<InvalidDataException>(() => store.Import(new[] { new DailyExcelRecord { Id = " " } }));
        }

        [Fact]
        public void BoundedStreamStopsAtItsLengthAndLeavesTheRestUnread()
        {
            var inner = new MemoryStream(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            inner.Position = 10;
            var copy = new MemoryStream();
            // Starting at position 10 with a limit of 44 yields bytes 10 to 53, and the 16-byte
            // buffer reads them in pieces of 16, 16 and 12.
            using (var bounded = new DailyRecoveryBoundedStream(inner, 44)) bounded.CopyTo(copy, 16);
            Assert.Equal(Enumerable.Range(10, 44).Select(i => (byte)i), copy.ToArray());
            // The inner stream's next byte is 54, so the wrapper read nothing past its limit.
            Assert.Equal(54, inner.ReadByte());
        }

        private static void WriteVault(string path, string office, string code, List<DailyExcelRecord> records)
        {
            var salt = new byte[16]; var iv = new byte[16];
            using (var random = RandomNumberGenerator.Create()) { random.GetBytes(salt); random.GetBytes(iv); }
            byte[] keys;
            // PBKDF2 with SHA-256 and 200,000 iterations over office, a newline and the code
            // yields 64 bytes: the first 32 are the AES key and the last 32 the HMAC key.
            using (var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(office + "\n" + code), salt, 200000, HashAlgorithmName.SHA256)) keys = kdf.GetBytes(64);
            var file = new MemoryStream();
            file.Write(Encoding.ASCII.GetBytes("TRXVAULT"), 0, 8);
            // The iteration count is stored as four bytes in BitConverter's byte order.
            file.Write(BitConverter.GetBytes(200000), 0, 4);
            file.Write(salt, 0, 16); file.Write(iv, 0, 16);
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(records));
            using (var aes = Aes.Create())
            using (var encryptor = aes.CreateEncryptor(keys.Take(32).ToArray(), iv))
            {
                byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                file.Write(cipher, 0, cipher.Length);
            }
            using (var hmac = new HMACSHA256(keys.Skip(32).ToArray()))
            {
                // The tag covers the marker, count, salt, IV and ciphertext together.
                byte[] tag = hmac.ComputeHash(file.ToArray());
                file.Write(tag, 0, tag.Length);
            }
            File.WriteAllBytes(path, file.ToArray());
        }

        [Fact]
        public void ShadowVaultOpensOnlyForItsOfficeAndCodeAndRejectsDamagedRecords()
        {
            string path = SecureArchiveShadowVault.GetPath(_root);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            WriteVault(path, "12", "ABCD1234", new List<DailyExcelRecord> { Record("1", "فروش"), Record("2", "اجاره") });

            // Office numbers compare by digits without leading zeros; codes without dashes, any case.
            var records = SecureArchiveShadowVault.ReadVerifiedRecords(path, "۰۰۱۲", "abcd-1234");
            Assert.Equal(new[] { "1", "2" }, records.Select(x => x.Id));
            // Changing one character of the code, or the office number, is refused with
            // UnauthorizedAccessException.
            Assert.Throws<UnauthorizedAccessException>(() => SecureArchiveShadowVault.ReadVerifiedRecords(path, "12", "ABCD1235"));
            Assert.Throws<UnauthorizedAccessException>(() => SecureArchiveShadowVault.ReadVerifiedRecords(path, "13", "ABCD1234"));

            // A wrong code is refused and leaves no .local file behind.
            Assert.Throws<UnauthorizedAccessException>(() => SecureArchiveShadowVault.RebindLocalKey(path, "12", "WRONG"));
            Assert.False(File.Exists(path + ".local"));
            SecureArchiveShadowVault.RebindLocalKey(path, "12", "ABCD1234");
            Assert.True(File.Exists(path + ".local"));

            // Field 6 is changed after the hash was computed, so this record's SourceHash no
            // longer matches its fields.
            var damaged = Record("3", "رهن"); damaged.Fields[6] = "وکالت";
            WriteVault(path, "12", "ABCD1234", new List<DailyExcelRecord> { Record("1", "فروش"), damaged });
            Assert.Throws<InvalidDataException>(() => SecureArchiveShadowVault.ReadVerifiedRecords(path, "12", "ABCD1234"));
            // Each record is consistent by itself, but a repeated id still makes the vault
            // unreadable.
            WriteVault(path, "12", "ABCD1234", new List<DailyExcelRecord> { Record("1", "فروش"), Record("1", "فروش") });
            Assert.Throws<InvalidDataException>(() => SecureArchiveShadowVault.ReadVerifiedRecords(path, "12", "ABCD1234"));
        }
    }
}
