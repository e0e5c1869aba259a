/*
 * Turns an authenticated request's claim dictionary into an ArchiveSecurityContext, then enforces
 * that context's permissions, expiry and revocation. TryResolve checks claims in a fixed order:
 * issuer and source markers, authentication mode, forced password change, identifiers, permission
 * version, issue and expiry times, and role. It stops at the first failure with a user-facing
 * message instead of throwing. The role becomes a permission flag set, and the resulting context
 * carries it with a session window of at most 20 minutes. Callers then use Has or Demand before
 * each operation, may extend the window with TryRenewSameAuthority, and end it with Revoke.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace talrorix.AdvancedArchive.Domain
{
    public static class ArchiveAuthorizationResolver
    {
        /// <summary>
        /// Reports bad claims through the return value. On failure, context stays null and
        /// safeError holds a message meant for display. On success, safeError is empty.
        /// </summary>
        public static bool TryResolve(bool isAuthenticated, IDictionary<string, object> claims, out ArchiveSecurityContext context, out string safeError)
        {
            context = null;
            safeError = string.Empty;
            if (!isAuthenticated || claims == null) { safeError = "نشست امنیتی معتبر نیست."; return false; }

            // All three marker claims must match exactly and case-sensitively after First trims
            // them. When any of them fails, the optional Code claim only selects which message is
            // shown, and an unknown or missing code gets a generic one.
            if (!IsTrue(First(claims, "IsAuthenticated")) || !string.Equals(First(claims, "IssuerType"), "DjangoServer", StringComparison.Ordinal) || !string.Equals(First(claims, "Source"), "RemoteServer", StringComparison.Ordinal))
            {
                var authorizationDenialCode = First(claims, "Code");
                if (authorizationDenialCode == "OfficeMismatch") safeError = "این دادگاه به دفتر فعال وصل نیست.";
                else if (authorizationDenialCode == "LoginRequired") safeError = "این نشست از نوع ورود آزمایشی است. برای کار با اطلاعات واقعی باید با حساب سرور وارد شوید.";
                else if (authorizationDenialCode == "PermissionDenied") safeError = "شما توسط مدیر دفتر به این بخش دسترسی داده نشده‌اید.";
                else if (authorizationDenialCode == "AccountDisabled") safeError = "حساب کاربری شما غیرفعال است.";
                else if (string.Equals(authorizationDenialCode, "AuthenticationRequired", StringComparison.Ordinal)) safeError = "ورود شما هنوز تکمیل نشده است.";
                else if (string.Equals(authorizationDenialCode, "CredentialInvalid", StringComparison.Ordinal)) safeError = "نام کاربری یا رمز عبور اشتباه است.";
                else if (string.Equals(authorizationDenialCode, "SessionInvalid", StringComparison.Ordinal)) safeError = "نشست ورود منقضی شده است.";
                else safeError = "نشست امنیتی پردازش دارای معتبر نیست.";
                return false;
            }
            // The mode claim must equal the expected mode exactly.
            if (First(claims, "AuthenticationMode") != "AdvancedArchive") { safeError = "نشست پردازش دارای با حالت دارای ناسازگار است."; return false; }
            // A MustChangePassword claim of "true" in any case, or "1", refuses the session.
            if (IsTrue(First(claims, "MustChangePassword"))) { safeError = "پیش از ورود باید رمز عبور خود را تغییر دهید."; return false; }

            var officeId = First(claims, "OfficeId");
            var actorId = First(claims, "PersonId");
            var roleCode = First(claims, "RoleCode");
            var sessionId = First(claims, "jti");
            // Each identifier must be present and made of the restricted character set before it
            // is used to build the context's ids.
            if (string.IsNullOrWhiteSpace(officeId) || !IsSafeServerIdentifier(officeId)) { safeError = "پیوند امن دفتر در گواهی سرور وجود ندارد یا نامعتبر است."; return false; }
            if (string.IsNullOrWhiteSpace(actorId) || !IsSafeServerIdentifier(actorId)) { safeError = "شناسه امن کاربر در گواهی سرور وجود ندارد."; return false; }
            if (string.IsNullOrWhiteSpace(sessionId) || !IsSafeServerIdentifier(sessionId)) { safeError = "شناسه جلسه سرور نامعتبر است."; return false; }
            long permissionVersion;
            // NumberStyles.None accepts digits only, so a sign, decimal point or thousands
            // separator makes the claim invalid. Zero is rejected as well.
            if (!long.TryParse(First(claims, "PermissionVersion"), NumberStyles.None, CultureInfo.InvariantCulture, out permissionVersion) || permissionVersion < 1) { safeError = "نسخه دسترسی در گواهی سرور نامعتبر است."; return false; }

            DateTime expiresAtUtc, issuedAtUtc;
            // Both times are parsed as UTC. The token is refused if it was issued more than one
            // minute in the future, if it expires within five seconds or more than 20 minutes from
            // now, if expiry is not after issue, or if its lifetime exceeds 20 minutes. Example:
            // issued 10:00 and expiring 10:25 fails the lifetime rule, even though at 10:10 the
            // expiry is only 15 minutes away.
            if (!DateTime.TryParse(First(claims, "iat"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out issuedAtUtc) || issuedAtUtc > DateTime.UtcNow.AddMinutes(1)
                || !DateTime.TryParse(First(claims, "exp"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expiresAtUtc) || expiresAtUtc <= DateTime.UtcNow.AddSeconds(5) || expiresAtUtc > DateTime.UtcNow.AddMinutes(20)
                || expiresAtUtc <= issuedAtUtc || expiresAtUtc - issuedAtUtc > TimeSpan.FromMinutes(20))
            { safeError = "زمان انقضای گواهی سرور نامعتبر یا بیش از سقف مجاز است."; return false; }

            if (string.IsNullOrWhiteSpace(roleCode)) { safeError = "نقش پردازش در گواهی سرور وجود ندارد."; return false; }
            ArchivePermission permissions;
            // Role matching ignores case and surrounding spaces. The admin, clerk and viewer sets
            // are fixed here, and clerk and viewer also accept a localized role name. "custom"
            // reads its flags from the Permissions claim. Any other role is rejected rather than
            // given a default set.
            var normalizedRoleForPermissionSet = roleCode.Trim().ToLowerInvariant();
            if (normalizedRoleForPermissionSet == "court_admin" || normalizedRoleForPermissionSet == "super_admin")
                permissions = ArchivePermission.Read | ArchivePermission.Create | ArchivePermission.Edit | ArchivePermission.Finalize | ArchivePermission.ReopenFinal | ArchivePermission.Delete | ArchivePermission.Import | ArchivePermission.Export | ArchivePermission.Admin | ArchivePermission.ManageFiles | ArchivePermission.Approve | ArchivePermission.Backup | ArchivePermission.Restore | ArchivePermission.Search | ArchivePermission.Scan | ArchivePermission.Report | ArchivePermission.ManageRoles | ArchivePermission.Video | ArchivePermission.Print | ArchivePermission.ManagePeople;
            else if (normalizedRoleForPermissionSet == "clerk" || normalizedRoleForPermissionSet == "کاربر")
                permissions = ArchivePermission.Read | ArchivePermission.Create | ArchivePermission.Edit | ArchivePermission.Finalize | ArchivePermission.Import | ArchivePermission.ManageFiles | ArchivePermission.Search | ArchivePermission.Scan | ArchivePermission.Report | ArchivePermission.ManagePeople;
            else if (normalizedRoleForPermissionSet == "viewer" || normalizedRoleForPermissionSet == "مشاهده")
                permissions = ArchivePermission.Read | ArchivePermission.Search;
            else if (normalizedRoleForPermissionSet == "custom")
                permissions = ParseCustomPermissions(First(claims, "Permissions"));
            else { safeError = "ترکیب نقش و مجوز سرور در گواهی تعیین نشده است."; return false; }
            // Read is required for every accepted role. A custom claim that grants no recognized
            // flag, or leaves out read, fails here.
            if ((permissions & ArchivePermission.Read) == 0) { safeError = "کاربر مجوز مشاهده پرونده ندارد."; return false; }

            // UnitTitle is used when present and non-blank, otherwise display_name. With neither,
            // the title is empty.
            var displayTitle = First(claims, "UnitTitle", "display_name");
            // Office and actor ids get the same namespace prefix. The parsed issue time is passed
            // so the context keeps the server's window rather than the local creation time.
            context = new ArchiveSecurityContext(ArchiveServerIdentity.ActorNamespace + officeId.Trim(), ArchiveServerIdentity.ActorNamespace + actorId.Trim(), displayTitle, permissions, normalizedRoleForPermissionSet, sessionId, permissionVersion, expiresAtUtc, issuedAtUtc);
            return true;
        }
        /// <summary>
        /// Tokens may be separated by commas, semicolons or pipes and are matched
        /// case-insensitively after trimming. Unrecognized tokens add nothing, and a null or empty
        /// claim yields None. Example: "Read; search|EXPORT" gives Read, Search and Export.
        /// </summary>
        private static ArchivePermission ParseCustomPermissions(string value)
        {
            ArchivePermission result = ArchivePermission.None;
            foreach (var raw in (value ?? string.Empty).Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = raw.Trim().ToLowerInvariant();
                switch (item)
                {
                    case "read": result |= ArchivePermission.Read; break;
                    case "create": result |= ArchivePermission.Create; break;
                    case "edit": result |= ArchivePermission.Edit; break;
                    case "finalize": result |= ArchivePermission.Finalize; break;
                    case "reopen_final": result |= ArchivePermission.ReopenFinal; break;
                    case "delete": result |= ArchivePermission.Delete; break;
                    case "import": result |= ArchivePermission.Import; break;
                    case "export": result |= ArchivePermission.Export; break;
                    case "manage_files": result |= ArchivePermission.ManageFiles; break;
                    case "approve": result |= ArchivePermission.Approve; break;
                    case "backup": result |= ArchivePermission.Backup; break;
                    case "restore": result |= ArchivePermission.Restore; break;
                    case "search": result |= ArchivePermission.Search; break;
                    case "scan": result |= ArchivePermission.Scan; break;
                    case "report": result |= ArchivePermission.Report; break;
                    case "manage_roles": result |= ArchivePermission.ManageRoles; break;
                    case "video": result |= ArchivePermission.Video; break;
                    case "print": result |= ArchivePermission.Print; break;
                    case "manage_people": result |= ArchivePermission.ManagePeople; break;
                }
            }
            return result;
        }
        /// <summary>
        /// Accepts "true" in any letter case, or exactly "1". Anything else, including a missing
        /// claim, counts as false.
        /// </summary>
        private static bool IsTrue(string value) { return string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) || value == "1"; }
        /// <summary>
        /// Allows 1 to 128 characters. Each must be a letter or digit in any script (per
        /// char.IsLetterOrDigit) or one of - _ : . so spaces and slashes are refused.
        /// </summary>
        private static bool IsSafeServerIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 128) return false;
            foreach (var ch in value) if (!(char.IsLetterOrDigit(ch) || ch == '-' || ch == '_' || ch == ':' || ch == '.')) return false;
            return true;
        }
        /// <summary>
        /// Tries the keys in order and returns the first value whose string form is non-blank,
        /// trimmed. Missing, null or blank values fall through to the next key. When no key matches
        /// it returns an empty string, so callers compare text instead of checking for null.
        /// </summary>
        private static string First(IDictionary<string, object> claims, params string[] keys)
        {
            foreach (var key in keys) { object value; if (claims.TryGetValue(key, out value) && value != null && !string.IsNullOrWhiteSpace(value.ToString())) return value.ToString().Trim(); }
            return string.Empty;
        }
    }

    public sealed partial class ArchiveSecurityContext
    {
        /// <summary>
        /// All properties have private setters. After construction, only TryRenewSameAuthority
        /// changes SessionId, IssuedAtUtc and ExpiresAtUtc, and revocation state lives in
        /// _revocation.
        /// </summary>
        public string OfficeId { get; private set; }
        public string ActorId { get; private set; }
        public string OfficeTitle { get; private set; }
        public ArchivePermission Permissions { get; private set; }
        public string RoleCode { get; private set; }
        public string SessionId { get; private set; }
        public long PermissionVersion { get; private set; }
        public DateTime ExpiresAtUtc { get; private set; }
        public bool IsRevoked { get { return _revocation.IsCancellationRequested; } }
        public CancellationToken SessionCancellationToken { get { return _revocation.Token; } }
        /// <summary>
        /// Joins office, actor, session, permission version, the flags as an int, role and expiry
        /// ticks with "|". Any renewal changes it because SessionId and ExpiresAtUtc are part of
        /// it, while OfficeTitle is not.
        /// </summary>
        public string SessionFingerprint { get { return OfficeId + "|" + ActorId + "|" + SessionId + "|" + PermissionVersion + "|" + ((int)Permissions) + "|" + RoleCode + "|" + ExpiresAtUtc.Ticks; } }

        /// <summary>
        /// These convenience constructors pass a fixed session id, permission version 1 and
        /// DateTime.MaxValue as expiry to the full constructor. This one also supplies a fixed role
        /// code.
        /// </summary>
        public ArchiveSecurityContext(string officeId, string actorId, string officeTitle, ArchivePermission permissions)
            : this(officeId, actorId, officeTitle, permissions, "mgmt_direct_client", "legacy-direct-session", 1, DateTime.MaxValue) { }

        public ArchiveSecurityContext(string officeId, string actorId, string officeTitle, ArchivePermission permissions, string roleCode)
            : this(officeId, actorId, officeTitle, permissions, roleCode, "legacy-direct-session", 1, DateTime.MaxValue) { }

        /// <summary>
        /// One-way revocation switch: once cancelled, IsRevoked stays true, and the exposed token
        /// lets running work observe the revocation. The field initializer creates it before any
        /// constructor body runs.
        /// </summary>
        private readonly CancellationTokenSource _revocation = new CancellationTokenSource();

        public ArchiveSecurityContext(
            string officeId,
            string actorId,
            string officeTitle,
            ArchivePermission permissions,
            string roleCode,
            string sessionId,
            long permissionVersion,
            DateTime expiresAtUtc,
            DateTime? issuedAtUtc = null)
        {
            // Blank office, actor or session ids and a version below 1 are refused with
            // ArgumentException before any property is set.
            if (string.IsNullOrWhiteSpace(officeId)) throw new ArgumentException("دفتر امن سند الزامی است.", "officeId");
            if (string.IsNullOrWhiteSpace(actorId)) throw new ArgumentException("کاربر امن سند الزامی است.", "actorId");
            if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException("شناسه نشست سرور الزامی است.", "sessionId");
            if (permissionVersion < 1) throw new ArgumentException("نسخه مجوز سرور نامعتبر است.", "permissionVersion");
            OfficeId = officeId.Trim(); ActorId = actorId.Trim(); OfficeTitle = (officeTitle ?? string.Empty).Trim(); Permissions = permissions; RoleCode = (roleCode ?? string.Empty).Trim();
            SessionId = sessionId.Trim(); PermissionVersion = permissionVersion;
            // A value not marked Utc goes through ToUniversalTime, so an unspecified kind is
            // treated as local time. A missing issue time defaults to now.
            ExpiresAtUtc = expiresAtUtc.Kind == DateTimeKind.Utc ? expiresAtUtc : expiresAtUtc.ToUniversalTime();
            var issuedUtc = issuedAtUtc ?? DateTime.UtcNow;
            IssuedAtUtc = issuedUtc.Kind == DateTimeKind.Utc ? issuedUtc : issuedUtc.ToUniversalTime();
            // An issue time after expiry is refused. Equal times are accepted.
            if (IssuedAtUtc > ExpiresAtUtc) throw new ArgumentException("زمان صدور نشست سرور پس از انقضای آن تعیین شده است.", "issuedAtUtc");
        }

        /// <summary>
        /// Non-throwing check: every requested bit must be present, so Has(Read | Edit) is false
        /// for a viewer holding Read | Search. Any request also fails once the context is revoked
        /// or the clock has reached ExpiresAtUtc.
        /// </summary>
        public bool Has(ArchivePermission permission) { return !IsRevoked && DateTime.UtcNow < ExpiresAtUtc && (Permissions & permission) == permission; }
        public DateTime IssuedAtUtc { get; private set; }

        /// <summary>
        /// Extends this context in place only when the fresh context is unrevoked, unexpired, and
        /// has the same office, actor, role, permission version and flags. Otherwise it returns
        /// false and changes nothing. OfficeTitle is not compared, and a revoked context can never
        /// be renewed.
        /// </summary>
        internal bool TryRenewSameAuthority(ArchiveSecurityContext verified)
        {
            if (verified == null || IsRevoked || verified.IsRevoked || verified.ExpiresAtUtc <= DateTime.UtcNow) return false;
            if (verified.OfficeId != OfficeId || verified.ActorId != ActorId || verified.RoleCode != RoleCode ||
                verified.PermissionVersion != PermissionVersion || verified.Permissions != Permissions) return false;
            SessionId = verified.SessionId;
            IssuedAtUtc = verified.IssuedAtUtc;
            ExpiresAtUtc = verified.ExpiresAtUtc;
            return true;
        }
        /// <summary>
        /// Applies the same rules as Has but throws UnauthorizedAccessException. It checks
        /// revocation, then expiry, then permissions, so the message names the first failure.
        /// </summary>
        public void Demand(ArchivePermission permission)
        {
            if (IsRevoked) throw new UnauthorizedAccessException("نشست سرور لغو شده است.");
            if (DateTime.UtcNow >= ExpiresAtUtc) throw new UnauthorizedAccessException("نشست سرور منقضی شده است.");
            if ((Permissions & permission) != permission) throw new UnauthorizedAccessException("دسترسی لازم برای این عملیات در نشست سرور وجود ندارد.");
        }
        /// <summary>
        /// Cancels only once. Later calls do nothing, and nothing here undoes a revocation.
        /// </summary>
        public void Revoke() { if (!IsRevoked) _revocation.Cancel(); }
    }
}
