/*
 * Builds and runs a modal window that scans pages from a scanner for one archive row, lets the
 * user classify them, and saves them together into that row's folder. When the window loads it
 * lists scanners on a separate STA thread through RunDailyWiaStaAsync. Each scan adds the acquired
 * file path to the shared pending list and shows a preview. Save checks the kind and role,
 * re-checks the target, and passes pending to SaveDailyScanPages. The closures share pending and
 * the scanning flag, which the Closing handler reads to block closing during a scan and to delete
 * pages that were never saved.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
namespace talrorix
{
    public partial class MainWindow
    {
                /// <summary>
                /// documentId and folder are kept as given and compared again at save time against
                /// a fresh verification of row. This blocks the save if the target changed while
                /// the dialog was open.
                /// </summary>
                private void ShowDailyScanWindow(ArchiveLogRow row, string documentId, string folder)
        {
            // A null code becomes an empty string before digit conversion. The result selects the
            // kind and role lists offered below.
            var documentCode = ConvertToEnglishDigits(row.DocumentCode ?? "");
            var window = CreateDailyScanWindowShell("Ø§Ø³Ú©Ù†"+Environment.NewLine+"Ø§ØªÙˆÙ…Ø§Ø³ÛŒÙˆÙ† Ù…Ù‡Ø²Ø§Ø±Ù…Ù†", 650, 590);
            var shell = new DockPanel { Margin = new Thickness(22) };
            ApplyDailyScanWindowContent(window, shell);
            var header = new DockPanel { LastChildFill = true };
            // The header is added first with Dock.Top so it claims the top edge before the
            // bottom-docked parts.
            DockPanel.SetDock(header, Dock.Top);
            shell.Children.Add(header);
            var close = CreateDailyScanButton("Ù„ØºÙˆ", false);
            close.MinWidth = 42;
            close.HorizontalAlignment = HorizontalAlignment.Left;
            // Closing through this button still runs the Closing handler, so the scan-in-progress
            // and unsaved-pages checks apply. The button is also disabled while scanning.
            close.Click += (s, e) => window.Close();
            DockPanel.SetDock(close, Dock.Left);
            header.Children.Add(close);
            header.Children.Add(CreateDailyScanText(
                "Ø³Ù†Ø¯ Ø§ÛŒÙ† Ø¨ÛŒÙ…Ø§Ø± Ø±Ø§ Ø§Ø³Ú©Ù† Ú©Ù†ÛŒØ¯. " +
                (row.SerialText ?? "-") + " - " + row.DocumentTitle,
                17, true));
            
            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The bottom-docked panels are added before the ScrollViewer so that the ScrollViewer,
            // as the last child, fills the space left between header and buttons.
            DockPanel.SetDock(buttonPanel, Dock.Bottom);
            shell.Children.Add(buttonPanel);

            var searchDetail = CreateDailyScanText("", 12, false);
            DockPanel.SetDock(searchDetail, Dock.Bottom);
            shell.Children.Add(searchDetail);



            var content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            shell.Children.Add(content);
            var panel = new StackPanel { Margin = new Thickness(4, 12, 4, 8) };
            content.Content = panel;
            var status = CreateDailyScanText(
                "Ø¯Ø± ØµÙˆØ±Øª Ù†ÛŒØ§Ø² Ø§Ø³Ù†Ø§Ø¯ Ø±Ø§ Ø¯Ø± Ù†Ø§Ù… Ø¨ÛŒÙ…Ø§Ø± Ø­Ø°Ù ÛŒØ§ Ø±Ù…Ø²Ø¯Ù‡ÛŒ Ú©Ù†ÛŒØ¯.",
                13, false);
            panel.Children.Add(status);

            // Stays collapsed until a scan starts. After a failed scan it is hidden again, and
            // after a successful one it stays visible showing 100.
            var progressPanel = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(3, 4, 3, 12) };
            var progressText = CreateDailyScanText("Ø§Ø³Ú©Ù† Û° Ø¯Ø±ØµØ¯", 12, true);
            progressPanel.Children.Add(progressText);
            var scanProgress = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = 1,
                Height = 13,
                Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Foreground = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                BorderThickness = new Thickness(0)
            };
            progressPanel.Children.Add(scanProgress);
            panel.Children.Add(progressPanel);
            // Shared by scanAction and the timer. It holds MinValue only until the first scan, and
            // the timer is started only after scanAction sets it.
            var scanStarted = DateTime.MinValue;
            var progressTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(160) };
            progressTimer.Tick += (s, e) =>
            {
                // The estimate rises quickly and then levels off toward 90 without reaching it. At
                // 0 s it is 1, at 13 s it is 1 + 89 × 0.632 ≈ 57.3, and at 26 s it is ≈ 78.0.
                double elapsed = Math.Max(0, (DateTime.UtcNow - scanStarted).TotalSeconds);
                double estimate = 1 + 89 * (1 - Math.Exp(-elapsed / 13.0));
                // Math.Max keeps the bar from moving backwards, and Math.Min caps it at 90, so 100
                // appears only when scanAction reports completion.
                scanProgress.Value = Math.Max(scanProgress.Value, Math.Min(90, estimate));
                // The value is floored to a whole number, and ToFaDigits converts it before
                // display.
                progressText.Text = "Ø§Ø³Ú©Ù† " + ToFaDigits(((int)Math.Floor(scanProgress.Value)).ToString(CultureInfo.InvariantCulture)) + " Ø¯Ø±ØµØ¯";
            };

            var scannerChoice = new ComboBox { Height = 36, Margin = new Thickness(3, 5, 3, 8), ToolTip = "Ø¯Ø³ØªÚ¯Ø§Ù‡ Ø§Ø³Ú©Ù†" };
            panel.Children.Add(scannerChoice);
            var scan = CreateDailyScanButton("Ø§Ø³Ú©Ù† Ø³Ù†Ø¯ Ø¨Ø¹Ø¯ÛŒ Ø§Ø² Ø¯Ø³ØªÚ¯Ø§Ù‡", true);
            // Stays disabled until the Loaded handler finds at least one device.
            scan.HorizontalAlignment = HorizontalAlignment.Right; scan.IsEnabled = false; panel.Children.Add(scan);
            // The classification area stays hidden until the first page image arrives, and it is
            // hidden again after a successful save.
            var categorize = new StackPanel { Visibility = Visibility.Collapsed };
            panel.Children.Add(categorize);
            var previewCount = CreateDailyScanText("", 12, true); categorize.Children.Add(previewCount);
            var pagePreview = new Image { MaxHeight = 175, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, Visibility = Visibility.Collapsed, Margin = new Thickness(6) };
            categorize.Children.Add(pagePreview);
            categorize.Children.Add(CreateDailyScanText("Ù†ÙˆØ¹ Ø³Ù†Ø¯", 14, true));
            var kindSelector = new ComboBox { Height = 37, Margin = new Thickness(3, 4, 3, 10), ItemsSource = DailyScanKinds(documentCode), SelectedIndex = 0 };
            categorize.Children.Add(kindSelector);
            var customKind = new TextBox { Height = 34, Margin = new Thickness(3, 2, 3, 10), Visibility = Visibility.Collapsed };
            // The free-text kind box appears only when the selected item equals DailyScanCustom by
            // ordinal comparison. Save then reads the kind from this box.
            kindSelector.SelectionChanged += (s, e) => customKind.Visibility = string.Equals(kindSelector.SelectedItem as string, DailyScanCustom, StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
            categorize.Children.Add(customKind);
            categorize.Children.Add(CreateDailyScanText("Ù†Ø³Ø¨Øª Ø³Ù†Ø¯ Ø¨Ø§ Ø¨ÛŒÙ…Ø§Ø±", 14, true));
            var roleWrap = new StackPanel { Orientation = Orientation.Horizontal }; categorize.Children.Add(roleWrap);
            var roleRadios = new List<RadioButton>();
            var other = new CheckBox { Content = "Ø³Ø§ÛŒØ±", Margin = new Thickness(10, 10, 10, 8), VerticalAlignment = VerticalAlignment.Center };
            // Roles are radios in one group, plus the separate other checkbox. Checking any radio
            // clears other, and checking other clears every radio, so at most one source of role
            // is active.
            foreach (var role in DailyScanRoles(documentCode))
            {
                var radio = new RadioButton { Content = role, GroupName = "DailyScanRole", Margin = new Thickness(10, 10, 10, 8) };
                radio.Checked += (s, e) => other.IsChecked = false;
                roleWrap.Children.Add(radio); roleRadios.Add(radio);
            }
            // The first role is preselected. If DailyScanRoles returns nothing, no radio exists
            // and a role can only come through other.
            if (roleRadios.Count > 0) roleRadios[0].IsChecked = true;
            roleWrap.Children.Add(other);


            // The last entry is the same literal compared in its SelectionChanged handler and in
            // save. Choosing it reveals customRole, whose text then becomes the role.
            var otherRole = new ComboBox { Height = 35, Margin = new Thickness(3, 2, 3, 10), ItemsSource = new[] { "Ø¨ÛŒÙ…Ù‡", "Ú¯ÙˆØ§Ù‡ÛŒ", "Ø¬ÙˆØ§Ø¨ÛŒÙ‡", "ØªØ¹Ù‡Ø¯", "Ù…Ø¬ÙˆØ²", "ØªØ±Ø®ÛŒØµ", "Ù†Ø³Ø®Ù‡", "Ù…ÛŒØ²Ø§Ù† Ø¯Ø±ØµØ¯ Ù†Ù‚Ø§Ù‡Øª", "Ø¯Ø±ØµØ¯ Ø¨ï¿½?Ú©Ù‡Ø¯", "Ù†ÛŒØ§Ø² Ø³Ù†Ø¬ÛŒ Ø¨ØªÙˆÙ†", "Ø³Ø§ÛŒØ±" }, SelectedIndex = 0, Visibility = Visibility.Collapsed };
            categorize.Children.Add(otherRole);
            // Setting the radios to false raises Unchecked, not Checked, so their handlers do not
            // uncheck other again.
            other.Checked += (s, e) => { foreach (var radio in roleRadios) radio.IsChecked = false; otherRole.Visibility = Visibility.Visible; };
            other.Unchecked += (s, e) => otherRole.Visibility = Visibility.Collapsed;
            var customRole = new TextBox { Height = 34, Margin = new Thickness(3, 2, 3, 10), Visibility = Visibility.Collapsed };
            otherRole.SelectionChanged += (s, e) => customRole.Visibility = string.Equals(otherRole.SelectedItem as string, "Ø³Ø§ÛŒØ±", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;
            categorize.Children.Add(customRole);
            categorize.Children.Add(CreateDailyScanText("Ù†Ø§Ù… Ø¨ÛŒÙ…Ø§Ø± (Ù†Ø§Ø®ÙˆØ§Ù†Ø§):", 12, false));
            var personName = new TextBox { Height = 34, Margin = new Thickness(3, 2, 3, 10) };
            categorize.Children.Add(personName);
            var save = CreateDailyScanButton("Ø°Ø®ÛŒØ±Ù‡ ØªÙ…Ø§Ù… ØªØµØ§ÙˆÛŒØ± Ø¨Ù‡ ØµÙˆØ±Øª ÛŒÚ© Ø³Ù†Ø¯ Ú†Ù†Ø¯ ØµÙØ­Ù‡ Ø§ÛŒ", true);
            var scanMore = CreateDailyScanButton("Ø§Ø³Ú©Ù† ØµÙØ­Ù‡ Ø¨Ø¹Ø¯ÛŒ Ù…Ø¯Ø±Ú© Ø§Ø² Ø¯Ø³ØªÚ¯Ø§Ù‡", false);
            buttonPanel.Children.Add(save);
            buttonPanel.Children.Add(scanMore);
            save.Visibility = Visibility.Collapsed; scanMore.Visibility = Visibility.Collapsed;
            // File paths of scanned pages that are not yet saved, in scan order. The scan, save
            // and close handlers all use this one list.
            var pending = new List<string>();
            bool scanning = false;
            window.Closing += (s, e) =>
            {
                // Closing is refused while an acquisition is running, because its continuation
                // would update controls of a closed window.
                if (scanning) { e.Cancel = true; status.Text = "Ø§Ø³Ú©Ù† Ø¯Ø± Ø­Ø§Ù„ Ø§Ù†Ø¬Ø§Ù… Ø§Ø³ØªØ› Ø§Ø¨ØªØ¯Ø§ Ø¢Ù† Ø±Ø§ Ù„ØºÙˆ Ú©Ù†ÛŒØ¯."; return; }
                // With unsaved pages, any answer other than Yes cancels the close and keeps the
                // files.
                if (pending.Count > 0 && ShowDailyExcelDialog("ØªØ§ÛŒÛŒØ¯ Ø®Ø±ÙˆØ¬", "ØªØµØ§ÙˆÛŒØ± Ø§Ø³Ú©Ù† Ø´Ø¯Ù‡ Ù‡Ù†ÙˆØ² Ø°Ø®ÛŒØ±Ù‡ Ù†Ø´Ø¯Ù‡â€ŒØ§Ù†Ø¯. Ø®Ø±ÙˆØ¬ Ø§Ø² Ø¨Ø¯ÙˆÙ† Ø°Ø®ÛŒØ±Ù‡ØŸ", MessageBoxButton.YesNo, true, window) != MessageBoxResult.Yes) { e.Cancel = true; return; }
                // Delete failures are swallowed so they never keep the window from closing.
                foreach (var file in pending) { try { if (File.Exists(file)) File.Delete(file); } catch { } }
            };
            window.Loaded += async (s, e) =>
            {
                status.Text = "Ø¯Ø± Ø­Ø§Ù„ Ø´Ù†Ø§Ø³Ø§ÛŒÛŒ Ø¯Ø³ØªÚ¯Ø§Ù‡ Ø§Ø³Ú©Ù†"+Environment.NewLine+" Ù„Ø·ÙØ§ Ú†Ù†Ø¯ Ù„Ø­Ø¸Ù‡ ØµØ¨Ø± Ú©Ù†ÛŒØ¯...";
                try
                {
                    // Enumeration runs on a dedicated STA thread. The await resumes on the UI
                    // thread, so the assignments below touch controls safely.
                    var devices = await RunDailyWiaStaAsync(FindDailyWiaScanners);
                    scannerChoice.ItemsSource = devices;
                    // With no device the scan button stays disabled, and the handler returns
                    // without selecting anything.
                    if (devices.Count == 0) { status.Text = "Ù‡ÛŒÚ† Ø¯Ø³ØªÚ¯Ø§Ù‡ Ø§Ø³Ú©Ù† ÙØ¹Ø§Ù„ WIA/TWAIN Ø´Ù†Ø§Ø³Ø§ÛŒÛŒ Ù†Ø´Ø¯."; scan.IsEnabled = false; return; }
                    scannerChoice.SelectedIndex = 0; scan.IsEnabled = true; status.Text = "Ø¯Ø³ØªÚ¯Ø§Ù‡ Ø§Ø³Ú©Ù† Ø¢Ù…Ø§Ø¯Ù‡ Ø§Ø³ØªØ› Ø³Ù†Ø¯ Ø¨Ø¹Ø¯ÛŒ Ø±Ø§ Ù‚Ø±Ø§Ø± Ø¯Ù‡ÛŒØ¯.";
                }
                catch (Exception exception) { status.Text = "Ø´Ù†Ø§Ø³Ø§ÛŒÛŒ Ø¯Ø³ØªÚ¯Ø§Ù‡ Ø§Ø³Ú©Ù† Ù†Ø§Ù…ÙˆÙÙ‚ Ø¨ÙˆØ¯: " + exception.Message; }
            };
            // Both scan buttons share this async lambda. Since nothing awaits it, every exception
            // is caught inside it.
            Action scanAction = async () =>
            {
                // Guards against a second click starting another acquisition while the first is
                // still awaited.
                if (scanning) return;
                if (!(scannerChoice.SelectedItem is DailyWiaScanner source)) { status.Text = "Ø§Ø¨ØªØ¯Ø§ ÛŒÚ© Ø¯Ø³ØªÚ¯Ø§Ù‡ Ø§Ø³Ú©Ù† Ø§Ù†ØªØ®Ø§Ø¨ Ú©Ù†ÛŒØ¯."+Environment.NewLine+"Ø§Ú¯Ø± Ø¯Ø³ØªÚ¯Ø§Ù‡ Ø§Ø³Ú©Ù† Ù…ØªØµÙ„ Ú©Ù†ÛŒØ¯ ÙˆÙ„ÛŒ Ø¨Ù‡ Ø¯Ù„ÛŒÙ„ Ù…Ø´Ú©Ù„ ÙØ¹Ø§Ù„ Ø¨Ù†Ø¯ÛŒ ÙˆÛŒÙ†Ø¯ÙˆØ² Ù‡Ù†ÙˆØ² Ù‚Ø§Ø¨Ù„ Ø´Ù†Ø§Ø³Ø§ÛŒÛŒ Ù†ÛŒØ³ØªØŒ Ø¨Ø±Ù†Ø§Ù…Ù‡ Ø±Ø§ Ø¨Ø§Ù„Ø§ Ø¨Ø¯ÙˆÙ† Ø¨Ø³ØªÙ† Ø¢Ù† Ø¨Ø¨Ù†Ø¯ÛŒØ¯ Ùˆ Ù…Ø¬Ø¯Ø¯ Ù‚ÙˆÙ‡ Ø§Ø³Ú©Ù† Ø§Ú©Ø³Ù„ Ø±Ø§ Ø§Ø¬Ø±Ø§ Ú©Ù†ÛŒØ¯."; return; }
                // Every action control is disabled for the scan, including close. The finally
                // block re-enables them all whatever the outcome.
                scanning = true; close.IsEnabled = scannerChoice.IsEnabled = scan.IsEnabled = scanMore.IsEnabled = save.IsEnabled = false;
                status.Text = "Ø¯Ø± Ø­Ø§Ù„ Ø§Ø±Ø³Ø§Ù„ ÙØ±Ù…Ø§Ù† Ø§Ø³Ú©Ù† Ø¨Ù‡ Ø¯Ø³ØªÚ¯Ø§Ù‡...";
                scanStarted = DateTime.UtcNow; scanProgress.Value = 1; progressText.Text = "Ø§Ø³Ú©Ù† Û° Ø¯Ø±ØµØ¯"; progressPanel.Visibility = Visibility.Visible; progressTimer.Start();
                // Decides in finally whether the progress panel stays visible. It is set only
                // after the file is in pending, so a page already stored keeps its 100 display.
                bool imageReceived = false;
                try
                {
                    // The file is recorded before the preview is built, so a preview failure
                    // cannot lose a scanned page.
                    var file = await AcquireDailyScanJpegAsync(source.Id); pending.Add(file); imageReceived = true;
                    try
                    {
                        var preview = new BitmapImage();
                        preview.BeginInit();
                        // OnLoad reads the whole image during EndInit and releases the file, so
                        // saving or deleting it later is not blocked.
                        preview.CacheOption = BitmapCacheOption.OnLoad;
                        // Decoding at 500 pixels wide keeps the preview small regardless of scan
                        // resolution. Freeze lets the frozen bitmap be shared safely.
                        preview.DecodePixelWidth = 500;
                        preview.UriSource = new Uri(file, UriKind.Absolute);
                        preview.EndInit();
                        preview.Freeze();
                        pagePreview.Source = preview;
                        pagePreview.Visibility = Visibility.Visible;
                    }
                    catch (Exception)
                    {
                        // A page that cannot be previewed is still kept in pending and can be
                        // saved.
                        pagePreview.Visibility = Visibility.Collapsed;
                    }
                    // Switches to multi-page mode. The first-scan button is hidden, and further
                    // pages come through scanMore into the same pending list.
                    categorize.Visibility = Visibility.Visible; (save.Visibility, scanMore.Visibility) = (Visibility.Visible, Visibility.Visible); previewCount.Text = "ØªØµÙˆÛŒØ± Ù¾ÛŒØ´â€ŒÙ†Ù…Ø§ÛŒØ´ Ù…Ø¯Ø±Ú© Ø§Ø³Ú©Ù† Ø´Ø¯Ù‡: " + ToFaDigits(pending.Count.ToString(CultureInfo.InvariantCulture)); scan.Visibility = Visibility.Collapsed;
                    progressTimer.Stop(); scanProgress.Value = 100; progressText.Text = "Ø§Ø³Ú©Ù† Ú©Ø§Ù…Ù„ Ø´Ø¯ØŒ ØªØµÙˆÛŒØ± Ø¯Ø±Ú© Ø¯Ø±ÛŒØ§ÙØª Ú¯Ø±Ø¯ÛŒØ¯!";
                    status.Text = "ØªØµÙˆÛŒØ± Ø§Ø³Ú©Ù† Ø¯Ø±ÛŒØ§ÙØª Ú¯Ø±Ø¯ÛŒØ¯Ø› Ø·Ø¨Ù‚Ù‡ Ø¨Ù†Ø¯ÛŒ ØµÙØ­Ø§Øª Ø±Ø§ Ù‚Ø±Ø§Ø± Ø¯Ù‡ÛŒØ¯.";
                }
                catch (OperationCanceledException) { status.Text = "Ù…Ø±Ø­Ù„Ù‡ Ø§Ø³Ú©Ù† Ù„ØºÙˆ Ø´Ø¯."; }
                catch (Exception exception) { status.Text = "Ø§Ø³Ú©Ù† Ù†Ø§Ù…ÙˆÙÙ‚ Ø¨ÙˆØ¯: " + exception.Message; }
                finally { progressTimer.Stop(); if (!imageReceived) progressPanel.Visibility = Visibility.Collapsed; scanning = false; close.IsEnabled = scannerChoice.IsEnabled = scan.IsEnabled = scanMore.IsEnabled = save.IsEnabled = true; }
            };
            scan.Click += (s, e) => scanAction();
            scanMore.Click += (s, e) => scanAction();
            save.Click += (s, e) =>
            {
                // A null selection becomes empty and fails the check below. The custom kind
                // replaces the selection only on an exact ordinal match.
                var kind = ((kindSelector.SelectedItem as string) ?? "").Trim();
                if (string.Equals(kind, DailyScanCustom, StringComparison.Ordinal)) kind = customKind.Text.Trim();
                // Example: with other checked and its last entry selected, role starts as that
                // literal and is then replaced by the trimmed customRole text.
                var role = other.IsChecked == true ? (otherRole.SelectedItem as string ?? "") : (roleRadios.FirstOrDefault(r => r.IsChecked == true)?.Content as string ?? "");
                if (role == "Ø³Ø§ÛŒØ±") role = customRole.Text.Trim();
                if (string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(role)) { status.Text = "Ù†ÙˆØ¹ Ø³Ù†Ø¯ Ùˆ Ø¹ÙˆØ§Ù…Ù„ Ø³Ù†Ø¯ Ø±Ø§ Ù…Ø´Ø®Øµ Ú©Ù†ÛŒØ¯."; return; }
                // Nothing is saved, and no message is shown, when no page has been scanned.
                if (pending.Count == 0) return;
                try
                {
                    string targetError, verifiedDocumentId, verifiedFolder;
                    // Re-verifies the row's target and requires the same document id, compared by
                    // ordinal, and the same folder, compared ignoring case. Any mismatch throws
                    // into the catch below, which leaves pending intact so the user can retry.
                    if (!TryGetVerifiedDailyScanFolder(row, out verifiedDocumentId, out verifiedFolder, out targetError) || !string.Equals(verifiedDocumentId, documentId, StringComparison.Ordinal) || !string.Equals(verifiedFolder, folder, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Ù…Ù‚ØµØ¯ Ù…Ø¯Ø±Ú© Ù…Ø¹ØªØ¨Ø± Ù†ÛŒØ³Øª" + Environment.NewLine + "Ù„Ø·ÙØ§ Ø¯ÙˆØ¨Ø§Ø±Ù‡ Ù…Ø±Ø§Ø­Ù„ Ø±Ø§ ØªÚ©Ø±Ø§Ø± Ú©Ù†ÛŒØ¯." + Environment.NewLine + "Ù¾ÛŒØ´ Ø§Ø² Ø®Ø±ÙˆØ¬ Ø§Ø² Ø¨Ø±Ù†Ø§Ù…Ù‡ØŒ Ù…Ø¯Ø±Ú© Ø¢Ù…Ø§Ø¯Ù‡ (Ø¨Ù‡ ØµÙˆØ±Øª ÛŒÚ© Ø³Ù†Ø¯ Ú†Ù†Ø¯ ØµÙØ­Ù‡ Ø§ÛŒ) Ø±Ø§ Ø°Ø®ÛŒØ±Ù‡ Ú©Ù†ÛŒØ¯!" + targetError);
                    // pending is cleared only after SaveDailyScanPages returns, so a failed save
                    // keeps every page for another attempt or for cleanup on close.
                    SaveDailyScanPages(folder, documentId, kind, role, personName.Text.Trim(), pending);
                    pending.Clear();
                    pagePreview.Source = null;
                    pagePreview.Visibility = Visibility.Collapsed;
                    status.Text = kind + " Ø¨Ø§ " + role + " Ø¨Ù‡ Ù¾ÙˆØ´Ù‡ Ø¬Ø§Ø±ÛŒ Ø§Ø¶Ø§ÙÙ‡ Ø´Ø¯; Ø¯Ø± ØµÙˆØ±Øª Ù†ÛŒØ§Ø² Ù…Ø¯Ø±Ú© Ø¨Ø¹Ø¯ÛŒ Ø±Ø§ Ø§Ø³Ú©Ù† Ú©Ù†ÛŒØ¯.";
                    // Resets to first-scan mode for the next document, then calls row.NotifyAll.
                    categorize.Visibility = Visibility.Collapsed; scan.Visibility = Visibility.Visible; (save.Visibility, scanMore.Visibility) = (Visibility.Collapsed, Visibility.Collapsed); row.NotifyAll();
                }
                catch (Exception exception) { status.Text = "Ø§Ù†ØªÙ‚Ø§Ù„ Ù†Ø§Ù…ÙˆÙÙ‚ Ø¨ÙˆØ¯: " + exception.Message; }
            };
            // Blocks until the window closes. Loaded, and so scanner discovery, runs after showing
            // starts.
            window.ShowDialog();
        }

                /// <summary>
                /// Runs action on a new background STA thread and exposes its result as a task.
                /// RunContinuationsAsynchronously keeps awaiting code from running inline on that
                /// thread when the result is set. A TargetInvocationException is unwrapped to its
                /// inner exception, so callers see the real failure message. IsBackground keeps a
                /// hung call from holding the process open.
                /// </summary>
                private static Task<T> RunDailyWiaStaAsync<T>(Func<T> action)
        {
            var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            var thread = new Thread(() =>
            {
                try { completion.TrySetResult(action()); }
                catch (System.Reflection.TargetInvocationException exception) { completion.TrySetException(exception.InnerException ?? exception); }
                catch (Exception exception) { completion.TrySetException(exception); }
            }) { IsBackground = true };
            // The apartment state must be set before Start, because it cannot be changed once the
            // thread is running.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
    }
}
