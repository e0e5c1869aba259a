/*
 * Value sets for the archive domain: document lifecycle, LAN data operations and file kinds,
 * combinable permissions, person types, search operators and sync transport modes.
 */
#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS0168,CS0219,CS8625,CA1416

using System;

namespace talrorix.AdvancedArchive.Domain
{
    public enum ArchiveDocumentStatus
    {
        Draft = 0,
        Temporary = 1,
        Final = 2,
        Cancelled = 3,
        Archived = 4
    }

    public enum ArchiveLanDataOperationKind
    {
        ReadDocument = 0,
        CreateDraft = 1,
        UpdateDraft = 2,
        SavePerson = 3,
        LinkParty = 4,
        SaveField = 5,
        SetChecklist = 6,
        Search = 7
    }

    /// <summary>
    /// The byte base type keeps each value to one byte, and there is no zero member, so the default
    /// value 0 is not a named kind.
    /// </summary>
    public enum ArchiveLanFileKind : byte
    {
        Final = 1,
        Backup = 2
    }

    /// <summary>
    /// Each permission is its own power of two, so permissions combine with bitwise OR; for
    /// example, Read | Edit is 5, and None (0) has no bits set.
    /// </summary>
    [Flags]
    public enum ArchivePermission
    {
        None = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Finalize = 8,
        ReopenFinal = 16,
        Delete = 32,
        Import = 64,
        Export = 128,
        Admin = 256,
        ManageFiles = 512,
        Approve = 1024,
        Backup = 2048,
        Restore = 4096,
        Search = 8192,
        Scan = 16384,
        Report = 32768,
        ManageRoles = 65536,
        Video = 131072,
        Print = 262144,
        ManagePeople = 524288
    }

    public enum ArchivePersonType
    {
        Natural = 1,
        Legal = 2
    }

    public enum ArchiveSearchOperator
    {
        Contains = 0,
        Equals = 1,
        StartsWith = 2,
        Between = 3,
        IsEmpty = 4
    }

    public enum ArchiveSyncTransportMode
    {
        CloudOnly = 0,
        /// <summary>
        /// CloudApi is an alias with the same value 0 as CloudOnly, so the two compare equal.
        /// </summary>
        CloudApi = CloudOnly,
        LanOnly = 1,
        Hybrid = 2
    }
}
