/*
 * Reports app launches to the server at most once per install and once per six hours for pings,
 * keeping both markers under one current-user registry key. ReportAppLaunchAsync checks the
 * install flag and the last ping time, calls SendActivityAsync for each event that is due, and
 * writes a marker only after the server answers with the success status. On the first launch both
 * an install event and a ping go out, because no ping time is stored yet. Every registry or
 * network failure is swallowed, which at worst means an event is sent again on a later launch.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace talrorix.Utils
{
    // گزارش اجرای هر نسخه نصب‌شده.
    // نصب باید به‌صورت جداگانه فقط یک‌بار گزارش شود؛ بقیه رفرش‌های برنامه فقط pingهای دوره‌ای می‌فرستند تا ثبت تکراری یا spam رخ ندهد.
    public static class AppUsageReporter
    {
        /// <summary>
        /// The path is under HKEY_CURRENT_USER, so each Windows user account keeps its own install
        /// flag and ping time.
        /// </summary>
        private const string RegistryPath = "Software\\TalroRix";
        private const string InstallReportedValue = "AppInstallReportedV6";
        private const string LastPingValue = "LastAppPingUtcV6";

        /// <summary>
        /// Never throws: everything, including hwid and version lookup, sits inside one try with an
        /// empty catch.
        /// </summary>
        public static async Task ReportAppLaunchAsync(
            string userMobile,
            string userCompany,
            bool hasSub,
            bool isTrial,
            int remainingDays,
            string serverStatus,
            System.Collections.Generic.Dictionary<string, object> userData)
        {
            try
            {
                string hwid = SystemUtils.GetHwid();
                string appVersion = GetAppVersion();
                string officeId = ExtractOfficeId(userData);

                // اگر این نسخه قبلاً نصب و ثبت شده باشد، دیگر رکورد تازه‌ای ساخته نمی‌شود.
                // فقط یک ping سبک می‌فرستیم که همان رکورد قبلی Heartbeat بگیرد.
                if (!IsInstallAlreadyReported())
                {
                    // The flag is written only after a confirmed success, so a failed send is
                    // tried again on the next launch.
                    bool sent = await SendActivityAsync("install", userMobile, userCompany, hwid, appVersion, officeId, hasSub, isTrial, remainingDays, serverStatus);
                    if (sent)
                    {
                        MarkInstallReported();
                    }
                }

                // Runs even right after a successful install report, so a first launch sends two
                // events.
                if (ShouldSendPing())
                {
                    bool sent = await SendActivityAsync("ping", userMobile, userCompany, hwid, appVersion, officeId, hasSub, isTrial, remainingDays, serverStatus);
                    if (sent)
                    {
                        SaveLastPingTime();
                    }
                }
            }
            catch
            {
                // خطای گزارش هرگز نباید روی اجرای برنامه یا ورود کاربر اثر بگذارد.
            }
        }

        /// <summary>
        /// Returns true only if the status value equals the success constant exactly
        /// (case-sensitive); error dictionaries from ApiService give false.
        /// </summary>
        private static async Task<bool> SendActivityAsync(
            string eventType,
            string userMobile,
            string userCompany,
            string hwid,
            string appVersion,
            string officeId,
            bool hasSub,
            bool isTrial,
            int remainingDays,
            string serverStatus)
        {
            var result = await ApiService.ReportAppActivityAsync(new System.Collections.Generic.Dictionary<string, string>
            {
                { talrorix.Generated.StrongConstants.Value("ActivityEventType"), eventType ?? talrorix.Generated.StrongConstants.Value("EmptyData") },
                { talrorix.Generated.StrongConstants.Value("UserMobile"), userMobile ?? talrorix.Generated.StrongConstants.Value("EmptyData") },
                { talrorix.Generated.StrongConstants.Value("UserCompany"), userCompany ?? talrorix.Generated.StrongConstants.Value("EmptyData") },
                { talrorix.Generated.StrongConstants.Value("DeviceHwid"), hwid ?? talrorix.Generated.StrongConstants.Value("EmptyData") },
                { talrorix.Generated.StrongConstants.Value("AppVersion"), appVersion ?? talrorix.Generated.StrongConstants.Value("EmptyData") },
                { talrorix.Generated.StrongConstants.Value("OfficeId"), officeId ?? talrorix.Generated.StrongConstants.Value("DefaultNumber") },
                { talrorix.Generated.StrongConstants.Value("HasSubInt"), hasSub ? talrorix.Generated.StrongConstants.Value("DefaultNumberTrue") : talrorix.Generated.StrongConstants.Value("DefaultNumber") },
                { talrorix.Generated.StrongConstants.Value("IsTrialInt"), isTrial ? talrorix.Generated.StrongConstants.Value("DefaultNumberTrue") : talrorix.Generated.StrongConstants.Value("DefaultNumber") },
                { talrorix.Generated.StrongConstants.Value("RemainingDays"), remainingDays.ToString() },
                { talrorix.Generated.StrongConstants.Value("ServerStatus"), serverStatus ?? talrorix.Generated.StrongConstants.Value("EmptyData") }
            });

            // Transport failures never throw here because ReportAppActivityAsync turns them into
            // error results, which fail this check.
            return result != null &&
                   result.ContainsKey(talrorix.Generated.StrongConstants.Value("ApiKeyStatus")) &&
                   result[talrorix.Generated.StrongConstants.Value("ApiKeyStatus")] != null &&
                   result[talrorix.Generated.StrongConstants.Value("ApiKeyStatus")].ToString() == talrorix.Generated.StrongConstants.Value("ApiKeyAuthSuccess");
        }

        private static string GetAppVersion()
        {
            try
            {
                var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return version != null ? version.ToString() : talrorix.Generated.StrongConstants.Value("EmptyData");
            }
            catch
            {
                return talrorix.Generated.StrongConstants.Value("EmptyData");
            }
        }

        private static string ExtractOfficeId(System.Collections.Generic.Dictionary<string, object> userData)
        {
            if (userData == null)
            {
                return talrorix.Generated.StrongConstants.Value("DefaultNumber");
            }

            // Keys are tried in this order, and the first value that parses as a positive integer
            // wins.
            string[] keys = {
                talrorix.Generated.StrongConstants.Value("OfficeId"),
                talrorix.Generated.StrongConstants.Value("OfficeCode"),
                talrorix.Generated.StrongConstants.Value("KeyID"),
                talrorix.Generated.StrongConstants.Value("OfficeIdAlt"),
                talrorix.Generated.StrongConstants.Value("OfficeIdAlt2")
            };
            foreach (var key in keys)
            {
                try
                {
                    if (userData.ContainsKey(key) && userData[key] != null)
                    {
                        int number;
                        // Example: if the first key holds "0" and the second holds "42", the zero
                        // is skipped and "42" is returned; non-numeric text is skipped as well.
                        if (Int32.TryParse(userData[key].ToString(), out number) && number > 0)
                        {
                            return number.ToString();
                        }
                    }
                }
                catch
                {
                }
            }
            return talrorix.Generated.StrongConstants.Value("DefaultNumber");
        }

        /// <summary>
        /// Only a stored value whose text equals the true constant counts, so a missing key,
        /// another value or a registry error means not yet reported.
        /// </summary>
        private static bool IsInstallAlreadyReported()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    object v = key.GetValue(InstallReportedValue);
                    return v != null && v.ToString() == talrorix.Generated.StrongConstants.Value("DefaultNumberTrue");
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it. The first-install time is overwritten on every
        /// successful call, but normally this runs only once per user.
        /// </summary>
        private static void MarkInstallReported()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue(InstallReportedValue, talrorix.Generated.StrongConstants.Value("DefaultNumberTrue"), RegistryValueKind.String);
                    key.SetValue(talrorix.Generated.StrongConstants.Value("FirstInstallValue"), DateTime.UtcNow.ToString(talrorix.Generated.StrongConstants.Value("StrongFormatDateTimeUniversal")), RegistryValueKind.String);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing key, a missing value, an unparseable value or a registry error all allow a
        /// ping, so failures lean toward sending.
        /// </summary>
        private static bool ShouldSendPing()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null)
                    {
                        return true;
                    }

                    object v = key.GetValue(LastPingValue);
                    if (v == null)
                    {
                        return true;
                    }

                    DateTime last;
                    if (!DateTime.TryParse(v.ToString(), out last))
                    {
                        return true;
                    }

                    // Example: last ping at 08:00 UTC, now 13:59 gives 5.98 hours and no ping,
                    // while 14:00 gives one. A stored time in the future gives a negative gap and
                    // blocks pings until that time passes.
                    var diff = DateTime.UtcNow - last.ToUniversalTime();
                    return diff.TotalHours >= 6;
                }
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Called only after a successful ping, so failed pings are retried on the next launch
        /// without waiting six hours.
        /// </summary>
        private static void SaveLastPingTime()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    key.SetValue(LastPingValue, DateTime.UtcNow.ToString(talrorix.Generated.StrongConstants.Value("StrongFormatDateTimeUniversal")), RegistryValueKind.String);
                }
            }
            catch
            {
            }
        }
    }
}
