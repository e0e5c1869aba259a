/*
 * Fetches pages of a legal-texts website over HTTP and turns their HTML into search-result pages,
 * law details, subject lists and full law texts split into sections. Every network call goes
 * through GetValidatedHtmlAsync. It tries a direct request, classifies the response as empty, a
 * transfer page, an error page or missing its marker, and hands failing cases to the fallback
 * delegate given to the constructor, if any, before checking again. Parsing is done with regular
 * expressions by static helpers that share CleanText, NormalizePersianForMatching and
 * ToEnglishDigits. GetLawBookAsync checks a stored definition and then downloads and parses the
 * print page; CompareBookVersions decides whether the new text may replace a cached one.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace talrorix.Laws
{
    /// <summary>
    /// Holds one HttpClient with its own cookie container, so cookies set by one response are sent
    /// with later requests from the same instance; dispose the instance to release it.
    /// </summary>
    internal sealed class QavaninService : IDisposable
    {
        /// <summary>
        /// Default site root, used only when the configuration key is absent; like a configured
        /// value, it loses trailing slashes so paths such as "/Laws/..." can be appended directly.
        /// </summary>
        private const string BaseUrl = "https://qavanin.ir";
        // The site's address: the App.config appSettings key QavaninBaseUrl points the service at
        // another copy of the site (such as stubs/laws-site on this machine); BaseUrl is the default.
        internal static string SiteUrl = (ConfigurationManager.AppSettings["QavaninBaseUrl"] ?? BaseUrl).TrimEnd('/');
        private readonly HttpClient _http;
        /// <summary>
        /// Optional delegate taking the address, the expected marker and the token and returning
        /// page HTML; it is called only after the direct request fails its checks, and when null
        /// those failures throw instead.
        /// </summary>
        private readonly Func<Uri, string, CancellationToken, Task<string>> _browserFallback;

        /// <summary>
        /// Maps Persian number words, ordinal and cardinal, some also written fused with the word
        /// for article, to values that ParseArticleReference adds together: 'صد', 'و', 'بیست', 'و',
        /// 'سوم' sums to 100 + 20 + 3 = 123. Lookups are ordinal, so every spelling variant must be
        /// listed exactly.
        /// </summary>
        private static readonly Dictionary<string, int> PersianArticleNumbers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            {"یکم", 1},{"اول", 1},{"مادهٴیکم", 1},
            {"دوم", 2},{"مادهٴدوم", 2},{"سوم", 3},{"مادهٴسوم", 3},
            {"چهارم", 4},{"مادهٴچهارم", 4},{"پنجم", 5},{"مادهٴپنجم", 5},
            {"ششم", 6},{"مادهٴششم", 6},{"هفتم", 7},{"مادهٴهفتم", 7},
            {"هشتم", 8},{"مادهٴهشتم", 8},{"نهم", 9},{"مادهٴنهم", 9},
            {"دهم", 10},{"مادهٴدهم", 10},{"یازدهم", 11},{"مادهٴیازدهم", 11},
            {"دوازدهم", 12},{"مادهٴدوازدهم", 12},{"سیزدهم", 13},{"مادهٴسیزدهم", 13},
            {"چهاردهم", 14},{"مادهٴچهاردهم", 14},{"پانزدهم", 15},{"مادهٴپانزدهم", 15},
            {"شانزدهم", 16},{"مادهٴشانزدهم", 16},{"هفدهم", 17},{"مادهٴهفدهم", 17},
            {"هجدهم", 18},{"مادهٴهجدهم", 18},{"نوزدهم", 19},{"مادهٴنوزدهم", 19},
            {"بیست", 20},{"بیستم", 20},{"مادهٴبیستم", 20},{"سی", 30},{"سی‌ام", 30},{"سی‌ِ", 30},
            {"چهل", 40},{"چهل‌ام", 40},{"پنجاه", 50},{"پنجاه‌ام", 50},
            {"شصت", 60},{"شصت‌ام", 60},{"هفتاد", 70},{"هفتاد‌ام", 70},
            {"هشتاد", 80},{"هشتاد‌ام", 80},{"نود", 90},{"نود‌ام", 90},
            {"صد", 100},{"صدم", 100},{"صدمین", 100},{"دویست", 200},
            {"دویستم", 200},{"سیصد", 300},{"سیصدم", 300},{"چهارصد", 400},
            {"چهارصدم", 400},{"پانصد", 500},{"پانصدم", 500},{"ششصد", 600},
            {"ششصدم", 600},{"هفتصد", 700},{"هفتصدم", 700},{"هشتصد", 800},
            {"هشتصدم", 800},{"نهصد", 900},{"نهصدم", 900}
        };

        public QavaninService(Func<Uri, string, CancellationToken, Task<string>> browserFallback)
        {
            // Stored as given; null is allowed and makes GetValidatedHtmlAsync throw instead of
            // retrying through a browser.
            _browserFallback = browserFallback;
            // The handler decodes gzip and deflate responses, follows redirects and keeps cookies
            // in this instance's container for all later calls.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
                UseCookies = true,
                CookieContainer = new CookieContainer()
            };

            // This 15-second limit is only an outer bound; GetValidatedHtmlAsync cancels each
            // request earlier, after 12 seconds, through its own linked token.
            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            // Headers are added without header-format validation; Accept-Language asks for Persian
            // content first.
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "Talrorix/3.7 (Qavanin local library; Windows)");
            _http.DefaultRequestHeaders.TryAddWithoutValidation("Accept-Language", "fa-IR,fa;q=0.9,en-US;q=0.8,en;q=0.7");
        }

        public async Task<LawSearchPage> GetLawListPageAsync(int page, int size, string query, bool textSearch, CancellationToken token)
        {
            // Laws only, no regulations, and search text type 3, the default that each shorter
            // overload supplies.
            return await GetSearchPageAsync(page, size, query, textSearch, true, false, token).ConfigureAwait(false);
        }

        public async Task<LawSearchPage> GetSearchPageAsync(int page, int size, string query, bool textSearch, bool includeLaw, bool includeRegulation, CancellationToken token)
        {
            return await GetSearchPageAsync(page, size, query, textSearch, includeLaw, includeRegulation, 3, token).ConfigureAwait(false);
        }

        public async Task<LawSearchPage> GetSearchPageAsync(int page, int size, string query, bool textSearch, bool includeLaw, bool includeRegulation, int searchTextType, CancellationToken token)
        {
            // Votes and advisory opinions are never included through this overload.
            return await GetSearchPageAsync(page, size, query, textSearch, includeLaw, includeRegulation, false, false, searchTextType, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Full search: builds the query address, fetches it requiring the searchresultparent
        /// marker, checks the scope of list requests that have no query, parses the rows and stamps
        /// the request's query, type filters and page size onto the result.
        /// </summary>
        public async Task<LawSearchPage> GetSearchPageAsync(int page, int size, string query, bool textSearch, bool includeLaw, bool includeRegulation, bool includeVote, bool includeOpinion, int searchTextType, CancellationToken token)
        {
            var uri = BuildSearchUri(page, size, query, textSearch, includeLaw, includeRegulation, includeVote, includeOpinion, searchTextType);
            var html = await GetValidatedHtmlAsync(uri, "searchresultparent", token).ConfigureAwait(false);
            // Scope checking and sample saving apply only to list requests whose query is null,
            // empty or blank.
            if (string.IsNullOrWhiteSpace(query))
            {
                // Counts the selected document types; the summary check below is only run when
                // exactly one is selected, so with none or several the page is accepted unchecked.
                var activeTypeCount = (includeLaw ? 1 : 0) + (includeRegulation ? 1 : 0) +
                                      (includeVote ? 1 : 0) + (includeOpinion ? 1 : 0);
                // If the page's count summary does not name the single requested type, the page
                // goes to LawDiagnostics.SavePage and the request throws instead of returning
                // records under the wrong type.
                if (activeTypeCount == 1 && !MatchesRequestedGlobalScope(
                        html, includeLaw, includeRegulation, includeVote, includeOpinion))
                {
                    LawDiagnostics.SavePage("wrong_global_scope", page, uri.AbsoluteUri,
                        "پاسخ با فیلتر نوع سند فعال در تطابق نیست", html);
                    throw new QavaninFetchException(
                        "سرور نتیجه یک نوع سند را برای درخواست نوع دیگری برگرداند؛ اطلاعات متفاوت برای این نوع ذخیره نشد.");
                }

                // The condition also holds for page numbers of zero or below.
                if (page <= 2)
                {
                    // نمونه صفحه اول و دوم برای صحت‌سنجی بدون جست‌وجو ثبت می‌شود.
                    LawDiagnostics.SavePage("global_search_sample_page_" + page, page, uri.AbsoluteUri,
                        "", html);
                }
            }
            // Timing covers parsing only; the fetch itself is timed and logged inside
            // GetValidatedHtmlAsync.
            var parseWatch = Stopwatch.StartNew();
            var parsed = ParseSearchPage(html, page, size);
            // The search that gave the page travels with it: its text, the document types it was
            // filtered by and the page size asked for.
            parsed.SearchQuery = query ?? "";
            // Filters holds the Persian names of the selected types joined by a Persian comma, in
            // the fixed order law, regulation, vote, opinion; with no type selected it is empty.
            parsed.Filters = string.Join("، ", new[] { includeLaw ? "قانون" : null, includeRegulation ? "مقرره" : null,
                includeVote ? "رأی وحدت‌رویه" : null, includeOpinion ? "نظریه مشورتی" : null }.Where(x => x != null));
            parsed.PageSize = size;
            LawDiagnostics.Write("parse_search_page", uri,
                "نتیجه تجزیه صفحه " + page +
                "؛ مدت (میلی‌ثانیه): " + parseWatch.ElapsedMilliseconds +
                "؛ تعداد رکورد دارای شماره شناسه/IDs: " + parsed.Items.Count +
                "؛ مجموع اعلام‌شده سرور: " + parsed.TotalCount +
                "؛ صفحه بعدی تایید: " + parsed.HasMore);
            return parsed;
        }

        /// <summary>
        /// Reads the first 'تعداد &lt;label&gt; : &lt;n&gt; مورد' summary in the normalized page
        /// text and checks its label against one requested type. Types are tested in the order law,
        /// regulation, vote, opinion, so only the first set flag counts; with no summary or no flag
        /// set the result is false.
        /// </summary>
        private static bool MatchesRequestedGlobalScope(
            string html, bool law, bool regulation, bool vote, bool opinion)
        {
            // Normalization replaces Arabic yeh and kaf and the zero-width non-joiner, so the
            // label phrases below match whichever spelling the server uses.
            var normalized = NormalizePersianText(CleanText(html));
            var match = Regex.Match(
                normalized,
                @"تعداد\s*([^:،,]+)\s*:\s*\d+\s*مورد",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) return false;

            // Group 1 is the label text between the count word and the colon, stopping at any
            // colon or comma.
            var label = match.Groups[1].Value;
            if (law) return label.Contains("قوانین خدشه وارد نشده");
            if (regulation) return label.Contains("مقررات ماده");
            if (vote) return label.Contains("آرا وحدت رویه");
            return opinion && label.Contains("نظریات مشورتی");
        }

        public async Task<LawSearchPage> GetGlobalListPageAsync(string scopeKey, int page, int size, CancellationToken token)
        {
            // Only the four exact, case-sensitive keys are accepted; any other value, null
            // included, throws before a request is made.
            var law = string.Equals(scopeKey, "Law", StringComparison.Ordinal);
            var regulation = string.Equals(scopeKey, "Regulation", StringComparison.Ordinal);
            var vote = string.Equals(scopeKey, "UnificationOfProcedureVote", StringComparison.Ordinal);
            var opinion = string.Equals(scopeKey, "AdvisoryOpinion", StringComparison.Ordinal);
            if (!law && !regulation && !vote && !opinion)
            {
                throw new ArgumentOutOfRangeException("scopeKey");
            }

            // Empty query, title search, text type 3 and exactly one type flag set, which turns on
            // the scope check inside GetSearchPageAsync.
            var parsed = await GetSearchPageAsync(page, size, "", false, law, regulation, vote, opinion, 3, token).ConfigureAwait(false);
            var scopeType = law ? "قانون" : regulation ? "مقرره" : vote ? "رأی وحدت‌رویه" : "نظریه مشورتی";
            // The list came from a single-type filter, so each record is marked verified, a blank
            // type is filled with that filter's name and the origin records the filter; a type
            // already parsed from the row is kept.
            foreach (var record in parsed.Items)
            {
                if (string.IsNullOrWhiteSpace(record.DocumentType)) record.DocumentType = scopeType;
                record.DocumentTypeVerified = true;
                record.MetadataOrigin = "فیلتر مستقیم قوانین و مقررات: " + scopeType;
            }
            return parsed;
        }

        /// <summary>
        /// Fetches the guide page, which must contain the given Persian marker text, and lists
        /// anchors whose visible text or raw attributes mention any of five keywords.
        /// </summary>
        public async Task<string> InspectPublishedUsageLinksAsync(CancellationToken token)
        {
            var html = await GetValidatedHtmlAsync(new Uri(SiteUrl + "/Laws/Guide"), "راهنمای جامعه", token).ConfigureAwait(false);
            var links = new List<string>();
            var matches = Regex.Matches(html, @"<a\b(?<attrs>[^>]*)>(?<text>.*?)</a>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            foreach (Match match in matches)
            {
                var text = CleanText(match.Groups["text"].Value);
                // The whole attribute string is kept, not just href, so a keyword may match any
                // attribute and the reported address shows all of them.
                var address = WebUtility.HtmlDecode(match.Groups["attrs"].Value).Trim();
                var combined = NormalizePersianText(text + " " + address);
                if (combined.Contains("برنامه") || combined.Contains("گپ") ||
                    combined.Contains("وردپرس") || combined.Contains("نسخه فارسی") ||
                    combined.Contains("تلگرام"))
                {
                    links.Add(text + " → " + address);
                }
            }
            // Duplicates are removed before joining one link per line; when nothing matched, a
            // fixed message is returned instead of an empty string.
            return links.Count == 0
                ? "پیوند منتشرشده‌ای از رابط برنامه یا گپ قوانین در نتیجه این بازرسی پیدا نشد."
                : string.Join(Environment.NewLine, links.Distinct());
        }

        /// <summary>
        /// Makes three requests in a fixed order: the print page, which must contain printMe1, then
        /// the info page, then the relations page, with a 350 ms pause before each of the last two.
        /// A cancelled token also ends the pauses, and any failing request throws, so no partial
        /// details are returned.
        /// </summary>
        public async Task<LawDetails> GetDetailsAsync(string ids, CancellationToken token)
        {
            var detail = new LawDetails { Ids = ids };

            var pageHtml = await GetValidatedHtmlAsync(
                new Uri(SiteUrl + "/Laws/PrintPage/?ids=" + Uri.EscapeDataString(ids)),
                "printMe1",
                token).ConfigureAwait(false);
            // ParseLawText also reports the document's internal id, read from the same page, so no
            // extra request is needed.
            string internalId;
            detail.Text = ParseLawText(pageHtml, out internalId);
            detail.InternalId = internalId;

            await Task.Delay(350, token).ConfigureAwait(false); // فاصله محترمانه بین درخواست‌ها

            var infoHtml = await GetValidatedHtmlAsync(
                new Uri(SiteUrl + "/Home/GetQanuninfo?ids=" + Uri.EscapeDataString(ids)),
                "",
                token).ConfigureAwait(false);
            // Each field is the text of the first <i> element after a <label> holding exactly that
            // Persian caption; a missing caption leaves the field empty instead of failing.
            detail.LawType = ExtractLabeledValue(infoHtml, "نوع قانون");
            detail.NotificationNumber = ExtractLabeledValue(infoHtml, "ش ابلاغیه");
            detail.OfficialGazetteNumber = ExtractLabeledValue(infoHtml, "ش روزنامه رسمی");
            detail.Executor = ExtractLabeledValue(infoHtml, "قوه مجریه");
            detail.Status = ExtractLabeledValue(infoHtml, "وضعیت");

            await Task.Delay(350, token).ConfigureAwait(false);
            var relationsHtml = await GetValidatedHtmlAsync(
                new Uri(SiteUrl + "/Laws/RelatedQanuns?ids=" + Uri.EscapeDataString(ids)),
                "",
                token).ConfigureAwait(false);
            detail.RelationsText = ParseRelationsSummary(relationsHtml);
            // Stamped only after all three pages succeeded.
            detail.CheckedUtc = DateTime.UtcNow;
            return detail;
        }

        /// <summary>
        /// Uses the same info page as GetDetailsAsync, with no marker check, and returns at most 30
        /// distinct subject labels.
        /// </summary>
        public async Task<List<string>> GetSubjectsAsync(string ids, CancellationToken token)
        {
            var html = await GetValidatedHtmlAsync(new Uri(SiteUrl + "/Home/GetQanuninfo?ids=" + Uri.EscapeDataString(ids)), "", token).ConfigureAwait(false);
            return ParseSubjects(html);
        }

        // دریافت یکجای متن قانون از صفحه‌ای که شماره شناسه آن معتبر است.
        public async Task<LawBookCache> GetLawBookAsync(LawBookDefinition definition, CancellationToken token)
        {
            // Definitions that are null, not marked SourceVerified or lacking a source address are
            // refused before any request.
            if (definition == null || !definition.SourceVerified || string.IsNullOrWhiteSpace(definition.SourceUrl))
            {
                throw new QavaninFetchException("منبع متن این قانون هنوز معتبر نشده است.");
            }

            Uri source;
            // The address must be absolute, on the site's host and point at a PrintPage path;
            // anything else is rejected before any request is sent, so a stored definition can
            // only ever trigger a fetch of a print page on this one site.
            if (!Uri.TryCreate(definition.SourceUrl, UriKind.Absolute, out source) ||
                !string.Equals(source.Host, new Uri(SiteUrl).Host, StringComparison.OrdinalIgnoreCase) ||
                source.AbsolutePath.IndexOf("/Laws/PrintPage", StringComparison.OrdinalIgnoreCase) < 0)
            {
                throw new QavaninFetchException("آدرس متن قانون با ساختار معتبر شروع نمی‌شود.");
            }
            // ids داخل آدرس باید همان شماره شناسه تایید شده در تعریف محلی قانون باشد؛ این بررسی از دریافت
            // یک سند نامربوط اما قابل تجزیه جلوگیری می‌کند.
            var sourceIds = GetQueryValue(source.Query, "ids");
            // The comparison is exact and case-sensitive, so an ids value that differs only in
            // case or surrounding spaces is refused.
            if (string.IsNullOrWhiteSpace(sourceIds) || sourceIds != definition.Ids)
                throw new QavaninFetchException("شماره شناسه آدرس با شماره شناسه تأیید‌شده برای این متن قانون مطابقت ندارد.");

            var downloadWatch = Stopwatch.StartNew();
            // printMe1 is the marker a print page must contain; a page without it fails inside
            // GetValidatedHtmlAsync.
            var html = await GetValidatedHtmlAsync(source, "printMe1", token).ConfigureAwait(false);
            LawDiagnostics.Write("download_law_book", source,
                "متن قانون " + definition.LocalId +
                "؛ مدت (میلی‌ثانیه): " + downloadWatch.ElapsedMilliseconds + "؛ اندازه متن: " + html.Length);
            var parseWatch = Stopwatch.StartNew();
            // ParseLawBook repeats identity checks against the page content itself: internal id,
            // title, approval date and approver.
            var book = ParseLawBook(html, definition);
            LawDiagnostics.Write("parse_law_book", source,
                "متن قانون " + definition.LocalId + "؛ مدت (میلی‌ثانیه): " + parseWatch.ElapsedMilliseconds +
                "؛ شماره مواد/بخش‌ها: " + book.Sections.Count);
            // Both timestamps share one instant; CompareBookVersions later copies
            // LastSuccessfulCheckUtc onto an unchanged cached book.
            var checkedAt = DateTime.UtcNow;
            book.LastSuccessfulCheckUtc = checkedAt;
            book.VersionReceivedUtc = checkedAt;
            return book;
        }

        // واکشی ساده و پویا (Dynamic Fetch)
        private async Task<string> GetValidatedHtmlAsync(Uri uri, string expectedMarker, CancellationToken token)
        {
            // Stays empty if the direct request throws, which the checks below then classify as an
            // empty response.
            string html = "";
            // Set when the direct request throws, times out on its own limit or returns a
            // non-success status; any non-null value sends the page to the fallback even if its
            // body looked valid.
            Exception directFailure = null;
            var requestWatch = Stopwatch.StartNew();
            LawDiagnostics.Write("prepare_cjs_request", uri,
                "پیوند بدون JavaScript شامل رهگیر آغاز شد و مستقیم واکشی می‌شود");

            try
            {
                // The linked source cancels on either the caller's token or the 12-second limit;
                // the catch below tells the two apart by checking the caller's token.
                using (var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(token))
                {
                    requestTimeout.CancelAfter(TimeSpan.FromSeconds(12));
                    using (var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseContentRead, requestTimeout.Token).ConfigureAwait(false))
                    {
                        // The body is read even for error statuses, so an error page's content can
                        // still be classified and logged.
                        html = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        LawDiagnostics.Write("feasible_http_execution", uri,
                            "پاسخ مستقیم دریافت شد" +
                            "؛ کد HTTP: " + (int)response.StatusCode +
                            "؛ مدت (میلی‌ثانیه): " + requestWatch.ElapsedMilliseconds +
                            "؛ اندازه پاسخ: " + Encoding.UTF8.GetByteCount(html ?? ""));
                        if (!response.IsSuccessStatusCode)
                        {
                            directFailure = new HttpRequestException("پاسخ مستقیم HTTP: " + (int)response.StatusCode);
                        }
                    }
                }
            }
            catch (OperationCanceledException exception)
            {
                // Only cancellation by the caller propagates unchanged; a timeout from the
                // 12-second limit or from HttpClient's own timeout falls through to the fallback
                // path.
                if (token.IsCancellationRequested)
                {
                    LawDiagnostics.Write("request_cancelled", uri,
                        "مدت (میلی‌ثانیه): " + requestWatch.ElapsedMilliseconds);
                    throw;
                }

                directFailure = exception;
                LawDiagnostics.Write("extended_direct_route", uri,
                    "واکشی مستقیم بیش از مهلت کوتاه درخواست طول کشید" +
                    "؛ مدت درخواست (میلی‌ثانیه): " + requestWatch.ElapsedMilliseconds);
            }
            catch (Exception exception)
            {
                // Any other failure, such as a DNS, connection or TLS error, is recorded and also
                // routed to the fallback.
                directFailure = exception;
                LawDiagnostics.Write("direct_route_failed", uri,
                    "مدت (میلی‌ثانیه): " + requestWatch.ElapsedMilliseconds +
                    "؛ دلیل فنی: " + exception.GetType().Name + ": " + exception.Message);
            }
            // Each check is computed on the direct response; the first true one in the order
            // empty, transfer, error, missing marker, HTTP failure names the reason used in logs
            // and exceptions.
            var emptyResponse = string.IsNullOrWhiteSpace(html);
            var transferPage = IsTransferPage(html);
            var zeroResult = IsZeroResultPage(html);
            var errorPage = IsErrorPage(html);
            // An empty marker disables the check, and a recognised zero-result page is exempt
            // because it legitimately lacks the results container.
            var markerMissing = !string.IsNullOrEmpty(expectedMarker) && !zeroResult &&
                                html.IndexOf(expectedMarker, StringComparison.OrdinalIgnoreCase) < 0;
            var failureReason = emptyResponse
                ? "محتوای فرم دریافت نشد"
                : transferPage
                    ? "پاسخ به صفحه انتقال منتهی شد"
                    : errorPage
                        ? "سرور خطا یا پرسش دوباره ارائه کرد"
                        : markerMissing
                            ? "نشانه معتبر یافت نشد"
                            : directFailure != null
                                ? "وضعیت تقلیل HTTP پالایش شد"
                                : "";

            // Any one problem triggers the fallback; the checks after this block then run again on
            // whatever HTML is in hand.
            if (emptyResponse || transferPage || errorPage || markerMissing || directFailure != null)
            {
                LawDiagnostics.Write("simplified_fetch_failed", uri, failureReason + "؛ مدت (میلی‌ثانیه): " + requestWatch.ElapsedMilliseconds);
                if (_browserFallback == null)
                {
                    throw new QavaninFetchException(
                        "مسیر استاندارد واکشی مستقیم برای این صفحه کافی نبود (" + failureReason + ")." +
                        " گزارش پدیدار شدن مخفی لغو شد، هیچ CaptchaPage ای باز و ترک نمی‌شود.",
                        directFailure);
                }

                try
                {
                    // The delegate receives the same marker and token, so it can wait for the same
                    // content; its result replaces the direct response entirely.
                    html = await _browserFallback(uri, expectedMarker, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the fallback is logged and rethrown unchanged, so callers
                    // see a cancel and not a fetch error.
                    LawDiagnostics.Write("bootstrap_route_cancelled", uri,
                        "مسیر بیدارسازی مربوط به همین پیمایش لغو شد؛ خطای غیرمنتظره ثبت نشد");
                    throw;
                }
                catch (Exception exception)
                {
                    LawDiagnostics.Write("automatic_route_exception", uri,
                        exception.GetType().Name + ": " + exception.Message);
                    // Other fallback failures are wrapped with the original as inner exception, so
                    // callers only have to handle QavaninFetchException and cancellation.
                    throw new QavaninFetchException(
                        "درخواست استاندارد HTTP پایدار نبود و تلاش جایگزین نیز کامل نشد: " +
                        exception.Message, exception);
                }
            }

            // These checks repeat the earlier ones on the final HTML, whether it came from the
            // direct request or the fallback, and throw on the first one that fails.
            if (string.IsNullOrWhiteSpace(html))
            {
                throw new QavaninFetchException("سرور سند حقوقی خالی برگرداند");
            }
            if (IsTransferPage(html))
            {
                throw new QavaninFetchException("صفحه انتقال پس از واکشی جایگزین از بین نرفت");
            }
            if (IsErrorPage(html))
            {
                throw new QavaninFetchException("سرور موقتاً خطا یا پرسش دوباره ارائه کرد؛ این حالت دلیل حذف پرونده‌ها نیست");
            }
            if (!string.IsNullOrEmpty(expectedMarker) && !IsZeroResultPage(html) &&
                html.IndexOf(expectedMarker, StringComparison.OrdinalIgnoreCase) < 0)
            {
                // When the marker is missing, a page without the search form gets a different
                // message from a page that has the form but lacks the expected content.
                if (!HasSearchForm(html))
                    throw new QavaninFetchException("فرم جست‌وجوی قوانین در پاسخ سرور یافت نشد");
                throw new QavaninFetchException("ساختار HTML سند تغییر کرده یا صفحه کامل منتظر دریافت نشده است");
            }
            LawDiagnostics.Write("evaluation_result", uri, "مدت (میلی‌ثانیه): " +
                requestWatch.ElapsedMilliseconds + "؛ برداشت قابل قبول؛ نتیجه صفر = " +
                IsZeroResultPage(html));
            return html;
        }

        internal static bool IsTransferPage(string html)
        {
            // Empty input is never a transfer page; otherwise either of two fixed strings anywhere
            // in the raw HTML marks one.
            if (string.IsNullOrWhiteSpace(html)) return false;
            return html.IndexOf("گرفتن پاسخ هوشمند", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   html.IndexOf("Pelvolix/transferPage", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool IsZeroResultPage(string html)
        {
            // Requires the search form first, so a page without it is never taken as a legitimate
            // empty result; then looks for Persian or English not-found phrases in the
            // tag-stripped, entity-decoded text.
            if (!HasSearchForm(html)) return false;
            var text = Regex.Replace(WebUtility.HtmlDecode(html), "<[^>]+>", " ");
            return Regex.IsMatch(text, @"یافت\s+نشد|سند\s+یافت|مورد\s+یافت|رکوردی\s+یافت", RegexOptions.IgnoreCase) ||
                   text.IndexOf("did not return", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("no records", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        internal static bool HasSearchForm(string html)
        {
            // Recognises the search page by an element named fText or with id tittle4, in either
            // quote style.
            return !string.IsNullOrWhiteSpace(html) &&
                   Regex.IsMatch(html, @"name\s*=\s*[""']fText[""']|id\s*=\s*[""']tittle4[""']", RegexOptions.IgnoreCase);
        }

        internal static bool IsErrorPage(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return false;
            // Scripts are removed and tags replaced with spaces before searching, so words inside
            // script code do not count; any one of four fixed strings marks the page.
            var text = Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, @"<script\b[^>]*>.*?</script>", " ",
                RegexOptions.IgnoreCase | RegexOptions.Singleline)), "<[^>]+>", " ");
            // The match on the plain word "error" is case-insensitive and applies anywhere in the
            // visible text, scripts removed first, so a legal text that merely contains that word
            // is also classified as an error page.
            return text.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("გ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("دوباره بپرسید", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   text.IndexOf("Wrong captcha", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // ساخت جست‌وجو مبتنی بر form واقعی GET به‌جای endpoint قدیمی
        internal static Uri BuildSearchUri(int page, int size, string query, bool textSearch)
        {
            // Defaults to laws only; each shorter overload fills in one more argument until the
            // full overload is reached.
            return BuildSearchUri(page, size, query, textSearch, true, false);
        }

        internal static Uri BuildSearchUri(int page, int size, string query, bool textSearch, bool includeLaw, bool includeRegulation)
        {
            return BuildSearchUri(page, size, query, textSearch, includeLaw, includeRegulation, 3);
        }

        internal static Uri BuildSearchUri(int page, int size, string query, bool textSearch, bool includeLaw, bool includeRegulation, int searchTextType)
        {
            return BuildSearchUri(page, size, query, textSearch, includeLaw, includeRegulation, false, false, searchTextType);
        }

        /// <summary>
        /// Builds the query string the search form sends, always in the same field order.
        /// </summary>
        internal static Uri BuildSearchUri(int page, int size, string query, bool textSearch, bool includeLaw, bool includeRegulation, bool includeVote, bool includeOpinion, int searchTextType)
        {
            // textSearch is sent under three spellings with mixed values; which duplicate takes
            // effect is up to the server.
            var fields = new List<KeyValuePair<string, string>>
            {
                Pair("fText", query ?? ""),
                Pair("normalSrc", ""), Pair("Tsearch", textSearch ? "false" : "true"), Pair("Tsearch", "false"), Pair("tsearch", textSearch ? "true" : "false")
            };
            // Each type flag always sends 'false' and, when included, a 'true' before it, so each
            // such field appears once or twice.
            if (includeLaw) fields.Add(Pair("qanonGheyr", "true"));
            fields.Add(Pair("qanonGheyr", "false"));
            if (includeRegulation) fields.Add(Pair("qanonMamen", "true"));
            fields.Add(Pair("qanonMamen", "false"));
            if (includeVote) fields.Add(Pair("daneshWahdatRoye", "true"));
            fields.Add(Pair("daneshWahdatRoye", "false"));
            if (includeOpinion) fields.Add(Pair("nazarMashverati", "true"));
            fields.Add(Pair("nazarMashverati", "false"));
            // Values outside 1 to 4 fall back to 3; for example both 0 and 7 send "3".
            fields.Add(Pair("searchTextType", searchTextType >= 1 && searchTextType <= 4 ? searchTextType.ToString() : "3"));
            fields.AddRange(new[]
            {
                Pair("searchAsText", ""), Pair("dateSrc", ""), Pair("dateSearch", "MREtansar"),
                Pair("dateShoro", ""), Pair("dateEnd", ""), Pair("shomareMadeh", ""),
                Pair("searchFilter", ""), Pair("searchTfidf", ""), Pair("pcode", ""),
                Pair("tozihat", ""), Pair("tedadNamayesh", "dateSrc"), Pair("searchInMatn", ""),
                Pair("page", page.ToString()), Pair("currentPageSearch", page.ToString()),
                Pair("recordCount", size.ToString()), Pair("isGozideh", ""), Pair("gozide", ""),
                Pair("haveAccess", ""), Pair("accessLevel", ""), Pair("ownerId", ""), Pair("ownerKey", "")
            });
            // Keys and values are percent-encoded with EscapeDataString, so spaces become %20 and
            // Persian query text is sent as escaped UTF-8.
            var queryString = string.Join("&", fields.Select(x => Uri.EscapeDataString(x.Key) + "=" + Uri.EscapeDataString(x.Value)));
            return new Uri(SiteUrl + "/Home/Search?" + queryString);
        }

        private static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }

        /// <summary>
        /// Parses a search result page into records and paging data. A page without the results
        /// area gives an empty result only if it is a recognised zero-result page; otherwise it
        /// throws.
        /// </summary>
        internal static LawSearchPage ParseSearchPage(string html, int page, int size)
        {
            var result = new LawSearchPage();
            var resultArea = ExtractElementByClass(html, "div", "searchresultparent");
            if (string.IsNullOrWhiteSpace(resultArea))
            {
                if (IsZeroResultPage(html))
                {
                    return result;
                }
                throw new QavaninFetchException(
                    "ناحیه occurrence_list سرور یافت نشد؛ حذف می‌شود اما حالت پایانی نتیجه صفر به اشتباه اعلام نمی‌شود");
            }

            // Collects every n1/n33 cell of the whole area, header cells included, to find which
            // position holds the document type and which holds the approving body; those positions
            // then index each row's cells.
            var allTokens = Regex.Matches(resultArea,
                    @"<div\b[^>]*class\s*=\s*""[^""]*?(?:\bn1\b|\bn33\b)[^""]*?""[^>]*>(.*?)</div>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Cast<Match>().Select(x => CleanText(x.Groups[1].Value)).ToList();
            // The header cell is found by its Persian caption plus one of three type words; -1
            // when absent, which leaves every row's DocumentType empty.
            var lawTypeIndex = allTokens.FindIndex(x =>
                NormalizePersianText(x).Contains("نوع سند") &&
                (NormalizePersianText(x).Contains("قانون") ||
                 NormalizePersianText(x).Contains("مقرره") ||
                 NormalizePersianText(x).Contains("رأی وحدت‌رویه")));
            var approverColumnIndex = allTokens.FindIndex(x =>
                NormalizePersianText(x).Contains("مرجع تصویب"));

            // Each row runs from its searchRow div up to the next searchRow div, the pagination
            // div or the end of the area, because the row's nested divs make a plain closing-tag
            // match unreliable.
            foreach (Match rowMatch in Regex.Matches(resultArea,
                 @"<div\b[^>]*class\s*=\s*""[^""]*\bsearchRow\b[^""]*""[^>]*>(.*?)(?=<div\b[^>]*class\s*=\s*""[^""]*\bsearchRow\b[^""]*""|<div\b[^>]*class\s*=\s*""[^""]*\bpagg\b[^""]*""|$)",
                 RegexOptions.IgnoreCase | RegexOptions.Singleline))
            {
                var row = rowMatch.Groups[1].Value;
                // The title link must sit in an h4 with class n4 and carry ids= in its attributes;
                // the id stops at a quote, apostrophe, ampersand or '>'.
                var titleMatch = Regex.Match(row,
                    @"<h4\b[^>]*class\s*=\s*""[^""]*\bn4\b[^""]*""[^>]*>\s*<a\b[^>]*\bids=(?<id>[^""'&>]+)[^>]*>(?<title>.*?)</a>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (!titleMatch.Success)
                {
                    // Rows without such a link, such as header rows, are skipped instead of
                    // producing records without ids.
                    continue;
                }

                var tokens = Regex.Matches(row, @"<div\b[^>]*class\s*=\s*""[^""]*(?:\bn1\b|\bn33\b)[^""]*""[^>]*>(.*?)</div>",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)
                    .Cast<Match>().Select(x => CleanText(x.Groups[1].Value)).ToList();

                var title = CleanText(titleMatch.Groups["title"].Value);
                // The approval date is the first cell that looks like a y/m/d date after digit
                // conversion; for example '۱۴۰۲/۰۵/۰۱' becomes 1402/05/01 and matches.
                var dateIndex = tokens.FindIndex(x => Regex.IsMatch(ToEnglishDigits(x ?? ""), @"\d{2,4}/\d{1,2}/\d{1,2}"));
                var approveDate = dateIndex >= 0 ? tokens[dateIndex] : "";
                // Without a date, the approver guess is the last non-empty cell that is not the
                // title and not only digits and separators; with a date, it is the first non-empty
                // cell after the date.
                var approver = dateIndex < 0
                    ? tokens.LastOrDefault(x => !string.IsNullOrWhiteSpace(x) && x != title &&
                                                !Regex.IsMatch(ToEnglishDigits(x), @"^[\d\s/.\-]+$")) ?? ""
                    : tokens.Skip(dateIndex + 1).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "";
                // A header-derived approver column, when present and non-empty in this row,
                // overrides both guesses.
                if (approverColumnIndex >= 0 && approverColumnIndex < tokens.Count && !string.IsNullOrWhiteSpace(tokens[approverColumnIndex]))
                {
                    approver = tokens[approverColumnIndex];
                }
                var documentType = lawTypeIndex >= 0 && lawTypeIndex < tokens.Count ? tokens[lawTypeIndex] : "";
                // The id is entity-decoded, so '&amp;' in the markup becomes '&', and then escaped
                // again for the print page address.
                var ids = WebUtility.HtmlDecode(titleMatch.Groups["id"].Value).Trim();
                result.Items.Add(new LawRecord
                {
                    Ids = ids,
                    Title = title,
                    ApproveDate = approveDate,
                    Approver = approver,
                    DocumentType = documentType,
                    DocumentTypeVerified = !string.IsNullOrWhiteSpace(documentType),
                    SourceUrl = SiteUrl + "/Laws/PrintPage/?ids=" + Uri.EscapeDataString(ids),
                    MetadataOrigin = "جست‌وجوی refreshdResArea",
                    ListCheckedUtc = DateTime.UtcNow
                });
            }

            // Paging is read from the plain text of the whole page, not just the results area,
            // with digits converted to ASCII.
            var plainResultSummary = ToEnglishDigits(CleanText(html));
            // Takes the end number of each 'مورد X تا Y' range and keeps those at least as large
            // as the number of parsed rows; TotalCount is the largest of them, or 0. Ranges ending
            // at 10 and 25 with 10 rows give 25.
            var displayedRanges = Regex.Matches(plainResultSummary, @"مورد\s+(?<s>[0-9۰-۹]+)\s+تا\s+(?<e>[0-9۰-۹]+)",
                    RegexOptions.IgnoreCase)
                .Cast<Match>().Select(x => ParseInt(x.Groups["e"].Value))
                .Where(x => x >= result.Items.Count).ToList();
            result.TotalCount = displayedRanges.Count > 0 ? displayedRanges.Max() : 0;

            // The label is matched with Arabic yeh as written on the page; without it TotalPages
            // stays 0 until it is derived below.
            var lastPage = Regex.Match(plainResultSummary, @"آخرين\s+صفحه\s*:\s*(?<page>[0-9۰-۹]+)",
                RegexOptions.IgnoreCase);
            result.TotalPages = lastPage.Success ? ParseInt(lastPage.Groups["page"].Value) : 0;

            // The effective page size is the first numeric argument of the first convertPageShow
            // call in the page's script.
            var pageShowCall = Regex.Match(html,
                @"convertPageShow\s*\(([^)]*)\)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var effectivePageMatch = pageShowCall.Success
                ? Regex.Match(pageShowCall.Groups[1].Value,
                    @"^\s*(?<page>[0-9۰-۹]+)\s*,",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)
                : Match.Empty;
            // Without that call it falls back to the requested size, lowered to the row count when
            // rows exist: size 50 with 20 rows gives 20, and no rows gives 50.
            result.EffectivePageSize = effectivePageMatch.Success ? ParseInt(effectivePageMatch.Groups["page"].Value) :
                (result.Items.Count > 0 ? Math.Min(size, result.Items.Count) : size);
            if (result.TotalPages == 0 && result.TotalCount > 0 && result.EffectivePageSize > 0)
            {
                // Derived only when the page gave no last-page label: 95 records at 20 per page
                // give ceil(4.75) = 5 pages.
                result.TotalPages = (int)Math.Ceiling(result.TotalCount / (double)result.EffectivePageSize);
            }

            // A call seachRecordByPage(page + 1, ...) or seachRecordByPage(page + 1) anywhere in
            // the page counts as a link to the next page.
            var hasExplicitNextPage = Regex.IsMatch(
                html ?? "",
                @"seachRecordByPage\s*\(\s*" + (page + 1) + @"\s*(?:,|\))",
                RegexOptions.IgnoreCase);
            // Any one of three signs sets HasMore: a known later page, an explicit next-page call,
            // or more records announced than counted through this page. For page 3, page size 20
            // and 20 rows, 2*20+20 = 60 are counted, so a total of 61 or more gives true.
            result.HasMore = (result.TotalPages > 0 && page < result.TotalPages) ||
                             hasExplicitNextPage ||
                             (result.TotalCount > 0 &&
                              result.TotalCount > (Math.Max(1, page) - 1) * Math.Max(1, result.EffectivePageSize) + result.Items.Count);
            return result;
        }

        internal static string CreatePageSignature(IEnumerable<LawRecord> records)
        {
            // Uppercase hex SHA-256 of the ids joined with '|' in the given order; a null record
            // adds an empty id and a null collection hashes the empty string, so pages with the
            // same ids in the same order get equal signatures.
            var joined = string.Join("|", (records ?? Enumerable.Empty<LawRecord>()).Select(x => x == null ? "" : x.Ids));
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(joined))).Replace("-", "");
            }
        }

        private static string NormalizePersianText(string value)
        {
            // Replaces both Arabic yeh forms and Arabic kaf with Persian letters and the
            // zero-width non-joiner with a space, then collapses whitespace and trims; null
            // becomes empty.
            return Regex.Replace((value ?? "")
                .Replace('ي', 'ی').Replace('ى', 'ی').Replace('ك', 'ک').Replace('‌', ' '),
                @"\s+", " ").Trim();
        }

        internal static string ParseLawText(string html, out string internalId)
        {
            // The internal id comes first, then the tree body is turned into text with one line
            // per block element; ExtractTreeTextBody throws if the body container is missing.
            internalId = ExtractInternalId(html);

            // صفحهٔ چاپ بدنهٔ قانون را در div#tree.textBody می‌گذارد.
            var body = ExtractTreeTextBody(html);
            // JSON-LD script blocks are removed and article tags become line breaks before the
            // remaining markup is stripped, so each article starts on its own line.
            var cleaned = CleanTextPreserveLines(Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(body,
                            @"<script\b[^>]*type\s*=\s*[""']application/ld\+json[""'][^>]*>.*?</script>",
                            "", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                        @"</article\s*>", "\n", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    @"</article\s*>", "\n", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                @"<article\b[^>]*>", "\n", RegexOptions.IgnoreCase));

            // An empty body throws InvalidOperationException, unlike the other failures in this
            // class, which throw QavaninFetchException.
            if (string.IsNullOrWhiteSpace(cleaned))
                throw new InvalidOperationException("متن قانون sRtf در HTML برگشتی پیدا نشد");
            return cleaned;
        }

        internal static LawBookCache ParseLawBook(string html, LawBookDefinition definition)
        {
            // Validates and splits a print page into sections. The checks run in this order, each
            // throwing on failure: internal id present, equal to the expected one if set, title,
            // date and approver matching, section count at least the minimum, and at least one
            // article number or part or chapter heading.
            if (definition == null) throw new ArgumentNullException("definition");
            var internalId = ExtractInternalId(html);
            if (string.IsNullOrWhiteSpace(internalId))
                throw new QavaninFetchException("شماره شناسه سند در پاسخ سرور پیدا نشد");
            if (!string.IsNullOrWhiteSpace(definition.ExpectedInternalId) &&
                internalId != definition.ExpectedInternalId)
            {
                throw new QavaninFetchException("شماره شناسه سند در پاسخ سرور با شماره مورد انتظار برای این قانون مطابقت ندارد");
            }
            ValidateBookIdentity(html, definition);

            var body = ExtractTreeTextBody(html);
            // Each match starts at a div whose class includes textbody; the loop below slices the
            // body by match start positions rather than using the captured text.
            var matches = Regex.Matches(body,
                    @"<div\b[^>]*\bclass\s*=\s*""[^""]*\btextbody\b[^""]*""[^>]*>(.*?)(?=<div\b[^>]*\bclass\s*=\s*""[^""]*\btextbody\b[^""]*""|$)",
                    RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Cast<Match>().ToList();
            var sections = new List<LawBookSection>();
            for (var i = 0; i < matches.Count; i++)
            {
                var match = matches[i];
                // A section spans from its own div to the start of the next one or the end of the
                // body, so any text between sections belongs to the one before it.
                var end = i + 1 < matches.Count ? matches[i + 1].Index : body.Length;
                var item = CleanTextPreserveLines(Regex.Replace(Regex.Replace(Regex.Replace(
                    body.Substring(match.Index, end - match.Index),
                    @"<script\b[^>]*>.*?</script>",
                    "", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    @"</article\s*>", "\n", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    @"<article\b[^>]*>", "\n", RegexOptions.IgnoreCase));
                // Sections that are empty after cleaning are dropped and take no Order number, so
                // Order stays consecutive from 0.
                if (string.IsNullOrWhiteSpace(item)) continue;
                // match.Value begins with the opening tag, so its id attribute, if double-quoted,
                // becomes the SourceId that CompareBookVersions pairs sections on.
                var sourceId = ExtractAttribute(match.Value, "id");
                var articleNumber = ExtractArticleNumber(item);
                sections.Add(new LawBookSection
                {
                    Order = sections.Count,
                    SourceId = sourceId,
                    Text = item,
                    ArticleNumber = articleNumber,
                    Kind = !string.IsNullOrWhiteSpace(articleNumber) ? "ماده" : DetectSectionKind(item)
                });
            }
            // A minimum of 0 or less is raised to 1, so a page with no sections always fails.
            if (sections.Count < Math.Max(1, definition.MinimumSectionCount))
            {
                throw new QavaninFetchException("متن دریافت شده تنها " + sections.Count.ToString(CultureInfo.InvariantCulture) +
                    " ماده/بخش داشت و کمتر از حداقل تأیید شده " +
                    definition.MinimumSectionCount.ToString(CultureInfo.InvariantCulture) + " بند است");
            }
            // Sections are joined with a blank line between them; this joined text is what
            // ComputeContentHash turns into ContentHash.
            var joined = string.Join(Environment.NewLine + Environment.NewLine, sections.Select(x => x.Text));
            // اگر در منبع منتخب هیچ شماره ماده یا بخش رسمی پیدا نشود، متن پذیرفته نمی‌شود.
            if (!sections.Any(x => !string.IsNullOrWhiteSpace(x.ArticleNumber)) &&
                !sections.Any(x => string.Equals(x.Kind, "بخش", StringComparison.Ordinal) ||
                                   string.Equals(x.Kind, "فصل", StringComparison.Ordinal)))
            {
                throw new QavaninFetchException("متن منبع قابل رفتن به ماده و بخش‌های اصلی نیست");
            }

            LawDiagnostics.Write("enter_textbody_tags", new Uri(definition.SourceUrl),
                "متن «" + definition.LocalId + "» با ساختار تأیید‌شده " +
                internalId + "؛ شماره مواد/بخش‌ها: " + sections.Count +
                "؛ اندازه متن: " + joined.Length);
            // Identity fields come from the definition, not the page; only InternalId, sections,
            // text, hash and revision date come from the HTML.
            return new LawBookCache
            {
                LocalId = definition.LocalId,
                Title = definition.Title,
                Ids = definition.Ids,
                SourceUrl = definition.SourceUrl,
                InternalId = internalId,
                Sections = sections,
                PlainText = joined,
                ContentHash = ComputeContentHash(joined),
                SourceRevisionDate = ExtractSourceRevisionDate(body),
                SourceFormat = "PrintPage"
            };
        }

        // نسخهٔ تازه پیش از پذیرش با نسخهٔ محلی مقایسه می‌شود.
        internal static LawBookUpdateResult CompareBookVersions(LawBookCache previous, LawBookCache incoming)
        {
            // Returns the book to keep: the incoming one when accepted, or the previous one,
            // possibly flagged for review, when the new text is unchanged or suspect.
            if (incoming == null) throw new ArgumentNullException("incoming");
            // With no cached copy the incoming book is accepted as it is, without marking changed
            // sections.
            if (previous == null)
            {
                return new LawBookUpdateResult
                {
                    Book = incoming,
                    ContentChanged = true,
                    Message = "این متن به‌عنوان نسخهٔ پایه در منبع محلی ثبت شد"
                };
            }

            // Identity mismatch: a different local id or ids, or a different internal id or source
            // format when the previous book recorded one. The previous book is kept and flagged,
            // and the incoming one is discarded.
            if (!string.Equals(previous.LocalId, incoming.LocalId, StringComparison.Ordinal) ||
                !string.Equals(previous.Ids, incoming.Ids, StringComparison.Ordinal) ||
                (!string.IsNullOrWhiteSpace(previous.InternalId) && !string.Equals(previous.InternalId, incoming.InternalId, StringComparison.Ordinal)) ||
                (!string.IsNullOrWhiteSpace(previous.SourceFormat) && !string.Equals(previous.SourceFormat, incoming.SourceFormat, StringComparison.Ordinal)))
            {
                previous.NeedsReview = true;
                previous.ReviewReason = "شناسه، روش تشخیص، نوع یا HostId متن جدید متفاوت است و نسخهٔ محلی جایگزین نمی‌شود";
                return new LawBookUpdateResult { Book = previous, ContentChanged = false, ReviewRequired = true, Message = previous.ReviewReason };
            }

            // Equal hashes mean the normalized text is the same; only the check time is updated
            // and any earlier review flag is cleared.
            if (string.Equals(previous.ContentHash, incoming.ContentHash, StringComparison.Ordinal))
            {
                previous.LastSuccessfulCheckUtc = incoming.LastSuccessfulCheckUtc;
                previous.NeedsReview = false;
                previous.ReviewReason = "";
                return new LawBookUpdateResult { Book = previous, ContentChanged = false, Message = "امضای متن تغییر نکرده است" };
            }

            var oldSectionCount = previous.Sections == null ? 0 : previous.Sections.Count;
            var newSectionCount = incoming.Sections == null ? 0 : incoming.Sections.Count;
            var oldLength = string.IsNullOrWhiteSpace(previous.PlainText) ? 0 : previous.PlainText.Length;
            var newLength = string.IsNullOrWhiteSpace(incoming.PlainText) ? 0 : incoming.PlainText.Length;
            // Shrink guard: fewer than 85% of the old sections, or under 75% of the old length,
            // keeps the old text and asks for review. With 40 old sections the limit is floor(34)
            // = 34, so 33 new sections are refused; 10,000 old characters need at least 7,500.
            if ((oldSectionCount > 0 && newSectionCount < Math.Floor(oldSectionCount * 0.85)) ||
                (oldLength > 0 && newLength < Math.Floor(oldLength * 0.75)))
            {
                previous.NeedsReview = true;
                previous.ReviewReason = "متن جدید برای تأیید خودکار خیلی کوتاه یا ناقص است (" +
                    newSectionCount.ToString(CultureInfo.InvariantCulture) + " به جای " +
                    oldSectionCount.ToString(CultureInfo.InvariantCulture) + " ماده/بخش، طول " +
                    newLength.ToString(CultureInfo.InvariantCulture) + " به جای " + oldLength.ToString(CultureInfo.InvariantCulture) + ")";
                return new LawBookUpdateResult { Book = previous, ContentChanged = false, ReviewRequired = true, Message = previous.ReviewReason };
            }
            // Sections are indexed by SourceId, leaving out blank ids and ids that occur more than
            // once, since those cannot be paired unambiguously.
            var oldById = (previous.Sections ?? new List<LawBookSection>())
                .Where(x => !string.IsNullOrWhiteSpace(x.SourceId))
                .GroupBy(x => x.SourceId)
                .Where(x => x.Count() == 1)
                .ToDictionary(x => x.Key, x => x.First());
            var incomingById = (incoming.Sections ?? new List<LawBookSection>())
                .Where(x => !string.IsNullOrWhiteSpace(x.SourceId))
                .GroupBy(x => x.SourceId)
                .Where(x => x.Count() == 1)
                .ToDictionary(x => x.Key, x => x.First());
            var commonIds = oldById.Keys.Count(incomingById.ContainsKey);
            var denominator = Math.Max(oldSectionCount, newSectionCount);
            // Pairing is trusted only when common ids reach 90% of the larger section count: with
            // 40 old and 42 new sections, ceil(37.8) = 38 common ids are needed.
            var confident = denominator > 0 && commonIds >= Math.Ceiling(denominator * 0.9);
            incoming.ChangeMatchingConfident = confident;
            if (confident)
            {
                // A section counts as changed when its id is new or its text hash differs from the
                // old section with that id; removed old sections are not listed.
                incoming.ChangedSectionIds = incomingById
                    .Where(x => !oldById.ContainsKey(x.Key) ||
                                ComputeContentHash(oldById[x.Key].Text) != ComputeContentHash(x.Value.Text))
                    .Select(x => x.Key)
                    .ToList();
                foreach (var section in incoming.Sections)
                {
                    // Sections without a SourceId, or with a duplicated one, are never marked
                    // changed.
                    section.Changed = !string.IsNullOrWhiteSpace(section.SourceId) && incoming.ChangedSectionIds.Contains(section.SourceId);
                }
            }

            // Reached for every accepted change, confident or not; only ChangeMatchingConfident
            // and the message differ.
            incoming.NeedsReview = false;
            incoming.ReviewReason = "";
            return new LawBookUpdateResult
            {
                Book = incoming,
                ContentChanged = true,
                Message = confident ? "متن تازه تأیید و نسخه جدید آماده نمایش تغییر است" : "متن جدید تأیید و متن قبلی جایگزین شد؛ چون تطبیق shSec/ماده مطمئن نبود، نشانه خطی ساختگی نمایش داده نمی‌شود"
            };
        }

        private static string ExtractTreeTextBody(string html)
        {
            // Finds the div whose id is tree and whose class includes textBody; both lookaheads
            // inspect the same opening tag, so id and class may appear in either order.
            var start = Regex.Match(html ?? "", @"<(?<tag>div)\b(?=[^>]*\bid\s*=\s*[""']tree[""'])(?=[^>]*\bclass\s*=\s*[""'][^""']*\btextBody\b[^""']*[""'])[^>]*>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!start.Success)
                throw new QavaninFetchException("div#tree.textBody در پاسخ سرور پیدا نشد");

            // متن قانون چند div تودرتو دارد؛ فقط بسته شدن همین ناحیه پذیرفته می‌شود.
            var opening = start.Groups["tag"].Value;
            var contentStart = start.Index + start.Length;
            var divMatches = Regex.Matches(
                html.Substring(contentStart),
                @"<(?<close>/)?" + Regex.Escape(opening) + @"\b[^>]*>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Starts at 1 for the opening tag; each later <div raises it and each </div lowers it.
            // For the content '<div>a</div></div>', the first close leaves 1 and the second
            // reaches 0, ending the body.
            var depth = 1;
            foreach (Match match in divMatches)
            {
                var closing = match.Groups["close"].Success;
                // A div written as self-closing, '<div ... />', does not raise the depth.
                var selfClosing = !closing && Regex.IsMatch(match.Value, @"/\s*>$");
                if (closing) depth--;
                else if (!selfClosing) depth++;
                if (depth != 0) continue;

                // match.Index is relative to the substring, so it also equals the content length,
                // and the closing tag is left out.
                return html.Substring(contentStart, match.Index);
            }

            throw new QavaninFetchException("بستن div#tree.textBody یافت نشد");
        }

        private static string ExtractInternalId(string html)
        {
            // Prefers a script variable HostId in single or double quotes, with the backreference
            // requiring the same quote to close it, then a docId meta tag; returns empty when
            // neither exists.
            var match = Regex.Match(html ?? "", @"var\s+HostId\s*=\s*([""'])(?<id>.*?)\1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                match = Regex.Match(html ?? "", @"<meta\b(?=[^>]*\bname\s*=\s*[""']docId[""'])(?=[^>]*\bcontent\s*=\s*[""'](?<id>[^""']+)[""'])[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            if (!match.Success)
            {
                return "";
            }
            return WebUtility.HtmlDecode(match.Groups["id"].Value).Trim();
        }

        private static string ExtractAttribute(string openingTag, string name)
        {
            // Reads a double-quoted attribute only; single-quoted or unquoted values give an empty
            // string.
            var match = Regex.Match(openingTag ?? "",
                @"\b" + Regex.Escape(name) + @"\s*=\s*""([^""]*)""",
                RegexOptions.IgnoreCase);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value).Trim() : "";
        }

        internal static string ExtractArticleNumber(string text)
        {
            // Finds the word for article followed by whitespace and parses the rest of that line
            // up to any slash, allowing trailing words, so a heading followed by text still yields
            // its number.
            var match = Regex.Match(NormalizePersianForMatching(text), @"\bماده\s+(?<number>[^\r\n/]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? ParseArticleReference(match.Groups["number"].Value, true) : "";
        }

        internal static string NormalizeArticleReference(string value)
        {
            // Strict form for typed references: a leading article word is dropped, and anything
            // left after the number makes the result empty.
            return ParseArticleReference(Regex.Replace(NormalizePersianForMatching(value), @"^\s*ماده\s+", "", RegexOptions.IgnoreCase), false);
        }

        private static string ParseArticleReference(string value, bool allowTrailingText)
        {
            // Accepts either one to three leading digits or a run of Persian number words joined
            // by 'و', optionally followed by 'مکرر'. Returns ASCII digits, plus ' مکرر' when
            // present, or empty when nothing parses.
            var input = NormalizePersianForMatching(value).Trim();
            input = Regex.Replace(input, @"^مادهٴ", "");
            // Leading zeros are removed, so '012' gives '12' and '12 مکرر' keeps its suffix; a
            // value of only zeros returns the Persian zero digit.
            var digitMatch = Regex.Match(input, @"^(?<number>\d{1,3})(?<bisi>\s*مکرر)?", RegexOptions.IgnoreCase);
            if (digitMatch.Success)
            {
                var rest = input.Substring(digitMatch.Length).TrimStart();
                // In strict mode '12 ب' is refused because text follows the number.
                if (!allowTrailingText && rest.Length > 0) return "";
                return digitMatch.Groups["number"].Value.TrimStart('0') is var number && number.Length > 0
                    ? number + (digitMatch.Groups["bisi"].Success ? " مکرر" : "")
                    : "۰";
            }

            // Words are split on spaces, slashes, dashes, tatweel and Persian or Latin
            // punctuation.
            var words = Regex.Split(input, @"[\s/\-ـ–—،,؛:]+").Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
            var sum = 0;
            var consumed = 0;
            // Alternates between expecting a number word and expecting 'و'. For 'بیست و یکم' the
            // loop adds 20, accepts 'و' because 'یکم' follows and is known, then adds 1, giving 21
            // with all three words consumed.
            var expectingAdjective = true;
            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i].Trim('(', ')', '（', '）', '-', 'ـ', '–', '—', ':', '؛', '،', ',', '.');
                if (word.Length == 0) break;
                // 'و' is accepted only after a number word and only if the next word is itself a
                // known number word; otherwise parsing stops before it.
                if (word == "و")
                {
                    if (expectingAdjective || i + 1 >= words.Length ||
                        !PersianArticleNumbers.ContainsKey(words[i + 1].Trim('(', ')', '（', '）')))
                    {
                        break;
                    }
                    expectingAdjective = true;
                    consumed = i + 1;
                    continue;
                }

                int part;
                // Two number words in a row without 'و' stop the parse, so 'بیست یکم' gives 20
                // when trailing text is allowed and empty in strict mode.
                if (!PersianArticleNumbers.TryGetValue(word, out part) || !expectingAdjective) break;
                sum += part;
                expectingAdjective = false;
                consumed = i + 1;
            }

            // Nothing consumed, ending while a number word was still expected, or a zero sum all
            // give an empty result.
            if (consumed == 0 || expectingAdjective || sum <= 0) return "";
            // 'مکرر' directly after the consumed words is folded into the result.
            var bisi = consumed < words.Length && words[consumed].Trim() == "مکرر";
            var trailingIndex = consumed + (bisi ? 1 : 0);
            if (!allowTrailingText && trailingIndex < words.Length) return "";
            return sum.ToString() + (bisi ? " مکرر" : "");
        }

        private static string NormalizePersianForMatching(string value)
        {
            // Decodes entities, converts Persian and Arabic digits to ASCII, maps Arabic yeh and
            // kaf to Persian, and turns the non-joiner and the two direction marks into spaces;
            // unlike NormalizePersianText it does not collapse whitespace.
            return ToEnglishDigits(WebUtility.HtmlDecode(value ?? ""))
                .Replace('ي', 'ی').Replace('ى', 'ی').Replace('ك', 'ک').Replace('‌', ' ')
                .Replace('\u200f', ' ').Replace('\u200e', ' ');
        }

        private static void ValidateBookIdentity(string html, LawBookDefinition definition)
        {
            // The title (SourceTitle, or Title when blank) and the approver must both appear in
            // the compacted page text, and the approval date, if set, must appear with optional
            // spaces around its slashes. An empty expected value skips its check.
            var text = Regex.Replace(NormalizePersianForMatching(CleanText(html)), @"\s+", " ").Trim();
            var expected = CompactIdentityText(string.IsNullOrWhiteSpace(definition.SourceTitle) ? definition.Title : definition.SourceTitle);
            if (!string.IsNullOrWhiteSpace(expected) && CompactIdentityText(text).IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0)
                throw new QavaninFetchException("عنوان صفحه با منبع معتبر این قانون مطابقت ندارد");
            if (!string.IsNullOrWhiteSpace(definition.SourceApprovalDate))
            {
                var date = ToEnglishDigits(definition.SourceApprovalDate).Split('/');
                // A three-part date such as '۱۴۰۰/۱/۵' becomes a pattern for 1400, 1 and 5
                // separated by slashes with optional spaces; any other shape must match literally.
                var dateExpression = date.Length == 3
                    ? Regex.Escape(date[0]) + @"\s*/\s*" + Regex.Escape(date[1]) + @"\s*/\s*" + Regex.Escape(date[2])
                    : Regex.Escape(ToEnglishDigits(definition.SourceApprovalDate));
                if (!Regex.IsMatch(text, dateExpression))
                    throw new QavaninFetchException("تاریخ تصویب صفحه با منبع معتبر این قانون مطابقت ندارد");
            }
            var expectedApprover = CompactIdentityText(definition.SourceApprover);
            if (!string.IsNullOrWhiteSpace(expectedApprover) && CompactIdentityText(text).IndexOf(expectedApprover, StringComparison.OrdinalIgnoreCase) < 0)
                throw new QavaninFetchException("مرجع تصویب صفحه با منبع معتبر این قانون مطابقت ندارد");
        }

        private static string CompactIdentityText(string value)
        {
            // Keeps only letters and decimal digits after normalizing and folding hamza forms of
            // yeh and alef, so punctuation, spaces and non-joiners cannot break a title match.
            return Regex.Replace(NormalizePersianForMatching(value).Replace('ئ', 'ی').Replace('أ', 'ا').Replace('إ', 'ا'), @"[^\p{L}\p{Nd}]+", "");
        }

        private static string DetectSectionKind(string body)
        {
            // Classifies a section without an article number by its first non-empty line: a
            // chapter, a part unless the line continues with the exact phrase 'دوم از فصل چهارم',
            // or otherwise plain text.
            var firstParagraph = (body ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (Regex.IsMatch(firstParagraph, @"^\s*فصل\b")) return "فصل";
            if (Regex.IsMatch(firstParagraph, @"^\s*بخش\s+(?!دوم\s+از\s+فصل\s+چهارم)")) return "بخش";
            return "نوشتار";
        }

        private static string ExtractSourceRevisionDate(string body)
        {
            // Finds the revision-date label, then an ASCII or full-width colon, then a
            // year/month/day date; the date is returned in the page's own digits, not converted.
            var match = Regex.Match(CleanText(body), @"تاریخ\s+روزآمدسازی[^:：]*[:：]\s*(?<date>[0-9۰-۹]{4}/[0-9۰-۹]{1,2}/[0-9۰-۹]{1,2})", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups["date"].Value : "";
        }

        private static string ComputeContentHash(string value)
        {
            // Lowercase hex SHA-256 of the entity-decoded text with non-joiners turned into spaces
            // and whitespace collapsed, so changes in spacing or line breaks alone do not change
            // the hash.
            var normalized = Regex.Replace(WebUtility.HtmlDecode(value ?? "").Replace('‌', ' '), @"\s+", " ").Trim();
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(normalized))).Replace("-", "").ToLowerInvariant();
            }
        }

        private static string GetQueryValue(string query, string key)
        {
            // Returns the unescaped value of the first parameter whose unescaped name matches
            // case-insensitively; a name without '=' gives empty, and so does a missing name.
            foreach (string part in (query ?? "").TrimStart('?').Split('&'))
            {
                var fields = part.Split(new[] { '=' }, 2);
                if (fields.Length == 0 || !string.Equals(Uri.UnescapeDataString(fields[0]), key, StringComparison.OrdinalIgnoreCase)) continue;
                return fields.Length == 2 ? Uri.UnescapeDataString(fields[1]) : "";
            }
            return "";
        }

        internal static List<string> ParseSubjects(string html)
        {
            // Searches from the subjects heading onward when it is present, otherwise the whole
            // page, and collects labels marked as chosen. Entries of length 2 to 119 are kept if
            // they are off the ignore list and contain no date-like n/n, deduplicated ignoring
            // case and capped at 30.
            var text = html ?? "";
            var index = text.IndexOf("موضوعات و برچسب‌های سند", StringComparison.OrdinalIgnoreCase);
            if (index >= 0) text = text.Substring(index);
            var ignored = new[] { "استان‌های مشارکت‌کننده", "استان هاي مشارکت کننده", "تعداد دفعات مشاهده", "اخبار مرتبط", "سند مرتبط", "کاربر", "جامعه نمایندگان" };
            return Regex.Matches(text, @"<label\b[^>]*(?:class\s*=\s*""[^""]*chosen[^""]*""[^>]*|fid\s*=\s*""[^""]*chosenTag[^""]*"")[^>]*>(.*?)</label>", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                .Cast<Match>()
                .Select(x => CleanText(x.Groups[1].Value))
                .Where(x => x.Length > 1 && x.Length < 120 && !ignored.Contains(x) && !Regex.IsMatch(ToEnglishDigits(x), @"\d{1,2}/\d{1,2}"))
                .Distinct(StringComparer.CurrentCultureIgnoreCase).Take(30).ToList();
        }

        private static string ExtractLabeledValue(string html, string label)
        {
            // The label must hold exactly the caption, aside from whitespace; the value is the
            // first <i> anywhere after it, even one belonging to a later label when this one has
            // none.
            var match = Regex.Match(html ?? "",
                @"<label[^>]*>\s*" + Regex.Escape(label) + @"\s*</label>.*?<i\b[^>]*>(.*?)</i>",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return match.Success ? CleanText(match.Groups[1].Value) : "";
        }

        private static string ParseRelationsSummary(string html)
        {
            // Yields up to 25 distinct trimmed lines longer than two characters, one per line, or
            // empty when nothing remains after JSON-LD scripts and markup are removed.
            var cleaned = CleanTextPreserveLines(Regex.Replace(html ?? "",
                @"<script\b[^>]*type\s*=\s*[""']application/ld\+json[""'][^>]*>.*?</script>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline));
            if (string.IsNullOrWhiteSpace(cleaned)) return "";
            var lines = cleaned.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 2).Distinct().Take(25).ToArray();
            return string.Join(Environment.NewLine, lines);
        }

        private static string ExtractElementByClass(string html, string tag, string className)
        {
            // Returns HTML from the first opening tag of the given name whose class contains
            // className up to the next such tag whose class contains searchresultparent, or to the
            // end of the document; this is not a balanced element match.
            var match = Regex.Match(html ?? "", @"<" + tag + @"\b[^>]*class\s*=\s*""[^""]*\b" +
                Regex.Escape(className) + @"\b[^""]*""[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success) return "";
            var next = Regex.Match(html.Substring(match.Index + match.Length), @"<" + tag + @"\b[^>]*class\s*=\s*""[^""]*\bsearchresultparent\b",
                RegexOptions.IgnoreCase);
            if (!next.Success) return html.Substring(match.Index);
            return html.Substring(match.Index, match.Length + next.Index);
        }

        // Removing a tag like <em> must not merge adjacent words and hide the search term from classification.
        private static string RemoveMarkupPreservingWordBoundaries(string html, string structuralSeparator)
        {
            // Scripts go first so their code never reaches the text; line breaks and closing block
            // tags become the separator, other tags are removed, then entities are decoded and
            // non-breaking spaces become spaces.
            var structured = Regex.Replace(
                Regex.Replace(
                    Regex.Replace(html ?? "", @"<script\b[^>]*>.*?</script>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline),
                    @"<(?:br|/p|/div|/li|/tr|/h[1-6])\b[^>]*>", structuralSeparator, RegexOptions.IgnoreCase | RegexOptions.Singleline),
                @"<[^>]+>", "");
            return WebUtility.HtmlDecode(structured).Replace('\u00a0', ' ');
        }

        private static string CleanText(string html)
        {
            // Single-line form: block boundaries become spaces and every whitespace run collapses
            // to one space.
            return Regex.Replace(RemoveMarkupPreservingWordBoundaries(html, " "), @"\s+", " ").Trim();
        }

        private static string CleanTextPreserveLines(string html)
        {
            // Multi-line form: block boundaries become line breaks, spaces and tabs collapse,
            // blank lines and spaces around breaks are removed, and breaks are written as the
            // platform newline.
            var t = RemoveMarkupPreservingWordBoundaries(html, "\n");
            t = Regex.Replace(t, @"[ \t]+", " ");
            t = Regex.Replace(t, @"\s*\n\s*", "\n");
            t = Regex.Replace(t, @"\n", Environment.NewLine);
            return t.Trim();
        }

        private static string ToEnglishDigits(string value)
        {
            // Converts Persian and Arabic-Indic digits to ASCII by their position in each digit
            // string; null becomes empty.
            if (string.IsNullOrEmpty(value)) return value ?? "";
            var arr = value.ToCharArray();
            for (var i = 0; i < arr.Length; i++)
            {
                var idx = "۰۱۲۳۴۵۶۷۸۹".IndexOf(arr[i]);
                if (idx < 0) idx = "٠١٢٣٤٥٦٧٨٩".IndexOf(arr[i]);
                if (idx >= 0) arr[i] = (char)('0' + idx);
            }
            return new string(arr);
        }

        private static int ParseInt(string value)
        {
            int parsed;
            // Returns 0 for anything that does not parse, including empty input and values too
            // large for int.
            return int.TryParse(ToEnglishDigits(value), out parsed) ? parsed : 0;
        }

        public void Dispose()
        {
            // Disposing the client also disposes its handler and cookie container; the instance
            // cannot fetch afterwards.
            _http.Dispose();
        }
    }
}
