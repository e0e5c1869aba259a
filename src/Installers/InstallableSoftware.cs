/*
 * Describes one piece of installable software. It holds what DownloadManager needs to fetch it
 * (Id, DownloadUrl, FileName), an expected Sha256, and the lists used for detection and exit-code
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace talrorix.Installers
{
    public class InstallableSoftware
    {
        public InstallableSoftware()
        {
            // All lists are created here and have private setters, so they are never null and
            // callers add items rather than replacing the lists.
            RegistryDisplayNameContains = new List<string>();
            FilePaths = new List<string>();
            CertificateSubjectOrIssuerContains = new List<string>();
            CertificateThumbprints = new List<string>();
            // Unless a caller changes this list, exit codes 0 and 3010 are both accepted.
            ExpectedExitCodes = new List<int> { 0, 3010 };
            InstallerType = baa.cjg.aIJ();
            // New items sort at 100 and count as required until configured otherwise.
            SortOrder = 100;
            IsRequired = true;
        }

        public string Id { get; set; }
        public string PersianName { get; set; }
        public string EnglishName { get; set; }
        public string Description { get; set; }
        public string DownloadUrl { get; set; }
        /// <summary>
        /// When set, this overrides the file name DownloadAsync would take from the URL; when
        /// blank, Id becomes part of the fallback name.
        /// </summary>
        public string FileName { get; set; }
        public string InstallerType { get; set; }
        public string Version { get; set; }
        public string PublishedAt { get; set; }
        public int SortOrder { get; set; }
        public bool IsRequired { get; set; }
        public string SilentArguments { get; set; }
        public bool RequiresAdmin { get; set; }
        public bool HideInstallerWindow { get; set; }
        public string Sha256 { get; set; }
        public string MinimumVersion { get; set; }

        public List<string> RegistryDisplayNameContains { get; private set; }
        public List<string> FilePaths { get; private set; }
        public List<string> CertificateSubjectOrIssuerContains { get; private set; }
        public List<string> CertificateThumbprints { get; private set; }
        public List<int> ExpectedExitCodes { get; private set; }
        public bool UseInstallMarkerFallback { get; set; }
    }
}
