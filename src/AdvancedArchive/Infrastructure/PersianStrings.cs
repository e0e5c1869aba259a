/*
 * Holds the fixed texts, regular-expression patterns, extensions, format strings and folder name
 * pieces that the recording store and the Excel import share, together with the field codes and
 * source names that the import writes. Nothing here has behaviour: callers read each value by
 * name. Changing a pattern therefore changes which files those callers accept, and changing a code
 * changes which stored key they write. The three match-state texts are the only values read at run
 * time rather than fixed at compile time.
 */
namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// Texts, file-name patterns and folder names of the recording store and the Excel import.
    /// </summary>
    public static class PersianStrings
    {
        public const string Empty = "";

        // A final recording is "<stable id>.aec" (or "<stable id>_<part>.aec"); a backup awaiting
        // its final copy is "<stable id>-backup[-<stamp>].aec". The stable id is captured in the
        // named group.
        public const string ImmutableRecordedFileGroup = "stable";
        /// <summary>
        /// Applied to a name without its extension: 8 to 32 digits, then an optional part suffix of
        /// an underscore and 1 to 3 digits. For example, 1234567890_2 captures 1234567890 as
        /// stable, while a seven-digit name or a four-digit part suffix fails.
        /// </summary>
        public const string ImmutableRecordedFinalNamePattern = @"^(?<stable>[0-9]{8,32})(?:_[0-9]{1,3})?$";
        /// <summary>
        /// The backup form puts -backup after the same 8 to 32 digits, with an optional dash and 1
        /// to 17 more digits. For example, 1234567890-backup-42 captures 1234567890, the same
        /// stable id that its final file yields.
        /// </summary>
        public const string RecordedBackupFileNamePattern = @"^(?<stable>[0-9]{8,32})-backup(?:-[0-9]{1,17})?$";
        /// <summary>
        /// Uses the same 8 to 32 digit range as the stable group above, so any id captured from a
        /// file name also passes this check.
        /// </summary>
        public const string ImmutableRecordedIdPattern = @"^[0-9]{8,32}$";
        /// <summary>
        /// An explicit [0-9] range in .NET matches only ASCII digits, so digits in other scripts
        /// fail here and in the patterns above. Up to twelve digits are allowed.
        /// </summary>
        public const string AsciiDigitsPattern = @"^[0-9]{1,12}$";
        /// <summary>
        /// A four-digit year from 1200 to 1599 only: the first digit is 1 and the second is 2 to 5.
        /// For example, 1402 passes while 1199 and 1600 fail.
        /// </summary>
        public const string PersianYearPattern = @"^1[2-5][0-9]{2}$";
        /// <summary>
        /// Exactly eight digits with no separators, the form a date takes once its slashes are
        /// removed.
        /// </summary>
        public const string YearMonthDayPattern = @"^[0-9]{8}$";
        /// <summary>
        /// Directory search patterns: *.aec limits a scan to encrypted recordings, while * takes
        /// every entry.
        /// </summary>
        public const string RecordedFilesSearchPattern = "*.aec";
        public const string AllFilesSearchPattern = "*";

        /// <summary>
        /// Extensions include their leading dot, the same form that Path.GetExtension returns.
        /// </summary>
        public const string ExtensionAec = ".aec";
        public const string ExtensionMp4 = ".mp4";
        public const string ExtensionJpg = ".jpg";
        public const string ExtensionJpeg = ".jpeg";
        public const string ExtensionPng = ".png";
        public const string ExtensionBmp = ".bmp";
        public const string ExtensionWebp = ".webp";
        /// <summary>
        /// Kind labels that sort an entry into an encrypted recording, an image or a video.
        /// </summary>
        public const string KindAec = "encrypted";
        public const string KindImage = "image";
        public const string KindVideo = "video";

        /// <summary>
        /// Two-digit zero padding for numeric folder names, so 5 becomes 05 and folders sort
        /// correctly as text.
        /// </summary>
        public const string FolderNameFormat = "00";
        public const string DateSeparator = "-";
        public const string DateSlash = "/";
        /// <summary>
        /// A size is written with two decimals and followed by the Megabyte text, whose leading
        /// space separates it from the number.
        /// </summary>
        public const string FileSizeFormat = "0.00";
        public const string Megabyte = " مگابایت";
        public const string HistoryDateFormat = "yyyy/MM/dd HH:mm";
        public const string HyphenMinus = "-";
        public const string PrefixOriginal = "original";

        /// <summary>
        /// Month names of the Persian calendar, listed from the first month to the twelfth.
        /// </summary>
        public const string MonthFarvardin = "فروردین";
        public const string MonthOrdibehesht = "اردیبهشت";
        public const string MonthKhordad = "خرداد";
        public const string MonthTir = "تیر";
        public const string MonthMordad = "مرداد";
        public const string MonthShahrivar = "شهریور";
        public const string MonthMehr = "مهر";
        public const string MonthAban = "آبان";
        public const string MonthAzar = "آذر";
        public const string MonthDey = "دی";
        public const string MonthBahman = "بهمن";
        public const string MonthEsfand = "اسفند";

        // The three match states that the preview counts and titles (ImportModels) read.
        public static readonly string ExistingRecordingMatched = baa.cjg.ajK();
        public static readonly string AmbiguousRecordingMatch = baa.cjg.aOw();
        public static readonly string NoRecordingMatch = baa.cjg.aOX();
        /// <summary>
        /// Status texts for a missing recording root and for the two outcomes of a legacy lookup: a
        /// confirmed final file, or only a backup that still needs review.
        /// </summary>
        public const string RecordingRootMissing = "پوشه ضبط‌ها در دسترس نیست.";
        public const string LegacyFinalFileConfirmed = "فایل نهایی تأیید شد";
        public const string LegacyBackupFileOnlyNeedsReview = "فقط فایل پشتیبان؛ نیاز به بازبینی";

        /// <summary>
        /// Captions for the kinds of entries that the archive lists: final and pending recordings,
        /// unknown encrypted files, videos and image attachments.
        /// </summary>
        public const string ArchiveSecureRecordedFile = "فایل ضبط نهایی";
        public const string ArchivePendingRecordedFile = "فایل ضبط در انتظار";
        public const string ArchiveUnrecognizedEncryptedFile = "فایل رمزشده ناشناخته";
        public const string ArchiveViewVideo = "ویدئو";
        public const string ArchiveDisplayableAttachment = "تصویر پیوست";

        /// <summary>
        /// Validation and error texts for recording scans, stable ids, folder limits and paths that
        /// lead outside the allowed root.
        /// </summary>
        public const string RecordingScanFailed = "پوشه ضبط‌ها خوانده نشد.";
        public const string ValidationInstantRegistration = "شماره توالی ثبت آنی باید فقط رقم باشد.";
        public const string ValidationLegacyLookupYear = "سال باید چهار رقم باشد.";
        public const string RecordingRootNotFound = "پوشه ضبط‌ها پیدا نشد.";
        public const string InvalidStableId = "شناسه پایدار سند نامعتبر است.";
        public const string ArchiveTooManyRecordedFiles = "تعداد فایل‌های این پوشه بیش از حد مجاز است.";
        public const string RecordedFileBelongsToAnotherId = "فایل ضبط‌شده متعلق به سند دیگری است.";
        public const string RecordedBackupDoesNotMatchDocument = "فایل پشتیبان با این سند مطابقت ندارد.";
        public const string NoVerifiedRecordingFile = "هیچ فایل ضبط تأییدشده‌ای برای این سند نیست.";
        public const string RecordedPathInvalid = "مسیر پوشه ضبط نامعتبر است.";
        public const string RecordedFolderDenied = "پوشه ضبط در دسترس نیست.";
        public const string ArchivePathOutsideAllowedRoot = "مسیر بیرون از پوشه مجاز است.";
        public const string RecordedPathOutsideAllowedRoot = "پیوند مسیر به بیرون از پوشه ضبط مجاز نیست.";
    }

    /// <summary>
    /// Field codes under which the import stores the report's standard columns.
    /// </summary>
    public static class InstantRegistrationStandardFields
    {
        /// <summary>
        /// One lower-case snake-case code per standard report column; the import stores values
        /// under these exact strings.
        /// </summary>
        public const string BuyerSuffix = "buyer_suffix";
        public const string BuyerFirstName = "buyer_first_name";
        public const string BuyerLastName = "buyer_last_name";
        public const string BuyerFatherName = "buyer_father_name";
        public const string BuyerBirthDate = "buyer_birth_date";
        public const string BuyerBirthPlace = "buyer_birth_place";
        public const string BuyerMobileNumber = "buyer_mobile_number";
        public const string Occupation = "occupation";
        public const string TitleSerial = "title_serial";
        public const string BookSerial = "book_serial";
        public const string SaleTitleSerialCode = "sale_title_serial_code";
        public const string RegistrationNumber = "registration_number";
        public const string TitleType = "title_type";
        public const string PageNumber = "page_number";
        public const string Deed = "deed";
        public const string InvolvedParties = "involved_parties";
        public const string RecordNumber = "record_number";
    }

    /// <summary>
    /// Tells apart the two Excel inputs of the instant-registration import, the detail workbook and
    /// the summary workbook.
    /// </summary>
    public static class InstantRegistrationSourceNames
    {
        public const string DetailExcel = "DetailExcel";
        public const string SummaryExcel = "SummaryExcel";
    }
}
