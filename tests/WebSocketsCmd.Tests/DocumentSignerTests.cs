/*
 * Calls one shared DocumentSigner directly, passing JArray argument lists built by TestFiles.Args,
 * and checks that each signing, certificate and setting request returns the expected JSON, int
 * code or signed payload. Signed outputs go to TestFiles.Signed for checking. The batch methods
 * answer JSON arrays, which are deserialized and checked item by item. Smaller facts cover an
 * empty argument list, the file chooser answer, JsonConverter.Bytes2String and the console trace
 * listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Signatures;
using PrivoRio.Tests;
using WebSocketsCmd.Server;
using Xunit;

namespace WebSocketsCmd.Tests
{
    /// <summary>
    /// Behind the licence gate: 003's DocumentSigner as PluginWebSocketService calls it.
    /// </summary>
    public class DocumentSignerTests
    {
        /// <summary>
        /// A single static signer is used by every fact in the class, so any state it keeps is not
        /// reset between facts.
        /// </summary>
        private static readonly DocumentSigner signer = new DocumentSigner(new WebSocketLogger());

        [Fact]
        public void EachSigningRequestAnswersWithItsJson()
        {
            // The test certificate's serial is both the expected value in answers and the selector
            // passed to the batch methods.
            var serial = TestCerts.Signer().SerialNumber;
            var pdf = TestFiles.B64(TestFiles.Pdf(2));
            var xml = TestFiles.B64(Encoding.UTF8.GetBytes("<a>1</a>"));
            // SignHash gets the Base64 of a SHA-256 digest rather than document content.
            var hash = TestFiles.B64(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("x")));
            // Signature box for page 1 at X=300, Y=700, 200 wide and 60 high, tied to the test
            // certificate by serial. The same box is reused for single-page and multiple-page PDF
            // signing.
            var box = "{\"CertificateSerial\":\"" + serial + "\",\"Page\":1,\"X\":300,\"Y\":700,\"Width\":200,\"Height\":60}";

            // Even the boolean flag is passed as a string, like every other argument. The serial
            // field of the answer must match the test certificate.
            Assert.Equal(serial, (string)JObject.Parse(signer.GetCertInfo(TestFiles.Args("false")))["serial"]);
            TestFiles.Signed(signer.SignXML(TestFiles.Args(xml)));
            TestFiles.Signed(signer.SignPDF(TestFiles.Args(pdf, box)));
            TestFiles.Signed(signer.SignOffice(TestFiles.Args(TestFiles.B64(TestFiles.Docx()))));
            TestFiles.Signed(signer.SignCMS(TestFiles.Args(xml)));
            TestFiles.Signed(signer.SignHash(TestFiles.Args(hash)));
            TestFiles.Signed(signer.SignPDFMultiplePages(TestFiles.Args(pdf, box)));

            // SignArrData takes a JSON array of Base64 documents, a type name and a serial, and
            // answers a JSON array. Single fails unless exactly one result came back.
            var list = JsonConvert.DeserializeObject<string[]>(signer.SignArrData(TestFiles.Args(JsonConvert.SerializeObject(new[] { pdf }), "PDF", serial)));
            TestFiles.Signed(list.Single());

            // Each batch item is its own JSON string with type, data and optional sigOptions, so
            // one batch mixes a SHA1 CMS item with a hash item.
            var items = JsonConvert.SerializeObject(new[]
            {
                JsonConvert.SerializeObject(new { type = "CMS_SHA1", data = xml, sigOptions = "{\"DigestAlgorithm\":\"SHA1\"}" }),
                JsonConvert.SerializeObject(new { type = "HASH-CMS", data = hash })
            });
            list = JsonConvert.DeserializeObject<string[]>(signer.SignArrDataAdvanced(TestFiles.Args(items, serial)));
            // The test expects one answer per item, in input order: the hash item's answer is JSON
            // carrying the serial, and the CMS item's answer is checked as signed.
            Assert.Equal(2, list.Length);
            Assert.Equal(serial, (string)JObject.Parse(list[1])["serial"]);
            TestFiles.Signed(list[0]);
        }

        [Fact]
        public void EachCertificateAndSettingRequestAnswers()
        {
            var serial = TestCerts.Signer().SerialNumber;
            var ca = Convert.ToBase64String(TestCerts.Load("ca.cer").RawData);
            var cert = Convert.ToBase64String(TestCerts.Signer().RawData);

            // SetIssuerCert answers 1, and the validation, validity-time, OCSP and CRL checks
            // below answer 0. Empty strings fill the trailing arguments.
            Assert.Equal(1, signer.SetIssuerCert(TestFiles.Args(ca)));
            Assert.Equal(0, signer.ValidateCertificate(TestFiles.Args(serial, "", "")));
            Assert.Equal(0, signer.ValidateCertificateBase64(TestFiles.Args(cert, ca, "")));
            Assert.Equal(0, signer.CheckValidTime(TestFiles.Args(serial, "")));
            Assert.Equal(0, signer.CheckValidTimeBase64(TestFiles.Args(cert, "")));
            Assert.Equal(0, signer.CheckOCSP(TestFiles.Args(serial, ca, "")));
            Assert.Equal(0, signer.CheckOCSPBase64(TestFiles.Args(cert, ca, "")));
            Assert.Equal(0, signer.CheckCRL(TestFiles.Args(serial, ca, "", "")));
            Assert.Equal(0, signer.CheckCRLBase64(TestFiles.Args(cert, ca, "", "")));
            // Each setting request answers JSON whose code field is 1.
            Assert.Equal(1, (int)JObject.Parse(signer.SetLanguage(TestFiles.Args("vi")))["code"]);
            Assert.Equal(1, (int)JObject.Parse(signer.SetGetCertFromUsbToken(TestFiles.Args("false")))["code"]);
            Assert.Equal(1, (int)JObject.Parse(signer.SetGetCertByPkcs11(TestFiles.Args("false")))["code"]);
            Assert.Equal(1, (int)JObject.Parse(signer.SetShowCertListDialog(TestFiles.Args("false")))["code"]);
            Assert.Equal(1, signer.CheckToken());
            Assert.Equal(1, (int)JObject.Parse(signer.ClearPinCache(TestFiles.Args("0")))["code"]);
            // The listing calls are only checked to contain the serial; the Base64 variant is
            // decoded to UTF-8 text first.
            Assert.Contains(serial, signer.GetAllCertificates());
            Assert.Contains(serial, Encoding.UTF8.GetString(Convert.FromBase64String(signer.GetAllCertificatesBase64())));
            Assert.Contains(serial, signer.GetCertInfoAdvanced());
            // Text that is not a certificate still gets an int answer of 0 from the viewer.
            Assert.Equal(0, signer.ShowCertificateViewer(TestFiles.Args("not a certificate")));
        }

        [Fact]
        public void EmptyArgumentListGivesInvalidInput()
        {
            // With no arguments at all, CheckOCSP answers the InvalidInput status as an int.
            Assert.Equal((int)CertificateStatus.InvalidInput, signer.CheckOCSP(new JArray()));
        }

        [Fact]
        public void ChooseFileAnswersWithTheChosenFile()
        {
            // The answer carries the chosen path and the file's contents as Base64. The folder
            // holding the file is deleted recursively afterwards.
            var path = TestFiles.ChooseInDialog("hello");
            var answer = JObject.Parse(signer.ChooseFile());
            Assert.Equal(path, (string)answer["path"]);
            Assert.Equal("aGVsbG8=", (string)answer["base64"]);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void Bytes2StringKeepsLineBreaks()
        {
            // Mixed CRLF and LF breaks must come back unchanged, byte for byte.
            Assert.Equal("a\r\nb\nc", new WebSocketsCmd.Server.JsonConverter().Bytes2String(Encoding.UTF8.GetBytes("a\r\nb\nc")));
        }

        [Fact]
        public void TraceListenerWritesAMessageWithBraces()
        {
            // Console.Out is swapped for a StringWriter only while tracing and restored in
            // finally, so a throw cannot leave later tests writing into the capture.
            var console = Console.Out;
            var output = new StringWriter();
            var source = new TraceSource("WebSocketsCmd", SourceLevels.All);
            source.Listeners.Add(new CustomConsoleTraceListener());
            try
            {
                Console.SetOut(output);
                source.TraceEvent(TraceEventType.Information, 0, "{\"FUNC_ID\":11}");
            }
            finally
            {
                Console.SetOut(console);
            }
            // The braces must reach the output verbatim, following a closing bracket and a space.
            Assert.Contains("] {\"FUNC_ID\":11}", output.ToString());
        }
    }
}
