/*
 * Fixed strings shared across the archive: the machine codes of searchable fields, their Persian
 * display titles, the headings fields are grouped under, the two data-type codes, the canonical
 * date pattern, one configuration code and the prefix of ids derived on the server.
 * ArchiveFieldCodes and ArchiveFieldTitles use the same member names, so a field's code and its
 * title are found under one name; ArchiveFieldTitles also has FirstName and CompanyName, which
 * have no code. Every value is a const, so the compiler copies it into each assembly that uses it,
 * and those assemblies must be rebuilt when a value changes.
 */
using System;

namespace talrorix.AdvancedArchive.Domain
{
    /// <summary>Stable codes of the searchable archive fields (ArchiveReferenceCatalog.SearchFields).</summary>
    public static class ArchiveFieldCodes
    {
        /// <summary>
        /// Wherever these serve as field codes they are compared as exact, case-sensitive text.
        /// Text saved under an old value will not match a renamed one.
        /// </summary>
        public const string Number = "number";
        public const string DocumentDate = "document_date";
        public const string ServerRegistrationDate = "server_registration_date";
        public const string PartyName = "party_name";
        public const string CounterpartyName = "counterparty_name";
        public const string PartyNationalId = "party_national_id";
        public const string PartyPhone = "party_phone";
        public const string Subject = "subject";
        public const string Summary = "summary";
        public const string InvoiceDate = "invoice_date";
        public const string LetterDate = "letter_date";
        public const string EntryDate = "entry_date";
        public const string FilmDate = "film_date";
        public const string VehicleEntryDate = "vehicle_entry_date";
        public const string ConvictionDate = "conviction_date";
        public const string AuctionPurchaseDate = "auction_purchase_date";
        public const string CollectionDate = "collection_date";
        public const string MinistryNumber = "ministry_number";
        public const string Maliyat = "maliyat";
        public const string Moghout = "moghout";
        public const string MoghoutNumber = "moghout_number";
        public const string Mohlat = "mohlat";
        public const string MohlatNumber = "mohlat_number";
        public const string MainAgency = "main_agency";
        public const string MainAgencyNumber = "main_agency_number";
        public const string Banner = "banner";
        public const string BannerNumber = "banner_number";
        public const string PageCount = "page_count";
        public const string Category = "category";
        public const string VolumeDisk = "volume_disk";
        public const string ProjectId = "project_id";
        public const string MemberName = "member_name";
        public const string RegistrationTime = "registration_time";
        public const string ModifierName = "modifier_name";
        public const string ManualTransferTime = "manual_transfer_time";
        public const string Department = "department";
        public const string Officer = "officer";
        public const string StoreResponsible = "store_responsible";
        public const string ExternalReferenceNumber = "external_reference_number";
        public const string ContractReference = "contract_reference";
        public const string ContractAmount = "contract_amount";
        public const string InvoiceNumber = "invoice_number";
        public const string NoticeNumber = "notice_number";
        public const string FineNumber = "fine_number";
        public const string FineValue = "fine_value";
        public const string Form9Number = "form9_number";
        public const string GuildNumber = "guild_number";
        public const string EconomicCode = "economic_code";
        public const string NationalCode = "national_code";
        /// <summary>
        /// This value is one word, idnumber, without the underscore its neighbours use, and callers
        /// must use it exactly as written.
        /// </summary>
        public const string IDNumber = "idnumber";
        public const string PhoneNumber = "phone_number";
        public const string PostalCode = "postal_code";
        public const string Address = "address";
        public const string LicensePlate = "license_plate";
        public const string VehicleType = "vehicle_type";
        public const string Weight = "weight";
        public const string ZoneNumber = "zone_number";
        public const string FolderNumber = "folder_number";
        public const string DocumentKind = "document_kind";
        public const string HasAttachment = "has_attachment";
        public const string HasVisits = "has_visits";
        public const string FilmList = "film_list";
        public const string TagList = "tag_list";
    }

