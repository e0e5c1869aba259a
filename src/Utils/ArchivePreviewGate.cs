/*
 * Checks a four-character password against a stored SHA-256 digest. Expected and Prefix are read
 * once from cjg when the type initialises. TryUnlock hashes Prefix followed by the password
 * characters, compares the result with Expected and sets IsUnlocked, which only Reset clears.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using cjg = baa.cjg;

namespace talrorix.Utils
{
    internal sealed partial class ArchivePreviewGate
    {
        private static readonly byte[] Expected =
            ExpectedDigest(cjg.agl());

        // A table without a Base64 digest (the placeholder) gives a zeroed SHA-256-sized digest,
        // so the gate stays shut instead of the type failing to initialise.
        private static byte[] ExpectedDigest(string encoded)
        {
            try { return Convert.FromBase64String(encoded); }
            catch (FormatException) { return new byte[32]; }
        }

        private static readonly byte[] Prefix =
            Encoding.UTF8.GetBytes(cjg.agM());

        internal bool IsUnlocked { get; private set; }

        internal bool TryUnlock(SecureString password)
        {
            // A null password or any length other than four fails before any unmanaged memory is
            // touched.
            if (password == null || password.Length != 4)
            {
                return false;
            }

            IntPtr pointer = IntPtr.Zero;
            byte[] candidate = new byte[Prefix.Length + 4];
            byte[] actual = null;

            try
            {
                Buffer.BlockCopy(Prefix, 0, candidate, 0, Prefix.Length);
                pointer = Marshal.SecureStringToBSTR(password);
                for (int i = 0; i < 4; i++)
                {
                    // The BSTR holds UTF-16 code units, so character i starts at byte offset i *
                    // 2.
                    int value = (ushort)Marshal.ReadInt16(pointer, i * 2);
                    // Code units above 127 cannot be stored in one byte unchanged, so they reject
                    // the password instead of being truncated.
                    if (value > sbyte.MaxValue)
                    {
                        return false;
                    }

                    candidate[Prefix.Length + i] = (byte)value;
                }

                using (SHA256 sha = SHA256.Create())
                {
                    actual = sha.ComputeHash(candidate);
                }

                // ORs every byte difference rather than stopping at the first mismatch, so timing
                // does not depend on where the digests differ.
                int difference = 0;
                for (int i = 0; i < Expected.Length; i++)
                {
                    difference |= Expected[i] ^ actual[i];
                }

                if (difference != 0)
                {
                    return false;
                }

                // A later failed attempt leaves this true; only Reset clears it.
                IsUnlocked = true;
                return true;
            }
            finally
            {
                // Runs on every exit, including early rejections. It zeroes and frees the
                // unmanaged copy and wipes both managed buffers.
                if (pointer != IntPtr.Zero)
                {
                    Marshal.ZeroFreeBSTR(pointer);
                }

                Array.Clear(candidate, 0, candidate.Length);
                if (actual != null)
                {
                    Array.Clear(actual, 0, actual.Length);
                }
            }
        }

        internal void Reset()
        {
            IsUnlocked = false;
        }
    }
}
