/*
 * Opens a daily scan record picked from a search result, either as a read-only details view or as
 * the scan window. OpenDailyScanFromSearch first sends reports that have no local PDF but do have
 * a daily Excel record down the spreadsheet paths. Otherwise
 * TryBuildVerifiedDailyScanRowFromReport turns the report into an ArchiveLogRow whose PDF files
 * share one folder under _archiveRootPath and one base id, and TryGetVerifiedDailyScanFolder
 * rechecks that row before a window opens. Failures become ShowArchiveNotice messages rather than
 * escaping exceptions. The remaining helpers build the borderless right-to-left window shell, its
 * framed content, buttons and text, and map a document code to arrays of role and kind entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IO = System.IO;

namespace talrorix
{
    public partial class MainWindow
    {
        /// <summary>
        /// The sender is expected to be a Button whose DataContext is an ArchiveReportRow. viewOnly
        /// picks the details window over the scan window, and it also picks the action name that
        /// titles any notice.
        /// </summary>
        private void OpenDailyScanFromSearch(object sender, bool viewOnly)
        {
            string actionName = viewOnly ? baa.cjg.EW() : baa.cjg.Ev();

            try
            {
                ArchiveReportRow report = (sender as System.Windows.Controls.Button)?.DataContext as ArchiveReportRow;

                // The spreadsheet shortcut is taken only when the report has no local PDF and has
                // a unique code. If no Excel record exists for that code, control falls through to
                // PDF verification.
                if (report != null && !report.HasLocalPdf && !string.IsNullOrWhiteSpace(report.UniqueCode))
                {
                    DailyExcelRecord excelRecord = GetDailyExcelById(report.UniqueCode);

                    if (excelRecord != null)
                    {
                        if (viewOnly)
                        {
                            ShowDailyExcelOnlyCase(report);
                        }
                        else
                        {
                            ShowDailyExcelHistoricalScan(excelRecord);
                        }

                        // Returning here skips the PDF checks and the NotifyAll call below.
                        return;
                    }
                }

                ArchiveLogRow row;
                string verificationError;

                // A null report also ends here, with a notice. This happens when the sender is not
                // a button or its DataContext is not an ArchiveReportRow.
                if (!TryBuildVerifiedDailyScanRowFromReport(report, out row, out verificationError))
                {
                    ShowArchiveNotice(actionName, verificationError);
                    return;
                }

                string documentId;
                string verifiedFolder;
                string folderError;

                if (!TryGetVerifiedDailyScanFolder(row, out documentId, out verifiedFolder, out folderError))
                {
                    ShowArchiveNotice(actionName, folderError);
                    return;
                }

                if (viewOnly)
                {
                    ShowDailyScanDetailsWindow(row, documentId, verifiedFolder);
                }
                else
                {
                    ShowDailyScanWindow(row, documentId, verifiedFolder);
                }

                // The report is notified only on the verified PDF path, after the window call
                // returns; the spreadsheet path returns before this point.
                if (report != null)
                    report.NotifyAll();
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while building a window, is reduced to its
                // message and shown under the same action name.
                ShowArchiveNotice(actionName, ex.Message);
            }
        }

        /// <summary>
        /// Builds a row straight from an Excel record and opens the scan window without any PDF
        /// verification. The record id becomes the group key and, passed through
        /// ConvertToEnglishDigits, the document id. The final, backup and video paths are set from
        /// baa.cjg.k() rather than from files.
        /// </summary>
        private void ShowDailyExcelHistoricalScan(DailyExcelRecord record)
        {
            if (record == null)
                throw new InvalidOperationException(baa.cjg.Ew());

            string folder = GetDailyHistoricalScanFolder(record);

            // Display fields go through ToFaDigits and FormatPersianDate, while the raw fields
            // keep the record values unchanged.
            ArchiveLogRow row = new ArchiveLogRow
            {
                GroupKey = record.Id,
                DocumentCode = ToFaDigits(record.DocumentCode),
                DocumentTitle = record.Title,
                SerialRaw = record.Sequence,
                SerialText = ToFaDigits(record.Sequence),
                DateRaw = record.DocumentDate,
                DateText = FormatPersianDate(record.DocumentDate),
                FolderPath = folder,
                FinalPath = baa.cjg.k(),
                BackupPath = baa.cjg.k(),
                VideoPath = baa.cjg.k()
            };

            ShowDailyScanWindow(row, ConvertToEnglishDigits(record.Id), folder);
        }

        /// <summary>
        /// Cross-checks a search report against files on disk before building a row. The root must
        /// exist, and any named final or backup file must exist and share one directory; with no
        /// named files, the report folder must exist. That folder must sit strictly under the root.
        /// With no named files, the folder is searched for matching PDFs. All files must then carry
        /// one base id and agree on serial and date.
        /// </summary>
        private bool TryBuildVerifiedDailyScanRowFromReport(
            ArchiveReportRow report,
            out ArchiveLogRow row,
            out string error)
        {
            row = null;
            // Setting error at the start means it has a defined value from baa.cjg.k() on the
            // success path.
            error = baa.cjg.k();

            if (report == null)
            {
                error = baa.cjg.EX();
                return false;
            }

            if (string.IsNullOrWhiteSpace(_archiveRootPath) || !IO.Directory.Exists(_archiveRootPath))
            {
                error = baa.cjg.Ex();
                return false;
            }

            try
            {
                List<string> verifiedFiles = new List<string>();
                string candidateFolder = report.FolderPath ?? baa.cjg.k();

                // Blank paths are skipped, but a non-blank path whose file is missing fails the
                // whole report instead of being ignored.
                foreach (string path in new[] { report.FinalPath, report.BackupPath })
                {
                    if (string.IsNullOrWhiteSpace(path))
                        continue;

                    if (!IO.File.Exists(path))
                    {
                        error = baa.cjg.EY();
                        return false;
                    }

                    verifiedFiles.Add(IO.Path.GetFullPath(path));
                }

                if (verifiedFiles.Count > 0)
                {
                    string actualFolder = IO.Path.GetDirectoryName(verifiedFiles[0]);

                    // The comparison ignores case. A final file in ...\A and a backup in ...\B
                    // fails even though both files exist.
                    bool sameDirectory = verifiedFiles.All(f =>
                        string.Equals(
                            IO.Path.GetDirectoryName(f),
                            actualFolder,
                            StringComparison.OrdinalIgnoreCase));

                    if (!sameDirectory)
                    {
                        error = baa.cjg.Ey();
                        return false;
                    }

                    // When files were named, their directory replaces report.FolderPath as the
                    // folder to use.
                    candidateFolder = actualFolder;
                }
                else if (string.IsNullOrWhiteSpace(candidateFolder) || !IO.Directory.Exists(candidateFolder))
                {
                    // This branch is reached only when no file paths were given, so the report's
                    // own folder has to exist.
                    error = baa.cjg.EZ();
                    return false;
                }

                candidateFolder = IO.Path.GetFullPath(candidateFolder);
                string fullRoot = IO.Path.GetFullPath(_archiveRootPath)
                                        .TrimEnd(IO.Path.DirectorySeparatorChar);
                // Appending the separator makes the prefix test demand a real child path. With
                // root C:\Archive, the folder C:\Archive2\x does not pass.
                string rootWithSeparator =
                    fullRoot + IO.Path.DirectorySeparatorChar;

                if (!candidateFolder.StartsWith(
                        rootWithSeparator,
                        StringComparison.OrdinalIgnoreCase))
                {
                    error = baa.cjg.Ez();
                    return false;
                }

                // The code is stripped of leading zeros, so "0042" is expected as "42" and
                // candidates are trimmed the same way. A blank expectation switches its filter off
                // below.
                string expectedDocumentCode = ConvertToEnglishDigits(
                        report.DocumentCode ?? baa.cjg.k())
                    .Trim()
                    .TrimStart('0');

                string expectedSerial = ConvertToEnglishDigits(
                        report.LastSerial ?? baa.cjg.k())
                    .Trim();

                // The expected date is the report date with every match of the pattern
                // baa.cjg.CO() removed.
                string expectedDate = System.Text.RegularExpressions.Regex.Replace(
                    ConvertToEnglishDigits(
                        report.DateRaw ?? baa.cjg.k()),
                    baa.cjg.CO(),
                    baa.cjg.k());

                // The folder is searched only when the report named no files. Every PDF that
                // passes the filters is added with its full path, so several may be collected.
                if (verifiedFiles.Count == 0)
                {
                    // Only the top level of the folder is searched, using the search pattern
                    // baa.cjg.CM().
                    string[] directoryPdfs = IO.Directory.GetFiles(
                        candidateFolder,
                        baa.cjg.CM(),
                        IO.SearchOption.TopDirectoryOnly);

                    foreach (string candidateFile in directoryPdfs)
                    {
                        // Group 3 of StoredPdfNameRegex gives the base id, and group 2 is handed
                        // to GetArchiveSerialFromFile. Names that don't match, or whose base id
                        // BuildParsedBase rejects, are skipped silently.
                        var candidateMatch = StoredPdfNameRegex.Match(
                            IO.Path.GetFileNameWithoutExtension(candidateFile)
                            ?? baa.cjg.k());

                        if (!candidateMatch.Success)
                            continue;

                        string baseId = ConvertToEnglishDigits(
                            candidateMatch.Groups[3].Value);

                        ParsedSabtPdfName candidateBase =
                            BuildParsedBase(baseId);

                        if (candidateBase == null)
                            continue;

                        string candidateDocument = ConvertToEnglishDigits(
                            candidateBase.DocumentCode ?? baa.cjg.k())
                            .TrimStart('0');

                        // Each of the code, serial and date filters applies only when its expected
                        // value is non-blank.
                        if (!string.IsNullOrWhiteSpace(expectedDocumentCode) &&
                            candidateDocument != expectedDocumentCode)
                        {
                            continue;
                        }

                        string candidateSerial = ConvertToEnglishDigits(
                            GetArchiveSerialFromFile(
                                candidateFile,
                                candidateMatch.Groups[2].Value)).Trim();

                        if (!string.IsNullOrWhiteSpace(expectedSerial) &&
                            candidateSerial != expectedSerial)
                        {
                            continue;
                        }

                        string candidateDate = ConvertToEnglishDigits(
                            TryGetPersianDateFromArchivePath(candidateFile)
                            ?? baa.cjg.k());

                        if (!string.IsNullOrWhiteSpace(expectedDate) &&
                            candidateDate != expectedDate)
                        {
                            continue;
                        }

                        verifiedFiles.Add(
                            IO.Path.GetFullPath(candidateFile));
                    }
                }

                // Collects the distinct base ids of the gathered files. Only ids that match
                // baa.cjg.dH() are kept; TryGetVerifiedDailyScanFolder applies the same pattern to
                // the document id.
                List<string> ids = verifiedFiles
                    .Select(ExtractArchiveBaseIdFromAnyName)
                    .Where(id =>
                        System.Text.RegularExpressions.Regex.IsMatch(
                            id ?? baa.cjg.k(),
                            baa.cjg.dH()))
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                // Fails when no file was gathered or no file yielded a valid id.
                if (verifiedFiles.Count == 0 || ids.Count == 0)
                {
                    error = baa.cjg.eA();
                    return false;
                }

                // Fails when more than one id was found, or when any file's id differs from
                // ids[0]. This includes a file whose id failed the pattern and was filtered out
                // above. For example, a folder search that matched two PDFs with different base
                // ids ends here.
                if (ids.Count != 1 || verifiedFiles.Any(file =>
                    ExtractArchiveBaseIdFromAnyName(file) != ids[0]))
                {
                    error = baa.cjg.ea();
                    return false;
                }

                // The single id is parsed again, and its document code is compared with leading
                // zeros stripped on both sides.
                ParsedSabtPdfName parsedBase = BuildParsedBase(ids[0]);

                if (parsedBase == null ||
                    (!string.IsNullOrWhiteSpace(expectedDocumentCode) &&
                     ConvertToEnglishDigits(
                         parsedBase.DocumentCode ?? baa.cjg.k())
                         .TrimStart('0') != expectedDocumentCode))
                {
                    error = baa.cjg.eB();
                    return false;
                }

                // Named files never went through the folder-search filters, so every file is
                // checked here against the name pattern and, where expected, the serial and the
                // date.
                foreach (string file in verifiedFiles)
                {
                    var nameMatch = StoredPdfNameRegex.Match(
                        IO.Path.GetFileNameWithoutExtension(file)
                        ?? baa.cjg.k());

                    if (!nameMatch.Success)
                    {
                        error = baa.cjg.eb();
                        return false;
                    }

                    if (!string.IsNullOrWhiteSpace(expectedSerial))
                    {
                        string fileSerial = ConvertToEnglishDigits(
                            GetArchiveSerialFromFile(
                                file,
                                nameMatch.Groups[2].Value)).Trim();

                        if (fileSerial != expectedSerial)
                        {
                            error = baa.cjg.eC();
                            return false;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(expectedDate))
                    {
                        string fileDate = ConvertToEnglishDigits(
                            TryGetPersianDateFromArchivePath(file)
                            ?? baa.cjg.k());

                        if (fileDate != expectedDate)
                        {
                            error = baa.cjg.ec();
                            return false;
                        }
                    }
                }

                // Final and backup files are chosen by the name prefixes baa.cjg.by() and
                // baa.cjg.bY(). A verified file matching neither prefix is left out of the row,
                // and a missing one leaves that path as baa.cjg.k().
                string finalFile = verifiedFiles.FirstOrDefault(file =>
                    (IO.Path.GetFileNameWithoutExtension(file)
                        ?? baa.cjg.k())
                    .StartsWith(
                        baa.cjg.by(),
                        StringComparison.Ordinal)) ?? baa.cjg.k();

                string backupFile = verifiedFiles.FirstOrDefault(file =>
                    (IO.Path.GetFileNameWithoutExtension(file)
                        ?? baa.cjg.k())
                    .StartsWith(
                        baa.cjg.bY(),
                        StringComparison.Ordinal)) ?? baa.cjg.k();

                // The group key is the verified id and SerialRaw takes the normalised serial. The
                // display fields and VideoPath are copied from the report as they are.
                row = new ArchiveLogRow
                {
                    GroupKey = ids[0],
                    DocumentCode = report.DocumentCode,
                    DocumentTitle = report.DocumentTitle,
                    SerialRaw = expectedSerial,
                    SerialText = report.LastSerial,
                    DateRaw = report.DateRaw,
                    DateText = report.LastDate,
                    FolderPath = candidateFolder,
                    FinalPath = finalFile,
                    BackupPath = backupFile,
                    VideoPath = report.VideoPath
                };

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from file-system calls become a false result, with baa.cjg.eD()
                // placed before the exception message.
                error = baa.cjg.eD() + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Rechecks a built row just before a window opens: the id must fit the pattern, the folder
        /// must exist strictly inside the root, and at least one existing PDF must sit in that
        /// folder with that id, unless the row is a spreadsheet-only case.
        /// </summary>
        private bool TryGetVerifiedDailyScanFolder(
            ArchiveLogRow row,
            out string documentId,
            out string folder,
            out string error)
        {
            // For a null row, GroupKey falls back to baa.cjg.k(); at the latest, the row == null
            // test below rejects it.
            documentId = ConvertToEnglishDigits(row?.GroupKey ?? baa.cjg.k());
            folder = baa.cjg.k();
            error = baa.cjg.k();

            if (!System.Text.RegularExpressions.Regex.IsMatch(documentId, baa.cjg.dH()))
            {
                error = baa.cjg.ed();
                return false;
            }

            // Because of short-circuiting, EnsureArchiveRowFolder runs only for a non-null row
            // whose id passed the pattern. Its result decides the check, so it runs before the
            // folder is read.
            if (row == null || !EnsureArchiveRowFolder(row) || string.IsNullOrWhiteSpace(_archiveRootPath))
            {
                error = baa.cjg.eE();
                return false;
            }

            try
            {
                folder = IO.Path.GetFullPath(row.FolderPath);
                string fullRoot = IO.Path.GetFullPath(_archiveRootPath)
                                        .TrimEnd(IO.Path.DirectorySeparatorChar);
                string rootWithSeparator = fullRoot + IO.Path.DirectorySeparatorChar;

                if (!folder.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
                    !IO.Directory.Exists(folder))
                {
                    // Checks inside the try block throw instead of returning, so the catch below
                    // handles every failure the same way: it clears the folder and passes on the
                    // message.
                    throw new InvalidOperationException(baa.cjg.ee());
                }

                bool hasPdf = false;

                foreach (string path in new[] { row.FinalPath, row.BackupPath })
                {
                    // Missing or blank paths are skipped here, whereas the build step failed on a
                    // missing named file.
                    if (string.IsNullOrWhiteSpace(path) || !IO.File.Exists(path))
                        continue;

                    if (!string.Equals(IO.Path.GetFullPath(IO.Path.GetDirectoryName(path)), folder, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(baa.cjg.eF());
                    }

                    if (!string.Equals(ExtractArchiveBaseIdFromAnyName(path), documentId, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException(baa.cjg.ef());
                    }

                    hasPdf = true;
                }

                // A folder with no usable PDF is not opened even if it is valid, unless the row is
                // a spreadsheet-only case: no PDF paths and a daily Excel record under this id.
                if (!hasPdf && !(string.IsNullOrWhiteSpace(row.FinalPath) && string.IsNullOrWhiteSpace(row.BackupPath) && GetDailyExcelById(documentId) != null))
                    throw new InvalidOperationException(baa.cjg.eG());

                return true;
            }
            catch (Exception ex)
            {
                // The folder is cleared so that a caller never gets a half-checked path together
                // with a false result.
                error = ex.Message;
                folder = baa.cjg.k();
                return false;
            }
        }

        /// <summary>
        /// Creates a borderless, transparent, right-to-left window that is owned by and centred on
        /// this window. WPF requires WindowStyle.None when AllowsTransparency is set. The minimum
        /// size is capped by the requested size: a width of 400 gives MinWidth 400, and 900 gives
        /// 570. The font comes from resource baa.cjg.Bu() when that is a FontFamily, otherwise from
        /// the family named by baa.cjg.eg().
        /// </summary>
        private Window CreateDailyScanWindowShell(string title, double width, double height)
        {
            Window window = new Window
            {
                Title = title,
                Width = width,
                Height = height,
                MinWidth = Math.Min(width, 570),
                MinHeight = Math.Min(height, 390),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                Background = Brushes.Transparent,
                AllowsTransparency = true,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = TryFindResource(baa.cjg.Bu()) as System.Windows.Media.FontFamily ??
                             new System.Windows.Media.FontFamily(baa.cjg.eg())
            };

            // With no title bar, Escape is the keyboard way to close the window. Handling it in
            // the preview phase catches it before focused child controls do, and Handled stops
            // further routing.
            window.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Escape)
                {
                    window.Close();
                    e.Handled = true;
                }
            };

            return window;
        }

        /// <summary>
        /// Wraps the content in a rounded white border with a 10-unit margin, so the drop shadow
        /// has room inside the transparent window. Any content the window already had is replaced.
        /// </summary>
        private static void ApplyDailyScanWindowContent(Window window, UIElement content)
        {
            Border outer = new Border
            {
                Background = Brushes.White,
                BorderBrush = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Margin = new Thickness(10),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 18,
                    ShadowDepth = 3,
                    Opacity = 0.16
                }
            };

            outer.Child = content;
            window.Content = outer;
        }

        /// <summary>
        /// A primary button gets a blue background with white text, and any other button gets light
        /// grey with dark text. New brushes are created on every call.
        /// </summary>
        private static System.Windows.Controls.Button CreateDailyScanButton(string text, bool primary = false)
        {
            return new System.Windows.Controls.Button
            {
                Content = text,
                Padding = new Thickness(18, 9, 18, 9),
                MinHeight = 38,
                Margin = new Thickness(5),
                Background = primary
                    ? new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(37, 99, 235))
                    : new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(241, 245, 249)),
                Foreground = primary
                    ? Brushes.White
                    : new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(30, 41, 59)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
        }

        /// <summary>
        /// Creates right-aligned, wrapping right-to-left text in the same dark colour as the
        /// non-primary buttons. bold maps to SemiBold rather than Bold.
        /// </summary>
        private static TextBlock CreateDailyScanText(string text, int fontSize = 13, bool bold = false)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(30, 41, 59)),
                TextWrapping = TextWrapping.Wrap,
                FlowDirection = FlowDirection.RightToLeft,
                TextAlignment = TextAlignment.Right,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                Margin = new Thickness(3, 6, 3, 6)
            };
        }

        /// <summary>
        /// Maps a trimmed document code, with null treated as baa.cjg.k(), to a two-element array.
        /// Prefix and exact-match tests run in order and the first match wins, so their order
        /// matters for any code that fits more than one prefix.
        /// </summary>
        private static string[] DailyScanRoles(string code)
        {
            code = (code ?? baa.cjg.k()).Trim();

            if (code.StartsWith(baa.cjg.eH(), StringComparison.Ordinal))
                return new[] { baa.cjg.eh(), baa.cjg.eI() };
            if (code.StartsWith(baa.cjg.CA(), StringComparison.Ordinal))
                return new[] { baa.cjg.ei(), baa.cjg.eJ() };
            if (code == baa.cjg.ej() || code == baa.cjg.eK())
                return new[] { baa.cjg.ek(), baa.cjg.eL() };
            // This branch is an exact match against a set of seven codes, not a prefix test.
            if (code == baa.cjg.el() || code == baa.cjg.eM() ||
                code == baa.cjg.em() || code == baa.cjg.eN() ||
                code == baa.cjg.en() || code == baa.cjg.eO() ||
                code == baa.cjg.eo())
                return new[] { baa.cjg.eP(), baa.cjg.ep() };
           if (code.StartsWith(baa.cjg.Ca(), StringComparison.Ordinal))
                return new[] { baa.cjg.eQ(), baa.cjg.eq() };
            if (code.StartsWith(baa.cjg.eR(), StringComparison.Ordinal))
                return new[] { baa.cjg.er(), baa.cjg.eS() };
            if (code.StartsWith(baa.cjg.es(), StringComparison.Ordinal))
                return new[] { baa.cjg.eT(), baa.cjg.et() };
            if (code.StartsWith(baa.cjg.eU(), StringComparison.Ordinal))
                return new[] { baa.cjg.eu(), baa.cjg.eV() };
            if (code.StartsWith(baa.cjg.ev(), StringComparison.Ordinal))
                return new[] { baa.cjg.eW(), baa.cjg.ew() };

            // A code that matches no test gets a single-element array, so callers cannot assume
            // two entries.
            return new[] { baa.cjg.eX() };
        }

        /// <summary>
        /// Builds a list that always starts with two entries and always ends with two. Codes in the
        /// first set add three entries in between, and codes in the second set add four. A code
        /// found in both sets gets both blocks, so the result holds 4, 7, 8 or 11 entries.
        /// </summary>
        private static string[] DailyScanKinds(string code)
        {
            code = (code ?? baa.cjg.k()).Trim();
            List<string> result = new List<string> { baa.cjg.ex(), baa.cjg.eY() };

            // Membership is an exact, case-sensitive match on the trimmed code, not a prefix test
            // as in DailyScanRoles.
            bool contractOnly =
                new[]
                {
                    baa.cjg.em(), baa.cjg.eO(), baa.cjg.ey(), baa.cjg.eZ(),
                    baa.cjg.ez(), baa.cjg.FA(), baa.cjg.Fa(), baa.cjg.FB()
                }.Contains(code);

            bool authorizationOrNotice =
                new[]
                {
                    baa.cjg.el(), baa.cjg.eM(), baa.cjg.en(), baa.cjg.Fb(),
                    baa.cjg.FC(), baa.cjg.Fc(), baa.cjg.FD(), baa.cjg.Fd(),
                    baa.cjg.FE(), baa.cjg.ej(), baa.cjg.Fe(), baa.cjg.FF(), baa.cjg.Ff()
                }.Contains(code);

            if (contractOnly)
                result.AddRange(new[] { baa.cjg.FG(), baa.cjg.Fg(), baa.cjg.FH() });

            if (authorizationOrNotice)
                result.AddRange(new[] { baa.cjg.Fh(), baa.cjg.FI(), baa.cjg.Fi(), baa.cjg.FJ() });

            result.AddRange(new[] { baa.cjg.Fj(), baa.cjg.FK() });

            return result.ToArray();
        }
    }
}
