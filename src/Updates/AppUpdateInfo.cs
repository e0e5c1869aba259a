namespace talrorix.Updates
{
    // اطلاعات آخرین نسخه نرم‌افزار برای پنجره به‌روزرسانی
    public class AppUpdateInfo
    {
        public string LatestVersion { get; set; }
        public string ReleaseNotes { get; set; }
    }
}
