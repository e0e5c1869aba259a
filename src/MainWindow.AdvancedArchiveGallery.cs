/*
 * Handles the gallery tab for the edited document's attachments: adding a file, scanning a page,
 * previewing, rotating, cropping and reordering. Changes go through WriteArchiveAsync, using an
 * ArchiveAttachmentStore built inside the worker, and are followed by
 * RefreshAdvancedArchiveGallery to reload the grid. Previews are decoded through
 * ArchivePreviewWork and kept in ArchivePreviewCache under a key built from office, root,
 * attachment and hash. Fields are copied into locals before worker lambdas run, and the UI
 * generation counter ignores results that arrive after the view has changed.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using Microsoft.Win32;

namespace talrorix
{
    public partial class MainWindow
    {
        private void BtnAARefreshGallery_Click(object sender, RoutedEventArgs e)
        {
            try { RefreshAdvancedArchiveGallery(); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Needs EnsureAdvancedArchiveReadyAsync to succeed and a saved document id. Only one file
        /// can be picked.
        /// </summary>
        private async void BtnAAAddGalleryFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync() || string.IsNullOrWhiteSpace(_editingAdvancedArchiveDocumentId))
                    throw new InvalidOperationException("ابتدا سند را ذخیره کنید.");
                // The last filter entry allows any extension, so the dialog filter alone does not
                // limit the chosen type.
                var dialog = new OpenFileDialog { Filter = "پرونده های مجاز|*.jpg;*.jpeg;*.png;*.bmp;*.gif;*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.csv;*.rtf;*.mp4;*.wmv;*.avi;*.mov;*.mkv;*.mpg;*.mpeg;*.m4v;*.3gp;*.ts;*.mts;*.m2ts|تصویر|*.jpg;*.jpeg;*.png;*.bmp;*.gif|سند Office یا PDF|*.pdf;*.doc;*.docx;*.xls;*.xlsx;*.ppt;*.pptx;*.txt;*.csv;*.rtf|ویدئو|*.mp4;*.wmv;*.avi;*.mov;*.mkv;*.mpg;*.mpeg;*.m4v;*.3gp;*.ts;*.mts;*.m2ts|همه پرونده ها|*.*", Multiselect = false };
                if (dialog.ShowDialog() != true) return;
                // Fields are copied to locals so the worker lambda does not read UI state on
                // another thread.
                string id = _editingAdvancedArchiveDocumentId, file = dialog.FileName, root = ArchiveLocalAttachmentRoot(); var context = _advancedArchiveSecurityContext;
                await WriteArchiveAsync((db, token) =>
                {
                    // The store is constructed with DailyScanMaxFileBytes as its size argument.
                    return new ArchiveAttachmentStore(db, context, root, DailyScanMaxFileBytes).Add(id, file);
                });
                RefreshAdvancedArchiveGallery(); SetAdvancedArchiveStatus(Strings.ArchiveSaveSucceeded, false);
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Scans one page into the edited document, using a long-operation token that can cancel
        /// it. If the ready check throws, the finally block runs with operation still null.
        /// </summary>
        private async void BtnAAScanDocument_Click(object sender, RoutedEventArgs e)
        {
            System.Threading.CancellationTokenSource operation = null;
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync() || string.IsNullOrWhiteSpace(_editingAdvancedArchiveDocumentId))
                    throw new InvalidOperationException("ابتدا سند را ذخیره کنید.");
                operation = BeginAdvancedArchiveLongOperation("در حال اسکن از دستگاه متصل.");
                int generation = _advancedArchiveUiGeneration;
                var scanner = new ArchiveScannerService(CreateAdvancedArchiveAttachmentStore(), _advancedArchiveSecurityContext);
                await scanner.ScanSinglePageAsync(_editingAdvancedArchiveDocumentId, ArchiveScanTimeoutSeconds, true, operation.Token);
                // A result that arrives after the UI generation changed is not applied to the
                // gallery.
                if (generation != _advancedArchiveUiGeneration) return;
                RefreshAdvancedArchiveGallery(); SetAdvancedArchiveStatus("صفحه اسکن شده به پیوست ها اضافه شد.", false);
            }
            catch (OperationCanceledException) { SetAdvancedArchiveStatus("اسکن لغو شد.", false); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
            finally { CompleteAdvancedArchiveLongOperation(operation); }
        }

        private void DgAAAttachments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try { PreviewAdvancedArchiveAttachment(); }
            catch (Exception ex) { ImgAAAttachmentPreview.Source = null; TxtAAGalleryPreviewState.Text = ex.Message; }
        }

        /// <summary>
        /// Shows the selected attachment in the preview image, from the cache when possible and
        /// otherwise by decoding it off the UI thread.
        /// </summary>
        private async void PreviewAdvancedArchiveAttachment()
        {
            // The generation is read first and everything after it runs inside the try, so a
            // failure before the preview starts is shown here instead of reaching the dispatcher.
            int generation = _advancedArchiveUiGeneration;
            try
            {
                if (_archiveRemoteView)
                {
                    // Remote view is handled by a separate preview routine.
                    PreviewRemoteArchiveAttachment();
                    return;
                }
                var item = DgAAAttachments.SelectedItem as ArchiveAttachmentInfo;
                // The old image is cleared first, so it never stays visible under a new selection.
                ImgAAAttachmentPreview.Source = null;
                if (item == null) return;
                // PDFs are not decoded; only a message is shown.
                if (item.MimeType == "application/pdf") { TxtAAGalleryPreviewState.Text = Strings.ArchiveViewerPdf; return; }
                var db = _advancedArchiveDatabase;
                var context = _advancedArchiveSecurityContext;
                string root = ArchiveLocalAttachmentRoot();
                string id = _editingAdvancedArchiveDocumentId;
                // The key joins office id, root, attachment id and hash with the U+001F control
                // character, so a new hash or another office or root gets its own entry. For
                // example, office A, attachment 7 and hash h give A, root, 7 and h separated by
                // that character.
                string key = context.OfficeId + "\u001F" + root + "\u001F" + item.AttachmentId + "\u001F" + item.Sha256;
                // Read permission is demanded before the cache lookup, so cached images also need
                // it.
                context.Demand(ArchivePermission.Read);
                BitmapSource cached;
                // A cache hit is applied at once, with no await and therefore no stale check.
                if (ArchivePreviewCache.TryGetValue(key, out cached))
                {
                    ImgAAAttachmentPreview.Source = cached;
                    ImgAAAttachmentPreview.LayoutTransform = new System.Windows.Media.RotateTransform(item.RotationDegrees);
                    return;
                }
                var preview = await ArchivePreviewWork.LatestAsync("ArchivePreview", token =>
                {
                    var store = new ArchiveAttachmentStore(db, context, root, DailyScanMaxFileBytes);
                    // The file is opened through OpenReadVerified with the stored hash before
                    // decoding.
                    using (Stream input = store.OpenReadVerified(item.StorageKey, item.Sha256)) return DecodeArchivePreview(input, token);
                }, context.SessionCancellationToken, 80);
                // After the await the preview is dropped if the generation changed, read
                // permission was lost, the document changed, or the selected row is no longer the
                // same object.
                if (generation != _advancedArchiveUiGeneration || !context.Has(ArchivePermission.Read) || id != _editingAdvancedArchiveDocumentId || !ReferenceEquals(DgAAAttachments.SelectedItem, item)) return;
                // Only accepted previews go into the cache.
                RememberArchivePreview(key, preview);
                ImgAAAttachmentPreview.Source = preview;
                ImgAAAttachmentPreview.LayoutTransform = new System.Windows.Media.RotateTransform(item.RotationDegrees);
                TxtAAGalleryPreviewState.Text = "پیش نمایش از مخزن امن بایگانی.";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from an outdated generation are not shown.
                if (generation == _advancedArchiveUiGeneration) TxtAAGalleryPreviewState.Text = ex.Message;
            }
        }

        private async void BtnAARotateAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var item = DgAAAttachments.SelectedItem as ArchiveAttachmentInfo;
                if (item == null) throw new InvalidOperationException("یک پیوست را انتخاب کنید.");
                string id = _editingAdvancedArchiveDocumentId, attachment = item.AttachmentId, label = item.Label;
                // Rotation adds 90 to the stored value without wrapping, so 270 becomes 360. Order
                // and label are written back unchanged.
                int rotation = item.RotationDegrees + 90, order = item.SortOrder;
                await WriteArchiveAsync((db, token) =>
                {
                    db.UpdateAttachmentViewState(id, attachment, rotation, order, label); return true;
                });
                RefreshAdvancedArchiveGallery();
                // The row is selected again by AttachmentId after the refresh, rather than by the
                // old item instance.
                DgAAAttachments.SelectedItem = DgAAAttachments.Items.Cast<ArchiveAttachmentInfo>().FirstOrDefault(x => x.AttachmentId == item.AttachmentId);
                SetAdvancedArchiveStatus("چرخش ذخیره شد.", false);
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Cropping adds a new attachment built from the original. The original attachment is not
        /// changed.
        /// </summary>
        private async void BtnAACropAttachment_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync()) return;
                var item = DgAAAttachments.SelectedItem as ArchiveAttachmentInfo;
                // Only PDFs are excluded here; any other type goes on to cropping.
                if (item == null || item.MimeType == "application/pdf") throw new InvalidOperationException("یک تصویر را انتخاب کنید.");
                string id = _editingAdvancedArchiveDocumentId, root = ArchiveLocalAttachmentRoot(), storage = item.StorageKey, hash = item.Sha256;
                var context = _advancedArchiveSecurityContext;
                await WriteArchiveAsync((db, token) =>
                {
                    var service = new ArchiveImageCropService();
                    var store = new ArchiveAttachmentStore(db, context, root, DailyScanMaxFileBytes);
                    // A random temporary name keeps concurrent crops from sharing one file.
                    string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "TalroRix-AA-Crop-" + Guid.NewGuid().ToString("N") + ".jpg");
                    try
                    {
                        using (Stream input = store.OpenReadVerified(storage, hash))
                        {
                            // Cancellation is checked between cropping and writing the temporary
                            // file.
                            byte[] bytes = service.CropCenter(input, 0.80); token.ThrowIfCancellationRequested(); File.WriteAllBytes(temp, bytes);
                        }
                        return store.Add(id, temp);
                    }
                    finally { if (File.Exists(temp)) File.Delete(temp); }
                });
                RefreshAdvancedArchiveGallery(); SetAdvancedArchiveStatus("نسخه بریدهٔ درست به پیوست ها اضافه شد.", false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Moves the selected attachment by adding delta to its SortOrder, with no bounds check
        /// here. For example, SortOrder 0 with delta -1 writes -1.
        /// </summary>
        private async System.Threading.Tasks.Task ChangeAdvancedArchiveAttachmentOrderAsync(int delta)
        {
            var item = DgAAAttachments.SelectedItem as ArchiveAttachmentInfo;
            if (item == null) return;
            string id = _editingAdvancedArchiveDocumentId, attachment = item.AttachmentId, label = item.Label;
            int rotation = item.RotationDegrees, order = item.SortOrder + delta;
            await WriteArchiveAsync((db, token) =>
            {
                db.UpdateAttachmentViewState(id, attachment, rotation, order, label); return true;
            });
            RefreshAdvancedArchiveGallery();
        }

        private async void BtnAAMoveAttachmentUp_Click(object sender, RoutedEventArgs e)
        {
            // Up passes -1 and down passes 1.
            try { await ChangeAdvancedArchiveAttachmentOrderAsync(-1); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        private async void BtnAAMoveAttachmentDown_Click(object sender, RoutedEventArgs e)
        {
            try { await ChangeAdvancedArchiveAttachmentOrderAsync(1); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }
    }
}
