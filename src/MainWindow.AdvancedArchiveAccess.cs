/*
 * Gates and runs the advanced archive screen, both on the primary machine and as a read-only view
 * of another host's archive over the LAN. Entry goes through a popup gate: a click refreshes the
 * archive lease, rechecks login, access, server claims and read permission, and loads the
 * workspace template once before showing the page. When this machine is not a verified primary,
 * the remote view disables editing controls and fetches search results, document details and
 * attachment previews from the LAN mailbox. Every async step records the UI generation (or attempt
 * generation) first and drops its result if that counter changed while it awaited.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using talrorix.Utils;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using ManagementObjectSearcher = System.Management.ManagementObjectSearcher;

namespace talrorix
{
    public partial class MainWindow
    {
        private ArchiveSecurityContext RestrictArchiveViewContext(ArchiveSecurityContext context)
        {
            // Full permissions are kept only when no replica root is selected and this machine is
            // a verified primary. Otherwise the context is rebuilt with just the view bits:
            // Read|Write|Export becomes Read|Export.
            if (!(string.IsNullOrEmpty(_archiveSelectedReplicaRoot) && IsVerifiedArchivePrimary())) {
                var viewPermissions = context.Permissions & (ArchivePermission.Read | ArchivePermission.Export | ArchivePermission.Search | ArchivePermission.Report | ArchivePermission.Print);
                return new ArchiveSecurityContext(context.OfficeId, context.ActorId, context.OfficeTitle, viewPermissions, context.RoleCode, context.SessionId, context.PermissionVersion, context.ExpiresAtUtc, context.IssuedAtUtc);
            }
            return context;
        }

        private void ApplyArchiveReadOnlyControls()
        {
            // Editing is allowed only in a local, non-replica view; a remote view or any selected
            // replica makes the whole list of buttons, the editor panel and the field grid
            // read-only.
            bool writable = !_archiveRemoteView && string.IsNullOrEmpty(_archiveSelectedReplicaRoot);
            foreach (var name in new[]{"BtnNewAADocument","BtnSaveAADocument","BtnArchiveScanner","BtnArchiveBarcode","BtnOpenArchiveAttachment","BtnOpenArchiveScan","BtnRemoveArchiveAttachment","BtnArchiveEnlarge","BtnArchiveRotateLeft","BtnArchiveRotateRight","BtnArchiveZoomOut","BtnArchiveZoomIn","BtnArchiveZoomReset","BtnArchiveCrop","BtnArchiveEnhance"})
                if (FindName(name) is System.Windows.Controls.Control control)
                    control.IsEnabled = writable;
            if (PanelAADocumentEditor != null) PanelAADocumentEditor.IsEnabled = writable;
            if (DgAAFields != null) DgAAFields.IsReadOnly = !writable;
            // In remote view only the tab at index 4 stays usable; outside remote view every tab
            // is re-enabled.
            if (_archiveRemoteView && TabsAdvancedArchive != null) { foreach (System.Windows.Controls.TabItem item in TabsAdvancedArchive.Items.OfType<System.Windows.Controls.TabItem>()) item.IsEnabled = TabsAdvancedArchive.Items.IndexOf(item) == 4; }
            else if (TabsAdvancedArchive != null) { foreach (System.Windows.Controls.TabItem item in TabsAdvancedArchive.Items.OfType<System.Windows.Controls.TabItem>()) item.IsEnabled = true; }
        }

        private async Task<bool> ShowRemoteArchiveIfRequiredAsync()
        {
            // Returning false tells the caller that no remote view was shown, either because the
            // preview workspace is not loaded, this machine is the primary, or no context could be
            // built.
            if (!IsArchivePreviewUnlocked || !_archivePreviewUiLoaded) return false;
            if (IsVerifiedArchivePrimary()) return false;
            if (!TryCreateAdvancedArchiveContext(out var context, out _)) return false;
            _archiveRemoteView = true;
            _advancedArchiveSecurityContext = context;
            SetAdvancedArchiveAvailability(true);
            ApplyAdvancedArchiveWorkspace(AdvancedArchiveWorkspace.Reception);
            ApplyArchiveReadOnlyControls();
            TxtAAOfficeContext.Text = AdvancedArchiveStrings.RemoteArchiveView;
            // With no LAN mailbox the remote view still opens, but it shows the host-unavailable
            // status instead of searching.
            if (_archiveLanMailbox == null) {
                SetAdvancedArchiveStatus(AdvancedArchiveStrings.ArchiveLanHostUnavailable, true);
                return true;
            }
            await SearchRemoteArchiveAsync();
            return true;
        }

        // Fails closed; searches metadata only.
        private async void SearchRemoteArchive() { await SearchRemoteArchiveAsync(); }

        private async Task SearchRemoteArchiveAsync()
        {
            if (!_archiveRemoteView || _archiveLanMailbox == null) return;
            // Cancelling the previous search before creating a new source means only the latest
            // keystroke's search can reach the grid.
            if (_archiveRemoteSearch != null) _archiveRemoteSearch.Cancel();
            _archiveRemoteSearch = new CancellationTokenSource();
            var token = _archiveRemoteSearch.Token;
            int generation = _advancedArchiveUiGeneration;
            try
            {
                // This 250 ms wait works as a debounce: a newer search cancels this token during
                // the delay, so ReadAsync is never sent for superseded text.
                await Task.Delay(250, token);
                var result = await _archiveLanMailbox.ReadAsync(AdvancedArchiveStrings.ArchiveLanSearch, TxtAASearch.Text, null, null, token);
                if (generation != _advancedArchiveUiGeneration || token.IsCancellationRequested) return;
                // A server error is turned into an exception so the catch below clears both grids
                // and shows the message.
                if (!string.IsNullOrEmpty(result.Error)) throw new System.UnauthorizedAccessException(result.Error);
                DgAADocuments.ItemsSource = result.Documents;
                SetAdvancedArchiveStatus(AdvancedArchiveStrings.RemoteArchiveReady, false);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (generation == _advancedArchiveUiGeneration) { DgAADocuments.ItemsSource = null; DgAAAttachments.ItemsSource = null; SetAdvancedArchiveStatus(ex.Message, true); } }
        }

        /// <summary>Select a remote document and refresh detail/attachment metadata.</summary>
        private async void SelectRemoteArchiveDocument()
        {
            var selected = DgAADocuments.SelectedItem as ArchiveLanReadDocument;
            if (selected == null || _archiveLanMailbox == null) return;
            int generation = _advancedArchiveUiGeneration;
            try
            {
                // The snapshot id of the selected row is sent with the request so the details
                // match the listing the row came from.
                var result = await _archiveLanMailbox.ReadAsync(AdvancedArchiveStrings.ArchiveLanDocument, null, selected.Id, null, _archiveLanStop.Token, selected.SnapshotId);
                // If the user picked another row while the read was in flight, that stale response
                // is dropped.
                if (generation != _advancedArchiveUiGeneration || !ReferenceEquals(DgAADocuments.SelectedItem, selected)) return;
                if (!string.IsNullOrEmpty(result.Error) || result.Document == null) throw new System.UnauthorizedAccessException(result.Error);
                // These two ids are what PreviewRemoteArchiveAttachment later captures to request
                // attachment bytes.
                _archiveRemoteSnapshotId = selected.SnapshotId;
                _editingAdvancedArchiveDocumentId = selected.Id;
                TxtAADocumentTitle.Text = result.Document.Title;
                TxtAACaseNumber.Text = result.Document.CaseNumber;
                TxtAAStableSabtId.Text = result.Document.StableSabtId;
                TxtAADocumentDate.Text = result.Document.DocumentDatePersian;
                TxtAACaseDate.Text = result.Document.CaseDatePersian;
                DgAAAttachments.ItemsSource = result.Attachments;
                ImgAAAttachmentPreview.Source = null;
            }
            catch (Exception ex) { if (generation == _advancedArchiveUiGeneration) { DgAAAttachments.ItemsSource = null; SetAdvancedArchiveStatus(ex.Message, true); } }
        }

        private async void PreviewRemoteArchiveAttachment()
        {
            // A new preview cancels the one in flight, so rapid clicks through attachments do not
            // queue renders.
            if (_archiveRemotePreviewStop != null) _archiveRemotePreviewStop.Cancel();
            var selected = DgAAAttachments.SelectedItem as ArchiveAttachmentInfo;
            var mailbox = _archiveLanMailbox;
            var context = _advancedArchiveSecurityContext;
            if (selected == null || mailbox == null || context == null || _archiveLanStop == null) return;
            // The linked token trips if either the LAN connection stops or the security session is
            // cancelled.
            var stop = CancellationTokenSource.CreateLinkedTokenSource(_archiveLanStop.Token, context.SessionCancellationToken);
            _archiveRemotePreviewStop = stop;
            var token = stop.Token;
            // This one-slot semaphore lets only one download-and-render run at a time, even after
            // the earlier preview was cancelled and is still unwinding.
            if (_archiveRemotePreviewGate == null) _archiveRemotePreviewGate = new SemaphoreSlim(1, 1);
            var gate = _archiveRemotePreviewGate;
            bool acquired = false;
            int generation = _advancedArchiveUiGeneration;
            // Document and snapshot ids are captured before any await, so a selection change
            // during the download cannot mix ids from two documents.
            var document = _editingAdvancedArchiveDocumentId;
            var snapshot = _archiveRemoteSnapshotId;
            try
            {
                var root = ArchiveLanPrivateRoot();
                // The 80 ms delay lets a quick follow-up selection cancel this preview before any
                // download starts.
                await Task.Delay(80, token);
                await gate.WaitAsync(token);
                acquired = true;
                var preview = await Task.Run(async () =>
                    {
                        // The download is awaited synchronously inside Task.Run, so it blocks a
                        // pool thread rather than the UI thread.
                        string file = mailbox.DownloadAttachment(root, document, selected.AttachmentId, selected.MimeType, selected.Sha256, token, snapshot).GetAwaiter().GetResult();
                        // Snapshot attachments are rendered directly; live ones go through
                        // RenderAttachmentAsync with the expected hash and the session's archive
                        // secret.
                        if (!string.IsNullOrEmpty(snapshot)) return new ArchivePreviewGate().Render(file);
                        return await ArchivePreviewGate.RenderAttachmentAsync(file, selected.MimeType, selected.Sha256, context.ArchiveSecret, token);
                    }, token);
                // A result counts as late if it was cancelled, read permission was lost, the UI
                // generation moved on, or the selected attachment or document changed; the image
                // is then not shown.
                bool late = token.IsCancellationRequested || !context.Has(ArchivePermission.Read) || generation != _advancedArchiveUiGeneration || !ReferenceEquals(DgAAAttachments.SelectedItem, selected) || document != _editingAdvancedArchiveDocumentId;
                if (!late) ImgAAAttachmentPreview.Source = preview.Image;
                // The rendered temp file is securely deleted whether its image was shown or dropped.
                if (preview.File != null) await Task.Run(() => ArchivePreviewGate.TrySecureDelete(preview.File));
                if (late) return;
                TxtAAGalleryPreviewState.Text = AdvancedArchiveStrings.RemoteArchivePreview;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (generation == _advancedArchiveUiGeneration) { ImgAAAttachmentPreview.Source = null; TxtAAGalleryPreviewState.Text = ex.Message; } }
            finally { if (acquired) gate.Release(); if (ReferenceEquals(_archiveRemotePreviewStop, stop)) _archiveRemotePreviewStop = null; stop.Dispose(); }
        }

        private bool IsArchivePreviewUnlocked => true;

        private bool CanUseArchivePreview(out string error)
        {
            // The error starts as PermissionDenied and becomes AccessRequired only when every
            // check passes.
            error = AdvancedArchiveStrings.PermissionDenied;
            if (!IsArchivePreviewUnlocked || !IsAppAuthenticated || !HasActiveAccess()) return false;
            // A null claim set denies access. A SecurePreview claim that is present but false also
            // denies access, but a missing claim does not.
            if (_advancedArchiveServerClaims == null || _advancedArchiveServerClaims.ContainsKey(AdvancedArchiveStrings.SecurePreview) && !ArchiveFlag(_advancedArchiveServerClaims, AdvancedArchiveStrings.SecurePreview)) return false;
            if (!TryCreateAdvancedArchiveContext(out var context, out _) || !context.Has(ArchivePermission.Read)) return false;
            error = AdvancedArchiveStrings.AccessRequired;
            return true;
        }

        private bool TryEnterArchivePreview()
        {
            if (!IsArchivePreviewUnlocked)
            {
                ShowArchivePreviewGate(AdvancedArchiveStrings.AccessRequired);
                return false;
            }
            if (!CanUseArchivePreview(out var permissionError))
            {
                ShowArchivePreviewGate(permissionError);
                return false;
            }
            // The workspace template is loaded only once; _archivePreviewUiLoading blocks a second
            // load started while the first is still running.
            if (_archivePreviewUiLoaded) return true;
            if (_archivePreviewUiLoading) return false;
            _archivePreviewUiLoading = true;
            try
            {
                var template = (System.Windows.DataTemplate)FindResource(AdvancedArchiveStrings.ArchivePreviewResource);
                var workspace = (System.Windows.FrameworkElement)template.LoadContent();
                BindArchivePreviewControls(workspace);
                // The loaded workspace is attached under the archive page only after its controls
                // are bound.
                Page_بایگانی_پیشرفته.Children.Add(workspace);
                _archivePreviewUiLoaded = true;
                SetAdvancedArchiveStatus(AdvancedArchiveStrings.AccessGranted, false);
                return true;
            }
            catch (Exception)
            {
                // Any failure while loading or binding the template leaves the UI unloaded and
                // reports it through the gate popup.
                ShowArchivePreviewGate(AdvancedArchiveStrings.WorkspaceLoadFailed);
                return false;
            }
            finally { _archivePreviewUiLoading = false; }
        }

        private void ShowArchivePreviewGate(string error)
        {
            if (ArchivePreviewGatePopup == null) return;
            // The previous focus is saved only when the popup first opens, so later calls that
            // update the error text do not overwrite it with focus from inside the popup.
            if (ArchivePreviewGatePopup.Visibility != System.Windows.Visibility.Visible)
            {
                _archivePreviewPreviousFocus = System.Windows.Input.Keyboard.FocusedElement;
                HideAllPopups();
                ArchivePreviewGatePopup.Visibility = System.Windows.Visibility.Visible;
            }
            TxtArchivePreviewGateError.Text = error ?? AdvancedArchiveStrings.AccessRequired;
            // The password box is cleared and kept hidden every time the gate is shown.
            PwdArchivePreviewGate.Clear();
            PwdArchivePreviewGate.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void CloseArchivePreviewGate()
        {
            // Bumping the attempt generation makes any in-flight ArchivePreviewEnter_Click drop
            // its result after the lease refresh.
            _archivePreviewAttemptGeneration++;
            if (ArchivePreviewGatePopup != null) ArchivePreviewGatePopup.Visibility = System.Windows.Visibility.Collapsed;
            if (PwdArchivePreviewGate != null) PwdArchivePreviewGate.Clear();
            if (TxtArchivePreviewGateError != null) TxtArchivePreviewGateError.Text = AdvancedArchiveStrings.AccessRequired;
        }

        private void ResetArchivePreviewGate()
        {
            if (_archivePreviewGate != null) _archivePreviewGate.Reset();
            // Clearing the page request and hiding the page means the archive has to be entered
            // through the gate again.
            _archivePageRequested = false;
            CloseArchivePreviewGate();
            if (Page_بایگانی_پیشرفته != null) Page_بایگانی_پیشرفته.Visibility = System.Windows.Visibility.Collapsed;
        }

        private async void ArchivePreviewEnter_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The busy flag and disabled button stop a second click (or Return key) from starting
            // another lease refresh.
            if (_archivePreviewEntryBusy) return;
            if (!IsAppAuthenticated || !HasActiveAccess())
            {
                TxtArchivePreviewGateError.Text = AdvancedArchiveStrings.PermissionDenied;
                return;
            }
            _archivePreviewEntryBusy = true;
            BtnArchivePreviewEnter.IsEnabled = false;
            int generation = _archivePreviewAttemptGeneration;
            try
            {
                // The lease is refreshed before the permission check, so the check uses current
                // server claims.
                await RefreshArchiveLeaseAsync(false);
                // If the gate was closed during the refresh, the attempt is abandoned without
                // opening the page.
                if (generation != _archivePreviewAttemptGeneration || !IsArchivePreviewUnlocked) return;
                if (!CanUseArchivePreview(out var leaseError))
                {
                    TxtArchivePreviewGateError.Text = leaseError;
                    return;
                }
                CloseArchivePreviewGate();
                OpenAdvancedArchivePage();
            }
            finally
            {
                // The button is re-enabled in every case, including early returns and exceptions,
                // so the gate never stays locked.
                _archivePreviewEntryBusy = false;
                if (BtnArchivePreviewEnter != null) BtnArchivePreviewEnter.IsEnabled = true;
            }
        }

        private void ArchivePreviewBack_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            CloseArchivePreviewGate();
            // Focus goes back to the element that had it before the gate opened, and then the
            // saved reference is cleared.
            if (_archivePreviewPreviousFocus != null) System.Windows.Input.Keyboard.Focus(_archivePreviewPreviousFocus);
            _archivePreviewPreviousFocus = null;
        }

        private void ArchivePreviewPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Return submits the gate and Escape cancels it, by calling the same handlers as the
            // buttons.
            if (e.Key == System.Windows.Input.Key.Return) { e.Handled = true; ArchivePreviewEnter_Click(sender, new System.Windows.RoutedEventArgs()); }
            else if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; ArchivePreviewBack_Click(sender, new System.Windows.RoutedEventArgs()); }
        }

        private void ArchivePreviewPage_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Only a change to visible is handled; hiding the page needs no check.
            if (!(e.NewValue is bool visible) || !visible) return;
            // If the page becomes visible in some other way while access is denied or the
            // workspace is not loaded, it is hidden again and the gate is shown instead.
            if (!CanUseArchivePreview(out var error) || !_archivePreviewUiLoaded)
            {
                Page_بایگانی_پیشرفته.Visibility = System.Windows.Visibility.Collapsed;
                ShowArchivePreviewGate(IsArchivePreviewUnlocked ? error : AdvancedArchiveStrings.AccessRequired);
            }
        }
    }
}
