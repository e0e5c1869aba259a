/*
 * Keeps the fixed Persian messages of the recorded-files and gallery screens as const strings of
 * the shared partial Strings class, so their text is compiled into every place that reads them.
 */
namespace talrorix
{
    /// <summary>Plain texts of the recorded-files and gallery screens.</summary>
    internal static partial class Strings
    {
        public const string ArchiveRemoteReadOnly = "در نمای بایگانی دستگاه اصلی، فایل‌های ضبط‌شده و پوشه‌ها فقط روی همان دستگاه باز می‌شوند.";
        public const string ArchivePermissionRead = "دیدن فایل‌های ضبط‌شده به مجوز خواندن بایگانی نیاز دارد.";
        public const string ArchiveSessionNotOpen = "نشست امن بایگانی باز نیست.";
        public const string Searching = "در حال جست‌وجو...";
        public const string ArchiveSaveSucceeded = "پیوست در مخزن امن بایگانی ذخیره شد.";
        public const string ArchiveViewerPdf = "برای PDF پیش‌نمایش تصویری ساخته نمی‌شود.";
    }
}
