/*
 * Stores attachment files under a root folder with their metadata kept through the archive
 * database, crops images to their centre, and scans pages through WIA into that store. Add copies
 * a source file to a temporary name while hashing it, renames it to a key built from a new id, and
 * then inserts the database row. OpenReadVerified later resolves the same key and refuses the
 * bytes unless they still match the recorded hash. Every key passes through Resolve, which keeps
 * it inside RootPath. The scanner service runs all WIA work on a dedicated STA thread, writes the
 * page to a temporary bitmap, hands that bitmap to Add and then deletes it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// Keeps attachment bytes under RootPath as inert ".bin" files named by id, and their metadata
    /// (hash, size, type) in the archive database. Reads hand back the bytes only when they still
    /// hash to the recorded value.
    /// </summary>
    public sealed class ArchiveAttachmentStore
    {
        private readonly AdvancedArchiveDatabase _database;
        /// <summary>
        /// Each public operation demands a permission from this context first, so a missing right
        /// stops the call before any file is touched.
        /// </summary>
        private readonly ArchiveSecurityContext _context;
        /// <summary>
        /// Upper size limit in bytes. Add checks it before and during the copy, and
        /// OpenReadVerified checks it before reading. The constructor requires at least 1.
        /// </summary>
        private readonly long _maxBytes;

        /// <summary>
        /// Places the store in an attachments folder beside the database file, with a fixed default
        /// size cap.
        /// </summary>
        public ArchiveAttachmentStore(AdvancedArchiveDatabase database, ArchiveSecurityContext context)
            : this(database, context, Path.Combine(Path.GetDirectoryName(database.DatabasePath), "attachments"), 104857600L) { }

        public ArchiveAttachmentStore(AdvancedArchiveDatabase database, ArchiveSecurityContext context, string rootPath, long maxBytes)
        {
            if (database == null) throw new ArgumentNullException("database");
            if (context == null) throw new ArgumentNullException("context");
            if (string.IsNullOrWhiteSpace(rootPath)) throw new ArgumentException("مسیر پیوست‌ها الزامی است.", "rootPath");
            if (maxBytes < 1) throw new ArgumentOutOfRangeException("maxBytes");
            _database = database; _context = context; _maxBytes = maxBytes;
            // Kept as a full path so the prefix test in Resolve compares absolute paths.
            RootPath = Path.GetFullPath(rootPath);
        }

        public string RootPath { get; private set; }

        public ArchiveAttachmentResult Add(string documentId, string sourcePath)
        {
            _context.Demand(ArchivePermission.ManageFiles);
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) throw new FileNotFoundException("فایل پیوست یافت نشد.");
            var length = new FileInfo(sourcePath).Length;
            // Empty files are refused as well as oversized ones. This check uses the length at
            // this moment, so the copy loop repeats it in case the file grows before it is read.
            if (length == 0 || length > _maxBytes) throw new InvalidDataException("اندازه فایل پیوست مجاز نیست.");
            var id = Guid.NewGuid().ToString("N");
            // Spreads files over subfolders named by the id's first two hex characters: an id
            // starting 3f gives a key of the form 3f/3f….bin.
            var key = id.Substring(0, 2) + "/" + id + ".bin";
            var target = Resolve(key);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Bytes go to a .tmp name first and are renamed only when complete, so a partial copy
            // never carries a final name. The backup also skips .tmp files.
            var temp = target + ".tmp";
            string hash; long size = 0;
            try
            {
                // The bytes are hashed while copied, so the recorded hash is that of the stored copy.
                using (var sha = SHA256.Create())
                using (var input = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
                {
                    var buffer = new byte[81920]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        size += read;
                        if (size > _maxBytes) throw new InvalidDataException("اندازه فایل پیوست مجاز نیست.");
                        sha.TransformBlock(buffer, 0, read, null, 0); output.Write(buffer, 0, read);
                    }
                    sha.TransformFinalBlock(buffer, 0, 0);
                    // Lowercase hex without dashes; OpenReadVerified compares it ignoring case.
                    hash = BitConverter.ToString(sha.Hash).Replace("-", string.Empty).ToLowerInvariant();
                }
                // The rename comes before the database insert. If the insert fails, the catch
                // removes the renamed file, so no stored file is left without a row.
                File.Move(temp, target);
                // The original file name is recorded, while the stored name is the key; the type
                // comes from the source extension alone.
                _database.AddAttachment(new ArchiveAttachmentInfo { AttachmentId = id, DocumentId = documentId, FileName = Path.GetFileName(sourcePath), StorageKey = key, Sha256 = hash, SizeBytes = size, MimeType = MimeType(sourcePath), CreatedAtUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) });
            }
            catch
            {
                // Runs for any failure, including the size overrun inside the loop, and rethrows
                // the original exception.
                if (File.Exists(temp)) File.Delete(temp);
                if (File.Exists(target)) File.Delete(target);
                throw;
            }
            // SafeStoredPath is the absolute path that Resolve produced under RootPath.
            return new ArchiveAttachmentResult { AttachmentId = id, Sha256 = hash, SizeBytes = size, SafeStoredPath = target };
        }

        /// <summary>
        /// Returns an in-memory copy of the stored bytes; a file whose hash no longer matches is
        /// refused with InvalidDataException.
        /// </summary>
        public Stream OpenReadVerified(string storageKey, string sha256)
        {
            _context.Demand(ArchivePermission.Read);
            // The key is validated by Resolve before any file access.
            var path = Resolve(storageKey);
            if (!File.Exists(path)) throw new FileNotFoundException("فایل پیوست در مخزن یافت نشد.");
            var copy = new MemoryStream();
            using (var sha = SHA256.Create())
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The whole file is copied into memory, so the size cap is checked first to bound
                // that buffer.
                if (input.Length > _maxBytes) throw new InvalidDataException("اندازه فایل پیوست مجاز نیست.");
                input.CopyTo(copy);
                // BitConverter produces uppercase hex while Add records lowercase, hence the
                // case-insensitive comparison.
                var actual = BitConverter.ToString(sha.ComputeHash(copy.ToArray())).Replace("-", string.Empty);
                if (!string.Equals(actual, sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("فایل پیوست پس از ذخیره تغییر کرده است.");
            }
            // Rewinds the copy so the caller reads from the first byte.
            copy.Position = 0;
            return copy;
        }

        string Resolve(string storageKey)
        {
            // Rejects empty, rooted and dotted keys before combining. Both slash kinds split
            // segments, so "../x" fails on its ".." segment and "a//b" on its empty one.
            if (string.IsNullOrWhiteSpace(storageKey) || Path.IsPathRooted(storageKey) || storageKey.Split('/', '\\').Any(part => part == ".." || part.Length == 0)) throw new UnauthorizedAccessException("کلید ذخیره پیوست نامعتبر است.");
            var full = Path.GetFullPath(Path.Combine(RootPath, storageKey.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator in the prefix keeps a sibling folder such as attachments2
            // from matching a root named attachments.
            if (!full.StartsWith(RootPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("کلید ذخیره پیوست نامعتبر است.");
            return full;
        }

        static string MimeType(string path)
        {
            // Content is never inspected. Unknown or missing extensions give
            // application/octet-stream.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".png": return "image/png";
                case ".bmp": return "image/bmp";
                case ".gif": return "image/gif";
                case ".tif": case ".tiff": return "image/tiff";
                case ".pdf": return "application/pdf";
                case ".mp4": case ".m4v": return "video/mp4";
                case ".txt": case ".csv": return "text/plain";
                default: return "application/octet-stream";
            }
        }
    }

    /// <summary>
    /// Stateless: each call decodes, crops and re-encodes on its own.
    /// </summary>
    public sealed class ArchiveImageCropService
    {
        /// <summary>
        /// Keeps the centred part of the image whose sides are the given share of the original's
        /// (0.80 keeps 80% of width and height) and returns it as JPEG bytes.
        /// </summary>
        public byte[] CropCenter(Stream input, double keep)
        {
            if (input == null) throw new ArgumentNullException("input");
            // The negated test also rejects NaN, because every comparison with NaN is false.
            if (!(keep > 0 && keep <= 1)) throw new ArgumentOutOfRangeException("keep");
            using (var source = new Bitmap(input))
            {
                // Example: a 1000 by 800 image with keep 0.8 gives 800 by 640. Math.Max keeps at
                // least one pixel, so a 1 by 1 image with keep 0.3 still yields 1 by 1.
                int width = Math.Max(1, (int)Math.Round(source.Width * keep)), height = Math.Max(1, (int)Math.Round(source.Height * keep));
                using (var cropped = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                using (var output = new MemoryStream())
                {
                    // Carries the source DPI over, so the cropped image reports the same
                    // resolution.
                    cropped.SetResolution(source.HorizontalResolution, source.VerticalResolution);
                    // The source rectangle starts at half the removed margin; for 1000 by 800 at
                    // 0.8 it begins at (100, 80) and is drawn one-to-one in pixels.
                    using (var g = Graphics.FromImage(cropped))
                        g.DrawImage(source, new Rectangle(0, 0, width, height), new Rectangle((source.Width - width) / 2, (source.Height - height) / 2, width, height), GraphicsUnit.Pixel);
                    cropped.Save(output, ImageFormat.Jpeg);
                    return output.ToArray();
                }
            }
        }
    }

    /// <summary>
    /// Scans one page from the first WIA scanner (late-bound through the WIA.DeviceManager ProgID)
    /// and stores it as a JPEG attachment.
    /// </summary>
    public sealed class ArchiveScannerService
    {
        private readonly ArchiveAttachmentStore _store;
        /// <summary>
        /// Supplies the session token, which also cancels a running scan.
        /// </summary>
        private readonly ArchiveSecurityContext _context;

        public ArchiveScannerService(ArchiveAttachmentStore store, ArchiveSecurityContext context)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (context == null) throw new ArgumentNullException("context");
            _store = store; _context = context;
        }

        /// <summary>
        /// True when WIA is registered and lists at least one scanner (device type 1).
        /// </summary>
        public bool IsWiaAvailable
        {
            get
            {
                // Blocks the caller until the STA thread finishes enumerating devices. Any
                // exception from the COM calls reports false.
                try { return RunSta(() => FirstScannerId() != null, CancellationToken.None).GetAwaiter().GetResult(); }
                catch (Exception) { return false; }
            }
        }

        public async Task<ArchiveAttachmentResult> ScanSinglePageAsync(string documentId, int timeoutSeconds, bool color, CancellationToken cancellation)
        {
            _context.Demand(ArchivePermission.Scan);
            _context.Demand(ArchivePermission.ManageFiles);
            // Cancels when either the caller or the session cancels, whichever comes first.
            using (var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellation, _context.SessionCancellationToken))
            {
                // Zero or a negative value means no timeout.
                if (timeoutSeconds > 0) stop.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                var token = stop.Token;
                return await RunSta(() =>
                {
                    var scannerId = FirstScannerId();
                    if (scannerId == null) throw new InvalidOperationException("دستگاه اسکنر فعال پیدا نشد.");
                    // A unique temporary path, so concurrent scans do not collide.
                    var file = Path.Combine(Path.GetTempPath(), "TalroRix-AA-Scan-" + Guid.NewGuid().ToString("N") + ".bmp");
                    try
                    {
                        Acquire(scannerId, file, color);
                        // Acquire takes no token, so a cancellation or timeout during the transfer
                        // takes effect only here. The scanned page is then discarded rather than
                        // stored.
                        token.ThrowIfCancellationRequested();
                        // Add copies the bitmap into the store, so the finally can delete it
                        // whether this call succeeds or throws.
                        return _store.Add(documentId, file);
                    }
                    finally { if (File.Exists(file)) File.Delete(file); }
                }, token).ConfigureAwait(false);
            }
        }

        static string FirstScannerId()
        {
            // Null here means WIA is not registered; IsWiaAvailable reads that as unavailable.
            var type = Type.GetTypeFromProgID("WIA.DeviceManager");
            if (type == null) return null;
            dynamic manager = Activator.CreateInstance(type);
            dynamic infos = manager.DeviceInfos;
            // WIA collections are indexed from 1, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= (int)infos.Count; i++)
            {
                dynamic info = infos[i];
                if ((int)info.Type == 1) return (string)info.DeviceID;
            }
            return null;
        }

        static void Acquire(string scannerId, string imagePath, bool color)
        {
            // A fresh manager is enumerated again to find the device by id, because no objects
            // from FirstScannerId are kept.
            dynamic manager = Activator.CreateInstance(Type.GetTypeFromProgID("WIA.DeviceManager"));
            dynamic infos = manager.DeviceInfos;
            for (int i = 1; i <= (int)infos.Count; i++)
            {
                dynamic info = infos[i];
                if ((string)info.DeviceID != scannerId) continue;
                // Connects to the device and takes its first item, which is what gets scanned.
                dynamic item = info.Connect().Items[1];
                // 6146 is WIA_IPS_CUR_INTENT: 1 colour, 2 greyscale.
                try { item.Properties.Item("6146").Value = color ? 1 : 2; } catch (Exception) { }
                // The BMP format id of WIA, which every scanner driver offers (as the daily scan does).
                dynamic image = item.Transfer("{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}");
                // A null image is treated as a cancelled scan; RunSta turns this exception into a
                // cancelled task.
                if (image == null) throw new OperationCanceledException("اسکن لغو شد.");
                image.SaveFile(imagePath);
                return;
            }
            // Reached when the device listed earlier is gone by the time of the scan.
            throw new InvalidOperationException("دستگاه اسکنر هنگام اسکن در دسترس نیست.");
        }

        // WIA objects need a single-threaded apartment.
        static Task<T> RunSta<T>(Func<T> work, CancellationToken cancellation)
        {
            // Carries the result, exception or cancellation out of the thread to the awaiting
            // caller.
            var completion = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                // The token is checked only once, before the work starts. An
                // OperationCanceledException thrown inside the work also ends as a cancelled task,
                // so await throws TaskCanceledException.
                try { cancellation.ThrowIfCancellationRequested(); completion.SetResult(work()); }
                catch (OperationCanceledException) { completion.SetCanceled(); }
                catch (Exception ex) { completion.SetException(ex); }
            });
            // A background thread does not keep the process alive if a driver call hangs.
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return completion.Task;
        }
    }
}
