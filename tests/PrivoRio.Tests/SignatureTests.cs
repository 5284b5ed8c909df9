/*
 * Signs XML, CMS data, bare hashes, PDF files and OOXML and ODF packages with the
 * PrivoRio.Signatures classes. Most results are checked with .NET and PdfSharp verifiers, RSA
 * checks and digests computed here. Each Sign call returns 0 on success and hands back the signed
 * bytes through an out parameter; failures come back as ReturnCode values, which the last test
 * covers. The certificate is the one TestCerts.Signer finds in the user's store. The helpers here
 * parse XML, cut the signed ranges out of a PDF and unpack zip parts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PrivoRio.Common;
using PrivoRio.Signatures;
using Xunit;

namespace PrivoRio.Tests
{
    public class SignatureTests
    {
        private static XmlDocument LoadXml(byte[] bytes)
        {
            // Whitespace must be kept as signed, since dropping it would change the canonical
            // bytes and the digests would no longer match.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(bytes));
            return doc;
        }

        [Fact]
        public void XmlSignatureChecksAndChangedByteFailsVerify()
        {
            var input = Encoding.UTF8.GetBytes("<invoice><amount>100</amount></invoice>");
            Assert.Equal(0, new Xml(input).Sign(out var signed, TestCerts.Signer(), null));

            var doc = LoadXml(signed);
            var signedXml = new SignedXml(doc);
            // The Signature element is looked up in the XML-DSig namespace wherever the signer
            // placed it.
            signedXml.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
            // The second argument, true, checks only the signature value and digests, without
            // building a chain for the test certificate.
            Assert.True(signedXml.CheckSignature(TestCerts.Signer(), true));
            Assert.True(Xml.Verify(signed));
            Assert.Equal(TestCerts.Signer().Thumbprint, Xml.GetCertificate(signed).Thumbprint);

            // Changing one digit inside the signed element must change its digest, so Verify
            // returns false.
            var changed = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace(">100<", ">900<"));
            Assert.False(Xml.Verify(changed));
        }

        [Theory]
        [InlineData("SHA1", "1.3.14.3.2.26")]
        [InlineData("SHA256", "2.16.840.1.101.3.4.2.1")]
        public void CmsSignVerifies(string digest, string oid)
        {
            var data = Encoding.UTF8.GetBytes("data to sign");
            // The digest is chosen by name; the signer info must then carry the OID paired with
            // that name in the inline data.
            var cms = new Cms(data) { DigestAlgorithm = digest };
            Assert.Equal(0, cms.Sign(out var signed, TestCerts.Signer()));

            var check = new SignedCms();
            check.Decode(signed);
            check.CheckSignature(true);
            // The content is attached, so the decoded CMS gives the original bytes back.
            Assert.Equal(data, check.ContentInfo.Content);
            Assert.Equal(oid, check.SignerInfos[0].DigestAlgorithm.Value);
        }

        [Fact]
        public void SignHashVerifiesWithPublicKey()
        {
            var hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("document"));
            // SignHash takes an already computed SHA-256 digest and returns a bare PKCS#1 v1.5
            // signature, not a CMS, so the certificate's public key checks it directly over the
            // same hash.
            Assert.Equal(0, new Cms(hash).SignHash(out var signature, TestCerts.Signer()));
            Assert.True(TestCerts.Signer().GetRSAPublicKey().VerifyHash(hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            // Seven bytes are refused with InvalidData instead of being signed as a hash.
            Assert.Equal((int)ReturnCode.InvalidData, new Cms(new byte[7]).SignHash(out _, TestCerts.Signer()));
        }

        private static void CheckPdfSignature(byte[] pdf)
        {
            // ISO-8859-1 maps each byte to one char, so indexes into the string are byte offsets
            // into the PDF.
            var text = Encoding.GetEncoding("ISO-8859-1").GetString(pdf);
            // The first /ByteRange holds four numbers: the start and length of the part before the
            // signature value, then the start and length of the part after it.
            var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
            Assert.True(range.Success);
            var r = Enumerable.Range(1, 4).Select(i => int.Parse(range.Groups[i].Value)).ToArray();
            // The second range must reach the last byte, so nothing after the signature is left
            // unsigned.
            Assert.Equal(pdf.Length, r[2] + r[3]);
            // The two ranges joined are the bytes the detached CMS signs; the gap between them
            // holds the Contents value.
            var covered = pdf.Skip(r[0]).Take(r[1]).Concat(pdf.Skip(r[2]).Take(r[3])).ToArray();
            // The gap starts with < at offset r[1] and ends with > at r[2]-1, so the hex starts
            // one past r[1] and is r[2]-r[1]-2 long; for r[1]=100 and r[2]=200 that is characters
            // 101 to 198. The zeros padding the reserved space are then trimmed.
            var contents = text.Substring(r[1] + 1, r[2] - r[1] - 2).TrimEnd('0');
            // Trimming can also remove a final 0 nibble of the DER (A0 cut to A); adding one 0
            // restores an even length.
            if (contents.Length % 2 == 1) contents += "0";
            var der = Enumerable.Range(0, contents.Length / 2).Select(i => Convert.ToByte(contents.Substring(i * 2, 2), 16)).ToArray();

            // Detached: the content is the covered bytes, not anything carried inside the CMS.
            var cms = new SignedCms(new ContentInfo(covered), true);
            cms.Decode(der);
            cms.CheckSignature(true);
            Assert.Equal(TestCerts.Signer().Thumbprint, cms.SignerInfos[0].Certificate.Thumbprint);
        }

        [Fact]
        public void SignedPdfCmsVerifiesOverByteRangeAndDocumentOpens()
        {
            var options = new PdfSigner { Page = 1, X = 300, Y = 700, Width = 200, Height = 60, Description = "Signed for test" };
            Assert.Equal(0, new Pdf(TestFiles.Pdf(1)).Sign(out var signed, TestCerts.Signer(), options));
            CheckPdfSignature(signed);
            // Opening the output again with PdfSharp shows that the signed file still parses and
            // keeps its one page.
            var reopened = PdfReader.Open(new MemoryStream(signed), PdfDocumentOpenMode.Import);
            Assert.Equal(1, reopened.PageCount);
        }

        [Fact]
        public void SignMultiplePagesDrawsBoxOnEveryPage()
        {
            // Page 2 of 3 gets the signature field; the other pages only get the box drawn.
            var options = new PdfSigner { Page = 2, X = 300, Y = 700, Width = 200, Height = 60, Description = "Signed for test" };
            Assert.Equal(0, new Pdf(TestFiles.Pdf(3)).SignMultiplePages(out var signed, TestCerts.Signer(), options));
            CheckPdfSignature(signed);
            var doc = PdfReader.Open(new MemoryStream(signed), PdfDocumentOpenMode.Import);
            Assert.Equal(3, doc.PageCount);
            for (int i = 0; i < 3; i++)
            {
                var page = doc.Pages[i];
                // A page counts as drawn when its merged content stream contains the rectangle
                // operator re.
                var drawn = page.Contents.Elements.Count > 0
                    && Encoding.GetEncoding("ISO-8859-1").GetString(page.Contents.CreateSingleContent().Stream.UnfilteredValue).Contains(" re");
                var widget = page.Annotations.Count > 0;
                // The second page (index 1) must carry an annotation, the signature widget; every
                // other page must show the drawn box.
                Assert.True(i == 1 ? widget : drawn, "page " + (i + 1));
            }
        }

        /// <summary>
        /// Maps every entry's full path to its bytes, all read before the archive is closed.
        /// </summary>
        private static Dictionary<string, byte[]> Unzip(byte[] bytes)
        {
            using (var zip = new ZipArchive(new MemoryStream(bytes)))
            {
                return zip.Entries.ToDictionary(e => e.FullName, e =>
                {
                    var ms = new MemoryStream();
                    e.Open().CopyTo(ms);
                    return ms.ToArray();
                });
            }
        }

        /// <summary>
        /// Base64 of SHA-256, the form in which XML-DSig writes a DigestValue.
        /// </summary>
        private static string Sha256(byte[] bytes) => Convert.ToBase64String(SHA256.Create().ComputeHash(bytes));

        [Fact]
        public void SignedDocxCarriesPackageSignatureWithMatchingDigests()
        {
            var docx = TestFiles.Docx();
            Assert.Equal(0, new Office(docx).Sign(out var signed, TestCerts.Signer()));

            var parts = Unzip(signed);
            // The signature part must be reachable from the package. The root relationships lead
            // to the origin, and the origin's relationships lead to sig1.xml. [Content_Types].xml
            // must also declare that part.
            Assert.Contains("Target=\"_xmlsignatures/origin.sigs\"", Encoding.UTF8.GetString(parts["_rels/.rels"]));
            Assert.Contains("sig1.xml", Encoding.UTF8.GetString(parts["_xmlsignatures/_rels/origin.sigs.rels"]));
            Assert.Contains("PartName=\"/_xmlsignatures/sig1.xml\"", Encoding.UTF8.GetString(parts["[Content_Types].xml"]));

            var doc = LoadXml(parts["_xmlsignatures/sig1.xml"]);
            var signedXml = new SignedXml(doc);
            // In sig1.xml the Signature is the root element itself.
            signedXml.LoadXml(doc.DocumentElement);
            // SignedXml does not follow the references inside a Manifest, so the digests of the
            // package parts are compared by hand below.
            Assert.True(signedXml.CheckSignature(TestCerts.Signer(), true));

            var manifest = doc.GetElementsByTagName("Manifest", SignedXml.XmlDsigNamespaceUrl)[0];
            // Cutting each URI at ? drops any query part, and trimming the leading / gives the zip
            // entry name; duplicate names would make ToDictionary throw.
            var references = manifest.ChildNodes.OfType<XmlElement>().ToDictionary(r => r.GetAttribute("URI").Split('?')[0].TrimStart('/'), r => r);
            // Exactly these two parts are signed, no more and no fewer.
            Assert.Equal(new[] { "_rels/.rels", "word/document.xml" }, references.Keys.OrderBy(k => k).ToArray());
            // The document part's digest is the SHA-256 of the raw entry, so the part is digested
            // as stored.
            Assert.Equal(Sha256(parts["word/document.xml"]), references["word/document.xml"]["DigestValue", SignedXml.XmlDsigNamespaceUrl].InnerText);
            // The relationships part is signed through a RelationshipReference that selects rId1,
            // the main document's relationship in TestFiles.Docx.
            Assert.Equal("rId1", references["_rels/.rels"].GetElementsByTagName("RelationshipReference", "http://schemas.openxmlformats.org/package/2006/digital-signature").Cast<XmlElement>().Single().GetAttribute("SourceId"));
        }

        [Fact]
        public void SignedOdtCarriesDocumentSignatureWithMatchingDigests()
        {
            var odt = TestFiles.Zip(
                ("mimetype", "application/vnd.oasis.opendocument.text"),
                ("content.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><office:document-content xmlns:office=\"urn:oasis:names:tc:opendocument:xmlns:office:1.0\" xmlns:text=\"urn:oasis:names:tc:opendocument:xmlns:text:1.0\"><office:body><office:text><text:p>Hello</text:p></office:text></office:body></office:document-content>"),
                ("META-INF/manifest.xml", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><manifest:manifest xmlns:manifest=\"urn:oasis:names:tc:opendocument:xmlns:manifest:1.0\"><manifest:file-entry manifest:full-path=\"/\" manifest:media-type=\"application/vnd.oasis.opendocument.text\"/><manifest:file-entry manifest:full-path=\"content.xml\" manifest:media-type=\"text/xml\"/></manifest:manifest>"));
            Assert.Equal(0, new Office(odt).Sign(out var signed, TestCerts.Signer()));

            var parts = Unzip(signed);
            using (var zip = new ZipArchive(new MemoryStream(signed)))
            {
                // The mimetype entry must still be the first entry of the archive after signing.
                Assert.Equal("mimetype", zip.Entries[0].FullName);
            }
            var doc = LoadXml(parts["META-INF/documentsignatures.xml"]);
            Assert.Equal("urn:oasis:names:tc:opendocument:xmlns:digitalsignature:1.0", doc.DocumentElement.NamespaceURI);
            var signature = (XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
            var uris = signature.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl).Cast<XmlElement>().Select(r => r.GetAttribute("URI")).OrderBy(u => u);
            // Exactly the content and the manifest are signed, compared in sorted order.
            Assert.Equal(new[] { "content.xml", "META-INF/manifest.xml" }.OrderBy(u => u), uris);

            foreach (XmlElement reference in signature.GetElementsByTagName("Reference", SignedXml.XmlDsigNamespaceUrl))
            {
                // Each digest is of the part as it stands in the signed archive.
                Assert.Equal(Sha256(parts[reference.GetAttribute("URI")]), reference["DigestValue", SignedXml.XmlDsigNamespaceUrl].InnerText);
            }
            // The SignatureValue is checked by hand over the inclusive C14N of SignedInfo, so
            // SignedXml never has to resolve the relative URIs of zip parts; the digests were
            // already checked above.
            var signedInfo = new XmlDocument { PreserveWhitespace = true };
            signedInfo.AppendChild(signedInfo.ImportNode(signature["SignedInfo", SignedXml.XmlDsigNamespaceUrl], true));
            var c14n = new XmlDsigC14NTransform();
            c14n.LoadInput(signedInfo);
            var canonical = new MemoryStream();
            ((Stream)c14n.GetOutput(typeof(Stream))).CopyTo(canonical);
            var value = Convert.FromBase64String(signature["SignatureValue", SignedXml.XmlDsigNamespaceUrl].InnerText);
            // The signature must be RSA with SHA-256 and PKCS#1 v1.5 padding; an output using any
            // other algorithm fails here.
            Assert.True(TestCerts.Signer().GetRSAPublicKey().VerifyData(canonical.ToArray(), value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void NullCertificateUnreadableDataNoKeyAndExpiredGiveTheirCodes()
        {
            var expired = TestCerts.Load("expired.pfx");
            var noKey = TestCerts.Load("signer.cer");
            var xml = Encoding.UTF8.GetBytes("<a/>");

            // A null certificate gives CertificateNotFound for both the XML and the valid PDF.
            Assert.Equal((int)ReturnCode.CertificateNotFound, new Xml(xml).Sign(out _, null, null));
            Assert.Equal((int)ReturnCode.CertificateNotFound, new Pdf(TestFiles.Pdf(1)).Sign(out _, null, null));
            // A .cer file holds no private key.
            Assert.Equal((int)ReturnCode.NoPrivateKey, new Cms(xml).Sign(out _, noKey));
            // The expired certificate is rejected even though <a/> is not an Office file, so the
            // certificate is checked before the data.
            Assert.Equal((int)ReturnCode.CertificateExpired, new Office(xml).Sign(out _, expired));

            // With the store's signer, each unreadable input gives InvalidData: text that is not
            // XML, XML passed as a PDF or as an Office file, and an empty CMS payload.
            Assert.Equal((int)ReturnCode.InvalidData, new Xml(Encoding.UTF8.GetBytes("not xml")).Sign(out _, TestCerts.Signer(), null));
            Assert.Equal((int)ReturnCode.InvalidData, new Pdf(xml).Sign(out _, TestCerts.Signer(), null));
            Assert.Equal((int)ReturnCode.InvalidData, new Office(xml).Sign(out _, TestCerts.Signer()));
            Assert.Equal((int)ReturnCode.InvalidData, new Cms(new byte[0]).Sign(out _, TestCerts.Signer()));
        }
    }
}
