/*
 * Runs a resumable, page-by-page download of a paged legal-archive index into a local store, and
 * writes a text report of the run. RunLawsDatabaseSyncAsync first waits for index initialization
 * and runs a non-fatal audit of published links. It then walks a fixed list of scopes in order,
 * continuing each one from the next page saved in the store. Before resuming, it re-checks the
 * remote total against the saved total. Each verified page is saved and the coverage display is
 * updated, and a single page budget is shared across all scopes. A finally block always writes the
 * report and re-enables the controls, and in command-line mode it shuts the application down with
 * an exit code.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using Microsoft.Web.WebView2.Core;
using talrorix.Laws;

namespace talrorix
{
public partial class MainWindow : Window
{
    /// <summary>
    /// Only one run can be active at a time: the cancellation source field doubles as the "running"
    /// flag. The finally block disposes it and sets it to null, which lets a later call start
    /// again. When commandLineMode is true, the method ends the application with exit code 2 if any
    /// failure was recorded, or 0 otherwise.
    /// </summary>
    private async Task RunLawsDatabaseSyncAsync(bool commandLineMode)
    {
        // A second call while a run is active returns at once without touching the controls or the
        // report.
        if (_lawsIndexSyncCancellation != null) return;
        _lawsIndexSyncCancellation = new CancellationTokenSource();
        var cancellationToken = _lawsIndexSyncCancellation.Token;
        if (_lawsIndexSyncButton != null)
            _lawsIndexSyncButton.IsEnabled = false;
        if (_lawsIndexCancelButton != null)
            _lawsIndexCancelButton.Visibility = Visibility.Visible;

        int pagesFetched = 0;
        // The limit is read once, when the run starts, so changing the setting during a run has no
        // effect until the next run.
        int pageLimit = ReadLawSyncPageLimit();
        var report = new System.Text.StringBuilder();
        // The timestamp uses a fixed format with the invariant culture, so report headers look the
        // same whatever the machine's regional settings are.
        report.AppendLine("??????: " +
                              DateTime.Now.ToString(
                                  NumberStringFormats.InvariantLawDateTime,
                                  System.Globalization.CultureInfo.InvariantCulture));
        report.AppendLine("============================================================================");
        // This flag decides both whether the final success status is shown and the exit code in
        // command-line mode. Cancellation alone never sets it.
        bool hasFailure = false;
        try
        {
            try
            {
                if (_lawsIndexInitializationTask != null)
                    await _lawsIndexInitializationTask;
                SetLawsStatus(
                    "????? ?????? ???????????? ? ???? ?? ????? ?? ?? ? ??" +
                    "???? ?????...", false);
                try
                {
                    // The link audit only adds to the report and to diagnostics. Its failure does
                    // not stop the sync and does not set hasFailure.
                    string publishedLinksReport =
                        await _lawsService.InspectPublishedUsageLinksAsync(
                            cancellationToken);
                    report.AppendLine(
                        "????????? ????? ? ???? ?? ?????? ??????:" +
                        publishedLinksReport
                            .Replace(Environment.NewLine, " | "));
                    LawDiagnostics.Write(
                        "BackgroundStorageUsageAudit",
                        new Uri("https://laws.example/"),
                        publishedLinksReport.Replace(Environment.NewLine, " | "));
                }
                catch (Exception linkEx)
                {
                    // Cancellation is rethrown so that it reaches the outer cancellation handler
                    // instead of being logged as an audit failure.
                    if (linkEx is OperationCanceledException) throw;
                    report.AppendLine(
                        "????? ?? ??? ?????? ???? ???? ???????????? ? ???" +
                        " ? ?????? ?????? ???????: " +
                        CleanLawError(linkEx.Message));
                    LawDiagnostics.Write(
                        "BackgroundStorageUsageAuditException",
                        new Uri("https://laws.example/"),
                        linkEx.GetType().Name + ": " + linkEx.Message);
                }
                // Scopes are processed strictly in this order, and the page budget is shared among
                // them. Later scopes therefore get whatever pages the earlier ones leave unused.
                // Each Key is what the store and the page fetch use, and each Title appears only
                // in status and report text.
                var scopes = new[]
                {
                    new LawGlobalScope { Key = "laws", Title = "???????" },
                    new LawGlobalScope { Key = "opinions", Title = "??????" +
                                               " ?????? ????" },
                    new LawGlobalScope { Key = "domestic", Title =
                                             "??????? 313 ???????" },
                    new LawGlobalScope { Key = "all", Title = "???? ????" +
                                             " ????? ????" }
                };
                foreach (var scope in scopes)
                {
                    // This is checked between scopes. Inside a scope, cancellation is also
                    // observed by the per-page check, by the awaited tasks and by the delay.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        // Store access is moved to the thread pool. Each await resumes on the
                        // captured UI context, which the status, button and coverage updates
                        // depend on.
                        var scopeState = await Task.Run(
                            () => _lawsIndexStore.GetScopeState(scope.Key),
                            cancellationToken);
                        // A stored NextPage of 0 or below is treated as page 1, so a fresh scope
                        // starts at the beginning.
                        int initialNextPage = Math.Max(1, scopeState.NextPage);
                        int syncReportedTotal = scopeState.ReportedTotal;
                        int syncTotalPages = scopeState.TotalPages;
                        // This branch runs only when resuming a scope that already has saved
                        // pages. It checks that the remote archive still has the same total before
                        // new pages are added to the old ones.
                        if (initialNextPage > 1)
                        {
                            SetLawsStatus(
                                "ادامه هماهنگ‌سازی " + scope.Title +
                                " از صفحه " +
                                initialNextPage.ToString(
                                    System.Globalization
                                        .CultureInfo.InvariantCulture)
                                    + "...", false);
                            // The saved page size is reused, so that page 1 is split the same way
                            // as the pages already stored. If no size was saved, 25 is used.
                            int checkPageSize = scopeState.PageSize <= 0
                                ? 25 : scopeState.PageSize;
                            var firstPage =
                                await FetchLawIndexPageWithRetryAsync(
                                    scope, 1, checkPageSize,
                                    cancellationToken);
                            // A mismatch counts only when both totals are positive. Example: if
                            // the saved total is 1200 and page 1 now reports 1250, the scope is
                            // cleared and restarted from page 1.
                            if (syncReportedTotal > 0 &&
                                firstPage.TotalCount > 0 &&
                                firstPage.TotalCount != syncReportedTotal)
                            {
                                string changed =
                                    "\u062A\u0639\u062F\u0627\u062F \u0622\u0631\u0634\u06CC\u0648 " +
                                    "\u062A\u063A\u06CC\u06CC\u0631 \u06A9\u0631\u062F\u0647 " +
                                    "\u0627\u0633\u062A. \u0642\u062F\u06CC\u0645\u06CC: " +
                                    syncReportedTotal +
                                    "\u060C \u062C\u062F\u06CC\u062F\u0647 \u0627\u0632 " +
                                    "\u0635\u0641\u062D\u06C7\u0627\u0648\u0644: " +
                                    firstPage.TotalCount +
                                    ". \u0622\u0631\u0634\u06CC\u0648 \u0628\u0627 " +
                                    "\u0646\u0633\u062E\u0647 \u062C\u062F\u06CC\u062F " +
                                    "\u062D\u0641\u0638 \u062E\u0648\u0627\u0647\u062F " +
                                    "\u0634\u062F.";
                                // The scope is cleared together with the explanatory text, and
                                // then all three resume values are reset. With those values at
                                // zero, the first fetched page sets the total again and the later
                                // mismatch checks are skipped until then.
                                await Task.Run(
                                    () => _lawsIndexStore
                                        .ClearScopeSafely(
                                            scope.Key, changed),
                                    cancellationToken);
                                report.AppendLine(
                                    scope.Title + ": " + changed);
                                initialNextPage = 1;
                                syncReportedTotal = 0;
                                syncTotalPages = 0;
                            }
                            else
                            {
                                LawDiagnostics.Write(
                                    "BackgroundArchiveSeedCheck",
                                    null,
                                    "\u0622\u0631\u0634\u06CC\u0648 " +
                                    scope.Key +
                                    " \u0642\u0628\u0644 \u0627\u0632 " +
                                    "\u0635\u0641\u062D\u0647 " +
                                    initialNextPage +
                                    " \u0627\u0632 " +
                                    "\u0627\u0628\u062A\u062F\u0627 " +
                                    "\u0628\u0631\u0631\u0633\u06CC \u0634\u062F" +
                                    "\u061B \u062A\u0639\u062F\u0627\u062F " +
                                    "\u0622\u0631\u0634\u06CC\u0648 " +
                                    "\u0645\u0639\u062A\u0628\u0631 \u0627\u0633\u062A: " +
                                    firstPage.TotalCount);
                            }
                            if (initialNextPage > 2)
                            {
                                var seedPage =
                                    await FetchLawIndexPageWithRetryAsync(
                                        scope, 2, checkPageSize,
                                        cancellationToken);
                                if (syncReportedTotal > 0 &&
                                    seedPage.TotalCount > 0 &&
                                    seedPage.TotalCount != syncReportedTotal)
                                {
                                    throw new InvalidDataException(
                                        "\u062A\u063A\u06CC\u06CC\u0631 " +
                                        "\u062F\u0631 \u062A\u0639\u062F\u0627" +
                                        "\u062F \u0622\u0631\u0634\u06CC\u0648 " +
                                        "\u067E\u0633 \u0627\u0632 \u0635\u0641" +
                                        "\u062D\u06C7 \u06F1 \u062A\u0623\u06CC" +
                                        "\u06CC\u062F \u0646\u0634\u062F. " +
                                        "\u067E\u06CC\u0634\u06CC\u0646: " +
                                        syncReportedTotal +
                                        "\u060C \u062C\u062F\u06CC\u062F: " +
                                        seedPage.TotalCount +
                                        "\u061B " +
                                        "\u062A\u0648\u0642\u0641 \u0628\u0631" +
                                        "\u0627\u06CC \u062C\u0644\u0648\u06AF" +
                                        "\u06CC\u0631\u06CC \u0627\u0632 " +
                                        "\u062D\u0641\u0638 \u0645\u062C\u0645" +
                                        "\u0648\u0639\u0647 \u0646\u0627\u0633" +
                                        "\u0627\u0632\u06AF\u0627\u0631 " +
                                        "\u0627\u0646\u062C\u0627\u0645 \u0634\u062F.");
                                }
                                LawDiagnostics.Write(
                                    "BackgroundArchiveSeedCheck",
                                    null,
                                    "\u0622\u0631\u0634\u06CC\u0648 " +
                                    scope.Key +
                                    " \u0642\u0628\u0644 \u0627\u0632 " +
                                    "\u0635\u0641\u062D\u0647 " +
                                    initialNextPage +
                                    " \u0627\u0632 \u0635\u0641\u062D\u0647 " +
                                    "\u062F\u0648\u0645 " +
                                    "\u0628\u0631\u0631\u0633\u06CC " +
                                    "\u0634\u062F\u061B \u062A\u0639\u062F\u0627\u062F " +
                                    "\u0622\u0631\u0634\u06CC\u0648 " +
                                    "\u0645\u0639\u062A\u0628\u0631 " +
                                    "\u0627\u0633\u062A: " +
                                    seedPage.TotalCount);
                            }
                        }
                        // The existing pages before this number are kept in the store, and new
                        // pages are appended from this number on.
                        int pageNumber = initialNextPage;
                        // The page limit covers the whole run, not each scope. pagesFetched is never
                        // reset between scopes, so with a limit of 50 and 30 pages used by the
                        // first scope, the next scope gets at most 20.
                        while (pagesFetched < pageLimit)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            // The "of N" part of the status appears only once a total page count
                            // is known, either from the saved state or from a fetched page.
                            SetLawsStatus(
                                "همگام‌سازی " + scope.Title +
                                " - صفحه " +
                                pageNumber.ToString(
                                    System.Globalization
                                        .CultureInfo.InvariantCulture)
                                    + (syncTotalPages > 0
                                        ? " از " +
                                          syncTotalPages.ToString(
                                              System.Globalization
                                                  .CultureInfo.InvariantCulture)
                                        : "") + "...",
                                false);
                            // The page size comes from the saved state and falls back to 25. It is
                            // the same value checkPageSize uses, so resumed and fresh pages line
                            // up.
                            var page = await FetchLawIndexPageWithRetryAsync(
                                scope, pageNumber,
                                scopeState == null ||
                                scopeState.PageSize <= 0
                                    ? 25 : scopeState.PageSize,
                                cancellationToken);
                            // The count goes up before the page is checked. A page that is then
                            // rejected for a total mismatch still uses up one page of the budget.
                            pagesFetched++;
                            // This repeats the resume check on every page during the run. Any
                            // change in the reported total stops the scope, so pages from two
                            // different versions of the archive are never mixed in one scope.
                            if (syncReportedTotal > 0 && page.TotalCount > 0 &&
                                page.TotalCount != syncReportedTotal)
                            {
                                string mismatch =
                                    "تعداد آرشیو در میانه هماهنگ‌سازی تغییر " +
                                    "کرده است. پیشین: " + syncReportedTotal +
                                    "، جدید: " + page.TotalCount +
                                    ". به دلیل جلوگیری از ترکیب دو کتاب متفاوت، " +
                                    "بررسی متوقف می‌شود.";
                                // The diagnostic write is cancellable. If cancellation arrives
                                // here, the outer cancellation handler runs instead of the
                                // mismatch path.
                                await Task.Run(() => LawDiagnostics.Write(
                                    "BackgroundArchiveCountMismatch",
                                    null, scope.Key),
                                    cancellationToken);
                                throw new InvalidDataException(mismatch);
                            }
                            // Only positive values replace the tracked totals. A page that reports
                            // 0 keeps the previous total and page count.
                            if (page.TotalCount > 0)
                                syncReportedTotal = page.TotalCount;
                            if (page.TotalPages > 0)
                                syncTotalPages = page.TotalPages;
                            // An empty page on page 1 with a reported total of 0 is saved as a
                            // genuine empty result and does not count as a failure. An empty page
                            // anywhere else records a scope failure and marks the run as failed.
                            if (page.Items.Count == 0)
                            {
                                if (pageNumber == 1 && page.TotalCount == 0)
                                {
                                    // The literal arguments describe a page-1 result with no items
                                    // and no further pages. Saving it lets the store treat the
                                    // scope as having a verified empty result instead of an
                                    // unfinished one.
                                    bool emptyResultSaved = await Task.Run(
                                        () => _lawsIndexStore
                                            .SaveVerifiedEmptyResultPage(
                                                scope.Key,
                                                page.SearchQuery,
                                                page.Filters,
                                                "", 0, 1, 0, false),
                                        cancellationToken);
                                    report.AppendLine(
                                        scope.Title +
                                        " - نتیجه واقعی خالی بازگشت و با امضای " +
                                        "جستجو ذخیره شد: " +
                                        emptyResultSaved.ToString());
                                    break;
                                }
                                // This call runs directly on the calling thread. Unlike the other
                                // store calls, it is not moved to the thread pool.
                                _lawsIndexStore.SaveScopeFailure(
                                    scope.Key,
                                    "نتیجه خالی در صفحه " +
                                    pageNumber);
                                report.AppendLine(scope.Title +
                                                      " - پاسخ خالی در صفحه " + pageNumber +
                                                      "؛ همگام‌سازی این بخش ناقص ماند");
                                hasFailure = true;
                                break;
                            }
                            // The signature is computed from this page's items and stored with
                            // them, so the page's content is recorded along with its position.
                            string pageSignature =
                                QavaninService.CreatePageSignature(
                                    page.Items);
                            // The running syncReportedTotal and syncTotalPages are saved, not the
                            // raw page values. This is how a 0 from one page avoids wiping out a
                            // known total.
                            await Task.Run(() =>
                                _lawsIndexStore.SaveVerifiedPage(
                                    scope.Key,
                                    page.SearchQuery,
                                    page.Filters,
                                    pageNumber,
                                    syncReportedTotal,
                                    syncTotalPages,
                                    pageSignature,
                                    page.HasMore,
                                    page.PageSize,
                                    page.Items),
                                cancellationToken);
                            // The state is read again after the save, so the unique count and the
                            // number of fetched pages include the page that was just stored.
                            var state = await Task.Run(() =>
                                _lawsIndexStore.GetScopeState(scope.Key),
                                cancellationToken);
                            LawDiagnostics.Write("BackgroundArchiveSyncProgress",
                                                 null,
                                                 "\u0622\u0631\u0634\u06CC\u0648 " + scope.Key + " \u0635\u0641\u062D\u0647 " + pageNumber + " \u062F\u0631\u06CC\u0627\u0641\u062A " +
                                                 "\u0634\u062F\u061B " +
                                                 "\u0628\u0631\u06AF\u0647 \u0647\u0627\u06CC\u0020" +
                                                 "\u0647\u0645\u06CC\u0646" +
                                                 "\u0020\u0635\u0641\u062D" +
                                                 "\u0647: " +
                                                 page.Items.Count +
                                                 "\u060C " +
                                                 "\u0645\u0648\u0627" +
                                                 "\u062F\u0020\u0645" +
                                                 "\u062A\u0645\u0627" +
                                                 "\u06CC\u0632: " +
                                                 state.UniqueCount +
                                                 "\u060C " +
                                                 "\u062A\u0639\u062F\u0627" +
                                                 "\u062F\u0020" +
                                                 "\u0631\u0633" +
                                                 "\u0645" +
                                                 "\u06CC\u0020" +
                                                 "\u0622\u0631" +
                                                 "\u0634" +
                                                 "\u06CC\u0648: " +
                                                 syncReportedTotal + "\u060C HasMore: " + page.HasMore.ToString());
                            // Coverage is refreshed after every saved page, so the display shows
                            // progress even if the run stops part-way.
                            var coverage = await Task.Run(
                                () => _lawsIndexStore.GetCoverage(),
                                cancellationToken);
                            UpdateLawIndexCoverageText(coverage);
                            if (!page.HasMore)
                            {
                                // A scope counts as complete if the last page number has been
                                // reached or if the unique count reaches the official total.
                                // Example: HasMore is false on page 30 of 40 with 700 of 1000
                                // unique items. Then completed is false and the run is marked as
                                // failed. On page 40 of 40, completed is true.
                                bool completed = (syncTotalPages > 0 &&
                                                  pageNumber >= syncTotalPages) ||
                                                 (syncReportedTotal > 0 &&
                                                  state.UniqueCount >=
                                                  syncReportedTotal);
                                report.AppendLine(scope.Title + " - " +
                                                      state.FetchedPages + " صفحه ذخیره شد، " +
                                                      state.UniqueCount + " ماده متمایز، " +
                                                      "تعداد رسمی آرشیو " +
                                                      syncReportedTotal + "، " +
                                                      "تکمیل: " +
                                                      completed.ToString());
                                if (!completed) hasFailure = true;
                                break;
                            }
                            // A page that still has more results continues the loop until the
                            // shared budget runs out. A scope cut off by the budget gets no
                            // completion line in the report.
                            pageNumber++;
                            // The 800 ms pause between pages is cancellable. Cancelling during the
                            // wait throws, and the outer handler then reports a clean stop.
                            await Task.Delay(
                                TimeSpan.FromMilliseconds(800),
                                cancellationToken);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception scopeex)
                    {
                        // Any other error ends only this scope. It is saved as the scope's
                        // failure, and the foreach continues with the next scope if pages remain
                        // in the budget.
                        hasFailure = true;
                        _lawsIndexStore.SaveScopeFailure(
                            scope.Key, scopeex.Message);
                        report.AppendLine(scope.Title + " - ناقص: " +
                                              scopeex.GetType().Name +
                                              " - " + scopeex.Message);
                        LawDiagnostics.Write(
                            "BackgroundArchiveSyncScopeException",
                            null,
                            "آرشیو " + scope.Key +
                            " ناقص ماند: " +
                            scopeex);
                    }
                    // Once the budget is used up, the remaining scopes are skipped entirely, and a
                    // note with the page count is added to the report.
                    if (pagesFetched >= pageLimit)
                    {
                        report.AppendLine(
                            "تعداد سقف بررسی چرخه ریانی " + pagesFetched + "\u0020\u0635\u0641\u062d\u0647 \u0627\u0633\u062a.");
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                report.AppendLine(
                    "برای جلوگیری از خرابی خواندن همزمان، هماهنگ‌سازی پس از " +
                    "پایان صفحهٔ جاری متوقف شد. این عملیات آرشیو را پاک نمی‌کند؛ " +
                    "با اجرای دوبارهٔ همگام‌سازی، از صفحهٔ ذخیره‌نشده ادامه می‌دهد.");
                SetLawsStatus(
                    "هماهنگ‌سازی در صفحه‌ای پایدار متوقف شد؛ برای ادامه دوباره " +
                    "همگام‌سازی را بزنید.",
                    false);
            }
            catch (Exception fatalEx)
            {
                // This catches errors outside the per-scope handling, such as a failed
                // initialization task. The status is shown with its error flag set to true.
                hasFailure = true;
                report.AppendLine("توقف خطادار آغازگویی یا همگام‌سازی: " +
                                      fatalEx.GetType().Name + " - " +
                                      fatalEx.Message);
                LawDiagnostics.Write(
                    "BackgroundArchiveSyncFatal",
                    null,
                    fatalEx.ToString());
                SetLawsStatus(
                    "هماهنگ‌سازی به دلیل خطای مهار نشده متوقف شد: " +
                    CleanLawError(fatalEx.Message),
                    true);
            }
        }
        finally
        {
            try
            {
                // No cancellation token is passed here. If the run was cancelled, Task.Run would
                // refuse to start a cancelled task, and the final coverage and report would be
                // lost.
                var finalCoverage = await Task.Run(
                    () => _lawsIndexStore.GetCoverage());
                AppendCoverageReport(report, finalCoverage);
                UpdateLawIndexCoverageText(finalCoverage);
                // The report folder is created first, so that writing the file does not fail when
                // the folder does not exist yet.
                System.IO.Directory.CreateDirectory(
                    System.IO.Path.GetDirectoryName(
                        LawIndexReportPath));
                // The report is written as UTF-8 with a byte-order mark, and it replaces any
                // report from an earlier run.
                await Task.Run(
                        () => System.IO.File.WriteAllText(
                            LawIndexReportPath,
                            report.ToString(),
                            new System.Text.UTF8Encoding(true)));
                // The completion message replaces the status only after a clean run. After a
                // failure or a cancellation, the status set earlier stays visible.
                if (!cancellationToken.IsCancellationRequested &&
                    !hasFailure)
                {
                    SetLawsStatus(
                        "ارزیابی آرشیو تمام شد. گزارش " +
                        LawIndexReportPath, false);
                }
            }
            catch (Exception reportex)
            {
                // A failure while reporting is only logged. The control reset and the shutdown
                // below still run.
                LawDiagnostics.Write(
                    "BackgroundArchiveReportException",
                    null,
                    reportex.Message);
            }
            if (_lawsIndexSyncButton != null)
                _lawsIndexSyncButton.IsEnabled = true;
            if (_lawsIndexCancelButton != null)
                _lawsIndexCancelButton.Visibility = Visibility.Collapsed;
            _lawsIndexSyncCancellation.Dispose();
            _lawsIndexSyncCancellation = null;
            // Cancellation without any other failure gives exit code 0. Code 2 means at least one
            // scope failed or the run stopped on an error.
            if (commandLineMode)
                Application.Current.Shutdown(
                    hasFailure ? 2 : 0);
        }
    }
}
}
