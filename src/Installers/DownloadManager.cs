/*
 * Downloads an installer described by an InstallableSoftware into a hidden cache folder under the
 * machine-wide application data directory, and returns the path it wrote. DownloadAsync builds the
 * target file name, checks that it stays inside the cache folder, removes any earlier copy, then
 * streams the file through WebClient while passing percentages to the caller's progress object.
 * DeleteFileQuietly lets callers remove a downloaded file later without having to handle errors.
 * TrySetHidden is used on both the folder and the finished file, and it never throws.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace talrorix.Installers
{
    public class DownloadManager
    {
        /// <summary>
        /// The path is rebuilt on every read, so each use within DownloadAsync recomputes the same
        /// three-segment path under CommonApplicationData.
        /// </summary>
        public string CacheFolder
        {
            get
            {
                string common = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(common, baa.cjg.aHZ(), baa.cjg.aII(), baa.cjg.aIi());
            }
        }

        public async Task<string> DownloadAsync(InstallableSoftware software, IProgress<int> progress)
        {
            // Argument checks come before any disk or network work, so bad input leaves the cache
            // folder untouched.
            if (software == null) throw new ArgumentNullException(baa.cjg.Bod());
            if (string.IsNullOrWhiteSpace(software.DownloadUrl)) throw new InvalidOperationException(baa.cjg.BoE());

            // CreateDirectory does nothing if the folder already exists, so it is called on every
            // download; it must run before TrySetHidden, which needs an existing path.
            Directory.CreateDirectory(CacheFolder);
            TrySetHidden(CacheFolder);

            string fileName = string.IsNullOrWhiteSpace(software.FileName)
                ? Path.GetFileName(new Uri(software.DownloadUrl).AbsolutePath)
                : software.FileName;

            // A URL ending in "/" yields an empty segment, so the name falls back to the software
            // Id plus a fixed suffix.
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = software.Id + baa.cjg.aiv();
            }

            // Both paths are made absolute, and a separator is added to the root, before the
            // prefix test. A name such as "..\\x.exe" resolves above the cache folder and is
            // rejected. A sibling folder whose name only starts with the cache folder's name also
            // fails the test, because of the added separator.
            string destination = Path.GetFullPath(Path.Combine(CacheFolder, fileName));
            string cacheRoot = Path.GetFullPath(CacheFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!destination.StartsWith(cacheRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The download file name is not valid.");
            }

            if (File.Exists(destination))
            {
                // A failed delete is ignored, and the download below still targets the same path.
                try { File.Delete(destination); } catch { }
            }

            // This assignment changes the protocol setting for the whole process, not only for
            // this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            using (var client = new WebClient())
            {
                // The handler forwards WebClient's 0–100 percentage unchanged; a null progress
                // simply gets no reports.
                client.DownloadProgressChanged += (sender, e) =>
                {
                    if (progress != null) progress.Report(e.ProgressPercentage);
                };

                await client.DownloadFileTaskAsync(new Uri(software.DownloadUrl), destination);
            }

            // The file is hidden only after the download finishes, because it does not exist until
            // WebClient has written it.
            TrySetHidden(destination);
            return destination;
        }

        public void DeleteFileQuietly(string path)
        {
            // Blank paths return at once, and any delete failure is swallowed, so this method
            // never throws.
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        /// <summary>
        /// Works on files and directories alike. It adds only the Hidden flag and keeps the other
        /// attributes, and it skips the write when the flag is already set.
        /// </summary>
        private static void TrySetHidden(string path)
        {
            try
            {
                FileAttributes attr = File.GetAttributes(path);
                if ((attr & FileAttributes.Hidden) == 0)
                {
                    File.SetAttributes(path, attr | FileAttributes.Hidden);
                }
            }
            catch { }
        }
    }
}
