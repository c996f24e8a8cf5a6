/*
 * Configures process-wide TLS settings for outgoing connections and installs a certificate check
 * that also accepts chains ending at an embedded root certificate. Apply sets compatibility
 * switches, forces TLS 1.2 and registers Validate once per process; if TLS 1.2 is not supported it
 * returns before touching the other settings. Validate accepts whatever the system already trusts,
 * and otherwise rebuilds the chain with the embedded root as an extra store, accepting only when
 * that chain's top matches the embedded root's thumbprint. The root is decoded lazily and cached.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NorviZo.Core
{
    // Win7 .NET 4.8：系统根常缺 ISRG Root X1（R3-R12 → X1）。链顶证书指纹
    // 等于内嵌 ISRG Root X1 即接受；域名/CA 校验失败仍拒绝。SslPolicyErrors 只忽略
    // UntrustedRoot 及其衍生，其它错误一律拒绝。
    public static class TlsPolicy
    {
        public const int Tls12 = 3072;
        public const int Tls13 = 12288;

        /// <summary>
        /// Set after the first registration so repeated Apply calls do not assign the callback
        /// again.
        /// </summary>
        private static bool _callbackSet;
        /// <summary>
        /// Cache for the decoded root; it stays null while decoding fails, so each later call tries
        /// again.
        /// </summary>
        private static X509Certificate2 _isrg;

        // ISRG Root X1 DER(Base64)。
        // https://letsencrypt.org/certs/isrgrootx1.pem
        private const string IsrgRootX1Base64 =
            "MIIFazCCA1OgAwIBAgIRAIIQz7DSQONZRGPgu2OCiwAwDQYJKoZIhvcNAQELBQAw" +
            "TzELMAkGA1UEBhMCVVMxKTAnBgNVBAoTIEludGVybmV0IFNlY3VyaXR5IFJlc2Vh" +
            "cmNoIEdyb3VwMRUwEwYDVQQDEwxJU1JHIFJvb3QgWDEwHhcNMTUwNjA0MTEwNDM4" +
            "WhcNMzUwNjA0MTEwNDM4WjBPMQswCQYDVQQGEwJVUzEpMCcGA1UEChMgSW50ZXJu" +
            "ZXQgU2VjdXJpdHkgUmVzZWFyY2ggR3JvdXAxFTATBgNVBAMTDElTUkcgUm9vdCBY" +
            "MTCCAiIwDQYJKoZIhvcNAQEBBQADggIPADCCAgoCggIBAK3oJHP0FDfzm54rVygc" +
            "h77ct984kIxuPOZXoHj3dcKi/vVqbvYATyjb3miGbESTtrFj/RQSa78f0uoxmyF+" +
            "0TM8ukj13Xnfs7j/EvEhmkvBioZxaUpmZmyPfjxwv60pIgbz5MDmgK7iS4+3mX6U" +
            "A5/TR5d8mUgjU+g4rk8Kb4Mu0UlXjIB0ttov0DiNewNwIRt18jA8+o+u3dpjq+sW" +
            "T8KOEUt+zwvo/7V3LvSye0rgTBIlDHCNAymg4VMk7BPZ7hm/ELNKjD+Jo2FR3qyH" +
            "B5T0Y3HsLuJvW5iB4YlcNHlsdu87kGJ55tukmi8mxdAQ4Q7e2RCOFvu396j3x+UC" +
            "B5iPNgiV5+I3lg02dZ77DnKxHZu8A/lJBdiB3QW0KtZB6awBdpUKD9jf1b0SHzUv" +
            "KBds0pjBqAlkd25HN7rOrFleaJ1/ctaJxQZBKT5ZPt0m9STJEadao0xAH0ahmbWn" +
            "OlFuhjuefXKnEgV4We0+UXgVCwOPjdAvBbI+e0ocS3MFEvzG6uBQE3xDk3SzynTn" +
            "jh8BCNAw1FtxNrQHusEwMFxIt4I7mKZ9YIqioymCzLq9gwQbooMDQaHWBfEbwrbw" +
            "qHyGO0aoSCqI3Haadr8faqU9GY/rOPNk3sgrDQoo//fb4hVC1CLQJ13hef4Y53CI" +
            "rU7m2Ys6xt0nUW7/vGT1M0NPAgMBAAGjQjBAMA4GA1UdDwEB/wQEAwIBBjAPBgNV" +
            "HRMBAf8EBTADAQH/MB0GA1UdDgQWBBR5tFnme7bl5AFzgAiIyBpY9umbbjANBgkq" +
            "hkiG9w0BAQsFAAOCAgEAVR9YqbyyqFDQDLHYGmkgJykIrGF1XIpu+ILlaS/V9lZL" +
            "ubhzEFnTIZd+50xx+7LSYK05qAvqFyFWhfFQDlnrzuBZ6brJFe+GnY+EgPbk6ZGQ" +
            "3BebYhtF8GaV0nxvwuo77x/Py9auJ/GpsMiu/X1+mvoiBOv/2X/qkSsisRcOj/KK" +
            "NFtY2PwByVS5uCbMiogziUwthDyC3+6WVwW6LLv3xLfHTjuCvjHIInNzktHCgKQ5" +
            "ORAzI4JMPJ+GslWYHb4phowim57iaztXOoJwTdwJx4nLCgdNbOhdjsnvzqvHu7Ur" +
            "TkXWStAmzOVyyghqpZXjFaH3pO3JLF+l+/+sKAIuvtd7u+Nxe5AW0wdeRlN8NwdC" +
            "jNPElpzVmbUq4JUagEiuTDkHzsxHpFKVK7q4+63SM1N95R1NbdWhscdCb+ZAJzVc" +
            "oyi3B43njTOQ5yOf+1CceWxG1bQVs5ZufpsMljq4Ui0/1lvh+wjChP4kqKOJ2qxq" +
            "4RgqsahDYVvTH9w7jXbyLeiNdd8XM2w9U/t7y0Ff/9yi0GE44Za4rF2LN9d11TPA" +
            "mRGunUHBcnWEvgJBQl9nJEiU0Zsnvgc/ubhPgXRR4Xq37Z0j4r7g1SgEEzwxA57d" +
            "emyPxgcYxn/eR44/KJ4EBs+lVDR3veyJm+kXQ99b21/+jh5Xos1AnX5iItreGCc=";

        public static SecurityProtocolType Modern()
        {
            return SecurityProtocolType.Tls12;
        }

        public static void Apply()
        {
            // Both switches are set to false, which keeps strong crypto and system default TLS
            // versions enabled; TrySwitch ignores a refusal.
            TrySwitch("Switch.System.Net.DontEnableSchUseStrongCrypto", false);
            TrySwitch("Switch.System.Net.DontEnableSystemDefaultTlsVersions", false);
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // 退回系统默认。
                return;
            }
            // These ServicePointManager settings are global and affect every later request in the
            // process, not only those to one host.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.CheckCertificateRevocationList = false;
            if (!_callbackSet)
            {
                ServicePointManager.ServerCertificateValidationCallback = Validate;
                _callbackSet = true;
            }
        }

        public static bool Validate(object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors errors)
        {
            // No policy errors means the system chain already succeeded.
            if (errors == SslPolicyErrors.None)
                return true;
            if (certificate == null)
                return false;

            const SslPolicyErrors allowedIssuer =
                SslPolicyErrors.RemoteCertificateChainErrors;
            // Any error besides chain errors is rejected: for example, ChainErrors together with
            // NameMismatch leaves NameMismatch after masking, so the result is false.
            if ((errors & ~allowedIssuer) != 0)
                return false;

            var isrg = IsrgRoot();
            if (isrg == null)
                return false;

            // 独立链：自服务器证书起建到链顶，靠指纹而非吊销列表。
            using (var strict = new X509Chain())
            {
                strict.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                // AllowUnknownCertificateAuthority lets Build succeed when the top is not in the
                // system root store, so the thumbprint comparison below is the actual acceptance
                // test.
                strict.ChainPolicy.VerificationFlags =
                    X509VerificationFlags.AllowUnknownCertificateAuthority;
                strict.ChainPolicy.ExtraStore.Add(isrg);

                // Build needs an X509Certificate2, so a plain certificate is wrapped.
                var leaf = certificate as X509Certificate2
                    ?? new X509Certificate2(certificate);
                if (!strict.Build(leaf))
                    return false;

                // The last chain element is the top of the chain; it must be the embedded root
                // itself, so a chain ending at any other root fails.
                var root = strict.ChainElements[strict.ChainElements.Count - 1].Certificate;
                return string.Equals(root.Thumbprint, isrg.Thumbprint,
                    StringComparison.OrdinalIgnoreCase);
            }
        }

        // 内嵌 ISRG Root X1 指纹 (SHA1)，用于证明改造已走补证书路径。
        public static string IsrgThumbprint()
        {
            var root = IsrgRoot();
            // Empty when the embedded root cannot be decoded.
            return root == null ? "" : root.Thumbprint;
        }

        private static void TrySwitch(string name, bool value)
        {
            try
            {
                AppContext.SetSwitch(name, value);
            }
            catch (ArgumentException)
            {
                // 进程 AppContext 已定。
            }
        }

        private static X509Certificate2 IsrgRoot()
        {
            if (_isrg != null)
                return _isrg;
            try
            {
                // Any decode failure gives null, which Validate treats as rejection.
                _isrg = new X509Certificate2(Convert.FromBase64String(IsrgRootX1Base64));
                return _isrg;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
