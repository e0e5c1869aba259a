using System.ComponentModel;

namespace talrorix
{
    /// <summary>
    /// One device of the office in the archive device list (DgArchiveDevices): its policy as the
    /// server sent it and its LAN state as this device last saw it.
    /// </summary>
    public sealed class ArchiveDeviceRow : INotifyPropertyChanged
    {
        public string Hwid { get; set; }
        public bool IsPrimary { get; set; }
        public bool ViewEnabled { get; set; }
        public bool SendEnabled { get; set; }
        public long SettingsVersion { get; set; }
        public string LastSync { get; set; }
        public string LanState { get; set; }
        public string SyncError { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Tells the bound row that every value may have changed.</summary>
        public void NotifyAll()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }
}
