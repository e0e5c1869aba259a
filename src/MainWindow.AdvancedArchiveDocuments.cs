/*
 * Drives the advanced archive page of the main window: loading the document type catalog, editing,
 * saving and moving documents through draft, temporary and final states, searching, showing the
 * dashboard, and attaching files to checklist items. Reads go through ReadArchiveAsync with a
 * worker delegate and a UI callback, and writes go through WriteArchiveAsync with a delegate that
 * gets the database and a cancellation token. The methods share _editingAdvancedArchiveDocumentId
 * as the form's current document and _archiveSelectionGeneration as a counter that grows on every
 * selection change or form clear. Async work captures the counter before awaiting and applies its
 * result only if the counter is unchanged, so a late result cannot overwrite a newer selection.
 */
using Microsoft.Win32;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;
using Application = System.Windows.Application;
using Brushes = System.Windows.Media.Brushes;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridCellInfo = System.Windows.Controls.DataGridCellInfo;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using File = System.IO.File;
using FormsClipboard = System.Windows.Forms.Clipboard;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Path = System.IO.Path;
using WpfClipboard = System.Windows.Clipboard;
using ListView = System.Windows.Controls.ListView;
using ListViewItem = System.Windows.Controls.ListViewItem;
using PageMedia = System.Windows.Documents.PageContent;
using ComboBox = System.Windows.Controls.ComboBox;
using Color = System.Windows.Media.Color;


namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Fills the document type and search field lists once; both lists come back from a single
        /// read, so the three combo boxes are updated together in the callback.
        /// </summary>
        private async void LoadAdvancedArchiveCatalog()
        {
            // The flag is set only after a load that returned at least one type, so an empty
            // catalog leaves it false and the next call reads again.
            if (_archiveCatalogLoaded) return;

            await ReadArchiveAsync(nameof(LoadAdvancedArchiveCatalog),
                (db, token) => (Types: db.GetDocumentTypes(), Fields: db.GetSearchFieldDefinitions()),
                value =>
                {
                    // The selection is taken before ItemsSource is replaced; the first type is
                    // chosen only when nothing was selected, so a reload does not force the user's
                    // choice back to the first entry.
                    var previous = CmbAADocumentType.SelectedItem;
                    CmbAADocumentType.ItemsSource = value.Types;
                    if (CmbAAFilterType != null) CmbAAFilterType.ItemsSource = value.Types;
                    if (CmbAASearchField != null) CmbAASearchField.ItemsSource = value.Fields;
                    if (previous == null && CmbAADocumentType.Items.Count > 0)
                        CmbAADocumentType.SelectedIndex = 0;
                    // With zero types the page is marked unavailable, and the flag stays false so
                    // the catalog is retried later.
                    _archiveCatalogLoaded = value.Types.Count > 0;
                    if (!_archiveCatalogLoaded) SetAdvancedArchiveAvailability(false);
                }, 0, null);
        }

        private void BtnAdvancedArchiveRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Refresh reuses the page-shown routine instead of calling each refresh method on its
            // own.
            OnAdvancedArchivePageShown();
        }

        private void BtnAdvancedArchiveNew_Click(object sender, RoutedEventArgs e)
        {
            ClearAdvancedArchiveForm();
        }

        /// <summary>
        /// Inserts a new draft when no document is being edited, otherwise updates the stored
        /// draft; then refreshes the lists and, if the user has stayed on this document, switches
        /// to the Reception workspace.
        /// </summary>
        private async void BtnAdvancedArchiveSaveDraft_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A false result from the readiness check ends the click quietly with no message.
                if (!await EnsureAdvancedArchiveReadyAsync()) return;
                var document = BuildAdvancedArchiveDocumentFromForm();
                // The id and the generation are read before the await, so the write uses the
                // document that was on the form when the button was pressed.
                var existingId = _editingAdvancedArchiveDocumentId;
                var selection = _archiveSelectionGeneration;
                var savedId = await WriteArchiveAsync<string>((db, _) =>
                {
                    if (string.IsNullOrEmpty(existingId))
                        return db.InsertDraft(document);

                    // The form does not carry the temporary number, revision, creation time or
                    // status, so they are copied from the stored record; without this the update
                    // would overwrite them with the new object's defaults.
                    var existing = db.GetDocument(existingId);
                    document.Id = existingId;
                    document.TemporaryNumber = existing.TemporaryNumber;
                    document.RevisionNumber = existing.RevisionNumber;
                    document.CreatedAtUtc = existing.CreatedAtUtc;
                    document.SetStatusFromStorage(existing.Status);
                    db.UpdateDraft(document);
                    return existingId;
                });
                // If the user picked another row or cleared the form during the write, the
                // generation has moved on and the saved id is not put back into the form. For
                // example, generation 5 is captured, a row click raises it to 6, and the
                // assignment is skipped.
                if (selection == _archiveSelectionGeneration)
                    _editingAdvancedArchiveDocumentId = savedId;
                if (TxtAASelectedDocumentContext != null && selection == _archiveSelectionGeneration)
                    TxtAASelectedDocumentContext.Text = "سند جاری: " +
                        (string.IsNullOrWhiteSpace(document.SequenceNumber) ? "بدون شماره توالی" : document.SequenceNumber) +
                        " - " + document.Title;
                // The status, dashboard and list refresh run even when the selection changed,
                // because the save itself succeeded.
                SetAdvancedArchiveStatus("پیش‌نویس ذخیره شد.");
                RefreshAdvancedArchiveDashboard();
                RefreshAdvancedArchiveDocuments();
                // An empty saved id or a changed selection leaves the current workspace as it is.
                if (selection == _archiveSelectionGeneration && !string.IsNullOrWhiteSpace(savedId))
                    ApplyAdvancedArchiveWorkspace(AdvancedArchiveWorkspace.Reception);
            }
            catch (OperationCanceledException)
            {
                // No error is shown for a cancelled operation.
            }
            catch (Exception ex)
            {
                SetAdvancedArchiveStatus(ex.Message, true);
            }
        }

        /// <summary>
        /// Saves the form and moves the document to the temporary state. Format, invalid-operation
        /// and access errors show their own message, and any other exception shows a fixed text.
        /// </summary>
        private async void BtnAdvancedArchiveMakeTemporary_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the archive is not ready, this call throws OperationCanceledException,
                // which none of the typed handlers below catch, so it reaches the last handler and
                // the fixed failure text is shown.
                await SaveAdvancedArchiveFormBeforeTransitionAsync(false);
                SetAdvancedArchiveStatus("سند با شماره موقت ثبت شد و ویرایش آن قفل گردید.");
                RefreshAdvancedArchiveDashboard();
                RefreshAdvancedArchiveDocuments();
            }
            catch (FormatException ex)
            {
                SetAdvancedArchiveStatus(ex.Message, true);
            }
            catch (InvalidOperationException ex)
            {
                SetAdvancedArchiveStatus(ex.Message, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                SetAdvancedArchiveStatus(ex.Message, true);
            }
            catch
            {
                SetAdvancedArchiveStatus("ثبت شماره موقت به درستی کامل نشد.", true);
            }
        }

        /// <summary>
        /// Same flow as the temporary button, with final set to true so the document is finalized
        /// instead.
        /// </summary>
        private async void BtnAdvancedArchiveFinalize_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SaveAdvancedArchiveFormBeforeTransitionAsync(true);
                SetAdvancedArchiveStatus("سند قطعی شد.");
                RefreshAdvancedArchiveDashboard();
                RefreshAdvancedArchiveDocuments();
            }
            catch (FormatException ex)
            {
                SetAdvancedArchiveStatus(ex.Message, true);
            }
            catch (InvalidOperationException ex)
            {
                SetAdvancedArchiveStatus(ex.Message, true);
            }
            catch (UnauthorizedAccessException ex)
            {
                SetAdvancedArchiveStatus(ex.Message, true);
            }
            catch
            {
                SetAdvancedArchiveStatus("قطعی‌سازی انجام نشد.", true);
            }
        }

        /// <summary>
        /// Saves the form and then changes the document's state in a single write delegate, so the
        /// transition always acts on the values just saved. It throws OperationCanceledException
        /// when the archive is not ready, and it leaves error handling to the caller.
        /// </summary>
        private async Task SaveAdvancedArchiveFormBeforeTransitionAsync(bool final)
        {
            if (!await EnsureAdvancedArchiveReadyAsync()) throw new OperationCanceledException();
            var document = BuildAdvancedArchiveDocumentFromForm();
            var documentId = _editingAdvancedArchiveDocumentId;
            var selection = _archiveSelectionGeneration;
            // documentId is captured by the lambda and reassigned there when a new draft is
            // inserted, so the insert path goes on to transition the new id.
            var savedId = await WriteArchiveAsync<string>((db, token) =>
            {
                if (string.IsNullOrEmpty(documentId))
                {
                    documentId = db.InsertDraft(document);
                }
                else
                {
                    // As in the draft save, the stored temporary number, revision, creation time
                    // and status are kept, so only the form fields change.
                    var existing = db.GetDocument(documentId);
                    document.Id = documentId;
                    document.TemporaryNumber = existing.TemporaryNumber;
                    document.RevisionNumber = existing.RevisionNumber;
                    document.CreatedAtUtc = existing.CreatedAtUtc;
                    document.SetStatusFromStorage(existing.Status);
                    db.UpdateDraft(document);
                }
                // The check sits between the save and the transition: a cancellation at this point
                // keeps the saved changes but skips the state change.
                token.ThrowIfCancellationRequested();
                // Final uses the atomic finalize call; otherwise the document is moved to
                // Temporary with an empty third argument.
                if (final) db.FinalizeDocumentAtomic(documentId);
                else db.TransitionDocument(documentId, ArchiveDocumentStatus.Temporary, "");
                return documentId;
            });
            // The editing id is updated only if the selection generation is unchanged since the
            // call began.
            if (selection == _archiveSelectionGeneration)
                _editingAdvancedArchiveDocumentId = savedId;
        }

        /// <summary>
        /// Builds a new document from the form controls. A null Text becomes an empty string and
        /// every value is trimmed, so whitespace-only input is stored as empty.
        /// </summary>
        private ArchiveDocument BuildAdvancedArchiveDocumentFromForm()
        {
            // A missing document type throws InvalidOperationException, which the click handlers
            // show as a status message.
            if (!(CmbAADocumentType.SelectedItem is ArchiveDocumentTypeItem type))
                throw new InvalidOperationException("نوع سند انتخاب نشده است.");
            return new ArchiveDocument
            {
                DocumentTypeCode = type.Code, DocumentTypeVersion = type.Version,
                Title = (TxtAADocumentTitle.Text ?? "").Trim(), CaseNumber = (TxtAACaseNumber.Text ?? "").Trim(),
                SequenceNumber = (TxtAASequenceNumber.Text ?? "").Trim(), StableSabtId = (TxtAAStableSabtId.Text ?? "").Trim(),
                DocumentDatePersian = (TxtAADocumentDate.Text ?? "").Trim(), CaseDatePersian = (TxtAACaseDate.Text ?? "").Trim()
            };
        }

        private async void RefreshAdvancedArchiveDashboard()
        {
            // The dashboard is visible only on its workspace. Do not consume the
            // tightly budgeted read lane while another workspace is active.
            if (_advancedArchiveWorkspaceIndex != 0) return;

            // Counts and the thirty-day trend come from a single read and are copied straight into
            // the dashboard text blocks and the trend list.
            await ReadArchiveAsync(nameof(RefreshAdvancedArchiveDashboard),
                (db, token) => (Counts: db.GetDashboardCounts(), Trend: db.GetThirtyDayTrend()),
                value =>
                {
                    var counts = value.Counts;
                    TxtAATotalDocuments.Text = counts.TotalDocuments.ToString();
                    TxtAADrafts.Text = counts.DraftDocuments.ToString();
                    TxtAATemporary.Text = counts.TemporaryDocuments.ToString();
                    TxtAAFinal.Text = counts.FinalDocuments.ToString();
                    TxtAAPeople.Text = counts.People.ToString();
                    TxtAATodayDocuments.Text = counts.TodayDocuments.ToString();
                    TxtAAScannedDocuments.Text = counts.ScannedDocuments.ToString();
                    ItemsAAThirtyDayTrend.ItemsSource = value.Trend;
                }, 0, null);
        }

        /// <summary>
        /// Loads the first page of documents matching the search box. The optional debounce value
        /// is passed to ReadArchiveAsync; typing passes 180 and other callers pass 0.
        /// </summary>
        private async void RefreshAdvancedArchiveDocuments(int debounce = 0)
        {
            // In a trusted remote session, this page is a presentational cache.
            // The data access layer must never query/search/browse locally in that mode.
            if (_archiveRemoteView) { SearchRemoteArchive(); return; }
            // A missing search box searches with an empty string, which the hint text below treats
            // as the latest documents.
            var query = TxtAASearch == null ? string.Empty : TxtAASearch.Text;
            await ReadArchiveAsync(nameof(RefreshAdvancedArchiveDocuments),
                (db, token) => db.SearchDocuments(query, 1, AaSearchPageSize),
                rows =>
                {
                    // Hint choice: zero rows says nothing was found; an empty or whitespace query
                    // with rows says the last N documents are shown; any other query reports N
                    // matches.
                    if (TxtAASearchHint != null)
                        TxtAASearchHint.Text = rows.Count == 0
                            ? "هیچ سندی با این جستجو یافت نشد."
                            : string.IsNullOrWhiteSpace(query)
                                ? "آخرین " + rows.Count + " سند نمایش داده شده. از جستجو برای یافتن سند دیگر استفاده کنید."
                                : rows.Count + " مورد مطابقت یافت شد.";
                    if (TxtAAEmptyState != null)
                        TxtAAEmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                    // Avoid recreating the grid when polling/search returns the same
                    // visible snapshot; this keeps idle CPU cost near zero.
                    if (DgAADocuments.ItemsSource is IList<ArchiveDocumentSummary> visible && visible.Count == rows.Count &&
                        visible.Zip(rows, (a, b) => a.Id == b.Id && a.RevisionNumber == b.RevisionNumber &&
                           a.Title == b.Title && a.StatusTitle == b.StatusTitle).All(v => v))
                        return;
                    DgAADocuments.ItemsSource = rows;
                }, debounce, null);
        }

        private void TxtAASearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // A remote view searches a bounded remote result set; no local queries.
            if (_archiveRemoteView) { SearchRemoteArchive(); return; }
            // Each keystroke asks for a refresh with a 180 debounce, and only once a database
            // object exists.
            if (_advancedArchiveDatabase != null) RefreshAdvancedArchiveDocuments(180);
        }

        /// <summary>
        /// Loads the selected row's document, field definitions, checklist and attachments into the
        /// form, or hands the selection to the remote view.
        /// </summary>
        private async void DgAADocuments_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // The generation is raised before anything else, so every pending callback from an
            // earlier selection sees a mismatch and drops its result.
            var selection = ++_archiveSelectionGeneration;
            // Preview work for the previous document is cancelled, and the preview and
            // recorded-file panes are cleared before the new data arrives, so stale content is not
            // shown.
            if (_archivePreviewWork != null) _archivePreviewWork.CancelAll();
            if (ImgAAAttachmentPreview != null) ImgAAAttachmentPreview.Source = null;
            if (DgAARecordedFiles != null) DgAARecordedFiles.ItemsSource = null;
            if (TxtAARecordedFilesState != null) TxtAARecordedFilesState.Text = "برگه‌ای را انتخاب کنید تا فایل‌های خردمند مرتبط نمایش داده شوند.";

            // Only a proven trusted secure session may see a secure bundle.
            if (_archiveRemoteView)
            {
                SelectRemoteArchiveDocument();
                return;
            }

            // Deselecting, including the programmatic clear in ClearAdvancedArchiveForm, stops
            // here after the panes have been reset.
            if (!(DgAADocuments.SelectedItem is ArchiveDocumentSummary selected)) return;
            // A standalone archive must not inherit a browsed remote bundle.
            _aaStandaloneLegacyFolder = "";
            _aaStandaloneLegacyStableId = "";

            // The return value is not used here; the call is made before the read begins.
            ArchiveLocalAttachmentRoot();
            await ReadArchiveAsync(nameof(DgAADocuments_SelectionChanged),
                (db, token) => (Document: db.GetDocument(selected.Id),
                       Fields: db.GetFieldDefinitions(selected.Id),
                       Checklist: db.GetChecklistDefinitions(selected.Id),
                       Attachments: db.GetAttachments(selected.Id)),
                value =>
                {
                    // The result is applied only if no newer selection happened and the same row
                    // is still selected; otherwise it is dropped without a message.
                    if (selection != _archiveSelectionGeneration || !(DgAADocuments.SelectedItem is ArchiveDocumentSummary current) || current.Id != selected.Id)
                        return;
                    var d = value.Document;
                    _editingAdvancedArchiveDocumentId = d.Id;
                    TxtAADocumentTitle.Text = d.Title;
                    TxtAACaseNumber.Text = d.CaseNumber;
                    TxtAASequenceNumber.Text = d.SequenceNumber;
                    TxtAAStableSabtId.Text = d.StableSabtId;
                    TxtAADocumentDate.Text = d.DocumentDatePersian;
                    TxtAACaseDate.Text = d.CaseDatePersian;
                    // The type is matched on both code and version; when no item matches, the
                    // combo box keeps its earlier selection.
                    foreach (var item in CmbAADocumentType.Items.OfType<ArchiveDocumentTypeItem>())
                        if (item.Code == d.DocumentTypeCode && item.Version == d.DocumentTypeVersion)
                        { CmbAADocumentType.SelectedItem = item; break; }
                    if (TxtAASelectedDocumentContext != null)
                        TxtAASelectedDocumentContext.Text = "سند جاری: " + (string.IsNullOrWhiteSpace(d.SequenceNumber) ? "بدون شماره توالی" : d.SequenceNumber) + " - " + d.Title;
                    // The form title shows the document's temporary number.
                    LblAAFormTitle.Text = d.TemporaryNumber;
                    DgAAFields.ItemsSource = value.Fields;
                    DgAAChecklist.ItemsSource = value.Checklist;
                    DgAAAttachments.ItemsSource = value.Attachments;
                    // Recorded files are refreshed only while the Reception workspace is active.
                    if (_advancedArchiveWorkspaceIndex == (int)AdvancedArchiveWorkspace.Reception) RefreshAdvancedArchiveRecordedFiles();
                }, 0, null);
        }

        /// <summary>
        /// Resets the form for a new document: raises the generation, cancels UI and preview work,
        /// empties the editing id and clears every input and grid.
        /// </summary>
        private void ClearAdvancedArchiveForm()
        {
            // Raising the generation makes any pending save or load result ignore this cleared
            // form.
            ++_archiveSelectionGeneration;
            if (_archiveUiWork != null) _archiveUiWork.CancelAll();
            if (_archivePreviewWork != null) _archivePreviewWork.CancelAll();
            _editingAdvancedArchiveDocumentId = "";
            TxtAADocumentTitle.Clear();
            TxtAACaseNumber.Clear();
            TxtAASequenceNumber.Clear();
            TxtAAStableSabtId.Clear();
            TxtAADocumentDate.Clear();
            TxtAACaseDate.Clear();
            if (TxtAASelectedDocumentContext != null) TxtAASelectedDocumentContext.Text = "";
            if (CmbAADocumentType.Items.Count > 0) CmbAADocumentType.SelectedIndex = 0;
            if (DgAAAttachments != null) DgAAAttachments.ItemsSource = null;
            if (ImgAAAttachmentPreview != null) ImgAAAttachmentPreview.Source = null;
            if (DgAARecordedFiles != null) DgAARecordedFiles.ItemsSource = null;
            if (TxtAARecordedFilesState != null) TxtAARecordedFilesState.Text = "هنوز برگه\u200cای انتخاب نشده است.";
            // If a row was selected, clearing it raises the grid's SelectionChanged, which raises
            // the generation again and resets the preview panes.
            DgAADocuments.SelectedItem = null;
            LblAAFormTitle.Text = "سند جدید";
            if (DgAAFields != null) DgAAFields.ItemsSource = null;
            if (DgAAChecklist != null) DgAAChecklist.ItemsSource = null;
        }

        /// <summary>
        /// Reloads only the field and checklist grids for the document being edited; with no
        /// editing id it does nothing.
        /// </summary>
        private async void RefreshAdvancedArchiveSpecializedForm()
        {
            var id = _editingAdvancedArchiveDocumentId;
            if (string.IsNullOrEmpty(id)) return;
            // Unlike the other reads, the last argument here is the document id rather than null.
            await ReadArchiveAsync(nameof(RefreshAdvancedArchiveSpecializedForm),
                (db, token) => (Fields: db.GetFieldDefinitions(id), Checklist: db.GetChecklistDefinitions(id)),
                value => { DgAAFields.ItemsSource = value.Fields; DgAAChecklist.ItemsSource = value.Checklist; }, 0, id);
        }

        /// <summary>
        /// Saves the specialized field values shown in the grid for the current saved document.
        /// </summary>
        private async void BtnAASaveSpecializedFields_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync() || string.IsNullOrWhiteSpace(_editingAdvancedArchiveDocumentId))
                    throw new InvalidOperationException("ابتدا یک سند ذخیره شده انتخاب کنید.");
                // Committing the cell and then the row pushes an in-progress grid edit into the
                // bound items; without it the value being typed would not be saved.
                DgAAFields.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
                DgAAFields.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);
                var fields = DgAAFields.ItemsSource as IEnumerable<ArchiveFieldDefinitionItem>;
                // Values are copied into an array on the UI thread before the write, so the
                // background delegate does not read grid items. An ItemsSource that is not a field
                // list gives an empty array, and the success message is still shown.
                var values = (fields ?? Enumerable.Empty<ArchiveFieldDefinitionItem>())
                    .Select(item => new { item.FieldCode, item.Value }).ToArray();
                var documentId = _editingAdvancedArchiveDocumentId;
                await WriteArchiveAsync<bool>((db, token) =>
                {
                    foreach (var value in values)
                    {
                        // Cancellation is checked before each field, so a cancelled save can leave
                        // the earlier fields stored and the rest unchanged.
                        token.ThrowIfCancellationRequested();
                        db.SaveFieldValue(documentId, value.FieldCode, value.Value);
                    }
                    return true;
                });
                RefreshAdvancedArchiveSpecializedForm();
                SetAdvancedArchiveStatus("فیلدهای اختصاصی ذخیره شد.");
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Lets the user pick one supporting file, stores it as an attachment of the current
        /// document, and marks the selected checklist item as done with that attachment's id.
        /// </summary>
        private async void BtnAAAttachChecklist_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync() || string.IsNullOrWhiteSpace(_editingAdvancedArchiveDocumentId))
                    throw new InvalidOperationException("ابتدا یک سند ذخیره شده انتخاب کنید.");
                    var item = DgAAChecklist.SelectedItem as ArchiveChecklistDefinitionItem;
                    if (item == null) throw new InvalidOperationException("سند یا مبنای موردنظر در لیست پیوست‌ها را انتخاب کنید.");
                var picker = new Microsoft.Win32.OpenFileDialog { Filter = "فایل‌های پشتیبان\x7c*.pdf;*.png;*.jpg;*.jpeg;*.tif;*.tiff;*.doc;*.docx;*.xls;*.xlsx", Multiselect = false };
                // Closing the dialog without a file ends the click with no message.
                if (picker.ShowDialog() != true) return;
                // The document id, file path, item code, attachment root and security context are
                // read on the UI thread before the write delegate uses them.
                var documentId = _editingAdvancedArchiveDocumentId;
                var localFile = picker.FileName;
                var itemCode = item.ItemCode;
                var attachmentRoot = ArchiveLocalAttachmentRoot();
                var security = _advancedArchiveSecurityContext;
                await WriteArchiveAsync(
                    (db, token) =>
                    {
                        // The store gets the database, the security context, the local attachment
                        // root and the DailyScanMaxFileBytes size limit, and Add returns the new
                        // attachment's id.
                        var result = new ArchiveAttachmentStore(db, security, attachmentRoot, DailyScanMaxFileBytes)
                            .Add(documentId, localFile);
                        // A cancellation after the file has been stored skips marking the
                        // checklist item.
                        token.ThrowIfCancellationRequested();
                        db.SetChecklistItem(documentId, itemCode, true, result.AttachmentId);
                        return result;
                    });
                // The checklist and the gallery are both reloaded, so the new attachment and the
                // checked item appear.
                RefreshAdvancedArchiveSpecializedForm();
                RefreshAdvancedArchiveGallery();
                SetAdvancedArchiveStatus("پیوست بدون امکان اجرایی درون فایل اضافه شد. برای مشاهده کامل، آن را باز کنید.");
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Searches people with the person search text, taking page 1 of at most 100 rows with a
        /// 180 debounce; without the people grid it does nothing.
        /// </summary>
        private async void RefreshAdvancedArchivePeople()
        {
            if (DgAAPeople == null) return;
            var query = TxtAAPersonSearch == null ? string.Empty : TxtAAPersonSearch.Text;
            await ReadArchiveAsync(nameof(RefreshAdvancedArchivePeople), (db, token) => db.SearchPeople(query, 1, 100), rows => DgAAPeople.ItemsSource = rows, 180, null);
        }

        private void TxtAAPersonSearch_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Each text change asks for a search, and the debounce value set in
            // RefreshAdvancedArchivePeople applies to these keystroke-driven calls.
            RefreshAdvancedArchivePeople();
        }
    }
}
