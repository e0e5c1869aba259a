/*
 * Event handlers for an advanced archive screen: saving people and linking them to documents,
 * importing an Excel workbook through a preview and a commit, opening recording folders, approving
 * person candidates, paged document search, looking up legacy recordings and loading a document's
 * attachments. The import runs in a fixed order: a workbook is chosen, a preview is built from it
 * and stored in _aaImportPreview, and only then is the commit button enabled. Many handlers take a
 * snapshot of _advancedArchiveUiGeneration, the database or the security context before awaiting,
 * then drop the result if these changed meanwhile. _editingAdvancedArchiveDocumentId holds the
 * loaded document that saves, links and folder lookups act on.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using talrorix.AdvancedArchive.Domain;
using talrorix.AdvancedArchive.Infrastructure;

namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds a person from trimmed text boxes and saves it through WriteArchiveAsync, then
        /// reloads the people list. Only SelectedIndex 1 gives Legal; any other index, including -1
        /// when nothing is selected, gives Natural.
        /// </summary>
        private async void BtnAASavePerson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the readiness check returns false the handler simply returns and sets no
                // status of its own.
                if (!await EnsureAdvancedArchiveReadyAsync()) return;
                var person = new ArchivePerson
                {
                    PersonType = CmbAAPersonType.SelectedIndex == 1 ? ArchivePersonType.Legal : ArchivePersonType.Natural,
                    FirstName = TxtAAPersonFirstName.Text.Trim(),
                    LastName = TxtAAPersonLastName.Text.Trim(),
                    CompanyName = TxtAAPersonCompany.Text.Trim(),
                    NationalIdentifier = TxtAAPersonNationalId.Text.Trim(),
                    Phone = TxtAAPersonPhone.Text.Trim()
                };
                // The person object is built before the write, so later edits to the text boxes do
                // not change what is saved.
                await WriteArchiveAsync((db, token) => db.SavePerson(person));
                RefreshAdvancedArchivePeople();
                SetAdvancedArchiveStatus(talrorix.Localization.Strings.L("status.archive.personSaved", "شخص در بایگانی پیشرفته ذخیره شد."), false);
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Links the person selected in the people grid to the document being edited, under the
        /// role typed in TxtAAPersonRole.
        /// </summary>
        private async void BtnAALinkPerson_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A document must already be loaded or saved; both guards throw, and the catch
                // shows their message as an error status.
                if (string.IsNullOrWhiteSpace(_editingAdvancedArchiveDocumentId))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.invalidDocument", "برای پیوند شخص، اول یک سند ذخیره یا بازگردانی کنید."));
                if (!(DgAAPeople.SelectedItem is ArchivePersonSummary person))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.invalidPerson", "یک شخص معتبر انتخاب کنید."));
                // The role is normalised by turning null into empty, trimming and upper-casing, so
                // " witness " becomes "WITNESS". An empty role is not rejected here.
                var role = (TxtAAPersonRole.Text ?? string.Empty).Trim().ToUpperInvariant();
                // Copied into locals so the write uses the document and person chosen at click
                // time, even if the field or selection changes before the write runs.
                var documentId = _editingAdvancedArchiveDocumentId;
                var personId = person.Id;
                // The block returns true so that, like the other write calls, the lambda yields a
                // value.
                await WriteArchiveAsync((db, token) => { db.LinkParty(new ArchivePartyLink { DocumentId = documentId, PersonId = personId, RoleCode = role }); return true; });
                SetAdvancedArchiveStatus(talrorix.Localization.Strings.L("status.archive.personLinked", "شخص به آرشیو پیوند داده شد."), false);
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Shared by both choose buttons and storing one path. Any existing preview is discarded
        /// and commit is disabled, so a commit can never use a preview built from a different
        /// workbook.
        /// </summary>
        private void ChooseAAWorkbook()
        {
            var dialog = new OpenFileDialog { Filter = talrorix.Localization.Strings.L("filter.excel", "Excel workbook|*.xlsx|All files|*.*"), Multiselect = false };
            // Cancelling the dialog leaves the previous path, preview and buttons untouched.
            if (dialog.ShowDialog() != true) return;
            _aaSummaryWorkbookPath = dialog.FileName;
            TxtAAImportSummary.Text = dialog.FileName;
            _aaImportPreview = null;
            if (DgAAImportPreview != null) DgAAImportPreview.ItemsSource = null;
            BtnAAImportCommit.IsEnabled = false;
            TxtAAImportProgress.Text = talrorix.Localization.Strings.L("status.archive.rawExcelOnly", "ورودی قبل از پایگاه جدید، طبق قرارداد فاز ۳ فقط فایل خام Excel است.");
        }

        /// <summary>
        /// Both choose buttons open the same picker and set the same _aaSummaryWorkbookPath.
        /// </summary>
        private void BtnAAChooseSummary_Click(object sender, RoutedEventArgs e) => ChooseAAWorkbook();

        private void BtnAAChooseDetail_Click(object sender, RoutedEventArgs e) => ChooseAAWorkbook();

        /// <summary>
        /// Builds the import preview away from the UI thread and shows its counts. Database,
        /// workbook path, recording root and generation are captured first, so the background work
        /// never reads UI fields.
        /// </summary>
        private async void BtnAAImportPreview_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync()) return;
                var db = _advancedArchiveDatabase;
                var workbook = _aaSummaryWorkbookPath;
                // An empty _archiveRootPath falls back to LoadArchiveRootPath.
                var recordingRoot = string.IsNullOrWhiteSpace(_archiveRootPath) ? LoadArchiveRootPath() : _archiveRootPath;
                // Compared after the await; a screen reset during analysis makes the finished
                // preview be ignored.
                var generation = _advancedArchiveUiGeneration;
                // Commit stays disabled while the new preview runs, so the user cannot commit the
                // old preview mid-analysis.
                BtnAAImportCommit.IsEnabled = false;
                TxtAAImportProgress.Text = talrorix.Localization.Strings.L("status.archive.previewRunning", "در حال تحلیل کامل پرونده‌های Excel و شناسنامه‌های ثبت لحظه‌ای...");
                var preview = await ArchiveUiWork.LatestAsync(
                    talrorix.Localization.Strings.L("status.archive.previewRunning", "در حال تحلیل کامل پرونده‌های Excel و شناسنامه‌های ثبت لحظه‌ای..."), token =>
                    {
                        // Preview reads the workbook first, and Resolve then matches recordings
                        // under the root into the same object. Only the resolver receives the
                        // cancellation token.
                        var value = new InstantRegistrationExcelImporter(db).Preview(workbook);
                        ArchiveRecordingResolver.Resolve(value, recordingRoot, token);
                        return value;
                    }, _advancedArchiveSecurityContext.SessionCancellationToken);
                // A stale result is dropped here, leaving _aaImportPreview unchanged and commit
                // disabled.
                if (generation != _advancedArchiveUiGeneration) return;
                _aaImportPreview = preview;
                DgAAImportPreview.ItemsSource = _aaImportPreview.Items;
                // The five counts are rows, reliably matched recordings, ambiguous recordings,
                // people confirmed automatically and people waiting for review.
                TxtAAImportProgress.Text = string.Format(talrorix.Localization.Strings.L("status.archive.previewReady", "پیش‌نمایش آماده شد: {0} ردیف | {1} ضبط مطمئن | {2} ابهام | {3} شخص تأییدشده | {4} در صف بازبینی"), preview.Items.Count, preview.MatchedRecordingCount, preview.AmbiguousRecordingCount, preview.AutoPersonCount, preview.PendingPersonReviewCount);
                BtnAAImportCommit.IsEnabled = true;
                // The status text depends only on whether any recording is ambiguous.
                SetAdvancedArchiveStatus(preview.AmbiguousRecordingCount > 0 ? talrorix.Localization.Strings.L("status.archive.previewAmbiguous", "پیش‌نمایش آماده شد؛ مشخصات مبهم برای بازبینی باز شدند.") : talrorix.Localization.Strings.L("status.archive.previewReady", "پیش‌نمایش فاز ۳ آماده شد."), false);
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Commits the approved preview rows on a worker thread, with cancellation through
        /// BtnAAImportCancel.
        /// </summary>
        private async void BtnAAImportCommit_Click(object sender, RoutedEventArgs e)
        {
            // Snapshots are taken before the try so that catch and finally can compare the
            // generation even if the readiness check throws. They are read again once the check
            // has finished, since that check can change the database or the generation.
            var generation = _advancedArchiveUiGeneration;
            var database = _advancedArchiveDatabase;
            var preview = _aaImportPreview;
            CancellationTokenSource cancellation = null;
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync()) return;
                generation = _advancedArchiveUiGeneration;
                database = _advancedArchiveDatabase;
                preview = _aaImportPreview;
                // The preview is null when none was built or a new workbook was chosen after it.
                if (preview == null) throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.noPreview", "پیش‌نمایش معتبر وجود ندارد."));
                cancellation = new CancellationTokenSource();
                // Kept in a field so the cancel button can reach this run's source.
                _aaImportCancellation = cancellation;
                BtnAAImportCommit.IsEnabled = false;
                BtnAAImportCancel.IsEnabled = true;
                // Only rows marked ApprovedForImport are committed, keyed by SourceKey with
                // ordinal comparison; duplicate keys collapse into one entry. With no approved
                // rows an empty set is passed.
                var approved = new HashSet<string>(preview.Items.Where(x => x.ApprovedForImport).Select(x => x.SourceKey), StringComparer.Ordinal);
                // The captured database is used rather than the field, so a database swap during
                // the run does not redirect the writes.
                var result = await Task.Run(() => new InstantRegistrationExcelImporter(database).Commit(preview, approved, cancellation.Token));
                // The import ran on a worker thread with values captured before it started; if the
                // screen was reset, the database swapped or the session changed meanwhile, the
                // result belongs to another context and must not touch the current controls. A lease
                // renewal in place keeps office, actor, role and permission version, so its result is shown.
                if (generation != _advancedArchiveUiGeneration || !ReferenceEquals(database, _advancedArchiveDatabase) || _advancedArchiveSecurityContext == null || preview.OfficeId != _advancedArchiveSecurityContext.OfficeId || preview.ActorId != _advancedArchiveSecurityContext.ActorId || preview.RoleCode != _advancedArchiveSecurityContext.RoleCode || preview.PermissionVersion != _advancedArchiveSecurityContext.PermissionVersion)
                    return;
                // Three outcomes: cancelled; already completed, where only the re-linked recording
                // count is shown; or a full import with six counts.
                TxtAAImportProgress.Text = result.WasCancelled
                    ? talrorix.Localization.Strings.L("status.archive.importCancelled", "ورود متوقف شد؛ دسته ناقص قابل‌ردیابی و اصلاح ثبت شد.")
                    : (result.WasAlreadyCompleted ? string.Format(talrorix.Localization.Strings.L("status.archive.importAlreadyCompleted", "این فایل قبلاً وارد و اتصال لرزه‌نگاره‌های آن اصلاح شد: {0}"), result.LinkedRecordings)
                    : string.Format(talrorix.Localization.Strings.L("status.archive.importResult", "ورود انجام شد: {0} ردیف | {1} تکراری | {2} لرزه‌نگاره متصل | {3} شخص خودکار | {4} در صف بازبینی | {5} تداخل"), result.Imported, result.SkippedAsExisting, result.LinkedRecordings, result.AutoLinkedPeople, result.PendingPersonReviews, result.Conflicts));
                if (!result.WasCancelled) BtnAAImportCommit.IsEnabled = false;
                // The candidate list is filtered to the batch this commit produced.
                RefreshAdvancedArchiveDocuments();
                RefreshAdvancedArchiveDashboard();
                RefreshAdvancedArchiveImportHistory();
                RefreshAAPersonCandidates(result.BatchId);
            }
            catch (OperationCanceledException)
            {
                // Cancelling an import is a normal user-controlled workflow. Do not
                // convert it into an application error.
                if (generation == _advancedArchiveUiGeneration)
                    SetAdvancedArchiveStatus(talrorix.Localization.Strings.L("status.archive.importCancelled", "ورود متوقف شد؛ دسته ناقص قابل‌ردیابی و اصلاح ثبت شد."), false);
            }
            catch (Exception ex)
            {
                // Errors from a run whose screen has since been reset are not shown, so they
                // cannot overwrite the status of the newer context.
                if (generation == _advancedArchiveUiGeneration) SetAdvancedArchiveStatus(ex.Message, true);
            }
            finally
            {
                // The field is cleared only while it still refers to this run's source, so a newer
                // commit's source stays reachable. Disposal follows once the field no longer
                // points at it.
                if (ReferenceEquals(_aaImportCancellation, cancellation)) _aaImportCancellation = null;
                cancellation?.Dispose();
                // Buttons are reset only when the screen is still the same generation; otherwise
                // they belong to the newer context.
                if (generation == _advancedArchiveUiGeneration)
                {
                    BtnAAImportCommit.IsEnabled = false;
                    BtnAAImportCancel.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Opens Explorer at the recording folder of the selected preview row. Both permission
        /// demands run before the row is looked at.
        /// </summary>
        private void BtnAAOpenRecordedFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                _advancedArchiveSecurityContext.Demand(ArchivePermission.Read);
                _advancedArchiveSecurityContext.Demand(ArchivePermission.Video);
                // Needs a selected row, a preview, and a passing Verify of that row against the
                // preview.
                if (!(DgAAImportPreview.SelectedItem is InstantRegistrationImportItem item) || _aaImportPreview == null || !ArchiveRecordingResolver.Verify(_aaImportPreview, item))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.noLocalPreview", "ابتدا پیش‌نمایش محلی نتیجه‌مند بسازید و سپس ردیف را انتخاب کنید."));
                // Any exception from listing the files lands in the catch, and then Explorer is
                // not started.
                ArchiveRecordedFileReader.ListFiles(_aaImportPreview.RecordingRootPath, item.RecordingRelativeFolder, item.StableSabtId, true, _advancedArchiveSecurityContext.SessionCancellationToken);
                var path = Path.GetFullPath(Path.Combine(_aaImportPreview.RecordingRootPath, item.RecordingRelativeFolder));
                // The path is quoted so that spaces in it do not split Explorer's argument.
                Process.Start("explorer.exe", "\"" + path + "\"");
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Opens Explorer at the recording folder linked to the document being edited, after
        /// checking the folder and its files.
        /// </summary>
        private async void BtnAAOpenRecordedFolderForDocument_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync()) return;
                if (string.IsNullOrWhiteSpace(_editingAdvancedArchiveDocumentId))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.noLocalDocument", "ابتدا یک سند را انتخاب یا ذخیره کنید."));
                _advancedArchiveSecurityContext.Demand(ArchivePermission.Video);
                var docId = _editingAdvancedArchiveDocumentId;
                // The relative folder comes from the database on a worker thread; an empty result
                // means no recording is linked.
                var relative = await Task.Run(() => _advancedArchiveDatabase.GetRecordedFolderRelativePath(docId));
                if (string.IsNullOrWhiteSpace(relative))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("status.archive.noLocalRecordings", "این سند هیچ لرزه‌نگاره‌ای به پوشه ضبط متصل ندارد."));
                var root = string.IsNullOrWhiteSpace(_archiveRootPath) ? LoadArchiveRootPath() : _archiveRootPath;
                if (string.IsNullOrWhiteSpace(root))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.recordingRootRequired", "برای بایگانی پیشرفته ابتدا پوشه لرزه‌نگاره‌ها را در تنظیمات انتخاب کنید."));
                // The root is normalised and trailing separators are removed so the prefix check
                // works. For example, root "D:\Rec\" becomes "D:\Rec", and the folder must then
                // start with "D:\Rec\". A relative "..\Other" resolves to "D:\Other" and fails,
                // and "D:\Recordings" cannot match "D:\Rec".
                root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var folder = Path.GetFullPath(Path.Combine(root, relative));
                if (!folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("status.archive.localRecordingsMissing", "پوشه محلی این سند پیدا نشد."));
                // The document supplies StableSabtId for the file listing. A missing document and
                // a folder with zero matching files both give the same missing-folder message.
                var document = await Task.Run(() => _advancedArchiveDatabase.GetDocument(docId));
                if (document == null || ArchiveRecordedFileReader.ListFiles(root, relative, document.StableSabtId, true, _advancedArchiveSecurityContext.SessionCancellationToken).Count == 0)
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("status.archive.localRecordingsMissing", "پوشه محلی این سند پیدا نشد."));
                System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// The field is null when no commit is running, so the click then does nothing.
        /// </summary>
        private void BtnAAImportCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_aaImportCancellation != null) _aaImportCancellation.Cancel();
        }

        /// <summary>
        /// Loads at most AaSearchPageSize history rows and is skipped while the grid does not
        /// exist.
        /// </summary>
        private async void RefreshAdvancedArchiveImportHistory()
        {
            if (DgAAImportHistory != null) await ReadArchiveAsync(talrorix.Localization.Strings.L("status.archive.historyLoading", "در حال بارگذاری تاریخچه بایگانی..."), (db, token) => db.GetImportHistory(AaSearchPageSize), rows => DgAAImportHistory.ItemsSource = rows);
        }

        /// <summary>
        /// A null batch id becomes an empty string before the query.
        /// </summary>
        private async void RefreshAAPersonCandidates(string batchId)
        {
            if (DgAAPersonCandidates != null) await ReadArchiveAsync(talrorix.Localization.Strings.L("status.archive.candidatesLoading", "در حال بارگذاری صف تأیید اشخاص..."), (db, token) => db.GetPendingPersonCandidates(batchId ?? string.Empty), rows => DgAAPersonCandidates.ItemsSource = rows);
        }

        private void BtnAARefreshCandidates_Click(object sender, RoutedEventArgs e)
        {
            try { RefreshAAPersonCandidates(string.Empty); }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Approves a person candidate, either linking it to the person selected in the people grid
        /// or creating a new Natural person from the candidate's name and identifier.
        /// </summary>
        private async void BtnAAApproveCandidate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(DgAAPersonCandidates.SelectedItem is ImportPersonCandidateReview candidate))
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.noCandidateSelected", "یک نامزد شخص را انتخاب کنید."));
                var selectedPerson = DgAAPeople.SelectedItem as ArchivePersonSummary;
                // A new person needs an identifier of exactly NationalIdentifierLength characters.
                // When an existing person is selected, this check is skipped.
                if (selectedPerson == null && (candidate.NationalIdentifier ?? string.Empty).Length != NationalIdentifierLength)
                    throw new InvalidOperationException(talrorix.Localization.Strings.L("error.archive.candidateIdentityRequired", "برای شخص جدید باید کد ملی یا شناسه معتبر وجود داشته باشد، یا شخص موجود را در جدول انتخاب کنید."));
                // Exactly one of the two is set: created is null when linking an existing person,
                // and existingId is empty when creating a new one.
                var created = selectedPerson == null ? new ArchivePerson { PersonType = ArchivePersonType.Natural, FirstName = candidate.DisplayName, NationalIdentifier = candidate.NationalIdentifier } : null;
                var candidateId = candidate.CandidateId;
                var existingId = selectedPerson == null ? string.Empty : selectedPerson.Id;
                var role = candidate.RoleCode;
                await WriteArchiveAsync((db, token) => { db.ApprovePersonCandidate(candidateId, existingId, created, role); return true; });
                // The list is reloaded for the candidate's own batch, so the approved entry drops
                // out of view.
                RefreshAAPersonCandidates(candidate.BatchId);
                RefreshAdvancedArchivePeople();
                SetAdvancedArchiveStatus(talrorix.Localization.Strings.L("status.archive.candidateApproved", "نامزد شخص تأیید شد و به سند/بایگانی متصل شد."), false);
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        private void BtnAAAdvancedSearch_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each new search starts again at page 1.
                _aaSearchPage = 1;
                RefreshAdvancedArchiveSearch();
            }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        /// <summary>
        /// Runs the paged search with criteria taken from the form and shows the results together
        /// with a summary of the active filters.
        /// </summary>
        private async void RefreshAdvancedArchiveSearch()
        {
            try
            {
                if (!await EnsureAdvancedArchiveReadyAsync()) return;
                var criteria = BuildAdvancedArchiveSearchCriteria();
                criteria.Page = _aaSearchPage;
                criteria.PageSize = AaSearchPageSize;
                await ReadArchiveAsync(talrorix.Localization.Strings.L("status.archive.searchRunning", "در حال جستجو در پایگاه داده متمرکز..."), (db, token) => db.SearchDocumentsAdvanced(criteria), rows =>
                {
                    // An empty page beyond the first steps back one page and searches again. For
                    // example, an empty page 4 leads to a search of page 3, repeating until rows
                    // appear or page 1 is reached. This corrects a Next click past the last page.
                    if (rows.Count == 0 && criteria.Page > 1) { _aaSearchPage = criteria.Page - 1; RefreshAdvancedArchiveSearch(); return; }
                    DgAADocuments.ItemsSource = rows;
                    TxtAAPageState.Text = talrorix.Localization.Strings.L("archives.pageShort", "صفحه ") + _aaSearchPage;
                    var fieldDefinition = CmbAASearchField.SelectedItem as ArchiveSearchFieldDefinition;
                    var documentTypeText = CmbAAFilterType.SelectedItem is ArchiveDocumentTypeItem type ? type.DisplayTitle : talrorix.Localization.Strings.L("common.all", "همه");
                    // Empty person or field values and an unselected type or field are shown as
                    // the "all" or "any" texts.
                    TxtAAActiveFilters.Text = string.Format(talrorix.Localization.Strings.L("archives.activeFilters", "نوع: {0} | شخص: {1} | فیلد: {2} | مقدار: {3}"), documentTypeText, string.IsNullOrWhiteSpace(criteria.PersonText) ? talrorix.Localization.Strings.L("common.all", "همه") : criteria.PersonText, fieldDefinition == null ? talrorix.Localization.Strings.L("archives.allFields", "همه فیلدها") : fieldDefinition.DisplayTitle, string.IsNullOrWhiteSpace(criteria.FieldText) ? talrorix.Localization.Strings.L("archives.anyValue", "هر مقدار") : criteria.FieldText);
                });
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { SetAdvancedArchiveStatus(ex.Message, true); }
        }

        private void BtnAAPreviousPage_Click(object sender, RoutedEventArgs e) { if (_aaSearchPage > 1) { _aaSearchPage--; RefreshAdvancedArchiveSearch(); } }

        /// <summary>
        /// Next increments the page without knowing the total; the step-back on an empty page
        /// corrects any overshoot.
        /// </summary>
        private void BtnAANextPage_Click(object sender, RoutedEventArgs e) { _aaSearchPage++; RefreshAdvancedArchiveSearch(); }

        /// <summary>
        /// Searches the recording root for original legacy recordings by serial and year, without
        /// using the database.
        /// </summary>
        private async void BtnAAFindLegacyRecordings_Click(object sender, RoutedEventArgs e)
        {
            // The counter is bumped before any early return, so any lookup already in flight has
            // its result discarded even when this click stops early.
            var generation = ++_aaLegacySearchGeneration;
            if (TxtAALegacyState == null || DgAALegacyRecordings == null) return;
            DgAALegacyRecordings.ItemsSource = null;
            // In remote view no direct folder scan is made.
            if (_archiveRemoteView) { TxtAALegacyState.Text = talrorix.Localization.Strings.L("status.archive.remoteLegacyUnavailable", "در حالت اشتراک، عبور امنیت‌کنترل‌شده باز است اما دسترسی مستقیم به پوشه سرور اجرا نمی‌شود."); return; }
            // The context is captured once; its session token cancels the scan, and IsRevoked is
            // checked again after it.
            var security = _advancedArchiveSecurityContext;
            if (security == null || !security.Has(ArchivePermission.Read)) { TxtAALegacyState.Text = talrorix.Localization.Strings.L("status.archive.filesDenied", "جستجوی فایل‌های قدیمی به دسترسی خواندن فایل‌های بایگانی نیاز دارد."); return; }
            var serial = TxtAALegacySerial.Text;
            var year = TxtAALegacyYear.Text;
            var root = string.IsNullOrWhiteSpace(_archiveRootPath) ? LoadArchiveRootPath() : _archiveRootPath;
            TxtAALegacyState.Text = talrorix.Localization.Strings.L("status.archive.legacyScanning", "در حال پیداکردن فایل‌های اصلی ثبت لحظه‌ای به‌صورت فقط خواندنی...");
            try
            {
                var rows = await Task.Run(() => ArchiveLegacyRecordingLookup.FindBySequence(root, serial, year, security.SessionCancellationToken));
                // A newer click or a revoked session drops these rows.
                if (generation != _aaLegacySearchGeneration || security.IsRevoked) return;
                DgAALegacyRecordings.ItemsSource = rows;
                // A non-zero result shows the row count followed by the found text.
                TxtAALegacyState.Text = rows.Count == 0 ? talrorix.Localization.Strings.L("status.archive.legacyNone", "فایل اصلی برای این مشخصات پیدا نشد.") : rows.Count.ToString() + talrorix.Localization.Strings.L("status.archive.legacyFound", " همسان‌سازی خودکار جلسه پایان یافت.");
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { if (generation == _aaLegacySearchGeneration) TxtAALegacyState.Text = ex.Message; }
        }

        /// <summary>
        /// Moves the document selected in the search grid to the Reception workspace.
        /// </summary>
        private void BtnAAOpenSelectedDocument_Click(object sender, RoutedEventArgs e)
        {
            if (!(DgAADocuments?.SelectedItem is ArchiveDocumentSummary row)) { SetAdvancedArchiveStatus(talrorix.Localization.Strings.L("status.archive.selectDocument", "یک سند یا بایگانی را برای بازگشایی انتخاب کنید."), true); return; }
            if (TxtAASelectedDocumentContext != null && !string.Equals(_editingAdvancedArchiveDocumentId, row.Id, StringComparison.Ordinal)) TxtAASelectedDocumentContext.Text = talrorix.Localization.Strings.L("status.archive.selectedDocument", "سند منتخب برای بازگشایی.");
            // Any standalone legacy recording selection is cleared, so a document and a legacy row
            // are never active together.
            _aaStandaloneLegacyFolder = string.Empty;
            _aaStandaloneLegacyStableId = string.Empty;
            // Only an actually loaded document may keep edit mode. Otherwise a stale
            // selection from another page, workspace transition or failed open can
            // cause the next save to update an unrelated record.
            if (!string.Equals(_editingAdvancedArchiveDocumentId, row.Id, StringComparison.Ordinal)) _editingAdvancedArchiveDocumentId = string.Empty;
            // The check below runs after this switch, so an id that is set during the switch
            // counts as an opened document.
            ApplyAdvancedArchiveWorkspace(AdvancedArchiveWorkspace.Reception);
            if (string.IsNullOrWhiteSpace(_editingAdvancedArchiveDocumentId)) SetAdvancedArchiveStatus(talrorix.Localization.Strings.L("status.archive.openFailed", "بازگشایی سند ناموفق بود؛ فرم به‌عنوان رکورد جدید باقی مانده است."), false);
        }

        /// <summary>
        /// A double-click is routed to the same handler as the open button.
        /// </summary>
        private void DgAALegacyRecordings_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DgAALegacyRecordings != null && DgAALegacyRecordings.SelectedItem != null)
                BtnAAOpenLegacyRecording_Click(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Makes the selected legacy row the standalone context of the Reception workspace by
        /// storing its folder and stable id, without loading any database document.
        /// </summary>
        private void BtnAAOpenLegacyRecording_Click(object sender, RoutedEventArgs e)
        {
            if (!(DgAALegacyRecordings?.SelectedItem is ArchiveLegacyRecordingRow row))
            {
                SetAdvancedArchiveStatus(talrorix.Localization.Strings.L("status.archive.selectLegacyRecording", "یک ردیف از بایگانی ثبت لحظه‌ای را برای بازگشایی انتخاب کنید."), true);
                return;
            }
            // Without Read permission, or in remote view, the handler returns silently.
            if (_advancedArchiveSecurityContext == null || !_advancedArchiveSecurityContext.Has(ArchivePermission.Read))
                return;
            if (_archiveRemoteView)
            {
                return;
            }
            _aaStandaloneLegacyFolder = row.RelativeFolder;
            _aaStandaloneLegacyStableId = row.StableSabtId;
            if (TxtAASelectedDocumentContext != null)
                TxtAASelectedDocumentContext.Text = talrorix.Localization.Strings.L("status.archive.selectedRecording", "ردیف بایگانی ثبت لحظه‌ای انتخاب شد: شماره ") + row.SequenceNumber + talrorix.Localization.Strings.L("status.archive.selectedDate", " تاریخ ") + row.DocumentDate + talrorix.Localization.Strings.L("archives.stableId", " کد یکتا ") + row.StableSabtId;
            // The editing id, attachments and document selection are cleared, so the next save
            // cannot update a previously loaded document.
            _editingAdvancedArchiveDocumentId = string.Empty;
            if (DgAAAttachments != null)
                DgAAAttachments.ItemsSource = null;
            if (DgAADocuments != null)
                DgAADocuments.SelectedItem = null;
            ApplyAdvancedArchiveWorkspace(AdvancedArchiveWorkspace.Reception);
        }

        /// <summary>
        /// Reloads the attachments of the document being edited and the scanner state text, then
        /// reselects the attachment that was selected before.
        /// </summary>
        private async void RefreshAdvancedArchiveGallery()
        {
            // Recorded files are refreshed first, even when the early return below skips the
            // attachments.
            RefreshAdvancedArchiveRecordedFiles();
            var id = _editingAdvancedArchiveDocumentId;
            if (DgAAAttachments == null || string.IsNullOrEmpty(id) || _archiveRemoteView) return;
            // The selected attachment's id is remembered so it can be selected again after the
            // reload.
            var selected = (DgAAAttachments.SelectedItem as ArchiveAttachmentInfo)?.AttachmentId;
            var security = _advancedArchiveSecurityContext;
            var root = ArchiveLocalAttachmentRoot();
            await ReadArchiveAsync(talrorix.Localization.Strings.L("status.archive.galleryLoading", "در حال بارگذاری پیوست‌های امن این سند..."), (db, token) =>
            {
                // The scanner text is cached in _archiveScannerAvailability, so a scanner service
                // is built to probe WIA only while that cache is null.
                return new
                {
                    Items = db.GetAttachments(id),
                    Wia = _archiveScannerAvailability ?? (new ArchiveScannerService(new ArchiveAttachmentStore(db, security, root, DailyScanMaxFileBytes), security).IsWiaAvailable ? talrorix.Localization.Strings.L("status.archive.scannerReady", "دستگاه WIA اکنون در دسترس است.") : talrorix.Localization.Strings.L("archive.scanner.notDetected", "دستگاه اسکنر فعال پیدا نشد. مسیر فایل داخل شبکه همچنان انتخاب می‌شود."))
                };
            }, value =>
            {
                DgAAAttachments.ItemsSource = value.Items;
                if (selected != null)
                {
                    // Reselects by id; if the attachment is gone, FirstOrDefault gives null and
                    // nothing is selected.
                    DgAAAttachments.SelectedItem = value.Items.FirstOrDefault(x => x.AttachmentId == selected);
                }
                // Storing the text fills the cache that the query above consults on later loads.
                _archiveScannerAvailability = value.Wia; TxtAAScannerState.Text = value.Wia;
            }, 0, id);
        }
    }
}