    /// <summary>Persian titles shown for the archive fields and person-validation messages.</summary>
    public static class ArchiveFieldTitles
    {
        /// <summary>
        /// Each title pairs with the code of the same member name in ArchiveFieldCodes. The titles
        /// are display text only, and the database's queries never compare them.
        /// </summary>
        public const string Number = "شماره";
        public const string DocumentDate = "تاریخ سند";
        public const string ServerRegistrationDate = "تاریخ ثبت در سرور";
        public const string PartyName = "نام طرف";
        public const string CounterpartyName = "نام طرف مقابل";
        public const string PartyNationalId = "کد ملی طرف";
        public const string PartyPhone = "تلفن طرف";
        public const string Subject = "موضوع";
        public const string Summary = "خلاصه";
        public const string InvoiceDate = "تاریخ فاکتور";
        public const string LetterDate = "تاریخ نامه";
        public const string EntryDate = "تاریخ ورود";
        public const string FilmDate = "تاریخ فیلم";
        public const string VehicleEntryDate = "تاریخ ورود خودرو";
        public const string ConvictionDate = "تاریخ محکومیت";
        public const string AuctionPurchaseDate = "تاریخ خرید مزایده";
        public const string CollectionDate = "تاریخ وصول";
        public const string MinistryNumber = "شماره وزارتخانه";
        public const string Maliyat = "مالیات";
        public const string Moghout = "موقوفات";
        public const string MoghoutNumber = "شماره موقوفات";
        public const string Mohlat = "مهلت";
        public const string MohlatNumber = "شماره مهلت";
        public const string MainAgency = "نمایندگی اصلی";
        public const string MainAgencyNumber = "شماره نمایندگی اصلی";
        public const string Banner = "تابلو";
        public const string BannerNumber = "شماره تابلو";
        public const string PageCount = "تعداد صفحات";
        public const string Category = "دسته";
        public const string VolumeDisk = "دیسک حجم";
        public const string ProjectId = "شناسه پروژه";
        public const string MemberName = "نام عضو";
        public const string RegistrationTime = "زمان ثبت";
        public const string ModifierName = "نام ویرایشگر";
        public const string ManualTransferTime = "زمان انتقال دستی";
        public const string Department = "بخش";
        public const string Officer = "مسئول";
        public const string StoreResponsible = "مسئول انبار";
        public const string ExternalReferenceNumber = "شماره مرجع خارجی";
        public const string ContractReference = "مرجع قرارداد";
        public const string ContractAmount = "مبلغ قرارداد";
        public const string InvoiceNumber = "شماره فاکتور";
        public const string NoticeNumber = "شماره اخطاریه";
        public const string FineNumber = "شماره جریمه";
        public const string FineValue = "مبلغ جریمه";
        public const string Form9Number = "شماره فرم ۹";
        public const string GuildNumber = "شماره صنفی";
        public const string EconomicCode = "کد اقتصادی";
        public const string NationalCode = "کد ملی";
        public const string IDNumber = "شماره شناسنامه";
        public const string PhoneNumber = "شماره تلفن";
        public const string PostalCode = "کد پستی";
        public const string Address = "نشانی";
        public const string LicensePlate = "پلاک خودرو";
        public const string VehicleType = "نوع خودرو";
        public const string Weight = "وزن";
        public const string ZoneNumber = "شماره منطقه";
        public const string FolderNumber = "شماره پوشه";
        public const string DocumentKind = "نوع سند";
        public const string HasAttachment = "دارای پیوست";
        public const string HasVisits = "دارای بازدید";
        public const string FilmList = "فهرست فیلم‌ها";
        public const string TagList = "برچسب‌ها";
        /// <summary>
        /// FirstName and CompanyName have no counterpart in ArchiveFieldCodes. They title the
        /// first-name and company-name fields of a person.
        /// </summary>
        public const string FirstName = "نام";
        public const string CompanyName = "نام شرکت";
    }

    /// <summary>Group titles under which the search fields are listed.</summary>
    public static class ArchiveFieldGroups
    {
        /// <summary>
        /// These headings are plain Persian text. The database's search-field list takes its group
        /// title from document_types.group_title, not from these constants.
        /// </summary>
        public const string MainIndex = "نمایه اصلی";
        public const string Parties = "طرفین";
        public const string Official = "اطلاعات رسمی";
        public const string Audit = "ممیزی";
        public const string CustomFields = "فیلدهای سفارشی";
    }

    /// <summary>
    /// These are the values of the data_type column of document_type_fields. When the database
    /// seeds its types, BuyerBirthDate is typed Date and every other seeded field Text.
    /// </summary>
    public static class ArchiveDataTypes
    {
        public const string Text = "text";
        public const string Date = "date";
    }

    /// <summary>
    /// The pattern is fixed-width with the year first, so comparing two canonical dates as text
    /// gives the same order as comparing the dates. The database's document-date range filter
    /// relies on this when it applies &gt;= and &lt;= to document_date_canonical.
    /// </summary>
    public static class ArchiveDateFormats
    {
        /// <summary>Sortable Gregorian form stored beside every Persian date.</summary>
        public const string Canonical = "yyyy-MM-dd";
    }

    public static class ArchiveConfigurationCodes
    {
        public const string SyncCloudBoundaryBlocked = "SYNC_CLOUD_BOUNDARY_BLOCKED";
    }

    public static class ArchiveServerIdentity
    {
        /// <summary>Prefix of office and actor ids derived from server claims, the same the LAN authority gives company_id and person_id; holds no '|'.</summary>
        public const string ActorNamespace = "office-";
    }
}
