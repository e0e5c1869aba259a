using System;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace talrorix.AdvancedArchive.Infrastructure
{
    /// <summary>
    /// Certificate pinning for the LAN TLS links: the peer's chain must end at the office's own
    /// root (by thumbprint), and where a leaf is pinned the peer must be exactly that leaf.
    /// </summary>
    public static class ArchiveLanCertificateValidator
    {
        /// <summary>
        /// The same rules as the LAN registry: spaces and dashes dropped, upper case, 40 to 128
        /// hex digits, else ArgumentException.
        /// </summary>
        public static string Normalize(string thumbprint)
        {
            string text = (thumbprint ?? "").Replace(" ", "").Replace("-", "").Trim().ToUpperInvariant();
            if (text.Length < 40 || text.Length > 128) throw new ArgumentException("LAN_CERT_THUMBPRINT_INVALID");
            for (int i = 0; i < text.Length; i++) if (!Uri.IsHexDigit(text[i])) throw new ArgumentException("LAN_CERT_THUMBPRINT_INVALID");
            return text;
        }

        /// <summary>
        /// The chain is rebuilt with the pinned root as an extra trust anchor; it must be valid in
        /// time, end at trustedRoot, and the leaf must carry the usage its side needs (client or
        /// server authentication) when it names usages at all. A host-name mismatch is accepted
        /// only when the leaf itself is pinned.
        /// </summary>
        public static bool ValidatePinnedRoot(X509Certificate certificate, X509Chain chain, SslPolicyErrors errors, string expectedLeaf, string trustedRoot, bool clientCertificate)
        {
            if (certificate == null || string.IsNullOrEmpty(trustedRoot) || (errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0) return false;
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 && string.IsNullOrEmpty(expectedLeaf)) return false;
            try
            {
                using (var leaf = new X509Certificate2(certificate))
                {
                    if (!string.IsNullOrEmpty(expectedLeaf) && !string.Equals(Normalize(leaf.Thumbprint), Normalize(expectedLeaf), StringComparison.Ordinal)) return false;
                    if (!HasUsage(leaf, clientCertificate ? "1.3.6.1.5.5.7.3.2" : "1.3.6.1.5.5.7.3.1")) return false;
                    using (var pinned = new X509Chain())
                    {
                        pinned.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                        pinned.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                        if (chain != null) foreach (var element in chain.ChainElements) pinned.ChainPolicy.ExtraStore.Add(element.Certificate);
                        pinned.Build(leaf);
                        if (pinned.ChainElements.Count < 1) return false;
                        var root = pinned.ChainElements[pinned.ChainElements.Count - 1].Certificate;
                        if (!string.Equals(Normalize(root.Thumbprint), Normalize(trustedRoot), StringComparison.Ordinal)) return false;
                        // Only the root being unknown to the machine store is forgiven; expiry,
                        // a broken signature or a partial chain still fail.
                        foreach (var status in pinned.ChainStatus)
                            if (status.Status != X509ChainStatusFlags.NoError && status.Status != X509ChainStatusFlags.UntrustedRoot) return false;
                        return true;
                    }
                }
            }
            catch (ArgumentException) { return false; }
            catch (System.Security.Cryptography.CryptographicException) { return false; }
        }

        static bool HasUsage(X509Certificate2 certificate, string oid)
        {
            foreach (var extension in certificate.Extensions)
            {
                var usage = extension as X509EnhancedKeyUsageExtension;
                if (usage == null) continue;
                foreach (var item in usage.EnhancedKeyUsages) if (item.Value == oid) return true;
                return false;
            }
            return true;
        }
    }
}
