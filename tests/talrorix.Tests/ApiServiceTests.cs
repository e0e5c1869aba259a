/*
 * These tests drive ApiService against a shared BackendFixture. The fixture logs every request per
 * endpoint, and Control("fail", query) makes it answer the next count requests with a chosen
 * status and body before it resumes normal replies. They check four things: that a post carries
 * the saved session token and this machine's hwid, how many attempts a 503 gets, how bodies that
 * are not a success envelope turn into an error envelope with a message and a string code, and
 * that stray text after the JSON object is ignored.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using talrorix.Generated;
using talrorix.Utils;
using Xunit;

namespace talrorix.Tests
{
    /// <summary>
    /// Every class in the "Backend" collection shares one fixture, so its request log also holds
    /// earlier tests' traffic; the tests below take the last entry or measure a difference and
    /// never assume an empty log.
    /// </summary>
    [Collection("Backend")]
    public class ApiServiceTests
    {
        private readonly BackendFixture _backend;
        public ApiServiceTests(BackendFixture backend) { _backend = backend; }

        [Fact]
        public async Task PostSendsTheSavedSessionAndThisDeviceWithTheForm()
        {
            // LoginManager keeps the token globally, so the finally block clears it; otherwise
            // later tests would send "token-42" too.
            LoginManager.SaveServerSessionToken("token-42");
            try
            {
                var result = await ApiService.ReportAppActivityAsync(new Dictionary<string, string> { { "note", "x" } });
                Assert.Equal("success", result["status"]);
                var sent = _backend.Requests("report_app_activity.php");
                // The newest entry is this call's request, because the log is shared and only
                // grows.
                var last = sent[sent.Count - 1];
                Assert.Equal("token-42", BackendFixture.Form(last, "session_token"));
                Assert.Equal(SystemUtils.GetHwid(), BackendFixture.Form(last, "hwid"));
                // The same token travels twice, as the session_token form field and as a Bearer
                // authorization header.
                Assert.Equal("Bearer token-42", last["authorization"]);
            }
            finally { LoginManager.ClearLogin(); }
        }

        [Theory]
        [InlineData("get_installers.php", 2, "success", 3)]   // two 503s, then the third attempt answers
        [InlineData("check_login.php", 1, "error", 1)]        // a single-attempt path takes the 503 as it is
        public async Task A503IsRetriedUpToThreeTimesExceptOnSingleAttemptPaths(string endpoint, int failures, string status, int attempts)
        {
            // Counting first lets the assertion below see only this test's attempts, whatever
            // earlier tests sent to the endpoint.
            int before = _backend.Requests(endpoint).Count;
            // For get_installers.php with failures 2, attempts one and two get 503 with an empty
            // body and the third gets the normal reply, so three new requests are logged;
            // check_login.php stops after its first 503.
            _backend.Control("fail", "status=503&count=" + failures + "&body=");
            var result = await ApiService.PostAsync(endpoint, null);
            Assert.Equal(status, result["status"]);
            Assert.Equal(attempts, _backend.Requests(endpoint).Count - before);
        }

        [Theory]
        [InlineData(200, "<html><body>Domain for sale</body></html>", "ApiServerHtmlGeneric", "200")]
        [InlineData(403, "<!DOCTYPE html><title>Forbidden</title>", "ApiServerHtmlPayment", "403")]
        [InlineData(200, "  ", "ApiEmptyResponse", "200")]
        [InlineData(200, "[1,2]", "ApiMalformedResponse", "200")]
        [InlineData(404, "{\"x\":1}", "ApiUnsuccessfulRequestPrefix", "404")]
        public async Task BodiesThatAreNotASuccessEnvelopeBecomeAnErrorEnvelope(int code, string body, string messageKey, string expectedCode)
        {
            // The body is escaped because it rides inside the control query string; count=1
            // against single-attempt check_login.php makes that one canned answer the final
            // result.
            _backend.Control("fail", "status=" + code + "&count=1&body=" + System.Uri.EscapeDataString(body));
            var result = await ApiService.PostAsync("check_login.php", null);
            Assert.Equal("error", result["status"]);
            // StartsWith is used because the message begins with the localized text for the key
            // and may carry more after it; the code is compared as a string, "200" even when the
            // status was success.
            Assert.StartsWith(StrongConstants.Value(messageKey), (string)result["message"]);
            Assert.Equal(expectedCode, result["code"]);
        }

        [Fact]
        public async Task TextAroundTheJsonObjectIsDropped()
        {
            // A newline and trailing notice text follow the JSON object; the parsed status must
            // still be success.
            _backend.Control("fail", "status=200&count=1&body=" + System.Uri.EscapeDataString("{\"status\":\"success\"}\nNotice: output buffer"));
            var result = await ApiService.PostAsync("check_login.php", null);
            Assert.Equal("success", result["status"]);
        }
    }
}
