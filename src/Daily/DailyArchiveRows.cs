using System.ComponentModel;

namespace talrorix
{
    /// <summary>
    /// One archived document as the daily scan windows use it: its id (GroupKey), its document
    /// folder and the final/backup PDFs found there.
    /// </summary>
    public sealed class ArchiveLogRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string GroupKey { get; set; }
        public string DocumentCode { get; set; }
        public string DocumentTitle { get; set; }
        public string SerialRaw { get; set; }
        public string SerialText { get; set; }
        public string DateRaw { get; set; }
        public string DateText { get; set; }
        public string FolderPath { get; set; }
        public string FinalPath { get; set; }
        public string BackupPath { get; set; }
        public string VideoPath { get; set; }

        /// <summary>Tells bound views that every property may have changed.</summary>
        public void NotifyAll()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>
    /// One line of the daily archive list: a document found in the archive folder (HasLocalPdf) or
    /// a daily-Excel record with no local PDF, keyed by its unique code.
    /// </summary>
    public sealed class ArchiveReportRow : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public bool HasLocalPdf { get; set; }
        public string UniqueCode { get; set; }
        public string FolderPath { get; set; }
        public string FinalPath { get; set; }
        public string BackupPath { get; set; }
        public string DocumentCode { get; set; }
        public string DocumentTitle { get; set; }
        public string LastSerial { get; set; }
        public string DateRaw { get; set; }
        public string LastDate { get; set; }
        public string VideoPath { get; set; }

        public void NotifyAll()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    /// <summary>One stored scan page of a document, as listed in the details windows.</summary>
    public sealed class DailyScanItem
    {
        public string Label { get; set; }
        public string ImagePath { get; set; }
        public string DocumentId { get; set; }
    }

    /// <summary>A WIA scanner; the scanner combo box shows it through ToString.</summary>
    public sealed class DailyWiaScanner
    {
        public string Id { get; set; }
        public string Name { get; set; }

        public override string ToString()
        {
            return Name ?? string.Empty;
        }
    }

    /// <summary>
    /// The parts of an archive unique id (the base id of a stored PDF name), laid out as
    /// year (4 digits), office code (6), document code (3) and number (5).
    /// </summary>
    public sealed class ParsedSabtPdfName
    {
        public string OfficeCode { get; set; }
        public string DocumentCode { get; set; }
    }
}
