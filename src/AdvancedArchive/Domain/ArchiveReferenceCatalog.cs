/*
 * Builds, once at type initialization, the fixed ordered list of fields offered for archive
 * search. Each field has a code, a display title, a data type, a group title and a sort position.
 * Build calls Add for every field in display order and threads one counter through by reference,
 * so SortOrder always equals the field's index in the list. The fields of each group are added
 * next to each other, so sorting by SortOrder also keeps groups together. The finished list is
 * exposed read-only through SearchFields.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace talrorix.AdvancedArchive.Domain
{
    public static class ArchiveReferenceCatalog
    {
        /// <summary>
        /// The static initializer runs Build once and every caller shares the result. Because Build
        /// returns a read-only wrapper, Add, Remove or an indexed set on it throws
        /// NotSupportedException.
        /// </summary>
        private static readonly IList<ArchiveSearchFieldDefinition> _searchFields = Build();
        /// <summary>
        /// The same list instance is returned on each call, so every reader sees the same order and
        /// the same entries.
        /// </summary>
        public static IList<ArchiveSearchFieldDefinition> SearchFields { get { return _searchFields; } }
        /// <summary>
        /// Fields are appended in display order, and the shared counter numbers them 0, 1, 2 and
        /// onward. Inserting or moving a call here renumbers every field after it.
        /// </summary>
        private static IList<ArchiveSearchFieldDefinition> Build()
        {
            var fields = new List<ArchiveSearchFieldDefinition>();
            // This counter is passed by ref into Add so each increment survives between calls.
            // Without ref, every field would get SortOrder 0.
            var order = 0;
            // The main index group holds Number at SortOrder 0, DocumentDate at 1 and
            // ServerRegistrationDate at 2, all typed Text.
            Add(fields, ref order, ArchiveFieldCodes.Number, ArchiveFieldTitles.Number, ArchiveDataTypes.Text, ArchiveFieldGroups.MainIndex);
            Add(fields, ref order, ArchiveFieldCodes.DocumentDate, ArchiveFieldTitles.DocumentDate, ArchiveDataTypes.Text, ArchiveFieldGroups.MainIndex);
            Add(fields, ref order, ArchiveFieldCodes.ServerRegistrationDate, ArchiveFieldTitles.ServerRegistrationDate, ArchiveDataTypes.Text, ArchiveFieldGroups.MainIndex);
            // Six party and content fields follow at SortOrder 3 through 8, all typed Text.
            Add(fields, ref order, ArchiveFieldCodes.PartyName, ArchiveFieldTitles.PartyName, ArchiveDataTypes.Text, ArchiveFieldGroups.Parties);
            Add(fields, ref order, ArchiveFieldCodes.CounterpartyName, ArchiveFieldTitles.CounterpartyName, ArchiveDataTypes.Text, ArchiveFieldGroups.Parties);
            // PartyNationalId uses the same title constant that ArchivePerson.Validate uses to
            // label a bad national identifier.
            Add(fields, ref order, ArchiveFieldCodes.PartyNationalId, ArchiveFieldTitles.PartyNationalId, ArchiveDataTypes.Text, ArchiveFieldGroups.Parties);
            Add(fields, ref order, ArchiveFieldCodes.PartyPhone, ArchiveFieldTitles.PartyPhone, ArchiveDataTypes.Text, ArchiveFieldGroups.Parties);
            Add(fields, ref order, ArchiveFieldCodes.Subject, ArchiveFieldTitles.Subject, ArchiveDataTypes.Text, ArchiveFieldGroups.Parties);
            Add(fields, ref order, ArchiveFieldCodes.Summary, ArchiveFieldTitles.Summary, ArchiveDataTypes.Text, ArchiveFieldGroups.Parties);
            // Eight date fields, at SortOrder 9 through 16, are the only entries typed
            // ArchiveDataTypes.Date; every other field, including DocumentDate and
            // ServerRegistrationDate, is Text. InvoiceDate's title is also the fallback label in
            // PersianDateValue's parse errors.
            Add(fields, ref order, ArchiveFieldCodes.InvoiceDate, ArchiveFieldTitles.InvoiceDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            Add(fields, ref order, ArchiveFieldCodes.LetterDate, ArchiveFieldTitles.LetterDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            Add(fields, ref order, ArchiveFieldCodes.EntryDate, ArchiveFieldTitles.EntryDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            Add(fields, ref order, ArchiveFieldCodes.FilmDate, ArchiveFieldTitles.FilmDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            Add(fields, ref order, ArchiveFieldCodes.VehicleEntryDate, ArchiveFieldTitles.VehicleEntryDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            Add(fields, ref order, ArchiveFieldCodes.ConvictionDate, ArchiveFieldTitles.ConvictionDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            Add(fields, ref order, ArchiveFieldCodes.AuctionPurchaseDate, ArchiveFieldTitles.AuctionPurchaseDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            Add(fields, ref order, ArchiveFieldCodes.CollectionDate, ArchiveFieldTitles.CollectionDate, ArchiveDataTypes.Date, ArchiveFieldTitles.InvoiceDate);
            // Fourteen official-group fields follow at SortOrder 17 through 30.
            Add(fields, ref order, ArchiveFieldCodes.MinistryNumber, ArchiveFieldGroups.Official, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.Maliyat, ArchiveFieldTitles.Maliyat, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.Moghout, ArchiveFieldTitles.Moghout, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.MoghoutNumber, ArchiveFieldTitles.MoghoutNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.Mohlat, ArchiveFieldTitles.Mohlat, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.MohlatNumber, ArchiveFieldTitles.MohlatNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.MainAgency, ArchiveFieldTitles.MainAgency, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.MainAgencyNumber, ArchiveFieldTitles.MainAgencyNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.Banner, ArchiveFieldTitles.Banner, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.BannerNumber, ArchiveFieldTitles.BannerNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.PageCount, ArchiveFieldTitles.PageCount, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.Category, ArchiveFieldTitles.Category, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.VolumeDisk, ArchiveFieldTitles.VolumeDisk, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            Add(fields, ref order, ArchiveFieldCodes.ProjectId, ArchiveFieldTitles.ProjectId, ArchiveDataTypes.Text, ArchiveFieldGroups.Official);
            // Seven audit-group fields follow at SortOrder 31 through 37.
            Add(fields, ref order, ArchiveFieldCodes.MemberName, ArchiveFieldTitles.MemberName, ArchiveDataTypes.Text, ArchiveFieldGroups.Audit);
            Add(fields, ref order, ArchiveFieldCodes.RegistrationTime, ArchiveFieldTitles.RegistrationTime, ArchiveDataTypes.Text, ArchiveFieldGroups.Audit);
            Add(fields, ref order, ArchiveFieldCodes.ModifierName, ArchiveFieldGroups.Audit, ArchiveDataTypes.Text, ArchiveFieldGroups.Audit);
            Add(fields, ref order, ArchiveFieldCodes.TagList, ArchiveFieldTitles.TagList, ArchiveDataTypes.Text, ArchiveFieldGroups.Audit);
            Add(fields, ref order, ArchiveFieldCodes.ContractReference, ArchiveFieldTitles.ContractReference, ArchiveDataTypes.Text, ArchiveFieldGroups.Audit);
            Add(fields, ref order, ArchiveFieldCodes.Department, ArchiveFieldTitles.Department, ArchiveDataTypes.Text, ArchiveFieldGroups.Audit);
            Add(fields, ref order, ArchiveFieldCodes.Officer, ArchiveFieldTitles.Officer, ArchiveDataTypes.Text, ArchiveFieldGroups.Audit);
            // The last 25 fields, at SortOrder 38 through 62, form the custom-field group.
            // FineValue at 62 comes last, giving 63 definitions in all.
            Add(fields, ref order, ArchiveFieldCodes.ExternalReferenceNumber, ArchiveFieldTitles.ExternalReferenceNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.ContractAmount, ArchiveFieldTitles.ContractAmount, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.Weight, ArchiveFieldTitles.Weight, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.ManualTransferTime, ArchiveFieldTitles.ManualTransferTime, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.HasAttachment, ArchiveFieldTitles.HasAttachment, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.HasVisits, ArchiveFieldTitles.HasVisits, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.DocumentKind, ArchiveFieldTitles.DocumentKind, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            // NationalCode is a distinct search field from PartyNationalId at SortOrder 5, so both
            // appear in the catalog.
            Add(fields, ref order, ArchiveFieldCodes.NationalCode, ArchiveFieldTitles.NationalCode, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.Form9Number, ArchiveFieldTitles.Form9Number, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.Address, ArchiveFieldTitles.Address, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.IDNumber, ArchiveFieldTitles.IDNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.EconomicCode, ArchiveFieldTitles.EconomicCode, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.GuildNumber, ArchiveFieldTitles.GuildNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.PostalCode, ArchiveFieldTitles.PostalCode, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.PhoneNumber, ArchiveFieldTitles.PhoneNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.StoreResponsible, ArchiveFieldTitles.StoreResponsible, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.ZoneNumber, ArchiveFieldTitles.ZoneNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.FolderNumber, ArchiveFieldTitles.FolderNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.NoticeNumber, ArchiveFieldTitles.NoticeNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.InvoiceNumber, ArchiveFieldTitles.InvoiceNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.FilmList, ArchiveFieldTitles.FilmList, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.VehicleType, ArchiveFieldTitles.VehicleType, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.LicensePlate, ArchiveFieldTitles.LicensePlate, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.FineNumber, ArchiveFieldTitles.FineNumber, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            Add(fields, ref order, ArchiveFieldCodes.FineValue, ArchiveFieldTitles.FineValue, ArchiveDataTypes.Text, ArchiveFieldGroups.CustomFields);
            // AsReadOnly wraps the list rather than copying it. Because fields is local and held
            // nowhere else, the wrapper is the only route to the entries.
            return fields.AsReadOnly();
        }

        /// <summary>
        /// Creates one definition from the given values and advances the caller's counter. The
        /// target must accept Add, which the local List in Build does.
        /// </summary>
        private static void Add(IList<ArchiveSearchFieldDefinition> target, ref int order, String code, String title, String type, String group)
        {
            // order++ stores the current value and then increments, so the first field gets 0 and
            // the next call sees 1.
            target.Add(new ArchiveSearchFieldDefinition { FieldCode = code, Title = title, DataType = type, GroupTitle = group, SortOrder = order++ });
        }
    }
}
