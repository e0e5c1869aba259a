/*
 * Persists the law cache as JSON files under a per-user application data folder, and reads the
 * bundled book catalog from the program folder. The constructor fixes the folder layout. Every
 * Save method goes through SaveAtomic, which writes a temporary file and then swaps it in. Index
 * and list loaders turn a missing or unreadable file into an empty object, while detail and book
 * loaders turn it into null. When a book's content hash changes, SaveBook copies the outgoing book
 * into a per-book versions folder before overwriting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace talrorix.Laws
{
    internal sealed class LawCacheStore
    {
        private readonly string _root;
        private readonly string _detailsRoot;
        private readonly string _booksRoot;
        private readonly string _versionsRoot;
        /// <summary>
        /// The length limit is raised to int.MaxValue so large cached texts and indexes can be read
        /// and written. This one instance serves every load and save of the store.
        /// </summary>
        private readonly JavaScriptSerializer _serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 128 };

        public LawCacheStore()
        {
            // The root is LocalApplicationData/talrorix/Data. Creating the three subfolders also
            // creates the root, so the loaders can build paths without checking for folders.
            _root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "talrorix",
                "Data");
            _detailsRoot = Path.Combine(_root, "details");
            _booksRoot = Path.Combine(_root, "books");
            _versionsRoot = Path.Combine(_root, "versions");
            Directory.CreateDirectory(_detailsRoot);
            Directory.CreateDirectory(_booksRoot);
            Directory.CreateDirectory(_versionsRoot);
        }

        public LawLibraryCatalog LoadLibraryCatalog()
        {
            // The catalog is read from beside the executable rather than from the cache root. A
            // missing file is therefore an error, not an empty result.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "MetadataBooks.json");
            if (!File.Exists(path)) throw new FileNotFoundException("فهرست کتاب‌های متادیتا یافت نشد.", path);
            string json = File.ReadAllText(path, Encoding.UTF8);
            var catalog = _serializer.Deserialize<LawLibraryCatalog>(json);
            if (catalog == null || catalog.Categories == null || catalog.Categories.Count == 0)
                throw new InvalidDataException("فهرست کتاب‌های متادیتا معتبر نیست.");
            // A null Books list becomes empty, and entries without a LocalId or Title are dropped.
            // OrderBy is stable, so books with equal DisplayOrder keep their order from the file.
            catalog.Books = (catalog.Books ?? new List<LawBookDefinition>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.LocalId) && !string.IsNullOrWhiteSpace(x.Title))
                .OrderBy(x => x.DisplayOrder)
                .ToList();
            // Categories are filtered the same way on Id and sorted by DisplayOrder.
            catalog.Categories = catalog.Categories
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Id))
                .OrderBy(x => x.DisplayOrder)
                .ToList();
            return catalog;
        }


        public LawCacheIndex LoadIndex()
        {
            string path = Path.Combine(_root, "index.json");
            // Any failure, including malformed JSON, yields a fresh index with ResumePage 1. The
            // next SaveIndex then replaces the unreadable file, and SaveAtomic keeps its previous
            // content as index.json.bak.
            try
            {
                if (!File.Exists(path)) return new LawCacheIndex();
                string json = File.ReadAllText(path, Encoding.UTF8);
                return _serializer.Deserialize<LawCacheIndex>(json) ?? new LawCacheIndex();
            }
            catch
            {
                return new LawCacheIndex();
            }
        }

        public void SaveIndex(LawCacheIndex index)
        {
            string path = Path.Combine(_root, "index.json");
            // A null index is written as an empty one, so the file always holds a serialized
            // object.
            SaveAtomic(path, _serializer.Serialize(index ?? new LawCacheIndex()));
        }

        public LawFeatureCache LoadListCache()
        {
            string path = Path.Combine(_root, "lists.json");
            try
            {
                if (!File.Exists(path)) return new LawFeatureCache();
                string json = File.ReadAllText(path, Encoding.UTF8);
                return _serializer.Deserialize<LawFeatureCache>(json) ?? new LawFeatureCache();
            }
            catch
            {
                return new LawFeatureCache();
            }
        }

        public void SaveListCache(LawFeatureCache cache)
        {
            string path = Path.Combine(_root, "lists.json");
            SaveAtomic(path, _serializer.Serialize(cache ?? new LawFeatureCache()));
        }

        /// <summary>
        /// Returns null both when nothing is cached for ids and when reading or parsing fails.
        /// </summary>
        public LawDetails LoadDetails(string ids)
        {
            try
            {
                string path = GetDetailsPath(ids);
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path, Encoding.UTF8);
                return _serializer.Deserialize<LawDetails>(json);
            }
            catch
            {
                return null;
            }
        }

        public void SaveDetails(LawDetails details)
        {
            // Details without Ids are not saved, because the file name is derived from Ids.
            if (details == null || string.IsNullOrWhiteSpace(details.Ids)) return;
            string path = GetDetailsPath(details.Ids);
            SaveAtomic(path, _serializer.Serialize(details));
        }

        public LawBookCache LoadBook(string localId)
        {
            try
            {
                string path = GetBookPath(localId);
                if (!File.Exists(path)) return null;
                string json = File.ReadAllText(path, Encoding.UTF8);
                return _serializer.Deserialize<LawBookCache>(json);
            }
            catch (Exception ex)
            {
                // Unlike the other loaders, a failed book read is passed to LawDiagnostics.Write
                // with the book id before null is returned.
                LawDiagnostics.Write("LOAD", null, "Book cache failed: " + localId + " " + ex.Message);
                return null;
            }
        }

        public void SaveBook(LawBookCache book, LawBookCache previous)
        {
            if (book == null || string.IsNullOrWhiteSpace(book.LocalId)) return;
            // The previous copy is archived only when it has a non-blank hash that differs from
            // the new one. A blank previous hash or an identical hash writes the new book without
            // archiving.
            if (previous != null && !string.IsNullOrWhiteSpace(previous.ContentHash) &&
                previous.ContentHash != book.ContentHash)
            {
                string historyPath = Path.Combine(_versionsRoot, SafeName(book.LocalId));
                Directory.CreateDirectory(historyPath);
                // The archive is named from the previous version's receive time in yyyyMMddHHmmss,
                // or from the current UTC time when that was never set. With second precision, two
                // versions stamped in the same second map to one file, and the file already there
                // is kept.
                string stamp = previous.VersionReceivedUtc == default(DateTime)
                    ? DateTime.UtcNow.ToString("yyyyMMddHHmmss")
                    : previous.VersionReceivedUtc.ToString("yyyyMMddHHmmss");
                string versionFile = Path.Combine(historyPath, stamp + ".json");
                if (!File.Exists(versionFile)) SaveAtomic(versionFile, _serializer.Serialize(previous));
            }
            SaveAtomic(GetBookPath(book.LocalId), _serializer.Serialize(book));
        }

        /// <summary>
        /// Exposes the same path that LoadBook and SaveBook use.
        /// </summary>
        public string GetBookCachePath(string localId)
        {
            return GetBookPath(localId);
        }

        private string GetDetailsPath(string ids)
        {
            // Each character outside ASCII letters, digits, underscore and hyphen becomes an
            // underscore, so ids "a.b/1" gives details/a_b_1.json. Blank ids use general.json.
            string name = string.IsNullOrWhiteSpace(ids)
                ? "general"
                : Regex.Replace(ids, @"[^0-9A-Za-z_-]", "_");
            return Path.Combine(_detailsRoot, name + ".json");
        }

        private string GetBookPath(string localId)
        {
            return Path.Combine(_booksRoot, SafeName(localId) + ".json");
        }

        /// <summary>
        /// Used for book files and version folders: null or whitespace gives "general", and "x y"
        /// gives "x_y".
        /// </summary>
        private static string SafeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "general";
            return Regex.Replace(value, @"[^0-9A-Za-z_-]", "_");
        }

        private static void SaveAtomic(string path, string content)
        {
            // The target folder is created again in case it was removed after construction. A .tmp
            // left from an earlier attempt is overwritten by the write below, which adds no
            // byte-order mark.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string tempPath = path + ".tmp";
            string backupPath = path + ".bak";
            File.WriteAllText(tempPath, content, new UTF8Encoding(false));
            if (File.Exists(path))
            {
                try
                {
                    // File.Replace swaps the temp file in and moves the previous content to .bak,
                    // overwriting any older .bak. Passing true ignores errors when merging
                    // attributes and access control lists onto the new file.
                    File.Replace(tempPath, path, backupPath, true);
                }
                catch
                {
                    // On failure the temp file is deleted where possible, and the original
                    // exception is rethrown to the caller.
                    try { File.Delete(tempPath); } catch { }
                    throw;
                }
            }
            else
            {
                // With no existing file there is nothing to back up, so a plain move puts the new
                // content in place.
                File.Move(tempPath, path);
            }
        }
    }
}
