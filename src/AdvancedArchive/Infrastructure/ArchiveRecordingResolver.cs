/*
 * Matches import preview items to recording folders under one root by scanning for final-named
 * files whose id equals an item's StableSabtId. Resolve resets every item and stores the
 * normalized root on the preview. It then records each item's folder only when exactly one folder
 * holds such a file. Verify later reuses that stored root and relative folder to confirm the file
 * still exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public static class ArchiveRecordingResolver
    {

        private static readonly Regex RecordedFinal = new Regex(PersianStrings.ImmutableRecordedFinalNamePattern, RegexOptions.Compiled);
        /// <summary>
        /// Statuses are reset first, so if the scan throws, items stay unmatched while
        /// RecordingRootPath is already set.
        /// </summary>
        public static void Resolve(InstantRegistrationImportPreview preview, string archiveRoot, CancellationToken cancel)
        {
            if (preview == null || preview.Items == null) return;
            foreach (var item in preview.Items) { item.RecordingMatchStatus = PersianStrings.NoRecordingMatch; item.RecordingRelativeFolder = PersianStrings.Empty; }
            if (string.IsNullOrWhiteSpace(archiveRoot) || !Directory.Exists(archiveRoot)) { foreach (var i in preview.Items) i.RecordingMatchStatus = PersianStrings.RecordingRootMissing; return; }
            var normalized = Path.GetFullPath(archiveRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            preview.RecordingRootPath = normalized;
            // Only ids present in the preview are kept, so unrelated recordings under the root are
            // ignored.
            var wanted = new HashSet<string>(preview.Items.Select(x => x.StableSabtId), StringComparer.Ordinal);
            var hits = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            try
            {
                // Searches all subdirectories, so a large root is read in full on each call.
                foreach (var file in Directory.EnumerateFiles(normalized, PersianStrings.RecordedFilesSearchPattern, SearchOption.AllDirectories))
                {
                    cancel.ThrowIfCancellationRequested();
                    var match = RecordedFinal.Match(Path.GetFileNameWithoutExtension(file));
                    if (!match.Success) continue;
                    var id = match.Groups[PersianStrings.ImmutableRecordedFileGroup].Value;
                    if (!wanted.Contains(id)) continue;
                    var folder = Path.GetDirectoryName(Path.GetFullPath(file));
                    // A file directly in the root has no folder of its own to link.
                    if (string.IsNullOrEmpty(folder) || string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), normalized, StringComparison.OrdinalIgnoreCase)) continue;
                    // Folder paths are kept case-insensitively, so one folder differing only in
                    // letter case counts once.
                    if (!hits.TryGetValue(id, out var set)) hits.Add(id, set = new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                    set.Add(folder);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { throw new InvalidOperationException(PersianStrings.RecordingScanFailed, ex); }
            foreach (var item in preview.Items)
                if (hits.TryGetValue(item.StableSabtId, out var folders))
                {
                    // Two or more folders holding the same id make the item ambiguous; an id never
                    // seen keeps NoRecordingMatch.
                    if (folders.Count != 1) item.RecordingMatchStatus = PersianStrings.AmbiguousRecordingMatch;
                    else { item.RecordingRelativeFolder = folders.First().Substring(normalized.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); item.RecordingMatchStatus = PersianStrings.ExistingRecordingMatched; }
                }
        }
        /// <summary>
        /// Returns false unless the item was matched, the stored folder still lies below the root,
        /// and that folder's top level still holds a final file with the item's id.
        /// </summary>
        public static bool Verify(InstantRegistrationImportPreview preview, InstantRegistrationImportItem item)
        {
            if (preview == null || item == null || item.RecordingMatchStatus != PersianStrings.ExistingRecordingMatched || string.IsNullOrWhiteSpace(preview.RecordingRootPath) || string.IsNullOrWhiteSpace(item.RecordingRelativeFolder)) return false;
            var root = Path.GetFullPath(preview.RecordingRootPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var folder = Path.GetFullPath(Path.Combine(root, item.RecordingRelativeFolder));
            if (!folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !Directory.Exists(folder)) return false;
            return Directory.EnumerateFiles(folder, PersianStrings.RecordedFilesSearchPattern, SearchOption.TopDirectoryOnly).Any(file => { var match = RecordedFinal.Match(Path.GetFileNameWithoutExtension(file)); return match.Success && string.Equals(match.Groups[PersianStrings.ImmutableRecordedFileGroup].Value, item.StableSabtId, StringComparison.Ordinal); });
        }
    }
}
