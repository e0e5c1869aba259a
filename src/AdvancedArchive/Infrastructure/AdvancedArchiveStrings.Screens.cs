namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>The archive screens' texts, the workspace template's resource key and the preview claim.</summary>
    public static partial class AdvancedArchiveStrings
    {
        public const string ArchivePreviewResource = "AdvancedArchiveWorkspaceTemplate";
        // A server claim; an adaa_ key, so it survives the lease claims filter.
        public const string SecurePreview = "adaa_secure_preview";
        public const string RemoteArchiveView = "نمای فقط‌خواندنی بایگانی دستگاه اصلی";
        public const string ArchiveLanHostUnavailable = "صندوق شبکهٔ محلی این دستگاه تنظیم نشده است؛ بایگانی دستگاه اصلی در دسترس نیست.";
        public const string RemoteArchiveReady = "فهرست اسناد از بایگانی دستگاه اصلی دریافت شد.";
        public const string RemoteArchivePreview = "پیش‌نمایش از بایگانی دستگاه اصلی.";
        public const string PermissionDenied = "برای این حساب، دسترسی به بایگانی پیشرفته فعال نیست.";
        public const string AccessRequired = "ورود به بایگانی پیشرفته به حساب واردشده و اشتراک فعال نیاز دارد.";
        public const string AccessGranted = "دسترسی به بایگانی پیشرفته تأیید شد.";
        public const string WorkspaceLoadFailed = "صفحهٔ بایگانی پیشرفته بارگذاری نشد.";
    }
}
