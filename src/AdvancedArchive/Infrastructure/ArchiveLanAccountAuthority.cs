/*
 * Turns a server's claim dictionary into an office LAN authority for the current hardware id, or
 * throws UnauthorizedAccessException when any check fails. FromServer checks flags, states, token
 * kind and audience, the expiry window, server time, identifiers and primary-device agreement. It
 * then keeps the device rules for the same office and requires the current hardware id to appear
 * among them. TransportContext calls DemandLive before granting a fixed permission set, which is
 * widened for the primary device.
 */
using talrorix.AdvancedArchive.Domain; using System; using System.Collections; using System.Collections.Generic; using System.Globalization; using System.Linq;
namespace talrorix.AdvancedArchive.Infrastructure {
 /// <summary>
 /// One device entry from the claims; Version stays 0 when the claim is missing or is not a whole
 /// number.
 /// </summary>
 public sealed class ArchiveLanDeviceRule { public string DeviceId { get; set; } public bool ViewEnabled { get; set; } public bool SendEnabled { get; set; } public long Version { get; set; } }
 public sealed class ArchiveLanAccountAuthority { public string OfficeId { get; set; } public string ActorId { get; set; } public string DeviceId { get; set; } public string PrimaryDeviceId { get; set; } public bool IsPrimary { get; set; } public DateTime ExpiresUtc { get; set; } public List<ArchiveLanDeviceRule> Devices { get; set; }
  /// <summary>
  /// S returns an empty string for a missing key, so every later check treats an absent claim as
  /// failing. B accepts only "true" in any letter case or "1", so "yes" or a missing flag counts as
  /// false.
  /// </summary>
  static string S(IDictionary<string,object> v,string key){object o;return v.TryGetValue(key,out o)?Convert.ToString(o):"";} static bool B(IDictionary<string,object> v,string key){var x=S(v,key);return x.Equals("true",StringComparison.OrdinalIgnoreCase)||x=="1";}
  /// <summary>
  /// The session must end in the future and no more than 12 hours and 1 minute ahead: at 10:00 UTC
  /// an expiry of 22:01 passes while 22:02 is refused.
  /// </summary>
  public static ArchiveLanAccountAuthority FromServer(bool authenticated,IDictionary<string,object> claims,string currentHwid){if(!authenticated||claims==null||!B(claims,"hardware_id_match")||!B(claims,"lan_access_enabled")||B(claims,"isBanned")||S(claims,"authorization_state")!="Active"||S(claims,"subscription_state")!="Active"||S(claims,"token_kind")!="Session"||S(claims,"token_audience")!="ArchiveLan")throw new UnauthorizedAccessException("دسترسی دفتر معتبر نیست");DateTime expires;if(!DateTime.TryParse(S(claims,"session_expires_utc"),null,DateTimeStyles.RoundtripKind,out expires)||expires.ToUniversalTime()<=DateTime.UtcNow||expires.ToUniversalTime()>DateTime.UtcNow.AddHours(12).AddMinutes(1))throw new UnauthorizedAccessException("دسترسی دفتر معتبر نیست");
   // The server time must be later than one minute before the local clock, or the claims are refused as stale.
   DateTime serverTime;if(!DateTime.TryParse(S(claims,"server_time_utc"),null,DateTimeStyles.RoundtripKind,out serverTime)||serverTime.ToUniversalTime()<=DateTime.UtcNow.AddMinutes(-1))throw new UnauthorizedAccessException("دسترسی دفتر معتبر نیست");
   // The is_primary_hwid flag must agree with the result of comparing primary_hwid to the current
   // hardware id, so a claim that calls this device primary while the ids differ is refused.
   var office=S(claims,"company_id");var primary=S(claims,"primary_hwid");var person=S(claims,"person_id");if(!SafeIdentifier(office)||!SafeIdentifier(person))throw new UnauthorizedAccessException("شناسه دفتر معتبر نیست");if(string.IsNullOrWhiteSpace(office)||string.IsNullOrWhiteSpace(primary)||string.IsNullOrWhiteSpace(currentHwid)||B(claims,"is_primary_hwid")!=(primary==currentHwid))throw new UnauthorizedAccessException("هویت دفتر معتبر نیست");
   var authority=new ArchiveLanAccountAuthority{OfficeId="office-"+office,ActorId="office-"+S(claims,"person_id"),DeviceId=currentHwid,PrimaryDeviceId=primary,IsPrimary=B(claims,"is_primary_hwid"),ExpiresUtc=expires.ToUniversalTime(),Devices=new List<ArchiveLanDeviceRule>()};
   // Entries that are not dictionaries are skipped silently, and so are entries whose office_id
   // differs from the raw company_id, which is compared without the office- prefix.
   object raw;if(claims.TryGetValue("devices",out raw)&&raw is IEnumerable)foreach(var value in (IEnumerable)raw){var dict=value as IDictionary<string,object>;if(dict==null||S(dict,"office_id")!=office)continue;long version;long.TryParse(S(dict,"version"),out version);authority.Devices.Add(new ArchiveLanDeviceRule{DeviceId=S(dict,"hardware_id"),ViewEnabled=B(dict,"View_Enabled"),SendEnabled=B(dict,"Send_Enabled"),Version=version});}
   if(!authority.Devices.Any(d=>d.DeviceId==currentHwid))throw new UnauthorizedAccessException("سخت‌افزار در فهرست سرور دفتر نیست");return authority;}
  public void DemandLive(){if(ExpiresUtc<=DateTime.UtcNow)throw new UnauthorizedAccessException("نشست امن منقضی شد");}
  static bool SafeIdentifier(string value){return !string.IsNullOrWhiteSpace(value)&&value.Length<=128&&value.All(c=>char.IsLetterOrDigit(c)||c=='-'||c=='_'||c==':'||c=='.');}
  /// <summary>
  /// Every call makes a fresh Guid id. A non-primary device gets only Read, Create, Import,
  /// ManageFiles and Backup.
  /// </summary>
  public ArchiveSecurityContext TransportContext(){DemandLive();var p=ArchivePermission.Read|ArchivePermission.Create|ArchivePermission.Import|ArchivePermission.ManageFiles|ArchivePermission.Backup;if(IsPrimary)p|=ArchivePermission.Export|ArchivePermission.Restore|ArchivePermission.Search|ArchivePermission.Report;return new ArchiveSecurityContext(OfficeId,ActorId,"ArchiveLan",p,"بای‌کسری دفتری",Guid.NewGuid().ToString("N"),1,ExpiresUtc,null);}
 }
}
