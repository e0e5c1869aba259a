/*
 * Validates file system paths before they are used. Root accepts only absolute paths that are not
 * a drive root or a system folder, with UNC paths optional, and Child appends single-name
 * segments. Every path goes through CheckReparse, which refuses any existing reparse point on the
 * path or its ancestors. Files walks a tree depth-first with a stack, checking each directory and
 * file, and ArchiveFiles filters that walk to document and image extensions.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public static class ArchiveLanPathSafety
    {
        public static string Root(string path, bool uncAllowed)
        {
            if (string.IsNullOrWhiteSpace(path) || !Path.IsPathRooted(path)) throw new IOException("مسیر ناامن");
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var drive = Path.GetPathRoot(full).TrimEnd('\\', '/');
            // A bare drive is refused: C:\ trims to C:, whose root is also C:, so the two lengths
            // match.
            if (full.Length <= drive.Length) throw new IOException("ریشه درایو ناامن");
            // A UNC path passes only when it is allowed and contains no '?'.
            if (full.StartsWith(@"\\", StringComparison.Ordinal) && (!uncAllowed || full.Contains("?") )) throw new IOException("UNC ناامن");
            foreach (var forbidden in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Windows), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (!string.IsNullOrEmpty(forbidden) && (full.Equals(forbidden, StringComparison.OrdinalIgnoreCase) || full.StartsWith(forbidden + "\\", StringComparison.OrdinalIgnoreCase))) throw new IOException("مسیر سیستمی ناامن");
            CheckReparse(full); return full;
        }
        public static string Child(string root, params string[] segments)
        {
            var path = Path.GetFullPath(root);
            foreach (var segment in segments)
            {
                // Each segment must be one name. Empty names, dot, dot-dot and names with a slash,
                // backslash or colon are refused, so a child path cannot climb out of its root.
                if (string.IsNullOrWhiteSpace(segment) || segment == "." || segment == ".." || segment.IndexOfAny(new[] { '\\', '/', ':' }) >= 0) throw new IOException("نام مسیر ناامن");
                path = Path.Combine(path, segment);
            }
            CheckReparse(path); return path;
        }
        public static string RequireArchiveSource(string selected, string configured)
        {
            if (string.IsNullOrWhiteSpace(configured)) throw new UnauthorizedAccessException("منبع بایگانی پیش‌پیکربندی لازم دارد");
            // Both paths are normalized by Root, so they still match when they differ only in
            // trailing separators or letter case.
            var a = Root(selected, true); var b = Root(configured, true);
            if (!string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("مسیر بین دفاتر خارج از سیاست است");
            return a;
        }
        public static void CheckReparse(string path)
        {
            var full = Path.GetFullPath(path);
            // Walks from the path up to its root; components that do not exist yet are skipped.
            while (!string.IsNullOrEmpty(full))
            {
                if ((File.Exists(full) || Directory.Exists(full)) && (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Reparse point مجاز نیست");
                var parent = Path.GetDirectoryName(full); if (parent == full) break; full = parent;
            }
        }
        public static IEnumerable<string> Files(string root, string pattern)
        {
            // Because this is an iterator, nothing here runs, not even the Root check, until
            // enumeration begins.
            Root(root, true); var pending = new Stack<string>(); pending.Push(root);
            while (pending.Count > 0)
            {
                var directory = pending.Pop(); CheckReparse(directory);
                foreach (var file in Directory.GetFiles(directory, pattern)) { CheckReparse(file); yield return file; }
                foreach (var child in Directory.GetDirectories(directory)) { CheckReparse(child); pending.Push(child); }
            }
        }
        public static IEnumerable<string> ArchiveFiles(string root)
        {
            var extensions = new HashSet<string>(new[] { ".rtf", ".doc", ".docx", ".pdf", ".jpg", ".jpeg" }, StringComparer.OrdinalIgnoreCase);
            foreach (var file in Files(root, "*.*")) if (extensions.Contains(Path.GetExtension(file))) yield return file;
        }
    }
}
