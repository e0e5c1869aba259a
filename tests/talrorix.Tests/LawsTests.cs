/*
 * Exercises the law site client, its caches and its global index against a local Python server
 * that the fixture starts. The fixture picks a free port, finds the server script by walking up
 * from the test output folder, points the static QavaninService.SiteUrl at it and waits until the
 * server accepts connections. Every test in the class then shares that one server. The tests cover
 * paged search, details and subjects, catalog books with version comparison, source checks, index
 * coverage, favourites, Persian article numbers, and how error, transfer and zero-result pages are
 * told apart.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using talrorix.Laws;
using Xunit;

namespace talrorix.Tests
{
    /// <summary>The law site's stand-in (stubs/laws-site/server.py) on a free 127.0.0.1 port, for the class's tests.</summary>
    public sealed class LawsSiteFixture : IDisposable
    {
        /// <summary>
        /// The server process, which Dispose kills.
        /// </summary>
        private readonly Process _server;

        public LawsSiteFixture()
        {
            // Binding to port 0 makes the OS assign a free port. The port number is read and the
            // listener released so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Starting from the test output folder, parent folders are tried until one contains
            // stubs/laws-site/server.py.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "laws-site", "server.py"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "laws-site", "server.py") + "\" " + port + " 300") { UseShellExecute = false });
            // SiteUrl is static, so every QavaninService created after this point talks to this
            // server.
            QavaninService.SiteUrl = "http://127.0.0.1:" + port;
            // Up to 100 connection attempts, 100 ms apart, give the server about ten seconds to
            // start listening. The constructor returns at the first successful connect, and after
            // the last failed try it also returns without error.
            for (var i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException if the process has already exited, and that
            // exception is ignored.
            try { _server.Kill(); } catch (InvalidOperationException) { }
        }
    }

    public class LawsTests : IClassFixture<LawsSiteFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        /// <summary>
        /// A bare search form that is put in front of sample HTML. The zero-result test below shows
        /// that the not-found message is recognised only next to this form.
        /// </summary>
        private const string SearchForm = "<form><input name=\"fText\"></form>";

        [Fact]
        public async Task BranchListIsFetchedPageByPageAndKeptInTheListCache()
        {
            using (var service = new QavaninService(null))
            {
                // Page 1 with a page size of 2 returns two of the four results, so HasMore is
                // true. Page 2 returns the last two, so HasMore becomes false.
                var first = await service.GetSearchPageAsync(1, 2, "قانون", false, true, true, false, false, 3, None);
                Assert.Equal(new[] { "1001", "1002" }, first.Items.Select(x => x.Ids));
                Assert.Equal(4, first.TotalCount);
                Assert.True(first.HasMore);
                Assert.Equal("مجلس شورای ملی", first.Items[0].Approver);
                var second = await service.GetSearchPageAsync(2, 2, "قانون", false, true, true, false, false, 3, None);
                Assert.False(second.HasMore);
                Assert.Equal("مقرره", second.Items.Single(x => x.Ids == "2001").DocumentType);

                var store = new LawCacheStore();
                // The cache entry keeps all four merged items, NextPage 3 and HasMore, so a later
                // fetch can resume where this one stopped.
                var entry = new LawListCacheEntry { Key = "civil", Items = first.Items.Concat(second.Items).ToList(), NextPage = 3, HasMore = second.HasMore };
                store.SaveListCache(new LawFeatureCache { Lists = { entry } });
                var loaded = store.LoadListCache().Lists.Single();
                Assert.Equal(new[] { "1001", "1002", "1003", "2001" }, loaded.Items.Select(x => x.Ids));
                // Each item's SourceUrl is built from SiteUrl and the item's ids, and it survives
                // the save and load.
                Assert.Equal(QavaninService.SiteUrl + "/Laws/PrintPage/?ids=1001", loaded.Items[0].SourceUrl);
            }
        }

        [Fact]
        public async Task DetailsAndSubjectsAreReadAndCached()
        {
            using (var service = new QavaninService(null))
            {
                // GetDetailsAsync fills the internal id, text, law type, status and relations from
                // the server's details for one ids value.
                var details = await service.GetDetailsAsync("1001", None);
                Assert.Equal("H-1001", details.InternalId);
                Assert.Contains("ماده 2 - قوانین پانزده روز", details.Text);
                Assert.Equal("قانون عادی", details.LawType);
                Assert.Equal("معتبر", details.Status);
                Assert.Contains("قانون تجارت", details.RelationsText);
                Assert.Equal(new[] { "اموال", "مالکیت", "قراردادها" }, await service.GetSubjectsAsync("1001", None));

                var store = new LawCacheStore();
                store.SaveDetails(details);
                Assert.Equal(details.Text, store.LoadDetails("1001").Text);
                // A law that was never saved loads as null rather than throwing.
                Assert.Null(store.LoadDetails("1002"));
            }
        }

        [Fact]
        public async Task CatalogBookIsFetchedComparedAndSavedKeepingTheOldVersion()
        {
            var store = new LawCacheStore();
            // The built-in catalog's civil-code source URL is moved onto the local server, keeping
            // its path and query.
            var definition = store.LoadLibraryCatalog().Books.Single(x => x.LocalId == "civil-code");
            definition.SourceUrl = QavaninService.SiteUrl + new Uri(definition.SourceUrl).PathAndQuery;
            using (var service = new QavaninService(null))
            {
                var book = await service.GetLawBookAsync(definition, None);
                // The fetched book is one chapter heading followed by three articles, and the
                // first article's number is read as 1.
                Assert.Equal(new[] { "فصل", "ماده", "ماده", "ماده" }, book.Sections.Select(x => x.Kind));
                Assert.Equal("1", book.Sections[1].ArticleNumber);
                Assert.Equal("1402/01/15", book.SourceRevisionDate);
                // Compared with no previous version, any book counts as changed.
                Assert.True(QavaninService.CompareBookVersions(null, book).ContentChanged);
                store.SaveBook(book, null);

                var previous = store.LoadBook("civil-code");
                // Editing the second section's text and giving the stored copy a different hash
                // and receive time makes it an older version of the same book.
                previous.Sections[1].Text = "ماده 1 - متن پیشین";
                previous.ContentHash = "older";
                previous.VersionReceivedUtc = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                var update = QavaninService.CompareBookVersions(previous, await service.GetLawBookAsync(definition, None));
                Assert.True(update.ContentChanged);
                // Only the edited section, s2, is listed as changed.
                Assert.Equal(new[] { "s2" }, update.Book.ChangedSectionIds);
                store.SaveBook(update.Book, previous);
                // Saving with a previous version writes that version to versions/civil-code, next
                // to the folder that holds the book cache file. It is named from the previous
                // VersionReceivedUtc as year-to-second digits. The current book keeps the freshly
                // fetched hash.
                var versions = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(store.GetBookCachePath("civil-code"))), "versions", "civil-code");
                Assert.True(File.Exists(Path.Combine(versions, "20240102030405.json")));
                Assert.Equal(book.ContentHash, store.LoadBook("civil-code").ContentHash);
            }
        }

        [Fact]
        public async Task BookSourceOnAnotherHostWithOtherIdsOrOfAnotherLawIsRefused()
        {
            using (var service = new QavaninService(null))
            {
                // Every definition is marked SourceVerified, so each refusal below has to come
                // from the URL or the ids.
                Func<string, string, LawBookDefinition> define = (ids, url) => new LawBookDefinition
                { LocalId = "civil-code", Title = "قانون مدنی", Ids = ids, SourceUrl = url, SourceVerified = true };
                // The three refusals are a different host, a URL whose ids differ from the
                // definition's, and ids that agree with the URL but belong to another law.
                await Assert.ThrowsAsync<QavaninFetchException>(() => service.GetLawBookAsync(define("1001", "https://example.org/Laws/PrintPage/?ids=1001"), None));
                await Assert.ThrowsAsync<QavaninFetchException>(() => service.GetLawBookAsync(define("1001", QavaninService.SiteUrl + "/Laws/PrintPage/?ids=1002"), None));
                await Assert.ThrowsAsync<QavaninFetchException>(() => service.GetLawBookAsync(define("1002", QavaninService.SiteUrl + "/Laws/PrintPage/?ids=1002"), None));
            }
        }

        [Fact]
        public async Task GlobalIndexSavesVerifiedPagesThenFindsAndCountsThem()
        {
            var store = new LawIndexStore();
            using (var service = new QavaninService(null))
            {
                Assert.Contains("کانال تلگرام", await service.InspectPublishedUsageLinksAsync(None));
                // Fetching resumes from the scope's saved NextPage and stops after page 5 or at
                // the first page that reports no more. Each page is saved with its totals and a
                // signature of its items.
                for (var number = store.GetScopeState("Law").NextPage; number <= 5; number++)
                {
                    var page = await service.GetGlobalListPageAsync("Law", number, 2, None);
                    store.SaveVerifiedPage("Law", page.SearchQuery, page.Filters, number, page.TotalCount, page.TotalPages,
                        QavaninService.CreatePageSignature(page.Items), page.HasMore, page.PageSize, page.Items);
                    if (!page.HasMore) break;
                }
                var empty = await service.GetGlobalListPageAsync("AdvisoryOpinion", 1, 2, None);
                Assert.Empty(empty.Items);
                // An empty scope is recorded as a verified empty page with zero counts and a
                // single page, and the store must accept it.
                Assert.True(store.SaveVerifiedEmptyResultPage("AdvisoryOpinion", empty.SearchQuery, empty.Filters, "", 0, 1, 0, false));
            }

            // The search must find both laws that were indexed under the term. The ids are sorted
            // here so that the store's ranking does not affect the result.
            Assert.Equal(new[] { "1002", "1001" }, store.Search("مدنی", "", true, false, 0, 10).Items.Select(x => x.Ids).OrderByDescending(x => x));
            var coverage = store.GetCoverage();
            // The three unique documents all come from the Law scope, since the AdvisoryOpinion
            // scope holds none.
            Assert.Equal(3, coverage.UniqueDocumentCount);
            var laws = coverage.Scopes.Single(x => x.ScopeKey == "Law");
            Assert.True(laws.IsComplete);
            Assert.Equal(3, laws.UniqueCount);
            Assert.Equal("قانون", laws.TypeTitle);
            var opinions = coverage.Scopes.Single(x => x.ScopeKey == "AdvisoryOpinion");
            Assert.True(opinions.IsComplete);
            Assert.Equal(0, opinions.UniqueCount);
            // A finished scope starts its next pass from page 1.
            Assert.Equal(1, store.GetScopeState("Law").NextPage);
        }

        [Fact]
        public void FavouritesAndRecentlyViewedAreListedApart()
        {
            var store = new LawIndexStore();
            // Legacy records are imported first so that favourites and views have stored ids to
            // refer to.
            store.ImportLegacyIndex(new LawCacheIndex { Laws = { new LawRecord { Ids = "1001", Title = "قانون مدنی" }, new LawRecord { Ids = "1003", Title = "قانون تجارت" } } });
            // ToggleFavorite returns the new state: true when it adds a favourite and false when
            // it removes one.
            Assert.True(store.ToggleFavorite("1001"));
            // MarkViewed puts the record in the recently viewed list, which GetUserList(false)
            // returns, without making it a favourite.
            store.MarkViewed("1003");
            var favourites = store.GetUserList(true, 10).Items;
            Assert.Equal("1001", favourites.Single().Ids);
            Assert.True(favourites[0].IsFavorite);
            Assert.Equal("1003", store.GetUserList(false, 10).Items.Single().Ids);
            Assert.False(store.ToggleFavorite("1001"));
            Assert.Empty(store.GetUserList(true, 10).Items);

            // A fetch of the imported scope, its one page saved twice, takes in the legacy links.
            var items = new[] { new LawRecord { Ids = "1001", Title = "قانون مدنی" }, new LawRecord { Ids = "1003", Title = "قانون تجارت" } }.ToList();
            // The same page is saved twice, first claiming more pages and then none. With a total
            // of 2 items on 1 page, the second save completes the laws scope.
            for (var retry = 0; retry < 2; retry++)
                store.SaveVerifiedPage("laws", "", "قانون", 1, 2, 1, QavaninService.CreatePageSignature(items), retry == 0, 10, items);
            Assert.True(store.GetCoverage().Scopes.Single(x => x.ScopeKey == "laws").IsComplete);
        }

        [Fact]
        public void ArticleReferencesAreReadFromDigitsAndWords()
        {
            // Persian digits are read and the leading zero is dropped, so ۰۱۲ gives 12.
            Assert.Equal("12", QavaninService.ExtractArticleNumber("ماده ۰۱۲ - متن ماده"));
            // A suffix word after the number is kept together with the number.
            Assert.Equal("5 مکرر", QavaninService.ExtractArticleNumber("ماده 5 مکرر - متن"));
            // A note with no number gives an empty string rather than null.
            Assert.Equal("", QavaninService.ExtractArticleNumber("تبصره - متن"));
            // Ordinal number words are added together: hundred and second gives 100 + 2 = 102,
            // thirty and first gives 31, and twenty and fifth gives 25.
            Assert.Equal("102", QavaninService.NormalizeArticleReference("ماده صد و دوم"));
            Assert.Equal("31", QavaninService.NormalizeArticleReference("سی و یکم"));
            Assert.Equal("25", QavaninService.NormalizeArticleReference("بیست و پنجم"));
            // ExtractArticleNumber also reads number words after the article word: hundred and
            // twenty and third gives 100 + 20 + 3 = 123.
            Assert.Equal("123", QavaninService.ExtractArticleNumber("ماده صد و بیست و سوم - متن"));
            // Digits followed by another word, and a phrase that begins with the joining word, are
            // not references and give an empty string.
            Assert.Equal("", QavaninService.NormalizeArticleReference("12 قانون"));
            Assert.Equal("", QavaninService.NormalizeArticleReference("و دوم"));
        }

        [Fact]
        public async Task ErrorTransferAndZeroResultPagesAreToldApart()
        {
            var zero = SearchForm + "<p>سندی با این مشخصات یافت نشد</p>";
            // The full not-found message marks a zero-result page only when it appears alongside
            // the search form. The shorter message below does not count.
            Assert.True(QavaninService.IsZeroResultPage(zero));
            Assert.False(QavaninService.IsErrorPage(zero));
            Assert.False(QavaninService.IsZeroResultPage("<p>سندی یافت نشد</p>"));
            // A zero-result page parses to no items, while a form page with neither result rows
            // nor that message throws.
            Assert.Empty(QavaninService.ParseSearchPage(zero, 1, 10).Items);
            Assert.Throws<QavaninFetchException>(() => QavaninService.ParseSearchPage(SearchForm + "<p>نتایج</p>", 1, 10));
            // A link to the transfer path marks the page as a transfer page.
            Assert.True(QavaninService.IsTransferPage("<a href=\"/Pelvolix/transferPage\">"));
            Assert.False(QavaninService.IsTransferPage(zero));
            Assert.True(QavaninService.IsErrorPage("<p>Wrong captcha</p>"));
            // A captcha message counts as an error, but an ajaxError handler inside a script on a
            // zero-result page does not.
            Assert.False(QavaninService.IsErrorPage(zero + "<script>$(document).ajaxError(function () { });</script>"));
            // A date column's header does not make it the approver column.
            var header = "<div class=\"searchHeader\"><div class=\"n1\">تاریخ تصویب نسبی</div><div class=\"n1\">مرجع تصویب</div></div>";
            var row = "<div class=\"searchRow\"><h4 class=\"n4\"><a href=\"/Laws/ShowLaw?ids=1001\">قانون مدنی</a></h4><div class=\"n1\">1307/02/18</div><div class=\"n1\">مجلس شورای ملی</div></div>";
            // Both headers share a word, and the approver expected here is the text under the
            // second header, not the date.
            Assert.Equal("مجلس شورای ملی", QavaninService.ParseSearchPage(SearchForm + "<div class=\"searchresultparent\">" + header + row + "</div>", 1, 10).Items.Single().Approver);
            using (var service = new QavaninService(null))
            {
                // Ids that the server does not know make GetDetailsAsync throw
                // QavaninFetchException.
                await Assert.ThrowsAsync<QavaninFetchException>(() => service.GetDetailsAsync("9999", None));
            }
        }
    }
}
