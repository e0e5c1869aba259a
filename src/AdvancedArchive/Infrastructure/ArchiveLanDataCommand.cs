/*
 * Command codes for the LAN data channel fit in one byte and start at 1, so a zero byte is not a
 * named command.
 */
#pragma warning disable CS8600,CS8601,CS8602,CS8603,CS8604,CS8618,CS0168,CS0219,CS8625,CA1416

using System.Net.Security;
using System.Net.Sockets;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    public enum ArchiveLanDataCommand : byte
    {
        Status = 1,
        GetDocument = 2,
        CreateDraft = 3,
        UpdateDraft = 4,
        Changes = 5
    }
}
