/*
 * Backs the laws panel of the main window. It builds search plans from the active branch, document
 * type and query, and merges fetched pages into keyed list cache entries that are saved to disk.
 * It loads the selected record's details from the disk cache first and from the network when that
 * cache is stale. Request version counters and cancellation tokens stop a superseded request from
 * overwriting the panel. For browser fetches, a single WebView2 control is driven on the
 * dispatcher thread behind a gate. The page HTML is polled until an expected marker and a
 * consistent result count appear, or until a deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using baa;
using talrorix.Laws;

namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// When reset is false, the old items stay first. Incoming records are sorted newest first
        /// by NormalizeLawDate and cut to 30, then appended unless their Ids are already present.
        /// For example, with old ids A and B and 40 incoming records that include B, only the top
        /// 30 by date are considered, B among them is skipped, and at most 29 are added. The old
        /// entry object is reused when there is one, so holders of that reference see the update.
        /// </summary>
        private LawListCacheEntry CommitLawListResults(string key, LawListCacheEntry old, IEnumerable<LawRecord> incoming, bool reset, int page, bool hasMore)
        {
            var merged = new List<LawRecord>();
            if (!reset && old != null && old.Items != null) merged.AddRange(old.Items);
            var limited = incoming.OrderByDescending(x => NormalizeLawDate(x.ApproveDate)).Take(30).ToList();
            foreach (var item in limited)
            {
                // The check also runs against records added earlier in this loop, so duplicate Ids
                // within one page collapse to the first one after sorting.
                if (!merged.Any(x => x.Ids == item.Ids))
                    merged.Add(item);
            }
            var entry = old ?? new LawListCacheEntry { Key = key };
            entry.Title = _lawsListTitleText.Text;
            entry.Items = merged;
            entry.LastSuccessUtc = DateTime.UtcNow;
            entry.NextPage = page + 1;
            // An empty page ends paging even if the caller reported more results.
            entry.HasMore = hasMore && limited.Count > 0;
            UpsertLawList(entry);
            // The whole list cache is written on every commit, not just this entry.
            _lawsCacheStore.SaveListCache(_lawsListCache);
            return entry;
        }

        /// <summary>
        /// There are three cases. A category search with a query yields one plan for the active
        /// document type. A global search with a query yields one plan over all document types.
        /// Otherwise each distinct branch phrase gives a plan, with the query appended after a
        /// cjg.Cr() separator when present. For example, branch phrases X, Y, X with query q give
        /// plans for X+sep+q and Y+sep+q.
        /// </summary>
        private List<LawSearchPlan> BuildActiveSearchPlans()
        {
            if (_activeLawCategorySearch && !string.IsNullOrWhiteSpace(_activeLawSearchQuery))
                return new List<LawSearchPlan> { PlanForDocumentType(_activeLawSearchQuery, _activeLawDocumentType) };

            // Distinct compares exact strings, and the sequence stays lazy until the final ToList.
            var phrases = _activeLawBranch.Plans.Select(x => x.Phrase).Distinct();
            if (!string.IsNullOrWhiteSpace(_activeLawSearchQuery))
            {
                if (_activeLawSearchGlobal)
                    return new List<LawSearchPlan> { PlanAllDocumentTypes(_activeLawSearchQuery) };
                phrases = phrases.Select(x => x + cjg.Cr() + _activeLawSearchQuery);
            }
            return phrases.Select(x => PlanForDocumentType(x, _activeLawDocumentType)).ToList();
        }

        /// <summary>
        /// Inclusion flags are set by comparing type against fixed cjg values, and a DocumentType
        /// filter is set for only two of them. A type equal to none of the values yields a plan
        /// with every flag false and no DocumentType.
        /// </summary>
        private static LawSearchPlan PlanForDocumentType(string phrase, string type)
        {
            if (type == cjg.jm()) return PlanAllDocumentTypes(phrase);
            return new LawSearchPlan
            {
                Phrase = phrase,
                IncludeLaw = type == cjg.oz(),
                IncludeRegulation = type == cjg.Pa() || type == cjg.Pb(),
                IncludeVote = type == cjg.Pc(),
                IncludeOpinion = type == cjg.Pc(),
                DocumentType = type == cjg.oz() ? cjg.pF() : (type == cjg.Pa() ? cjg.pd() : null)
            };
        }

        /// <summary>
        /// DocumentType is left unset, so no type filter applies.
        /// </summary>
        private static LawSearchPlan PlanAllDocumentTypes(string phrase)
        {
            return new LawSearchPlan { Phrase = phrase, IncludeLaw = true, IncludeRegulation = true, IncludeVote = true, IncludeOpinion = true };
        }

        /// <summary>
        /// A null item or a blank title counts as unrelated. A title matches when it contains any
        /// normalized branch phrase. Two specific branch keys also accept three fixed title
        /// fragments each. Contains here is ordinal and case-sensitive.
        /// </summary>
        private bool IsLawRelatedToBranch(LawRecord item, LawBranchDefinition branch)
        {
            var title = NormalizePersian(item == null ? cjg.k() : item.Title);
            if (string.IsNullOrWhiteSpace(title)) return false;
            if (branch.Plans.Any(x => title.Contains(NormalizePersian(x.Phrase))))
                return true;
            if (branch.Key == cjg.Oz() && (title.Contains(cjg.Dr()) || title.Contains(cjg.Lq()) || title.Contains(cjg.Qh())))
                return true;
            return branch.Key == cjg.ol() && (title.Contains(cjg.oN()) || title.Contains(cjg.on()) || title.Contains(cjg.oO()));
        }

        /// <summary>
        /// Maps Arabic yeh and kaf to their Persian forms, so text typed with either keyboard
        /// layout compares equal. It then applies two further replacements and trims. A null value
        /// is replaced by cjg.k() before any of this.
        /// </summary>
        private static string NormalizePersian(string value)
        {
            return (value ?? cjg.k()).Replace('ي', 'ی').Replace('ك', 'ک').Replace(cjg.nU(), cjg.Cr()).Replace(cjg.QI(), cjg.Qi()).Trim();
        }

        /// <summary>
        /// Shows whatever is cached for the key without a network request. The status reflects
        /// whether an entry was found, and false marks it as not an error.
        /// </summary>
        private void ShowCachedLawList(string key, string title, string description)
        {
            _lawsListTitleText.Text = title;
            var entry = FindLawList(key);
            _activeLawList = entry;
            _lawsListInfoText.Text = description + (entry == null || entry.LastSuccessUtc == default(DateTime) ? cjg.k() : cjg.QJ() + FormatLawTime(entry.LastSuccessUtc));
            DisplayLawList(entry);
            SetLawsStatus(entry == null ? cjg.QK() : cjg.Qj(), false);
        }

        /// <summary>
        /// Refills _lawsVisible from the entry's items, and shows the More button only when the
        /// entry reports HasMore. The info line uses the branch description when no search query is
        /// active and cjg.Qk() otherwise, followed by the item count and last success time.
        /// </summary>
        private void DisplayLawList(LawListCacheEntry entry)
        {
            _activeLawList = entry;
            _lawsVisible.Clear();
            if (entry != null && entry.Items != null)
                foreach (var item in entry.Items) _lawsVisible.Add(item);
            _lawsMoreButton.Visibility = entry != null && entry.HasMore ? Visibility.Visible : Visibility.Collapsed;
            if (entry != null)
                _lawsListInfoText.Text = (_activeLawSearchQuery == null ? _activeLawBranch.Description : cjg.Qk()) + cjg.QL() + entry.Items.Count.ToString(cjg.ch()) + cjg.Ql() + FormatLawTime(entry.LastSuccessUtc);
        }

        /// <summary>
        /// Returns null when the cache or its list is missing, otherwise the first entry with a
        /// matching key.
        /// </summary>
        private LawListCacheEntry FindLawList(string key)
        {
            return _lawsListCache == null || _lawsListCache.Lists == null ? null : _lawsListCache.Lists.FirstOrDefault(x => x.Key == key);
        }

        /// <summary>
        /// Replaces by key: the old object is removed and the new one appended, so a replaced entry
        /// moves to the end. It expects _lawsListCache itself to be non-null, and it also makes the
        /// entry the active list.
        /// </summary>
        private void UpsertLawList(LawListCacheEntry entry)
        {
            if (_lawsListCache.Lists == null) _lawsListCache.Lists = new List<LawListCacheEntry>();
            var old = FindLawList(entry.Key);
            if (old != null) _lawsListCache.Lists.Remove(old);
            _lawsListCache.Lists.Add(entry);
            _activeLawList = entry;
        }

        /// <summary>
        /// Builds a composite key from a mode prefix and parts joined by cjg.ON(). There are three
        /// modes: browsing without a query, category search, and free search. The query is
        /// normalized and lower-cased invariantly, so yeh/kaf spelling and letter case variants
        /// share one entry. A category search without a category uses cjg.Qm() in place of the id.
        /// </summary>
        private string ActiveLawCacheKey()
        {
            if (string.IsNullOrWhiteSpace(_activeLawSearchQuery))
                return cjg.oV() + _activeLawDocumentType + cjg.ON() + _activeLawBranch.Key;
            if (_activeLawCategorySearch)
                return cjg.QM() + _activeLawDocumentType + cjg.ON() + (_activeLawLibraryCategory == null ? cjg.Qm() : _activeLawLibraryCategory.Id) + cjg.ON() + NormalizePersian(_activeLawSearchQuery).ToLowerInvariant();
            return cjg.QN() + (_activeLawSearchGlobal ? cjg.jm() : _activeLawDocumentType + cjg.ON() + _activeLawBranch.Key) + cjg.ON() + (_activeLawSearchTextMode ? cjg.QO() : cjg.Qn()) + NormalizePersian(_activeLawSearchQuery).ToLowerInvariant();
        }

        /// <summary>
        /// Cancels any earlier detail request and shows the header and a placeholder at once. It
        /// then reads cached details on the thread pool. Cached text is displayed immediately. If
        /// it was checked within 7 days and subjects are known, the method stops there. Otherwise
        /// details come from the network unless the cache is fresh, and subjects are refetched when
        /// missing or older than 30 days. Results are shown only if this request is still the
        /// latest and the same record is still selected.
        /// </summary>
        private async Task ShowSelectedLawAsync()
        {
            var law = _lawsResultsGrid.SelectedItem as LawRecord;
            if (law == null) return;
            CancelLawDetailRequest();
            // The captured version is compared after every await to detect that a newer request
            // has taken over.
            var version = ++_lawsDetailRequestVersion;
            // The 70-second timeout cancels without changing the version.
            _lawsDetailCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(70));
            var token = _lawsDetailCancellation.Token;
            _lawsSelected = law;
            RecordLawViewedAsync(law.Ids);
            if (_lawsFavoriteButton != null) { _lawsFavoriteButton.IsEnabled = true; _lawsFavoriteButton.Content = law.IsFavorite ? cjg.BJh() : cjg.PQ(); }
            _lawsTitleText.Text = law.Title;
            _lawsMetaText.Text = BuildLawMeta(law, null);
            _lawsBodyText.Text = cjg.BJI();
            _lawsCopyButton.IsEnabled = false;
            _lawsSourceButton.IsEnabled = true;
            var cacheWatch = Stopwatch.StartNew();
            // Passing the token to Task.Run only stops the read from starting after cancellation;
            // a read that has begun runs to completion.
            var cached = await Task.Run(() => _lawsCacheStore.LoadDetails(law.Ids), token);
            LawDiagnostics.Write(cjg.BJi(), SafeLawRecordUri(law), cjg.QP() + law.Ids + cjg.Qp() + cacheWatch.ElapsedMilliseconds + cjg.BiJ() + (cached != null));
            var detailsFresh = false;
            if (cached != null && !string.IsNullOrWhiteSpace(cached.Text))
            {
                DisplayLawDetails(law, cached, cjg.BJJ());
                // For example, details checked 3 days ago count as fresh, while details checked 8
                // days ago trigger a network fetch.
                detailsFresh = DateTime.UtcNow - cached.CheckedUtc <= TimeSpan.FromDays(7);
                if (detailsFresh && law.Subjects != null && law.Subjects.Count > 0)
                    return;
            }
            try
            {
                var networkWatch = Stopwatch.StartNew();
                // With fresh details, this point is reached only because subjects were missing, so
                // the cached details are reused and only subjects are fetched.
                var details = detailsFresh ? cached : await _lawsService.GetDetailsAsync(law.Ids, token);
                var subjects = law.Subjects;
                // For example, subjects checked 31 days ago are fetched again even when the list
                // is non-empty.
                if (subjects == null || subjects.Count == 0 || DateTime.UtcNow - law.SubjectCheckedUtc > TimeSpan.FromDays(30))
                    subjects = await _lawsService.GetSubjectsAsync(law.Ids, token);
                LawDiagnostics.Write(cjg.BJj(), SafeLawRecordUri(law), cjg.QP() + law.Ids + cjg.Qp() + networkWatch.ElapsedMilliseconds + cjg.BJK() + detailsFresh + cjg.BJk() + (subjects == null ? 0 : subjects.Count));
                // This checks the token after both network calls and before the record is changed,
                // so a cancelled request leaves the record untouched.
                token.ThrowIfCancellationRequested();
                law.Subjects = subjects;
                law.SubjectCheckedUtc = DateTime.UtcNow;
                // A blank server status leaves the record's existing status in place.
                if (!string.IsNullOrWhiteSpace(details.Status)) law.Status = details.Status;
                // The list cache is saved along with the details, which persists the record's new
                // Subjects and Status when the record is held in that cache.
                await Task.Run(() => { _lawsCacheStore.SaveDetails(details); _lawsCacheStore.SaveListCache(_lawsListCache); }, token);
                if (version == _lawsDetailRequestVersion && _lawsSelected != null && _lawsSelected.Ids == law.Ids)
                    DisplayLawDetails(law, details, cjg.BJL());
            }
            // A request replaced or cancelled by the page has moved the version on; one that ran
            // out of time has not, and is shown as a failure below.
            catch (OperationCanceledException) when (version != _lawsDetailRequestVersion)
            {
                // Only logs; the panel keeps what the newer request shows.
                LawDiagnostics.Write(cjg.BJl(), null, cjg.QP() + law.Ids + cjg.Bin() + version);
            }
            catch (Exception ex)
            {
                // Errors from superseded requests are ignored. The body shows the error only when
                // nothing cached was displayed, so cached text survives a failed refresh.
                if (version == _lawsDetailRequestVersion)
                {
                    if (cached == null) _lawsBodyText.Text = cjg.BJM() + CleanLawError(ex.Message);
                    SetLawsStatus(cjg.BJm(), true);
                }
            }
        }

        /// <summary>
        /// Copy is enabled only for non-blank text. The elapsed time and text length are logged for
        /// diagnostics.
        /// </summary>
        private void DisplayLawDetails(LawRecord law, LawDetails details, string message)
        {
            var watch = Stopwatch.StartNew();
            _lawsTitleText.Text = law.Title;
            _lawsMetaText.Text = BuildLawMeta(law, details);
            _lawsBodyText.Text = details.Text ?? cjg.k();
            _lawsCopyButton.IsEnabled = !string.IsNullOrWhiteSpace(details.Text);
            SetLawsStatus(message, false);
            LawDiagnostics.Write(cjg.Qo(), SafeLawRecordUri(law), cjg.QP() + law.Ids + cjg.Qp() + watch.ElapsedMilliseconds + cjg.QQ() + (details.Text ?? cjg.k()).Length);
        }

        /// <summary>
        /// Returns null for a null record or a SourceUrl that is not an absolute URI, because
        /// TryCreate does not throw.
        /// </summary>
        private static Uri SafeLawRecordUri(LawRecord law)
        {
            Uri uri;
            return law != null && Uri.TryCreate(law.SourceUrl, UriKind.Absolute, out uri) ? uri : null;
        }

        /// <summary>
        /// Four lines are always present, with cjg.LQ() standing in for a blank date or approver.
        /// The status prefers a non-blank details.Status over law.StatusDisplay. The extra fields
        /// are added only when details are given and the field is non-blank.
        /// </summary>
        private string BuildLawMeta(LawRecord law, LawDetails details)
        {
            var parts = new List<string>
            {
                cjg.Qq() + (string.IsNullOrWhiteSpace(law.ApproveDate) ? cjg.LQ() : law.ApproveDate),
                cjg.QR() + (string.IsNullOrWhiteSpace(law.Approver) ? cjg.LQ() : law.Approver),
                cjg.Qr() + law.SubjectDisplay,
                cjg.QS() + (!string.IsNullOrWhiteSpace(details == null ? null : details.Status) ? details.Status : law.StatusDisplay)
            };
            if (details != null)
            {
                if (!string.IsNullOrWhiteSpace(details.LawType)) parts.Add(cjg.Qs() + details.LawType);
                if (!string.IsNullOrWhiteSpace(details.NotificationNumber)) parts.Add(cjg.QT() + details.NotificationNumber);
                if (!string.IsNullOrWhiteSpace(details.OfficialGazetteNumber)) parts.Add(cjg.Qt() + details.OfficialGazetteNumber);
                if (!string.IsNullOrWhiteSpace(details.Executor)) parts.Add(cjg.QU() + details.Executor);
            }
            return string.Join(cjg.Qu(), parts);
        }

        /// <summary>
        /// Each control is null-checked, so this can run before the panel's controls exist.
        /// </summary>
        private void ClearLawDetails()
        {
            _lawsSelected = null;
            if (_lawsResultsGrid != null) _lawsResultsGrid.SelectedItem = null;
            if (_lawsTitleText != null) _lawsTitleText.Text = cjg.Po();
            if (_lawsMetaText != null) _lawsMetaText.Text = cjg.k();
            if (_lawsBodyText != null) _lawsBodyText.Text = cjg.k();
            if (_lawsCopyButton != null) _lawsCopyButton.IsEnabled = false;
            if (_lawsSourceButton != null) _lawsSourceButton.IsEnabled = false;
            if (_lawsFavoriteButton != null) _lawsFavoriteButton.IsEnabled = false;
        }

        /// <summary>
        /// An exception from Cancel is logged instead of thrown. Bumping the version makes any
        /// in-flight list response that checks it stale. The progress bar and buttons are then
        /// reset for a new request.
        /// </summary>
        private void CancelLawListRequest()
        {
            try { if (_lawsListCancellation != null) _lawsListCancellation.Cancel(); } catch (Exception ex) { LawDiagnostics.Write(cjg.QV(), null, ex.Message); }
            _lawsListCancellation = null;
            _lawsListRequestVersion++;
            if (_lawsProgress != null) _lawsProgress.Visibility = Visibility.Collapsed;
            if (_lawsUpdateButton != null) _lawsUpdateButton.IsEnabled = true;
            if (_lawsMoreButton != null) _lawsMoreButton.IsEnabled = true;
        }

        /// <summary>
        /// The version bump is what lets the cancellation filter in ShowSelectedLawAsync tell a
        /// replaced request from a timed-out one.
        /// </summary>
        private void CancelLawDetailRequest()
        {
            try { if (_lawsDetailCancellation != null) _lawsDetailCancellation.Cancel(); } catch (Exception ex) { LawDiagnostics.Write(cjg.Qv(), null, ex.Message); }
            _lawsDetailCancellation = null;
            _lawsDetailRequestVersion++;
        }

        /// <summary>
        /// Shell execution hands the URL to the system's default handler. A failure becomes an
        /// error status instead of an exception.
        /// </summary>
        private void OpenSelectedLawSource()
        {
            if (_lawsSelected == null || string.IsNullOrWhiteSpace(_lawsSelected.SourceUrl)) return;
            try
            {
                Process.Start(new ProcessStartInfo(_lawsSelected.SourceUrl) { UseShellExecute = true });
            }
            catch (Exception ex) { SetLawsStatus(cjg.Qg() + CleanLawError(ex.Message), true); }
        }

        /// <summary>
        /// Waits at most 5 seconds for _lawsBrowserGate and throws TimeoutException otherwise. The
        /// gate is released only after the whole browser run ends, because every call drives the
        /// same WebView.
        /// </summary>
        private async Task<string> GetQavaninHtmlWithBrowserAsync(Uri uri, string expectedMarker, CancellationToken token)
        {
            if (!await _lawsBrowserGate.WaitAsync(TimeSpan.FromSeconds(5), token))
                throw new TimeoutException(cjg.BJT());
            try
            {
                LawDiagnostics.Write(cjg.BJt(), uri, cjg.BJU());
                // WebView2 must be used on the dispatcher thread. InvokeAsync with an async lambda
                // yields a task of a task, so Unwrap is needed to await the inner work.
                return await Dispatcher.InvokeAsync(async () =>
                {
                    token.ThrowIfCancellationRequested();
                    await EnsureLawsBrowserAsync(token);
                    var core = _lawsWebView.CoreWebView2;
                    // A per-call id that correlates the log lines written by this call's handlers.
                    var requestId = Interlocked.Increment(ref _lawsBrowserRequestSerial);
                    // Only navigations that start after the handlers are attached are recorded.
                    // Completions of any earlier navigation, such as one halted by Stop, are
                    // ignored.
                    var navigationIds = new HashSet<ulong>();
                    var firstNavigation = new TaskCompletionSource<bool>();
                    var navigationFailure = cjg.k();
                    var failureDiagnosticSaved = false;
                    var unstableListLogged = false;
                    // Halts any load left from a previous call before this call's handlers are
                    // attached.
                    core.Stop();
                    EventHandler<CoreWebView2NavigationStartingEventArgs> starting = (sender, args) =>
                    {
                        navigationIds.Add(args.NavigationId);
                        LawDiagnostics.Write(cjg.BJN(), TryCreateUri(args.Uri), cjg.BJn() + requestId + cjg.BJO() + args.NavigationId + cjg.BJo() + args.IsRedirected + cjg.BJP() + args.Uri);
                    };
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (sender, args) =>
                    {
                        var currentSource = core.Source ?? cjg.k();
                        var known = navigationIds.Contains(args.NavigationId);
                        var httpStatus = GetNavigationHttpStatus(args);
                        LawDiagnostics.Write(cjg.BJp(), TryCreateUri(currentSource), cjg.BJn() + requestId + cjg.BJO() + args.NavigationId + cjg.BJQ() + known + cjg.BJq() + args.IsSuccess + cjg.BJR() + args.WebErrorStatus + cjg.BJr() + httpStatus + cjg.BJP() + currentSource);
                        if (!known) return;
                        // A failed navigation still completes firstNavigation, so polling goes on
                        // and the failure is only recorded and saved as a diagnostic.
                        if (!args.IsSuccess)
                        {
                            navigationFailure = args.WebErrorStatus.ToString();
                            LawDiagnostics.Write(cjg.BJS(), TryCreateUri(currentSource), cjg.BJn() + requestId + cjg.BJO() + args.NavigationId + cjg.BJs() + navigationFailure + cjg.BJr() + httpStatus);
                        }
                        // TrySetResult makes redirects and later completions harmless.
                        firstNavigation.TrySetResult(true);
                    };
                    core.NavigationStarting += starting;
                    core.NavigationCompleted += completed;
                    // The 20-second deadline starts before form submission and navigation, so the
                    // wait for the first navigation uses up part of it.
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    var watch = Stopwatch.StartNew();
                    var lastRealHtml = cjg.k();
                    try
                    {
                        var usedForm = false;
                        // For the search marker, the code first tries submitting the page's search
                        // form by script. Navigation is used only when the script result does not
                        // equal cjg.ab().
                        if (string.Equals(expectedMarker, cjg.aFG(), StringComparison.OrdinalIgnoreCase))
                        {
                            var script = BuildLawsSearchFormSubmissionScript(uri);
                            usedForm = string.Equals(await AwaitLawsTaskAsync(core.ExecuteScriptAsync(script), TimeSpan.FromSeconds(3), token, cjg.Bpo()), cjg.ab(), StringComparison.OrdinalIgnoreCase);
                        }
                        LawDiagnostics.Write(usedForm ? cjg.Bpp() : cjg.BpP(), uri, cjg.BJn() + requestId + cjg.BpQ() + usedForm);
                        if (!usedForm) core.Navigate(uri.AbsoluteUri);
                        // Polling starts only after the first known navigation completes or the
                        // 12-second limit given to AwaitLawsTaskAsync passes.
                        await AwaitLawsTaskAsync(firstNavigation.Task, TimeSpan.FromSeconds(12), token, cjg.Bpq());
                        // The page is sampled every 350 ms until it is accepted or the deadline
                        // passes.
                        while (DateTime.UtcNow < deadline)
                        {
                            token.ThrowIfCancellationRequested();
                            await Task.Delay(350, token);
                            string html;
                            try
                            {
                                var result = await AwaitLawsTaskAsync(core.ExecuteScriptAsync(cjg.BjA()), TimeSpan.FromSeconds(3), token, cjg.BpR());
                                // ExecuteScriptAsync returns a JSON-encoded value, so it is
                                // deserialized to get the raw HTML string.
                                html = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<string>(result) ?? cjg.k();
                            }
                            catch (TimeoutException ex)
                            {
                                LawDiagnostics.Write(cjg.Bpr(), TryCreateUri(core.Source), ex.Message);
                                // A slow script round is skipped rather than ending the fetch.
                                continue;
                            }
                            // A snapshot of the page after a navigation failure is saved only once
                            // per call.
                            if (!string.IsNullOrWhiteSpace(navigationFailure) && !failureDiagnosticSaved)
                            {
                                await SaveLawsBrowserDiagnosticAsync(cjg.BJS(), requestId, html, token);
                                failureDiagnosticSaved = true;
                            }
                            // Remembers the latest non-transfer page longer than 200 characters as
                            // a fallback for when the deadline passes.
                            if (!QavaninService.IsTransferPage(html) && html.Length > 200)
                                lastRealHtml = html;
                            // The page counts as found when there is no marker, when it is a
                            // zero-result page, or when it contains the marker (case-insensitive).
                            var expectedFound = string.IsNullOrEmpty(expectedMarker) ||
                                                QavaninService.IsZeroResultPage(html) ||
                                                html.IndexOf(expectedMarker, StringComparison.OrdinalIgnoreCase) >= 0;
                            // A search page also has to show its full row count before it is
                            // accepted, to catch a list that has only partly rendered.
                            if (expectedFound && string.Equals(expectedMarker, cjg.aFG(), StringComparison.OrdinalIgnoreCase) &&
                                !QavaninService.IsZeroResultPage(html))
                            {
                                int expectedPage;
                                int.TryParse(GetLawsQueryValue(uri, cjg.Qw()), out expectedPage);
                                int expectedCount;
                                int.TryParse(GetLawsQueryValue(uri, cjg.Qx()), out expectedCount);
                                // A missing or unparseable page or count becomes 1.
                                expectedPage = Math.Max(1, expectedPage);
                                expectedCount = Math.Max(1, expectedCount);
                                try
                                {
                                    var rendered = QavaninService.ParseSearchPage(html, expectedPage, expectedCount);
                                    // For example, with TotalCount 45 and 20 per page, page 3
                                    // expects 45-40=5 rows and page 1 expects min(20,45)=20. An
                                    // unknown total expects a full page.
                                    var expectedOnThisPage = rendered.TotalCount > 0
                                        ? Math.Max(0, rendered.TotalCount - ((expectedPage - 1) * expectedCount))
                                        : expectedCount;
                                    var expectedVisible = rendered.TotalCount > 0
                                        ? Math.Min(expectedCount, expectedOnThisPage)
                                        : expectedCount;
                                    // A row mismatch keeps polling. When no rows are expected, as
                                    // on page 4 of 45 at 20 per page, the check is skipped.
                                    if (expectedVisible > 0 && rendered.Items.Count != expectedVisible)
                                    {
                                        expectedFound = false;
                                        if (!unstableListLogged)
                                        {
                                            unstableListLogged = true;
                                            LawDiagnostics.Write(cjg.BpS(), TryCreateUri(core.Source), cjg.BJn() + requestId + cjg.Biz() + expectedPage + cjg.Bps() + expectedCount + cjg.BjW() + rendered.Items.Count + cjg.Bjp() + rendered.TotalCount + cjg.BpT());
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A page that cannot be parsed is treated as not yet fully
                                    // rendered.
                                    expectedFound = false;
                                    if (!unstableListLogged)
                                    {
                                        unstableListLogged = true;
                                        LawDiagnostics.Write(cjg.BpS(), TryCreateUri(core.Source), cjg.BJn() + requestId + cjg.Bpt() + ex.Message);
                                    }
                                }
                            }
                            // Accepts only non-transfer, non-error pages longer than 200
                            // characters that passed the checks above.
                            if (expectedFound && !QavaninService.IsTransferPage(html) && !QavaninService.IsErrorPage(html) && html.Length > 200)
                            {
                                LawDiagnostics.Write(cjg.BpU(), TryCreateUri(core.Source), cjg.BJn() + requestId + cjg.Qp() + watch.ElapsedMilliseconds + cjg.BOe() + System.Text.Encoding.UTF8.GetByteCount(html));
                                return html;
                            }
                        }
                        // After the deadline, the last real page is returned as a fallback. If a
                        // search list was seen incomplete, an exception is thrown instead, so a
                        // partial list is not returned.
                        if (!string.IsNullOrWhiteSpace(lastRealHtml))
                        {
                            var lastHtmlDiagnostic = await SaveLawsBrowserDiagnosticAsync(cjg.Bpu(), requestId, lastRealHtml, token);
                            LawDiagnostics.Write(cjg.Bpu(), TryCreateUri(core.Source), cjg.BJn() + requestId + cjg.Qp() + watch.ElapsedMilliseconds + cjg.BOe() + System.Text.Encoding.UTF8.GetByteCount(lastRealHtml) + cjg.BpV() + expectedMarker + cjg.Bpv() + QavaninService.HasSearchForm(lastRealHtml) + cjg.BpW() + QavaninService.IsErrorPage(lastRealHtml) + cjg.Bpw() + lastHtmlDiagnostic);
                            if (unstableListLogged && string.Equals(expectedMarker, cjg.aFG(), StringComparison.OrdinalIgnoreCase))
                                throw new QavaninFetchException(cjg.BpX());
                            return lastRealHtml;
                        }
                        // With no usable page at all, an empty diagnostic is saved and the call
                        // times out.
                        var saveDiagnostic = await SaveLawsBrowserDiagnosticAsync(cjg.Bpx(), requestId, cjg.k(), token);
                        LawDiagnostics.Write(cjg.Bpx(), TryCreateUri(core.Source), cjg.BJn() + requestId + cjg.BpY() + saveDiagnostic);
                        throw new TimeoutException(cjg.Bpy());
                    }
                    finally
                    {
                        // The handlers are detached in every case, so later navigations do not
                        // touch this call's closures.
                        core.NavigationStarting -= starting;
                        core.NavigationCompleted -= completed;
                        LawDiagnostics.Write(cjg.BpZ(), TryCreateUri(core.Source), cjg.BJn() + requestId + cjg.Bpz() + token.IsCancellationRequested);
                    }
                }, System.Windows.Threading.DispatcherPriority.Normal, token).Task.Unwrap();
            }
            finally
            {
                // Runs after the dispatcher work has finished or failed, so the next caller never
                // shares the browser.
                _lawsBrowserGate.Release();
            }
        }
    }
}
