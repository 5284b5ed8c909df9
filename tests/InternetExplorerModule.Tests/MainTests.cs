/*
 * Tests Main by sending JSON requests through Handle or Execute and reading the answers that its
 * PluginEvents raise. A handler queues each event's text, and every test waits up to five seconds
 * for an answer that ends in "#" plus the request's callback. DocumentSignerTests skips Main and
 * calls one shared DocumentSigner directly, building each argument array with TestFiles.Args. Test
 * parallelization is turned off for the assembly, so state that outlives a single test runs in one
 * test at a time: the static signer, DocumentSigner.IsLicenseChecked and the open forms.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using InternetExplorerModule;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Signatures;
using PrivoRio.Tests;
using WebSocketsCmd.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InternetExplorerModule.Tests
{
    public class MainTests
    {
        /// <summary>
        /// xUnit builds a new instance of the test class for each test, so every test gets its own
        /// Main and its own answer queue.
        /// </summary>
        private readonly Main module = new Main();
        private readonly BlockingCollection<string> events = new BlockingCollection<string>();

        public MainTests()
        {
            // The handler keeps every event text in order, including answers that no test waits
            // for.
            module.PluginEvents.PluginEvent += text => events.Add(text);
        }

        private string Ask(int id, string args, string domain = "https://shop.example")
        {
            module.Handle(JsonConvert.SerializeObject(new { func_id = id, args = JArray.Parse(args), callback = "cb" + id, domain }));
            // The five-second timeout makes a request that is never answered fail the test instead
            // of blocking it.
            Assert.True(events.TryTake(out var answer, 5000));
            Assert.EndsWith("#cb" + id, answer);
            return answer.Substring(0, answer.Length - ("#cb" + id).Length);
        }

        [Fact]
        public void GetVersionThroughExecuteGivesVersion()
        {
            // Execute is given the raw JSON with no domain field, and the reply to function 11
            // carries the callback "v".
            module.Execute("{\"func_id\":11,\"args\":[],\"callback\":\"v\"}");
            Assert.True(events.TryTake(out var answer, 5000));
            Assert.Equal(Main.VERSION + "#v", answer);
        }

        [Fact]
        public void CheckPluginAnswers()
        {
            Assert.Equal("false", Ask(7, "[]"));
        }

        [Fact]
        public void LicenceNotSignedByExpectedCertificateIsRefused()
        {
            // A licence for any domain, valid into 2099, is signed with the test signer's
            // certificate. Xml.Sign must return 0 before the request is worth sending.
            var licence = Encoding.UTF8.GetBytes("<license><domain>*</domain><validFrom>01/01/2020</validFrom><validTo>01/01/2099</validTo></license>");
            Assert.Equal(0, new Xml(licence).Sign(out var signed, TestCerts.Signer(), null));
            // Function 6 is given the signed licence in base64. It answers code -1 and leaves
            // IsLicenseChecked false, so a signature from this certificate does not unlock
            // signing.
            var answer = JObject.Parse(Ask(6, "[\"" + Convert.ToBase64String(signed) + "\"]"));
            Assert.Equal(-1, (int)answer["code"]);
            Assert.False(DocumentSigner.IsLicenseChecked);
        }

        [Fact]
        public void SigningForDomainWithoutLicenceIsRefused()
        {
            // Function 1 is asked to sign "<a/>" from a domain with no licence. The error text
            // includes that domain with its scheme.
            var answer = JObject.Parse(Ask(1, "[\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("<a/>")) + "\"]", "https://nolicence.example"));
            Assert.Equal(-1, (int)answer["code"]);
            Assert.Equal("Domain not registered: https://nolicence.example", (string)answer["errorDesc"]);
        }

        [Fact]
        public void InvalidJsonGetsRequestInvalid()
        {
            // The request is not valid JSON, so there is no callback to check; the test only looks
            // for "Request_Invalid" in the answer.
            module.Handle("{not json");
            Assert.True(events.TryTake(out var answer, 5000));
            Assert.Contains("Request_Invalid", answer);
        }

        [Fact]
        public void RequestThatFailsIsStillAnswered()
        {
            // The argument is an object where function 13 takes a string. The answer still
            // arrives, with code -1, and is not dropped.
            Assert.Equal(-1, (int)JObject.Parse(Ask(13, "[{\"text\":\"hello\"}]"))["code"]);
        }

        [Fact]
        public void SignMessageAnswers()
        {
            // Ask has already stripped "#cb13", so a success reads "1#" followed by the result.
            // Substring(2) removes that prefix before TestFiles.SignedMessage checks the result
            // against "hello".
            var answer = Ask(13, "[\"hello\"]");
            Assert.StartsWith("1#", answer);
            TestFiles.SignedMessage(answer.Substring(2), "hello");
        }
    }

    /// <summary>
    /// Behind the licence gate: 001's DocumentSigner as Main.Handle calls it.
    /// </summary>
    public class DocumentSignerTests
    {
        /// <summary>
        /// The signer is static, so every test in this class shares one DocumentSigner and any
        /// state it keeps.
        /// </summary>
        private static readonly DocumentSigner signer = new DocumentSigner();

        [Fact]
        public void EachSigningRequestAnswersWithItsJson()
        {
            var serial = TestCerts.Signer().SerialNumber;
            var pdf = TestFiles.B64(TestFiles.Pdf(2));
            var xml = TestFiles.B64(Encoding.UTF8.GetBytes("<a>1</a>"));
            var hash = TestFiles.B64(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("x")));
            // The placement JSON for PDF signing names the signer's serial and a box of 200 by 60
            // at (300, 700) on page 1.
            var box = "{\"CertificateSerial\":\"" + serial + "\",\"Page\":1,\"X\":300,\"Y\":700,\"Width\":200,\"Height\":60}";

            // GetCertInfo given "false" answers JSON whose serial field must be the test signer's.
            Assert.Equal(serial, (string)JObject.Parse(signer.GetCertInfo(TestFiles.Args("false")))["serial"]);
            TestFiles.Signed(signer.SignXML(TestFiles.Args(xml)));
            TestFiles.Signed(signer.SignPDF(TestFiles.Args(pdf, box)));
            TestFiles.Signed(signer.SignOffice(TestFiles.Args(TestFiles.B64(TestFiles.Docx()))));
            TestFiles.Signed(signer.SignCMS(TestFiles.Args(xml)));
            TestFiles.Signed(signer.SignHash(TestFiles.Args(hash)));
            TestFiles.Signed(signer.SignPDFMultiplePages(TestFiles.Args(pdf, box)));

            // SignArrData takes a JSON array of base64 items, a type name and a serial, and
            // answers a JSON array with one result per item: two items in, two results out.
            var list = JsonConvert.DeserializeObject<string[]>(signer.SignArrData(TestFiles.Args(JsonConvert.SerializeObject(new[] { xml, xml }), "XML", serial)));
            Assert.Equal(2, list.Length);
            TestFiles.Signed(list[1]);

            // Each item is serialized twice, so the outer array holds JSON strings and each string
            // is an object with a type, data and, for PDF, sigOptions.
            var items = JsonConvert.SerializeObject(new[]
            {
                JsonConvert.SerializeObject(new { type = "PKCS1", data = hash }),
                JsonConvert.SerializeObject(new { type = "PDF", data = pdf, sigOptions = box }),
                JsonConvert.SerializeObject(new { type = "PAdES", data = pdf })
            });
            // The results come back in item order: the PKCS1 answer is JSON carrying the serial,
            // the PDF answer passes TestFiles.Signed, and the PAdES answer's data is checked next.
            list = JsonConvert.DeserializeObject<string[]>(signer.SignArrDataAdvanced(TestFiles.Args(items, serial)));
            Assert.Equal(3, list.Length);
            Assert.Equal(serial, (string)JObject.Parse(list[0])["serial"]);
            TestFiles.Signed(list[1]);
            var pades = Convert.FromBase64String((string)JObject.Parse(list[2])["data"]);
            // The PAdES data must verify as an RSA PKCS#1 v1.5 signature over the SHA-256 of the
            // whole PDF, using the signer's public key.
            var digest = SHA256.Create().ComputeHash(Convert.FromBase64String(pdf));
            Assert.True(TestCerts.Signer().GetRSAPublicKey().VerifyHash(digest, pades, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void ChooseFileAnswersWithTheChosenFile()
        {
            var path = TestFiles.ChooseInDialog("hello");
            // ChooseFile answers JSON with the chosen path in Name and the file's bytes in Data.
            // The directory holding the file is deleted afterwards.
            var answer = JObject.Parse(signer.ChooseFile());
            Assert.Equal(path, (string)answer["Name"]);
            Assert.Equal("aGVsbG8=", (string)answer["Data"]);
            Directory.Delete(Path.GetDirectoryName(path), true);
        }

        [Fact]
        public void Bytes2StringKeepsLineBreaks()
        {
            // Bytes2String must keep both "\r\n" and a bare "\n" exactly as they are in the bytes.
            Assert.Equal("a\r\nb\nc", new WebSocketsCmd.Server.JsonConverter().Bytes2String(Encoding.UTF8.GetBytes("a\r\nb\nc")));
        }

        [Fact]
        public void EachCertificateRequestAnswers()
        {
            var serial = TestCerts.Signer().SerialNumber;
            var ca = Convert.ToBase64String(TestCerts.Load("ca.cer").RawData);
            var cert = Convert.ToBase64String(TestCerts.Signer().RawData);

            // Here SetIssuerCert answers 1 and each check below answers 0 for the test signer. The
            // empty strings fill argument slots that these calls take.
            Assert.Equal(1, signer.SetIssuerCert(TestFiles.Args(ca)));
            Assert.Equal(0, signer.ValidateCertificate(TestFiles.Args(serial, "", "")));
            Assert.Equal(0, signer.ValidateCertificateBase64(TestFiles.Args(cert, ca, "")));
            Assert.Equal(0, signer.CheckValidTime(TestFiles.Args(serial, "")));
            Assert.Equal(0, signer.CheckValidTimeBase64(TestFiles.Args(cert, "")));
            Assert.Equal(0, signer.CheckOCSP(TestFiles.Args(serial, ca, "")));
            Assert.Equal(0, signer.CheckOCSPBase64(TestFiles.Args(cert, ca, "")));
            Assert.Equal(0, signer.CheckCRL(TestFiles.Args(serial, ca, "", "")));
            Assert.Equal(0, signer.CheckCRLBase64(TestFiles.Args(cert, ca, "", "")));
            // ClearPinCache answers JSON with code 1. GetAllCertificatesBase64 must decode to text
            // that contains the signer's serial.
            Assert.Equal(1, (int)JObject.Parse(signer.ClearPinCache(TestFiles.Args("0")))["code"]);
            Assert.Contains(serial, signer.GetAllCertificates());
            Assert.Contains(serial, Encoding.UTF8.GetString(Convert.FromBase64String(signer.GetAllCertificatesBase64())));
            Assert.NotNull(JObject.Parse(PrivoRio.Common.Utils.GetComputerInfo())["computerName"]);
            Assert.Equal(1, signer.CheckToken());

            // The viewer call runs on a thread of its own, so the test can find the form and close
            // it while the call is still waiting.
            var viewer = new Thread(() => Assert.Equal(1, signer.ShowCertificateViewer(TestFiles.Args(cert))));
            viewer.Start();
            Form shown = null;
            // The loop polls 100 times, 100 ms apart, for about ten seconds in all, looking for a
            // visible form that holds a control named "fields".
            for (int i = 0; i < 100 && shown == null; i++)
            {
                Thread.Sleep(100);
                shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.Find("fields", true).Length > 0 && f.Visible);
            }
            Assert.NotNull(shown);
            // Invoke closes the form on the thread that owns it, and the viewer thread must then
            // finish within ten seconds.
            shown.Invoke((Action)shown.Close);
            Assert.True(viewer.Join(10000));
        }

        [Fact]
        public void EmptyArgumentListGivesInvalidInput()
        {
            // An empty argument array is reported as InvalidInput instead of throwing.
            Assert.Equal((int)CertificateStatus.InvalidInput, signer.ValidateCertificate(new JArray()));
        }
    }
}
