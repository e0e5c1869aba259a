using System;
using System.IO;
using System.Security.Cryptography;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public static class ArchiveLanFileHash
    {
        /// <summary>
        /// SHA-256 of a file's bytes as 64 lowercase hex digits, the form ArchiveBackupResult and
        /// the mailbox hashes use, so the two compare with plain string equality.
        /// </summary>
        public static string Sha256File(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
