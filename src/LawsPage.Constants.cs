/*
 * Collects the fixed strings of the laws page: status and caption fragments that callers join with
 * counts and names, log stage names, command-line switches, the query keys and script pieces that
 * fill the site's search form in the embedded browser, number and date formats, and the names of
 * local data folders. Apart from two tiny script builders, nothing here has behaviour. Callers
 * concatenate the fragments as they are, so each fragment carries its own leading or trailing
 * spaces, separators and quote marks, and must keep them.
 */
namespace talrorix
{
    /// <summary>
    /// Fragments of the laws page's status texts, list captions, index report and log lines; the
    /// callers join them with the values around them.
    /// </summary>
    internal static class DiagnosticMessageParts
    {
        /// <summary>
        /// Colon ends with a space and Arrow is padded on both sides, so callers concatenate them
        /// without adding spaces of their own.
        /// </summary>
        public const string Colon = ": ";
        public const string Arrow = " → ";
        // Dates are normalized by dropping this separator (1399/05/12 -> 13990512) so they sort as
        // text; counts read "2/4" with it.
        public const string Of = "/";
        public const string UnknownError = "خطای نامشخص";
        public const string UnavailableDiagnosticValue = "نامشخص";
        public const string LawTimeUnavailable = "ثبت نشده";
        /// <summary>
        /// TimedOut and Seconds go around a number: the step's name, then TimedOut, then the count
        /// of seconds, then Seconds, which completes the sentence.
        /// </summary>
        public const string TimedOut = " در ";
        public const string Seconds = " ثانیه پاسخ نداد.";

        /// <summary>
        /// Texts for the embedded browser: its thread rule, creation and ready states, window
        /// title, show and hide buttons, and the steps whose failures are reported.
        /// </summary>
        public const string WebViewCreationThreadAccessError = "مرورگر داخلی فقط از رشتهٔ رابط کاربری ساخته می‌شود.";
        public const string CreatingBrowserUi = "ساخت مرورگر داخلی قوانین";
        public const string BrowserUiReadyDetail = "مرورگر داخلی قوانین آماده است.";
        public const string BrowserWindowTitle = "مرورگر قوانین";
        public const string BrowserUnavailable = "مرورگر داخلی هنوز ساخته نشده است؛ پس از نخستین دریافت از راه مرورگر در دسترس است.";
        public const string ShowBrowserButton = "نمایش مرورگر";
        public const string HideBrowserButton = "پنهان کردن مرورگر";
        public const string InitializeWebView = "راه‌اندازی WebView2";
        public const string QueryTitle = "خواندن عنوان صفحه";
        public const string QueryHtml = "خواندن HTML صفحه";
        /// <summary>
        /// Log key prefixes. Every prefix after the first starts with a space, so several of them
        /// append to one line as key=value pairs.
        /// </summary>
        public const string RequestPrefix = "request=";
        public const string TitlePrefix = " title=";
        public const string DiagnosticFilePrefix = " file=";

        /// <summary>
        /// Page, AttemptPrefix, AfterAttemptsScope and RemotePageReadFailed build the message for a
        /// page that failed after three attempts in a named section. The opening guillemet ends one
        /// fragment and the closing one starts the next.
        /// </summary>
        public const string Page = "صفحهٔ ";
        public const string AttemptPrefix = "، تلاش ";
        public const string AfterAttemptsScope = " پس از سه تلاش در بخش «";
        public const string RemotePageReadFailed = "» از سایت خوانده نشد.";
        /// <summary>
        /// Key prefixes for the CATALOG_PAGE_RETRY log line, written in the same key=value style as
        /// the request prefixes.
        /// </summary>
        public const string TypePrefix = "type=";
        public const string PagePrefix = " page=";
        public const string AttemptWord = " attempt=";

