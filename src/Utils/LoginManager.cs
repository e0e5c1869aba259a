/*
 * Keeps the signed-in mobile number, its expiry, a protected server session token and a "seen"
 * counter as values of one key under HKEY_CURRENT_USER. Every registry access is wrapped in
 * try/catch, so readers return null, the baa.cjg.k() value or 0, and writers silently do nothing
 * on failure.
 */
using System;
using System.Text;

namespace talrorix.Utils
{
    public static class LoginManager
    {
        /// <summary>
        /// Every method uses this one subkey, so ClearLogin can remove the login values written by
        /// SaveLogin and SaveServerSessionToken.
        /// </summary>
        private static string RegistryPath
        {
            get { return baa.cjg.Cu(); }
        }

        public static string GetSavedLogin()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key != null)
                    {
                        string mobile = key.GetValue(baa.cjg.aHR()) as string;
                        string expireStr = key.GetValue(baa.cjg.aHr()) as string;

                        // Both values must be present: a missing or unparsable expiry hides the
                        // mobile number, just as an expired one does.
                        if (!string.IsNullOrEmpty(mobile) && double.TryParse(expireStr, out double expireTime))
                        {
                            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            // Expiry is compared in Unix seconds; e.g. a value of 1,015,552,000 is
                            // accepted until the clock reaches that second.
                            if (now < expireTime)
                            {
                                return mobile;
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        public static void SaveLogin(string mobile)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue(baa.cjg.aHR(), mobile);
                    // 60*60*24*180 = 15,552,000 seconds (180 days), so a save at Unix time
                    // 1,000,000,000 stores 1,015,552,000. It is kept as a string because
                    // GetSavedLogin parses it with double.TryParse.
                    double expireTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (60 * 60 * 24 * 180);
                    key.SetValue(baa.cjg.aHr(), expireTime.ToString());
                }
            }
            catch { }
        }

        public static void SaveServerSessionToken(string token)
        {
            // Blank tokens are ignored rather than stored, so an existing token is kept.
            if (string.IsNullOrWhiteSpace(token))
            {
                return;
            }

            try
            {
                byte[] plain = System.Text.Encoding.UTF8.GetBytes(token.Trim());
                // CurrentUser scope means only the same Windows user can unprotect the bytes. The
                // token is trimmed before protection, so GetServerSessionToken returns the trimmed
                // form.
                byte[] protectedBytes = System.Security.Cryptography.ProtectedData.Protect(plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue(baa.cjg.aHS(), Convert.ToBase64String(protectedBytes), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch { }
        }

        public static string GetServerSessionToken()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // A missing key and a missing value are treated the same way.
                    string encoded = key == null ? null : key.GetValue(baa.cjg.aHS()) as string;
                    if (string.IsNullOrWhiteSpace(encoded))
                    {
                        return baa.cjg.k();
                    }

                    byte[] protectedBytes = Convert.FromBase64String(encoded);
                    // Bad Base64 or bytes protected for another user throw here and fall through
                    // to the catch.
                    byte[] plain = System.Security.Cryptography.ProtectedData.Unprotect(protectedBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return System.Text.Encoding.UTF8.GetString(plain);
                }
            }
            catch
            {
                return baa.cjg.k();
            }
        }

        public static void ClearLogin()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath, true))
                {
                    if (key != null)
                    {
                        // The false argument keeps DeleteValue from throwing when a value is
                        // absent. The seen count is deliberately left in place.
                        key.DeleteValue(baa.cjg.aHR(), false);
                        key.DeleteValue(baa.cjg.aHr(), false);
                        key.DeleteValue(baa.cjg.aHS(), false);
                    }
                }
            }
            catch { }
        }

        public static int GetSeenCount()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // A missing value is read as 0, and a non-numeric one throws into the catch,
                    // which also returns 0.
                    if (key != null) return Convert.ToInt32(key.GetValue(baa.cjg.aHs()) ?? 0);
                }
            }
            catch { }
            return 0;
        }

        public static void SaveSeenCount(int count)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    // Stored as a DWord so GetSeenCount's Convert.ToInt32 reads it back directly.
                    key.SetValue(baa.cjg.aHs(), count, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch { }
        }
    }
}
