/*
 * Supplies a certificate validation callback, matching RemoteCertificateValidationCallback, that
 * accepts a server certificate only when the TLS handshake reports no policy errors.
 */
using log4net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace SydeDex.common
{
    class SslHelper
    {
        
        private static ILog _LOG  = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ValidateRemoteCertificate(object sender, X509Certificate cert,
                                                    X509Chain chain, SslPolicyErrors policyErrors)
        {
            var ok = policyErrors == SslPolicyErrors.None;

            // Logged whether the certificate is accepted or rejected.
            _LOG.Info("Apply ssl for certificate subject name: " + cert.Subject);

            return ok;
        }
    }
}
