using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using talrorix.AdvancedArchive.Domain;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// The primary's side of a LAN data session: it answers for the office through the primary's
    /// own live server authority (its device rules come from the server). A session token names
    /// the device rule version and the expiry the client holds from the same server.
    /// </summary>
    public sealed class ArchiveLanSessionAuthority
    {
        private readonly Func<ArchiveLanAccountAuthority> _currentAuthority;
        /// <summary>The primary's authority is read afresh on each request, so a renewed one is followed.</summary>
        public ArchiveLanSessionAuthority(Func<ArchiveLanAccountAuthority> currentAuthority)
        {
            if (currentAuthority == null) throw new ArgumentNullException("currentAuthority");
            _currentAuthority = currentAuthority;
        }

        /// <summary>
        /// Refused unless the primary's authority is live, the office is the primary's, the device
        /// is in the server's list with viewing on, and the token carries that device's current
        /// rule version and an unexpired session. Viewing gives Read and Search; sending adds
        /// Create, Edit and ManagePeople.
        /// </summary>
        public ArchiveSecurityContext Resolve(string sessionToken, string officeId, string deviceId, string certificateThumbprint)
        {
            ArchiveLanAccountAuthority authority = _currentAuthority();
            authority.DemandLive();
            if (!authority.IsPrimary || officeId != authority.OfficeId || string.IsNullOrWhiteSpace(certificateThumbprint)) throw new UnauthorizedAccessException("LAN session does not belong to this primary.");
            ArchiveLanDeviceRule rule = (authority.Devices ?? new List<ArchiveLanDeviceRule>()).FirstOrDefault(d => d.DeviceId == deviceId);
            if (rule == null || !rule.ViewEnabled) throw new UnauthorizedAccessException("LAN device is not allowed by the server.");
            string[] parts = (sessionToken ?? "").Split('|');
            long version; DateTime expires;
            if (parts.Length != 2 || !long.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out version) || version != rule.Version
                || !DateTime.TryParse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out expires) || expires.ToUniversalTime() <= DateTime.UtcNow)
                throw new UnauthorizedAccessException("LAN session is stale or expired.");
            ArchivePermission permissions = ArchivePermission.Read | ArchivePermission.Search;
            if (rule.SendEnabled) permissions |= ArchivePermission.Create | ArchivePermission.Edit | ArchivePermission.ManagePeople;
            DateTime until = expires.ToUniversalTime() < authority.ExpiresUtc ? expires.ToUniversalTime() : authority.ExpiresUtc;
            return new ArchiveSecurityContext(authority.OfficeId, "lan-device-" + deviceId, "ArchiveLan", permissions, "lan_device", sessionToken, Math.Max(1, version), until, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// The client's side: the request envelope for one call, made from this device's verified LAN
    /// claims (ArchiveLanAccountAuthority.FromServer) with a fresh operation id.
    /// </summary>
    public static class ArchiveLanClientSession
    {
        public static ArchiveLanDataRequestContext Create(IDictionary<string, object> claims, string hwid)
        {
            ArchiveLanAccountAuthority authority = ArchiveLanAccountAuthority.FromServer(true, claims, hwid);
            ArchiveLanDeviceRule rule = authority.Devices.First(d => d.DeviceId == hwid);
            return new ArchiveLanDataRequestContext
            {
                OperationId = Guid.NewGuid().ToString("D"),
                OfficeId = authority.OfficeId,
                DeviceId = authority.DeviceId,
                SessionToken = rule.Version.ToString(CultureInfo.InvariantCulture) + "|" + authority.ExpiresUtc.ToString("o", CultureInfo.InvariantCulture)
            };
        }
    }
}
