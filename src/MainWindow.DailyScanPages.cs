/*
 * Scans one page from a WIA device into a temporary JPEG, files scanned pages with XML sidecar
 * records under a fixed subfolder of a case folder, reads those records back as labelled items,
 * and shows a modal details window for a folder. AcquireDailyScanJpeg produces a validated JPEG
 * path. SaveDailyScanPages copies page files into the archive and deletes the sources only after
 * every page and record is written. ReadDailyScanItems depends on the sidecar layout
 * SaveDailyScanPages writes: a DailyScanRecord root whose ImageFileName names a .jpg beside it.
 * The details window lists scans from the current folder and, when it differs, from a historical
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Web.Script.Serialization;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsSaveFileDialog = System.Windows.Forms.SaveFileDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;


namespace talrorix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the WIA device whose DeviceID equals scannerId ignoring case, transfers its first
        /// item, re-encodes it through GDI+ as a 24-bit JPEG in the temp folder and returns that
        /// path, which the caller then owns. Every failure path deletes the JPEG, and the
        /// intermediate bitmap is deleted in every case.
        /// </summary>
        private static string AcquireDailyScanJpeg(string scannerId)
        {
            if (string.IsNullOrWhiteSpace(scannerId))
            {
                throw new InvalidOperationException("شماره شناسنامه اسکنر معتبر نیست.");
            }

            // These are declared before the try as late-bound COM references so the finally block
            // can release whichever ones were obtained, in reverse order of acquisition.
            dynamic deviceManager = null;
            dynamic deviceInfos = null;
            dynamic deviceInfo = null;
            dynamic device = null;
            dynamic items = null;
            dynamic item = null;
            dynamic image = null;

            // Each name carries a fresh GUID, so repeated or overlapping scans do not collide in
            // the shared temp folder.
            string temporaryBmpPath = Path.Combine(
                Path.GetTempPath(),
                "مزارمان_اسکن_" + Guid.NewGuid().ToString("N") + ".bmp");

            string outputJpgPath = Path.Combine(
                Path.GetTempPath(),
                "مزارمان_خروجی_" + Guid.NewGuid().ToString("N") + ".jpg");

            // Set only after every check passes; the finally block keeps the JPEG only when this
            // is true.
            bool succeeded = false;

            try
            {
                // A null type means the ProgID is not registered, and that is reported as
                // NotSupportedException rather than as a later COM failure.
                Type wiaType = Type.GetTypeFromProgID("WIA.DeviceManager");
                if (wiaType == null)
                {
                    throw new NotSupportedException(
                        "سرویس ویندوز اتوماسیون اسکنر در این رایانه در دسترس نیست.");
                }

                deviceManager = Activator.CreateInstance(wiaType);
                deviceInfos = deviceManager.DeviceInfos;

                int deviceCount = (int)deviceInfos.Count;

                // در WIA اندیس مجموعه از 1 شروع می‌شود.
                for (int index = 1; index <= deviceCount; index++)
                {
                    dynamic candidateInfo = deviceInfos[index];

                    // Only entries whose Type property is 1 are considered, and the ID comparison
                    // runs only for those.
                    bool isScanner = (int)candidateInfo.Type == 1;

                    bool idMatches = isScanner && string.Equals(
                        (string)candidateInfo.DeviceID,
                        scannerId,
                        StringComparison.OrdinalIgnoreCase);

                    if (isScanner && idMatches)
                    {
                        deviceInfo = candidateInfo;
                        break;
                    }

                    // Non-matching entries are released at once; the match is kept in deviceInfo
                    // and released in the finally block instead.
                    ReleaseDailyWiaCom(candidateInfo);
                }

                if (deviceInfo == null)
                {
                    throw new InvalidOperationException(
                        "دستگاه اسکنر موردنظر هنگام اجرای فرآیند در دسترس نیست.");
                }

                device = deviceInfo.Connect();

                items = device.Items;
                if ((int)items.Count < 1)
                {
                    throw new InvalidOperationException(
                        "مجموعه عملیات اسکن در دستگاه موردنظر در دسترس نیست.");
                }

                // The items collection is also 1-based, so this takes the first item.
                item = items[1];

                // The transfer uses this fixed format identifier, and a null result is treated as
                // a cancel by the operator.
                image = item.Transfer("{B96B3CAB-0728-11D3-9D7B-0000F81EF32E}");
                if (image == null)
                {
                    throw new OperationCanceledException(
                        "اسکن توسط اپراتور لغو شد.");
                }

                image.SaveFile(temporaryBmpPath);

                FileInfo temporaryFile = new FileInfo(temporaryBmpPath);
                // A file under 4 bytes or over DailyScanMaxFileBytes is rejected before GDI+ tries
                // to decode it.
                if (!temporaryFile.Exists || temporaryFile.Length < 4 ||
                    temporaryFile.Length > DailyScanMaxFileBytes)
                {
                    throw new InvalidDataException(
                        "خروجی اسکنر از نظر اندازه فایل معتبر نیست.");
                }

                // The using block disposes the source image before the finally block runs, which
                // releases the file lock that Image.FromFile holds and lets the bitmap be deleted.
                using (System.Drawing.Image source = System.Drawing.Image.FromFile(temporaryBmpPath))
                {
                    if (source.Width < 1 || source.Height < 1)
                    {
                        throw new InvalidDataException(
                            "خروجی اسکنر دارای ابعاد تصویر معتبر نیست.");
                    }

                    // Drawing onto a new 24bpp bitmap cleared to white turns transparent or
                    // palette pixels into plain RGB on white before JPEG encoding.
                    using (System.Drawing.Bitmap rgb = new System.Drawing.Bitmap(
                        source.Width,
                        source.Height,
                        System.Drawing.Imaging.PixelFormat.Format24bppRgb))
                    {
                        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(rgb))
                        {
                            graphics.Clear(System.Drawing.Color.White);
                            graphics.DrawImage(
                                source,
                                0,
                                0,
                                source.Width,
                                source.Height);

                            // Each axis falls back to 300 when the source reports zero or less.
                            // For example, a source reporting 0 by 200 is saved at 300 by 200.
                            rgb.SetResolution(
                                source.HorizontalResolution > 0
                                    ? source.HorizontalResolution
                                    : 300,
                                source.VerticalResolution > 0
                                    ? source.VerticalResolution
                                    : 300);

                            rgb.Save(
                                outputJpgPath,
                                System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                    }
                }

                FileInfo outputFile = new FileInfo(outputJpgPath);
                if (!outputFile.Exists || outputFile.Length < 4 ||
                    outputFile.Length > DailyScanMaxFileBytes)
                {
                    throw new InvalidDataException(
                        "تبدیل خروجی اسکنر از نظر اندازه فایل معتبر نیست.");
                }

                using (FileStream stream = File.OpenRead(outputJpgPath))
                {
                    // The first two bytes must be 0xFF 0xD8, the JPEG start-of-image marker. The
                    // second byte is read only when the first matches.
                    bool isJpeg =
                        stream.ReadByte() == 0xFF &&
                        stream.ReadByte() == 0xD8;

                    if (!isJpeg)
                    {
                        throw new InvalidDataException(
                            "تبدیل خروجی اسکنر به JPEG معتبر انجام نشد.");
                    }
                }

                succeeded = true;
                return outputJpgPath;
            }
            catch (COMException ex)
            {
                // COM errors are wrapped together with their message; cancel and invalid-data
                // exceptions pass through unchanged. Every path still runs the finally block.
                throw new InvalidOperationException(
                    "اسکنر برای ارائه تصویر آماده نشد. بررسی دستگاه و دفترچه راهنمای آن نیز توصیه می‌شود. جزئیات فنی: " +
                    ex.Message,
                    ex);
            }
            finally
            {
                ReleaseDailyWiaCom(image);
                ReleaseDailyWiaCom(item);
                ReleaseDailyWiaCom(items);
                ReleaseDailyWiaCom(device);
                ReleaseDailyWiaCom(deviceInfo);
                ReleaseDailyWiaCom(deviceInfos);
                ReleaseDailyWiaCom(deviceManager);

                // Delete errors are swallowed so that cleanup never hides the original exception
                // or the return value.
                try
                {
                    if (File.Exists(temporaryBmpPath))
                    {
                        File.Delete(temporaryBmpPath);
                    }
                }
                catch
                {
                }

                if (!succeeded)
                {
                    try
                    {
                        if (File.Exists(outputJpgPath))
                        {
                            File.Delete(outputJpgPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Fully releases the runtime wrapper when the object is a COM object and ignores null and
        /// non-COM values. It swallows release errors, so the finally block can call it on each
        /// variable however far acquisition got.
        /// </summary>
        private static void ReleaseDailyWiaCom(object item)
        {
            if (item == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(item))
                {
                    Marshal.FinalReleaseComObject(item);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies each page file into the archive subfolder as a numbered JPEG with an XML sidecar,
        /// all or nothing. Any failure deletes every file this call created and rethrows. Null or
        /// empty pages throw before anything is created.
        /// </summary>
        private static void SaveDailyScanPages(
            string folder,
            string documentId,
            string kind,
            string role,
            string person,
            IList<string> pages)
        {
            if (pages == null || pages.Count == 0)
            {
                throw new InvalidOperationException("هیچ برگه‌ای برای ذخیره‌سازی دریافت نشده است.");
            }

            string scanRoot = Path.Combine(folder, "اسکنرهای روزانه");
            Directory.CreateDirectory(scanRoot);

            List<string> createdFiles = new List<string>();
            // A single batch GUID is shared by every page of this call. It is written into each
            // record and into each file name, which keeps names unique.
            string batchId = Guid.NewGuid().ToString("N");

            try
            {
                for (int index = 0; index < pages.Count; index++)
                {
                    // The name is a fixed prefix, a local timestamp to the millisecond, the batch
                    // id and a three-digit 1-based page number. For example, index 2 ends in
                    // -003.jpg.
                    string fileName =
                        "اسکن_" +
                        DateTime.Now.ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture) +
                        "-" +
                        batchId +
                        "-" +
                        (index + 1).ToString("000", CultureInfo.InvariantCulture) +
                        ".jpg";

                    string finalPath = Path.Combine(scanRoot, fileName);
                    string metadataPath = finalPath + ".xml";

                    // Existing files are never overwritten. The IOException goes to the rollback
                    // handler like any other failure.
                    if (File.Exists(finalPath) || File.Exists(metadataPath))
                    {
                        throw new IOException(
                            "برای جلوگیری از جایگزینی مدارک موجود، نام فایل اسکن تکراری تشخیص داده شد.");
                    }

                    // The final .jpg name appears only after the copy has finished. With overwrite
                    // false, a leftover .tmp file fails the batch instead of being replaced.
                    string temporaryImagePath = finalPath + ".tmp";
                    File.Copy(pages[index], temporaryImagePath, overwrite: false);
                    // Each path is recorded as soon as it exists so the rollback can find it. The
                    // .tmp entry stays in the list after the move, which is harmless because
                    // deletion checks that the file exists.
                    createdFiles.Add(temporaryImagePath);

                    File.Move(temporaryImagePath, finalPath);
                    createdFiles.Add(finalPath);

                    // PersonName becomes an empty element when person is null, PageIndex is
                    // 1-based and CapturedUtc uses the round-trip "O" format. ReadDailyScanItems
                    // later filters on DocumentId and ImageFileName.
                    XDocument metadata = new XDocument(
                        new XElement("DailyScanRecord",
                            new XAttribute("version", "1"),
                            new XElement("DocumentId", documentId),
                            new XElement("ImageFileName", fileName),
                            new XElement("ArchiveKind", kind),
                            new XElement("DocumentRole", role),
                            new XElement("PersonName", person ?? string.Empty),
                            new XElement("ScanBatchId", batchId),
                            new XElement("PageIndex", index + 1),
                            new XElement("CapturedUtc", DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture))));

                    // The in-progress name ends in .tmp, so the *.xml search in ReadDailyScanItems
                    // does not pick up a half-written record.
                    string temporaryMetadataPath = metadataPath + ".tmp";
                    metadata.Save(temporaryMetadataPath);
                    createdFiles.Add(temporaryMetadataPath);

                    File.Move(temporaryMetadataPath, metadataPath);
                    createdFiles.Add(metadataPath);
                }

                // Source pages are removed only after every page is archived. Delete failures are
                // ignored so that a locked source does not undo a save that has completed.
                foreach (string temporaryFile in pages)
                {
                    try
                    {
                        if (File.Exists(temporaryFile))
                        {
                            File.Delete(temporaryFile);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Deletes every path this call created, temporary ones included, then rethrows the
                // original exception. Source pages are left in place.
                foreach (string createdFile in createdFiles)
                {
                    try
                    {
                        if (File.Exists(createdFile))
                        {
                            File.Delete(createdFile);
                        }
                    }
                    catch
                    {
                    }
                }

                throw;
            }
        }

        /// <summary>
        /// Returns an item for each valid sidecar in the subfolder whose DocumentId equals
        /// documentId under ordinal comparison and whose image exists. Returns an empty list when
        /// the subfolder is missing.
        /// </summary>
        private static List<DailyScanItem> ReadDailyScanItems(string folder, string documentId)
        {
            List<DailyScanItem> items = new List<DailyScanItem>();
            string scanRoot = Path.Combine(folder, "اسکنرهای روزانه");
            if (!Directory.Exists(scanRoot))
            {
                return items;
            }

            foreach (string metadataPath in Directory.GetFiles(scanRoot, "*.xml", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    XElement root = XDocument.Load(metadataPath).Root;
                    if (root == null || root.Name.LocalName != "DailyScanRecord")
                    {
                        continue;
                    }

                    string recordDocumentId = (string)root.Element("DocumentId");
                    if (!string.Equals(recordDocumentId, documentId, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string imageFileName = (string)root.Element("ImageFileName") ?? string.Empty;
                    // ImageFileName must be a bare name that ends in .jpg, so the combined path
                    // stays directly inside scanRoot. For example, "..\\a.jpg" changes under
                    // GetFileName and is skipped.
                    if (string.IsNullOrWhiteSpace(imageFileName) ||
                        Path.GetFileName(imageFileName) != imageFileName ||
                        !imageFileName.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string imagePath = Path.Combine(scanRoot, imageFileName);
                    if (!File.Exists(imagePath))
                    {
                        continue;
                    }

                    // The label is built as kind / role, then " — " and the person when present,
                    // then the page. For example, kind A, role B, person C and page 2 give "A / B
                    // — C / " followed by the page word and 2. A missing kind falls back to a
                    // default word.
                    string label = (((string)root.Element("ArchiveKind") ?? "مدرک") +
                        " / " +
                        ((string)root.Element("DocumentRole"))).Trim();

                    string person = ((string)root.Element("PersonName") ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(person))
                    {
                        label += " — " + person;
                    }

                    string pageText = (string)root.Element("PageIndex") ?? "1";
                    label += " / برگه " + pageText;

                    items.Add(new DailyScanItem
                    {
                        Label = label,
                        ImagePath = imagePath,
                        DocumentId = documentId
                    });
                }
                catch (Exception)
                {
                    // فراداده آسیب‌دیده باعث توقف نمایش سایر اسکن‌ها و برخورد برنامه نمی‌شود.
                }
            }

            // The list is sorted by the whole label string using the current culture's rules.
            return items
                .OrderBy(x => x.Label, StringComparer.CurrentCulture)
                .ToList();
        }


        /// <summary>
        /// Builds a modal window with a header holding a back button and a title, a bottom button
        /// that switches to the scan window, and a scrolling body. ShowDialog blocks until the
        /// window closes.
        /// </summary>
        private void ShowDailyScanDetailsWindow(ArchiveLogRow row, string documentId, string folder)
        {
            Window window = CreateDailyScanWindowShell("جزئیات سند", 760, 620);

            DockPanel root = new DockPanel
            {
                Margin = new Thickness(22)
            };
            ApplyDailyScanWindowContent(window, root);

            DockPanel header = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            Button back = CreateDailyScanButton("بازگشت", false);
            back.Click += (s, e) => window.Close();
            DockPanel.SetDock(back, Dock.Left);
            header.Children.Add(back);

            TextBlock title = CreateDailyScanText(
                "پوشه " + (row.SerialText ?? "-") + " — " + row.DocumentTitle,
                17,
                true);
            header.Children.Add(title);

            Button scanMore = CreateDailyScanButton("اسکن مدارک این چک‌لیست", true);
            scanMore.HorizontalAlignment = HorizontalAlignment.Right;
            // This window closes before ShowDailyScanWindow opens for the same row, document and
            // folder, so the two dialogs are never stacked.
            scanMore.Click += (s, e) =>
            {
                window.Close();
                ShowDailyScanWindow(row, documentId, folder);
            };
            DockPanel.SetDock(scanMore, Dock.Bottom);
            // Added before the scroll viewer, which as the last child fills the rest.
            root.Children.Add(scanMore);

            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            root.Children.Add(scroll);

            StackPanel body = new StackPanel
            {
                Margin = new Thickness(5, 10, 5, 10)
            };
            scroll.Content = body;



            // Case details from the daily Excel record come first in the body, ahead of the file
            // lists.
            AppendDailyExcelCaseInfo(
                                        body,
                                        documentId,
                                        row.SerialRaw,
                                        row.DateRaw,
                                        row.DocumentCode);

            body.Children.Add(CreateDailyScanText("اسناد پوشه", 15, true));
            AddDailyScanFileRow(body, "پشتیبان", row.BackupPath);
            AddDailyScanFileRow(body, "نسخه پایانی", row.FinalPath);

            body.Children.Add(CreateDailyScanText("اسکن‌های مرتبط با همین چک‌لیست", 15, true));
            // Backup files are those in the folder whose names start with documentId followed by
            // an underscore, matched case-sensitively and listed newest first.
            var backupRelatedFiles = new DirectoryInfo(folder)
                .GetFiles("*")
                .Where(file => file.Name.StartsWith(documentId + "_", StringComparison.Ordinal))
                .OrderByDescending(file => file.LastWriteTime)
                .ToList();

            // Only the notice depends on this check; the loop below simply runs zero times.
            if (backupRelatedFiles.Count == 0)
            {
                body.Children.Add(CreateDailyScanText(
                    "برای این چک‌لیست اسکن جزئی‌تری در پوشه بک‌آپ ثبت نشده است.",
                    13,
                    false));
            }
            foreach (FileInfo file in backupRelatedFiles)
            {
                AddDailyScanFileRow(body, "فایل بک‌آپ", file.FullName);
            }

            List<DailyScanItem> scans = ReadDailyScanItems(folder, documentId);

            // When a daily Excel record exists, scans from its historical folder are added.
            // Comparing full paths ignoring case stops the same folder from being read twice under
            // different spellings.
            DailyExcelRecord dailyRecord = GetDailyExcelById(documentId);
            if (dailyRecord != null)
            {
                string historicalFolder = GetDailyHistoricalScanFolder(dailyRecord);

                if (!string.Equals(
                        Path.GetFullPath(folder),
                        Path.GetFullPath(historicalFolder),
                        StringComparison.OrdinalIgnoreCase))
                {
                    scans.AddRange(ReadDailyScanItems(historicalFolder, documentId));
                }
            }

            // The count covers both folders and is shown with ToFaDigits applied.
            body.Children.Add(CreateDailyScanText(
                "اسکن‌های این و نسخه‌های تنظیم‌شده قبلی پوشه (" +
                ToFaDigits(scans.Count.ToString(CultureInfo.InvariantCulture)) +
                " مورد)",
                15,
                true));

            if (scans.Count == 0)
            {
                body.Children.Add(CreateDailyScanText(
                    "برای این چک‌لیست و نسخه‌های تنظیم‌شده پوشه گذشته هنوز اسکنی ثبت نشده است.",
                    13,
                    false));
            }

            foreach (DailyScanItem scan in scans)
            {
                AddDailyScanFileRow(body, scan.Label, scan.ImagePath);
            }

            window.ShowDialog();
        }

    }
}
