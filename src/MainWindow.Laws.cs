/*
 * Runs the laws feature of the main window: an off-screen WebView2 browser window, a local law
 * index searched on background threads, and the favorites and recently viewed lists. The query
 * helpers read a URI's query string and feed BuildLawsSearchFormSubmissionScript, which produces
 * the script that fills the site's search form. EnsureLawsBrowserAsync must run on the UI thread
 * before any browser work, and every WebView2 call is bounded by AwaitLawsTaskAsync, which turns a
 * stall into a TimeoutException. _lawsIndexInitializationTask is shared: searches and user lists
 * await it before touching the store. _lawsListRequestVersion lets only the newest list request
 * update the UI, and ShutdownLawsFeature cancels pending requests and disposes the browser, its
 * window and the service.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using talrorix.Laws;

namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Interleaves the fixed fragments of LawsSearchFormScriptParts with values in one fixed
        /// order: term, six filter states, approver, year, theses flag, amended flag. A fragment
        /// and the value that follows it must change together. For example, a URI whose query lacks
        /// the law key puts "unchecked" in the slot after AfterTerm.
        /// </summary>
        private static string BuildLawsSearchFormSubmissionScript(Uri uri)
        {
            // Values are read from the URI query, and each is JSON-serialized before it is spliced
            // into the script, so quotes or backslashes in a value cannot break the script's
            // string literals.
            var term = GetLawsQueryValue(uri, WebDomNames.SearchFormTerm);
            var year = GetLawsQueryValue(uri, WebDomNames.SearchFormYear);
            var onlyTheses = GetLawsQueryValue(uri, WebDomNames.SearchFormOnlyTheses);
            var onlyAmended = GetLawsQueryValue(uri, WebDomNames.SearchFormOnlyAmended);
            var showApprover = GetLawsQueryValue(uri, WebDomNames.SearchFormShowApprover);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            // Each filter becomes either CheckedFilterValue or "unchecked", depending on whether the
            // query carries that exact value, compared case-insensitively.
            return LawsSearchFormScriptParts.Start + serializer.Serialize(term)
                + LawsSearchFormScriptParts.AfterTerm + (HasLawsQueryValue(uri, WebDomNames.SearchFormLaw, WebElementNames.CheckedFilterValue) ? WebElementNames.CheckedFilterValue : "unchecked")
                + LawsSearchFormScriptParts.AfterLawState + (HasLawsQueryValue(uri, WebDomNames.SearchFormRegulation, WebElementNames.CheckedFilterValue) ? WebElementNames.CheckedFilterValue : "unchecked")
                + LawsSearchFormScriptParts.AfterRegulationState + (HasLawsQueryValue(uri, WebDomNames.SearchFormVote, WebElementNames.CheckedFilterValue) ? WebElementNames.CheckedFilterValue : "unchecked")
                + LawsSearchFormScriptParts.AfterVoteState + (HasLawsQueryValue(uri, WebDomNames.SearchFormOpinion, WebElementNames.CheckedFilterValue) ? WebElementNames.CheckedFilterValue : "unchecked")
                + LawsSearchFormScriptParts.AfterOpinionState + (HasLawsQueryValue(uri, WebDomNames.SearchFormExtraFilter1, WebElementNames.CheckedFilterValue) ? WebElementNames.CheckedFilterValue : "unchecked")
                + LawsSearchFormScriptParts.AfterExtraFilter1State + (HasLawsQueryValue(uri, WebDomNames.SearchFormExtraFilter2, WebElementNames.CheckedFilterValue) ? WebElementNames.CheckedFilterValue : "unchecked")
                + LawsSearchFormScriptParts.AfterExtraFilter2State + serializer.Serialize(showApprover)
                + LawsSearchFormScriptParts.AfterShowApprover + serializer.Serialize(year)
                + LawsSearchFormScriptParts.AfterYear + serializer.Serialize(onlyTheses)
                + LawsSearchFormScriptParts.AfterOnlyTheses + serializer.Serialize(onlyAmended)
                + LawsSearchFormScriptParts.End;
        }

        /// <summary>
        /// Returns the decoded value of the first pair whose decoded name equals key, ignoring
        /// case, so with duplicate keys the first one wins. Returns an empty string for a null URI,
        /// an empty query or no match. A pair without "=" is a name with an empty value, so
        /// "?a=1&amp;b" looked up with "B" gives "".
        /// </summary>
        private static string GetLawsQueryValue(Uri uri, string key)
        {
            if (uri == null || string.IsNullOrEmpty(uri.Query)) return string.Empty;
            // TrimStart drops the leading '?'. Empty pieces from "&&" or a trailing "&" become
            // empty names and match no non-empty key.
            var pairs = uri.Query.TrimStart('?').Split('&');
            foreach (var pair in pairs)
            {
                var eq = pair.IndexOf('=');
                var name = eq < 0 ? pair : pair.Substring(0, eq);
                var value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                // Name and value get the same treatment: the FormUrlSpace token becomes a space,
                // then percent escapes are decoded. Matching therefore compares decoded text,
                // however the key was encoded.
                if (string.Equals(Uri.UnescapeDataString(name.Replace(WebTextTokens.FormUrlSpace, WebTextTokens.Space)), key, StringComparison.OrdinalIgnoreCase))
                    return Uri.UnescapeDataString(value.Replace(WebTextTokens.FormUrlSpace, WebTextTokens.Space));
            }
            return string.Empty;
        }

        /// <summary>
        /// Unlike GetLawsQueryValue, this keeps scanning past a matching name whose value differs.
        /// With duplicate keys, any one occurrence carrying expectedValue gives true. Name and
        /// value are both compared ignoring case.
        /// </summary>
        private static bool HasLawsQueryValue(Uri uri, string key, string expectedValue)
        {
            if (uri == null || string.IsNullOrEmpty(uri.Query)) return false;
            var pairs = uri.Query.TrimStart('?').Split('&');
            foreach (var pair in pairs)
            {
                var eq = pair.IndexOf('=');
                var name = eq < 0 ? pair : pair.Substring(0, eq);
                var value = eq < 0 ? string.Empty : pair.Substring(eq + 1);
                if (string.Equals(Uri.UnescapeDataString(name.Replace(WebTextTokens.FormUrlSpace, WebTextTokens.Space)), key, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Uri.UnescapeDataString(value.Replace(WebTextTokens.FormUrlSpace, WebTextTokens.Space)), expectedValue, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the hidden browser host: a WebView2 inside a borderless, off-screen window. Core
        /// initialization is awaited for up to 12 seconds. Callers must be on the window's
        /// dispatcher thread, or InvalidOperationException is thrown before anything is created.
        /// </summary>
        private async Task EnsureLawsBrowserAsync(CancellationToken token)
        {
            // Creation runs only once; a WebView whose core is not ready yet is rebuilt, and the
            // earlier window and control are closed and disposed before they are replaced.
            if (_lawsWebView != null && _lawsWebView.CoreWebView2 != null) return;
            if (!Dispatcher.CheckAccess()) throw new InvalidOperationException(DiagnosticMessageParts.WebViewCreationThreadAccessError);
            LawDiagnostics.Write(DiagnosticCategories.BrowserUiCreation, null, DiagnosticMessageParts.CreatingBrowserUi);
            // The old control is disposed before the field is overwritten, so a rebuild after a
            // failed initialization does not leave it undisposed.
            if (_lawsWebView != null) _lawsWebView.Dispose();
            // The Closing handler is removed first. Otherwise OnLawsBrowserWindowClosing would
            // cancel this Close and only hide the old window, because _lawsBrowserClosing is still
            // false here.
            if (_lawsBrowserWindow != null) { _lawsBrowserWindow.Closing -= OnLawsBrowserWindowClosing; _lawsBrowserWindow.Close(); }
            // The law sync command-line argument selects a separate user data folder. The
            // command-line sync and the interactive app then keep their own WebView2 profiles
            // under the same runtime folder.
            var cliMode = Environment.GetCommandLineArgs().Any(x => string.Equals(x, DiagnosticCategories.LawSyncArgument, StringComparison.OrdinalIgnoreCase));
            _lawsWebView = new WebView2
            {
                CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        AppDataPaths.RootFolderName,
                        AppDataPaths.RuntimeFolderName,
                        cliMode ? AppDataPaths.LawSyncCliProfileFolderName : AppDataPaths.MainLawsBrowserProfileFolderName)
                }
            };

            // The window is really shown, but it sits at -12000,-12000 with opacity 0.01, no
            // border and no taskbar entry. HideLawsBrowserWindow restores exactly these values, so
            // the two must be kept in step.
            _lawsBrowserWindow = new Window
            {
                Width = 1000,
                Height = 720,
                Left = -12000,
                Top = -12000,
                Opacity = 0.01,
                ShowInTaskbar = false,
                WindowStyle = WindowStyle.None,
                Title = DiagnosticMessageParts.BrowserWindowTitle,
                Content = _lawsWebView
            };
            _lawsBrowserWindow.Closing += OnLawsBrowserWindowClosing;
            // Show comes before the core is awaited. If initialization times out, _lawsWebView
            // stays set with a null CoreWebView2, so the early-return check at the top lets a
            // later call rebuild it.
            _lawsBrowserWindow.Show();
            await AwaitLawsTaskAsync(_lawsWebView.EnsureCoreWebView2Async(), TimeSpan.FromSeconds(12), token, DiagnosticMessageParts.InitializeWebView);
            LawDiagnostics.Write(DiagnosticCategories.BrowserUiReady, null, DiagnosticMessageParts.BrowserUiReadyDetail);
        }
        /// <summary>
        /// Saves the current page to a diagnostic file through LawDiagnostics.SavePage and returns
        /// the file path. The caller's html is used as given, and the page's outer HTML is queried
        /// only when that argument is blank. Each script query is limited to 3 seconds. Any failure
        /// other than cancellation is only logged, including a missing browser. The page is then
        /// still saved with whatever title and HTML were gathered, possibly empty.
        /// </summary>
        private async Task<string> SaveLawsBrowserDiagnosticAsync(string reason, long requestId, string html, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // Without a ready core the URL is empty, so TryCreateUri gives null and the log
            // entries carry no URI.
            var finalUrl = _lawsWebView != null && _lawsWebView.CoreWebView2 != null ? (_lawsWebView.CoreWebView2.Source ?? string.Empty) : string.Empty;
            var title = string.Empty;
            try
            {
                var titleScript = await AwaitLawsTaskAsync(_lawsWebView.CoreWebView2.ExecuteScriptAsync(WebScriptBuilder.BuildDocumentTitleQueryScript()), TimeSpan.FromSeconds(3), token, DiagnosticMessageParts.QueryTitle);
                // ExecuteScriptAsync returns its result as JSON, so the string is deserialized to
                // strip the quotes and escapes. A JSON null becomes an empty string.
                title = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(titleScript) ?? string.Empty;
                if (string.IsNullOrWhiteSpace(html))
                {
                    var htmlScript = await AwaitLawsTaskAsync(_lawsWebView.CoreWebView2.ExecuteScriptAsync(WebScriptBuilder.BuildDocumentOuterHtmlQueryScript()), TimeSpan.FromSeconds(3), token, DiagnosticMessageParts.QueryHtml);
                    html = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(htmlScript) ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Cancellation is rethrown so the caller's cancel still aborts. A token cancelled
                // during AwaitLawsTaskAsync surfaces here as OperationCanceledException, not as a
                // timeout.
                if (ex is OperationCanceledException) throw;
                LawDiagnostics.Write(DiagnosticCategories.DiagnosticCaptureFailed, TryCreateUri(finalUrl), ex.GetType().Name + DiagnosticMessageParts.Colon + ex.Message);
            }

            var path = LawDiagnostics.SavePage(reason, requestId, finalUrl, title, html);
            LawDiagnostics.Write(DiagnosticCategories.DiagnosticSaved, TryCreateUri(finalUrl), DiagnosticMessageParts.RequestPrefix + requestId + DiagnosticMessageParts.TitlePrefix + title + DiagnosticMessageParts.DiagnosticFilePrefix + path);
            return path;
        }

        /// <summary>
        /// Reads the HttpStatusCode property through reflection, so the code does not bind to that
        /// member at compile time. It returns the unavailable placeholder when the property is
        /// missing or its value is null.
        /// </summary>
        private static string GetNavigationHttpStatus(CoreWebView2NavigationCompletedEventArgs args)
        {
            var property = args.GetType().GetProperty(WebApiNames.HttpStatusCodePropertyName);
            var value = property == null ? null : property.GetValue(args, null);
            return value == null ? DiagnosticMessageParts.UnavailableDiagnosticValue : Convert.ToString(value);
        }

        /// <summary>
        /// Accepts only absolute URIs. An empty, relative or malformed string gives null, which the
        /// diagnostic writes in this file accept.
        /// </summary>
        private static Uri TryCreateUri(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) ? uri : null;
        }

        /// <summary>
        /// Flips _lawsBrowserVisible and either shows the window or hides it again. Showing
        /// restores the border, taskbar entry and full opacity, then centers the window on the work
        /// area. Example: a 1920-wide work area and a 1000-wide window give Left 460. When the
        /// window is larger than the work area, Max clamps the position to 0.
        /// </summary>
        private void ToggleLawsBrowserVisibility()
        {
            if (_lawsBrowserWindow == null)
            {
                SetLawsStatus(DiagnosticMessageParts.BrowserUnavailable, false);
                return;
            }

            _lawsBrowserVisible = !_lawsBrowserVisible;
            if (_lawsBrowserVisible)
            {
                _lawsBrowserWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                _lawsBrowserWindow.ShowInTaskbar = true;
                _lawsBrowserWindow.Opacity = 1;
                _lawsBrowserWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                _lawsBrowserWindow.Left = Math.Max(0, (SystemParameters.WorkArea.Width - _lawsBrowserWindow.Width) / 2);
                _lawsBrowserWindow.Top = Math.Max(0, (SystemParameters.WorkArea.Height - _lawsBrowserWindow.Height) / 2);
                _lawsBrowserWindow.Activate();
                _lawsBrowserButton.Content = DiagnosticMessageParts.HideBrowserButton;
            }
            else
            {
                HideLawsBrowserWindow();
            }
        }

        /// <summary>
        /// Turns a user close into a hide, so the WebView and its session survive. Only after
        /// ShutdownLawsFeature sets _lawsBrowserClosing is the close allowed through.
        /// </summary>
        private void OnLawsBrowserWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_lawsBrowserClosing) return;
            e.Cancel = true;
            HideLawsBrowserWindow();
        }

        /// <summary>
        /// Puts the window back into the off-screen state it was created in and resets the toggle
        /// flag. The button is null-checked because this can run before that control is built.
        /// </summary>
        private void HideLawsBrowserWindow()
        {
            if (_lawsBrowserWindow == null) return;
            _lawsBrowserVisible = false;
            _lawsBrowserWindow.ShowInTaskbar = false;
            _lawsBrowserWindow.WindowStyle = WindowStyle.None;
            _lawsBrowserWindow.Opacity = 0.01;
            _lawsBrowserWindow.Left = -12000;
            _lawsBrowserWindow.Top = -12000;
            if (_lawsBrowserButton != null) _lawsBrowserButton.Content = DiagnosticMessageParts.ShowBrowserButton;
        }

        /// <summary>
        /// Races the task against a delay bound to token. If the task wins, awaiting it again
        /// rethrows its own exception. If the delay ends first, a cancelled token gives
        /// OperationCanceledException; otherwise a TimeoutException names the stage and the limit
        /// in seconds. The abandoned task is not cancelled by this method.
        /// </summary>
        private static async Task AwaitLawsTaskAsync(Task task, TimeSpan timeout, CancellationToken token, string stage)
        {
            var timeoutTask = Task.Delay(timeout, token);
            var completed = await Task.WhenAny(task, timeoutTask);
            if (completed == task)
            {
                await task;
                return;
            }

            token.ThrowIfCancellationRequested();
            throw new TimeoutException(stage + DiagnosticMessageParts.TimedOut + timeout.TotalSeconds.ToString(NumberStringFormats.TwoDecimals) + DiagnosticMessageParts.Seconds);
        }

        /// <summary>
        /// Generic form of the method above with the same rules, returning the task's result when
        /// it finishes in time.
        /// </summary>
        private static async Task<T> AwaitLawsTaskAsync<T>(Task<T> task, TimeSpan timeout, CancellationToken token, string stage)
        {
            var timeoutTask = Task.Delay(timeout, token);
            var completed = await Task.WhenAny(task, timeoutTask);
            if (completed == task) return await task;

            token.ThrowIfCancellationRequested();
            throw new TimeoutException(stage + DiagnosticMessageParts.TimedOut + timeout.TotalSeconds.ToString(NumberStringFormats.TwoDecimals) + DiagnosticMessageParts.Seconds);
        }

        /// <summary>
        /// Cancels the list, detail and book requests, then disposes each resource in its own try,
        /// so one failure is logged without skipping the rest. The browser fields are nulled, so a
        /// later EnsureLawsBrowserAsync would build a new browser.
        /// </summary>
        private void ShutdownLawsFeature()
        {
            CancelLawListRequest();
            CancelLawDetailRequest();
            CancelLawBookRequest();
            try { if (_lawsWebView != null) _lawsWebView.Dispose(); } catch (Exception ex) { LawDiagnostics.Write(DiagnosticCategories.WebViewDisposeFailed, null, ex.Message); }
            // The closing flag is set before Close so OnLawsBrowserWindowClosing lets the window
            // close rather than hide it.
            try { _lawsBrowserClosing = true; if (_lawsBrowserWindow != null) _lawsBrowserWindow.Close(); } catch (Exception ex) { LawDiagnostics.Write(DiagnosticCategories.BrowserUiDisposeFailed, null, ex.Message); }
            try { if (_lawsService != null) _lawsService.Dispose(); } catch (Exception ex) { LawDiagnostics.Write(DiagnosticCategories.LawServiceDisposeFailed, null, ex.Message); }
            _lawsWebView = null;
            _lawsBrowserWindow = null;
        }

        /// <summary>
        /// Does nothing before the status text block exists. A null text shows as empty. Errors use
        /// one fixed color and normal messages another, with a new brush on each call.
        /// </summary>
        private void SetLawsStatus(string text, bool error)
        {
            if (_lawsStatusText == null) return;
            _lawsStatusText.Text = text ?? string.Empty;
            _lawsStatusText.Foreground = new SolidColorBrush(error ? Color.FromRgb(185, 28, 28) : Color.FromRgb(71, 85, 105));
        }

        /// <summary>
        /// A default DateTime means no time is known and shows the unavailable text. Otherwise the
        /// UTC value is converted to local time before formatting.
        /// </summary>
        private static string FormatLawTime(DateTime utc)
        {
            return utc == default(DateTime) ? DiagnosticMessageParts.LawTimeUnavailable : utc.ToLocalTime().ToString(NumberStringFormats.LawCacheTime);
        }

        /// <summary>
        /// Removes the Of and the all-years tokens from a date string. Blank input gives an empty
        /// string.
        /// </summary>
        private static string NormalizeLawDate(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Replace(DiagnosticMessageParts.Of, string.Empty).Replace(YearSelectionTokens.AllYearsMinus, string.Empty).Replace(YearSelectionTokens.AllYearsMinusSpaced, string.Empty);
        }

        /// <summary>
        /// Blank messages become the unknown-error text. Longer ones are cut to 220 characters, so
        /// a 500-character message keeps its first 220.
        /// </summary>
        private static string CleanLawError(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? DiagnosticMessageParts.UnknownError : (value.Length <= 220 ? value : value.Substring(0, 220));
        }

        /// <summary>
        /// Shared card style: a 1-pixel border with 12-pixel rounded corners. The colors come from
        /// window resources, looked up by key.
        /// </summary>
        private Border LawsCard(Thickness margin, Thickness padding)
        {
            return new Border
            {
                Background = LawsBrush(ResourceNames.Surface),
                BorderBrush = LawsBrush(ResourceNames.SurfaceBorder),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Margin = margin,
                Padding = padding
            };
        }

        private Button LawsButton(string text, Color background, Color foreground)
        {
            return new Button
            {
                Content = text,
                Height = 36,
                Padding = new Thickness(14, 0, 14, 0),
                FontFamily = LawsFont(ResourceNames.IranSansMedium),
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(background),
                Foreground = new SolidColorBrush(foreground),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// FindResource throws when the key is missing, and the cast throws if the resource is not
        /// a FontFamily.
        /// </summary>
        private System.Windows.Media.FontFamily LawsFont(string key)
        {
            return (System.Windows.Media.FontFamily)FindResource(key);
        }

        /// <summary>
        /// Same lookup rules as LawsFont, for brushes.
        /// </summary>
        private Brush LawsBrush(string key)
        {
            return (Brush)FindResource(key);
        }


        /// <summary>
        /// Keeps the task so searches and user lists await this one initialization instead of
        /// racing it.
        /// </summary>
        private void BeginInitializeLawIndex()
        {
            _lawsIndexInitializationTask = InitializeLawIndexAsync();
        }

        /// <summary>
        /// Initializes the index store, imports the legacy cache index and reads coverage, all on
        /// the thread pool. The coverage text is then updated back on the caller's context. Errors
        /// are logged and shown in the coverage text and are not rethrown, so anything awaiting
        /// _lawsIndexInitializationTask continues normally.
        /// </summary>
        private async Task InitializeLawIndexAsync()
        {
            try
            {
                var watch = Stopwatch.StartNew();
                var coverage = await Task.Run(() =>
                {
                    _lawsIndexStore.Initialize();
                    var legacy = _lawsCacheStore.LoadIndex();
                    var imported = _lawsIndexStore.ImportLegacyIndex(legacy);
                    if (imported > 0) LawDiagnostics.Write(DiagnosticCategories.CatalogImport, null, DiagnosticMessageParts.ImportedLegacyCount + imported);
                    return _lawsIndexStore.GetCoverage();
                });
                LawDiagnostics.Write(DiagnosticCategories.CatalogInitialized, null, DiagnosticMessageParts.ReadyPrefix + watch.ElapsedMilliseconds + DiagnosticMessageParts.UniquePrefix + coverage.UniqueDocumentCount);
                UpdateLawIndexCoverageText(coverage);
            }
            catch (Exception ex)
            {
                LawDiagnostics.Write(DiagnosticCategories.CatalogInitializeFailed, null, ex.GetType().Name + DiagnosticMessageParts.Colon + ex.Message);
                if (_lawsIndexCoverageText != null) _lawsIndexCoverageText.Text = DiagnosticMessageParts.LocalIndexUnavailable;
            }
        }

        /// <summary>
        /// Only when the law sync argument is present, the sync is queued at ApplicationIdle
        /// priority. It then starts after work of higher dispatcher priority, such as loading and
        /// rendering, has run.
        /// </summary>
        private void BeginCommandLineLawIndexSyncIfRequested()
        {
            if (!Environment.GetCommandLineArgs().Any(x => string.Equals(x, DiagnosticCategories.LawSyncArgument, StringComparison.OrdinalIgnoreCase))) return;
            Dispatcher.BeginInvoke(new Action(async () => { await RunLawsDatabaseSyncAsync(true); }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Makes up to 3 attempts at one remote catalog page. Each failure is saved against the
        /// scope in the store and logged. The waits between attempts are attempt*attempt*2 seconds,
        /// so 2 s after the first and 8 s after the second, with no wait after the third. After
        /// that the last error is wrapped in a QavaninFetchException. Cancellation is rethrown
        /// immediately and is never retried.
        /// </summary>
        private async Task<LawSearchPage> FetchLawIndexPageWithRetryAsync(LawGlobalScope scope, int page, int size, CancellationToken token)
        {
            Exception last = null;
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                token.ThrowIfCancellationRequested();
                try { return await _lawsService.GetGlobalListPageAsync(LawSiteScopeKey(scope.Key), page, size, token); }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    last = ex;
                    _lawsIndexStore.SaveScopeFailure(scope.Key, string.Concat(DiagnosticMessageParts.Page, page, DiagnosticMessageParts.AttemptPrefix, attempt, DiagnosticMessageParts.Colon, ex.Message));
                    LawDiagnostics.Write(DiagnosticCategories.CatalogPageRetry, null, DiagnosticMessageParts.TypePrefix + scope.Key + DiagnosticMessageParts.PagePrefix + page + DiagnosticMessageParts.AttemptWord + attempt + DiagnosticMessageParts.Arrow + ex.GetType().Name + DiagnosticMessageParts.Colon + ex.Message);
                    if (attempt < 3) await Task.Delay(TimeSpan.FromSeconds(attempt * attempt * 2), token);
                }
            }
            throw new QavaninFetchException(DiagnosticMessageParts.Page + page + DiagnosticMessageParts.AfterAttemptsScope + scope.Title + DiagnosticMessageParts.RemotePageReadFailed, last);
        }

        private void CancelGlobalLawIndexSync()
        {
            if (_lawsIndexSyncCancellation != null) _lawsIndexSyncCancellation.Cancel();
        }

        /// <summary>
        /// Returns the first positive integer that follows the pages-argument prefix. A prefix
        /// followed by "25" gives 25, while "0" or a non-number is skipped. With no such argument,
        /// int.MaxValue means there is no page limit.
        /// </summary>
        private int ReadLawSyncPageLimit()
        {
            foreach (var arg in Environment.GetCommandLineArgs())
            {
                int value;
                if (arg.StartsWith(DiagnosticCategories.LawSyncPagesArgumentPrefix, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(arg.Substring(DiagnosticCategories.LawSyncPagesArgumentPrefix.Length), out value) && value > 0)
                    return value;
            }
            return int.MaxValue;
        }

        /// <summary>
        /// Searches the local index in pages of 30. A reset starts from offset 0; otherwise the
        /// next page is appended. Each call cancels the previous list request, bumps
        /// _lawsListRequestVersion and gets a token that cancels itself after 15 seconds. Result
        /// handling, errors and the finally block act only while this call is still the newest.
        /// </summary>
        private async Task SearchLocalLawIndexAsync(string query, bool allTypes, bool reset)
        {
            CancelLawListRequest();
            var version = ++_lawsListRequestVersion;
            _lawsListCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var token = _lawsListCancellation.Token;
            _activeLawLocalIndexSearch = true;
            if (reset) _lawIndexSearchOffset = 0;
            _lawsProgress.Visibility = Visibility.Visible;
            _lawsMoreButton.IsEnabled = false;
            _lawsRetryButton.Visibility = Visibility.Collapsed;
            _lawsWorkspaceTabs.SelectedIndex = 1;
            _lawsListTitleText.Text = DiagnosticMessageParts.ResultsForQueryPrefix + query + DiagnosticMessageParts.QuerySuffix + (allTypes ? DiagnosticMessageParts.AllLawTypes : DiagnosticMessageParts.InCurrentlyShownType + GetLawDocumentTypePlural(_activeLawDocumentType));
            SetLawsStatus(DiagnosticMessageParts.LocalLawIndexSearching, false);
            try
            {
                // The store is not searched until initialization has finished, even if that
                // initialization failed.
                if (_lawsIndexInitializationTask != null) await _lawsIndexInitializationTask;
                var readWatch = Stopwatch.StartNew();
                // Sort index 1 selects newest first; any other selection, or no sort control,
                // keeps the default order.
                var newestFirst = _lawsIndexSort != null && _lawsIndexSort.SelectedIndex == 1;
                // The token only stops the work from starting; Search itself receives no token.
                // Asking for all types, or having the default type active, searches every type.
                var result = await Task.Run(() => _lawsIndexStore.Search(query, _activeLawDocumentType, allTypes || _activeLawDocumentType == DefaultLawDocumentType, newestFirst, _lawIndexSearchOffset, 30), token);
                // A newer request has started, so this result is dropped and the UI is left to
                // that request.
                if (version != _lawsListRequestVersion) return;
                if (reset) _lawsVisible.Clear();
                // Items already listed with the same Ids are skipped, so overlapping pages never
                // show a law twice.
                foreach (var item in result.Items)
                    if (!_lawsVisible.Any(x => x.Ids == item.Ids)) _lawsVisible.Add(item);
                // The offset grows by the items returned, and More stays visible while the offset
                // is below the total. Example: a total of 75 gives offsets 30, 60 and 75, and More
                // is hidden after the third page.
                _lawIndexSearchOffset += result.Items.Count;
                _lawIndexSearchTotal = result.TotalCount;
                _lawsMoreButton.Visibility = _lawIndexSearchOffset < result.TotalCount ? Visibility.Visible : Visibility.Collapsed;
                _lawsListInfoText.Text = result.TotalCount.ToString(NumberStringFormats.GroupedInteger) + DiagnosticMessageParts.LocalSearchResultsMiddle + _lawsVisible.Count.ToString(NumberStringFormats.GroupedInteger) + DiagnosticMessageParts.UnitShownInPage + result.ElapsedMilliseconds + DiagnosticMessageParts.MillisecondsSuffix;
                SetLawsStatus(result.TotalCount == 0 ? DiagnosticMessageParts.NoMatchingLawsInLocalIndex : DiagnosticMessageParts.LawsReadFromLocalIndex, result.TotalCount == 0);
                LawDiagnostics.Write(DiagnosticCategories.LocalSearch, null, DiagnosticMessageParts.QueryPrefix + query + DiagnosticMessageParts.ReadPrefix + readWatch.ElapsedMilliseconds + DiagnosticMessageParts.SearchPrefix + result.ElapsedMilliseconds + DiagnosticMessageParts.TotalPrefix + result.TotalCount + DiagnosticMessageParts.ItemsPrefix + result.Items.Count);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A superseded request reports no error, so a newer request's status is not
                // overwritten.
                if (version == _lawsListRequestVersion)
                {
                    SetLawsStatus(DiagnosticMessageParts.LocalLawIndexReadError + CleanLawError(ex.Message), true);
                    _lawsRetryButton.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                // Only the current request clears the spinner and re-enables More, so an older
                // call finishing late cannot hide a newer request's progress.
                if (version == _lawsListRequestVersion) { _lawsProgress.Visibility = Visibility.Collapsed; _lawsMoreButton.IsEnabled = true; }
            }
        }

        /// <summary>
        /// Goes to the local index when a local search with a query is active, appending the next
        /// page. Otherwise the active remote list loads more.
        /// </summary>
        private async Task LoadMoreActiveLawResultsAsync()
        {
            if (_activeLawLocalIndexSearch && !string.IsNullOrWhiteSpace(_activeLawSearchQuery)) await SearchLocalLawIndexAsync(_activeLawSearchQuery, _activeLawSearchGlobal, false);
            else await RefreshActiveLawListAsync(false, true);
        }

        /// <summary>
        /// Same choice as LoadMoreActiveLawResultsAsync, but the local search restarts from offset
        /// 0 and the remote list is reset.
        /// </summary>
        private async Task RetryActiveLawResultsAsync()
        {
            if (_activeLawLocalIndexSearch && !string.IsNullOrWhiteSpace(_activeLawSearchQuery)) await SearchLocalLawIndexAsync(_activeLawSearchQuery, _activeLawSearchGlobal, true);
            else await RefreshActiveLawListAsync(true, false);
        }

        /// <summary>
        /// Fire-and-forget. Every exception is caught and logged inside, so none escapes the async
        /// void method.
        /// </summary>
        private async void RecordLawViewedAsync(string ids)
        {
            try { await Task.Run(() => _lawsIndexStore.MarkViewed(ids)); }
            catch (Exception ex) { LawDiagnostics.Write(DiagnosticCategories.ViewRecordFailed, null, DiagnosticMessageParts.RecordFailedIdsPrefix + ids + DiagnosticMessageParts.Arrow + ex.Message); }
        }

        /// <summary>
        /// ToggleFavorite returns the new state, and that state drives the selected item, the
        /// button label and the status message. Any failure leaves them unchanged and shows an
        /// error status.
        /// </summary>
        private async Task ToggleSelectedLawFavoriteAsync()
        {
            if (_lawsSelected == null) return;
            try
            {
                var isFavorite = await Task.Run(() => _lawsIndexStore.ToggleFavorite(_lawsSelected.Ids));
                _lawsSelected.IsFavorite = isFavorite;
                if (_lawsFavoriteButton != null) _lawsFavoriteButton.Content = isFavorite ? DiagnosticMessageParts.RemoveFavoriteButton : DiagnosticMessageParts.AddFavoriteButton;
                SetLawsStatus(isFavorite ? DiagnosticMessageParts.LawAddedToFavorites : DiagnosticMessageParts.LawRemovedFromFavorites, false);
            }
            catch (Exception ex) { SetLawsStatus(DiagnosticMessageParts.LawFavoriteStateChangeError + CleanLawError(ex.Message), true); }
        }

        /// <summary>
        /// Shows up to 100 favorites or recently viewed laws. Clearing _activeLawLocalIndexSearch
        /// sends later More and Retry to the remote-list path. Pending list and detail requests are
        /// cancelled first, and initialization is awaited before the store is read.
        /// </summary>
        private async Task ShowLawUserListAsync(bool favoritesOnly)
        {
            CancelLawListRequest();
            CancelLawDetailRequest();
            _activeLawLocalIndexSearch = false;
            if (_lawsIndexInitializationTask != null) await _lawsIndexInitializationTask;
            var result = await Task.Run(() => _lawsIndexStore.GetUserList(favoritesOnly, 100));
            _lawsVisible.Clear();
            foreach (var item in result.Items) _lawsVisible.Add(item);
            _lawsListTitleText.Text = favoritesOnly ? DiagnosticMessageParts.FavoritesTitle : DiagnosticMessageParts.RecentlyViewedTitle;
            _lawsListInfoText.Text = result.TotalCount.ToString(NumberStringFormats.GroupedInteger) + DiagnosticMessageParts.ResultsReadFrom + result.ElapsedMilliseconds + DiagnosticMessageParts.MillisecondsSuffix;
            _lawsMoreButton.Visibility = Visibility.Collapsed;
            _lawsWorkspaceTabs.SelectedIndex = 1;
            SetLawsStatus(result.TotalCount == 0 ? DiagnosticMessageParts.NoLawsInThisListYet : DiagnosticMessageParts.UserListReadFromLocalIndex, false);
        }

        /// <summary>
        /// Null scopes are not counted as complete. The completion part of the text appears only
        /// when there is at least one scope; the tooltip carries the topic, approver and
        /// verified-type counts.
        /// </summary>
        private void UpdateLawIndexCoverageText(LawIndexCoverage coverage)
        {
            if (_lawsIndexCoverageText == null || coverage == null) return;
            var complete = coverage.Scopes.Count(x => x != null && x.IsComplete);
            _lawsIndexCoverageText.Text = coverage.UniqueDocumentCount.ToString(NumberStringFormats.GroupedInteger) + DiagnosticMessageParts.UniqueLawsSuffix + (coverage.Scopes.Count == 0 ? string.Empty : DiagnosticMessageParts.AuditCompleteMiddle + complete + DiagnosticMessageParts.Of + coverage.Scopes.Count + DiagnosticMessageParts.LawTypesCompleteSuffix);
            _lawsIndexCoverageText.ToolTip = DiagnosticMessageParts.TopicsPrefix + coverage.TopicCount.ToString(NumberStringFormats.GroupedInteger) + DiagnosticMessageParts.DocumentsWithApproverPrefix + coverage.DocumentsWithApprover.ToString(NumberStringFormats.GroupedInteger) + DiagnosticMessageParts.DocumentsWithTypePrefix + coverage.DocumentsWithVerifiedType.ToString(NumberStringFormats.GroupedInteger);
        }

        /// <summary>
        /// Writes a plain-text coverage report: the generation time in invariant culture, the
        /// totals, one line per non-null scope and the database file path. Each scope line shows
        /// its last error only when one is recorded. The path is rebuilt here from AppDataPaths, so
        /// it must match where the store actually keeps its database.
        /// </summary>
        private static void AppendCoverageReport(StringBuilder report, LawIndexCoverage coverage)
        {
            report.AppendLine(DiagnosticMessageParts.GeneratedAtPrefix + DateTime.Now.ToString(NumberStringFormats.InvariantLawDateTime, CultureInfo.InvariantCulture));
            report.AppendLine(DiagnosticMessageParts.UniqueDocumentsPrefix + coverage.UniqueDocumentCount);
            report.AppendLine(DiagnosticMessageParts.ReportDocumentsWithApproverPrefix + coverage.DocumentsWithApprover + DiagnosticMessageParts.ReportDocumentsWithTypePrefix + coverage.DocumentsWithVerifiedType + DiagnosticMessageParts.ReportTopicsPrefix + coverage.TopicCount);
            foreach (var scope in coverage.Scopes.Where(x => x != null)) report.AppendLine(scope.TypeTitle + DiagnosticMessageParts.ScopeUnique + scope.UniqueCount + DiagnosticMessageParts.ScopeReported + scope.ReportedTotal + DiagnosticMessageParts.ScopePages + scope.FetchedPages + DiagnosticMessageParts.Of + scope.TotalPages + DiagnosticMessageParts.ScopeComplete + scope.IsComplete + DiagnosticMessageParts.ScopeFailedPages + scope.FailedPages + (string.IsNullOrWhiteSpace(scope.LastError) ? string.Empty : DiagnosticMessageParts.ScopeLastError + scope.LastError));
            report.AppendLine(DiagnosticMessageParts.DatabaseFilePrefix + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDataPaths.RootFolderName, AppDataPaths.DataFolderName, AppDataPaths.LawIndexDatabaseFileName));
        }

    }
}
