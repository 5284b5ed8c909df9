/*
 * Holds the certificate checks and digest choices that the PDF and XML signers share:
 * CheckCertificate returns the first failure among a missing certificate, a missing private key,
 * and a validity window that excludes the current local time.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// The checks every signer makes on its certificate before it signs.
    /// </summary>
    internal static class Signer
    {
        public static ReturnCode CheckCertificate(X509Certificate2 cert)
        {
            if (cert == null)
            {
                return ReturnCode.CertificateNotFound;
            }
            if (!cert.HasPrivateKey)
            {
                return ReturnCode.NoPrivateKey;
            }
            if (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter)
            {
                return ReturnCode.CertificateExpired;
            }
            return ReturnCode.Success;
        }

        public static HashAlgorithmName HashName(string digest)
        {
            // Hyphens are dropped and case is ignored, so "sha-1" gives SHA1; null, empty or any
            // other name falls back to SHA256.
            return "SHA1".Equals(digest?.Replace("-", ""), StringComparison.OrdinalIgnoreCase) ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256;
        }

        public static string DigestOid(HashAlgorithmName name)
        {
            return name == HashAlgorithmName.SHA1 ? "1.3.14.3.2.26" : "2.16.840.1.101.3.4.2.1";
        }
    }
}
