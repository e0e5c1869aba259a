/*
 * Builds the main window's laws page in code and holds its state: the cache, index, site service
 * and library catalog; the current branch, list, search and book; and a cancellation source and
 * request counter for each kind of load. BuildLawsPage creates every control, stores each in a
 * field and wires its events. Most events go through RunLawsAction, which awaits the handler and
 * shows failures in the status line. The menu handler checks the pilot gate before showing the
 * page. Static helpers map type and scope keys to labels and site names, and build the shared
 * combo, reader, row and dock layouts.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Wpf;
using talrorix.Laws;

namespace talrorix
{
    /// <summary>
    /// The laws page's state and its controls, built in code by BuildLawsPage and wired to the
    /// handlers of the laws partials (MainWindow.LawsSearch.cs, .LawLibrary.cs, .LawsStart.cs,
    /// .Laws.cs, .LawIndexSync.cs, .LawsResults.cs).
    /// </summary>
    public partial class MainWindow
    {
        // The document type the page starts with; the local index treats it as every type.
        private const string DefaultLawDocumentType = "laws";
        // Rows asked for per page of a site search (shared with the archive's searches).
        private const int AaSearchPageSize = 50;
        /// <summary>
        /// Resolved once, when the type is first used: the user's local application data folder
        /// joined with the root folder, the data folder and the report file name.
        /// </summary>
        private static readonly string LawIndexReportPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppDataPaths.RootFolderName, AppDataPaths.DataFolderName, "index-sync-report.txt");

        private LawCacheStore _lawsCacheStore;
        private LawIndexStore _lawsIndexStore;
        private QavaninService _lawsService;
        private LawFeatureCache _lawsListCache;
        /// <summary>
        /// Stays null until assigned; ShowLawLibraryBooks and OpenLawCollection use an empty
        /// catalog while it is null.
        /// </summary>
        private LawLibraryCatalog _lawLibraryCatalog;
        /// <summary>
        /// Bound directly as the branch list's ItemsSource. A List raises no change notifications,
        /// so items added later do not show until the list box's items are refreshed.
        /// </summary>
        private readonly List<LawBranchDefinition> _lawBranches = new List<LawBranchDefinition>();
        /// <summary>
        /// The results grid's ItemsSource; it is observable, so adding or removing records updates
        /// the grid without replacing the source.
        /// </summary>
        private readonly ObservableCollection<LawRecord> _lawsVisible = new ObservableCollection<LawRecord>();
        private Grid _lawsPage;
        private bool _lawsPilotUnlocked;

        private LawRecord _lawsSelected;
        private LawBranchDefinition _activeLawBranch;
        private LawListCacheEntry _activeLawList;
        private string _activeLawDocumentType = DefaultLawDocumentType;
        private string _activeLawSearchQuery;
        private bool _activeLawSearchGlobal;
        private bool _activeLawSearchTextMode;
        private bool _activeLawCategorySearch;
        private bool _activeLawLocalIndexSearch;
        private LawLibraryCategory _activeLawLibraryCategory;
        private LawBookDefinition _activeLawBook;
        private LawBookCache _activeLawBookCache;
        private LawBookDefinition _lawLibraryOpenCollection;
        private int _lawIndexSearchOffset;
        private int _lawIndexSearchTotal;
        private int _lawLibrarySearchOffset;

        /// <summary>
        /// List, detail, book and index-sync work each have their own cancellation source and
        /// request counter, so cancelling or outdating one kind leaves the others alone.
        /// </summary>
        private CancellationTokenSource _lawsListCancellation;
        private CancellationTokenSource _lawsDetailCancellation;
        private CancellationTokenSource _lawBookCancellation;
        private CancellationTokenSource _lawsIndexSyncCancellation;
        private int _lawsListRequestVersion;
        private int _lawsDetailRequestVersion;
        private int _lawBookRequestVersion;
        private Task _lawsIndexInitializationTask;

        private WebView2 _lawsWebView;
        private Window _lawsBrowserWindow;
        private bool _lawsBrowserVisible;
        private bool _lawsBrowserClosing;
        /// <summary>
        /// One slot and a maximum of one, so only one caller at a time is inside the browser
        /// section it guards.
        /// </summary>
        private readonly SemaphoreSlim _lawsBrowserGate = new SemaphoreSlim(1, 1);
        private long _lawsBrowserRequestSerial;

        private ListBox _lawsBranchList;
        private TabControl _lawsWorkspaceTabs;
        private TextBox _lawsSearchText;
        private ComboBox _lawsSearchKind;
        private ComboBox _lawsSearchRange;
        private ComboBox _lawsIndexSort;
        private Button _lawsIndexSyncButton;
        private Button _lawsIndexCancelButton;
        private Button _lawsBrowserButton;
        private TextBlock _lawsIndexCoverageText;
        private TextBlock _lawsListTitleText;
        private TextBlock _lawsListInfoText;
        private ProgressBar _lawsProgress;
        private Button _lawsUpdateButton;
        private Button _lawsMoreButton;
        private Button _lawsRetryButton;
        private DataGrid _lawsResultsGrid;
        private TextBlock _lawsTitleText;
        private TextBlock _lawsMetaText;
        private TextBox _lawsBodyText;
        private Button _lawsCopyButton;
        private Button _lawsSourceButton;
        private Button _lawsFavoriteButton;
        private TextBlock _lawsStatusText;
        private ListBox _lawLibraryBookList;
        private ListBox _lawLibraryTocList;
        private TextBlock _lawLibraryTitleText;
        private TextBlock _lawLibraryMetaText;
        private TextBlock _lawLibraryStatusText;
        private TextBox _lawLibraryBodyText;
        private TextBox _lawLibraryArticleText;
        private TextBox _lawLibrarySearchText;
        private ProgressBar _lawLibraryProgress;
        private Button _lawLibraryRefreshButton;
        private Button _lawLibrarySourceButton;

        /// <summary>The laws menu entry: the pilot gate first, then the page.</summary>
        private void LawsMenuButton_Click(object sender, RoutedEventArgs e)
        {
            // When the gate refuses, the method returns before the page is shown, so
            // OnLawsPageShown only runs for a page that is on screen.
            if (!EnsureLawsPilotAccess()) return;
            ShowFrame(_lawsPage);
            // Runs after ShowFrame, so it sees the laws page as the current frame.
            OnLawsPageShown();
        }

        /// <summary>
        /// Builds the laws page: the search and index bar, the branch list, a list-and-text tab
        /// (results grid and the selected law) and a library tab (books, table of contents and the
        /// reader). The page starts collapsed; ShowFrame shows it.
        /// </summary>
        private Grid BuildLawsPage()
        {
            // The accent colour fills the primary buttons with white text; light and dark are the
            // colour pair for every other button and are passed on to both tab builders.
            var accent = Color.FromRgb(30, 64, 175);
            var light = Color.FromRgb(241, 245, 249);
            var dark = Color.FromRgb(30, 41, 59);
            var page = new Grid { Visibility = Visibility.Collapsed };
            // Set as an inherited font on the page root, so every text element below it, including
            // those in the tabs, uses this font unless it sets its own.
            System.Windows.Documents.TextElement.SetFontFamily(page, LawsFont(ResourceNames.IranSansMedium));
            // Rows are the bar (auto height), the workspace (all remaining height) and the status
            // line (auto). The columns are a fixed 230-wide branch column and the rest for the
            // tabs. The bar and the status line span both columns.
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.RowDefinitions.Add(new RowDefinition());
            page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            page.ColumnDefinitions.Add(new ColumnDefinition());

            // Search, user lists, index sync and the browser toggle.
            var bar = new WrapPanel();
            _lawsSearchText = new TextBox { Width = 260, Height = 36, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4) };
            // Enter runs the same search as the button and is marked handled, so the key goes no
            // further.
            _lawsSearchText.KeyDown += delegate(object sender, KeyEventArgs args) { if (args.Key == Key.Enter) { args.Handled = true; RunLawsAction(ExecuteLawSearchAsync); } };
            // LawsChoice selects index 0, so the first label of each choice is its default.
            _lawsSearchKind = LawsChoice("جستجوی عنوان (نمایهٔ محلی)", "جستجوی متن (سایت قوانین)");
            _lawsSearchRange = LawsChoice("در همین بخش", "در همهٔ انواع");
            _lawsIndexSort = LawsChoice("مرتبط‌ترین", "جدیدترین");
            var search = LawsButton("جستجو", accent, Colors.White);
            search.Click += delegate { RunLawsAction(ExecuteLawSearchAsync); };
            var favorites = LawsButton(DiagnosticMessageParts.FavoritesTitle, light, dark);
            // Favorites and recently viewed share ShowLawUserListAsync; true picks favorites and
            // false picks recently viewed.
            favorites.Click += delegate { RunLawsAction(() => ShowLawUserListAsync(true)); };
            var recent = LawsButton(DiagnosticMessageParts.RecentlyViewedTitle, light, dark);
            recent.Click += delegate { RunLawsAction(() => ShowLawUserListAsync(false)); };
            _lawsIndexSyncButton = LawsButton("همگام‌سازی نمایهٔ قوانین", light, dark);
            _lawsIndexSyncButton.Click += delegate { RunLawsAction(() => RunLawsDatabaseSyncAsync(false)); };
            _lawsIndexCancelButton = LawsButton("توقف همگام‌سازی", Color.FromRgb(254, 226, 226), Color.FromRgb(185, 28, 28));
            // Starts hidden. Its click calls CancelGlobalLawIndexSync directly, without
            // RunLawsAction.
            _lawsIndexCancelButton.Visibility = Visibility.Collapsed;
            _lawsIndexCancelButton.Click += delegate { CancelGlobalLawIndexSync(); };
            _lawsBrowserButton = LawsButton(DiagnosticMessageParts.ShowBrowserButton, light, dark);
            _lawsBrowserButton.Click += delegate { ToggleLawsBrowserVisibility(); };
            _lawsIndexCoverageText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 4, 10, 4) };
            // The order of this array is the wrap order on screen. Buttons get a uniform margin
            // here that replaces any margin they had; the text box, combos and coverage text keep
            // their own.
            foreach (var element in new FrameworkElement[] { _lawsSearchText, _lawsSearchKind, _lawsSearchRange, _lawsIndexSort, search, favorites, recent, _lawsIndexSyncButton, _lawsIndexCancelButton, _lawsBrowserButton, _lawsIndexCoverageText })
            {
                if (element is Button) element.Margin = new Thickness(4);
                bar.Children.Add(element);
            }
            // Without Grid.SetRow or SetColumn the card stays in row 0, column 0, and the column
            // span stretches it across both columns.
            var barCard = LawsCard(new Thickness(10, 10, 10, 5), new Thickness(8));
            barCard.Child = bar;
            Grid.SetColumnSpan(barCard, 2);
            page.Children.Add(barCard);

            // Topic branches.
            _lawsBranchList = new ListBox { ItemsSource = _lawBranches, BorderThickness = new Thickness(0) };
            // Switches to index 1, the list-and-text tab, before the branch loads, so the branch's
            // results show in the visible tab.
            _lawsBranchList.SelectionChanged += delegate { RunLawsAction(() => { _lawsWorkspaceTabs.SelectedIndex = 1; return OnLawBranchChangedAsync(); }); };
            var branchCard = LawsCard(new Thickness(10, 5, 5, 5), new Thickness(6));
            branchCard.Child = LawsDock(new TextBlock { Text = "شاخه‌ها", FontWeight = FontWeights.Bold, Margin = new Thickness(4, 2, 4, 8) }, _lawsBranchList);
            // Row 1 with the default column 0, the fixed 230-wide column.
            Grid.SetRow(branchCard, 1);
            page.Children.Add(branchCard);

            _lawsWorkspaceTabs = new TabControl { Margin = new Thickness(5, 5, 10, 5) };
            // The library tab is added first, so it is index 0 and the list tab is index 1. The
            // SelectedIndex values below and in the branch handler depend on this order.
            _lawsWorkspaceTabs.Items.Add(new TabItem { Header = "کتابخانهٔ قوانین", Content = BuildLawLibraryTab(accent, light, dark) });
            _lawsWorkspaceTabs.Items.Add(new TabItem { Header = "فهرست و متن قوانین", Content = BuildLawListTab(light, dark) });
            _lawsWorkspaceTabs.SelectedIndex = 1;
            Grid.SetRow(_lawsWorkspaceTabs, 1);
            Grid.SetColumn(_lawsWorkspaceTabs, 1);
            page.Children.Add(_lawsWorkspaceTabs);

            // Placed in row 2 and spanning both columns, below both the branch list and the tabs.
            _lawsStatusText = new TextBlock { Margin = new Thickness(14, 2, 14, 8), TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(_lawsStatusText, 2);
            Grid.SetColumnSpan(_lawsStatusText, 2);
            page.Children.Add(_lawsStatusText);

            // Runs only after both tabs exist, because ShowLawLibraryBooks writes to
            // _lawLibraryBookList. If the catalog is still null at this point, the book list is
            // built from an empty catalog.
            ClearLawDetails();
            ClearLawBookReader();
            ShowLawLibraryBooks(null);
            return page;
        }

        /// <summary>
        /// Two equal columns: the results card on the left and the selected law's card on the
        /// right.
        /// </summary>
        private UIElement BuildLawListTab(Color light, Color dark)
        {
            _lawsListTitleText = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            _lawsListInfoText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 4) };
            _lawsProgress = new ProgressBar { Height = 4, IsIndeterminate = true, Visibility = Visibility.Collapsed };
            _lawsUpdateButton = LawsButton("بروزرسانی", light, dark);
            _lawsUpdateButton.Click += delegate { RunLawsAction(() => RefreshActiveLawListAsync(true, false)); };
            _lawsMoreButton = LawsButton("موارد بیشتر", light, dark);
            // The More and Retry buttons start hidden; only Update shows until something changes
            // their visibility.
            _lawsMoreButton.Visibility = Visibility.Collapsed;
            _lawsMoreButton.Click += delegate { RunLawsAction(LoadMoreActiveLawResultsAsync); };
            _lawsRetryButton = LawsButton("تلاش دوباره", light, dark);
            _lawsRetryButton.Visibility = Visibility.Collapsed;
            _lawsRetryButton.Click += delegate { RunLawsAction(RetryActiveLawResultsAsync); };
            var listHeader = new StackPanel();
            listHeader.Children.Add(_lawsListTitleText);
            listHeader.Children.Add(_lawsListInfoText);
            listHeader.Children.Add(LawsRow(_lawsUpdateButton, _lawsMoreButton, _lawsRetryButton));
            listHeader.Children.Add(_lawsProgress);

            // Read-only with single selection, so the grid always has at most one selected
            // LawRecord for ShowSelectedLawAsync.
            _lawsResultsGrid = new DataGrid
            {
                ItemsSource = _lawsVisible,
                AutoGenerateColumns = false,
                IsReadOnly = true,
                SelectionMode = DataGridSelectionMode.Single,
                HeadersVisibility = DataGridHeadersVisibility.Column,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // Each pair is a header and the LawRecord property path it binds. The Title column
            // takes the remaining width as a star column; the others size to their content. A
            // wrong path gives a binding error and a blank column, not an exception.
            foreach (var column in new[] { new[] { "عنوان", "Title" }, new[] { "نوع", "DocumentTypeDisplay" }, new[] { "تاریخ تصویب", "ApproveDate" }, new[] { "مرجع تصویب", "Approver" }, new[] { "وضعیت", "StatusDisplay" } })
                _lawsResultsGrid.Columns.Add(new DataGridTextColumn { Header = column[0], Binding = new Binding(column[1]), Width = column[1] == "Title" ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto });
            // Fires on every selection change, including when the selection becomes empty, and
            // each one goes through RunLawsAction.
            _lawsResultsGrid.SelectionChanged += delegate { RunLawsAction(ShowSelectedLawAsync); };
            var listCard = LawsCard(new Thickness(4), new Thickness(8));
            listCard.Child = LawsDock(listHeader, _lawsResultsGrid);

            // The selected law: title, metadata, copy / source / favourite and its text.
            _lawsTitleText = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            _lawsMetaText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            _lawsCopyButton = LawsButton("رونوشت متن", light, dark);
            _lawsCopyButton.Click += delegate { CopySelectedLawText(); };
            _lawsSourceButton = LawsButton("منبع رسمی", light, dark);
            _lawsSourceButton.Click += delegate { OpenSelectedLawSource(); };
            _lawsFavoriteButton = LawsButton(DiagnosticMessageParts.AddFavoriteButton, light, dark);
            _lawsFavoriteButton.Click += delegate { RunLawsAction(ToggleSelectedLawFavoriteAsync); };
            _lawsBodyText = LawsReader();
            var detailHeader = new StackPanel();
            detailHeader.Children.Add(_lawsTitleText);
            detailHeader.Children.Add(_lawsMetaText);
            detailHeader.Children.Add(LawsRow(_lawsCopyButton, _lawsSourceButton, _lawsFavoriteButton));
            var detailCard = LawsCard(new Thickness(4), new Thickness(8));
            detailCard.Child = LawsDock(detailHeader, _lawsBodyText);

            // Equal star columns; listCard has no column set, so it stays in column 0.
            var tab = new Grid();
            tab.ColumnDefinitions.Add(new ColumnDefinition());
            tab.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(detailCard, 1);
            tab.Children.Add(listCard);
            tab.Children.Add(detailCard);
            return tab;
        }

        /// <summary>
        /// A 280-wide left column holds the books over the table of contents; the reader fills the
        /// right column.
        /// </summary>
        private UIElement BuildLawLibraryTab(Color accent, Color light, Color dark)
        {
            _lawLibraryBookList = new ListBox { BorderThickness = new Thickness(0) };
            _lawLibraryBookList.SelectionChanged += delegate { RunLawsAction(OnLawLibraryBookChangedAsync); };
            _lawLibraryTocList = new ListBox { BorderThickness = new Thickness(0) };
            // Called directly, not through RunLawsAction, so an exception from
            // GoToSelectedLawSection is not turned into a status message.
            _lawLibraryTocList.SelectionChanged += delegate { GoToSelectedLawSection(); };
            var lists = new Grid();
            lists.RowDefinitions.Add(new RowDefinition());
            // The table of contents gets 1.4 shares of the height and the books get 1. For
            // example, in 480 units of height the books get 200 and the contents get 280.
            lists.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.4, GridUnitType.Star) });
            var bookCard = LawsCard(new Thickness(4), new Thickness(6));
            bookCard.Child = LawsDock(new TextBlock { Text = "کتاب‌ها", FontWeight = FontWeights.Bold, Margin = new Thickness(4, 2, 4, 6) }, _lawLibraryBookList);
            var tocCard = LawsCard(new Thickness(4), new Thickness(6));
            tocCard.Child = LawsDock(new TextBlock { Text = "فهرست مطالب", FontWeight = FontWeights.Bold, Margin = new Thickness(4, 2, 4, 6) }, _lawLibraryTocList);
            Grid.SetRow(tocCard, 1);
            lists.Children.Add(bookCard);
            lists.Children.Add(tocCard);

            // The reader: article jump, find next / previous, copy section, refresh and source.
            _lawLibraryTitleText = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
            _lawLibraryMetaText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            _lawLibraryStatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
            _lawLibraryProgress = new ProgressBar { Height = 4, IsIndeterminate = true, Visibility = Visibility.Collapsed };
            _lawLibraryArticleText = new TextBox { Width = 90, Height = 36, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4), ToolTip = "شمارهٔ ماده" };
            // Enter jumps to the typed article, as the button does, and is marked handled.
            _lawLibraryArticleText.KeyDown += delegate(object sender, KeyEventArgs args) { if (args.Key == Key.Enter) { args.Handled = true; GoToLawArticle(); } };
            var article = LawsButton("برو به ماده", accent, Colors.White);
            article.Click += delegate { GoToLawArticle(); };
            _lawLibrarySearchText = new TextBox { Width = 180, Height = 36, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(4), ToolTip = "جستجو در متن" };
            // Enter searches forward, the same as the next button.
            _lawLibrarySearchText.KeyDown += delegate(object sender, KeyEventArgs args) { if (args.Key == Key.Enter) { args.Handled = true; FindNextInLawBook(); } };
            var next = LawsButton("بعدی", light, dark);
            next.Click += delegate { FindNextInLawBook(); };
            var previous = LawsButton("قبلی", light, dark);
            previous.Click += delegate { FindPreviousInLawBook(); };
            var copy = LawsButton("رونوشت بخش", light, dark);
            copy.Click += delegate { CopySelectedLawSection(); };
            _lawLibraryRefreshButton = LawsButton("بررسی نسخهٔ تازه", light, dark);
            _lawLibraryRefreshButton.Click += delegate { RunLawsAction(() => RefreshActiveLawBookAsync(true)); };
            _lawLibrarySourceButton = LawsButton("منبع رسمی", light, dark);
            _lawLibrarySourceButton.Click += delegate { OpenActiveLawBookSource(); };
            var header = new StackPanel();
            header.Children.Add(_lawLibraryTitleText);
            header.Children.Add(_lawLibraryMetaText);
            // Buttons in this row get LawsRow's spacing; the two text boxes keep their margin of
            // 4.
            var tools = LawsRow(_lawLibraryArticleText, article, _lawLibrarySearchText, next, previous, copy, _lawLibraryRefreshButton, _lawLibrarySourceButton);
            header.Children.Add(tools);
            header.Children.Add(_lawLibraryProgress);
            header.Children.Add(_lawLibraryStatusText);
            _lawLibraryBodyText = LawsReader();
            var readerCard = LawsCard(new Thickness(4), new Thickness(8));
            readerCard.Child = LawsDock(header, _lawLibraryBodyText);

            var tab = new Grid();
            tab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
            tab.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(readerCard, 1);
            tab.Children.Add(lists);
            tab.Children.Add(readerCard);
            return tab;
        }

        /// <summary>Runs one of the page's handlers from a control event and shows its failure in the status line.</summary>
        private async void RunLawsAction(Func<Task> action)
        {
            try { await action(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetLawsStatus(CleanLawError(ex.Message), true); }
        }

        private void CopySelectedLawText()
        {
            // An empty or whitespace-only text returns without touching the clipboard or the
            // status line.
            if (string.IsNullOrWhiteSpace(_lawsBodyText.Text)) return;
            Clipboard.SetText(_lawsBodyText.Text);
            SetLawsStatus("متن قانون رونوشت شد.", false);
        }

        /// <summary>
        /// Lists the catalog's books (Data/MetadataBooks.json) by category and order; the parts of
        /// an opened collection follow it.
        /// </summary>
        private void ShowLawLibraryBooks(LawBookDefinition openCollection)
        {
            // An empty catalog stands in when none is loaded, so the list is simply empty.
            var catalog = _lawLibraryCatalog ?? new LawLibraryCatalog();
            // Looks up the book's category by Id, and the first match wins. A book whose
            // CategoryId matches no category gets int.MaxValue. With categories A (order 1) and B
            // (order 2), books in B, A and an unknown category sort as A, B, unknown.
            Func<LawBookDefinition, int> categoryOrder = book => catalog.Categories.Where(x => x.Id == book.CategoryId).Select(x => x.DisplayOrder).DefaultIfEmpty(int.MaxValue).First();
            var books = new List<LawBookDefinition>();
            // Only top-level books, those with no ParentLocalId, are listed. Books in the same
            // category are ordered by their own DisplayOrder.
            foreach (var book in catalog.Books.Where(x => string.IsNullOrWhiteSpace(x.ParentLocalId)).OrderBy(categoryOrder).ThenBy(x => x.DisplayOrder))
            {
                books.Add(book);
                // The open collection is matched by LocalId, and its direct parts are inserted
                // right after it in their DisplayOrder. Parts of parts are never listed.
                if (openCollection != null && book.LocalId == openCollection.LocalId)
                    books.AddRange(catalog.Books.Where(x => x.ParentLocalId == book.LocalId).OrderBy(x => x.DisplayOrder));
            }
            // Remembered so that OpenLawCollection can tell whether this collection's parts are
            // already listed.
            _lawLibraryOpenCollection = openCollection;
            // A new list is built on every call, so assigning it replaces all the items in the
            // list box.
            _lawLibraryBookList.ItemsSource = books;
        }

        /// <summary>A collection opens as a list: its parts are listed under it, each one a book of its own.</summary>
        private void OpenLawCollection(LawBookDefinition book)
        {
            // Counts only the direct parts, those whose ParentLocalId equals the collection's
            // LocalId.
            int parts = (_lawLibraryCatalog ?? new LawLibraryCatalog()).Books.Count(x => x.ParentLocalId == book.LocalId);
            // Zero parts shows a message with the error flag set to true. Otherwise the count is
            // formatted with NumberStringFormats.GroupedInteger, for example 3 gives "3" followed
            // by the message text.
            SetLawLibraryStatus(parts == 0 ? "این مجموعه هنوز بخشی در فهرست کتابخانه ندارد." : parts.ToString(NumberStringFormats.GroupedInteger) + " بخش این مجموعه زیر آن فهرست شد.", parts == 0);
            // Compared by reference, unlike the LocalId match in ShowLawLibraryBooks. A same-id
            // definition from a reloaded catalog is a different object, so it still rebuilds the
            // list.
            if (!ReferenceEquals(_lawLibraryOpenCollection, book)) ShowLawLibraryBooks(book);
        }

        /// <summary>
        /// Returns null for a null book and for a SourceUrl that is not an absolute URI, which
        /// includes null, empty and relative strings.
        /// </summary>
        private static Uri SafeLawSourceUri(LawBookDefinition book)
        {
            Uri uri;
            return book != null && Uri.TryCreate(book.SourceUrl, UriKind.Absolute, out uri) ? uri : null;
        }

        /// <summary>
        /// Plural labels for the document-type keys. Any other key, including null, gets the
        /// generic label.
        /// </summary>
        private static string GetLawDocumentTypePlural(string type)
        {
            switch (type)
            {
                case "laws": return "قوانین";
                case "regulations": return "مقررات";
                case "directives": return "دستورالعمل‌ها";
                case "orders": return "دستورها";
                case "resolutions": return "مصوبات";
                default: return "اسناد";
            }
        }

        /// <summary>
        /// Singular labels for the same keys as the plural mapping, with the same generic fallback
        /// for null or unknown keys.
        /// </summary>
        private static string GetLawDocumentTypeSingular(string type)
        {
            switch (type)
            {
                case "laws": return "قانون";
                case "regulations": return "مقرره";
                case "directives": return "دستورالعمل";
                case "orders": return "دستور";
                case "resolutions": return "مصوبه";
                default: return "سند";
            }
        }

        /// <summary>
        /// The index keeps each sync scope under the sync's own key (MainWindow.LawIndexSync.cs); the
        /// site's list is asked for by the document type the scope stands for.
        /// </summary>
        private static string LawSiteScopeKey(string scopeKey)
        {
            // Keys outside the four mapped ones come back unchanged, so a scope already named the
            // site's way passes through; a null key returns null.
            switch (scopeKey)
            {
                case "laws": return "Law";
                case "domestic": return "Regulation";
                case "all": return "UnificationOfProcedureVote";
                case "opinions": return "AdvisoryOpinion";
                default: return scopeKey;
            }
        }

        private static ComboBox LawsChoice(params string[] items)
        {
            // Height 36 matches the text boxes in the bar. The items are the given labels, and the
            // first one starts selected.
            return new ComboBox { Height = 36, MinWidth = 130, Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center, ItemsSource = items, SelectedIndex = 0 };
        }

        private static TextBox LawsReader()
        {
            // The same read-only wrapping box serves both readers. Its text can still be selected
            // and copied by hand, and it scrolls vertically only when needed.
            return new TextBox
            {
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                BorderThickness = new Thickness(0),
                FontSize = 14,
                Margin = new Thickness(0, 6, 0, 0)
            };
        }

        private static WrapPanel LawsRow(params FrameworkElement[] elements)
        {
            // Buttons get 6 units of right spacing that replaces their margin; other elements keep
            // their own margin.
            var row = new WrapPanel { Margin = new Thickness(0, 2, 0, 2) };
            foreach (var element in elements)
            {
                if (element is Button) element.Margin = new Thickness(0, 2, 6, 2);
                row.Children.Add(element);
            }
            return row;
        }

        private static DockPanel LawsDock(UIElement top, UIElement fill)
        {
            var dock = new DockPanel();
            // The first child is docked to the top. The second child, added last, fills the rest
            // because LastChildFill defaults to true, so the order of the Add calls matters.
            DockPanel.SetDock(top, Dock.Top);
            dock.Children.Add(top);
            dock.Children.Add(fill);
            return dock;
        }
    }
}
