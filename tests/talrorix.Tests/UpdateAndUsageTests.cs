/*
 * Checks against the shared backend fixture that update info reflects the server's answer for the
 * version that was sent. It also checks that launch reporting keeps sending the install event
 * until one succeeds, and pings at most every six hours, with the last ping time kept in the
 * current user's registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using talrorix.Utils;
using Xunit;

namespace talrorix.Tests
{
    [Collection("Backend")]
    public class UpdateAndUsageTests
    {
        private readonly BackendFixture _backend;
        public UpdateAndUsageTests(BackendFixture backend) { _backend = backend; }

        [Fact]
        public async Task UpdateInfoIsTheServersLatestVersionForThisVersion()
        {
            var info = await ApiService.GetAppUpdateInfoAsync("1.0.0.0");
            Assert.Equal("1.0.1.0", info["latest_version"]);
            Assert.Equal(true, info["update_available"]);
            var sent = _backend.Requests("get_app_update_info.php").Last();
            // The version passed in is posted as the version form field of the last update
            // request.
            Assert.Equal("1.0.0.0", BackendFixture.Form(sent, "version"));
        }

        [Fact]
        public async Task InstallIsReportedOnceUntilItSucceedsAndPingsAtMostEverySixHours()
        {
            Func<Task<string[]>> launch = async () =>
            {
                // The delegate returns only the event types sent during this one launch, by
                // skipping the requests recorded before it.
                int before = _backend.Requests("report_app_activity.php").Count;
                await AppUsageReporter.ReportAppLaunchAsync("09121234567", "office", false, true, 3, "active", null);
                return _backend.Requests("report_app_activity.php").Skip(before).Select(r => BackendFixture.Form(r, "event_type")).ToArray();
            };

            _backend.Control("fail", "status=503&count=3&body=");
            // The three queued 503 responses fail three install attempts within the first launch,
            // which then sends a ping. The install is still unreported, so the second launch sends
            // it once more. With a recent ping and the install done, the third launch sends
            // nothing.
            Assert.Equal(new[] { "install", "install", "install", "ping" }, await launch());
            Assert.Equal(new[] { "install" }, await launch());
            Assert.Empty(await launch());

            // Setting the last ping seven hours back, past the six-hour limit, makes the next
            // launch ping again.
            using (var key = Registry.CurrentUser.CreateSubKey("Software\\TalroRix"))
                key.SetValue("LastAppPingUtcV6", DateTime.UtcNow.AddHours(-7).ToString("o"));
            Assert.Equal(new[] { "ping" }, await launch());
        }
    }
}
