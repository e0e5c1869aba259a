/*
 * Sends form-encoded requests to a configured server base address over one shared HttpClient and
 * turns every reply into a string-keyed dictionary. Most public methods funnel into PostAsync,
 * which copies the caller's fields and adds a session token and device id read through reflection.
 * It then retries up to three times with growing delays and passes each body through
 * DeserializeApiResponse, so failures come back as error dictionaries rather than exceptions.
 * PrepareRequestHeaders sets per-endpoint headers, and the archive sync upload and download build
 * their own single-shot requests. DemandArchiveDocumentCloudBoundary runs before any archive sync
 * traffic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace talrorix.Utils
{
    // سرویس تماس با سرور (تنظیمات)
    public static class ApiService
    {
        // HttpClient باید به ازای هر برنامه یک نمونه مشترک استفاده شود تا پورت‌های کوتاه و TIME_WAIT زیاد ایجاد نشود.
        private static readonly HttpClient _client;
        private static readonly JavaScriptSerializer _serializer;

        /// <summary>
        /// Field initializers run before the static constructor body, so this value is already set
        /// when the client below is built.
        /// </summary>
        public static readonly string ApiBase = GetApiBase();
        private static string GetApiBase() => talrorix.Generated.StrongConstants.Value("ApiBase");

        /// <summary>
        /// Runs once per process before the first member use. Setting ServicePointManager here
        /// changes the protocol choice for every HTTP connection in the process, not just this
        /// client's.
        /// </summary>
        static ApiService()
        {
            // برخی فایروال‌های ایران handshake TLS 1.3 را کند/ناپایدار می‌کنند؛ SystemDefault باعث بیشترین سازگاری و کاهش خطای «تست اتصال ناموفق بود» می‌شود.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            _client = new HttpClient();
            // The timeout applies to each SendAsync call. When it expires, HttpClient throws a
            // cancellation exception with the caller's token still uncancelled, so PostAsync
            // treats it as a retryable failure.
            _client.Timeout = TimeSpan.FromSeconds(15); // کاهش timeout برای اینکه UI خیلی قفل نشود
            // Default headers go out on every request from this client, including the upload and
            // download paths that skip PrepareRequestHeaders.
            _client.DefaultRequestHeaders.Add(talrorix.Generated.StrongConstants.Value("DesktopHeader"), talrorix.Generated.StrongConstants.Value("DesktopHeaderValue"));
            _client.DefaultRequestHeaders.ConnectionClose = false; // keep-alive: TLS از نو در هر درخواست handshake نشود
            _serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
        }

        /// <summary>
        /// Convenience overload for callers without a token; the request can then end only by
        /// success, retries running out, or the client timeout.
        /// </summary>
        public static Task<Dictionary<string, object>> PostAsync(string endpoint, Dictionary<string, string> data)
        {
            return PostAsync(endpoint, data, CancellationToken.None);
        }

        /// <summary>
        /// Returns the parsed reply, or an error dictionary with status, message and code keys.
        /// Exceptions reach the caller only from the boundary demand, a null endpoint, or
        /// cancellation of the given token.
        /// </summary>
        public static async Task<Dictionary<string, object>> PostAsync(string endpoint, Dictionary<string, string> data, CancellationToken cancellation)
        {
            // Runs before any copying or I/O, so an exception from the boundary demand stops the
            // call with nothing sent.
            DemandArchiveDocumentCloudBoundary(endpoint);

            // Works on a copy so the session and device fields added below never show up in the
            // caller's dictionary; a null argument becomes an empty form.
            var requestData = data == null ? new Dictionary<string, string>() : new Dictionary<string, string>(data);

            // خواندن نشست و شناسه دستگاه خارج از نخ UI انجام می‌شود.
            await Task.Run(() =>
            {
                // If the token is already cancelled, nothing is read and the call throws before
                // any attempt.
                cancellation.ThrowIfCancellationRequested();
                var sessionToken = GetLocalServerSessionToken();
                if (!string.IsNullOrWhiteSpace(sessionToken))
                {
                    // A non-blank session token overwrites any value the caller supplied under the
                    // same key.
                    requestData[talrorix.Generated.StrongConstants.Value("SessionToken")] = sessionToken;
                }

                // The device id is added only when the caller did not send one; a null from the
                // lookup falls back to the shared empty-data constant.
                if (!requestData.ContainsKey(talrorix.Generated.StrongConstants.Value("DeviceHwid")))
                {
                    requestData[talrorix.Generated.StrongConstants.Value("DeviceHwid")] = GetLocalHwid() ?? talrorix.Generated.StrongConstants.Value("EmptyData");
                }
            }, cancellation).ConfigureAwait(false);

            // Endpoints containing either configured path get a single attempt, since a repeat may
            // not be wanted there. All others get three.
            int maxAttempts = endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathSingleAttemptFirst")) ||
                              endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathSingleAttemptSecond")) ? 1 : 3;
            int attempt = 1;
            // Trace for three attempts that all fail: attempt 1 fails and waits 350 ms, attempt 2
            // fails and waits 700 ms, attempt 3 fails with no wait, and the loop ends with the
            // timeout error below.
            while (attempt <= maxAttempts)
            {
                try
                {
                    // The query key depends on whether the endpoint already contains the
                    // configured key name; the two constants are swapped between the two cases.
                    var authKeyForUrl = endpoint.Contains(talrorix.Generated.StrongConstants.Value("AuthKeyName")) ? talrorix.Generated.StrongConstants.Value("AuthKeyValue") : talrorix.Generated.StrongConstants.Value("AuthKeyName");
                    // The UTC tick count makes every attempt's URL differ, which works together
                    // with the no-cache headers.
                    var url = string.Format(talrorix.Generated.StrongConstants.Value("UrlWithEndpointAuth"), ApiBase, endpoint, authKeyForUrl, DateTime.UtcNow.Ticks);

                    // Content and request are rebuilt on each attempt because disposing the
                    // request also disposes its content, so neither can be reused.
                    using (var content = new FormUrlEncodedContent(requestData))
                    using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content })
                    {
                        string capturedSession;
                        requestData.TryGetValue(talrorix.Generated.StrongConstants.Value("SessionToken"), out capturedSession);
                        // Passing a non-null value stops PrepareRequestHeaders from reading the
                        // session again through reflection.
                        PrepareRequestHeaders(request, endpoint, capturedSession ?? talrorix.Generated.StrongConstants.Value("EmptyData"));

                        using (var response = await _client.SendAsync(request, cancellation).ConfigureAwait(false))
                        {
                            // The body is read whatever the status code is, since error replies
                            // can still carry JSON with a message.
                            var responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var parsed = DeserializeApiResponse(responseText, response.StatusCode);
                            // A retryable result on the final attempt is returned as is rather
                            // than replaced by the generic timeout error.
                            if (attempt < maxAttempts && IsRetryableApiResult(parsed))
                            {
                                // The wait grows linearly with the attempt number: 350 ms after
                                // the first attempt and 700 ms after the second.
                                await Task.Delay(350 * attempt, cancellation).ConfigureAwait(false);
                            }
                            else
                            {
                                // Every non-retryable result ends the loop here, including error
                                // dictionaries the server sent on purpose.
                                return parsed;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    // The filter rethrows only cancellations that come from the caller's token. A
                    // client timeout looks like a cancellation too, but it falls to the handler
                    // below and is retried.
                    throw;
                }
                catch (Exception)
                {
                    // Network errors, timeouts and other exceptions from the attempt are not
                    // reported on their own; they only use up an attempt.
                    if (attempt < maxAttempts)
                    {
                        await Task.Delay(350 * attempt, cancellation).ConfigureAwait(false);
                    }
                }

                attempt++;
            }

            // Reached only when the last attempt threw, because the last attempt's parsed result
            // is always returned from inside the loop.
            return MakeApiError(talrorix.Generated.StrongConstants.Value("ApiTimeoutFriendly"), HttpStatusCode.ServiceUnavailable);
        }

        // دریافت فهرست فایل‌های نصبی
        public static async Task<Dictionary<string, object>> GetInstallersManifestAsync()
        {
            // The form is empty, but PostAsync still adds the session token and device id.
            return await PostAsync(endpoint: "get_installers.php", data: new Dictionary<string, string>
            {
            });
        }

        /// <summary>
        /// The data argument is ignored, and the result always carries the success status and a
        /// true success flag under the shared keys.
        /// </summary>
        public static Task<Dictionary<string, object>> ReportInstallerAsync(Dictionary<string, string> data)
        {
            // این متد هیچ درخواست شبکه‌ای ارسال نمی‌کند.
            var result = new Dictionary<string, object>
            {
                { talrorix.Generated.StrongConstants.Value("ApiKeyStatus"), talrorix.Generated.StrongConstants.Value("ApiKeyAuthSuccess") },
                { talrorix.Generated.StrongConstants.Value("ApiKeySuccess"), true }
            };
            return Task.FromResult<Dictionary<string, object>>(result);
        }

        // فعالیت اجرای نسخه نصب‌شده؛ برای آمار اجرای هر مشتری ثبت و در پنل مدیر نمایش داده می‌شود
        public static async Task<Dictionary<string, object>> ReportAppActivityAsync(Dictionary<string, string> data)
        {
            if (data == null)
            {
                data = new Dictionary<string, string>();
            }

            // A null argument becomes an empty form before PostAsync is called.
            return await PostAsync(endpoint: "report_app_activity.php", data: data);
        }

        /// <summary>
        /// Looks up a type by full name in this assembly and calls its public static method, so
        /// this file needs no compile-time reference to that type. Every failure, including a
        /// missing type or method or an exception from the call, yields the empty-data constant.
        /// </summary>
        private static string InvokeLocalIdentityMethod(string typeName, string methodName)
        {
            try
            {
                var type = typeof(ApiService).Assembly.GetType(typeName, throwOnError: false);
                if (type == null)
                {
                    return talrorix.Generated.StrongConstants.Value("EmptyData");
                }

                // Invoke is passed no arguments, so a matching method that takes parameters
                // throws, and the catch below turns that into the fallback.
                var method = type.GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                var value = method == null ? null : method.Invoke(null, null);
                // Whatever object the method returns is turned into text with ToString; a null
                // return gives the fallback constant.
                return value == null ? talrorix.Generated.StrongConstants.Value("EmptyData") : value.ToString();
            }
            catch
            {
                return talrorix.Generated.StrongConstants.Value("EmptyData");
            }
        }

        private static string GetLocalServerSessionToken()
        {
            return InvokeLocalIdentityMethod("talrorix.Utils.LoginManager", "GetServerSessionToken");
        }

        private static string GetLocalHwid()
        {
            return InvokeLocalIdentityMethod("talrorix.Utils.SystemUtils", "GetHwid");
        }

        /// <summary>
        /// Rebuilds the per-request headers on top of the client defaults. The order matters only
        /// for the desktop token, which is removed before it is added.
        /// </summary>
        private static void PrepareRequestHeaders(HttpRequestMessage request, string endpoint, string capturedSession = null)
        {
            request.Headers.Accept.Clear();
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(talrorix.Generated.StrongConstants.Value("JsonMediaType")));
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };
            request.Headers.Pragma.ParseAdd(talrorix.Generated.StrongConstants.Value("NoCacheHeader"));

            // Setting this per request overrides the keep-alive default set on the client.
            request.Headers.ConnectionClose = ShouldCloseConnection(endpoint);

            // GetAsync passes no captured session, so in that path the token is read through
            // reflection on the calling thread.
            var sessionToken = capturedSession ?? GetLocalServerSessionToken();
            if (!string.IsNullOrWhiteSpace(sessionToken))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(talrorix.Generated.StrongConstants.Value("SessionScheme"), sessionToken);
            }

            var desktopToken = Environment.GetEnvironmentVariable(talrorix.Generated.StrongConstants.Value("DesktopTokenEnvironment"));
            if (NeedsDesktopToken(endpoint) && !string.IsNullOrWhiteSpace(desktopToken))
            {
                // Removing first leaves exactly one value even if the header is already present.
                request.Headers.Remove(talrorix.Generated.StrongConstants.Value("DesktopTokenHeader"));
                request.Headers.Add(talrorix.Generated.StrongConstants.Value("DesktopTokenHeader"), desktopToken.Trim());
            }
        }

        /// <summary>
        /// Substring match on the lowercased endpoint, so "admin_" matches any endpoint that
        /// contains it anywhere.
        /// </summary>
        private static bool ShouldCloseConnection(string endpoint)
        {
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return false;
            }

            // Lowercasing lets "Login_User.php" match, but the configured constants are compared
            // as they are stored.
            endpoint = endpoint.ToLowerInvariant();
            return endpoint.Contains("login_user.php") ||
                   endpoint.Contains("register_user.php") ||
                   endpoint.Contains("check_login.php") ||
                   endpoint.Contains("verify_user_secret_device.php") ||
                   endpoint.Contains("admin_") ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathCloseConnectionSixth")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathCloseConnectionSeventh"));
        }

        /// <summary>
        /// Decides whether PostAsync or GetAsync should try again. A null result is retried, a
        /// result whose status is not the error value never is, and an error is retried by its code
        /// or message.
        /// </summary>
        private static bool IsRetryableApiResult(Dictionary<string, object> result)
        {
            if (result == null)
            {
                return true;
            }

            // A missing or null status becomes the empty-data constant, which does not equal the
            // error value, so the result counts as final.
            var status = result.ContainsKey(talrorix.Generated.StrongConstants.Value("ApiKeyStatus")) && result[talrorix.Generated.StrongConstants.Value("ApiKeyStatus")] != null ? result[talrorix.Generated.StrongConstants.Value("ApiKeyStatus")].ToString() : talrorix.Generated.StrongConstants.Value("EmptyData");
            if (!string.Equals(status, talrorix.Generated.StrongConstants.Value("ApiKeyError"), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var detail = result.ContainsKey(talrorix.Generated.StrongConstants.Value("ApiKeyMessage")) && result[talrorix.Generated.StrongConstants.Value("ApiKeyMessage")] != null ? result[talrorix.Generated.StrongConstants.Value("ApiKeyMessage")].ToString() : talrorix.Generated.StrongConstants.Value("EmptyData");
            if (int.TryParse(result.ContainsKey(talrorix.Generated.StrongConstants.Value("ApiKeyCode")) && result[talrorix.Generated.StrongConstants.Value("ApiKeyCode")] != null ? result[talrorix.Generated.StrongConstants.Value("ApiKeyCode")].ToString() : talrorix.Generated.StrongConstants.Value("EmptyData"), out int statusCode))
            {
                // Example: code "503" parses and is retried, "404" parses but falls through to the
                // message check, and "abc" fails to parse and also falls through.
                if (statusCode == 408 || statusCode == 429 || statusCode >= 500)
                {
                    return true;
                }
            }

            // Only the first text is compared ignoring case; the other two use ordinal,
            // case-sensitive Contains.
            return detail.IndexOf(talrorix.Generated.StrongConstants.Value("ApiTimeoutText"), StringComparison.OrdinalIgnoreCase) >= 0 ||
                   detail.Contains(talrorix.Generated.StrongConstants.Value("ApiOperationTimedOutText")) ||
                   detail.Contains(talrorix.Generated.StrongConstants.Value("ApiUnableToConnectText"));
        }

        // تشخيص خطاهای رایج سمت سرور (IIS/Plesk/اپلیکیشن) که معمولاً HTML برمی‌گردند و JSON نیستند،
        // تا به جای نمایش خام متن، پیام صحیح به کاربر نشان داده شود.
        private static bool LooksLikeHtml(string text)
        {
            // Blank text is never HTML; DeserializeApiResponse handles blank bodies before calling
            // this.
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            var trimmed = text.TrimStart();
            // A body that opens as a JSON object is JSON, whatever words its data holds.
            if (trimmed.StartsWith("{"))
            {
                return false;
            }
            var lower = trimmed.ToLowerInvariant();
            // The prefix checks run on the left-trimmed text, and the Contains checks match
            // anywhere in a body that does not open as a JSON object.
            return lower.StartsWith("<html")
                || lower.StartsWith("<!doctype")
                || lower.StartsWith("<head")
                || lower.StartsWith("<body")
                || lower.Contains("<title>")
                || lower.Contains("</html>")
                || lower.Contains("site is currently not available")
                || lower.Contains("domain for sale")
                || lower.Contains("parking")
                || lower.Contains("cdn-cgi/challenge-platform")
                || text.Contains("لیلام");
        }

        /// <summary>
        /// Builds the same three-key shape that DeserializeApiResponse fills in, with the code as
        /// decimal text, so 503 becomes "503".
        /// </summary>
        private static Dictionary<string, object> MakeApiError(string message, HttpStatusCode statusCode)
        {
            return new Dictionary<string, object>
            {
                { talrorix.Generated.StrongConstants.Value("ApiKeyStatus"), talrorix.Generated.StrongConstants.Value("ApiKeyError") },
                { talrorix.Generated.StrongConstants.Value("ApiKeyMessage"), message },
                { talrorix.Generated.StrongConstants.Value("ApiKeyCode"), ((int)statusCode).ToString() }
            };
        }

        // Helper method to safely deserialize API responses
        private static Dictionary<string, object> DeserializeApiResponse(string jsonString, HttpStatusCode statusCode)
        {
            // Every path returns a dictionary with at least a code, and any parsing exception is
            // caught below, so callers never get null.
            try
            {
                if (string.IsNullOrWhiteSpace(jsonString))
                {
                    // The empty-body message is returned even when the status is 200.
                    return MakeApiError(talrorix.Generated.StrongConstants.Value("ApiEmptyResponse"), statusCode);
                }

                var trimmed = jsonString.Trim();

                // خطاهای PHP/سرور: پاسخ خام HTML به‌جای JSON
                if (LooksLikeHtml(trimmed))
                {
                    string msg;
                    // 401 and 403 HTML pages get their own message, and every other status gets
                    // the generic one.
                    switch (statusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                        case HttpStatusCode.Forbidden:
                            msg = talrorix.Generated.StrongConstants.Value("ApiServerHtmlPayment");
                            break;
                        default:
                            msg = talrorix.Generated.StrongConstants.Value("ApiServerHtmlGeneric");
                            break;
                    }
                    return MakeApiError(msg, statusCode);
                }

                // برخی هاستینگ‌ها کمی متن اضافه پیش از JSON اصلی یا بعد از آن می‌گذارند؛ فقط شیء اصلی JSON را جدا می‌کنیم.
                var firstBrace = trimmed.IndexOf('{');
                var lastBrace = trimmed.LastIndexOf('}');
                if (firstBrace >= 0 && lastBrace > firstBrace)
                {
                    // Example: "notice{\"a\":1}junk" becomes "{\"a\":1}". Text with no brace pair
                    // is left unchanged and then usually fails to parse.
                    trimmed = trimmed.Substring(firstBrace, lastBrace - firstBrace + 1);
                }

                // A new serializer is made on each call, with the maximum length raised so large
                // replies are not rejected.
                var serializer = new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue };
                var result = serializer.Deserialize<Dictionary<string, object>>(trimmed);
                if (result == null)
                {
                    return MakeApiError(talrorix.Generated.StrongConstants.Value("ApiInvalidJson"), statusCode);
                }

                // Only fills gaps, so a status sent by the server is kept even on a 4xx or 5xx
                // reply.
                if ((int)statusCode >= 400 && !result.ContainsKey(talrorix.Generated.StrongConstants.Value("ApiKeyStatus")))
                {
                    result[talrorix.Generated.StrongConstants.Value("ApiKeyStatus")] = talrorix.Generated.StrongConstants.Value("ApiKeyError");
                }

                // For example, a 502 with no message gets the unsuccessful-request prefix followed
                // by "502".
                if ((int)statusCode >= 400 && !result.ContainsKey(talrorix.Generated.StrongConstants.Value("ApiKeyMessage")))
                {
                    result[talrorix.Generated.StrongConstants.Value("ApiKeyMessage")] = talrorix.Generated.StrongConstants.Value("ApiUnsuccessfulRequestPrefix") + ((int)statusCode).ToString();
                }

                // Runs for every status, so success replies also carry the HTTP code unless the
                // body supplied one.
                if (!result.ContainsKey(talrorix.Generated.StrongConstants.Value("ApiKeyCode")))
                {
                    result[talrorix.Generated.StrongConstants.Value("ApiKeyCode")] = ((int)statusCode).ToString();
                }

                return result;
            }
            catch (Exception)
            {
                // Catches deserializer failures, such as text that is not valid JSON or a
                // top-level value that is not an object.
                return MakeApiError(talrorix.Generated.StrongConstants.Value("ApiMalformedResponse"), statusCode);
            }
        }

        // تشخیص اینکه آیا endpoint نیاز به desktop_token دارد یا نه
        private static bool NeedsDesktopToken(string endpoint)
        {
            // Case-sensitive substring matching, unlike ShouldCloseConnection, so the endpoint
            // must match the configured path text exactly as written.
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                return false;
            }

            return endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathCheckLogin")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathSaveArchiveReport")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathGetArchiveReport")) ||
                   endpoint.Contains("report_app_activity.php") ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncRegisterDevice")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncListDevices")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncSetDevice")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncRequestPrimaryOtp")) ||
                   endpoint.Contains("get_app_update_info.php") ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncConfirmPrimaryOtp")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncEventPrefix")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncListFilesPrefix")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncUploadFilePrefix")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncDownloadFilePrefix")) ||
                   endpoint.Contains(talrorix.Generated.StrongConstants.Value("PathArchiveSyncAckFilePrefix"));
        }

        // دریافت اطلاعات آخرین نسخه نرم‌افزار
        public static async Task<Dictionary<string, object>> GetAppUpdateInfoAsync(string currentVersion)
        {
            // A null version is sent as the empty-data constant, and the channel always comes from
            // configuration.
            var data = new Dictionary<string, string>
            {
                { talrorix.Generated.StrongConstants.Value("VersionKey"), currentVersion ?? talrorix.Generated.StrongConstants.Value("EmptyData") },
                { talrorix.Generated.StrongConstants.Value("ChannelKey"), talrorix.Generated.StrongConstants.Value("UpdateChannel") }
            };
            return await PostAsync(endpoint: "get_app_update_info.php", data: data);
        }

        // ذخیره گزارش آرشیو در سرور
        public static Task<Dictionary<string, object>> SaveArchiveReportAsync(Dictionary<string, string> data)
        {
            // Returns PostAsync's task directly, so the behaviour is the same as PostAsync with no
            // token.
            return PostAsync(endpoint: "save_archive_report.php", data: data);
        }

        // دریافت گزارش آرشیو از سرور
        public static Task<Dictionary<string, object>> GetArchiveReportAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "get_archive_report.php", data: data);
        }

        // آرشیو سبک همگام‌سازی با اندروید
        public static async Task<Dictionary<string, object>> UploadArchiveSyncFileAsync(Dictionary<string, string> data, string filePath)
        {
            // This demand sits outside the try, so its exceptions reach the caller. Every later
            // failure, including an unreadable file, returns an error carrying its message.
            talrorix.AdvancedArchive.Domain.ArchiveCloudDocumentBoundary.DemandCloudDocumentEgress(talrorix.Generated.StrongConstants.Value("PathArchiveSyncUploadFile"));

            try
            {
                // Bypasses PostAsync, so this request gets one attempt, no injected session or
                // device id, no Authorization header and no cancellation.
                var endpoint = talrorix.Generated.StrongConstants.Value("PathArchiveSyncUploadFile");
                // This URL format takes a Unix seconds timestamp and no auth key, unlike the
                // tick-based format used by PostAsync.
                var url = string.Format(talrorix.Generated.StrongConstants.Value("UrlWithEndpoint"), ApiBase, endpoint, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

                using (var content = new MultipartFormDataContent())
                {
                    if (data != null)
                    {
                    foreach (var pair in data)
                    {
                        // Each field becomes its own string part named by its key; a null value is
                        // sent as the empty-data constant.
                        content.Add(new StringContent(pair.Value ?? talrorix.Generated.StrongConstants.Value("EmptyData")), pair.Key);
                    }
                    }

                    // The whole file is loaded into memory before sending, and a missing or locked
                    // file throws into the catch below.
                    var fileBytes = File.ReadAllBytes(filePath);
                    var fileContent = new ByteArrayContent(fileBytes);
                    fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(talrorix.Generated.StrongConstants.Value("BinaryMediaType"));
                    content.Add(fileContent, talrorix.Generated.StrongConstants.Value("FileField"), Path.GetFileName(filePath));

                    using (var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content })
                    {
                        // The desktop token is attached whenever the variable is set, with no
                        // NeedsDesktopToken check.
                        var desktopToken = Environment.GetEnvironmentVariable(talrorix.Generated.StrongConstants.Value("DesktopTokenEnvironment"));
                        if (!string.IsNullOrWhiteSpace(desktopToken))
                        {
                            request.Headers.Add(talrorix.Generated.StrongConstants.Value("DesktopTokenHeader"), desktopToken.Trim());
                        }

                        var response = await _client.SendAsync(request);
                        var responseContent = await response.Content.ReadAsStringAsync();
                        // HTTP error statuses are still parsed, so the caller sees either the
                        // server's JSON or a filled-in error.
                        return DeserializeApiResponse(responseContent, response.StatusCode);
                    }
                }
            }
            catch (Exception ex)
            {
                // مدیریت خطا
                return MakeApiError(ex.Message, HttpStatusCode.ServiceUnavailable);
            }
        }

        // دانلود فایل آرشیو سبک از سرور
        public static async Task<byte[]> DownloadArchiveSyncFileAsync(Dictionary<string, string> data)
        {
            // As with the upload, this demand runs before the try, so its exceptions reach the
            // caller, and the result is null, not an error dictionary, for anything that fails
            // later.
            talrorix.AdvancedArchive.Domain.ArchiveCloudDocumentBoundary.DemandCloudDocumentEgress(talrorix.Generated.StrongConstants.Value("PathArchiveSyncDownloadFile"));

            try
            {
                var endpoint = talrorix.Generated.StrongConstants.Value("PathArchiveSyncDownloadFile");
                var url = string.Format(talrorix.Generated.StrongConstants.Value("UrlWithEndpoint"), ApiBase, endpoint, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

                // Unlike PostAsync, no session or device id is added, and null data sends an empty
                // form.
                var content = new FormUrlEncodedContent(data ?? new Dictionary<string, string>());
                var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };

                var desktopToken = Environment.GetEnvironmentVariable(talrorix.Generated.StrongConstants.Value("DesktopTokenEnvironment"));
                if (!string.IsNullOrWhiteSpace(desktopToken))
                {
                    request.Headers.Add(talrorix.Generated.StrongConstants.Value("DesktopTokenHeader"), desktopToken.Trim());
                }

                var response = await _client.SendAsync(request);
                // Any non-2xx status gives null without reading the body, so callers cannot tell a
                // server refusal from a network failure.
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception)
            {
                // مدیریت خطا
            }

            return null;
        }

        // ثبت/بازیابی دستگاه‌های آرشیو همگام‌سازی اندروید
        public static Task<Dictionary<string, object>> ArchiveSyncRegisterDeviceAsync(Dictionary<string, string> data)
        {
            // These archive sync wrappers all go through PostAsync. Only the event, list-files and
            // ack calls also trigger the boundary demand, and only when their paths equal the
            // configured constants.
            return PostAsync(endpoint: "archive_sync_register_device.php", data: data);
        }

        public static Task<Dictionary<string, object>> ArchiveSyncListDevicesAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "archive_sync_list_devices.php", data: data);
        }

        public static Task<Dictionary<string, object>> ArchiveSyncSetDeviceAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "archive_sync_set_device.php", data: data);
        }

        public static Task<Dictionary<string, object>> ArchiveSyncRequestPrimaryOtpAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "archive_sync_request_primary_otp.php", data: data);
        }

        public static Task<Dictionary<string, object>> ArchiveSyncConfirmPrimaryOtpAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "archive_sync_confirm_primary_otp.php", data: data);
        }

        public static Task<Dictionary<string, object>> ArchiveSyncEventAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "archive_sync_event.php", data: data);
        }

        public static Task<Dictionary<string, object>> ArchiveSyncListFilesAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "archive_sync_list_files.php", data: data);
        }

        public static Task<Dictionary<string, object>> ArchiveSyncAckFileAsync(Dictionary<string, string> data)
        {
            return PostAsync(endpoint: "archive_sync_ack_file.php", data: data);
        }

        private static void DemandArchiveDocumentCloudBoundary(string endpoint)
        {
            // Example: " /Archive_X.php " is trimmed to "Archive_X.php" and then compared ignoring
            // case, so leading slashes and spaces do not avoid the check.
            var normalized = (endpoint ?? talrorix.Generated.StrongConstants.Value("EmptyData")).Trim().TrimStart('/');
            if (normalized.Equals(talrorix.Generated.StrongConstants.Value("PathArchiveSyncUploadFile"), StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals(talrorix.Generated.StrongConstants.Value("PathArchiveSyncDownloadFile"), StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals(talrorix.Generated.StrongConstants.Value("PathArchiveSyncEvent"), StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals(talrorix.Generated.StrongConstants.Value("PathArchiveSyncListFiles"), StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals(talrorix.Generated.StrongConstants.Value("PathArchiveSyncAckFile"), StringComparison.OrdinalIgnoreCase))
            {
                // The normalized path is passed on, and any exception it raises propagates out of
                // PostAsync.
                talrorix.AdvancedArchive.Domain.ArchiveCloudDocumentBoundary.DemandCloudDocumentEgress(normalized);
            }
        }

        /// <summary>
        /// Same retry pattern as PostAsync, but always three attempts, no boundary check and no
        /// cancellation token; a null endpoint throws inside the try, uses up the attempts, and
        /// ends in the timeout error.
        /// </summary>
        public static async Task<Dictionary<string, object>> GetAsync(string endpoint)
        {
            int maxAttempts = 3;
            int attempt = 1;
            while (attempt <= maxAttempts)
            {
                try
                {
                    var authKeyForUrl = endpoint.Contains(talrorix.Generated.StrongConstants.Value("AuthKeyName")) ? talrorix.Generated.StrongConstants.Value("AuthKeyValue") : talrorix.Generated.StrongConstants.Value("AuthKeyName");
                    var url = string.Format(talrorix.Generated.StrongConstants.Value("UrlWithEndpointAuth"), ApiBase, endpoint, authKeyForUrl, DateTime.UtcNow.Ticks);

                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // No captured session is passed, so PrepareRequestHeaders reads the token
                        // itself and puts it in the Authorization header.
                        PrepareRequestHeaders(request, endpoint);

                        var response = await _client.SendAsync(request);

                        var content = await response.Content.ReadAsStringAsync();
                        var parsed = DeserializeApiResponse(content, response.StatusCode);
                        // Delays and the final-attempt rule match PostAsync: 350 ms, then 700 ms,
                        // and the third result is returned whatever it holds.
                        if (attempt < maxAttempts && IsRetryableApiResult(parsed))
                        {
                            await Task.Delay(350 * attempt);
                        }
                        else
                        {
                            return parsed;
                        }
                    }
                }
                catch (Exception)
                {
                    if (attempt < maxAttempts)
                    {
                        await Task.Delay(350 * attempt);
                    }
                }

                attempt++;
            }

            // Reached only when the third attempt threw.
            return MakeApiError(talrorix.Generated.StrongConstants.Value("ApiTimeoutFriendly"), HttpStatusCode.ServiceUnavailable);
        }
    }
}