        /// <summary>
        /// ResultsForQueryPrefix opens a guillemet that QuerySuffix closes, with the query between
        /// them. The scope follows: AllLawTypes, or InCurrentlyShownType followed by a type name.
        /// </summary>
        public const string ResultsForQueryPrefix = "نتیجهٔ جستجو برای «";
        public const string QuerySuffix = "» ";
        public const string AllLawTypes = "در همهٔ انواع";
        public const string InCurrentlyShownType = "در ";
        public const string LocalLawIndexSearching = "در حال جستجو در نمایهٔ محلی...";
        /// <summary>
        /// Count fragments placed between numbers: the total found in the index, the number shown,
        /// and the elapsed time, which ends with MillisecondsSuffix.
        /// </summary>
        public const string LocalSearchResultsMiddle = " نتیجه در نمایهٔ محلی · نمایش ";
        public const string UnitShownInPage = " مورد · جستجو در ";
        public const string ResultsReadFrom = " مورد · خوانده از نمایهٔ محلی در ";
        public const string MillisecondsSuffix = " میلی‌ثانیه";
        public const string NoMatchingLawsInLocalIndex = "موردی در نمایهٔ محلی پیدا نشد؛ برای کامل شدن نمایه، همگام‌سازی را اجرا کنید.";
        public const string LawsReadFromLocalIndex = "نتایج از نمایهٔ محلی خوانده شد.";
        public const string LocalLawIndexReadError = "خواندن نمایهٔ محلی ناموفق بود: ";
        public const string LocalIndexUnavailable = "نمایهٔ محلی در دسترس نیست.";
        /// <summary>
        /// Key prefixes of the LOCAL_SEARCH log line; the read and search times are given in
        /// milliseconds.
        /// </summary>
        public const string QueryPrefix = "query=";
        public const string ReadPrefix = " read_ms=";
        public const string SearchPrefix = " search_ms=";
        public const string TotalPrefix = " total=";
        public const string ItemsPrefix = " items=";
        /// <summary>
        /// Prefixes for counts and timings logged when the index is made ready, and for the ids of
        /// records that failed to open.
        /// </summary>
        public const string ImportedLegacyCount = "legacy_imported=";
        public const string ReadyPrefix = "ready_ms=";
        public const string UniquePrefix = " unique=";
        public const string RecordFailedIdsPrefix = "ids=";

        /// <summary>
        /// Button captions, confirmations and the error prefix for adding or removing favorites,
        /// plus the titles and empty text of the user's two lists.
        /// </summary>
        public const string AddFavoriteButton = "افزودن به برگزیده‌ها";
        public const string RemoveFavoriteButton = "حذف از برگزیده‌ها";
        public const string LawAddedToFavorites = "به برگزیده‌ها افزوده شد.";
        public const string LawRemovedFromFavorites = "از برگزیده‌ها برداشته شد.";
        public const string LawFavoriteStateChangeError = "تغییر برگزیده انجام نشد: ";
        public const string FavoritesTitle = "برگزیده‌ها";
        public const string RecentlyViewedTitle = "دیده‌شده‌های اخیر";
        public const string NoLawsInThisListYet = "هنوز موردی در این فهرست نیست.";
        public const string UserListReadFromLocalIndex = "فهرست از نمایهٔ محلی خوانده شد.";

        /// <summary>
        /// Pieces of the index summary and report. Those starting with a middle dot join items on
        /// one status line; those with a vertical bar join fields of one report line.
        /// </summary>
        public const string UniqueLawsSuffix = " سند یکتا در نمایهٔ محلی";
        public const string AuditCompleteMiddle = " · بررسی کامل ";
        public const string LawTypesCompleteSuffix = " نوع سند";
        public const string TopicsPrefix = "موضوع‌ها: ";
        public const string DocumentsWithApproverPrefix = " · دارای مرجع تصویب: ";
        public const string DocumentsWithTypePrefix = " · دارای نوع تأییدشده: ";
        public const string GeneratedAtPrefix = "زمان تهیه: ";
        public const string UniqueDocumentsPrefix = "اسناد یکتا: ";
        public const string ReportDocumentsWithApproverPrefix = "دارای مرجع تصویب: ";
        public const string ReportDocumentsWithTypePrefix = " | دارای نوع تأییدشده: ";
        public const string ReportTopicsPrefix = " | موضوع‌ها: ";
        /// <summary>
        /// Per-scope report fields: unique count, the count the site reported, pages, completeness,
        /// failed pages and the last error, each led by its separator.
        /// </summary>
        public const string ScopeUnique = " - یکتا: ";
        public const string ScopeReported = " | اعلام‌شدهٔ سایت: ";
        public const string ScopePages = " | صفحه‌ها: ";
        public const string ScopeComplete = " | کامل: ";
        public const string ScopeFailedPages = " | صفحه‌های ناموفق: ";
        public const string ScopeLastError = " | آخرین خطا: ";
        public const string DatabaseFilePrefix = "پایگاه داده: ";
    }

