/*
 * Signs a whole XML document with an enveloped RSA-SHA256 XML-DSig signature, and reads such
 * signatures back. Sign checks the certificate through Signer, parses the bytes with Load, signs a
 * reference to the whole document, appends the Signature under the root and saves the result.
 * Verify and GetCertificate each parse the signed bytes again, and Verify uses GetCertificate to
 * choose the key it checks against. Failures come back as a return code, false or null.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using PrivoRio.Common;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// Enveloped XML-DSig of a whole XML document, with the signer's certificate in KeyInfo.
    /// </summary>
    public class Xml
    {
        private readonly byte[] data;

        public Xml(byte[] data)
        {
            this.data = data;
        }

        public int Sign(out byte[] output, X509Certificate2 cert, XmlSigner options)
        {
            output = null;
            var check = Signer.CheckCertificate(cert);
            if (check != ReturnCode.Success)
            {
                return (int)check;
            }
            var doc = Load(data);
            // Load gives null for null, empty or malformed input, and without a root element there
            // is nowhere to put the signature, so both cases are reported as InvalidData before
            // any signing work.
            if (doc == null || doc.DocumentElement == null)
            {
                return (int)ReturnCode.InvalidData;
            }
            try
            {
                // GetRSAPrivateKey gives null for a certificate whose key is not RSA;
                // ComputeSignature then throws, which is caught below as GeneralError.
                var signedXml = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
                signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                // The empty URI refers to the whole document, and the enveloped transform leaves
                // the Signature element out of what is digested, so appending it afterwards keeps
                // the digest valid.
                var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                signedXml.AddReference(reference);
                var keyInfo = new KeyInfo();
                keyInfo.AddClause(new KeyInfoX509Data(cert));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                // ImportNode copies the Signature element into doc, since AppendChild only takes
                // nodes that doc owns.
                doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
                using (var ms = new MemoryStream())
                {
                    doc.Save(ms);
                    output = ms.ToArray();
                }
                return (int)ReturnCode.Success;
            }
            catch (Exception ex)
            {
                Utils.LOG("Xml.Sign", ex.Message);
                return (int)ReturnCode.GeneralError;
            }
        }

        /// <summary>
        /// True when the document holds a signature that checks with the certificate or key in
        /// its own KeyInfo.
        /// </summary>
        public static bool Verify(byte[] signed)
        {
            try
            {
                var doc = Load(signed);
                // Only the first Signature element in the XML-DSig namespace is checked.
                var nodes = doc?.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                if (nodes == null || nodes.Count == 0)
                {
                    return false;
                }
                var signedXml = new SignedXml(doc);
                signedXml.LoadXml((XmlElement)nodes[0]);
                var cert = GetCertificate(signed);
                // With a certificate, CheckSignature(cert, true) checks the signature value alone
                // and not the certificate's chain; without one, the key is read from the
                // signature's KeyInfo.
                return cert != null ? signedXml.CheckSignature(cert, true) : signedXml.CheckSignature();
            }
            catch (Exception ex)
            {
                Utils.LOG("Xml.Verify", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The first certificate of the signature's KeyInfo, or null.
        /// </summary>
        public static X509Certificate2 GetCertificate(byte[] signed)
        {
            try
            {
                var doc = Load(signed);
                // The first X509Certificate element in the XML-DSig namespace, in document order,
                // is the one used.
                var nodes = doc?.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl);
                if (nodes == null || nodes.Count == 0)
                {
                    return null;
                }
                // Whitespace around the Base64 text is trimmed; bad Base64 or certificate bytes
                // throw and end up as null.
                return new X509Certificate2(Convert.FromBase64String(nodes[0].InnerText.Trim()));
            }
            catch (Exception ex)
            {
                Utils.LOG("Xml.GetCertificate", ex.Message);
                return null;
            }
        }

        private static XmlDocument Load(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                // PreserveWhitespace keeps whitespace text nodes as read, which the digest covers;
                // a null XmlResolver stops external DTDs and entities from being fetched.
                var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                using (var ms = new MemoryStream(bytes))
                {
                    doc.Load(ms);
                }
                return doc;
            }
            catch (XmlException)
            {
                return null;
            }
        }
    }
}
