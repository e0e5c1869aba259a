/*
 * Builds the list of installable software, preferring a server manifest and falling back to one
 * built-in entry. LoadFromServerOrDefaultAsync asks ApiService for a dictionary and passes its
 * "installers" value to ParseInstallers; it keeps that list only when at least one entry survives
 * parsing. Any exception or empty result yields CreateDefault instead, along with a Persian status
 * message. ParseInstallers turns loosely typed rows into dictionaries through Enumerate and
 * ToDictionary, and reads each field with Read helpers that fall back to defaults on missing or
 * malformed values. It then fills gaps from other fields and sorts by SortOrder, while the Add
 * helpers trim and de-duplicate list entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using talrorix.Utils;

namespace talrorix.Installers
{
    public static class SoftwareManifest
    {
        /// <summary>
        /// FromServer is true only when the server supplied at least one valid installer; when an
        /// exception is caught, its message is appended to the status text.
        /// </summary>
        public static async Task<SoftwareManifestLoadResult> LoadFromServerOrDefaultAsync()
        {
            try
            {
                Dictionary<string, object> manifest = await ApiService.GetInstallersManifestAsync();

                if (manifest != null && manifest.ContainsKey("installers"))
                {
                    // ParseInstallers drops invalid rows, so a non-empty "installers" value can
                    // still produce zero items and fall through to the default list.
                    List<InstallableSoftware> items = ParseInstallers(manifest["installers"]);

                    if (items.Count > 0)
                    {
                        return new SoftwareManifestLoadResult
                        {
                            Items = items,
                            FromServer = true,
                            Message = "برنامه‌ها از سرور بارگذاری شدند."
                        };
                    }
                }

                return new SoftwareManifestLoadResult
                {
                    Items = CreateDefault(),
                    FromServer = false,
                    Message = "لیست پیش‌فرض بارگذاری شد."
                };
            }
            catch (Exception ex)
            {
                return new SoftwareManifestLoadResult
                {
                    Items = CreateDefault(),
                    FromServer = false,
                    Message = "استفاده از لیست پیش‌فرض. " + ex.Message
                };
            }
        }

        /// <summary>
        /// Builds a new list on every call, holding a single Office entry. That entry has empty
        /// SilentArguments, Sha256 and MinimumVersion, plus matching strings for registry display
        /// names and certificate subject or issuer text.
        /// </summary>
        public static List<InstallableSoftware> CreateDefault()
        {
            List<InstallableSoftware> list = new List<InstallableSoftware>();

            InstallableSoftware office = new InstallableSoftware();
            office.Id = "office";
            office.PersianName = "مایکروسافت آفیس";
            office.EnglishName = "Microsoft Office";
            office.Description = "نصب بسته آفیس";
            office.DownloadUrl = "https://downloads.example/common-api/downloads/Office.exe";
            office.FileName = "Office.exe";
            office.InstallerType = "exe";
            office.Version = "temporary-release-v1-1";
            office.SortOrder = 1;
            office.SilentArguments = "";
            office.RequiresAdmin = true;
            office.HideInstallerWindow = false;
            office.Sha256 = "";
            office.MinimumVersion = "";
            office.RegistryDisplayNameContains.Add("Microsoft 365");
            office.RegistryDisplayNameContains.Add("Office");
            office.RegistryDisplayNameContains.Add("Microsoft Office");
            office.RegistryDisplayNameContains.Add("Microsoft Corporation");
            office.RegistryDisplayNameContains.Add("OfficeC2RClient");
            office.CertificateSubjectOrIssuerContains.Add("Microsoft 365");
            office.CertificateSubjectOrIssuerContains.Add("Office");
            office.CertificateSubjectOrIssuerContains.Add("Microsoft Office");
            office.CertificateSubjectOrIssuerContains.Add("Microsoft Corporation");
            office.CertificateSubjectOrIssuerContains.Add("Microsoft Windows");
            office.UseInstallMarkerFallback = true;

            list.Add(office);

            return list;
        }

        /// <summary>
        /// Each row is first read field by field and only then rejected if Id, PersianName or
        /// DownloadUrl is blank, so the blank check sees trimmed values. Missing numeric and flag
        /// fields get their defaults here: sort_order 100, is_required and requires_admin true, and
        /// the other flags false.
        /// </summary>
        private static List<InstallableSoftware> ParseInstallers(object raw)
        {
            List<InstallableSoftware> list = new List<InstallableSoftware>();

            foreach (object item in Enumerate(raw))
            {
                Dictionary<string, object> row = ToDictionary(item);

                if (row == null)
                {
                    continue;
                }

                InstallableSoftware software = new InstallableSoftware();
                software.Id = ReadString(row, "id");
                software.PersianName = ReadString(row, "persian_name");
                software.EnglishName = ReadString(row, "english_name");
                software.Description = ReadString(row, "description");
                software.DownloadUrl = ReadString(row, "download_url");
                software.FileName = ReadString(row, "file_name");
                software.InstallerType = ReadString(row, "installer_type");
                software.Version = ReadString(row, "version");
                software.PublishedAt = ReadString(row, "published_at");
                software.SortOrder = ReadInt(row, "sort_order", 100);
                software.IsRequired = ReadBool(row, "is_required", true);
                software.SilentArguments = ReadString(row, "silent_arguments");
                software.RequiresAdmin = ReadBool(row, "requires_admin", true);
                software.HideInstallerWindow = ReadBool(row, "hide_installer_window", false);
                software.Sha256 = ReadString(row, "sha256");
                software.MinimumVersion = ReadString(row, "minimum_version");
                software.UseInstallMarkerFallback = ReadBool(row, "use_install_marker_fallback", false);

                AddStrings(software.RegistryDisplayNameContains, ReadStringList(row, "registry_display_name_contains"));
                AddStrings(software.FilePaths, ReadStringList(row, "file_paths"));
                AddStrings(software.CertificateSubjectOrIssuerContains, ReadStringList(row, "certificate_subject_or_issuer_contains"));
                AddStrings(software.CertificateThumbprints, ReadStringList(row, "certificate_thumbprints"));

                // ExpectedExitCodes is replaced only when the row gives at least one parseable
                // code; otherwise the collection keeps whatever InstallableSoftware started it
                // with.
                List<int> exitCodes = ReadIntList(row, "expected_exit_codes");

                if (exitCodes.Count > 0)
                {
                    software.ExpectedExitCodes.Clear();

                    foreach (int code in exitCodes)
                    {
                        software.ExpectedExitCodes.Add(code);
                    }
                }

                // Rows failing this check are skipped silently, without any message.
                if (string.IsNullOrWhiteSpace(software.Id) ||
                    string.IsNullOrWhiteSpace(software.PersianName) ||
                    string.IsNullOrWhiteSpace(software.DownloadUrl))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(software.EnglishName))
                {
                    software.EnglishName = software.Id;
                }

                // Example: download_url ".../files/Setup.msi" with no file_name gives FileName
                // "Setup.msi", and then InstallerType "msi" in the next step.
                if (string.IsNullOrWhiteSpace(software.FileName))
                {
                    software.FileName = GetFileNameFromUrl(software.DownloadUrl, software.Id);
                }

                if (string.IsNullOrWhiteSpace(software.InstallerType))
                {
                    // Path.GetExtension returns an empty string for a name without an extension,
                    // so InstallerType can still end up empty.
                    software.InstallerType = Path.GetExtension(software.FileName).Trim('.').ToLowerInvariant();
                }

                list.Add(software);
            }

            // Only SortOrder is compared, and List.Sort is not stable, so entries with equal sort
            // orders may come out in any relative order.
            list.Sort(delegate(InstallableSoftware a, InstallableSoftware b)
            {
                return a.SortOrder.CompareTo(b.SortOrder);
            });

            return list;
        }

        /// <summary>
        /// A string is refused even though it implements IEnumerable, because iterating it would
        /// yield single characters instead of list items. Null and non-enumerable values yield
        /// nothing.
        /// </summary>
        private static IEnumerable<object> Enumerate(object raw)
        {
            if (raw == null)
            {
                yield break;
            }

            if (raw is string)
            {
                yield break;
            }

            IEnumerable enumerable = raw as IEnumerable;

            if (enumerable == null)
            {
                yield break;
            }

            foreach (object item in enumerable)
            {
                yield return item;
            }
        }

        /// <summary>
        /// Returns a Dictionary&lt;string, object&gt; unchanged, copies any other IDictionary into
        /// a new one with keys turned into text, and returns null for anything else so the caller
        /// skips that row.
        /// </summary>
        private static Dictionary<string, object> ToDictionary(object item)
        {
            Dictionary<string, object> direct = item as Dictionary<string, object>;

            if (direct != null)
            {
                return direct;
            }

            IDictionary legacy = item as IDictionary;

            if (legacy == null)
            {
                return null;
            }

            Dictionary<string, object> result = new Dictionary<string, object>();

            foreach (object key in legacy.Keys)
            {
                string textKey = Convert.ToString(key);

                // Blank keys are dropped; keys whose text is identical overwrite one another, and
                // the last one read wins.
                if (!string.IsNullOrWhiteSpace(textKey))
                {
                    result[textKey] = legacy[key];
                }
            }

            return result;
        }

        private static string ReadString(Dictionary<string, object> row, string key)
        {
            object value;

            if (row == null || !row.TryGetValue(key, out value) || value == null)
            {
                return "";
            }

            // Non-string values such as numbers are converted to text, so a numeric id still
            // counts as present.
            return Convert.ToString(value).Trim();
        }

        /// <summary>
        /// Checks run in order: a real bool, then the word lists, then an integer. Example: "Yes "
        /// becomes "yes" and gives true, "0" gives false, "2" gives true, and "maybe" gives
        /// defaultValue.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> row, string key, bool defaultValue)
        {
            object value;

            if (row == null || !row.TryGetValue(key, out value) || value == null)
            {
                return defaultValue;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            string text = Convert.ToString(value).Trim().ToLowerInvariant();

            if (text == "true" || text == "yes" || text == "y" || text == "بله")
            {
                return true;
            }

            if (text == "false" || text == "no" || text == "n" || text == "خیر")
            {
                return false;
            }

            int number;

            if (int.TryParse(text, out number))
            {
                return number != 0;
            }

            return defaultValue;
        }

        private static int ReadInt(Dictionary<string, object> row, string key, int defaultValue)
        {
            object value;

            if (row == null || !row.TryGetValue(key, out value) || value == null)
            {
                return defaultValue;
            }

            int result;

            // A fractional value such as 3.5 fails int.TryParse and yields defaultValue rather
            // than being rounded.
            if (int.TryParse(Convert.ToString(value), out result))
            {
                return result;
            }

            return defaultValue;
        }

        /// <summary>
        /// A single string is split on line breaks; any other enumerable contributes each item's
        /// text. Everything passes through AddString, so entries are trimmed, and blanks and
        /// case-insensitive duplicates are dropped.
        /// </summary>
        private static List<string> ReadStringList(Dictionary<string, object> row, string key)
        {
            List<string> list = new List<string>();
            object value;

            if (row == null || !row.TryGetValue(key, out value) || value == null)
            {
                return list;
            }

            if (value is string)
            {
                string[] parts = Convert.ToString(value).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string part in parts)
                {
                    AddString(list, part);
                }

                return list;
            }

            foreach (object item in Enumerate(value))
            {
                AddString(list, Convert.ToString(item));
            }

            return list;
        }

        private static List<int> ReadIntList(Dictionary<string, object> row, string key)
        {
            List<int> list = new List<int>();
            object value;

            if (row == null || !row.TryGetValue(key, out value) || value == null)
            {
                return list;
            }

            if (value is string)
            {
                // Example: "0, 3010،1641\n0" splits into 0, 3010, 1641 and 0, because the Persian
                // comma is a separator too. AddInt then drops the repeated 0, leaving [0, 3010,
                // 1641].
                string[] parts = Convert.ToString(value).Split(new char[] { ',', '،', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string part in parts)
                {
                    AddInt(list, part);
                }

                return list;
            }

            foreach (object item in Enumerate(value))
            {
                AddInt(list, Convert.ToString(item));
            }

            return list;
        }

        private static void AddStrings(List<string> target, List<string> values)
        {
            if (target == null || values == null)
            {
                return;
            }

            foreach (string value in values)
            {
                AddString(target, value);
            }
        }

        /// <summary>
        /// Compares OrdinalIgnoreCase against values already stored trimmed, so "Office" and "
        /// office " count as one, and the first spelling seen is kept. Each call scans the whole
        /// target list.
        /// </summary>
        private static void AddString(List<string> target, string value)
        {
            if (target == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            string normalized = value.Trim();

            foreach (string current in target)
            {
                if (string.Equals(current, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            target.Add(normalized);
        }

        private static void AddInt(List<int> target, string value)
        {
            int number;

            // Null becomes an empty string, and text that does not parse is ignored without any
            // message.
            if (int.TryParse((value ?? "").Trim(), out number))
            {
                if (!target.Contains(number))
                {
                    target.Add(number);
                }
            }
        }

        /// <summary>
        /// new Uri throws on relative or malformed text, and the empty catch turns that into the
        /// fallback name. A URL ending in "/" also gives an empty file name. Example: id "viewer"
        /// with url "not a url" gives "viewer.exe"; with a blank id it gives "installer.exe".
        /// </summary>
        private static string GetFileNameFromUrl(string url, string fallbackId)
        {
            try
            {
                Uri uri = new Uri(url);
                string fileName = Path.GetFileName(uri.LocalPath);

                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return fileName;
                }
            }
            catch
            {
            }

            return (string.IsNullOrWhiteSpace(fallbackId) ? "installer" : fallbackId) + ".exe";
        }
    }
}
