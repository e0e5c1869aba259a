using System.Collections.Generic;

namespace talrorix.Installers
{
    // نتیجه بارگذاری فهرست برنامه‌ها: از سرور یا فهرست پیش‌فرض
    public class SoftwareManifestLoadResult
    {
        public List<InstallableSoftware> Items { get; set; }
        public bool FromServer { get; set; }
        public string Message { get; set; }
    }
}
