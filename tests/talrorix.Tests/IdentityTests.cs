using System;
using System.IO;
using System.Security;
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
            LoginManager.SaveServerSessionToken(" token-7 ");
            Assert.Equal("09121234567", LoginManager.GetSavedLogin());
            Assert.Equal("token-7", LoginManager.GetServerSessionToken());
            using (var key = Registry.CurrentUser.CreateSubKey(baa.cjg.Cu()))
            {
                double expiry = double.Parse((string)key.GetValue(baa.cjg.aHr())) - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                Assert.InRange(expiry, 180 * 86400 - 60, 180 * 86400);
                key.SetValue(baa.cjg.aHr(), (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 1).ToString());
            }
            Assert.Null(LoginManager.GetSavedLogin());

            LoginManager.SaveLogin("09121234567");
            LoginManager.ClearLogin();
            Assert.Null(LoginManager.GetSavedLogin());
            Assert.Equal("", LoginManager.GetServerSessionToken());
        }

        [Fact]
        public void DeviceIdIsStableAndItsIdentityIsKeptUnderLocalApplicationData()
        {
            string hwid = SystemUtils.GetHwid();
            Assert.False(string.IsNullOrWhiteSpace(hwid));
            Assert.Equal(hwid, SystemUtils.GetHwid());
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            Assert.StartsWith(Environment.GetEnvironmentVariable("HOME"), local);
            Assert.True(File.Exists(Path.Combine(local, baa.cjg.aHZ(), baa.cjg.aHz())));
        }

        [Fact]
        public void PreviewGateRefusesEveryCode()
        {
            var gate = new ArchivePreviewGate();
            Assert.False(gate.TryUnlock(null));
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
