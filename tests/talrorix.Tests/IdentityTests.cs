/*
 * Checks the saved login and session token kept in the current user's registry, the device id and
 * the protected identity file under local application data, and an archive preview gate that must
 * refuse every code. The class joins the Backend collection, so xUnit never runs it in parallel
 * with the other classes that share that registry and file state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using talrorix.Utils;
using Xunit;

namespace talrorix.Tests
{
    [Collection("Backend")]
    public class IdentityTests
    {
        [Fact]
        public void SavedLoginLastsUntilItsExpiryAndClearRemovesItWithTheSession()
        {
            LoginManager.SaveLogin("09121234567");
            // The token is saved with spaces around it and read back without them, so one of these
            // two calls trims it.
            LoginManager.SaveServerSessionToken(" token-7 ");
            Assert.Equal("09121234567", LoginManager.GetSavedLogin());
            Assert.Equal("token-7", LoginManager.GetServerSessionToken());
            using (var key = Registry.CurrentUser.CreateSubKey(baa.cjg.Cu()))
            {
                // The stored expiry is Unix seconds held as a string. Subtracting the current time
                // must leave 180 days (180 × 86400 = 15,552,000 seconds), less at most one minute
                // for the time since SaveLogin.
                double expiry = double.Parse((string)key.GetValue(baa.cjg.aHr())) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Assert.InRange(expiry, 180 * 86400 - 60, 180 * 86400);
                // Moving the expiry one second into the past makes GetSavedLogin return null,
                // which shows the expiry is checked on every read.
                key.SetValue(baa.cjg.aHr(), (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1).ToString());
            }
            Assert.Null(LoginManager.GetSavedLogin());

            LoginManager.SaveLogin("09121234567");
            LoginManager.ClearLogin();
            Assert.Null(LoginManager.GetSavedLogin());
            // ClearLogin also empties the session token, which then reads back as an empty string
            // rather than null.
            Assert.Equal("", LoginManager.GetServerSessionToken());
        }

        [Fact]
        public void DeviceIdIsStableAndItsIdentityIsKeptUnderLocalApplicationData()
        {
            string hwid = SystemUtils.GetHwid();
            Assert.False(string.IsNullOrWhiteSpace(hwid));
            Assert.Equal(hwid, SystemUtils.GetHwid());
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The test requires LocalApplicationData to sit under the HOME folder before it looks
            // for the identity file there.
            Assert.StartsWith(Environment.GetEnvironmentVariable("HOME"), local);
            Assert.True(File.Exists(Path.Combine(local, baa.cjg.aHZ(), baa.cjg.aHz())));
        }

        [Fact]
        public void ACorruptIdentityFileIsReplacedByAFreshIdentity()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string path = Path.Combine(local, baa.cjg.aHZ(), baa.cjg.aHz());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Three arbitrary bytes cannot be unprotected. The non-public loader is reached by
            // reflection and must replace them with a new identity.
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            typeof(SystemUtils).GetMethod("LoadOrCreateInstallationIdentity", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // The rewritten file must be data protected for the current user whose UTF-8 plain
            // text contains the same device id that GetHwid returns.
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            Assert.Contains(SystemUtils.GetHwid(), System.Text.Encoding.UTF8.GetString(plain));
        }

        [Fact]
        public void PreviewGateRefusesEveryCode()
        {
            var gate = new ArchivePreviewGate();
            Assert.False(gate.TryUnlock(null));
            // Every code from 0000 to 9999, padded to four digits by D4, is tried. None may
            // unlock, and afterwards the gate still reports itself locked.
            for (int code = 0; code < 10000; code++)
            {
                using (var password = new SecureString())
                {
                    foreach (char ch in code.ToString("D4")) password.AppendChar(ch);
                    Assert.False(gate.TryUnlock(password));
                }
            }
            Assert.False(gate.IsUnlocked);
        }
    }
}
