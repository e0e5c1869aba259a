/*
 * Shows update progress in a WPF window that the caller drives through method calls and listens to
 * through four events. The caller fills in the version and notes text, sets the progress bar and
 * status line, and chooses which of the four buttons are visible. Each button click only raises
 * its matching event, so the decision to update, skip, retry or exit is left to the subscribers.
 */
using System;
using System.Windows;

namespace talrorix.Updates
{
    public partial class UpdateProgressWindow : Window
    {
        public event EventHandler UpdateRequested;
        public event EventHandler SkipRequested;
        public event EventHandler RetryRequested;
        public event EventHandler ExitRequested;

        public UpdateProgressWindow()
        {
            InitializeComponent();
        }

        public void SetUpdateInfo(AppUpdateInfo info, string currentVersion)
        {
            // If info is null or its version is blank, "?" is shown in its place.
            string latest = info != null ? info.LatestVersion : "?";
            TxtVersion.Text = "نسخه فعلی: " + (currentVersion ?? "?") + " | نسخه جدید: " + (string.IsNullOrWhiteSpace(latest) ? "?" : latest);
            TxtNotes.Text = info != null && !string.IsNullOrWhiteSpace(info.ReleaseNotes) ? info.ReleaseNotes : "برای ادامه، روی دکمه به‌روزرسانی کلیک کنید.";
        }

        public void SetTitleText(string title)
        {
            TxtTitle.Text = title ?? "به‌روزرسانی مهزارالمان";
        }

        public void SetProgress(int percent, string status, bool indeterminate, bool isError)
        {
            // Clamps percent to 0..100, so 150 shows as 100% and -5 shows as 0%.
            if (percent < 0) percent = 0;
            if (percent > 100) percent = 100;
            Progress.IsIndeterminate = indeterminate;
            Progress.Value = percent;
            // In indeterminate mode the text shows an ellipsis, but Value is still set to the
            // clamped percent.
            TxtPercent.Text = indeterminate ? "…" : (percent + "%");
            TxtStatus.Text = NormalizeRtlStatus(status);
            TxtStatus.Foreground = isError
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
        }

        /// <summary>
        /// Returns empty for null or blank input and replaces "..." with a single ellipsis
        /// character. A leading ellipsis is moved to the end, so "...Downloading" becomes
        /// "Downloading…". Text without a leading ellipsis is only trimmed.
        /// </summary>
        private static string NormalizeRtlStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return "";
            status = status.Trim().Replace("...", "…");
            if (!status.StartsWith("…")) return status;
            // TrimEnd strips any trailing ellipses and spaces, so exactly one ellipsis is
            // appended.
            return status.Substring(1).TrimStart().TrimEnd('…', ' ') + "…";
        }

        public void SetButtons(bool update, bool skip, bool retry, bool exit)
        {
            BtnUpdateNow.Visibility = update ? Visibility.Visible : Visibility.Collapsed;
            BtnSkip.Visibility = skip ? Visibility.Visible : Visibility.Collapsed;
            BtnRetry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
            BtnExit.Visibility = exit ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            // With no subscriber, the click does nothing.
            if (UpdateRequested != null) UpdateRequested(this, EventArgs.Empty);
        }

        private void BtnSkip_Click(object sender, RoutedEventArgs e)
        {
            if (SkipRequested != null) SkipRequested(this, EventArgs.Empty);
        }

        private void BtnRetry_Click(object sender, RoutedEventArgs e)
        {
            if (RetryRequested != null) RetryRequested(this, EventArgs.Empty);
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            if (ExitRequested != null) ExitRequested(this, EventArgs.Empty);
        }
    }
}
