/*
 * Exposes signing and certificate commands that each take a JSON array of strings and return a
 * JSON string or an integer code. The signing methods decode base64 documents and pick a
 * certificate either by serial or from the Windows store. They hand the document to a PDF, CMS,
 * XML or office signer and turn its integer return code into a response through GetResult. Static
 * properties form process-wide settings: the Set* methods write them, and the certificate lookups
 * read them. Serials of certificates used for signing are collected in a shared static list.
 * ClearPinCache walks that list, either at once or after a delay on a background thread.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using PrivoRio.Common;

using PrivoRio.Token;
using System.Security.Cryptography.X509Certificates;
using PrivoRio.Signatures;
using System.Threading;
using WebSockets.Common;
using WebSockets.Server;
using static System.Threading.Thread;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Linq;

namespace WebSocketsCmd.Server
{
    public class DocumentSigner
    {
        public const string STRING_EMPTY = "";
        public const string STRING_PING = "ping";
        public const string STRING_ARG_SPLITTER = "#";
        public const string STRING_KEY_DA_DUOC_KICHHOAT = "Key đã được kích hoạt";

        /// <summary>
        /// Hex text that SignMessage returns unchanged when it has no input or no user agent is
        /// present.
        /// </summary>
        private readonly string defaultHex;
        /// <summary>
        /// Passed as the first argument to Utils.SignMessage, together with defaultSerialApp and
        /// the caller's data.
        /// </summary>
        private readonly string certHex;
        /// <summary>
        /// Read from the DefaultSerial app setting in both constructors;
        /// ConfigurationManager.AppSettings gives null when that key is absent.
        /// </summary>
        private readonly string defaultSerialApp;
        /// <summary>
        /// Shared by every instance. It holds serial strings of certificates used for signing, and
        /// each add checks Contains first, so a serial appears once. ClearPinCache reads it and
        /// never removes entries, so serials stay for later clear calls.
        /// </summary>
        private static List<string> ListCertificateForClear = new List<string>();

        /// <summary>
        /// Turned true only by a successful SetLicenseKey. The parameterless constructor resets it
        /// to false for all instances; the logger constructor leaves it as it is.
        /// </summary>
        public static bool IsLicenseChecked { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }

        /// <summary>
        /// Written by SetGetCertFromUsbToken. SignArrDataAdvanced forwards it to the single-serial
        /// and store lookups.
        /// </summary>
        public static bool GetCertOnlyFromToken { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// Written unchecked by SetLanguage and forwarded to the certificate lookups and to
        /// GetCertInfo.
        /// </summary>
        public static String LANGUAGE { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = "<DEFAULT_LANGUAGE>";

        /// <summary>
        /// Written by SetGetCertByPkcs11. Read by SignArrDataAdvanced and GetCertInfo.
        /// </summary>
        public static bool GetCertByPkcs11 { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// Copied onto the CertificateHandle in GetCertInfo, only on the path where no serial was
        /// given.
        /// </summary>
        public static bool ShowCertListDialog { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// Connection domains recorded after a successful SetLicenseKey, each one once.
        /// </summary>
        public static List<string> DomainLicensChecked { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; } = new List<string>();

        public static List<string> IgnoreListFiles { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

        /// <summary>
        /// Assigned only by the constructor that takes a logger, so it stays null after the
        /// parameterless one. Logging in this class goes through Utils.LOG.
        /// </summary>
        private readonly IWebSocketLogger _logger;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CreateJsonResult(int code, string baseData, string errDesc)
        {
            // Values are placed into the text as they are, with no JSON escaping. For example,
            // code 1, data "" and desc "ok" give {"code":1,"data":"","desc":"ok"}.
            var dataresult = string.Format("\"code\":{0},\"data\":\"{1}\",\"desc\":\"{2}\"", code, baseData, errDesc);
            return "{" + dataresult + "}";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc)
        {
            // Same hand-built format with an extra type field. Code -1, data "", type "PDF" and
            // desc "x" give {"code":-1,"data":"","type":"PDF","desc":"x"}.
            var dataresult = string.Format("\"code\":{0},\"data\":\"{1}\",\"type\":\"{2}\",\"desc\":\"{3}\"", code, baseData, type, errDesc);
            return "{" + dataresult + "}";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc, string serial)
        {
            // Unlike the other two overloads, this one builds a DataResponse object and serializes
            // it through JsonConverter. GetResult uses only this overload.
            var dt = new DataResponse(code, baseData, type, errDesc, serial);
            var serializer = new JsonConverter();
            var json = serializer.ConvertObjectToJsonString(dt);
            // Only drops the local reference; the returned json is already built.
            dt = null;
            return json;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetResult(int ret, byte[] output)
        {
            // Short form used by the older single-document methods; type and serial go out as
            // null.
            return GetResult(ret, output, null, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetResult(int ret, byte[] output, string type)
        {
            return GetResult(ret, output, type, null);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private string GetResult(int ret, byte[] output, string type, string serial)
        {
            // Only code 0 carries data, which is the signed output in base64. Every other code
            // sends empty data and a fixed message. Code 0 needs a non-null output, because
            // Convert.ToBase64String throws ArgumentNullException on null.
            string result = "";
            // Codes 0 to 11 and 13 have their own messages. Code 12, and any other value without a
            // case, ends in the default "Signing Error !".
            switch (ret)
            {
                case 0:
                    {
                        // The one branch that encodes output; the desc is empty on success.
                        result = CreateJsonResult(ret, Convert.ToBase64String(output), type, "", serial);
                        break;
                    }
                case 2:
                    {
                        result = CreateJsonResult(ret, "", type, "Certificate is not found", serial);
                        break;
                    }
                case 1:
                    {
                        result = CreateJsonResult(ret, "", type, "Certificate is expired or inactive at this moment.", serial);
                        break;
                    }
                case 4:
                    {
                        result = CreateJsonResult(ret, "", type, "Certificate Serial Info is invalid.", serial);
                        break;
                    }
                case 3:
                    {
                        result = CreateJsonResult(ret, "", type, "Signing progress was error, Please check your Cert Store.", serial);
                        break;
                    }

                case 5:
                    {
                        result = CreateJsonResult(ret, "", type, "Data invalid ! Please input correct format !", serial);
                        break;
                    }

                case 6:
                    {
                        result = CreateJsonResult(ret, "", type, "Certificate not allow sign xml ! Please check CMS OID 1.3.6.1.4.1.37619.1.2.1.3 to use feature !", serial);
                        break;
                    }
                case 7:
                    {
                        result = CreateJsonResult(ret, "", type, "Certificate is not allow sign hash. Please check the key usage in the certificate .", serial);
                        break;
                    }
                case 9:
                    {
                        result = CreateJsonResult(ret, "", type, "Signing error cause by invalid message ! (Check depend certificate inside the message (in signers / signerinfos) or message must not be Attached).", serial);
                        break;
                    }

                case 8:
                    {
                        // English text followed by two Vietnamese lines, joined with
                        // Environment.NewLine, so the desc holds line breaks.
                        result = CreateJsonResult(ret, "", type, "Expired certificate is not allowed to sign data. Certificate must be used at time sign." + Environment.NewLine +
                            "Sô chứng thư đã hết hạn không được phép sử dụng để ký." + Environment.NewLine +
                            "Số chứng thư phải được sử dụng tại thời điểm ký.", serial);
                        break;
                    }
                case 10:
                    {
                        // The literal \n becomes a line break inside desc. SignArrDataAdvanced can
                        // reach this neighbourhood through code 11 when no certificate is chosen.
                        result = CreateJsonResult(ret, "", type, "The certificate to sign should in ValidatePurpose list of the License or Can sign with CN certificate (user defined).\n" + "Please check License purpose.", serial);
                        break;
                    }
                case 11:
                    {
                        // Code 11 is also produced directly by SignArrDataAdvanced when the lookup
                        // returns no certificate with errorCode 0.
                        result = CreateJsonResult(ret, "", type, "Certificate To sign out or in ValidatePurpose list of the License. \n"
                       + "Can sign certficates in licenses. Licenses could check agency serial or user defined. \n" + "Please check the agency serial in License.", serial);
                        break;
                    }
                case 13:
                    {
                        result = CreateJsonResult(ret, "", type, "License Invalid or Expired. Please check your Lincense. If you are the user, AGENCY, please contact for more info.", serial);
                        break;
                    }

                default:
                    {
                        // Reached by any code without its own case, including
                        // ReturnCode.GeneralError when a caller's try block caught an exception.
                        result = CreateJsonResult(ret, "", type, "Signing Error !", serial);
                        break;
                    }
            }

            return result;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> JArrayToArray(JArray jArr)
        {
            // Casts each child to string. For example ["abc", 5, null] gives "abc", "5" and a null
            // entry. An object or array child makes the cast throw. The result is never null, so
            // callers' null checks on it never fire.
            var rs = new List<string>();
            foreach (JToken jo in jArr.Children())
            {
                rs.Add((string)jo);
            }

            return rs;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DocumentSigner(IWebSocketLogger logger)
        {
            // Sets the hex values and the configured serial, and keeps the logger. This
            // constructor does not touch IsLicenseChecked.
            defaultHex = "3082014906092a864886f70d010702a08201433082013f02010331003081c706092a864886f70d010701a081b90481b6308181020101020101320b310941735365727665723121301f060355040a0c18566965744e616d205075626c696320536563757269747931133011060355040b0c0a566f4946434120446576310b300906035504070c024844310b300906035504080c024844310b3009060355040613025641300506032b65702204201b1a0f8483ee7007cb86c374c846f37dfed99aae0edcc93429b1e7bccf8c968f31003011060355040c0c0a661703155c8187ac1ade01042b06010201064ec0e507470c056d61696c746fa0f3b605723f00b95183cc6f218632d66c06094c87c7a26c971869e56caef41";
            certHex = "050c759fa270ac7c3a8f2f66d19f0b0f5ba59204562d52bd4d0f16237313da07";
            defaultSerialApp = ConfigurationManager.AppSettings["DefaultSerial"];
            _logger = logger;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DocumentSigner()
        {
            // Same setup without a logger. It also resets the static IsLicenseChecked, which
            // changes the state seen by every other instance.
            defaultHex = "3082014906092a864886f70d010702a08201433082013f02010331003081c706092a864886f70d010701a081b90481b6308181020101020101320b310941735365727665723121301f060355040a0c18566965744e616d205075626c696320536563757269747931133011060355040b0c0a566f4946434120446576310b300906035504070c024844310b300906035504080c024844310b3009060355040613025641300506032b65702204201b1a0f8483ee7007cb86c374c846f37dfed99aae0edcc93429b1e7bccf8c968f31003011060355040c0c0a661703155c8187ac1ade01042b06010201064ec0e507470c056d61696c746fa0f3b605723f00b95183cc6f218632d66c06094c87c7a26c971869e56caef41";
            certHex = "050c759fa270ac7c3a8f2f66d19f0b0f5ba59204562d52bd4d0f16237313da07";
            defaultSerialApp = ConfigurationManager.AppSettings["DefaultSerial"];
            IsLicenseChecked = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignXML(JArray jArray)
        {
            // Element 0 is base64 XML and optional element 1 is XmlSigner options as JSON. Both
            // lines run before the try, so an empty array or bad base64 throws to the caller
            // instead of becoming a JSON error.
            var ldata = JArrayToArray(jArray);
            var xml = new Xml(Convert.FromBase64String(ldata[0]));
            byte[] output = null;
            int result = (int)ReturnCode.GeneralError;
            try
            {
                XmlSigner xmlSigner = null;
                // A present but JSON-null element arrives here as a null string and is skipped, so
                // the default certificate path is used.
                if (ldata.Count > 1 && ldata[1] != null)
                {
                    xmlSigner = JsonConvert.DeserializeObject<XmlSigner>(ldata[1]);
                }

                var certHandle = new CertificateHandle();
                X509Certificate2 cert = null;
                if (xmlSigner != null)
                {
                    // With options, the certificate is found by their CertificateSerial; without
                    // them, it comes from the Windows store.
                    cert = certHandle.GetCertificate(xmlSigner.CertificateSerial);
                }
                else
                {
                    cert = certHandle.LoadCertificateFromWindowsStore();
                }

                // Sign fills output and returns a ReturnCode value that GetResult maps to a
                // message.
                result = xml.Sign(out output, cert, xmlSigner);
                // The serial is recorded only after a successful signature, and only once.
                if (result == (int)ReturnCode.Success && !ListCertificateForClear.Contains(cert.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(cert.GetSerialNumberString());
                }

            }
            catch (Exception ex)
            {
                // The log label reads Pdf even in the XML path. After any exception, result stays
                // GeneralError.
                Utils.LOG("Pdf Sign Err ", ex.Message);
            }

            return GetResult(result, output);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignCMS(JArray jArray)
        {
            // Element 0 is base64 data. There is no try here, so decoding or lookup failures throw
            // to the caller. The certificate always comes from the Windows store.
            var ldata = JArrayToArray(jArray);
            var cms = new Cms(Convert.FromBase64String(ldata[0]));
            byte[] output;
            var cert = new CertificateHandle().LoadCertificateFromWindowsStore();
            var result = cms.Sign(out output, cert);
            // Recorded for later PIN-cache clearing only on success.
            if (result == (int)ReturnCode.Success && !ListCertificateForClear.Contains(cert.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(cert.GetSerialNumberString());
            }

            return GetResult(result, output);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignHash(JArray jArray)
        {
            // Element 0 is a base64 hash, not a whole document; it is wrapped in Cms and signed
            // with SignHash.
            var ldata = JArrayToArray(jArray);
            var cms = new Cms(Convert.FromBase64String(ldata[0]));
            byte[] output;
            var cert = new CertificateHandle().LoadCertificateFromWindowsStore();
            var result = cms.SignHash(out output, cert);
            if (result == (int)ReturnCode.Success && !ListCertificateForClear.Contains(cert.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(cert.GetSerialNumberString());
            }

            return GetResult(result, output);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignPDF(JArray jArray)
        {
            // Everything, including reading the array and decoding, sits inside the try. A bad
            // request therefore yields a GeneralError response rather than an exception.
            byte[] output = null;
            int result = (int)ReturnCode.GeneralError;
            PdfSigner pdfSigner = null;
            try
            {
                var ldata = JArrayToArray(jArray);
                var pdf = new Pdf(Convert.FromBase64String(ldata[0]));
                // Options are optional. When they are present, their CertificateSerial picks the
                // certificate in the same way as SignXML.
                if (ldata.Count > 1 && ldata[1] != null)
                {
                    pdfSigner = JsonConvert.DeserializeObject<PdfSigner>(ldata[1]);
                }

                var certHandle = new CertificateHandle();
                X509Certificate2 cert = null;
                if (pdfSigner != null)
                {
                    cert = certHandle.GetCertificate(pdfSigner.CertificateSerial);
                }
                else
                {
                    cert = certHandle.LoadCertificateFromWindowsStore();
                }

                // Output stays null unless Sign fills it. GetResult encodes it only for code 0.
                result = pdf.Sign(out output, cert, pdfSigner);

                if (result == (int)ReturnCode.Success && !ListCertificateForClear.Contains(cert.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(cert.GetSerialNumberString());
                }

            }
            catch (Exception ex)
            {
                Utils.LOG("Pdf Sign Err ", ex.Message);
            }

            return GetResult(result, output);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignPDFMultiplePages(JArray jArray)
        {
            // Here element 1 is required: with a single element, the index fails inside the try
            // and the caller gets GeneralError.
            byte[] output = null;
            int result = (int)ReturnCode.GeneralError;
            try
            {
                var ldata = JArrayToArray(jArray);
                var pdf = new Pdf(Convert.FromBase64String(ldata[0]));
                var pdfSigner = JsonConvert.DeserializeObject<PdfSigner>(ldata[1]);

                // The certificate always comes from the Windows store here, whatever serial the
                // options hold.
                var cert = new CertificateHandle().LoadCertificateFromWindowsStore();
                result = pdf.SignMultiplePages(out output, cert, pdfSigner);

                if (result == (int)ReturnCode.Success && !ListCertificateForClear.Contains(cert.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(cert.GetSerialNumberString());
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("Pdf Sign Err ", ex.Message);
            }

            return GetResult(result, output);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignOffice(JArray jArray)
        {
            // Same shape as SignCMS, with no try around decoding, lookup or signing.
            var ldata = JArrayToArray(jArray);
            var office = new Office(Convert.FromBase64String(ldata[0]));
            byte[] output;
            var cert = new CertificateHandle().LoadCertificateFromWindowsStore();
            var result = office.Sign(out output, cert);

            if (result == (int)ReturnCode.Success && !ListCertificateForClear.Contains(cert.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(cert.GetSerialNumberString());
            }

            return GetResult(result, output);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignArrData(JArray jArray)
        {
            // Element 0 is a JSON array of base64 documents as a string, 1 is the type and 2 the
            // certificate serial. Optional 3 set to "true" clears the PIN cache, and optional 4
            // holds PDF or XML options.
            var rt = new List<string>();
            var ldata = JArrayToArray(jArray);
            var signerParameters = new SignerParameters();
            signerParameters.jsArr = ldata[0];
            signerParameters.type = ldata[1];
            signerParameters.serial = ldata[2];
            var cerHandle = new CertificateHandle();
            // One certificate is looked up once and reused for every document in the batch.
            var cert = cerHandle.GetCertificate(signerParameters.serial);
            // The cache is cleared before any signing, so the first signature may need the PIN
            // again.
            if (ldata.Count > 3 && ldata[3].Equals("true"))
            {
                cerHandle.ClearPINCache(cert);
            }

            // Unlike the single-document methods, the serial is recorded before signing, whatever
            // the outcome.
            if (!ListCertificateForClear.Contains(cert.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(cert.GetSerialNumberString());
            }

            // The inner JSON text is parsed into a list of base64 strings, one per document.
            var arrStr = JArrayToArray(JsonConvert.DeserializeObject<JArray>(signerParameters.jsArr));

            // Types are matched exactly and case-sensitively. An unmatched type signs nothing and
            // the method returns an empty JSON array.
            if (signerParameters.type.Equals("PDF"))
            {
                PdfSigner pdfSigner = null;
                if (ldata.Count > 4)
                {
                    pdfSigner = JsonConvert.DeserializeObject<PdfSigner>(ldata[4]);
                }

                // Each PDF is signed inside its own try. A failing document adds a GeneralError
                // entry and the loop goes on to the next one.
                foreach (string lstr in arrStr)
                {
                    byte[] output = null;
                    var result = (int)ReturnCode.GeneralError;
                    try
                    {
                        var pdf = new Pdf(Convert.FromBase64String(lstr));
                        result = pdf.Sign(out output, cert, pdfSigner);
                    }
                    catch (Exception ex)
                    {
                        Utils.LOG("Pdf Sign Err ", ex.Message);
                    }

                    var s = GetResult(result, output);
                    rt.Add(s);
                }
            }
            else if (signerParameters.type.Equals("CMS_SHA1") || signerParameters.type.Equals("CMS_SHA256"))
            {
                foreach (string lstr in arrStr)
                {
                    // These non-PDF branches have no try, so one undecodable entry ends the whole
                    // call with an exception.
                    var cms = new Cms(Convert.FromBase64String(lstr));
                    byte[] output;
                    var result = cms.Sign(out output, cert);
                    var s = GetResult(result, output);
                    rt.Add(s);
                }
            }
            else if (signerParameters.type.Equals("CMS_XML"))
            {
                // The same options object is applied to every XML in the batch.
                XmlSigner xmlSigner = null;
                if (ldata.Count > 4)
                {
                    xmlSigner = JsonConvert.DeserializeObject<XmlSigner>(ldata[4]);
                }

                foreach (string lstr in arrStr)
                {
                    byte[] output;
                    var xml = new Xml(Convert.FromBase64String(lstr));
                    var result = xml.Sign(out output, cert, xmlSigner);
                    var s = GetResult(result, output);
                    rt.Add(s);
                }
            }
            else if (signerParameters.type.Equals("CMS_OFFICE_ODF") || signerParameters.type.Equals("CMS_OFFICE_OOXML") || signerParameters.type.Equals("CMS_OFFICE_OOXML_WITH_PACKAGE_PARTS"))
            {
                foreach (string lstr in arrStr)
                {
                    byte[] output;
                    var office = new Office(Convert.FromBase64String(lstr));
                    var result = office.Sign(out output, cert);
                    var s = GetResult(result, output);
                    rt.Add(s);
                }
            }
            else if (signerParameters.type.Equals("HASH-CMS"))
            {
                foreach (string lstr in arrStr)
                {
                    byte[] output;
                    var cms = new Cms(Convert.FromBase64String(lstr));
                    var result = cms.SignHash(out output, cert);
                    var s = GetResult(result, output);
                    rt.Add(s);
                }
            }

            // Responses keep input order. Each element is a JSON response string inside a JSON
            // array of strings.
            return new JsonConverter().ConvertObjectToJsonString(rt);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignArrDataAdvanced(JArray jArray)
        {
            // Element 0 is a JSON array of ObjData strings and element 1 holds comma-separated
            // serials, possibly empty. Element 2 set to "true" clears the PIN cache after
            // selection. Element 3 set to "true" sends the lookup through the single-serial path
            // with cache clearing.
            try
            {
                var rt = new List<string>();
                var ldata = JArrayToArray(jArray);
                var signerParameters = new SignerParameters();
                signerParameters.jsArr = ldata[0];
                signerParameters.serial = ldata[1];
                List<string> LCertificateSerial = null;
                if (!string.IsNullOrEmpty(signerParameters.serial))
                {
                    // For example "01AB,02CD" gives ["01AB","02CD"]. There is no trimming, so
                    // "01AB, 02CD" keeps the leading space on the second serial.
                    LCertificateSerial = new List<string>(signerParameters.serial.Split(new char[] { ',' }));
                }
                var cerHandle = new CertificateHandle();
                X509Certificate2 cert = null;
                int errorCode = 0;
                bool clearpincache = false;
                // With fewer than four elements, clearpincache stays false.
                if (ldata.Count > 3 && ldata[3].Equals("true"))
                {
                    clearpincache = true;
                }
                // Without the clear flag, the whole serial list goes to GetCertificate. Otherwise
                // only the first serial is used, along with the token and PKCS#11 settings. With
                // no serials at all, the certificate comes from the Windows store.
                if (!clearpincache && LCertificateSerial != null)
                {
                    cert = cerHandle.GetCertificate(LCertificateSerial, out errorCode, LANGUAGE);
                }
                else
                {
                    if (LCertificateSerial != null)
                        cert = cerHandle.GetCertificate(LCertificateSerial[0], ref errorCode, LANGUAGE, GetCertOnlyFromToken, GetCertByPkcs11, clearpincache);
                    else
                        cert = cerHandle.LoadCertificateFromWindowsStore(out errorCode, LANGUAGE, GetCertOnlyFromToken, GetCertByPkcs11);
                }

                // If no certificate is found, the response holds one entry. errorCode 0 maps to
                // code 11 and any other value to CertificateNotFound. signerParameters.type is
                // never set in this method, so the entry carries SignerParameters' default type.
                if (cert == null)
                {
                    string resultNull;
                    if (errorCode == 0)
                    {
                        resultNull = GetResult(11, null, signerParameters.type);
                    }
                    else
                    {
                        resultNull = GetResult((int)ReturnCode.CertificateNotFound, null, signerParameters.type);
                    }

                    rt.Add(resultNull);
                    return new JsonConverter().ConvertObjectToJsonString(rt);
                }
                // This clear runs after a certificate is chosen and is separate from element 3,
                // which only steers the lookup.
                if (ldata.Count > 2 && ldata[2].Equals("true"))
                {
                    cerHandle.ClearPINCache(cert);
                }

                // Each entry is itself JSON with type, data and optional sigOptions, parsed per
                // item below.
                var arrStr = new JsonConverter().ConvertStringToObject<List<string>>(signerParameters.jsArr);
                // Holds the code of the most recently handled item. It starts at 0, so the break
                // check below cannot fire before the first item.
                int result = 0;
                foreach (var lstrdata in arrStr)
                {
                    // Once an item returns 11, the remaining items are skipped and get no entry.
                    // For example, with three items where the second returns 11, the response has
                    // two entries.
                    if (result == 11) break;
                    // A type that matches no branch adds no entry and leaves result unchanged.
                    var objData = new JsonConverter().ConvertStringToObject<ObjData>(lstrdata);
                    if (objData.type.Equals("PDF"))
                    {
                        PdfSigner pdfSigner = null;
                        if (objData.sigOptions != null)
                        {
                            pdfSigner = new JsonConverter().ConvertStringToObject<PdfSigner>(objData.sigOptions);
                        }

                        byte[] output = null;
                        string serial = null;
                        var lresult = (int)ReturnCode.GeneralError;

                        try
                        {
                            var pdf = new Pdf(Convert.FromBase64String(objData.data));
                            // The certificate is fetched again by the chosen serial for each item.
                            // The serial reported is taken from that fresh copy.
                            X509Certificate2 certtemp = cerHandle.GetCertificate(cert.GetSerialNumberString());
                            serial = certtemp.GetSerialNumberString();
                            lresult = pdf.Sign(out output, certtemp, pdfSigner);
                            certtemp = null;
                        }
                        catch (Exception ex)
                        {
                            Utils.LOG("Pdf Sign Err ", ex.Message);
                        }

                        // If an exception came before the lookup, serial is null and lresult is
                        // GeneralError.
                        var s = GetResult(lresult, output, objData.type, serial);
                        rt.Add(s);
                        s = null;
                        // Each branch overwrites result, so only the latest item's code counts
                        // afterwards.
                        result = lresult;
                    }
                    else if (objData.type.Equals("CMS_SHA1") || objData.type.Equals("CMS_SHA256"))
                    {
                        var cms = new Cms(Convert.FromBase64String(objData.data));
                        byte[] output;

                        //Handle setting DigestAlgorithm for cms
                        DataSigner dataSigner = new DataSigner();
                        if (objData.sigOptions != null)
                        {
                            dataSigner = new JsonConverter().ConvertStringToObject<DataSigner>(objData.sigOptions);
                        }
                        // This and the other non-PDF branches have no inner try. An exception here
                        // jumps to the outer catch and discards every entry built so far.
                        X509Certificate2 certtemp = cerHandle.GetCertificate(cert.GetSerialNumberString());
                        if (dataSigner != null && !String.IsNullOrEmpty(dataSigner.DigestAlgorithm))
                        {
                            cms.DigestAlgorithm = dataSigner.DigestAlgorithm;
                        }
                        var lresult = cms.Sign(out output, certtemp);
                        var s = GetResult(lresult, output, objData.type, certtemp.GetSerialNumberString());
                        certtemp = null;
                        rt.Add(s);
                        result = lresult;
                    }
                    else if (objData.type.Equals("CMS_XML"))
                    {
                        // Options are deserialized per item, so each XML can carry its own
                        // settings.
                        var xml = new Xml(Convert.FromBase64String(objData.data));
                        XmlSigner xmlSigner = null;
                        if (objData.sigOptions != null)
                        {
                            xmlSigner = new JsonConverter().ConvertStringToObject<XmlSigner>(objData.sigOptions);
                        }

                        byte[] output;
                        X509Certificate2 certtemp = cerHandle.GetCertificate(cert.GetSerialNumberString());
                        var lresult = xml.Sign(out output, certtemp, xmlSigner);
                        var s = GetResult(lresult, output, objData.type, certtemp.GetSerialNumberString());
                        certtemp = null;
                        rt.Add(s);
                        result = lresult;
                    }
                    else if (objData.type.Equals("CMS_OFFICE_ODF") || objData.type.Equals("CMS_OFFICE_OOXML") || objData.type.Equals("CMS_OFFICE_OOXML_WITH_PACKAGE_PARTS"))
                    {
                        var office = new Office(Convert.FromBase64String(objData.data));
                        byte[] output;
                        // Same digest handling as the CMS branch, applied to the office signer.
                        DataSigner dataSigner = new DataSigner();
                        if (objData.sigOptions != null)
                        {
                            dataSigner = new JsonConverter().ConvertStringToObject<DataSigner>(objData.sigOptions);
                        }
                        X509Certificate2 certtemp = cerHandle.GetCertificate(cert.GetSerialNumberString());

                        if (dataSigner != null && !String.IsNullOrEmpty(dataSigner.DigestAlgorithm))
                        {
                            office.DigestAlgorithm = dataSigner.DigestAlgorithm;
                        }

                        var lresult = office.Sign(out output, certtemp);
                        var s = GetResult(lresult, output, objData.type, certtemp.GetSerialNumberString());
                        certtemp = null;
                        rt.Add(s);
                        result = lresult;
                    }
                    else if (objData.type.Equals("HASH-CMS"))
                    {
                        // data is a base64 hash, signed directly with SignHash.
                        var cms = new Cms(Convert.FromBase64String(objData.data));
                        byte[] output;
                        X509Certificate2 certtemp = cerHandle.GetCertificate(cert.GetSerialNumberString());
                        var lresult = cms.SignHash(out output, certtemp);
                        var s = GetResult(lresult, output, objData.type, certtemp.GetSerialNumberString());
                        certtemp = null;
                        rt.Add(s);
                        result = lresult;
                    }
                    else if (objData.type.Equals("verifyifcms"))
                    {
                        var result_CMS = (int)ReturnCode.GeneralError;
                        byte[] dataHash = null;
                        try
                        {
                            //Compute hash for uploaded data
                            SHA1 sha1 = new SHA1Managed();
                            // Decoding or hashing failures are caught locally, so the batch goes
                            // on.
                            dataHash = sha1.ComputeHash(Convert.FromBase64String(objData.data));
                        }
                        catch (Exception ex)
                        {
                            // A failure to decode becomes ReturnCode.Cancel rather than
                            // GeneralError, and no signing is tried.
                            result_CMS = (int)ReturnCode.Cancel;
                            Utils.LOG("DocumentSigner.SignArrDataAdvanced.CmsCompute Hash Err ", ex.Message);
                        }

                        byte[] output = null;
                        string serial = null;
                        // Signing happens only when a digest exists; otherwise output and serial
                        // stay null.
                        if (dataHash != null)
                        {
                            var cms = new Cms(dataHash);
                            X509Certificate2 certtemp = cerHandle.GetCertificate(cert.GetSerialNumberString());
                            result_CMS = cms.SignHash(out output, certtemp);
                            serial = certtemp.GetSerialNumberString();
                            certtemp = null;
                        }

                        var s = GetResult(result_CMS, output, objData.type, serial);
                        rt.Add(s);
                        result = result_CMS;
                    }
                }


                // Only the last handled item's code decides recording. For example, a success
                // followed by a failure leaves the serial unrecorded.
                if (result == (int)ReturnCode.Success && !ListCertificateForClear.Contains(cert.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(cert.GetSerialNumberString());
                }

                return new JsonConverter().ConvertObjectToJsonString(rt);
            }
            catch (Exception ex)
            {
                // Any exception, whether from a missing index, bad JSON or a signer, ends here
                // with only this log line.
                Utils.LOG("DocumentSigner.SignArrDataAdvanced Err ", ex.Message);
            }

            var rs = new List<string>();
            // The fallback response is a one-element array holding a GeneralError entry with an
            // empty type. It is serialized with JsonConvert instead of JsonConverter.
            var error = GetResult((int)ReturnCode.GeneralError, null, "");
            rs.Add(error);
            return JsonConvert.SerializeObject(rs);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Base64Encode(byte[] plainText)
        {
            // Null passes through as null rather than throwing.
            if (plainText == null)
            {
                return null;
            }

            return Convert.ToBase64String(plainText);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Base64Decode(string base64EncodedData)
        {
            // Null gives null. Otherwise the bytes are read as UTF-8 text, and malformed base64
            // throws FormatException.
            if (base64EncodedData == null)
            {
                return null;
            }
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
            return Encoding.UTF8.GetString(base64EncodedBytes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected static bool IsFileLocked(FileInfo file)
        {
            // Tests for a lock by trying to open the file for reading with FileShare.None.
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (IOException)
            {
                // Only IOException counts as locked. Other exceptions, such as access denial,
                // reach the caller.
                return true;
            }
            finally
            {
                // The finally closes the stream that opened successfully, so the probe itself
                // leaves no handle behind.
                if (stream != null)
                    stream.Close();
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ChooseFile()
        {
            // Returns the empty string when the dialog is cancelled or an error is caught here.
            // Otherwise it returns a PluginFileInfo JSON with the path and either base64 content
            // or an error code.
            var result = "";
            try
            {
                // Multiselect is enabled, but only FileName, the first selected file, is read
                // below.
                var openFileDialog1 = new OpenFileDialog();
                openFileDialog1.FilterIndex = 1;
                openFileDialog1.Multiselect = true;
                // The list only ever holds this one thread; the loop below joins it.
                var Listthread = new List<Thread>();
                // Windows Forms dialogs need an STA thread, so the dialog runs on its own thread
                // whose apartment is set before Start.
                var thread = new Thread(param =>
                {
                    // A minimized top-most owner form makes the dialog open above other windows.
                    // It is disposed as soon as the dialog closes.
                    var owner = new Form()
                    {
                        TopMost = true,
                        WindowState = FormWindowState.Minimized
                    };
                    DialogResult dialogResult = openFileDialog1.ShowDialog(owner);
                    owner.Dispose();
                    if (DialogResult.OK == dialogResult)
                    {
                        PluginFileInfo pfileInfo = null;
                        // A null result leads on to the lock probe, so the response can tell a
                        // locked file apart from an unknown read failure.
                        var fileData = FileUtils.ReadFileToByte(openFileDialog1.FileName);
                        var base64data = "";
                        if (fileData != null)
                        {
                            base64data = Convert.ToBase64String(fileData);
                            pfileInfo = new PluginFileInfo { path = openFileDialog1.FileName, base64 = base64data };
                        }
                        else if (IsFileLocked(new FileInfo(openFileDialog1.FileName)))
                        {
                            pfileInfo = new PluginFileInfo { path = openFileDialog1.FileName, error = (int)FileError.locked };
                        }
                        else
                        {
                            pfileInfo = new PluginFileInfo { path = openFileDialog1.FileName, error = (int)FileError.unkFile };
                        }
                        fileData = null;
                        // The byte array can be large, so the reference is dropped and a
                        // collection is forced before serializing.
                        GC.Collect();
                        // result is written on the dialog thread and read after Join, which makes
                        // the write visible to the calling thread.
                        result = new JsonConverter().ConvertObjectToJsonString(pfileInfo);
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Listthread.Add(thread);
                foreach (Thread t in Listthread)
                {
                    // Blocks the caller until the dialog closes.
                    t.Join();
                }
                openFileDialog1.Dispose();

            }
            catch (Exception ex)
            {
                // This catch covers only the calling thread; code inside the lambda runs on the
                // dialog thread.
                Utils.LOG("Choose File Err ", ex.Message);
            }

            return result;

        }

        //========================= For SET License key ===================================================================
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SetLicenseKey(JArray jArray)
        {
            // Element 0 is the license key. The null check never fires because JArrayToArray
            // always returns a list, but an empty array is rejected here.
            var ldata = JArrayToArray(jArray);
            if (ldata == null || ldata.Count < 1)
            {
                return CreateJsonResult(-1, "", "Input Must be String");
            }

            string mssgBack;
            // mssgBack is returned as desc on both failure and success.
            var result = LicenseKey.SetLicenseKey(ldata[0], out mssgBack);
            if (!result)
            {
                return CreateJsonResult(-1, "", mssgBack);
            }

            // Settings change only after the key is accepted, so a failed call leaves
            // IsLicenseChecked and the domain list untouched.
            IsLicenseChecked = true;

            // The current connection's domain is recorded once; a null domain is skipped.
            var domain = ConnectionDetails.domainConnect;
            if (domain != null && !DomainLicensChecked.Contains(domain))
            {
                DomainLicensChecked.Add(domain);
            }


            // Success here is code 1, while signing responses use 0 for success.
            return CreateJsonResult(1, "", mssgBack);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SignMessage(JArray jArray)
        {
            // With no data or no user agent, the raw hex string is returned, not a JSON response.
            var ldata = JArrayToArray(jArray);
            if (ldata == null || ldata.Count < 1 || !ConnectionDetails.UserAgentExists)
            {
                Utils.LOG("DocumentSigner.SignMessage", "SignMessage Se From Default");
                return defaultHex;
            }

            var data = ldata[0];
            // The caller's element 0 is passed through with the hex value and configured serial;
            // the result of Utils.SignMessage is returned as is.
            var csignmsg = Utils.SignMessage(certHex, defaultSerialApp, data);
            return csignmsg;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        private string StringToHex(string hexstring)
        {
            // Each character's code is written as uppercase hex with no padding. For example "A\n"
            // gives "41" then "A", making "41A", so the output cannot be split back into
            // characters.
            var sb = new StringBuilder();
            foreach (char t in hexstring)
            {
                sb.Append(Convert.ToInt32(t).ToString("X"));
            }

            return sb.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ValidateCertificate(JArray jArray)
        {
            try
            {
                // Elements 0 to 2 go straight to CertificateHandle.ValidateCertificate. A missing
                // element or any exception is logged and returns 1.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.ValidateCertificate(ldata[0], ldata[1], ldata[2]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.ValidateCertificate Err ", ex.Message);
            }

            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ValidateCertificateBase64(JArray jArray)
        {
            try
            {
                // Base64 form of the check above: the same three elements, with 1 on exception.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.ValidateCertificateBase64(ldata[0], ldata[1], ldata[2]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.ValidateCertificateBase64 Err ", ex.Message);
            }

            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckValidTime(JArray jArray)
        {
            try
            {
                // Takes two elements. The state comes from CertificateHandle, and an exception
                // returns 1.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.CheckValidTime(ldata[0], ldata[1]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.CheckValidTime Err ", ex.Message);
            }

            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckValidTimeBase64(JArray jArray)
        {
            try
            {
                // Base64 counterpart of CheckValidTime, with the same fallback of 1.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.CheckValidTimeBase64(ldata[0], ldata[1]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.CheckValidTimeBase64 Err ", ex.Message);
            }
            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckOCSP(JArray jArray)
        {
            try
            {
                // Three elements are forwarded to the OCSP check; an exception returns 1.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.CheckOCSP(ldata[0], ldata[1], ldata[2]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.CheckOCSP Err ", ex.Message);
            }
            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckOCSPBase64(JArray jArray)
        {
            try
            {
                // Base64 counterpart of CheckOCSP, with the same fallback of 1.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.CheckOCSPBase64(ldata[0], ldata[1], ldata[2]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.CheckOCSPBase64 Err ", ex.Message);
            }
            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckCRL(JArray jArray)
        {
            try
            {
                // Four elements are forwarded to the CRL check, so a shorter array fails inside
                // the try and returns 1.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.CheckCRL(ldata[0], ldata[1], ldata[2], ldata[3]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.CheckCRL Err ", ex.Message);
            }
            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckCRLBase64(JArray jArray)
        {
            try
            {
                // Base64 counterpart of CheckCRL, with the same four-element requirement.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                int state = certhandle.CheckCRLBase64(ldata[0], ldata[1], ldata[2], ldata[3]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.CheckCRLBase64 Err ", ex.Message);
            }
            return 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int ShowCertificateViewer(JArray jArray)
        {
            try
            {
                var ldata = JArrayToArray(jArray);
                // An empty array or an exception returns 0, which differs from the validators'
                // fallback of 1.
                if (ldata.Count > 0)
                {
                    return CertificateHandle.ShowCertificateViewer(ldata[0]);
                }
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.ShowCertificateViewer Err ", ex.Message);
            }
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SetLanguage(JArray jArray)
        {
            // Any string is accepted as the language without checks. An empty array returns -1.
            var ldata = JArrayToArray(jArray);
            if (ldata == null || ldata.Count < 1)
            {
                return CreateJsonResult(-1, "", "Input Must be String");
            }
            LANGUAGE = ldata[0];
            return CreateJsonResult(1, "", "Set Language Success !");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SetGetCertFromUsbToken(JArray jArray)
        {
            // The flag becomes true only for the exact string "true"; any other value sets it
            // false. An empty array returns -1 and leaves the setting unchanged.
            var ldata = JArrayToArray(jArray);
            var flags = false;
            if (ldata != null && ldata.Count > 0)
            {
                if (ldata[0].Equals("true"))
                {
                    flags = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Input Must be String");
            }
            GetCertOnlyFromToken = flags;

            return CreateJsonResult(1, "", "Set Token Cert Use Only is Success ! ");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SetGetCertByPkcs11(JArray jArray)
        {
            // Same parsing as SetGetCertFromUsbToken; it even returns the same success message.
            var ldata = JArrayToArray(jArray);
            var flags = false;
            if (ldata != null && ldata.Count > 0)
            {
                if (ldata[0].Equals("true"))
                {
                    flags = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Input Must be String");
            }
            GetCertByPkcs11 = flags;

            return CreateJsonResult(1, "", "Set Token Cert Use Only is Success ! ");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string SetShowCertListDialog(JArray jArray)
        {
            // Same "true"-only parsing; the value is applied in GetCertInfo when no serial is
            // given.
            var ldata = JArrayToArray(jArray);
            var flags = false;
            if (ldata != null && ldata.Count > 0)
            {
                if (ldata[0].Equals("true"))
                {
                    flags = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Input Must be String");
            }
            ShowCertListDialog = flags;

            return CreateJsonResult(1, "", "Set Show Certs List is Success !");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckToken()
        {
            try
            {
                // A fresh token object is created per call with a null argument. Any exception is
                // logged and returns -1.
                var token = new Pkcs11CryptoToken(null);
                return token.CheckToken();
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.CheckToken Err ", ex.Message);

            }

            return -1;
        }

        //========================= For GET Cert Info by Serial===================================================================
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCertInfo(JArray jArray)
        {
            // Element 0 set to "true" sets the flag passed to GetCertInfo. Optional element 1 is a
            // serial.
            var ldata = JArrayToArray(jArray);
            var flags = false;
            string serial = null;
            if (ldata != null && ldata.Count > 0)
            {
                if (ldata[0].Equals("true"))
                {
                    flags = true;
                }
            }

            try
            {
                // A missing element 1 throws here and is swallowed, leaving serial null.
                serial = ldata[1];
            }
            catch { }
            var certHandle = new CertificateHandle();
            // With no serial, the lookup uses the language, the flag and the PKCS#11 setting, plus
            // the dialog setting copied onto the handle.
            if (string.IsNullOrEmpty(serial))
            {
                certHandle.ShowCertListDialog = ShowCertListDialog;
                return certHandle.GetCertInfo(LANGUAGE, flags, GetCertByPkcs11);
            }

            // With a serial, only that certificate's info is returned, and the other settings are
            // not used.
            return certHandle.GetCertInfoBySerial(serial);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetCertInfoAdvanced()
        {
            // No input or settings are involved; the handle produces the whole result.
            var certHandle = new CertificateHandle();
            return certHandle.GetCertInfoAdvanced();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string ClearPinCache(JArray jArray)
        {
            // Element 0 is a delay in whole seconds. 0 clears at once, a positive value clears
            // later on a background thread, and a negative value returns -1.
            var ldata = JArrayToArray(jArray);
            if (ldata != null && ldata.Count > 0)
            {
                try
                {
                    // Non-numeric text throws FormatException, which the catch below turns into
                    // the integer-format error. A number beyond int range throws
                    // OverflowException, which that catch does not handle.
                    var time = int.Parse(ldata[0]);
                    if (time == 0)
                    {
                        var certHandle = new CertificateHandle();
                        Utils.LOG("DocumentSigner.ClearPinCache", "Clear PIN ALL Certificate Used");
                        // ToArray iterates over a snapshot, so serials added during the loop do
                        // not disturb it.
                        foreach (String serial in ListCertificateForClear.ToArray())
                        {
                            X509Certificate2 cert = certHandle.GetCertificateBySerial(serial);
                            certHandle.ClearPINCache(cert);
                            cert = null;
                        }
                    }
                    else if (time > 0)
                    {
                        // The delayed clear uses the list as it stands when the timer ends, so
                        // serials added during the wait are included.
                        var thread = new Thread(param =>
                        {
                            // A background thread does not keep the process alive, so a pending
                            // clear is dropped if the process exits first.
                            CurrentThread.IsBackground = true;
                            // Seconds become milliseconds; for example, 30 waits 30000 ms.
                            Sleep(time * 1000);
                            var certHandle = new CertificateHandle();

                            Utils.LOG("DocumentSigner.ClearPinCache", "Clear PIN ALL Certificate Used");
                            foreach (String serial in ListCertificateForClear.ToArray())
                            {
                                X509Certificate2 cert = certHandle.GetCertificateBySerial(serial);
                                certHandle.ClearPINCache(cert);
                                cert = null;
                            }
                        });
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                    }
                    else
                    {
                        return CreateJsonResult(-1, "", "Param Must be greater or equal 0 (in Second) .");
                    }

                    // Returned at once for both positive and zero delays; with a delay, success is
                    // reported before any cache is cleared.
                    return CreateJsonResult(1, "", "Reset PIN Cache Pkcs11-Token Success !");
                }
                catch (FormatException e)
                {
                    Utils.LOG("DocumentSigner.ClearPinCache", e.Message);
                }
            }

            return CreateJsonResult(-1, "", "Param Must be greater or equal 0 (in Second) . Format Time input is Integer only");

        }

        //Get tất cả certificates trên Token hoặc StoreSystem.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetAllCertificates()
        {
            // Builds one info JSON per certificate, found by its SerialNumber, and returns them as
            // a JSON array of strings.
            CertificateHandle certificateHandle = new CertificateHandle();
            List<X509Certificate2> lstCerts = certificateHandle.GetAllCertificates();
            List<string> lstObj = new List<string>();
            foreach (X509Certificate2 cert in lstCerts)
            {
                string json = certificateHandle.GetCertInfoBySerial(cert.SerialNumber);
                lstObj.Add(json);
            }
            return JsonConvert.SerializeObject(lstObj);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int SetIssuerCert(JArray jArray)
        {
            try
            {
                // Element 0 is passed to SetIssuerCertToFile. A missing element or any exception
                // returns 0.
                var ldata = JArrayToArray(jArray);
                var certhandle = new CertificateHandle();
                var state = certhandle.SetIssuerCertToFile(ldata[0]);
                return state;
            }
            catch (Exception ex)
            {
                Utils.LOG("DocumentSigner.SetIssuerCert Err ", ex.Message);
            }

            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetAllCertificatesBase64()
        {
            // Same list as GetAllCertificates, but the JSON array is UTF-8 encoded and returned as
            // base64.
            CertificateHandle certificateHandle = new CertificateHandle();
            List<X509Certificate2> lstCerts = certificateHandle.GetAllCertificates();
            List<string> lstObj = new List<string>();
            foreach (X509Certificate2 cert in lstCerts)
            {
                string json = certificateHandle.GetCertInfoBySerial(cert.SerialNumber);
                lstObj.Add(json);
            }
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(lstObj)));
        }

    }
}
