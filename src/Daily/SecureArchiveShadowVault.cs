using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace talrorix
{
    /// <summary>
    /// The encrypted shadow copy of an archive root's daily Excel records. Layout: 8-byte magic,
    /// int32 PBKDF2 rounds, 16-byte salt, 16-byte IV (44 bytes), then AES-256-CBC of the records
    /// as a UTF-8 JSON array, then an HMAC-SHA256 tag over everything before it. The keys come
    /// from the office number and the recovery code together, so a vault opens only for its own
    /// office.
    /// </summary>
    public static class SecureArchiveShadowVault
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TRXVAULT");
        private const int HeaderLength = 44;
        private const int TagLength = 32;
        private const long MaxVaultBytes = 512L * 1024 * 1024;

        public static string GetPath(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) throw new ArgumentNullException(nameof(root));
            return Path.Combine(root, "daily-excel", "daily-excel.vault");
        }

        /// <summary>
        /// Returns the vault's records only after the header, the tag for this office and code,
        /// and every record's hash and unique Id have been checked.
        /// </summary>
        public static List<DailyExcelRecord> ReadVerifiedRecords(string path, string office, string code)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < HeaderLength + 16 + TagLength || info.Length > MaxVaultBytes) throw new InvalidDataException("فایل گاوصندوق اکسل روزانه معتبر نیست.");
            byte[] content = File.ReadAllBytes(path);
            for (int i = 0; i < Magic.Length; i++) if (content[i] != Magic[i]) throw new InvalidDataException("فایل انتخاب‌شده گاوصندوق اکسل روزانه نیست.");
            int rounds = BitConverter.ToInt32(content, Magic.Length);
            if (rounds < 200000 || rounds > 1000000) throw new InvalidDataException("تنظیمات کلید گاوصندوق معتبر نیست.");
            int cipherLength = content.Length - HeaderLength - TagLength;
            if (cipherLength % 16 != 0) throw new InvalidDataException("محتوای گاوصندوق ناقص است.");
            byte[] salt = new byte[16], iv = new byte[16];
            Buffer.BlockCopy(content, 12, salt, 0, 16);
            Buffer.BlockCopy(content, 28, iv, 0, 16);
            byte[] keys = DeriveKeys(office, code, salt, rounds);
            try
            {
                byte[] tag;
                using (var hmac = new HMACSHA256(keys.Skip(32).ToArray())) tag = hmac.ComputeHash(content, 0, content.Length - TagLength);
                int difference = 0;
                for (int i = 0; i < TagLength; i++) difference |= tag[i] ^ content[content.Length - TagLength + i];
                if (difference != 0) throw new UnauthorizedAccessException("کد بازیابی یا شماره دفترخانه با این گاوصندوق همخوانی ندارد.");
                byte[] plain;
                using (var aes = Aes.Create())
                {
                    aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                    aes.Key = keys.Take(32).ToArray(); aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor()) plain = decryptor.TransformFinalBlock(content, HeaderLength, cipherLength);
                }
                var records = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<List<DailyExcelRecord>>(Encoding.UTF8.GetString(plain)) ?? new List<DailyExcelRecord>();
                var ids = new HashSet<string>(StringComparer.Ordinal);
                foreach (var record in records)
                {
                    if (record == null || string.IsNullOrWhiteSpace(record.Id) || !ids.Add(record.Id) || record.Fields == null ||
                        !string.Equals(record.SourceHash, DailyExcelRecord.ComputeHash(record.Fields), StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("یکی از ردیف‌های گاوصندوق آسیب دیده است.");
                }
                return records;
            }
            finally
            {
                Array.Clear(keys, 0, keys.Length);
            }
        }

        /// <summary>
        /// After the code is proven against the vault, binds the vault to this Windows user: the
        /// code is kept beside it (path + ".local"), protected with DPAPI for the current user.
        /// </summary>
        public static void RebindLocalKey(string path, string office, string code)
        {
            ReadVerifiedRecords(path, office, code);
            byte[] secret = Encoding.UTF8.GetBytes(NormalizeCode(code));
            byte[] entropy = Encoding.UTF8.GetBytes(NormalizeOffice(office));
            string localPath = path + ".local";
            string temporary = localPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(secret, entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(localPath)) File.Delete(localPath);
                File.Move(temporary, localPath);
            }
            finally
            {
                Array.Clear(secret, 0, secret.Length);
                try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
            }
        }

        private static byte[] DeriveKeys(string office, string code, byte[] salt, int rounds)
        {
            byte[] password = Encoding.UTF8.GetBytes(NormalizeOffice(office) + "\n" + NormalizeCode(code));
            try
            {
                using (var kdf = new Rfc2898DeriveBytes(password, salt, rounds, HashAlgorithmName.SHA256)) return kdf.GetBytes(64);
            }
            finally { Array.Clear(password, 0, password.Length); }
        }

        /// <summary>Office numbers compare by their digits without leading zeros.</summary>
        private static string NormalizeOffice(string office)
        {
            return new string(talrorix.AdvancedArchive.Domain.PersianDateValue.NormalizeDigits(office ?? string.Empty).Where(c => c >= '0' && c <= '9').ToArray()).TrimStart('0');
        }

        /// <summary>Codes are read without spaces or dashes and in upper case.</summary>
        private static string NormalizeCode(string code)
        {
            return new string((talrorix.AdvancedArchive.Domain.PersianDateValue.NormalizeDigits(code ?? string.Empty) ?? string.Empty).Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        }
    }
}
