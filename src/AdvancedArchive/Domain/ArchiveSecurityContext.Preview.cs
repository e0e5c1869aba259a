namespace talrorix.AdvancedArchive.Domain
{
    public sealed partial class ArchiveSecurityContext
    {
        /// <summary>The server session this context belongs to while it grants Read; "" once expired or revoked.</summary>
        public string ArchiveSecret { get { return Has(ArchivePermission.Read) ? SessionId : string.Empty; } }
    }
}
