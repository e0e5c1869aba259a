/*
 * Seals objects into authenticated, optionally RSA-signed binary envelopes and opens them again,
 * and also provides atomic file writes, per-user protected files and password-wrapped pairing
 * data. Seal serializes to JSON and hashes the secret with SHA-512. It encrypts with AES under the
 * first 32 bytes of that digest, tags the framed body with HMAC-SHA256 under the last 32,
 * optionally signs body plus tag, and length-prefixes both parts. Open reverses that order:
 * framing, then signature, then tag, then decryption. ExportPairing and ImportPairing put a PBKDF2
 * salt in front of a sealed envelope.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public static class ArchiveLanMailboxCrypto
    {
        /// <summary>
        /// 8388608 is 8 × 1024 × 1024, an 8 MiB ceiling that applies both to JSON text length and
        /// to serialized plaintext.
        /// </summary>
        public const int MaximumEnvelope = 8388608;
        /// <summary>
        /// A new serializer is built on every call, so the static methods share no serializer
        /// state.
        /// </summary>
        static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = MaximumEnvelope, RecursionLimit = 64 };
        public static string Serialize(object value) => Json().Serialize(value);
        public static T Deserialize<T>(string value) => Json().Deserialize<T>(value);
        /// <summary>
        /// Lowercase hex without separators, always 64 characters long for SHA-256.
        /// </summary>
        public static string Hash(byte[] value) { using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
        public static string HashText(string value) { return Hash(Encoding.UTF8.GetBytes(value ?? "")); }
        public static byte[] Random(int count) { var b = new byte[count]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
        public static byte[] Seal(object value, byte[] secret, string privateSigningKey = null)
        {
            if (secret == null || secret.Length < 32) throw new CryptographicException("کلید لفافه ناکافی است");
            var plain = Encoding.UTF8.GetBytes(Serialize(value));
            if (plain.Length > MaximumEnvelope) throw new InvalidDataException("حجم لفافه بیش از حد مجاز است");
            // Both keys come from one SHA-512 digest of the secret, so the same secret on both
            // ends yields the same AES key and the same HMAC key.
            byte[] material; using (var sha = SHA512.Create()) material = sha.ComputeHash(secret);
            byte[] iv; byte[] cipher; using (var aes = Aes.Create())
            {
                // A fresh random IV on every call means that sealing the same value twice gives
                // different bytes.
                aes.Key = material.Take(32).ToArray(); aes.GenerateIV(); iv = aes.IV;
                using (var enc = aes.CreateEncryptor()) cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] body; using (var memory = new MemoryStream()) using (var writer = new BinaryWriter(memory))
            {
                // Body layout is a 4-byte marker, a 16-byte IV, a 4-byte cipher length and then
                // the cipher; Open reads the same fields in the same order.
                writer.Write(843992141); writer.Write(iv); writer.Write(cipher.Length); writer.Write(cipher); writer.Flush(); body = memory.ToArray();
            }
            byte[] tag; using (var hmac = new HMACSHA256(material.Skip(32).ToArray())) tag = hmac.ComputeHash(body);
            var signed = body.Concat(tag).ToArray(); byte[] signature = new byte[0];
            // Signs the body and tag together; when no key is given, the signature stays
            // zero-length.
            if (privateSigningKey != null) using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(privateSigningKey); signature = rsa.SignData(signed, CryptoConfig.MapNameToOID("SHA256")); }
            // The outer frame holds the length of body plus tag, those bytes, the signature length
            // and the signature. Plaintext and derived keys are zeroed before returning.
            using (var memory = new MemoryStream()) using (var writer = new BinaryWriter(memory)) { writer.Write(signed.Length); writer.Write(signed); writer.Write(signature.Length); writer.Write(signature); writer.Flush(); Array.Clear(plain, 0, plain.Length); Array.Clear(material, 0, material.Length); return memory.ToArray(); }
        }
        public static T Open<T>(byte[] envelope, byte[] secret, string expectedPublicKey = null)
        {
            if (secret == null || secret.Length < 32 || envelope == null || envelope.Length > MaximumEnvelope + 4096) throw new CryptographicException("لفافه یا کلید نامعتبر است");
            byte[] signed, signature;
            using (var memory = new MemoryStream(envelope, false)) using (var reader = new BinaryReader(memory))
            {
                // 56 is the smallest body plus tag that can exist: 4 + 16 + 4 header bytes with an
                // empty cipher, plus the 32-byte tag.
                var length = reader.ReadInt32(); if (length < 56 || length > MaximumEnvelope + 1024) throw new InvalidDataException();
                signed = reader.ReadBytes(length); if (signed.Length != length) throw new EndOfStreamException();
                var signatureLength = reader.ReadInt32(); if (signatureLength < 0 || signatureLength > 1024) throw new InvalidDataException();
                // Trailing bytes after the signature are refused.
                signature = reader.ReadBytes(signatureLength); if (signature.Length != signatureLength || memory.Position != memory.Length) throw new InvalidDataException();
            }
            // The signature is checked only when a public key is given, and in that case an empty
            // signature is refused.
            if (expectedPublicKey != null) using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(expectedPublicKey); if (signature.Length == 0 || !rsa.VerifyData(signed, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new CryptographicException("امضای لفافه نامعتبر است"); }
            byte[] material;
            using (var sha = SHA512.Create()) material = sha.ComputeHash(secret);
            byte[] computed; using (var hmac = new HMACSHA256(material.Skip(32).ToArray())) computed = hmac.ComputeHash(signed, 0, signed.Length - 32);
            // All 32 bytes are compared before deciding, so the time taken does not depend on
            // where the first mismatch lies.
            var difference = 0; for (var i = 0; i < 32; i++) difference |= computed[i] ^ signed[signed.Length - 32 + i]; if (difference != 0) throw new CryptographicException("یکپارچگی لفافه نامعتبر است");
            using (var memory = new MemoryStream(signed, 0, signed.Length - 32, false)) using (var reader = new BinaryReader(memory))
            {
                if (reader.ReadInt32() != 843992141) throw new InvalidDataException();
                var iv = reader.ReadBytes(16); var count = reader.ReadInt32(); if (count < 1 || count > MaximumEnvelope + 32) throw new InvalidDataException();
                var cipher = reader.ReadBytes(count); if (cipher.Length != count || memory.Position != memory.Length) throw new InvalidDataException();
                using (var aes = Aes.Create())
                {
                    aes.Key = material.Take(32).ToArray(); aes.IV = iv;
                    // The decrypted bytes and the derived key material are cleared even when
                    // deserialization throws.
                    using (var decrypt = aes.CreateDecryptor()) { var plain = decrypt.TransformFinalBlock(cipher, 0, cipher.Length); try { return Deserialize<T>(Encoding.UTF8.GetString(plain)); } finally { Array.Clear(plain, 0, plain.Length); Array.Clear(material, 0, material.Length); } }
                }
            }
        }
        /// <summary>
        /// Writes to a uniquely named temp file with CreateNew, flushes it to disk, then replaces
        /// or moves it onto the target. The finally block removes the temp file if either step
        /// failed.
        /// </summary>
        public static void AtomicWrite(string path, byte[] bytes) { ArchiveLanPathSafety.CheckReparse(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); var temporary = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp"; try { using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path); } finally { if (File.Exists(temporary)) File.Delete(temporary); } }
        /// <summary>
        /// Uses DPAPI for the current user with the binding mixed into the entropy, so LoadPrivate
        /// must pass the same binding to read the file back.
        /// </summary>
        public static void SavePrivate(string path, object value, string binding) { AtomicWrite(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(Serialize(value)), Encoding.UTF8.GetBytes("bygi-calvono-private-" + binding), DataProtectionScope.CurrentUser)); }
        public static T LoadPrivate<T>(string path, string binding) { ArchiveLanPathSafety.CheckReparse(path); var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Encoding.UTF8.GetBytes("bygi-calvono-private-" + binding), DataProtectionScope.CurrentUser); try { return Deserialize<T>(Encoding.UTF8.GetString(bytes)); } finally { Array.Clear(bytes, 0, bytes.Length); } }
        public static byte[] ExportPairing(object value, string password)
        {
            if (string.IsNullOrWhiteSpace(password) || password.Length < 12) throw new ArgumentException("رمز تأیید ناکافی است");
            var salt = Random(32);
            // 200000 PBKDF2-SHA256 iterations turn the password into a 32-byte secret. The output
            // is the 32-byte salt followed by the envelope.
            using (var derive = new Rfc2898DeriveBytes(password, salt, 200000, HashAlgorithmName.SHA256))
            {
                return salt.Concat(Seal(value, derive.GetBytes(32))).ToArray();
            }
        }
        public static T ImportPairing<T>(byte[] bytes, string password)
        {
            // Rejects input under 64 bytes or over MaximumEnvelope before running the slow key
            // derivation.
            if (bytes == null || bytes.Length < 64 || bytes.Length > MaximumEnvelope) throw new InvalidDataException();
            using (var derive = new Rfc2898DeriveBytes(password, bytes.Take(32).ToArray(), 200000, HashAlgorithmName.SHA256))
                return Open<T>(bytes.Skip(32).ToArray(), derive.GetBytes(32));
        }
    }
}
