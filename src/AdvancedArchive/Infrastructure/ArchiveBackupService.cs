/*
 * Creates and restores encrypted full backups of the archive. CreateFullBackup copies the live
 * database, zips it with the attachment store and the optional legacy folder, then streams the zip
 * through AES. A pass-through transform feeds each cipher byte into the HMAC on its way to the
 * file. Restore reverses this: it checks the HMAC over the whole file, decrypts to a temporary zip
 * beside the target and extracts only the expected entry names. Both operations demand their own
 * permission first, and they remove their temporary files and clear key material on every exit.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// Hash and size of the sealed package file as finally written.
    /// </summary>
    public sealed class ArchiveBackupResult { public string Sha256 { get; set; } public long SizeBytes { get; set; } }

    /// <summary>
    /// A full archive package: a zip of the database (advanced-archive.sqlite), the attachment
    /// store (attachments/) and the legacy archive files (legacy/), encrypted with AES-CBC and
    /// closed by an HMAC-SHA256 over everything before it. Keys come from SHA-512 of the secret as
    /// in ArchiveLanMailboxCrypto.Seal: the first 32 bytes for AES, the last 32 for the HMAC.
    /// Layout: [int magic][16-byte IV][cipher][32-byte HMAC].
    /// </summary>
    public sealed class ArchiveBackupService
    {
        /// <summary>
        /// Written as the first four bytes of a package and checked on restore after the HMAC has
        /// passed.
        /// </summary>
        const int Magic = 843992142;
        const string DatabaseEntry = "advanced-archive.sqlite", AttachmentFolder = "attachments", LegacyFolder = "legacy";
        private readonly AdvancedArchiveDatabase _database;
        private readonly ArchiveAttachmentStore _attachments;
        private readonly ArchiveSecurityContext _context;
        /// <summary>
        /// Optional; when null, blank or missing, the backup has no legacy/ entries.
        /// </summary>
        private readonly string _legacyRoot;

        public ArchiveBackupService(AdvancedArchiveDatabase database, ArchiveAttachmentStore attachments, ArchiveSecurityContext context, string legacyRoot = null)
        {
            if (database == null) throw new ArgumentNullException("database");
            if (attachments == null) throw new ArgumentNullException("attachments");
            if (context == null) throw new ArgumentNullException("context");
            _database = database; _attachments = attachments; _context = context; _legacyRoot = legacyRoot;
        }

        public ArchiveBackupResult CreateFullBackup(string packagePath, string secret, CancellationToken cancellation = default(CancellationToken))
        {
            _context.Demand(ArchivePermission.Backup);
            string package = Path.GetFullPath(packagePath);
            Directory.CreateDirectory(Path.GetDirectoryName(package));
            // One random suffix serves all three temporaries, which sit beside the package. The
            // finally removes whichever of them remain.
            string stamp = "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            string copy = package + ".db" + stamp, zip = package + ".zip" + stamp, sealedPackage = package + stamp;
            try
            {
                // VACUUM INTO gives a consistent copy of the live database without locking writers
                // out for the length of the zip.
                using (var connection = new SQLiteConnection("Data Source=" + _database.DatabasePath + ";Pooling=False"))
                using (var command = connection.CreateCommand())
                {
                    // The copy path is passed as a parameter. With Pooling=False, disposing the
                    // connection really closes the database file.
                    connection.Open(); command.CommandText = "VACUUM INTO @path;"; command.Parameters.AddWithValue("@path", copy); command.ExecuteNonQuery();
                }
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    // The database copy becomes a single root entry, while attachment and legacy
                    // files go under their folder names.
                    archive.CreateEntryFromFile(copy, DatabaseEntry, CompressionLevel.Optimal);
                    // A missing attachment root adds no entries instead of failing.
                    AddFolder(archive, _attachments.RootPath, AttachmentFolder, Directory.Exists(_attachments.RootPath) ? Directory.GetFiles(_attachments.RootPath, "*", SearchOption.AllDirectories) : new string[0], cancellation);
                    if (!string.IsNullOrWhiteSpace(_legacyRoot) && Directory.Exists(_legacyRoot)) AddFolder(archive, _legacyRoot, LegacyFolder, ArchiveLanPathSafety.ArchiveFiles(_legacyRoot), cancellation);
                }
                // Derived only after the zip is complete, and cleared in the finally once
                // encryption ends.
                byte[] material = Material(secret);
                try
                {
                    using (var aes = Aes.Create())
                    using (var hmac = new HMACSHA256(material.Skip(32).ToArray()))
                    using (var output = new FileStream(sealedPackage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // A fresh random IV for every package, stored in the header because
                        // restore needs it.
                        aes.Key = material.Take(32).ToArray(); aes.GenerateIV();
                        var header = BitConverter.GetBytes(Magic).Concat(aes.IV).ToArray();
                        // The header, 4 magic bytes plus 16 IV bytes (20 in all), goes into the
                        // HMAC first, so the tag covers it too.
                        output.Write(header, 0, header.Length); hmac.TransformBlock(header, 0, header.Length, null, 0);
                        // The encryptor writes into the hashing stream, which passes cipher bytes
                        // to the file unchanged while adding them to the HMAC. leaveOpen keeps
                        // output open for the tag.
                        using (var hashing = new CryptoStream(output, new MacTransform(hmac), CryptoStreamMode.Write, true))
                        using (var encrypting = new CryptoStream(hashing, aes.CreateEncryptor(), CryptoStreamMode.Write, true))
                        using (var input = File.OpenRead(zip)) Copy(input, encrypting, cancellation);
                        // Runs only after both CryptoStreams are disposed, so the final padded
                        // block has already passed through the HMAC. Moving this earlier would
                        // leave that block out of the tag.
                        hmac.TransformFinalBlock(new byte[0], 0, 0);
                        // Flush(true) pushes the data to disk before the rename.
                        output.Write(hmac.Hash, 0, hmac.Hash.Length); output.Flush(true);
                    }
                }
                finally { Array.Clear(material, 0, material.Length); }
                // File.Move does not overwrite, so an existing file at packagePath makes the
                // backup fail; the temporaries are still removed.
                File.Move(sealedPackage, package);
                return new ArchiveBackupResult { Sha256 = ArchiveLanFileHash.Sha256File(package), SizeBytes = new FileInfo(package).Length };
            }
            finally { foreach (var temporary in new[] { copy, zip, sealedPackage }) if (File.Exists(temporary)) File.Delete(temporary); }
        }

        /// <summary>
        /// The whole package is authenticated before any byte is decrypted; the target must be
        /// missing or empty, and only the package's three known places are written, inside it.
        /// </summary>
        public void RestoreToEmptyDirectory(string packagePath, string secret, string targetDirectory, CancellationToken cancellation = default(CancellationToken))
        {
            _context.Demand(ArchivePermission.Restore);
            // Trimmed so the prefix test during extraction adds exactly one separator.
            string target = Path.GetFullPath(targetDirectory).TrimEnd(Path.DirectorySeparatorChar);
            if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any()) throw new IOException("پوشۀ بازگردانی خالی نیست.");
            byte[] material = Material(secret);
            // The temporary zip sits beside the target, not inside it, so it never counts as
            // content there.
            string zip = target + ".restore-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                using (var input = new FileStream(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The smallest accepted package is 68 bytes: a 20-byte header, one 16-byte AES
                    // block and the 32-byte tag.
                    if (input.Length < 20 + 16 + 32) throw new InvalidDataException("بستۀ پشتیبان ناقص است.");
                    // Everything before the tag, header included, which is exactly what
                    // CreateFullBackup fed to the HMAC.
                    long body = input.Length - 32;
                    byte[] computed;
                    using (var hmac = new HMACSHA256(material.Skip(32).ToArray()))
                    {
                        var buffer = new byte[81920]; long left = body; int read;
                        // Reads at most body bytes, so the tag itself is never hashed.
                        while (left > 0 && (read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0) { cancellation.ThrowIfCancellationRequested(); hmac.TransformBlock(buffer, 0, read, null, 0); left -= read; }
                        hmac.TransformFinalBlock(buffer, 0, 0); computed = hmac.Hash;
                    }
                    var tag = new byte[32]; input.Read(tag, 0, 32);
                    // ORs together the XOR of every byte pair, so all 32 bytes are compared
                    // wherever the first difference lies.
                    int difference = 0; for (int i = 0; i < 32; i++) difference |= computed[i] ^ tag[i];
                    if (difference != 0) throw new CryptographicException("یکپارچگی بستۀ پشتیبان نامعتبر است.");
                    // Rewinds to parse the header only after the tag has matched.
                    input.Position = 0;
                    var header = new byte[20]; input.Read(header, 0, 20);
                    if (BitConverter.ToInt32(header, 0) != Magic) throw new InvalidDataException("بستۀ پشتیبان شناخته نیست.");
                    using (var aes = Aes.Create())
                    {
                        aes.Key = material.Take(32).ToArray(); aes.IV = header.Skip(4).ToArray();
                        // Given the length body - 20, which is the cipher bytes between the header
                        // and the tag.
                        using (var cipher = new DailyRecoveryBoundedStream(input, body - 20))
                        using (var decrypting = new CryptoStream(cipher, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        using (var output = new FileStream(zip, FileMode.CreateNew, FileAccess.Write, FileShare.None)) Copy(decrypting, output, cancellation);
                    }
                }
                // Created only after the package has decrypted in full.
                Directory.CreateDirectory(target);
                using (var archive = ZipFile.OpenRead(zip))
                    foreach (var entry in archive.Entries)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // Backslashes are normalised so the name checks below see a single
                        // separator.
                        string name = entry.FullName.Replace('\\', '/');
                        // Only the exact database entry name, or names under attachments/ or
                        // legacy/, pass; anything else stops the restore.
                        if (name != DatabaseEntry && !name.StartsWith(AttachmentFolder + "/", StringComparison.Ordinal) && !name.StartsWith(LegacyFolder + "/", StringComparison.Ordinal)) throw new InvalidDataException("بستۀ پشتیبان مسیر ناشناخته دارد.");
                        string destination = Path.GetFullPath(Path.Combine(target, name.Replace('/', Path.DirectorySeparatorChar)));
                        // Rejects names that resolve outside the target, such as
                        // attachments/../../x, and directory entries ending in a slash.
                        if (!destination.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || name.EndsWith("/", StringComparison.Ordinal)) throw new InvalidDataException("بستۀ پشتیبان مسیر ناامن دارد.");
                        Directory.CreateDirectory(Path.GetDirectoryName(destination));
                        // Overwrite is false, so a duplicated entry name throws instead of
                        // replacing the earlier file.
                        entry.ExtractToFile(destination, false);
                    }
            }
            finally { Array.Clear(material, 0, material.Length); if (File.Exists(zip)) File.Delete(zip); }
        }

        static byte[] Material(string secret)
        {
            // A null, empty or whitespace secret is refused before any hashing.
            if (string.IsNullOrWhiteSpace(secret)) throw new CryptographicException("کلید بستۀ پشتیبان ناکافی است.");
            // Hashes the UTF-8 bytes of the secret, so the same text always yields the same two
            // keys.
            using (var sha = SHA512.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(secret));
        }

        static void AddFolder(ZipArchive archive, string root, string folder, System.Collections.Generic.IEnumerable<string> files, CancellationToken cancellation)
        {
            // The trailing separator makes Substring below drop both the root and its separator: a
            // root named store and a file store\x\y.bin give attachments/x/y.bin.
            string full = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var file in files)
            {
                cancellation.ThrowIfCancellationRequested();
                // Skips in-progress files such as the .bin.tmp copies that Add writes before
                // renaming.
                if (file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) continue;
                archive.CreateEntryFromFile(file, folder + "/" + Path.GetFullPath(file).Substring(full.Length).Replace(Path.DirectorySeparatorChar, '/'), CompressionLevel.Optimal);
            }
        }

        static void Copy(Stream input, Stream output, CancellationToken cancellation)
        {
            // Cancellation is checked after each read of up to 81920 bytes, before that chunk is
            // written.
            var buffer = new byte[81920]; int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { cancellation.ThrowIfCancellationRequested(); output.Write(buffer, 0, read); }
        }

        /// <summary>Feeds the cipher bytes passing through into the HMAC.</summary>
        sealed class MacTransform : ICryptoTransform
        {
            readonly HMACSHA256 _mac; public MacTransform(HMACSHA256 mac) { _mac = mac; }
            /// <summary>
            /// A block size of 1 lets CryptoStream pass bytes straight through without holding back
            /// a partial block.
            /// </summary>
            public int InputBlockSize { get { return 1; } } public int OutputBlockSize { get { return 1; } }
            public bool CanTransformMultipleBlocks { get { return true; } } public bool CanReuseTransform { get { return false; } }
            /// <summary>
            /// Copies input to output unchanged after adding it to the HMAC; the caller finalises
            /// the HMAC itself.
            /// </summary>
            public int TransformBlock(byte[] input, int offset, int count, byte[] output, int outputOffset) { _mac.TransformBlock(input, offset, count, null, 0); Buffer.BlockCopy(input, offset, output, outputOffset, count); return count; }
            /// <summary>
            /// Feeds the last bytes into the HMAC without finalising it, so the caller can still
            /// finalise it afterwards.
            /// </summary>
            public byte[] TransformFinalBlock(byte[] input, int offset, int count) { _mac.TransformBlock(input, offset, count, null, 0); var copy = new byte[count]; Buffer.BlockCopy(input, offset, copy, 0, count); return copy; }
            public void Dispose() { }
        }
    }
}
