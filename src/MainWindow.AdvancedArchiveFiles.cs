/*
 * Lists the recorded files that belong to an archive document or to a standalone legacy folder,
 * checks a chosen file again, and shows it in a modal viewer or hands it to the shell.
 * RefreshAdvancedArchiveRecordedFiles fills the grid. It also stores the root, relative folder and
 * stable id that VerifySelectedRecordedFileAsync later passes to the file check, so the preview
 * and open handlers work against the location of the last accepted listing. A read-generation
 * counter, together with checks of session revocation and the selected folder after each await,
 * drops results that arrive after the view has moved on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using Microsoft.Web.WebView2.Wpf;

namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Takes the standalone legacy folder path when a folder and a stable id are set and no
        /// document is being edited. Otherwise it lists the folder recorded for the edited
        /// document, or a folder found by search.
        /// </summary>
        private async void RefreshAdvancedArchiveRecordedFiles()
        {
            // Incrementing the counter makes every earlier refresh that is still running stale.
            // After each await the captured value is compared with the field, so only the newest
            // call writes to the grid or the status text.
            int readGeneration = ++_aaRecordedReadGeneration;
            // Clearing the stored location first means no earlier folder is left for
            // VerifySelectedRecordedFileAsync to use until this refresh is accepted.
            _aaRecordedRelativeFolder = ""; _aaRecordedStableId = ""; _aaRecordedRoot = "";
            if (DgAARecordedFiles == null) return;
            DgAARecordedFiles.ItemsSource = null;
            if (TxtAARecordedFilesState == null) return;
            // In remote view the grid stays empty and only the read-only message is shown.
            if (_archiveRemoteView)
            {
                TxtAARecordedFilesState.Text = Strings.ArchiveRemoteReadOnly;
                return;
            }
            if (!string.IsNullOrWhiteSpace(_aaStandaloneLegacyFolder) && !string.IsNullOrWhiteSpace(_aaStandaloneLegacyStableId) && string.IsNullOrEmpty(_editingAdvancedArchiveDocumentId))
            {
                // The context is captured in a local, so the same instance is checked for
                // revocation after the await even if the field is replaced.
                var scanContext = _advancedArchiveSecurityContext;
                if (scanContext == null || !scanContext.Has(ArchivePermission.Read)) { TxtAARecordedFilesState.Text = Strings.ArchivePermissionRead; return; }
                string localRoot = string.IsNullOrWhiteSpace(_archiveRootPath) ? LoadArchiveRootPath() : _archiveRootPath;
                string relative = _aaStandaloneLegacyFolder; string stable = _aaStandaloneLegacyStableId; TxtAARecordedFilesState.Text = Strings.Searching;
                try
                {
                    // The listing runs on the thread pool with the session's cancellation token.
                    // Whether video permission is held is passed as a flag.
                    var files = await System.Threading.Tasks.Task.Run(() => ArchiveRecordedFileReader.ListFiles(localRoot, relative, stable, scanContext.Has(ArchivePermission.Video), scanContext.SessionCancellationToken));
                    // The result is discarded if a newer refresh started, the session was revoked,
                    // or the standalone folder or id changed during the scan.
                    if (readGeneration != _aaRecordedReadGeneration || scanContext.IsRevoked || relative != _aaStandaloneLegacyFolder || stable != _aaStandaloneLegacyStableId) return;
                    // The three location fields are set together, and only once a listing is
                    // accepted, so they always describe the folder whose files the grid shows.
                    _aaRecordedRoot = localRoot; _aaRecordedRelativeFolder = relative; _aaRecordedStableId = stable;
                    DgAARecordedFiles.ItemsSource = files;
                    TxtAARecordedFilesState.Text = files.Count + " فایل ضبط شده یافت شد.";
                }
                catch (Exception ex) { if (readGeneration == _aaRecordedReadGeneration) TxtAARecordedFilesState.Text = ex.Message; }
                return;
            }
            // Document path: it needs a saved document id, an open database and a security
            // context.
            string id = _editingAdvancedArchiveDocumentId;
            if (string.IsNullOrWhiteSpace(id) || _advancedArchiveDatabase == null || _advancedArchiveSecurityContext == null)
            {
                TxtAARecordedFilesState.Text = "ابتدا سند را ذخیره کنید.";
                return;
            }
            var context = _advancedArchiveSecurityContext;
            if (!context.Has(ArchivePermission.Read)) { TxtAARecordedFilesState.Text = Strings.ArchivePermissionRead; return; }
            string root = string.IsNullOrWhiteSpace(_archiveRootPath) ? LoadArchiveRootPath() : _archiveRootPath;
            // The root must exist on disk before any database work starts.
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) { TxtAARecordedFilesState.Text = "مسیر بایگانی در دسترس نیست."; return; }
            TxtAARecordedFilesState.Text = "در حال جست وجوی فایل های ضبط شده...";
            try
            {
                // The worker returns a tuple of relative folder, stable id, files, and whether the
                // folder came from a search. The callback applies that tuple on the UI side.
                await ReadArchiveAsync("RecordedFiles", (db, token) =>
                {
                    // A document that no longer exists yields a blank folder, which the callback
                    // reports as no recorded folder.
                    var doc = db.GetDocument(id); if (doc == null) return Tuple.Create("", "", (IList<ArchiveRecordedFile>)new List<ArchiveRecordedFile>(), false);
                    string relative = db.GetRecordedFolderRelativePath(id); bool fallback = false;
                    // When the database has no stored folder, LocateExistingFolder searches by
                    // Persian date, sequence number and stable id. The fallback flag is true only
                    // if that search finds something.
                    if (string.IsNullOrWhiteSpace(relative)) { relative = ArchiveRecordedFileReader.LocateExistingFolder(root, doc.DocumentDatePersian, doc.SequenceNumber, doc.StableSabtId); fallback = !string.IsNullOrWhiteSpace(relative); }
                    if (string.IsNullOrWhiteSpace(relative)) return Tuple.Create("", doc.StableSabtId, (IList<ArchiveRecordedFile>)new List<ArchiveRecordedFile>(), fallback);
                    return Tuple.Create(relative, doc.StableSabtId, ArchiveRecordedFileReader.ListFiles(root, relative, doc.StableSabtId, context.Has(ArchivePermission.Video), token), fallback);
                }, result =>
                {
                    // The same stale check is made inside the callback, because it runs after the
                    // worker finishes.
                    if (readGeneration != _aaRecordedReadGeneration) return;
                    _aaRecordedRelativeFolder = result.Item1; _aaRecordedStableId = result.Item2; _aaRecordedRoot = root; DgAARecordedFiles.ItemsSource = result.Item3;
                    // A blank folder gives the not-recorded message. Otherwise the file count is
                    // shown, with an extra note when the folder came from the search. For example,
                    // three files found by search show the count 3 followed by that note.
                    TxtAARecordedFilesState.Text = string.IsNullOrWhiteSpace(result.Item1) ? "پوشه ذخیره ضبط ثبت نشده است." : result.Item3.Count + " فایل یافت شد." + (result.Item4 ? " مسیر با جست وجو یافت شد." : "");

                }, 0, id);
                // If the callback never ran, the status still holds the searching text when
                // ReadArchiveAsync returns, so it is replaced with a cancellation message.
                if (readGeneration == _aaRecordedReadGeneration && TxtAARecordedFilesState.Text == "در حال جست وجوی فایل های ضبط شده...") TxtAARecordedFilesState.Text = "عملیات لغو شد.";
            }
            catch (Exception ex) { if (readGeneration == _aaRecordedReadGeneration) TxtAARecordedFilesState.Text = ex.Message; }
        }

        private void BtnAARefreshRecordedFiles_Click(object sender, RoutedEventArgs e) { RefreshAdvancedArchiveRecordedFiles(); }

        /// <summary>
        /// Returns the grid's selected file only after permission checks, a file check against the
        /// stored location, and confirmation that nothing changed meanwhile. Every failure throws,
        /// and the callers show it as an error status.
        /// </summary>
        private async System.Threading.Tasks.Task<ArchiveRecordedFile> VerifySelectedRecordedFileAsync()
        {
            if (_archiveRemoteView) throw new UnauthorizedAccessException(Strings.ArchiveRemoteReadOnly);
            var selected = DgAARecordedFiles?.SelectedItem as ArchiveRecordedFile;
            if (selected == null) throw new InvalidOperationException("یک فایل را انتخاب کنید.");
            // These values are captured before the await, so they can be compared with the live
            // fields once the check finishes.
            string document = _editingAdvancedArchiveDocumentId;
            string root = _aaRecordedRoot, relative = _aaRecordedRelativeFolder, stable = _aaRecordedStableId;
            string browseFolder = _aaStandaloneLegacyFolder, browseId = _aaStandaloneLegacyStableId;
            int generation = _advancedArchiveUiGeneration;
            var context = _advancedArchiveSecurityContext ?? throw new UnauthorizedAccessException(Strings.ArchiveSessionNotOpen);
            context.Demand(ArchivePermission.Read);
            // A video file also needs video permission on top of read permission.
            if (selected.Kind == ArchiveRecordedFile.VideoKind) context.Demand(ArchivePermission.Video);
            // A false result from VerifyFile, a changed UI generation, document or standalone
            // folder, or a revoked session all raise the same error.
            if (!await System.Threading.Tasks.Task.Run(() => ArchiveRecordedFileReader.VerifyFile(root, relative, stable, selected, context.Has(ArchivePermission.Video), context.SessionCancellationToken)) || generation != _advancedArchiveUiGeneration || document != _editingAdvancedArchiveDocumentId || browseFolder != _aaStandaloneLegacyFolder || browseId != _aaStandaloneLegacyStableId || context.IsRevoked) throw new InvalidOperationException("فایل از مسیر امن ضبط شده تعیین نشد.");
            // Permissions are demanded again after the await, so one withdrawn during the check
            // still stops the caller.
            context.Demand(ArchivePermission.Read);
            if (selected.Kind == ArchiveRecordedFile.VideoKind) context.Demand(ArchivePermission.Video);
            return selected;
        }

        private async void BtnAAPreviewRecordedFile_Click(object sender, RoutedEventArgs e)
        {
            try { ShowAdvancedArchiveRecordedPreview(await VerifySelectedRecordedFileAsync()); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        private void DgAARecordedFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click reuses the preview handler, including its verification, but only when
            // a row is selected.
            if (DgAARecordedFiles?.SelectedItem != null) BtnAAPreviewRecordedFile_Click(sender, new RoutedEventArgs());
        }

        private async void BtnAAOpenRecordedFileExternal_Click(object sender, RoutedEventArgs e)
        {
            // The shell opens the verified path with its default application because
            // UseShellExecute is set.
            try { var item = await VerifySelectedRecordedFileAsync(); Process.Start(new ProcessStartInfo(item.FullPath) { UseShellExecute = true }); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Builds a modal window whose content depends on the file kind. Any other kind throws
        /// before the window is shown.
        /// </summary>
        private void ShowAdvancedArchiveRecordedPreview(ArchiveRecordedFile item)
        {
            var viewer = new Window { Owner = this, Title = "نمایش آرشیو - " + item.FileName, Width = 1000, Height = 700, MinWidth = 630, MinHeight = 400, WindowStartupLocation = WindowStartupLocation.CenterOwner, Background = System.Windows.Media.Brushes.White };
            var root = new DockPanel(); viewer.Content = root;
            var title = new TextBlock { Text = item.CategoryTitle + " - " + item.FileName, Margin = new Thickness(12, 8, 12, 8), Foreground = System.Windows.Media.Brushes.SlateGray };
            DockPanel.SetDock(title, Dock.Top); root.Children.Add(title);
            if (item.Kind == ArchiveRecordedFile.VideoKind)
            {
                var controls = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(12, 2, 12, 6) }; DockPanel.SetDock(controls, Dock.Bottom); root.Children.Add(controls);
                // With Manual loaded behavior, playback starts only through Play, which is called
                // on the window's Loaded event and by the play button. Unloading closes the media.
                var media = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform, Source = new Uri(item.FullPath) };
                var play = new Button { Content = "ادامه", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(5) }; var pause = new Button { Content = "توقف", Padding = new Thickness(18, 6, 18, 6), Margin = new Thickness(5) };
                play.Click += (s, ev) => media.Play(); pause.Click += (s, ev) => media.Pause(); controls.Children.Add(play); controls.Children.Add(pause); root.Children.Add(media);
                // A playback failure reports an error and closes the viewer.
                media.MediaFailed += (s, ev) => { SetAdvancedArchiveStatus("فرمت فایل ضبط شده پشتیبانی نمی شود.", true); viewer.Close(); };
                viewer.Loaded += (s, ev) => media.Play(); viewer.Closed += (s, ev) => media.Close();
            }
            else if (item.Kind == ArchiveRecordedFile.ImageKind)
            {
                // The stream is opened with FileShare.ReadWrite and disposed right after decoding.
                // No cancellation is possible here.
                BitmapImage image; using (var input = new FileStream(item.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) image = DecodeArchivePreview(input, System.Threading.CancellationToken.None);
                root.Children.Add(new System.Windows.Controls.Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(12) });
            }
            else if (item.Kind == ArchiveRecordedFile.DocumentKind)
            {
                // The browser keeps its own user data folder under local application data.
                var browser = new WebView2 { CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties { UserDataFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalroRix", "ArchiveViewerWebView2") } }; root.Children.Add(browser);
                viewer.Loaded += async (s, ev) =>
                {
                    try
                    {
                        // Setup waits for the core to be created on Loaded. The Source is assigned
                        // only after every restriction and handler is in place, so the first
                        // navigation already passes the URI check.
                        await browser.EnsureCoreWebView2Async();
                        if (browser.CoreWebView2 == null) return;
                        browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
                        browser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                        browser.CoreWebView2.Settings.IsWebMessageEnabled = false;
                        browser.CoreWebView2.NewWindowRequested += (sender, args) => args.Handled = true;
                        string allowed = new Uri(item.FullPath).AbsoluteUri;
                        // Navigation is allowed only to the file's own URI, compared without
                        // regard to case. Any other target is cancelled.
                        browser.CoreWebView2.NavigationStarting += (sender, args) => { if (!string.Equals(args.Uri, allowed, StringComparison.OrdinalIgnoreCase)) args.Cancel = true; };
                        browser.Source = new Uri(item.FullPath);
                    }
                    catch (Exception ex) { SetAdvancedArchiveStatus("نمایشگر PDF در دسترس نیست: " + ex.Message, true); viewer.Close(); }
                };
                // The browser is disposed when the viewer closes.
                viewer.Closed += (s, ev) => browser.Dispose();
            }
            else throw new InvalidOperationException("نوع فایل برای نمایش داخلی پشتیبانی نمی شود.");
            // ShowDialog blocks until the viewer window is closed.
            viewer.ShowDialog();
        }
    }
}