    /// <summary>Stage names of the laws log (LawDiagnostics) and the index sync's command-line arguments.</summary>
    internal static class DiagnosticCategories
    {
        /// <summary>
        /// Command-line switches that run the index sync; the pages variant carries its value after
        /// the equals sign.
        /// </summary>
        public const string LawSyncArgument = "--sync-laws";
        public const string LawSyncPagesArgumentPrefix = "--sync-laws-pages=";
        /// <summary>
        /// Upper-case stage tokens written to the laws log; names ending in FAILED mark the failing
        /// side of a stage.
        /// </summary>
        public const string BrowserUiCreation = "BROWSER_UI_CREATE";
        public const string BrowserUiReady = "BROWSER_UI_READY";
        public const string BrowserUiDisposeFailed = "BROWSER_UI_DISPOSE_FAILED";
        public const string WebViewDisposeFailed = "WEBVIEW_DISPOSE_FAILED";
        public const string LawServiceDisposeFailed = "LAW_SERVICE_DISPOSE_FAILED";
        public const string DiagnosticCaptureFailed = "DIAGNOSTIC_CAPTURE_FAILED";
        public const string DiagnosticSaved = "DIAGNOSTIC_SAVED";
        public const string CatalogImport = "CATALOG_IMPORT";
        public const string CatalogInitialized = "CATALOG_INITIALIZED";
        public const string CatalogInitializeFailed = "CATALOG_INITIALIZE_FAILED";
        public const string CatalogPageRetry = "CATALOG_PAGE_RETRY";
        public const string LocalSearch = "LOCAL_SEARCH";
        public const string ViewRecordFailed = "VIEW_RECORD_FAILED";
    }

    /// <summary>Query keys of the site's search address (QavaninService.BuildSearchUri) that fill its search form.</summary>
    internal static class WebDomNames
    {
        /// <summary>
        /// Each key is both a query parameter of the search address and the name attribute of a
        /// form field. The script below looks fields up by these names, so a key must equal the
        /// name the site's form uses.
        /// </summary>
        public const string SearchFormTerm = "fText";
        public const string SearchFormLaw = "qanonGheyr";
        public const string SearchFormRegulation = "qanonMamen";
        public const string SearchFormVote = "daneshWahdatRoye";
        public const string SearchFormOpinion = "nazarMashverati";
        /// <summary>
        /// These two keys differ only in letter case; each is set as its own checkbox name.
        /// </summary>
        public const string SearchFormExtraFilter1 = "Tsearch";
        public const string SearchFormExtraFilter2 = "tsearch";
        public const string SearchFormShowApprover = "tedadNamayesh";
        public const string SearchFormYear = "dateSrc";
        public const string SearchFormOnlyTheses = "isGozideh";
        public const string SearchFormOnlyAmended = "searchFilter";
    }

    internal static class WebElementNames
    {
        /// <summary>The value a checked search filter carries in the address and the form.</summary>
        public const string CheckedFilterValue = "true";
    }

    /// <summary>
    /// The script that fills the site's search form from the search address and submits it; it
    /// evaluates to true once submitted, false when the page has no form. Between the parts the
    /// caller puts the term, each filter's state (CheckedFilterValue or "unchecked") and the plain
    /// field values.
    /// </summary>
    internal static class LawsSearchFormScriptParts
    {
        /// <summary>
        /// Finds the form whose action contains Search, else the page's first form, and evaluates
        /// to false when neither exists. v sets the value of the named field that is not a
        /// checkbox. c checks every checkbox of that name only when the state passed equals
        /// CheckedFilterValue, so any other state, such as unchecked, clears them. The part ends
        /// inside v('fText', and no quote follows, so the caller appends the term as a ready script
        /// literal.
        /// </summary>
        public const string Start = "(function(){var f=document.querySelector('form[action*=\"Search\"]')||document.forms[0];if(!f)return false;"
            + "function v(n,x){var e=f.querySelector('[name=\"'+n+'\"]:not([type=checkbox])');if(e)e.value=x;}"
            + "function c(n,x){var l=f.querySelectorAll('input[type=checkbox][name=\"'+n+'\"]');for(var i=0;i<l.length;i++)l[i].checked=(x==='" + WebElementNames.CheckedFilterValue + "');}"
            + "v('" + WebDomNames.SearchFormTerm + "',";
        /// <summary>
        /// Each After part closes the previous call and opens the next one. A state passed to c
        /// sits between the single quotes that the parts supply.
        /// </summary>
        public const string AfterTerm = ");c('" + WebDomNames.SearchFormLaw + "','";
        public const string AfterLawState = "');c('" + WebDomNames.SearchFormRegulation + "','";
        public const string AfterRegulationState = "');c('" + WebDomNames.SearchFormVote + "','";
        public const string AfterVoteState = "');c('" + WebDomNames.SearchFormOpinion + "','";
        public const string AfterOpinionState = "');c('" + WebDomNames.SearchFormExtraFilter1 + "','";
        public const string AfterExtraFilter1State = "');c('" + WebDomNames.SearchFormExtraFilter2 + "','";
        /// <summary>
        /// From here on the fields are set with v, and no quotes surround the inserted value, so
        /// the show-approver, year, theses and amended values must already be script literals.
        /// </summary>
        public const string AfterExtraFilter2State = "');v('" + WebDomNames.SearchFormShowApprover + "',";
        public const string AfterShowApprover = ");v('" + WebDomNames.SearchFormYear + "',";
        public const string AfterYear = ");v('" + WebDomNames.SearchFormOnlyTheses + "',";
        public const string AfterOnlyTheses = ");v('" + WebDomNames.SearchFormOnlyAmended + "',";
        /// <summary>
        /// Uses requestSubmit, which runs the form's submit handlers and validation, where the
        /// engine has it, and otherwise falls back to submit. Either way the script then evaluates
        /// to true.
        /// </summary>
        public const string End = ");if(f.requestSubmit)f.requestSubmit();else f.submit();return true;})()";
    }

