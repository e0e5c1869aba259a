/*
 * Person records and Persian-calendar dates. PersianDateValue is built only through its parse
 * methods, which accept Persian, Arabic-Indic or ASCII digits with '/', '-' or '.' separators and
 * keep a zero-padded Persian form and a Gregorian canonical string. NormalizeDigits is also used
 * by ArchivePerson.Validate, which returns error texts instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace talrorix.AdvancedArchive.Domain
{
    public sealed class PersianDateValue
    {
        private PersianDateValue(String original, String normalizedPersian, String canonical)
        {
            Original = original;
            NormalizedPersian = normalizedPersian;
            Canonical = canonical;
        }
        public String Original { get; private set; }
        public String NormalizedPersian { get; private set; }
        public String Canonical { get; private set; }
        public static PersianDateValue ParseOptional(String input, String fieldTitle)
        {
            // Blank input means the date is absent, so null comes back instead of a
            // FormatException.
            if (String.IsNullOrWhiteSpace(input)) return null;
            return ParseRequired(input, fieldTitle);
        }

        public static PersianDateValue ParseRequired(String input, String fieldTitle)
        {
            var text = input == null ? String.Empty : input.Trim();
            // The three separators are treated alike, and RemoveEmptyEntries lets a doubled
            // separator still yield three parts. Any other part count, or a non-numeric part,
            // throws.
            var parts = NormalizeDigits(text).Replace('-', '/').Replace('.', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Int32 year, month, day;
            if (parts.Length != 3 || !Int32.TryParse(parts[0], out year) || !Int32.TryParse(parts[1], out month) || !Int32.TryParse(parts[2], out day))
                throw new FormatException((fieldTitle ?? ArchiveFieldTitles.InvoiceDate) + ' ' + " ");
            // Only the year is range-checked here. An impossible month or day, such as 13 or 32,
            // makes ToDateTime throw ArgumentOutOfRangeException, and the catch below turns that
            // into the same FormatException.
            if (year < 1200 || year > 1600) throw new FormatException((fieldTitle ?? ArchiveFieldTitles.InvoiceDate) + ' ' + " ");
            try
            {
                var gregorian = new PersianCalendar().ToDateTime(year, month, day, 0, 0, 0, 0);
                // Original keeps the trimmed text as typed, while this form pads the parts, so
                // month 5 and day 7 become 05 and 07.
                String normalized = String.Format(CultureInfo.InvariantCulture, "{0:0000}/{1:00}/{2:00}", year, month, day);
                return new PersianDateValue(text, normalized, gregorian.ToString(ArchiveDateFormats.Canonical, CultureInfo.InvariantCulture));
            }
            catch (ArgumentOutOfRangeException) { throw new FormatException((fieldTitle ?? ArchiveFieldTitles.InvoiceDate) + ' ' + " "); }
        }

        public static String NormalizeDigits(String value)
        {
            if (String.IsNullOrEmpty(value)) return value;
            var chars = value.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                // Persian digits U+06F0..U+06F9 and Arabic-Indic digits U+0660..U+0669 are shifted
                // onto '0'..'9' by their offset, so U+06F5 becomes '5'. Other characters pass
                // through unchanged.
                if (chars[i] >= '\u06f0' && chars[i] <= '\u06f9') chars[i] = (Char)('0' + (chars[i] - '\u06f0'));
                else if (chars[i] >= '\u0660' && chars[i] <= '\u0669') chars[i] = (Char)('0' + (chars[i] - '\u0660'));
            }
            return new String(chars).Trim();
        }
    }

    public sealed class ArchivePerson
    {
        public ArchivePerson() { Id = Guid.NewGuid().ToString("D"); CreatedAtUtc = DateTime.UtcNow; UpdatedAtUtc = CreatedAtUtc; }
        public String Id { get; set; }
        public String OfficeId { get; set; }
        public ArchivePersonType PersonType { get; set; }
        public String FirstName { get; set; }
        public String LastName { get; set; }
        public String CompanyName { get; set; }
        public String NationalIdentifier { get; set; }
        public String Phone { get; set; }
        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public IList<String> Validate()
        {
            var errors = new List<String>();
            // Natural persons need a first or a last name, and legal persons need a company name.
            // Other person types skip both checks. An empty list means the record is valid.
            if (PersonType == ArchivePersonType.Natural && String.IsNullOrWhiteSpace(FirstName) && String.IsNullOrWhiteSpace(LastName)) errors.Add(ArchiveFieldTitles.FirstName + ' ');
            if (PersonType == ArchivePersonType.Legal && String.IsNullOrWhiteSpace(CompanyName)) errors.Add(ArchiveFieldTitles.CompanyName + ' ');
            var nationalId = PersianDateValue.NormalizeDigits(NationalIdentifier ?? String.Empty).Replace("-", String.Empty);
            // The identifier is optional, but once digits are normalized and hyphens removed it
            // must be 8 to 14 ASCII digits. An inner space counts as a non-digit and fails it.
            if (!String.IsNullOrEmpty(nationalId) && (nationalId.Length < 8 || nationalId.Length > 14 || nationalId.Any(ch => ch < '0' || ch > '9'))) errors.Add(ArchiveFieldTitles.PartyNationalId + ' ');
            return errors;
        }
    }

    public sealed class ArchivePartyLink
    {
        public String DocumentId { get; set; }
        public String PersonId { get; set; }
        public String RoleCode { get; set; }
        public Int32 SortOrder { get; set; }
    }
}
