/*
 * Computes a file's SHA-256 and compares it with an expected value. Both sides pass through the
 * same Replace calls and are upper-cased, so hashes written in different formats can still match.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace talrorix.Installers
{
    public static class HashHelper
    {
        public static bool VerifySha256(string filePath, string expectedSha256)
        {
            // A blank expected hash counts as a match, so the file is never read in that case.
            if (string.IsNullOrWhiteSpace(expectedSha256)) return true;
            string actual = ComputeSha256(filePath);
            string expected = Normalize(expectedSha256);
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        public static string ComputeSha256(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            using (var sha = SHA256.Create())
            {
                // BitConverter.ToString produces separated byte pairs; these are rewritten with
                // the same replacement Normalize uses for that separator, so both sides end up in
                // one form.
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace(baa.cjg.aO(), baa.cjg.k()).ToUpperInvariant();
            }
        }

        private static string Normalize(string value)
        {
            // Null is treated as the baa.cjg.k() value. Three separator strings are replaced
            // before trimming and upper-casing, and the comparison that follows also ignores case.
            return (value ?? baa.cjg.k()).Replace(baa.cjg.Cr(), baa.cjg.k()).Replace(baa.cjg.aO(), baa.cjg.k()).Replace(baa.cjg.ON(), baa.cjg.k()).Trim().ToUpperInvariant();
        }
    }
}
