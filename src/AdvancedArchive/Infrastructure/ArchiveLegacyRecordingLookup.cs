/*
 * Finds and reads recording folders laid out as root, year, month name, two-part day, then
 * document sequence number, where each folder's encrypted files carry a stable id in their names.
 * ArchiveLegacyRecordingLookup walks that tree for a sequence number and reports each folder whose
 * file names agree on exactly one id. ArchiveRecordedFileReader first turns a date and sequence
 * into a relative folder that holds a final file for a known id. It then lists the folder's
 * viewable files and later re-checks a chosen file against a fresh listing. Every folder it opens
 * passes SecureFolder, which keeps the path under the root and free of reparse points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// One folder found by FindBySequence: where it lies under the root, the single id its file
    /// names share, and whether a final file or only a backup proved it.
    /// </summary>
    public sealed class ArchiveLegacyRecordingRow
    {
        public string Year { get; set; }
        public string DocumentDate { get; set; }
        public string SequenceNumber { get; set; }
        public string StableSabtId { get; set; }
        public string RelativeFolder { get; set; }
        public string StatusTitle { get; set; }
    }

    public static class ArchiveLegacyRecordingLookup
    {
        /// <summary>
        /// Both name patterns capture the id in the ImmutableRecordedFileGroup group, so final and
        /// backup names can be compared by id.
        /// </summary>
        private static readonly Regex FinalFile = new Regex(PersianStrings.ImmutableRecordedFinalNamePattern, RegexOptions.Compiled);
        private static readonly Regex BackupFile = new Regex(PersianStrings.RecordedBackupFileNamePattern, RegexOptions.Compiled);
        /// <summary>
        /// Month folder names in calendar order; a name's index plus one is its month number when
        /// dates are built.
        /// </summary>
        private static readonly string[] Months = { PersianStrings.MonthFarvardin, PersianStrings.MonthOrdibehesht, PersianStrings.MonthKhordad, PersianStrings.MonthTir, PersianStrings.MonthMordad, PersianStrings.MonthShahrivar, PersianStrings.MonthMehr, PersianStrings.MonthAban, PersianStrings.MonthAzar, PersianStrings.MonthDey, PersianStrings.MonthBahman, PersianStrings.MonthEsfand };

        /// <summary>
        /// Returns at most 50 rows, searching years newest first and, inside each year, months and
        /// days in calendar order. It throws on a non-digit serial, a year that is not empty yet
        /// fails the year pattern, or a missing root.
        /// </summary>
        public static IList<ArchiveLegacyRecordingRow> FindBySequence(string archiveRoot, string inputSerial, string inputYear, CancellationToken token)
        {
            var serial = talrorix.AdvancedArchive.Domain.PersianDateValue.NormalizeDigits(inputSerial ?? PersianStrings.Empty).Trim();
            var year = talrorix.AdvancedArchive.Domain.PersianDateValue.NormalizeDigits(inputYear ?? PersianStrings.Empty).Trim();
            if (!Regex.IsMatch(serial, PersianStrings.AsciiDigitsPattern)) throw new InvalidOperationException(PersianStrings.ValidationInstantRegistration);
            if (year.Length > 0 && !Regex.IsMatch(year, PersianStrings.PersianYearPattern)) throw new InvalidOperationException(PersianStrings.ValidationLegacyLookupYear);
            if (string.IsNullOrWhiteSpace(archiveRoot) || !Directory.Exists(archiveRoot)) throw new DirectoryNotFoundException(PersianStrings.RecordingRootNotFound);
            var root = Path.GetFullPath(archiveRoot);
            var rows = new List<ArchiveLegacyRecordingRow>();
            // A four-character year searches only that folder. An empty year searches every root
            // subfolder whose name fits the year pattern, in descending ordinal order, so for
            // four-digit years the newest comes first.
            foreach (var yearFolder in year.Length == 4 ? new[] { Path.Combine(root, year) } : Directory.EnumerateDirectories(root).Where(x => Regex.IsMatch(Path.GetFileName(x), PersianStrings.PersianYearPattern)).OrderByDescending(x => x, StringComparer.Ordinal).ToArray())
            {
                token.ThrowIfCancellationRequested();
                if (!Directory.Exists(yearFolder)) continue;
                foreach (var monthName in Months)
                {
                    token.ThrowIfCancellationRequested();
                    var monthFolder = Path.Combine(yearFolder, monthName);
                    if (!Directory.Exists(monthFolder)) continue;
                    // Every month is probed for days 1 to 31 whatever its real length. Day folders
                    // that do not exist are skipped by the existence check below.
                    for (var day = 1; day <= 31; day++)
                    {
                        token.ThrowIfCancellationRequested();
                        var documentFolder = Path.Combine(Path.Combine(monthFolder, day.ToString(PersianStrings.FolderNameFormat, CultureInfo.InvariantCulture)), serial);
                        if (!Directory.Exists(documentFolder)) continue;
                        var finals = new HashSet<string>(StringComparer.Ordinal);
                        var backups = new HashSet<string>(StringComparer.Ordinal);
                        // Reads at most 2001 names per folder, so one very large folder cannot
                        // stall the search.
                        foreach (var file in Directory.EnumerateFiles(documentFolder, PersianStrings.RecordedFilesSearchPattern, SearchOption.TopDirectoryOnly).Take(2001))
                        {
                            token.ThrowIfCancellationRequested();
                            // Links and junctions are ignored, so an id can only come from a real
                            // file in this folder.
                            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                            var name = Path.GetFileNameWithoutExtension(file);
                            // A name is tested against both patterns on its own, so a name
                            // matching both adds its id to both sets.
                            var final = FinalFile.Match(name);
                            var backup = BackupFile.Match(name);
                            if (final.Success) finals.Add(final.Groups[PersianStrings.ImmutableRecordedFileGroup].Value);
                            if (backup.Success) backups.Add(backup.Groups[PersianStrings.ImmutableRecordedFileGroup].Value);
                        }
                        // The folder counts only if final and backup names together give exactly
                        // one id. Finals {A} with backups {A} gives one id; finals {A} with
                        // backups {B}, or no matches at all, is skipped.
                        var stableIds = new HashSet<string>(finals, StringComparer.Ordinal); stableIds.UnionWith(backups);
                        if (stableIds.Count != 1) continue;
                        var stableId = stableIds.First();
                        // Strips the root prefix, e.g. root C:\Arch and folder
                        // C:\Arch\1402\M\05\123 give 1402\M\05\123.
                        var relative = documentFolder.Substring(root.TrimEnd(Path.DirectorySeparatorChar).Length).TrimStart(Path.DirectorySeparatorChar);
                        var monthNumber = Array.IndexOf(Months, monthName) + 1;
                        // The date is built from the year folder name, the month's position in
                        // Months (the seventh entry gives 7) and the loop day. A single distinct
                        // final id marks the row confirmed; backup-only folders are flagged for
                        // review.
                        rows.Add(new ArchiveLegacyRecordingRow
                        {
                            Year = Path.GetFileName(yearFolder),
                            SequenceNumber = serial,
                            StableSabtId = stableId,
                            RelativeFolder = relative,
                            DocumentDate = Path.GetFileName(yearFolder) + PersianStrings.DateSeparator + monthNumber.ToString(PersianStrings.FolderNameFormat, CultureInfo.InvariantCulture) + PersianStrings.DateSeparator + day.ToString(PersianStrings.FolderNameFormat, CultureInfo.InvariantCulture),
                            StatusTitle = finals.Count == 1 ? PersianStrings.LegacyFinalFileConfirmed : PersianStrings.LegacyBackupFileOnlyNeedsReview
                        });
                        // Stops the whole walk at 50 rows, so older years may go unreported.
                        if (rows.Count >= 50) return rows;
                    }
                }
            }
            return rows;
        }
    }

    /// <summary>
    /// One listed file as shown to the user; Kind drives the sort order in ListFiles.
    /// </summary>
    public sealed class ArchiveRecordedFile
    {
        public const string VideoKind = PersianStrings.KindVideo;
        public const string ImageKind = PersianStrings.KindImage;
        public const string DocumentKind = "document";
        public string FileName { get; set; }
        public string FullPath { get; set; }
        public string CategoryTitle { get; set; }
        public string Kind { get; set; }
        public long SizeBytes { get; set; }
        /// <summary>
        /// Bytes are divided by 1024 twice, e.g. 1572864 bytes gives 1.5 before FileSizeFormat is
        /// applied.
        /// </summary>
        public string SizeTitle => (SizeBytes / 1024d / 1024d).ToString(PersianStrings.FileSizeFormat, CultureInfo.InvariantCulture) + PersianStrings.Megabyte;
        public DateTime ModifiedUtc { get; set; }
        /// <summary>
        /// Stored in UTC for comparison in VerifyFile, but shown in the machine's local time.
        /// </summary>
        public string ModifiedTitle => ModifiedUtc.ToLocalTime().ToString(PersianStrings.HistoryDateFormat, CultureInfo.InvariantCulture);
    }

    public static class ArchiveRecordedFileReader
    {
        /// <summary>
        /// Folders with more files than this are rejected outright by ListFiles rather than partly
        /// listed.
        /// </summary>
        const int MaxFilesPerDocument = 2000;
        private static readonly Regex FinalName = new Regex(PersianStrings.ImmutableRecordedFinalNamePattern, RegexOptions.Compiled);
        private static readonly Regex BackupName = new Regex(PersianStrings.RecordedBackupFileNamePattern, RegexOptions.Compiled);
        private static readonly string[] Months = { PersianStrings.MonthFarvardin, PersianStrings.MonthOrdibehesht, PersianStrings.MonthKhordad, PersianStrings.MonthTir, PersianStrings.MonthMordad, PersianStrings.MonthShahrivar, PersianStrings.MonthMehr, PersianStrings.MonthAban, PersianStrings.MonthAzar, PersianStrings.MonthDey, PersianStrings.MonthBahman, PersianStrings.MonthEsfand };

        /// <summary>
        /// Returns the relative folder for a date, sequence and id, or an empty string on any bad
        /// input or failed check, and never throws for those cases.
        /// </summary>
        public static string LocateExistingFolder(string root, string datePersian, string sequenceNumber, string stableId)
        {
            if (!IsStableId(stableId)) return PersianStrings.Empty;
            // Both separator strings are removed so the date becomes eight digits such as
            // 14020715. Characters 4 to 5 are then the month and 6 to 7 the day.
            var dateText = talrorix.AdvancedArchive.Domain.PersianDateValue.NormalizeDigits(datePersian ?? PersianStrings.Empty).Replace(PersianStrings.DateSeparator, PersianStrings.Empty).Replace(PersianStrings.DateSlash, PersianStrings.Empty).Trim();
            var sequence = talrorix.AdvancedArchive.Domain.PersianDateValue.NormalizeDigits(sequenceNumber ?? PersianStrings.Empty).Trim();
            if (!Regex.IsMatch(dateText, PersianStrings.YearMonthDayPattern) || !Regex.IsMatch(sequence, PersianStrings.AsciiDigitsPattern)) return PersianStrings.Empty;
            int month, day;
            if (!int.TryParse(dateText.Substring(4, 2), out month) || month < 1 || month > 12 || !int.TryParse(dateText.Substring(6, 2), out day) || day < 1 || day > 31) return PersianStrings.Empty;
            // For 14020715 and sequence 88 this is 1402, the seventh month name, day 15 formatted,
            // then 88.
            var relative = Path.Combine(dateText.Substring(0, 4), Months[month - 1], day.ToString(PersianStrings.FolderNameFormat, CultureInfo.InvariantCulture), sequence);
            // DirectoryNotFoundException from SecureFolder derives from IOException, so a missing
            // or refused folder also yields an empty string.
            try { return VerifyFolder(root, relative, stableId) ? relative : PersianStrings.Empty; } catch (IOException) { return PersianStrings.Empty; } catch (UnauthorizedAccessException) { return PersianStrings.Empty; } catch (InvalidOperationException) { return PersianStrings.Empty; }
        }

        /// <summary>
        /// Runs two passes over one snapshot of at most 2000 names. The first pass throws if any
        /// final or backup name carries another id, or if none carries this one. The second pass
        /// builds the rows, so a mixed folder is refused as a whole.
        /// </summary>
        public static IList<ArchiveRecordedFile> ListFiles(string root, string relative, string stableId, bool allowVideo, CancellationToken token)
        {
            var folder = SecureFolder(root, relative);
            if (!IsStableId(stableId)) throw new InvalidDataException(PersianStrings.InvalidStableId);
            var allFiles = Directory.EnumerateFiles(folder, PersianStrings.AllFilesSearchPattern, SearchOption.TopDirectoryOnly).Take(MaxFilesPerDocument + 1).ToList();
            if (allFiles.Count > MaxFilesPerDocument) throw new InvalidDataException(PersianStrings.ArchiveTooManyRecordedFiles);
            token.ThrowIfCancellationRequested();
            int finals = 0, backups = 0;
            foreach (var file in allFiles)
            {
                // Only ExtensionAec names are checked for ownership, compared without regard to
                // case.
                if (!Path.GetExtension(file).Equals(PersianStrings.ExtensionAec, StringComparison.OrdinalIgnoreCase)) continue;
                var finalMatch = FinalName.Match(Path.GetFileNameWithoutExtension(file));
                if (finalMatch.Success)
                {
                    if (!string.Equals(finalMatch.Groups[PersianStrings.ImmutableRecordedFileGroup].Value, stableId, StringComparison.Ordinal)) throw new InvalidDataException(PersianStrings.RecordedFileBelongsToAnotherId);
                    finals++;
                }
                var backupMatch = BackupName.Match(Path.GetFileNameWithoutExtension(file));
                if (backupMatch.Success)
                {
                    if (!string.Equals(backupMatch.Groups[PersianStrings.ImmutableRecordedFileGroup].Value, stableId, StringComparison.Ordinal)) throw new InvalidDataException(PersianStrings.RecordedBackupDoesNotMatchDocument);
                    backups++;
                }
            }
            if (finals == 0 && backups == 0) throw new InvalidDataException(PersianStrings.NoVerifiedRecordingFile);

            var rows = new List<ArchiveRecordedFile>();
            foreach (var file in allFiles)
            {
                token.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(file).ToLowerInvariant();
                var name = Path.GetFileName(file);
                var nameWithoutExt = Path.GetFileNameWithoutExtension(file);
                string category = string.Empty, kind = string.Empty;
                if (ext == PersianStrings.ExtensionAec)
                {
                    var finalMatch = FinalName.Match(nameWithoutExt);
                    var backupMatch = BackupName.Match(nameWithoutExt);
                    // A name matching the final pattern is filed as secure even if it also matches
                    // the backup pattern.
                    if (finalMatch.Success)
                    {
                        if (!string.Equals(finalMatch.Groups[PersianStrings.ImmutableRecordedFileGroup].Value, stableId, StringComparison.Ordinal)) continue;
                        category = PersianStrings.ArchiveSecureRecordedFile;
                    }
                    else if (backupMatch.Success)
                    {
                        if (!string.Equals(backupMatch.Groups[PersianStrings.ImmutableRecordedFileGroup].Value, stableId, StringComparison.Ordinal)) continue;
                        category = PersianStrings.ArchivePendingRecordedFile;
                    }
                    else category = PersianStrings.ArchiveUnrecognizedEncryptedFile;
                    kind = PersianStrings.KindAec;
                }
                else if (ext == PersianStrings.ExtensionMp4)
                {
                    // Video is listed only when the caller allows it and a final file exists. The
                    // name must begin with the id and a hyphen and must not begin with
                    // PrefixOriginal.
                    if (!allowVideo || finals == 0 || !name.StartsWith(stableId + PersianStrings.HyphenMinus, StringComparison.Ordinal) || name.StartsWith(PersianStrings.PrefixOriginal, StringComparison.OrdinalIgnoreCase)) continue;
                    category = PersianStrings.ArchiveViewVideo; kind = PersianStrings.KindVideo;
                }
                else if (new[] { PersianStrings.ExtensionJpg, PersianStrings.ExtensionJpeg, PersianStrings.ExtensionPng, PersianStrings.ExtensionBmp, PersianStrings.ExtensionWebp }.Contains(ext))
                {
                    category = PersianStrings.ArchiveDisplayableAttachment; kind = PersianStrings.KindImage;
                }
                else continue;
                // Linked files and files removed since enumeration are dropped instead of failing
                // the listing.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
                var info = new FileInfo(file);
                if (!info.Exists) continue;
                rows.Add(new ArchiveRecordedFile { FileName = name, FullPath = info.FullName, CategoryTitle = category, Kind = kind, SizeBytes = info.Length, ModifiedUtc = info.LastWriteTimeUtc });
            }
            // Encrypted files come first, then images, then video, each group ordered by name in
            // the current culture.
            return rows.OrderBy(x => x.Kind == PersianStrings.KindAec ? 0 : x.Kind == PersianStrings.KindImage ? 1 : 2).ThenBy(x => x.FileName, StringComparer.CurrentCulture).ToList();
        }

        /// <summary>
        /// Succeeds only if a fresh listing still holds the same path with the same size and UTC
        /// write time. A file changed or replaced since it was listed is therefore refused. Errors
        /// from ListFiles propagate.
        /// </summary>
        public static bool VerifyFile(string root, string relative, string stableId, ArchiveRecordedFile requested, bool allowVideo, CancellationToken token)
        {
            if (requested == null) return false;
            return ListFiles(root, relative, stableId, allowVideo, token).Any(x => string.Equals(x.FullPath, requested.FullPath, StringComparison.OrdinalIgnoreCase) && x.SizeBytes == requested.SizeBytes && x.ModifiedUtc == requested.ModifiedUtc);
        }

        private static bool VerifyFolder(string root, string relative, string stableId)
        {
            var folder = SecureFolder(root, relative);
            // True if any top-level file has a final-pattern name whose id equals stableId; backup
            // names do not count here.
            return Directory.EnumerateFiles(folder, PersianStrings.RecordedFilesSearchPattern, SearchOption.TopDirectoryOnly).Any(file => FinalName.Match(Path.GetFileNameWithoutExtension(file)).Success && string.Equals(FinalName.Match(Path.GetFileNameWithoutExtension(file)).Groups[PersianStrings.ImmutableRecordedFileGroup].Value, stableId, StringComparison.Ordinal));
        }
        private static bool IsStableId(string value) { return Regex.IsMatch(value ?? PersianStrings.Empty, PersianStrings.ImmutableRecordedIdPattern); }
        /// <summary>
        /// Resolves relative under root and throws unless the result is an existing directory
        /// strictly below root with no reparse point on the way.
        /// </summary>
        private static string SecureFolder(string root, string relative)
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new InvalidOperationException(PersianStrings.RecordedPathInvalid);
            var fullRoot = Path.GetFullPath(root);
            // A drive root such as C:\ is kept as it is. Other roots lose trailing separators so
            // the prefix below gets exactly one.
            var normalizedRoot = string.Equals(fullRoot, Path.GetPathRoot(fullRoot), StringComparison.OrdinalIgnoreCase) ? fullRoot : fullRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The trailing separator stops C:\Arch from accepting C:\Archive2. A relative such as
            // "." resolves to the root itself and fails this prefix test.
            var rootPrefix = normalizedRoot.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ? normalizedRoot : normalizedRoot + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(normalizedRoot, relative));
            if (!full.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(full)) throw new DirectoryNotFoundException(PersianStrings.RecordedFolderDenied);
            // Walks from the target up to the root, checking each folder on the way, so a junction
            // anywhere below the root is refused.
            for (var current = full; !string.Equals(current, normalizedRoot, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
            {
                if (string.IsNullOrEmpty(current) || !current.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException(PersianStrings.ArchivePathOutsideAllowedRoot);
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new UnauthorizedAccessException(PersianStrings.RecordedPathOutsideAllowedRoot);
            }
            return full;
        }
    }

    /// <summary>
    /// Plain data holder; nothing shown here reads or fills it.
    /// </summary>
    public sealed class ArchiveAttachmentInfo
    {
        public string AttachmentId { get; set; }
        public string DocumentId { get; set; }
        public string FileName { get; set; }
        public string StorageKey { get; set; }
        public string Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public string MimeType { get; set; }
        public string CreatedAtUtc { get; set; }
        public int RotationDegrees { get; set; }
        public int SortOrder { get; set; }
        public string Label { get; set; }
    }

    /// <summary>
    /// Plain data holder for a stored attachment; no code shown here reads or fills it.
    /// </summary>
    public sealed class ArchiveAttachmentResult
    {
        public string AttachmentId { get; set; }
        public string Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public string SafeStoredPath { get; set; }
    }
}
