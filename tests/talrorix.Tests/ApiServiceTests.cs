using System.Collections.Generic;
using System.Threading.Tasks;
using talrorix.Generated;
using talrorix.Utils;
using Xunit;

namespace talrorix.Tests
{
    [Collection("Backend")]
    public class ApiServiceTests
    {
        private readonly BackendFixture _backend;
        public ApiServiceTests(BackendFixture backend) { _backend = backend; }

        [Fact]
        public async Task PostSendsTheSavedSessionAndThisDeviceWithTheForm()
        {
            LoginManager.SaveServerSessionToken("token-42");
            try
            {
                var result = await ApiService.ReportAppActivityAsync(new Dictionary<string, string> { { "note", "x" } });
                Assert.Equal("success", result["status"]);
                var sent = _backend.Requests("report_app_activity.php");
                var last = sent[sent.Count - 1];
                Assert.Equal("token-42", BackendFixture.Form(last, "session_token"));
                Assert.Equal(SystemUtils.GetHwid(), BackendFixture.Form(last, "hwid"));
                Assert.Equal("Bearer token-42", last["authorization"]);
            }
            finally { LoginManager.ClearLogin(); }
        }
    }
}
