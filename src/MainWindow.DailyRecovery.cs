/*
 * Creates and restores encrypted portable recovery packages of the daily ledger records, and
 * rebuilds a missing ledger database either from such a package or from a shadow vault file.
 * Creation loads every record from the store, checks that they share one office code and that each
 * record's stored hash matches its fields, then writes a plain header, an AES-CBC body and an HMAC
 * tag to a temporary file that is moved into place. Reading checks size, header and tag before
 * decrypting, then checks the office, the record count, duplicate ids and trailing data. Both
 * restore flows refuse to run while a database file exists, build the new database in a temporary
 * file, reread and compare it, then move it into place and clear the record cache and report
 * index.
 */
using baa;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;

namespace talrorix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the number of records written. The destination must not exist, the store must
        /// hold between one and DailyExcelMaxRecords records, and all of them must share one office
        /// code; any failure throws and leaves nothing at the destination.
        /// </summary>
        private static int CreateDailyPortableRecovery(string sourceRoot, string destination, string recoveryCode, string officeNumber)
        {
            // File.Move at the end would also throw on an existing destination, but checking first
            // avoids loading records and deriving keys for nothing.
            if (System.IO.File.Exists(destination)) throw new IOException(cjg.gN());
            var records = new DailyExcelStore(sourceRoot).LoadAll();
            if (records.Count == 0) throw new InvalidOperationException(cjg.gn());
            if (records.Count > DailyExcelMaxRecords) throw new InvalidDataException(cjg.gO());
            // The first record's office code is the reference. The reader later requires every
            // record to carry the code written in the body, so mixed offices are rejected here
            // rather than producing an unreadable package.
            string officeCode = records[0].OfficeCode;
            if (records.Any(r => r.OfficeCode != officeCode)) throw new InvalidDataException(cjg.go());

            // The temporary file sits beside the destination under a fresh GUID, so a half-written
            // package never appears at the destination path. After a successful move it no longer
            // exists, so the finally block's delete is skipped.
            string temporary = destination + cjg.gP() + Guid.NewGuid().ToString(cjg.bu());
            // A new random salt and IV for each package. Both go into the header, and the reader
            // copies the salt from offset 12 and the IV from offset 28, so MakeDailyRecoveryHeader
            // must keep that layout.
            var salt = new byte[16]; var iv = new byte[16];
            using (var generator = RandomNumberGenerator.Create()) { generator.GetBytes(salt); generator.GetBytes(iv); }
            // Declared outside the try so the finally block can zero whatever keys were produced,
            // even if derivation throws partway.
            byte[] encryptionKey = null, authenticationKey = null;
            try
            {
                // Derives separate encryption and authentication keys from one code and salt. The
                // reader takes the round count from the header and accepts only 200000 to 1000000,
                // so DailyRecoveryKdfRounds must stay in that range or the packages become
                // unreadable.
                DailyRecoveryKeys(recoveryCode, salt, DailyRecoveryKdfRounds, out encryptionKey, out authenticationKey);
                byte[] header = MakeDailyRecoveryHeader(salt, iv);
                // The temporary file lives in the destination's folder, so that folder must exist
                // before the FileStream below is opened.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
                using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // The header stays unencrypted so the reader can get the salt, IV and rounds
                    // before it has keys; the HMAC still covers it, because the tag is computed
                    // over the file from offset zero.
                    file.Write(header, 0, header.Length);
                    using (var aes = Aes.Create())
                    {
                        aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                        aes.Key = encryptionKey; aes.IV = iv;
                        // leaveOpen keeps the file open when the CryptoStream is disposed.
                        // Disposal writes the final padded block, and only after that does
                        // file.Flush(true) run, so the flushed length includes the whole
                        // ciphertext.
                        using (var crypto = new CryptoStream(file, aes.CreateEncryptor(), CryptoStreamMode.Write, true))
                        using (var writer = new BinaryWriter(crypto, Encoding.UTF8, true))
                        {
                            // The body layout is a version int of 1, the office number, the office
                            // code, a UTC timestamp string, the record count and then the records.
                            // BinaryWriter writes each string with a length prefix.
                            // ReadDailyPortableRecovery reads the same fields in the same order,
                            // so both methods must change together.
                            writer.Write(1); writer.Write(officeNumber); writer.Write(officeCode);
                            writer.Write(DateTime.UtcNow.ToString(cjg.fV(), CultureInfo.InvariantCulture));
                            writer.Write(records.Count);
                            foreach (var record in records)
                            {
                                // Each record must have exactly one value per header column and a
                                // SourceHash equal to the recomputed hash, compared
                                // case-insensitively. One bad record aborts the whole export, and
                                // the finally block deletes the partial file.
                                if (record.Fields == null || record.Fields.Length != DailyExcelHeaders.Length || !string.Equals(record.SourceHash, DailyExcelRecordHash(record.Fields), StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidDataException(cjg.gp());
                                DailyRecoveryWriteRecord(writer, record);
                            }
                            writer.Flush();
                        }
                    }
                    // Forces the bytes to disk before the file is reopened and hashed, so the HMAC
                    // is taken over what was actually stored.
                    file.Flush(true);
                }
                // Encrypt-then-MAC: the tag covers header plus ciphertext, using the file length
                // at this moment, and is appended as the last DailyRecoveryTagLength bytes, which
                // the reader separates from the ciphertext by position.
                byte[] tag = DailyRecoveryComputeHmac(temporary, new FileInfo(temporary).Length, authenticationKey);
                using (var file = new FileStream(temporary, FileMode.Append, FileAccess.Write, FileShare.None))
                {
                    file.Write(tag, 0, tag.Length);
                    file.Flush(true);
                }
                // Runs only after the tag is written. If a file appeared at the destination in the
                // meantime, Move throws and the finally block removes the temporary file.
                System.IO.File.Move(temporary, destination);
                return records.Count;
            }
            finally
            {
                // Zeroes both derived keys on every exit path, including failures.
                if (encryptionKey != null) Array.Clear(encryptionKey, 0, encryptionKey.Length);
                if (authenticationKey != null) Array.Clear(authenticationKey, 0, authenticationKey.Length);
                // Delete errors are swallowed so cleanup cannot hide the exception that caused the
                // failure.
                try { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); } catch { }
            }
        }

        /// <summary>
        /// Expects header, then ciphertext, then tag. Nothing is decrypted until the tag has been
        /// checked with keys derived from the supplied code. Returns the records only if the office
        /// checks, the count, the per-record checks and the end-of-stream check all pass.
        /// </summary>
        private static List<DailyExcelRecord> ReadDailyPortableRecovery(string input, string code, string expectedOfficeNumber, string expectedPdfOfficeCode)
        {
            var info = new FileInfo(input);
            // The smallest valid file is header plus tag plus one 16-byte AES block; the upper
            // bound keeps huge inputs from being hashed and decrypted.
            if (!info.Exists || info.Length < DailyRecoveryHeaderLength + DailyRecoveryTagLength + 16L || info.Length > DailyRecoveryMaxPackageBytes)
                throw new InvalidDataException(cjg.gQ());
            var header = new byte[DailyRecoveryHeaderLength]; var tag = new byte[DailyRecoveryTagLength];
            // cipherLength is the offset where the tag starts, so it counts the header too. With
            // header H and tag T, a file of H+T+48 bytes gives cipherLength H+48 and three cipher
            // blocks.
            long cipherLength = info.Length - tag.Length;
            using (var file = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // A short read means a truncated or unreadable file and is reported as invalid
                // data.
                if (file.Read(header, 0, header.Length) != header.Length) throw new InvalidDataException(cjg.gq());
                file.Position = cipherLength;
                if (file.Read(tag, 0, tag.Length) != tag.Length) throw new InvalidDataException(cjg.gR());
            }
            for (int i = 0; i < DailyRecoveryMagic.Length; i++) if (header[i] != DailyRecoveryMagic[i]) throw new InvalidDataException(cjg.gr());
            // The round count follows the magic bytes. Values outside 200000 to 1000000 are
            // rejected before the expensive key derivation runs.
            int rounds = BitConverter.ToInt32(header, DailyRecoveryMagic.Length);
            if (rounds < 200000 || rounds > 1000000) throw new InvalidDataException(cjg.gS());
            // CBC with PKCS7 always produces whole 16-byte blocks, so any other ciphertext length
            // cannot be a valid package.
            if ((cipherLength - DailyRecoveryHeaderLength) % 16L != 0L) throw new InvalidDataException(cjg.gs());
            var salt = new byte[16]; var iv = new byte[16];
            Buffer.BlockCopy(header, 12, salt, 0, 16); Buffer.BlockCopy(header, 28, iv, 0, 16);
            byte[] encryptionKey = null, authenticationKey = null;
            try
            {
                DailyRecoveryKeys(code, salt, rounds, out encryptionKey, out authenticationKey);
                // The HMAC over bytes 0 to cipherLength is checked before any decryption. A wrong
                // code and an altered file both fail here and raise the same exception, so callers
                // cannot tell the two apart.
                if (!DailyRecoveryTagEquals(DailyRecoveryComputeHmac(input, cipherLength, authenticationKey), tag)) throw new UnauthorizedAccessException(cjg.gT());
                using (var file = new FileStream(input, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    file.Position = DailyRecoveryHeaderLength;
                    using (var aes = Aes.Create())
                    {
                        aes.KeySize = 256; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
                        aes.Key = encryptionKey; aes.IV = iv;
                        // Limits reading to the ciphertext, so the decryptor never takes tag bytes
                        // as cipher blocks and the final padding is found at the right place.
                        using (var bounded = new DailyRecoveryBoundedStream(file, cipherLength - DailyRecoveryHeaderLength))
                        using (var crypto = new CryptoStream(bounded, aes.CreateDecryptor(), CryptoStreamMode.Read))
                        using (var reader = new BinaryReader(crypto, Encoding.UTF8))
                        {
                            if (reader.ReadInt32() != 1) throw new InvalidDataException(cjg.gt());
                            string office = reader.ReadString(); string pdfOffice = reader.ReadString(); string exportedUtc = reader.ReadString();
                            // Both office numbers pass through DailyExcelNumbers and lose leading
                            // zeros before an ordinal comparison, so values that differ only by
                            // leading zeros, such as 007 and 7, count as the same office.
                            if (!string.Equals(DailyExcelNumbers(office).TrimStart('0'), DailyExcelNumbers(expectedOfficeNumber).TrimStart('0'), StringComparison.Ordinal)) throw new UnauthorizedAccessException(cjg.gU());
                            // The PDF office code is checked only when the caller detected one; a
                            // blank expected code accepts whatever code the package holds.
                            if (!string.IsNullOrWhiteSpace(expectedPdfOfficeCode) && expectedPdfOfficeCode != pdfOffice) throw new UnauthorizedAccessException(cjg.gu());
                            int count = reader.ReadInt32();
                            // Applies the same limits as creation: zero records or more than
                            // DailyExcelMaxRecords is treated as corrupt.
                            if (count <= 0 || count > DailyExcelMaxRecords) throw new InvalidDataException(cjg.gV());
                            var records = new List<DailyExcelRecord>(count); var ids = new HashSet<string>(StringComparer.Ordinal);
                            for (int i = 0; i < count; i++)
                            {
                                var record = DailyRecoveryReadRecord(reader);
                                // Every record must carry the body's office code, and ids must be
                                // unique under ordinal comparison; HashSet.Add returns false on a
                                // repeat.
                                if (record.OfficeCode != pdfOffice || !ids.Add(record.Id)) throw new InvalidDataException(cjg.gv());
                                records.Add(record);
                            }
                            // After the declared count the decrypted stream must be exhausted, so
                            // a body with extra data after the last record is rejected.
                            if (reader.BaseStream.ReadByte() != -1) throw new InvalidDataException(cjg.gW());
                            return records;
                        }
                    }
                }
            }
            finally
            {
                if (encryptionKey != null) Array.Clear(encryptionKey, 0, encryptionKey.Length);
                if (authenticationKey != null) Array.Clear(authenticationKey, 0, authenticationKey.Length);
            }
        }

        /// <summary>
        /// Only restores when no database file exists yet. The records are imported into a
        /// temporary database that is checked before it is moved to the real path, so the real path
        /// holds either nothing or a fully verified database.
        /// </summary>
        private static DailyExcelImportStats RestoreDailyPortableIntoEmptyDatabase(string root, List<DailyExcelRecord> records)
        {
            string databasePath = DailyExcelDbPath(root);
            if (System.IO.File.Exists(databasePath)) throw new IOException(cjg.gw());
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(databasePath));
            // The temporary database sits beside the target so the final move stays in one folder.
            string temporaryPath = databasePath + cjg.gX() + Guid.NewGuid().ToString(cjg.bu()) + cjg.gx();
            try
            {
                var temporaryStore = new DailyExcelStore(root, temporaryPath);
                var stats = temporaryStore.Import(records);
                // Into an empty database every record must count as new. Any conflict or unchanged
                // record means the input held repeated or clashing ids, and the restore stops.
                if (stats.NewCount != records.Count || stats.Conflicts != 0 || stats.Unchanged != 0) throw new InvalidDataException(cjg.gY());
                var reread = temporaryStore.LoadAll();
                if (reread.Count != records.Count) throw new InvalidDataException(cjg.gy());
                // Ids map to their source hashes for the comparison below, matched ordinally like
                // the reader's duplicate check.
                var expected = records.ToDictionary(x => x.Id, x => x.SourceHash, StringComparer.Ordinal);
                foreach (var record in reread)
                {
                    // With equal counts, requiring every reread id to map to an identical hash
                    // shows the database holds exactly the input records. This comparison is
                    // case-sensitive, unlike the case-insensitive hash check in creation.
                    string hash; if (!expected.TryGetValue(record.Id, out hash) || !string.Equals(hash, record.SourceHash, StringComparison.Ordinal)) throw new InvalidDataException(cjg.gZ());
                }
                // Moves only after verification. File.Move throws if a database appeared
                // meanwhile, and the finally block then removes the temporary file.
                System.IO.File.Move(temporaryPath, databasePath);
                return stats;
            }
            finally
            {
                // Deletes leftover files named by the temporary path plus each suffix. Errors are
                // ignored so cleanup never replaces the result or the exception being thrown.
                foreach (string suffix in new[] { cjg.k(), cjg.gz(), cjg.HA(), cjg.Ha() })
                {
                    try { if (System.IO.File.Exists(temporaryPath + suffix)) System.IO.File.Delete(temporaryPath + suffix); } catch { }
                }
            }
        }


        /// <summary>
        /// Shows a modal right-to-left chooser with three actions: create a package, restore from a
        /// package, or restore from the shadow vault.
        /// </summary>
        private void BtnDailyArchiveRecovery_Click(object sender, RoutedEventArgs e)
        {
            var font = TryFindResource(cjg.Bu()) as FontFamily ?? new FontFamily(cjg.eg());
            var dialog = new Window { Title = cjg.HB(), Owner = this, Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, FlowDirection = FlowDirection.RightToLeft, FontFamily = font, FontSize = 14, Background = new SolidColorBrush(Color.FromRgb(248, 250, 253)) };
            var panel = new StackPanel { Margin = new Thickness(24, 22, 24, 24), FlowDirection = FlowDirection.RightToLeft };
            panel.Children.Add(new TextBlock { Text = cjg.HB(), FontFamily = font, FontSize = 20, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(36, 96, 219)), TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 10) });
            panel.Children.Add(new TextBlock { Text = cjg.Hb(), TextAlignment = TextAlignment.Right, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(67, 78, 98)), Margin = new Thickness(0, 0, 0, 17) });
            var create = new Button { Content = cjg.HC(), FontFamily = font, FontSize = 16, FontWeight = FontWeights.SemiBold, Height = 51, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(39, 99, 235)), BorderThickness = new Thickness(0), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 10) };
            // Closing the dialog ends ShowDialog before the long operation starts; each flow
            // catches its own exceptions and reports them in a dialog.
            create.Click += async delegate { dialog.Close(); await DailyRecoveryCreateFromUiAsync(); };
            panel.Children.Add(create);
            var restore = new Button { Content = cjg.Hc(), FontFamily = font, FontSize = 16, FontWeight = FontWeights.SemiBold, Height = 51, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Center, Foreground = new SolidColorBrush(Color.FromRgb(40, 79, 155)), Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(178, 199, 230)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 16) };
            restore.Click += async delegate { dialog.Close(); await DailyRecoveryRestoreFromUiAsync(); };
            panel.Children.Add(restore);
            // This button's label is a literal string, while the other labels come from cjg calls.
            var restoreVault = new Button { Content = "بازیابی از نسخه سایهٔ امن این دفتر", FontFamily = font, FontSize = 14, Height = 40, HorizontalAlignment = HorizontalAlignment.Stretch, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 0, 16) };
            restoreVault.Click += async delegate { dialog.Close(); await DailyRecoveryRestoreVaultFromUiAsync(); };
            panel.Children.Add(restoreVault);
            panel.Children.Add(new TextBlock { Text = cjg.HD(), FontFamily = font, FontSize = 12, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Stretch, Foreground = new SolidColorBrush(Color.FromRgb(107, 118, 135)) });
            dialog.Content = panel;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Restores from a shadow vault file. Preconditions are an existing archive root, no
        /// database yet and a known office number. The records are restored first, and then the
        /// vault is copied to its standard place and rebound to the local key.
        /// </summary>
        private async Task DailyRecoveryRestoreVaultFromUiAsync()
        {
            string root = _archiveRootPath;
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) { ShowDailyExcelDialog(cjg.BcY(), cjg.Bcy(), MessageBoxButton.OK, true); return; }
            if (System.IO.File.Exists(DailyExcelDbPath(root))) { ShowDailyExcelDialog(cjg.BcZ(), cjg.Bcz(), MessageBoxButton.OK, true); return; }
            string office = DailyExcelNumbers(GetCurrentOfficeNumber());
            if (string.IsNullOrWhiteSpace(office)) { ShowDailyExcelDialog(cjg.BcY(), cjg.BDA(), MessageBoxButton.OK, true); return; }
            var picker = new Microsoft.Win32.OpenFileDialog { Title = cjg.BDa(), Filter = cjg.BDB(), Multiselect = false, CheckFileExists = true };
            string expectedVault = SecureArchiveShadowVault.GetPath(root);
            // Preselects the vault's expected location when a file already exists there.
            if (System.IO.File.Exists(expectedVault)) { picker.InitialDirectory = System.IO.Path.GetDirectoryName(expectedVault); picker.FileName = System.IO.Path.GetFileName(expectedVault); }
            if (picker.ShowDialog(this) != true) return;
            string code = DailyRecoveryAskCode();
            if (string.IsNullOrWhiteSpace(code)) return;
            if (ShowDailyExcelDialog(cjg.Bbu(), cjg.BDb(), MessageBoxButton.YesNo, false) != MessageBoxResult.Yes) return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    string vaultPath = picker.FileName;
                    // Detects the PDF office code off the UI thread. A blank result skips the
                    // office cross-check below.
                    string pdfOffice = await Task.Run(() => DetectOfficeCodeFromArchiveFiles());
                    int importedCount = await Task.Run(() =>
                    {
                        var sourceRecords = SecureArchiveShadowVault.ReadVerifiedRecords(vaultPath, office, code);
                        if (sourceRecords.Count == 0) throw new InvalidDataException(cjg.BcW());
                        if (!string.IsNullOrWhiteSpace(pdfOffice) && sourceRecords.Any(x => x.OfficeCode != pdfOffice)) throw new InvalidDataException(cjg.Bcw());
                        // Converts vault records into ledger records and clones each Fields array,
                        // so the restored records do not share arrays with the vault's objects.
                        var records = sourceRecords.Select(x => new DailyExcelRecord { Id = x.Id, DocumentCode = x.DocumentCode, OfficeCode = x.OfficeCode, Sequence = x.Sequence, DocumentDate = x.DocumentDate, CaseNumber = x.CaseNumber, Title = x.Title, SourceHash = x.SourceHash, Fields = x.Fields == null ? null : (string[])x.Fields.Clone() }).ToList();
                        // Checks again for the database right before restoring, since time has
                        // passed since the first check.
                        if (System.IO.File.Exists(DailyExcelDbPath(root))) throw new IOException(cjg.BcX());
                        var stats = RestoreDailyPortableIntoEmptyDatabase(root, records);
                        if (stats.NewCount != sourceRecords.Count) throw new InvalidDataException(cjg.Bcx());
                        return stats.NewCount;
                    });
                    // Copies the chosen file to the standard vault path unless it already is that
                    // path, compared by full path ignoring case, and never overwrites an existing
                    // vault. Failures here do not undo the restore; they become a warning added to
                    // the success message.
                    string destinationVault = SecureArchiveShadowVault.GetPath(root);
                    string sourcePath = Path.GetFullPath(picker.FileName);
                    string transferWarning = cjg.k();
                    try
                    {
                        if (!string.Equals(sourcePath, Path.GetFullPath(destinationVault), StringComparison.OrdinalIgnoreCase))
                        {
                            if (System.IO.File.Exists(destinationVault)) throw new IOException(cjg.BDC());
                            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinationVault));
                            System.IO.File.Copy(sourcePath, destinationVault, false);
                        }
                        SecureArchiveShadowVault.RebindLocalKey(destinationVault, office, code);
                    }
                    catch (Exception transferException)
                    {
                        transferWarning = cjg.BDc() + transferException.Message + cjg.BDD();
                    }
                    // Clears both caches under their locks so later reads load from the restored
                    // database.
                    lock (_dailyExcelCacheLock) _dailyExcelCache = null;
                    lock (_archiveReportIndexLock) _archiveReportIndex = null;
                    ShowDailyExcelDialog(string.IsNullOrWhiteSpace(transferWarning) ? cjg.BDE() : cjg.BDd(), cjg.BDe() + ToFaDigits(importedCount.ToString(CultureInfo.InvariantCulture)) + cjg.BDF() + transferWarning, MessageBoxButton.OK, !string.IsNullOrWhiteSpace(transferWarning));
                }
                finally { Mouse.OverrideCursor = null; }
            }
            catch (Exception ex) { ShowDailyExcelDialog(cjg.BDf(), cjg.BDG() + ex.Message, MessageBoxButton.OK, true); }
        }

        /// <summary>
        /// Creates a package from the current store with a newly generated code. The work runs off
        /// the UI thread, and the code is shown once through DailyRecoveryShowOneTimeCode only
        /// after the package is written.
        /// </summary>
        private async Task DailyRecoveryCreateFromUiAsync()
        {
            if (string.IsNullOrWhiteSpace(_archiveRootPath) || !Directory.Exists(_archiveRootPath)) { ShowArchiveNotice(cjg.BDg(), cjg.BDH()); return; }
            string office = DailyExcelNumbers(GetCurrentOfficeNumber());
            if (string.IsNullOrWhiteSpace(office)) { ShowArchiveNotice(cjg.BDg(), cjg.BDh()); return; }
            // The default file name joins fixed text with the local time, formatted with the
            // invariant culture.
            var save = new Microsoft.Win32.SaveFileDialog { Title = cjg.BDI(), Filter = cjg.BDi(), DefaultExt = cjg.BDJ(), AddExtension = true, FileName = cjg.BDj() + DateTime.Now.ToString(cjg.dp(), CultureInfo.InvariantCulture) + cjg.BDJ() };
            if (save.ShowDialog(this) != true) return;
            // If creation fails, this code is never shown, and the finally block in
            // CreateDailyPortableRecovery has already removed the partial file.
            string code = MakeDailyRecoveryCode();
            string root = _archiveRootPath;
            string destination = save.FileName;
            try
            {
                // Saves and restores the previous override cursor, where the restore flows reset
                // it to null.
                Cursor previous = Mouse.OverrideCursor; Mouse.OverrideCursor = Cursors.Wait;
                int count;
                try { count = await Task.Run(() => CreateDailyPortableRecovery(root, destination, code, office)); }
                finally { Mouse.OverrideCursor = previous; }
                DailyRecoveryShowOneTimeCode(code, destination, count);
            }
            catch (Exception ex) { ShowDailyExcelDialog(cjg.BDK(), ex.Message, MessageBoxButton.OK, true); }
        }

        /// <summary>
        /// Restores from a package only when no database exists; it asks for the file, the code and
        /// a confirmation, then reads, verifies and restores off the UI thread.
        /// </summary>
        private async Task DailyRecoveryRestoreFromUiAsync()
        {
            if (string.IsNullOrWhiteSpace(_archiveRootPath) || !Directory.Exists(_archiveRootPath)) { ShowArchiveNotice(cjg.BDk(), cjg.BDL()); return; }
            string office = DailyExcelNumbers(GetCurrentOfficeNumber());
            if (string.IsNullOrWhiteSpace(office)) { ShowArchiveNotice(cjg.BDk(), cjg.BDh()); return; }
            string root = _archiveRootPath;
            if (System.IO.File.Exists(DailyExcelDbPath(root))) { ShowDailyExcelDialog(cjg.BDl(), cjg.BDM(), MessageBoxButton.OK, true); return; }
            var open = new Microsoft.Win32.OpenFileDialog { Title = cjg.BDm(), Filter = cjg.BDi(), Multiselect = false };
            if (open.ShowDialog(this) != true) return;
            string code = DailyRecoveryAskCode();
            if (string.IsNullOrEmpty(code)) return;
            if (ShowDailyExcelDialog(cjg.Bbu(), cjg.BDN(), MessageBoxButton.YesNo, false) != MessageBoxResult.Yes) return;
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    string selectedFile = open.FileName;
                    // A blank detected code makes ReadDailyPortableRecovery skip its PDF office
                    // check.
                    string pdfOffice = await Task.Run(() => DetectOfficeCodeFromArchiveFiles());
                    DailyExcelImportStats stats;
                    List<DailyExcelRecord> records = await Task.Run(() => ReadDailyPortableRecovery(selectedFile, code, office, pdfOffice));
                    // Checks again for the database after the slow read, before
                    // RestoreDailyPortableIntoEmptyDatabase runs its own check.
                    if (System.IO.File.Exists(DailyExcelDbPath(root))) throw new IOException(cjg.BDn());
                    stats = await Task.Run(() => RestoreDailyPortableIntoEmptyDatabase(root, records));
                    lock (_dailyExcelCacheLock) _dailyExcelCache = null;
                    lock (_archiveReportIndexLock) _archiveReportIndex = null;
                    ShowDailyExcelDialog(cjg.BDk(), cjg.BDO() + ToFaDigits(stats.NewCount.ToString(CultureInfo.InvariantCulture)) + cjg.BDo(), MessageBoxButton.OK, false);
                }
                finally { Mouse.OverrideCursor = null; }
            }
            catch (Exception ex) { ShowDailyExcelDialog(cjg.BDP(), ex.Message, MessageBoxButton.OK, true); }
        }
    }
}
