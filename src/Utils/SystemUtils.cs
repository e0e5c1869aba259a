/*
 * Builds and caches the identity of this device and installation, and offers simple network
 * checks. An installation identity (HWID, device id, device secret) is read from a user-protected
 * file, or created and stored there once. The HWID is a hash of filtered registry, WMI and MAC
 * values, falling back to an MD5-based legacy id. Lazy fields make each value be computed at most
 * once per process, and PrepareHardwareIdentityAsync warms them on the thread pool. The network
 * helpers test TCP reachability, look for proxy settings and VPN-like adapters, and read ping
 * latency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.IO;
using System.Security.Cryptography;

namespace talrorix.Utils
{
    public static class SystemUtils
    {
        public static string GetHwid()
        {
            // Reading Installation.Value for the first time triggers the file read or creation,
            // which may do WMI queries and disk I/O.
            return Installation.Value.Hwid;
        }

        public static string GetLegacyHwid()
        {
            return LegacyHardwareId.Value;
        }

        public static string GetDeviceId()
        {
            // Identities that were not stored carry empty DeviceId/DeviceSecret values, and the ??
            // covers a null as well.
            return Installation.Value.DeviceId ?? baa.cjg.k();
        }

        public static string GetDeviceCredential()
        {
            return Installation.Value.DeviceSecret ?? baa.cjg.k();
        }

        public static Task PrepareHardwareIdentityAsync()
        {
            // The same Task is returned on every call, so repeated calls do not start the work
            // again.
            return IdentityPreparation.Value;
        }

        private static InstallationIdentity LoadOrCreateInstallationIdentity()
        {
            string appName = baa.cjg.aHZ();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName);
            string path = Path.Combine(folder, baa.cjg.aHz());

            try
            {
                // An existing file always wins, so a stored identity keeps its HWID even if the
                // hardware values change later.
                if (File.Exists(path))
                {
                    try
                    {
                        return ReadInstallationIdentity(path);
                    }
                    catch (Exception ex) when (ex is CryptographicException || ex is InvalidDataException)
                    {
                        // A corrupt or undecryptable file is replaced by a fresh identity below.
                        File.Delete(path);
                    }
                }

                string currentHwid = ComputeHwid();
                // An empty HWID, or one carrying the prefix ComputeLegacyHwid uses on total
                // failure, gets an in-memory identity with empty device id and secret. Nothing is
                // written, so a later run can try again.
                if (string.IsNullOrWhiteSpace(currentHwid) || currentHwid.StartsWith(baa.cjg.aes(), StringComparison.OrdinalIgnoreCase))
                {
                    return new InstallationIdentity { Hwid = currentHwid ?? baa.cjg.k(), DeviceId = baa.cjg.k(), DeviceSecret = baa.cjg.k() };
                }

                // 32 random bytes encode to 44 Base64 characters with one '=' pad; trimming the
                // pad and replacing '+' and '/' leaves a 43-character URL-safe secret.
                byte[] secret = new byte[32];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(secret);
                }

                InstallationIdentity created = new InstallationIdentity
                {
                    Hwid = currentHwid,
                    DeviceId = baa.cjg.ahA() + Guid.NewGuid().ToString(baa.cjg.bu()),
                    DeviceSecret = Convert.ToBase64String(secret).TrimEnd('=').Replace('+', '-').Replace('/', '_')
                };
                // The raw secret and the plaintext are cleared once they are no longer needed;
                // only the protected bytes reach disk.
                Array.Clear(secret, 0, secret.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The header and separators written here must split into exactly the four lines
                // ReadInstallationIdentity checks, or the file is rejected on its next read.
                byte[] plain = Encoding.UTF8.GetBytes(baa.cjg.aha() + created.Hwid + baa.cjg.Jr() + created.DeviceId + baa.cjg.Jr() + created.DeviceSecret);
                byte[] protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
                Array.Clear(plain, 0, plain.Length);
                // Writing to a uniquely named temp file and then moving it means the real path
                // never holds a partly written file.
                string tempPath = path + baa.cjg.be() + Guid.NewGuid().ToString(baa.cjg.bu()) + baa.cjg.fp();
                try
                {
                    File.WriteAllBytes(tempPath, protectedBytes);
                    try
                    {
                        File.Move(tempPath, path);
                    }
                    catch (IOException)
                    {
                        // If Move fails because another process has already created the file, that
                        // file is kept; the error is only rethrown when no file exists.
                        if (!File.Exists(path))
                        {
                            throw;
                        }
                    }
                }
                finally
                {
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }
                    }
                    catch { }
                }
                // The file is re-read rather than returning `created`, so a process that lost the
                // race uses the identity that was stored first.
                return ReadInstallationIdentity(path);
            }
            catch
            {
                // Any other failure gives an identity that is not stored, with empty device id and
                // secret; ComputeHwid runs again here.
                return new InstallationIdentity { Hwid = ComputeHwid(), DeviceId = baa.cjg.k(), DeviceSecret = baa.cjg.k() };
            }
        }

        private static InstallationIdentity ReadInstallationIdentity(string path)
        {
            byte[] protectedBytes = File.ReadAllBytes(path);
            // Any CryptographicException is left to propagate, so the caller can delete and
            // rebuild the file.
            byte[] plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            try
            {
                string[] lines = Encoding.UTF8.GetString(plain).Split(new[] { '\n' });
                // Exactly four lines are required: a fixed header, then the HWID, device id and
                // secret, each matched against its own pattern.
                if (lines.Length != 4 || lines[0] != baa.cjg.ahB() ||
                    !Regex.IsMatch(lines[1], baa.cjg.ahb()) ||
                    !Regex.IsMatch(lines[2], baa.cjg.ahC()) ||
                    !Regex.IsMatch(lines[3], baa.cjg.ahc()))
                {
                    throw new InvalidDataException(baa.cjg.ahD());
                }
                return new InstallationIdentity { Hwid = lines[1], DeviceId = lines[2], DeviceSecret = lines[3] };
            }
            finally
            {
                // The plaintext is cleared even when validation throws.
                Array.Clear(plain, 0, plain.Length);
            }
        }

        /// <summary>
        /// Returns a stable Windows-only device fingerprint built from registry and WMI identifiers
        /// and the primary MAC address.
        ///
        /// Fallback:
        /// If no identifier can be read, or the computation fails, the legacy HWID method is used.
        /// </summary>
        private static string ComputeHwid()
        {
            // Each part is labelled with a key and added only if it passes the filters, so a
            // missing WMI value just drops out and does not break the id.
            try
            {
                List<string> parts = new List<string>();

                AddUsefulPart(parts, baa.cjg.ahd(), ReadRegistryValue(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    baa.cjg.ahE(),
                    baa.cjg.ahe()));

                AddUsefulPart(parts, baa.cjg.ahF(), QueryWmiFirst(baa.cjg.ahf(), baa.cjg.ahG()));

                AddUsefulPart(parts, baa.cjg.ahg(), QueryWmiFirst(baa.cjg.ahH(), baa.cjg.ahh()));

                AddUsefulPart(parts, baa.cjg.ahI(), QueryWmiFirst(baa.cjg.ahi(), baa.cjg.ahh()));

                AddUsefulPart(parts, baa.cjg.ahJ(), QueryWmiFirst(baa.cjg.ahj(), baa.cjg.ahK()));

                AddUsefulPart(parts, baa.cjg.ahk(), QueryWmiFirst(baa.cjg.ahL(), baa.cjg.ahh()));

                // Primary MAC address, skipping virtual adapters.
                AddUsefulPart(parts, baa.cjg.ahl(), GetPrimaryMacAddress());

                // If all identifiers are missing, fall back to the legacy method.
                if (parts.Count == 0)
                {
                    return GetLegacyHwid();
                }

                // Sorting the labelled parts case-insensitively makes the result independent of
                // the order they were gathered in. Only the first 24 characters of the SHA-256
                // text are kept after the prefix.
                string raw = string.Join(baa.cjg.bt(), parts.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                return baa.cjg.ahM() + Sha256Hex(raw).Substring(0, 24);
            }
            catch
            {
                return GetLegacyHwid();
            }
        }

        private static string ComputeLegacyHwid()
        {
            try
            {
                // Each value starts from the baa.cjg.k() value, so a missing class or property
                // leaves that part out of the concatenation.
                string diskSerial = baa.cjg.k();
                string cpuId = baa.cjg.k();
                string mbSerial = baa.cjg.k();

                using (var diskSearcher = new ManagementClass(baa.cjg.ahm()))
                using (ManagementObjectCollection diskObjects = diskSearcher.GetInstances())
                {
                    foreach (ManagementObject queryObj in diskObjects)
                    {
                        diskSerial = queryObj.Properties[baa.cjg.ahK()]?.Value?.ToString() ?? baa.cjg.k();
                        // Only the first instance of each class is used, even if there are
                        // several.
                        break;
                    }
                }

                using (var cpuSearcher = new ManagementClass(baa.cjg.ahN()))
                using (ManagementObjectCollection cpuObjects = cpuSearcher.GetInstances())
                {
                    foreach (ManagementObject queryObj in cpuObjects)
                    {
                        cpuId = queryObj.Properties[baa.cjg.ahh()]?.Value?.ToString() ?? baa.cjg.k();
                        break;
                    }
                }

                using (var mbSearcher = new ManagementClass(baa.cjg.ahH()))
                using (ManagementObjectCollection mbObjects = mbSearcher.GetInstances())
                {
                    foreach (ManagementObject queryObj in mbObjects)
                    {
                        mbSerial = queryObj.Properties[baa.cjg.ahh()]?.Value?.ToString() ?? baa.cjg.k();
                        break;
                    }
                }

                string raw = diskSerial + cpuId + mbSerial;

                // Values shorter than 5 characters in total are replaced by machine name,
                // processor count and OS version, so the id never rests on nearly empty input.
                if (string.IsNullOrWhiteSpace(raw) || raw.Length < 5)
                {
                    raw = Environment.MachineName + Environment.ProcessorCount + Environment.OSVersion;
                }

                using (MD5 md5 = MD5.Create())
                {
                    byte[] inputBytes = Encoding.UTF8.GetBytes(raw);
                    byte[] hashBytes = md5.ComputeHash(inputBytes);

                    StringBuilder sb = new StringBuilder();
                    foreach (byte b in hashBytes)
                    {
                        sb.Append(b.ToString(baa.cjg.ahn()));
                    }

                    // Only the first 16 characters of the formatted MD5 digest are returned.
                    return sb.ToString().Substring(0, 16);
                }
            }
            catch
            {
                // This prefix marks a failed legacy computation; LoadOrCreateInstallationIdentity
                // checks for it and then does not store an identity.
                return baa.cjg.aes() + Environment.MachineName;
            }
        }

        private static string QueryWmiFirst(string className, string propertyName)
        {
            try
            {
                using (var searcher = new ManagementClass(className))
                using (ManagementObjectCollection objects = searcher.GetInstances())
                {
                    // Instances with a null property are skipped, and the first non-null value is
                    // returned as a string.
                    foreach (ManagementObject obj in objects)
                    {
                        object value = obj.Properties[propertyName]?.Value;
                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
            }
            catch
            {
            }

            return baa.cjg.k();
        }

        private static string ReadRegistryValue(Microsoft.Win32.RegistryHive hive, string path, string name)
        {
            try
            {
                // The 64-bit registry view is tried first and the 32-bit view second, so the value
                // is found whether or not this process is 64-bit.
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(path))
                {
                    object value = key == null ? null : key.GetValue(name);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            catch
            {
            }

            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry32))
                using (var key = baseKey.OpenSubKey(path))
                {
                    object value = key == null ? null : key.GetValue(name);
                    if (value != null)
                    {
                        return value.ToString();
                    }
                }
            }
            catch
            {
            }

            return baa.cjg.k();
        }

        private static string GetPrimaryMacAddress()
        {
            try
            {
                // Only adapters that are up, not loopback and not named like virtual adapters
                // count. The first address that passes IsUsefulHardwareValue is returned, which
                // filters out all-zero addresses and similar placeholders.
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Where(n => !IsVirtualNetworkName(n.Name + baa.cjg.Cr() + n.Description))
                    .Select(n => n.GetPhysicalAddress() == null ? baa.cjg.k() : n.GetPhysicalAddress().ToString())
                    .FirstOrDefault(IsUsefulHardwareValue) ?? baa.cjg.k();
            }
            catch
            {
                return baa.cjg.k();
            }
        }

        private static bool IsVirtualNetworkName(string value)
        {
            value = (value ?? baa.cjg.k()).ToLowerInvariant();
            // This is a case-insensitive substring test: the input is lowercased and checked
            // against each keyword with Contains.
            return new[] { baa.cjg.ahO(), baa.cjg.aho(), baa.cjg.ahP(), baa.cjg.ahp(), baa.cjg.YN(), baa.cjg.ahQ(), baa.cjg.ahq(), baa.cjg.ahR(), baa.cjg.ahr(), baa.cjg.Yn() }.Any(value.Contains);
        }

        private static void AddUsefulPart(List<string> parts, string key, string value)
        {
            value = NormalizeHardwareValue(value);
            if (IsUsefulHardwareValue(value))
            {
                // The key label is part of the string, so equal values from different sources
                // still count as different parts.
                parts.Add(key + baa.cjg.ahS() + value);
            }
        }

        private static string NormalizeHardwareValue(string value)
        {
            value = (value ?? baa.cjg.k()).Trim();
            value = Regex.Replace(value, baa.cjg.dQ(), baa.cjg.Cr());
            return value;
        }

        private static bool IsUsefulHardwareValue(string value)
        {
            // The input is normalised again here, so callers such as GetPrimaryMacAddress can pass
            // raw values.
            value = NormalizeHardwareValue(value);

            if (value.Length < 4)
            {
                return false;
            }

            // The pattern-stripped, lowercased form is used only for the placeholder checks; the
            // value that gets stored keeps its original form.
            string normalized = Regex.Replace(value.ToLowerInvariant(), baa.cjg.ahs(), baa.cjg.k());

            string[] fakeValues =
            {
                baa.cjg.ahT(), baa.cjg.aht(), baa.cjg.ahU(), baa.cjg.ahu(), baa.cjg.ahV(), baa.cjg.Qm(), baa.cjg.ahv(), baa.cjg.ahW(),
                baa.cjg.ahw(), baa.cjg.ahX(), baa.cjg.ahx()
            };

            if (fakeValues.Contains(normalized))
            {
                return false;
            }

            // Values made only of '0' or 'f' are rejected; e.g. MAC "FFFFFFFFFFFF" lowercases to
            // all 'f'.
            if (normalized.Length > 0 && normalized.All(ch => ch == '0' || ch == 'f'))
            {
                return false;
            }

            return true;
        }

        private static string Sha256Hex(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // Null hashes the same as the baa.cjg.k() value, so this method never throws on
                // null input.
                byte[] bytes = Encoding.UTF8.GetBytes(value ?? baa.cjg.k());
                byte[] hash = sha.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString(baa.cjg.ahn()));
                }
                return sb.ToString();
            }
        }

        public static bool CheckInternet()
        {
            string[] targets = { baa.cjg.ahY(), baa.cjg.ahy(), baa.cjg.ahZ(), baa.cjg.ahz(), baa.cjg.XR() };
            foreach (string host in targets)
            {
                // Port 443 is tried with a 1300 ms limit, then port 80 with 1000 ms. The first
                // success ends the scan, and the worst case over five hosts is about 11.5 s.
                if (CanTcpConnect(host, 443, 1300) || CanTcpConnect(host, 80, 1000))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool CanTcpConnect(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new System.Net.Sockets.TcpClient())
                {
                    IAsyncResult asyncResult = client.BeginConnect(host, port, null, null);
                    // On timeout the method returns without EndConnect, and disposing the client
                    // ends the pending attempt.
                    if (!asyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeoutMs)))
                    {
                        return false;
                    }

                    client.EndConnect(asyncResult);
                    return client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        public static bool CheckActiveVpnOrProxy()
        {
            try
            {
                using (var reg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(baa.cjg.aIA()))
                {
                    if (reg != null)
                    {
                        // A proxy only counts when it is both enabled (value 1) and has a
                        // non-blank server string.
                        int proxyEnable = Convert.ToInt32(reg.GetValue(baa.cjg.aIa(), 0));
                        string proxyServer = reg.GetValue(baa.cjg.aIB()) as string;
                        if (proxyEnable == 1 && !string.IsNullOrWhiteSpace(proxyServer))
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .ToList();

                string[] vpnKeywords =
                {
                    baa.cjg.aIb(), baa.cjg.aIC(), baa.cjg.aIc(), baa.cjg.aID(), baa.cjg.aId(), baa.cjg.aIE(), baa.cjg.aIe(),
                    baa.cjg.aIF(), baa.cjg.aIf(), baa.cjg.aIG(), baa.cjg.aIg(), baa.cjg.aIH(), baa.cjg.aIh()
                };

                foreach (var n in interfaces)
                {
                    string name = (n.Name ?? baa.cjg.k()).ToLowerInvariant();
                    string descr = (n.Description ?? baa.cjg.k()).ToLowerInvariant();

                    // Adapters matching these exclusion strings are skipped before the keyword
                    // search, so they are never reported as VPNs.
                    if (name.Contains(baa.cjg.YO()) || descr.Contains(baa.cjg.YO()))
                    {
                        continue;
                    }

                    if (descr.Contains(baa.cjg.Yn()))
                    {
                        continue;
                    }

                    // The first keyword found in an active adapter's name or description reports a
                    // VPN; if no adapter matches, the method returns false.
                    foreach (string keyword in vpnKeywords)
                    {
                        if (name.Contains(keyword) || descr.Contains(keyword))
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        public static async Task<long> PingHostAsync(string host)
        {
            // Input that is not a valid host name or IP address is refused before it can become
            // part of the process arguments.
            if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
            {
                return long.MaxValue;
            }

            try
            {
                var pingInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = baa.cjg.BoC(),
                    Arguments = baa.cjg.Boc() + host,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    StandardOutputEncoding = System.Text.Encoding.Default,
                    StandardErrorEncoding = System.Text.Encoding.Default
                };

                using (var process = System.Diagnostics.Process.Start(pingInfo))
                {
                    if (process == null)
                        return long.MaxValue;

                    string output = await process.StandardOutput.ReadToEndAsync();
                    string error = await process.StandardError.ReadToEndAsync();

                    // The exit wait runs on the thread pool and is capped at 1500 ms; the output
                    // has already been read to its end by this point.
                    await Task.Run(() => process.WaitForExit(1500));

                    var match = Regex.Match(output + baa.cjg.Jr() + error, baa.cjg.BoD(), RegexOptions.IgnoreCase);

                    // Capture group 1 of the pattern must parse as a whole number. Every failure
                    // path returns long.MaxValue, which is larger than any latency that can be
                    // parsed.
                    if (match.Success && long.TryParse(match.Groups[1].Value, out long latency))
                    {
                        return latency;
                    }
                }
            }
            catch { }

            return long.MaxValue;
        }
        /// <summary>
        /// Lazy's default thread-safe mode runs each factory once, even if several threads ask at
        /// the same time.
        /// </summary>
        private static readonly Lazy<InstallationIdentity> Installation = new Lazy<InstallationIdentity>(LoadOrCreateInstallationIdentity);
        private static readonly Lazy<string> LegacyHardwareId = new Lazy<string>(ComputeLegacyHwid);
        /// <summary>
        /// Reading the three getters forces both Lazy identities to build in the background, so
        /// later synchronous calls do not block on WMI or disk.
        /// </summary>
        private static readonly Lazy<Task> IdentityPreparation = new Lazy<Task>(() => Task.Run(() =>
        {
            GetHwid();
            GetLegacyHwid();
            GetDeviceId();
        }));

        /// <summary>
        /// A private holder for the three identity strings; instances are created only by this
        /// class and not changed afterwards.
        /// </summary>
        private sealed class InstallationIdentity
        {
            internal string Hwid;
            internal string DeviceId;
            internal string DeviceSecret;
        }
    }
}
