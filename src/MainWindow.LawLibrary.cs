/*
 * Drives the law-book reader: picking a book, loading its cached text, checking the source for a
 * newer version, rendering it, and navigating, searching and copying inside the rendered text.
 * Each load or refresh takes a fresh value of _lawBookRequestVersion and a new cancellation
 * source, and CancelLawBookRequest bumps the version again. Any awaited continuation whose version
 * or active book no longer matches returns without touching the UI, so only the most recent
 * request renders or updates status. DisplayLawBookAsync prepares sections off the UI thread and
 * fills the body text, table of contents and metadata. The navigation and search methods then work
 * on that body text and on _activeLawBookCache.Sections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using talrorix.Laws;

namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Handles a book selection. Collections open their listing directly. Other books show the
        /// local cache first and then refresh from the source only when the cache is empty or its
        /// last successful check is more than 24 hours old. For example, a cache checked 30 hours
        /// ago is displayed and then refreshed; one checked 2 hours ago is only displayed.
        /// </summary>
        private async Task OnLawLibraryBookChangedAsync()
        {
            var book = _lawLibraryBookList.SelectedItem as LawBookDefinition;
            if (book == null)
                return;

            // Cancelling first bumps the request version, so a still-running load for the
            // previously selected book drops its result instead of overwriting this one.
            CancelLawBookRequest();
            _activeLawBook = book;
            _lawLibraryTitleText.Text = book.Title;
            // The source link needs a verified, non-blank URL, while refresh needs only a
            // verified, non-collection book.
            _lawLibrarySourceButton.IsEnabled = !book.IsCollection && book.SourceVerified && !string.IsNullOrWhiteSpace(book.SourceUrl);
            _lawLibraryRefreshButton.IsEnabled = !book.IsCollection && book.SourceVerified;

            if (book.IsCollection)
            {
                ClearLawBookContentOnly();
                OpenLawCollection(book);
                return;
            }

            // This selection token has no timeout; only a later selection or CancelLawBookRequest
            // cancels it.
            int version = ++_lawBookRequestVersion;
            _lawBookCancellation = new CancellationTokenSource();
            var selectionToken = _lawBookCancellation.Token;
            var cacheWatch = Stopwatch.StartNew();
            var cached = await Task.Run(() => _lawsCacheStore.LoadBook(book.LocalId), selectionToken);
            LawDiagnostics.Write("BOOK_CACHE", SafeLawSourceUri(book), "پس‌زمینهٔ پیکر مدنی=block/" + book.LocalId + " duration=" + cacheWatch.ElapsedMilliseconds + " hit=" + (cached != null));
            // The cache read was awaited, so the user may have chosen another book meanwhile; both
            // the version and the book reference must still match.
            if (version != _lawBookRequestVersion || !ReferenceEquals(_activeLawBook, book))
                return;
            // A cache with no sections counts as a miss and falls through to clearing the view.
            if (cached != null && cached.Sections != null && cached.Sections.Count > 0)
            {
                await DisplayLawBookAsync(cached, "نسخهٔ ذخیره‌شده نمایش داده می‌شود.", version, selectionToken);
                // Passing the already loaded cache as knownPrevious avoids reading it from disk a
                // second time for the comparison.
                if (DateTime.UtcNow - cached.LastSuccessfulCheckUtc > TimeSpan.FromHours(24))
                    await RefreshActiveLawBookAsync(false, cached, cacheAlreadyLoaded: true);
            }
            else
            {
                ClearLawBookContentOnly();
                // Unverified books are never fetched; the user only gets an error-coloured status.
                if (!book.SourceVerified)
                    SetLawLibraryStatus("فهارس رسمی این پیکر هنوز به‌عنوان منبع تأییدشده ثبت نشده است.", true);
                else
                    await RefreshActiveLawBookAsync(false, knownPrevious: null, cacheAlreadyLoaded: true);
            }
        }

        /// <summary>
        /// Fetches the active book from the source, compares it with the previous cached copy,
        /// saves the result and displays it. knownPrevious is used as the comparison base only when
        /// cacheAlreadyLoaded is true; otherwise the cache is read here. Collections and unverified
        /// books are ignored.
        /// </summary>
        private async Task RefreshActiveLawBookAsync(bool userRequested, LawBookCache knownPrevious = null, bool cacheAlreadyLoaded = false)
        {
            var book = _activeLawBook;
            if (book == null || book.IsCollection || !book.SourceVerified)
                return;

            // Cancels whatever load or refresh is running, including one started by
            // OnLawLibraryBookChangedAsync, and takes a new version for this request.
            CancelLawBookRequest();
            int version = ++_lawBookRequestVersion;
            // The 45-second timeout cancels the token, so a slow fetch ends in the
            // OperationCanceledException branch below rather than hanging.
            _lawBookCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var token = _lawBookCancellation.Token;
            LawBookCache previous = knownPrevious;
            if (!cacheAlreadyLoaded)
            {
                var cacheWatch = Stopwatch.StartNew();
                previous = await Task.Run(() => _lawsCacheStore.LoadBook(book.LocalId), token);
                LawDiagnostics.Write("BOOK_CACHE", SafeLawSourceUri(book), "پس‌زمینهٔ پیکر مدنی=block/" + book.LocalId + " duration=" + cacheWatch.ElapsedMilliseconds + " hit=" + (previous != null));
            }

            _lawLibraryProgress.Visibility = Visibility.Visible;
            _lawLibraryRefreshButton.IsEnabled = false;
            SetLawLibraryStatus(userRequested ? "درحال بررسی بروزرسانی ایـن پـیکر..." : "درحال بررسی نسخهٔ تازه...", false);
            try
            {
                var latest = await _lawsService.GetLawBookAsync(book, token);
                // Catches a timeout that fires after the fetch returned but before the comparison.
                token.ThrowIfCancellationRequested();
                var comparison = QavaninService.CompareBookVersions(previous, latest);
                if (version != _lawBookRequestVersion || !ReferenceEquals(_activeLawBook, book))
                    return;

                // When a change needs review, the comparison's book is saved and shown with a
                // fixed message, without passing the previous copy to SaveBook.
                if (comparison.ReviewRequired)
                {
                    await Task.Run(() => _lawsCacheStore.SaveBook(comparison.Book, null), token);
                    await DisplayLawBookAsync(comparison.Book, "نسخهٔ فعلی محفوظ ماند؛ تغییر مشکوک قبل از نمایش نیاز به بازبینی دارد.", version, token);
                    return;
                }
                // The previous cache is handed to SaveBook only when the content changed; an
                // unchanged fetch passes null.
                await Task.Run(() => _lawsCacheStore.SaveBook(
                    comparison.Book,
                    comparison.ContentChanged ? previous : null), token);
                await DisplayLawBookAsync(comparison.Book, comparison.Message, version, token);
                LawDiagnostics.Write("BOOK_UPDATE", SafeLawSourceUri(book), "پس‌زمینهٔ پیکر مدنی=block/" + book.LocalId + " sections=" + comparison.Book.Sections.Count + " content_changed=" + comparison.ContentChanged + " cache_path=" + _lawsCacheStore.GetBookCachePath(book.LocalId));
            }
            catch (OperationCanceledException)
            {
                LawDiagnostics.Write("BOOK_UPDATE_CANCEL", SafeLawSourceUri(book), "پس‌زمینهٔ پیکر مدنی=block/" + book.LocalId + " version=" + version);
                // Status messages are written only while this request is still current, so a
                // superseded request cannot overwrite the status of a newer one.
                if (version == _lawBookRequestVersion)
                    SetLawLibraryStatus("بروزرسانی پس از چند بار تلاش متوقف شد.", true);
            }
            catch (Exception ex)
            {
                LawDiagnostics.Write("BOOK_UPDATE_ERROR", SafeLawSourceUri(book), "پس‌زمینهٔ پیکر مدنی=block/" + book.LocalId + ": " + ex.GetType().Name + ": " + ex.Message);
                if (version == _lawBookRequestVersion)
                    SetLawLibraryStatus("بروزرسانی ناموفق: " + CleanLawError(ex.Message) + " فایل محلی:result/LawsHttpTrace.log", true);
            }
            finally
            {
                // A newer request owns the progress bar and refresh button, so an outdated request
                // leaves them alone.
                if (version == _lawBookRequestVersion)
                {
                    _lawLibraryProgress.Visibility = Visibility.Collapsed;
                    _lawLibraryRefreshButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Sorts sections by Order and fills each section's ArticleNumber, marking it as an article
        /// when a number is found. It then renders the book if this request is still current. The
        /// section objects are changed in place, which GoToLawArticle depends on, because it
        /// matches against ArticleNumber.
        /// </summary>
        private async Task DisplayLawBookAsync(LawBookCache book, string message, int version, CancellationToken token)
        {
            var prepareWatch = Stopwatch.StartNew();
            var sections = await Task.Run(() =>
            {
                var ordered = (book.Sections ?? new List<LawBookSection>()).OrderBy(x => x.Order).ToList();
                foreach (var section in ordered)
                {
                    section.ArticleNumber = QavaninService.ExtractArticleNumber(section.Text);
                    if (!string.IsNullOrWhiteSpace(section.ArticleNumber))
                        section.Kind = "ماده";
                }
                return ordered;
            }, token);
            LawDiagnostics.Write("BOOK_PREPARE", SafeLawSourceUri(_activeLawBook), "پس‌زمینهٔ پیکر مدنی=block/" + book.LocalId + " duration=" + prepareWatch.ElapsedMilliseconds + " sections=" + sections.Count);
            // Compares LocalId rather than the reference, because the cache object passed in is a
            // different instance from the selected LawBookDefinition.
            if (version != _lawBookRequestVersion || _activeLawBook == null || _activeLawBook.LocalId != book.LocalId)
                return;

            // Yielding at Background priority lets pending input and layout run before the
            // possibly large text assignment below.
            await Dispatcher.Yield(DispatcherPriority.Background);
            var renderWatch = Stopwatch.StartNew();
            _activeLawBookCache = book;
            _lawLibraryTitleText.Text = book.Title;
            _lawLibraryBodyText.Text = book.PlainText ?? string.Empty;
            _lawLibraryTocList.ItemsSource = sections;
            _lawLibraryMetaText.Text = "آخرین بررسی موفق: " + FormatLawTime(book.LastSuccessfulCheckUtc) +
                " | دریافت نسخهٔ فعلی: " + FormatLawTime(book.VersionReceivedUtc) +
                " | تاریخ منبع: " + (string.IsNullOrWhiteSpace(book.SourceRevisionDate) ? "ثبت نشده" : book.SourceRevisionDate) +
                "\r\nموارد فهرست: " + sections.Count.ToString(NumberStringFormats.GroupedInteger) + " | دریافت، تفکیک و نمایش همگی محلی انجام می‌شوند.";
            // The review reason is appended on a new line only when the book is flagged and the
            // reason is non-blank; the flag also chooses the error colour.
            SetLawLibraryStatus(message + (book.NeedsReview && !string.IsNullOrWhiteSpace(book.ReviewReason) ? "\r\n" + book.ReviewReason : string.Empty), book.NeedsReview);
            LawDiagnostics.Write("BOOK_RENDER", SafeLawSourceUri(_activeLawBook), "پس‌زمینهٔ پیکر مدنی=block/" + book.LocalId + " duration=" + renderWatch.ElapsedMilliseconds + " chars=" + (book.PlainText ?? string.Empty).Length + " sections=" + sections.Count);
        }

        /// <summary>
        /// Fully resets the reader to its empty state, including the active book, so refresh and
        /// source buttons are disabled.
        /// </summary>
        private void ClearLawBookReader()
        {
            _activeLawBook = null;
            _lawLibraryTitleText.Text = "فهرست " + GetLawDocumentTypeSingular(_activeLawDocumentType) + "‌ها";
            _lawLibraryMetaText.Text = string.Empty;
            _lawLibraryRefreshButton.IsEnabled = false;
            _lawLibrarySourceButton.IsEnabled = false;
            ClearLawBookContentOnly();
        }

        /// <summary>
        /// Drops only the displayed content and the search position; the selected book and buttons
        /// stay, which the collection and cache-miss paths rely on.
        /// </summary>
        private void ClearLawBookContentOnly()
        {
            _activeLawBookCache = null;
            if (_lawLibraryTocList != null) _lawLibraryTocList.ItemsSource = null;
            _lawLibraryBodyText.Text = string.Empty;
            // Resetting the offset makes the next FindNextInLawBook start from the top of whatever
            // text is loaded next.
            _lawLibrarySearchOffset = 0;
        }

        /// <summary>
        /// Locates the selected section by searching for its full text in the body. If the same
        /// text appears twice, the first occurrence is used; if it is not found, nothing happens.
        /// </summary>
        private void GoToSelectedLawSection()
        {
            var section = _lawLibraryTocList.SelectedItem as LawBookSection;
            if (section == null || string.IsNullOrEmpty(_lawLibraryBodyText.Text))
                return;
            int index = _lawLibraryBodyText.Text.IndexOf(section.Text, StringComparison.CurrentCulture);
            if (index < 0) return;
            _lawLibraryBodyText.Focus();
            // The highlight is capped at 120 characters; a 500-character section selects only its
            // first 120.
            _lawLibraryBodyText.Select(index, Math.Min(section.Text.Length, 120));
            _lawLibraryBodyText.ScrollToLine(_lawLibraryBodyText.GetLineIndexFromCharacterIndex(index));
        }

        /// <summary>
        /// Jumps to a single article by its normalized number, using an ordinal comparison against
        /// the ArticleNumber values set in DisplayLawBookAsync. It does nothing beyond a status
        /// message when there is no match or more than one match.
        /// </summary>
        private void GoToLawArticle()
        {
            string article = QavaninService.NormalizeArticleReference(_lawLibraryArticleText.Text);
            if (string.IsNullOrWhiteSpace(article))
            {
                SetLawLibraryStatus("شمارهٔ ماده را وارد کنید؛ مثال: ۱۲۵۸ یا 1258.", true);
                return;
            }
            var sections = _activeLawBookCache != null ? _activeLawBookCache.Sections ?? new List<LawBookSection>() : new List<LawBookSection>();
            var matches = sections.Where(x => string.Equals(x.ArticleNumber, article, StringComparison.Ordinal)).ToList();
            if (matches.Count == 0)
            {
                SetLawLibraryStatus("این شماره در فهرست محلی همین پیکر پیدا نشد.", true);
                return;
            }
            if (matches.Count > 1)
            {
                SetLawLibraryStatus("چند مورد با همین شماره وجود دارد؛ نشانی اصلی را انتخاب کنید.", true);
                return;
            }
            var first = matches[0];
            // Selecting the TOC item first is required, because GoToSelectedLawSection reads the
            // selection rather than taking a parameter.
            _lawLibraryTocList.SelectedItem = first;
            _lawLibraryTocList.ScrollIntoView(first);
            GoToSelectedLawSection();
        }

        /// <summary>
        /// Searches forward, case-insensitively in the current culture, from
        /// _lawLibrarySearchOffset, and wraps to the start once when nothing follows. For example,
        /// a 3-character match at 40 sets the offset to 43, so the next call finds the following
        /// occurrence.
        /// </summary>
        private void FindNextInLawBook()
        {
            string needle = (_lawLibrarySearchText.Text ?? string.Empty).Trim();
            string haystack = _lawLibraryBodyText.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(needle) || string.IsNullOrWhiteSpace(haystack))
                return;
            // The offset can exceed the text length after the body changes, so it is clamped
            // before IndexOf.
            int start = Math.Min(_lawLibrarySearchOffset, haystack.Length);
            int index = haystack.IndexOf(needle, start, StringComparison.CurrentCultureIgnoreCase);
            if (index < 0 && _lawLibrarySearchOffset > 0)
                index = haystack.IndexOf(needle, 0, StringComparison.CurrentCultureIgnoreCase);
            if (index < 0)
            {
                SetLawLibraryStatus("عبارت موردنظر در همین پیکر پیدا نشد.", true);
                return;
            }
            _lawLibrarySearchOffset = index + needle.Length;
            _lawLibraryBodyText.Focus();
            _lawLibraryBodyText.Select(index, needle.Length);
            _lawLibraryBodyText.ScrollToLine(_lawLibraryBodyText.GetLineIndexFromCharacterIndex(index));
            SetLawLibraryStatus("این عبارت در متن محلی همین پیکر پیدا شد.", false);
        }

        private void FindPreviousInLawBook()
        {
            string needle = (_lawLibrarySearchText.Text ?? string.Empty).Trim();
            string haystack = _lawLibraryBodyText.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(needle) || string.IsNullOrWhiteSpace(haystack))
                return;

            // Searches backward from the character before the current selection start, so the
            // currently selected match is skipped. With no selection at position 0, the whole text
            // is searched from its end; there is no wrap-around.
            int end = _lawLibraryBodyText.SelectionStart > 0 ? _lawLibraryBodyText.SelectionStart - 1 : haystack.Length - 1;
            int index = haystack.LastIndexOf(needle, Math.Max(0, end), StringComparison.CurrentCultureIgnoreCase);
            if (index < 0)
            {
                SetLawLibraryStatus("در بخش قبلی این پیکر موردی پیدا نشد.", true);
                return;
            }
            _lawLibrarySearchOffset = index;
            _lawLibraryBodyText.Focus();
            _lawLibraryBodyText.Select(index, needle.Length);
            _lawLibraryBodyText.ScrollToLine(_lawLibraryBodyText.GetLineIndexFromCharacterIndex(index));
            SetLawLibraryStatus("مورد قبلی در همین پیکر پیدا شد.", false);
        }

        /// <summary>
        /// Copies the selected body text, or falls back to the full text of the selected TOC
        /// section when nothing is selected.
        /// </summary>
        private void CopySelectedLawSection()
        {
            string text = _lawLibraryBodyText.SelectedText;
            var section = _lawLibraryTocList.SelectedItem as LawBookSection;
            if (string.IsNullOrWhiteSpace(text) && section != null)
                text = section.Text;
            if (string.IsNullOrWhiteSpace(text))
            {
                SetLawLibraryStatus("متن یا نشانی موردنظر برای کپی انتخاب نشده است.", true);
                return;
            }
            Clipboard.SetText(text);
            SetLawLibraryStatus("متن با نشانی محلی آماده رونوشت شد.", false);
        }

        private void OpenActiveLawBookSource()
        {
            if (_activeLawBook == null || !_activeLawBook.SourceVerified || string.IsNullOrWhiteSpace(_activeLawBook.SourceUrl))
                return;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler
                // instead of treating it as an executable.
                Process.Start(new ProcessStartInfo(_activeLawBook.SourceUrl) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                SetLawLibraryStatus("باز کردن نشانی رسمی از طریق مرورگر پیش‌فرض انجام نشد: " + CleanLawError(ex.Message), true);
            }
        }

        /// <summary>
        /// Cancels the running book request and invalidates its version even if Cancel throws,
        /// which is why the exception is only logged. The progress bar and refresh button are reset
        /// from the active book because the cancelled request's finally block will see a stale
        /// version and skip them.
        /// </summary>
        private void CancelLawBookRequest()
        {
            try
            {
                if (_lawBookCancellation != null) _lawBookCancellation.Cancel();
            }
            catch (Exception ex) { LawDiagnostics.Write("BOOK_CANCEL", null, ex.Message); }
            _lawBookCancellation = null;
            _lawBookRequestVersion++;
            if (_lawLibraryProgress != null) _lawLibraryProgress.Visibility = Visibility.Collapsed;
            if (_lawLibraryRefreshButton != null) _lawLibraryRefreshButton.IsEnabled = _activeLawBook != null && !_activeLawBook.IsCollection && _activeLawBook.SourceVerified;
        }

        private void SetLawLibraryStatus(string text, bool error)
        {
            // Returns silently when the status control does not exist.
            if (_lawLibraryStatusText == null) return;
            _lawLibraryStatusText.Text = text ?? string.Empty;
            // Errors are shown in red (185, 28, 28), other messages in slate gray (71, 85, 105).
            _lawLibraryStatusText.Foreground = new SolidColorBrush(error ? Color.FromRgb(185, 28, 28) : Color.FromRgb(71, 85, 105));
        }
    }
}
