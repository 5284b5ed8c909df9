/*
 * Signs a byte array in one of two ways and returns the result through an out parameter. Sign
 * builds a CMS SignedData that embeds the data, while SignHash treats the bytes as an already
 * computed digest and returns a bare RSA PKCS#1 v1.5 signature. Both run Signer.CheckCertificate
 * first and return its code unchanged when it is not Success, then check the data. Any exception
 * is logged and becomes GeneralError, with output left null.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// CMS SignedData over data, and PKCS#1 signatures of a given hash.
    /// </summary>
    public class Cms
    {
        /// <summary>
        /// Used as content by Sign and as a finished digest by SignHash.
        /// </summary>
        private readonly byte[] data;

        /// <summary>
        /// "SHA1" or "SHA256" (the default).
        /// </summary>
        public string DigestAlgorithm { get; set; } = "SHA256";

        public Cms(byte[] data)
        {
            // The array reference is kept as it is, without a copy.
            this.data = data;
        }

        /// <summary>
        /// A CMS SignedData that holds the data, signed with the certificate.
        /// </summary>
        public int Sign(out byte[] output, X509Certificate2 cert)
        {
            // Set first so that every early return leaves output null.
            output = null;
            var check = Signer.CheckCertificate(cert);
            if (check != ReturnCode.Success)
            {
                return (int)check;
            }
            // Checked after the certificate, so a certificate problem is reported even when the
            // data is also empty.
            if (data == null || data.Length == 0)
            {
                return (int)ReturnCode.InvalidData;
            }
            try
            {
                // false makes the signature attached, so the encoded message carries the data
                // itself.
                var cms = new SignedCms(new ContentInfo(data), false);
                // The signer is named by issuer and serial number, and only the signer's own
                // certificate is embedded, with no chain.
                var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
                {
                    DigestAlgorithm = new Oid(Signer.DigestOid(Signer.HashName(DigestAlgorithm))),
                    IncludeOption = X509IncludeOption.EndCertOnly
                };
                signer.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));
                // silent is true, so no selection prompt is shown.
                cms.ComputeSignature(signer, true);
                output = cms.Encode();
                return (int)ReturnCode.Success;
            }
            catch (Exception ex)
            {
                Utils.LOG("Cms.Sign", ex.Message);
                return (int)ReturnCode.GeneralError;
            }
        }

        /// <summary>
        /// The PKCS#1 v1.5 signature of the hash this object holds; its length names the
        /// algorithm (20 bytes SHA-1, 32 SHA-256, 48 SHA-384, 64 SHA-512).
        /// </summary>
        public int SignHash(out byte[] output, X509Certificate2 cert)
        {
            output = null;
            var check = Signer.CheckCertificate(cert);
            if (check != ReturnCode.Success)
            {
                return (int)check;
            }
            HashAlgorithmName name;
            // The digest length picks the algorithm: 32 bytes give SHA-256, and null or 0 falls to
            // default and returns InvalidData.
            switch (data == null ? 0 : data.Length)
            {
                case 20: name = HashAlgorithmName.SHA1; break;
                case 32: name = HashAlgorithmName.SHA256; break;
                case 48: name = HashAlgorithmName.SHA384; break;
                case 64: name = HashAlgorithmName.SHA512; break;
                default: return (int)ReturnCode.InvalidData;
            }
            try
            {
                var key = cert.GetRSAPrivateKey();
                // The bytes are not hashed again. They are wrapped as a digest of the named
                // algorithm under PKCS#1 v1.5 padding.
                output = key.SignHash(data, name, RSASignaturePadding.Pkcs1);
                return (int)ReturnCode.Success;
            }
            catch (Exception ex)
            {
                Utils.LOG("Cms.SignHash", ex.Message);
                return (int)ReturnCode.GeneralError;
            }
        }
    }
}