    internal static class WebTextTokens
    {
        /// <summary>A space as a form-encoded query writes it, and the space it stands for.</summary>
        public const string FormUrlSpace = "+";
        public const string Space = " ";
    }

    internal static class NumberStringFormats
    {
        /// <summary>
        /// N0 groups thousands and drops decimals; for example, 12345 becomes 12,345 under the
        /// invariant culture.
        /// </summary>
        public const string GroupedInteger = "N0";
        public const string TwoDecimals = "0.00";
        /// <summary>
        /// In a .NET custom format, the slash is the culture's date separator, so these layouts
        /// give literal slashes only when used with the invariant culture. The cache layout leaves
        /// out seconds.
        /// </summary>
        public const string InvariantLawDateTime = "yyyy/MM/dd HH:mm:ss";
        public const string LawCacheTime = "yyyy/MM/dd HH:mm";
    }

    /// <summary>Marks of a year range left open in a date, dropped when dates are compared.</summary>
    internal static class YearSelectionTokens
    {
        /// <summary>
        /// Both the bare dash and the dash with spaces are listed, so either spelling is removed.
        /// </summary>
        public const string AllYearsMinus = "-";
        public const string AllYearsMinusSpaced = " - ";
    }

    /// <summary>Folders and files under the user's local application data (the index: Talrorix/laws/index.sqlite, LawIndexStore).</summary>
    internal static class AppDataPaths
    {
        /// <summary>
        /// The index sits in the Talrorix folder, under laws, as index.sqlite. The two profile
        /// names keep the page's browser and the command-line sync in separate browser profiles.
        /// </summary>
        public const string RootFolderName = "Talrorix";
        public const string DataFolderName = "laws";
        public const string LawIndexDatabaseFileName = "index.sqlite";
        public const string RuntimeFolderName = "WebView2";
        public const string MainLawsBrowserProfileFolderName = "laws-browser";
        public const string LawSyncCliProfileFolderName = "laws-sync-cli";
    }

    /// <summary>Keys of the window resources (MainWindow.xaml) that the laws page looks up.</summary>
    internal static class ResourceNames
    {
        /// <summary>
        /// Keys of a font and two brushes; the lookup fails if the window's resources lack a key.
        /// </summary>
        public const string IranSansMedium = "IranSansMedium";
        public const string Surface = "Surface";
        public const string SurfaceBorder = "SurfaceBorder";
    }

    /// <summary>
    /// Script expressions that the browser evaluates; each result is what the caller reads back,
    /// the page title or the full HTML markup.
    /// </summary>
    internal static class WebScriptBuilder
    {
        public static string BuildDocumentTitleQueryScript() { return "document.title"; }
        public static string BuildDocumentOuterHtmlQueryScript() { return "document.documentElement.outerHTML"; }
    }

    /// <summary>
    /// Kept as a string so that the property is looked up by name at run time, not bound when
    /// compiling.
    /// </summary>
    internal static class WebApiNames
    {
        /// <summary>CoreWebView2NavigationCompletedEventArgs.HttpStatusCode, missing from older runtimes.</summary>
        public const string HttpStatusCodePropertyName = "HttpStatusCode";
    }
}
