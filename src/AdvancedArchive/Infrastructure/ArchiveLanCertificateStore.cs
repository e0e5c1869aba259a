/*
 * Looks up a certificate in the current user's personal store by thumbprint, normalizing both
 * sides the same way, and returns a new X509Certificate2 built from the match. No match, or a
 * match without a private key when one is required, throws InvalidOperationException.
 */
using Txt = talrorix.Localization.Strings;
using System.Security.Cryptography.X509Certificates;
namespace talrorix.AdvancedArchive.Infrastructure {
 public sealed class ArchiveLanCertificateStore {
  public X509Certificate2 LoadCurrentUserCertificate(string thumbprint,bool requirePrivateKey) {
   var normalized=ArchiveLanCertificateValidator.Normalize(thumbprint); var store=new X509Store(StoreName.My,StoreLocation.CurrentUser);
   store.Open(OpenFlags.OpenExistingOnly); try{foreach(var cert in store.Certificates) if(string.Equals(ArchiveLanCertificateValidator.Normalize(cert.Thumbprint),normalized,System.StringComparison.Ordinal)){ if(requirePrivateKey&&!cert.HasPrivateKey)throw new System.InvalidOperationException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanCertificateStore.NoPrivateKey"));return new X509Certificate2(cert);} throw new System.InvalidOperationException(Txt.Get("AdvancedArchive.Infrastructure.ArchiveLanCertificateStore.CertificateNotFound"));}
   finally{store.Close();}
  }
 }
}
