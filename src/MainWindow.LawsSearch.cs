/*
 * Runs the laws list page: choosing a branch, starting searches, and fetching result pages from
 * the laws service. RefreshActiveLawListAsync queries up to three search plans in turn and merges
 * their items by Ids. It shows interim results after each plan and commits the merged list to the
 * cache under ActiveLawCacheKey at the end. The active branch, the search query and the mode flags
 * are shared fields that feed the cache key and BuildActiveSearchPlans, so they are set before any
 * refresh starts. Overlapping refreshes are resolved by _lawsListRequestVersion, so only the
 * latest one updates the list and controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using talrorix.Laws;

namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Picks a branch only the first time the page appears; later visits keep the current
        /// branch.
        /// </summary>
        private async void OnLawsPageShown()
        {
            if (_activeLawBranch == null)
                SelectInitialLawBranch();
            await Task.CompletedTask;
        }

        private void OnLawsPageHidden()
        {
            // Stops all list, detail and book requests when the page is hidden, so none of them
            // keeps updating hidden controls.
            CancelLawListRequest();
            CancelLawDetailRequest();
            CancelLawBookRequest();
        }

        private void SelectInitialLawBranch()
        {
            // Shows the first branch's cached list without a network request.
            _activeLawBranch = _lawBranches.FirstOrDefault();
            if (_lawsBranchList != null)
                _lawsBranchList.SelectedIndex = 0;
            ShowCachedLawList(ActiveLawCacheKey(), "آخرین " + GetLawDocumentTypePlural(_activeLawDocumentType), _activeLawBranch.Description);
        }

        /// <summary>
        /// Reacting again to the same branch reference is skipped. A new branch clears the search
        /// state, so the cache key and plans describe the plain branch listing.
        /// </summary>
        private async Task OnLawBranchChangedAsync()
        {
            var selected = _lawsBranchList.SelectedItem as LawBranchDefinition;
            if (selected == null || ReferenceEquals(selected, _activeLawBranch))
                return;

            CancelLawListRequest();
            CancelLawDetailRequest();
            _activeLawBranch = selected;
            _activeLawSearchQuery = null;
            _activeLawCategorySearch = false;
            _activeLawLocalIndexSearch = false;
            ClearLawDetails();

            string key = ActiveLawCacheKey();
            ShowCachedLawList(key, selected.Key == "latest" ? "آخرین " + GetLawDocumentTypePlural(_activeLawDocumentType) : selected.Title, selected.Description);
            var cached = FindLawList(key);
            // Fetches when there is no cache, the cache never succeeded (default DateTime), or the
            // last success is 24 hours old or more; a list refreshed 23 hours ago is shown from
            // cache only.
            if (cached == null || cached.LastSuccessUtc == default(DateTime) || DateTime.UtcNow - cached.LastSuccessUtc >= TimeSpan.FromHours(24))
                await RefreshActiveLawListAsync(reset: true, loadMore: false);
        }

        private async Task ExecuteLawSearchAsync()
        {
            string query = (_lawsSearchText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(query))
            {
                SetLawsStatus("عبارت جستجو خالی است.", true);
                return;
            }

            CancelLawListRequest();
            CancelLawDetailRequest();
            _activeLawCategorySearch = false;
            _activeLawSearchQuery = query;
            // Index 1 of the kind selector enables text mode, and index 1 of the range selector
            // makes the search global.
            _activeLawSearchTextMode = _lawsSearchKind.SelectedIndex == 1;
            _activeLawSearchGlobal = _lawsSearchRange.SelectedIndex == 1;
            _activeLawLocalIndexSearch = false;
            ClearLawDetails();

            // Searches not in text mode go to the local index and never call the remote search.
            if (!_activeLawSearchTextMode)
            {
                await SearchLocalLawIndexAsync(query, _activeLawSearchGlobal, true);
                return;
            }

            string scope = _activeLawSearchGlobal ? "همه" : GetLawDocumentTypePlural(_activeLawDocumentType);
            ShowCachedLawList(ActiveLawCacheKey(), "نتیجهٔ جستجو برای «" + query + "» در " + scope, _activeLawSearchGlobal ? "جستجوی متنی درون تمام فهرست‌های محلی نتایج جستجوی قوه قضائیه در هزاراندیشه" : "نتایج محلی این بخش و جستجوی مجدد در فهرست نیمه‌شفاف");
            await RefreshActiveLawListAsync(reset: true, loadMore: false);
        }


        /// <summary>
        /// Loads one page for the active cache key. reset or a missing cache starts at page 1;
        /// otherwise it continues at the cached NextPage, raised to at least 1. The 65-second token
        /// limits the whole multi-plan run.
        /// </summary>
        private async Task RefreshActiveLawListAsync(bool reset, bool loadMore)
        {
            if (_activeLawBranch == null)
                return;

            CancelLawListRequest();
            int version = ++_lawsListRequestVersion;
            _lawsListCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(65));
            var token = _lawsListCancellation.Token;
            string key = ActiveLawCacheKey();
            string requestBranchKey = _activeLawBranch.Key;
            var old = FindLawList(key);
            int page = reset || old == null ? 1 : Math.Max(1, old.NextPage);

            _lawsProgress.Visibility = Visibility.Visible;
            _lawsUpdateButton.IsEnabled = false;
            _lawsMoreButton.IsEnabled = false;
            _lawsRetryButton.Visibility = Visibility.Collapsed;
            SetLawsStatus(loadMore ? "در حال دریافت صفحهٔ بعد..." : "در حال بروزرسانی...", false);

            // Keyed by Ids with ordinal comparison, so an item returned by several plans appears
            // once, and the later plan's copy replaces the earlier one.
            var merged = new Dictionary<string, LawRecord>(StringComparer.Ordinal);
            bool hasMore = false;
            int successfulPlans = 0;
            try
            {
                foreach (var plan in BuildActiveSearchPlans().Take(3))
                {
                    token.ThrowIfCancellationRequested();
                    // A newer refresh has started; this one returns quietly, and its finally block
                    // leaves the controls to the newer one.
                    if (version != _lawsListRequestVersion) return;
                    SetLawsStatus("در حال جستجوی منبع «" + plan.Phrase + "»...", false);
                    Laws.LawDiagnostics.Write("SEARCH_LOAD", null, "گسترهٔ پیکر مدنی=" + requestBranchKey + " page=" + page + " mode=" + plan.Phrase);
                    // A search scoped to one section sends the site's search text type 1; any
                    // other search sends 3.
                    int searchTextType = !string.IsNullOrWhiteSpace(_activeLawSearchQuery) && !_activeLawSearchGlobal ? 1 : 3;
                    var result = await _lawsService.GetSearchPageAsync(page, AaSearchPageSize, plan.Phrase, _activeLawSearchTextMode, plan.IncludeLaw, plan.IncludeRegulation, plan.IncludeVote, plan.IncludeOpinion, searchTextType, token);
                    successfulPlans++;
                    hasMore = hasMore || result.HasMore;
                    foreach (var item in result.Items)
                    {
                        // Items without a document type take the type of the plan that returned
                        // them.
                        if (string.IsNullOrWhiteSpace(item.DocumentType))
                            item.DocumentType = plan.DocumentType;
                        // Branch filtering applies only to plain branch listings; search results
                        // are kept even if unrelated to the branch.
                        if (_activeLawSearchQuery == null && !IsLawRelatedToBranch(item, _activeLawBranch))
                            continue;
                        merged[item.Ids] = item;
                    }
                    if (version != _lawsListRequestVersion) return;
                    DisplayProgressiveLawResults(old, merged.Values, reset);
                    SetLawsStatus("نتیجهٔ «" + plan.Phrase + "»: " + result.Items.Count.ToString(NumberStringFormats.GroupedInteger) + " مورد", false);
                    Laws.LawDiagnostics.Write("SEARCH_MERGE", null, "گسترهٔ پیکر مدنی=" + requestBranchKey + " mode=" + plan.Phrase + " page_count=" + result.Items.Count + " displayed_merged_count=" + merged.Count);
                    // Pauses 250 ms between plans, including after the last one; cancellation
                    // during the pause also raises OperationCanceledException.
                    await Task.Delay(250, token);
                }

                token.ThrowIfCancellationRequested();
                if (version != _lawsListRequestVersion) return;
                // Only after every plan finished is the merged set committed to the cache and
                // shown as the final list.
                var committed = CommitLawListResults(key, old, merged.Values, reset, page, hasMore);
                DisplayLawList(committed);
                _lawsRetryButton.Visibility = Visibility.Collapsed;
                SetLawsStatus("بروزرسانی پایان یافت · موارد: " + committed.Items.Count.ToString(NumberStringFormats.GroupedInteger) + " · آخرین موفقیت: " + FormatLawTime(committed.LastSuccessUtc), false);
            }
            catch (OperationCanceledException)
            {
                Laws.LawDiagnostics.Write("SEARCH_CANCEL", null, "گسترهٔ پیکر مدنی=" + requestBranchKey + " completed_plans=" + successfulPlans);
                if (version == _lawsListRequestVersion)
                {
                    // When at least one plan returned items, the partial merge is committed;
                    // otherwise the previous cached list, if any, is redisplayed.
                    if (successfulPlans > 0 && merged.Count > 0)
                        DisplayLawList(CommitLawListResults(key, old, merged.Values, reset, page, hasMore));
                    else if (old != null)
                        DisplayLawList(old);
                    SetLawsStatus("درخواست متوقف شد؛ نسخهٔ محلی دست‌نخورده ماند.", true);
                    _lawsRetryButton.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex)
            {
                Laws.LawDiagnostics.Write("SEARCH_ERROR", null, "گسترهٔ پیکر مدنی=" + requestBranchKey + " completed_plans=" + successfulPlans + ": " + ex.GetType().Name + ": " + ex.Message);
                if (version == _lawsListRequestVersion)
                {
                    if (successfulPlans > 0 && merged.Count > 0)
                        DisplayLawList(CommitLawListResults(key, old, merged.Values, reset, page, hasMore));
                    else if (old != null)
                        DisplayLawList(old);
                    SetLawsStatus("بروزرسانی ناموفق: " + CleanLawError(ex.Message) + " جزئیات در " + Laws.LawDiagnostics.LogPath, true);
                    _lawsRetryButton.Visibility = Visibility.Visible;
                }
            }
            finally
            {
                if (version == _lawsListRequestVersion)
                {
                    _lawsProgress.Visibility = Visibility.Collapsed;
                    _lawsUpdateButton.IsEnabled = true;
                    _lawsMoreButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the interim list after each plan. When not resetting, the cached items come
        /// first. Then up to 30 incoming items, newest by normalized approval date, are appended if
        /// their Ids are not already shown. For example, 50 cached items and 40 incoming give the
        /// 50 plus whichever of the newest 30 are new.
        /// </summary>
        private void DisplayProgressiveLawResults(LawListCacheEntry old, IEnumerable<LawRecord> incoming, bool reset)
        {
            var visible = new List<LawRecord>();
            if (!reset && old != null && old.Items != null)
                visible.AddRange(old.Items);

            var newest = incoming
                .OrderByDescending(x => NormalizeLawDate(x.ApproveDate))
                .Take(30);
            foreach (var item in newest)
                if (!visible.Any(x => x.Ids == item.Ids))
                    visible.Add(item);

            // The observable collection is cleared and refilled rather than replaced, so any
            // control bound to _lawsVisible stays bound to the same instance.
            _lawsVisible.Clear();
            foreach (var item in visible)
                _lawsVisible.Add(item);
        }
    }
}
