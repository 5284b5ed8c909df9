/*
 * Exposes document signing, certificate checks and session settings as methods that each take a
 * JSON array of string parameters and return a JSON string or an integer code. A signing request
 * flows through JArrayToArray, then base64 decoding of the payload. A certificate is then chosen
 * by serial, from the Windows store, or through CertificateHandle using the static language and
 * token flags. A format-specific Sign or SignHash call follows, and GetResult turns its integer
 * code into a JSON reply. All instances share static state. This covers the language, the token
 * and PKCS#11 flags, the license flag and its domain list, and ListCertificateForClear, which
 * successful signing calls fill and ClearPinCache later walks. The setters therefore change the
 * behaviour of every later call, not just one instance.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Common;
using PrivoRio.Signatures;


namespace WebSocketsCmd.Server
{
    /// <summary>
    /// Holds three fixed strings per instance, set in the constructor, while every setting and list
    /// below is static and so shared by all instances and kept for the life of the process.
    /// </summary>
    public class DocumentSigner
    {
        /// <summary>
        /// Returned unchanged by SignMessage when the request carries no parameters; it is assigned
        /// only in the constructor.
        /// </summary>
        private readonly string defaultHex; // data  return if an error occurred    
        /// <summary>
        /// Passed as the first argument to Utils.SignMessage on every non-empty SignMessage call.
        /// </summary>
        private readonly string certHex; // certificate number
        /// <summary>
        /// Passed with certHex to Utils.SignMessage; like the other two readonly fields it cannot
        /// change after construction.
        /// </summary>
        private readonly string defaultSerialApp; // default serial application of APP

        //license key
        private static bool isLicenseChecked = false;

        /// <summary>
        /// Forwarded to CertificateHandle in SignArrDataAdvanced and GetCertInfo; SetLanguage
        /// stores whatever string it receives without checking it against "en" or "vi".
        /// </summary>
        private static string language = "en"; // select language field
        /// <summary>
        /// Read by SignArrDataAdvanced when it loads a certificate through the serial path or the
        /// Windows-store path; changed only through SetGetCertFromUsbToken.
        /// </summary>
        private static bool getCertOnlyFromToken = false; // get certificate only from token
        /// <summary>
        /// Read by SignArrDataAdvanced and GetCertInfo; changed only through SetGetCertByPkcs11.
        /// </summary>
        private static bool getCertByPkcs11 = false; // get certificate from token by Pkcs11
        /// <summary>
        /// Written by SetShowCertListDialog and exposed through ShowCertListDialog; no signing
        /// method here reads it.
        /// </summary>
        private static bool showCertListDialog = false; // get certificate from selection dialog

        // list of serial numbers of certificates for clearing
        private static List<string> ListCertificateForClear = new List<string>();

        // list of domains which have had the license key verified
        private static List<string> domainLicensChecked = new List<string>();

        #region Bien
        // whether the license key has been checked
        public static bool IsLicenseChecked
        {
            get { return isLicenseChecked; }
            // The private setter means only SetLicenseKey inside this class can raise the flag.
            private set { isLicenseChecked = value; }
        }
        // the language field
        public static string LANGUAGE
        {
            get { return language; }
            // Any caller may assign this directly, bypassing SetLanguage and its empty-input
            // check.
            set { language = value; }
        }
        // get certificate only from token
        public static bool GetCertOnlyFromToken
        {
            get { return getCertOnlyFromToken; }
            set { getCertOnlyFromToken = value; }
        }
        // get certificate from token by Pkcs11
        public static bool GetCertByPkcs11
        {
            get { return getCertByPkcs11; }
            set { getCertByPkcs11 = value; }
        }
        // get certificate from selection dialog
        public static bool ShowCertListDialog
        {
            get { return showCertListDialog; }
            set { showCertListDialog = value; }
        }


        // list of domains which have had the license key verified
        public static List<string> DomainLicensChecked
        {
            get { return domainLicensChecked; }
            private set { domainLicensChecked = value; }
        }
        #endregion
        /// <summary>
        /// Builds the JSON text by string.Format with no escaping, so baseData and errDesc must not
        /// contain quotes or backslashes if the reply is to stay valid JSON; for example (1, "",
        /// "ok") yields ` {"code": 1,"data": "","errorDesc": "ok" }`.
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string errDesc)
        {
            string json = string.Format("\"code\": {0},\"data\": \"{1}\",\"errorDesc\": \"{2}\"", code, baseData, errDesc);
            return " {" + json + " }";
        }
        /// <summary>
        /// Same hand-built format as the three-argument overload, with a "type" member placed
        /// between "data" and "errorDesc".
        /// </summary>
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc)
        {
            string json = string.Format("\"code\": {0},\"data\": \"{1}\",\"type\": \"{2}\",\"errorDesc\": \"{3}\"", code, baseData, type, errDesc);
            return " {" + json + " }";
        }

        // Them thuoc tinh serial vao json tra ket qua
        public static string CreateJsonResult(int code, string baseData, string type, string errDesc, string serial)
        {
            DataResponse output = new DataResponse(code, baseData, type, errDesc, serial);
            string result = JsonConvert.SerializeObject(output);
            return result;
        }

        /// <summary>
        /// Passes null for both type and serial, so signing methods that use this overload report
        /// neither in their reply.
        /// </summary>
        private string GetResult(int ret, byte[] output)
        {
            return GetResult(ret, output, null, null);
        }
        /// <summary>
        /// Passes null for the serial; SignArrDataAdvanced uses this overload when no certificate
        /// could be chosen.
        /// </summary>
        private string GetResult(int ret, byte[] output, string type)
        {
            return GetResult(ret, output, type, null);
        }
        /// <summary>
        /// Translates a signing return code into a reply, and only code 0 carries data: the output
        /// bytes base64-encoded, or null if output is null. Codes 1 to 11 each get a fixed message,
        /// and any other value, such as -1 or 12, falls to the default message.
        /// </summary>
        private string GetResult(int ret, byte[] output, string type, string serial)
        {
            string result = "";
            switch (ret)
            {
                case 0:
                    result = CreateJsonResult(ret, Base64Encode(output), type, "", serial);
                    break;
                case 2:
                    result = CreateJsonResult(ret, "", type, "Certificate is not found!", serial);
                    break;
                case 1:
                    result = CreateJsonResult(ret, "", type, "Path error!", serial);
                    break;
                case 4:
                    result = CreateJsonResult(ret, "", type, "Path does not contain signature block!", serial);
                    break;
                case 3:
                    result = CreateJsonResult(ret, "", type, "Error occurred when signing document!", serial);
                    break;
                case 5:
                    result = CreateJsonResult(ret, "", type, "Error occurred when signing document hash value!", serial);
                    break;
                case 6:
                    result = CreateJsonResult(ret, "", type, "Document already signed by signers specified, cann't sign again!", serial);
                    break;
                case 7:
                    result = CreateJsonResult(ret, "", type, "The number of digital signature overhead table of content of the document preserves more than the number of digital signature in the document!", serial);
                    break;
                case 9:
                    result = CreateJsonResult(ret, "", type, "The number of digital signature fields in the document exceeded the allowable number in the license contract.", serial);
                    break;
                case 8:
                    result = CreateJsonResult(ret, "", type, "The number of pages of the document is more than the allowable number in the license contract.", serial);
                    break;
                case 10:
                    result = CreateJsonResult(ret, "", type, "The certificate has expired.", serial);
                    break;
                case 11:
                    result = CreateJsonResult(ret, "", type, "App did not get the certificate or you did not select any certificate!", serial);
                    break;
                default:
                    result = CreateJsonResult(ret, "", type, "An error occurred in the middle of the first direction!", serial);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Casts each child token to string in array order; a JSON null child becomes a null entry,
        /// and the cast throws for a nested array or object, so callers expect a flat array of
        /// scalars.
        /// </summary>
        private static List<string> JArrayToArray(JArray jArr)
        {
            List<string> list = new List<string>();
            foreach (var json in jArr.Children())
            {
                list.Add((string)json);
            }
            return list;
        }

        /// <summary>
        /// Fills the three readonly fields and, only when the VERSION app setting exists, copies it
        /// into the shared Main.VERSION value. Without that setting the existing Main.VERSION is
        /// left as it was.
        /// </summary>
        public DocumentSigner()
        {
            defaultHex = "3054303230300A0B2B06010401008AF6110100010281800029D151A471436D55F81C7079ACDE1585C06FC03E3FB2FA9F031F708B2BCD70E84AB4ADE40F8CFD2C33C519D5E32A3947F48B73F891F9C0DE279669682C4EE2A9B252E4076A668DB175409D576ADC236F9A49493890C181C4BD42A736C8406B8367FE70200CEEB29309CC294B9383C2596B481A88BD12BF9E520A9448ED9";
            certHex = "308203EE308202D6A00302010202066C6252375996300D06092A864886F70D01010B0500305E310B30090603550406130256543123302106035504030C1A566E50542D434120437573746F6D65722053756220434131173015060355040B0C0E4864736F6C7574696F6E732054455354310F300D060355040A0C0656696E50544E301E170D3136303631353037333135355A170D3138303631353037333135355A305E310B30090603550406130256543123302106035504030C1A566E50542D434120437573746F6D65722053756220434131173015060355040B0C0E4864736F6C7574696F6E732054455354310F300D060355040A0C0656696E50544E30819F300D06092A864886F70D010101050003818D00308189028181008B6200BFCC350C248C2046E975E1D5F533213A605B4B2D2E3D402D85ECEBEB683E0C45A3BA8E05BE3B15D0AB060F0ED656094ABBC81E4767475F0562F050DB0552B525AC0A58B59C1BBE9F55FBDC2674A54139F49D56F270C74CBE51C096C6B3D359D3A015E189C4639529F3160A08C23585581C1EB8F67E370D2E68B958380D0203010001A38193308190300F0603551D130101FF040530030100303E0603551D1F043730353033A031A02F862D687474703A2F2F3131392E323437233230392E31383530352D3138353035353B2F63726C2E63726C300E0603551D0F0101FF04040302038030130603551D250102FF04093007060558520000010400300D06092A864886F70D01010B0500038202010046DB50C3953B0F2314A263A2D6CD24C5D19A84514FC7ADDF768B7318090D2B225C7F58CC0E3B7B97D514E2C894B476C42E46B6D69948321E3E3B182F03B44C3361CB069A7E92F2BE3B2E3CC421C1E2D5CE04F8BF108FB3FE212770E99B6509896C81A93EA4F8C0AB522ACCA9B0A2BFF9F2F091F58EEB6569E142292A0F6049059D33D34613A71F06E3D3939B3B669DDB39324B93BCC7A47B7F4C6E07F56BA5EB1273344FF745972CD95D34E58634F9D18B4C0BDB49EC4100D07FE8F143C65CD8962B4B69D965547CF69940467D06E9DEFE3D34EA791099F0F2FBF71B6D4E9CFE919243133A9039A379DA619F327CCFC82A7B4519CC93BB08E058319B7E6FAC33102E2E117AC34069F34C3F4E5E00E9B08EE7E11C17960A2A90E75B24638F9E1B180169EDCA931D57C6F34CD37019D4D3EC9051B78882F123E89FF2DC420D6A766878F64FF9B0AD56663DC8645083E7E00FF29F5CF60FB0FF4E1B612926BF6E6AA0BF868A8F785C6D511F1020FA71F1410A5A0785639F59C45587C331395FF1579C3F71219979186BF6D0E6B982B735990EE58E44FFE32B3BF87C1821008C3BA11AE361AE2D9A8F9719F3A5465FCB98B47125EF7A5F0B2B4C4FB01DFFF8DB60DE4933FAA3342E0DBF28CEE624D894D396F47E14688EBF0488CE7E52440F80C414BF414B1A0B7D5D0A51B4C409308E9426CB676D0F7BD8E567F23235";
            defaultSerialApp = "068BDDF491627B6700401A8F38F309BE5D81CB1F0007";
            if (System.Configuration.ConfigurationManager.AppSettings["VERSION"] != null)
            {
                InternetExplorerModule.Main.VERSION = System.Configuration.ConfigurationManager.AppSettings["VERSION"];
            }
        }

        #region "Ky du lieu XML"
        /// <summary>
        /// Expects param[0] as base64 XML and an optional param[1] JSON options object. The
        /// decoding at the first line sits outside the try, so an empty array or bad base64 throws
        /// to the caller instead of producing a GeneralError reply.
        /// </summary>
        public string SignXML(JArray jArray)
        {
            List<string> param = JArrayToArray(jArray);
            
            PrivoRio.Signatures.Xml xml = new PrivoRio.Signatures.Xml(Convert.FromBase64String(param[0]));
            byte[] sig = null;
            int ret = (int)ReturnCode.GeneralError;
            try
            {
                XmlSigner xmlOptions = null;
                // A JSON null or a missing second element leaves xmlOptions null, which sends
                // certificate selection to the Windows store below.
                if (param.Count > 1 && param[1] != null)
                {
                    xmlOptions = JsonConvert.DeserializeObject<XmlSigner>(param[1]);
                }

                // get cert by serial or from WindowStore
                CertificateHandle certHandle = new CertificateHandle();
                System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = null;
                if (xmlOptions != null)
                {
                    // When options are supplied, the certificate comes from the serial inside
                    // them, and the same options object is then passed on to Sign.
                    selectedCertificate = certHandle.GetCertificate(xmlOptions.CertificateSerial);
                }
                else
                {
                    selectedCertificate = certHandle.LoadCertificateFromWindowsStore();
                }
                // On an exception, ret keeps GeneralError and sig stays null, so GetResult reports
                // the general error message with empty data.
                ret = xml.Sign(out sig, selectedCertificate, xmlOptions);

                // add the serial number of certificate to the list
                if (ret == 0 && !ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
                }
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("SignXML >> ", ex.Message);
            }
            return GetResult(ret, sig);
        }
        #endregion

        #region "Ky du lieu CMS"
        /// <summary>
        /// Signs the first parameter as CMS with a Windows-store certificate; there is no try
        /// block, so decoding or signing exceptions propagate to the caller, and any further
        /// parameters are ignored.
        /// </summary>
        public string SignCMS(JArray jArray)
        {
            PrivoRio.Signatures.Cms cms = new PrivoRio.Signatures.Cms(Convert.FromBase64String(JArrayToArray(jArray)[0]));
            byte[] sig;

            // get cert from WindowStore
            CertificateHandle certHandle = new CertificateHandle();
            System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = certHandle.LoadCertificateFromWindowsStore();
            int ret = cms.Sign(out sig, selectedCertificate);

            // add the serial number of certificate to the list
            if (ret == 0 && !ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
            }
            return GetResult(ret, sig);
        }
        #endregion

        #region "Ky du lieu CMS hande"
        /// <summary>
        /// Same flow as SignCMS but calls Cms.SignHash on the decoded bytes, so the caller supplies
        /// already-hashed data rather than the document.
        /// </summary>
        public string SignHash(JArray jArray)
        {
            PrivoRio.Signatures.Cms cms = new PrivoRio.Signatures.Cms(Convert.FromBase64String(JArrayToArray(jArray)[0]));
            byte[] sig;

            // get cert from WindowStore
            CertificateHandle certHandle = new CertificateHandle();
            System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = certHandle.LoadCertificateFromWindowsStore();
            int ret = cms.SignHash(out sig, selectedCertificate);

            // add the serial number of certificate to the list
            if (ret == 0 && !ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
            }
            return GetResult(ret, sig);
        }
        #endregion

        #region "Ky du lieu PDF"
        /// <summary>
        /// Expects list[0] as a base64 PDF and an optional list[1] options JSON. Unlike SignXML,
        /// the decoding happens inside the try, so bad input produces a GeneralError reply rather
        /// than an exception.
        /// </summary>
        public string SignPDF(JArray jArray)
        {
            byte[] sig = null;
            int ret = (int)ReturnCode.GeneralError;
            PdfSigner signOption = null;
            try
            {
                List<string> list = JArrayToArray(jArray);
                PrivoRio.Signatures.Pdf pdf = new PrivoRio.Signatures.Pdf(Convert.FromBase64String(list[0]));
                if (list.Count > 1 && list[1] != null)
                {
                    signOption = JsonConvert.DeserializeObject<PdfSigner>(list[1]);
                }
                // get cert by serial or from WindowStore
                CertificateHandle certHandle = new CertificateHandle();
                System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = null;
                if (signOption != null)
                {
                    // A serial in the options selects the certificate directly; without options
                    // the user picks from the Windows store.
                    selectedCertificate = certHandle.GetCertificate(signOption.CertificateSerial);
                }
                else
                {
                    selectedCertificate = certHandle.LoadCertificateFromWindowsStore();
                }
                ret = pdf.Sign(out sig, selectedCertificate, signOption);

                // add the serial number of certificate to the list
                if (ret == 0 && !ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
                }
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("SignPDF >> ", ex.Message);
            }
            return GetResult(ret, sig);
        }
        #endregion

        #region "Ky nhieu chu ky tren du lieu PDF"
        /// <summary>
        /// Requires both a base64 PDF and an options JSON. A missing second element throws inside
        /// the try and ends as a GeneralError reply.
        /// </summary>
        public string SignPDFMultiplePages(JArray jArray)
        {
            byte[] sig = null;
            int ret = (int)ReturnCode.GeneralError;
            try
            {
                List<string> list = JArrayToArray(jArray);
                PrivoRio.Signatures.Pdf pdf = new PrivoRio.Signatures.Pdf(Convert.FromBase64String(list[0]));
                // The options decide the signature placement only; the certificate always comes
                // from the Windows store, so any serial inside them is not used for selection
                // here.
                PdfSigner signOption = JsonConvert.DeserializeObject<PdfSigner>(list[1]);

                // get cert from WindowStore
                CertificateHandle certHandle = new CertificateHandle();
                System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = certHandle.LoadCertificateFromWindowsStore();
                ret = pdf.SignMultiplePages(out sig, selectedCertificate, signOption);

                // add the serial number of certificate to the list
                if (ret == 0 && !ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
                }
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("SignPDFMultiplePages >> ", ex.Message);
            }
            return GetResult(ret, sig);
        }
        #endregion

        #region "Ky du lieu Office"
        /// <summary>
        /// Signs an Office document from the first parameter with a Windows-store certificate; like
        /// SignCMS it has no try block, so failures propagate as exceptions.
        /// </summary>
        public string SignOffice(JArray jArray)
        {
            PrivoRio.Signatures.Office office = new PrivoRio.Signatures.Office(Convert.FromBase64String(JArrayToArray(jArray)[0]));
            byte[] sig;

            // get cert from WindowStore
            CertificateHandle certHandle = new CertificateHandle();
            System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = certHandle.LoadCertificateFromWindowsStore();
            int ret = office.Sign(out sig, selectedCertificate);

            // add the serial number of certificate to the list
            if (ret == 0 && !ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
            }
            return GetResult(ret, sig);
        }
        #endregion

        #region "Ky mang cac du lieu"
        /// <summary>
        /// Expects [0] a JSON array of base64 documents, [1] the format name, [2] a certificate
        /// serial, an optional [3] "true" to clear the PIN cache first, and an optional [4] options
        /// JSON for PDF or XML. Fewer than three elements throws.
        /// </summary>
        public string SignArrData(JArray jArray)
        {
            List<string> exportResults = new List<string>();
            List<string> paramArr = JArrayToArray(jArray);
            SignerParameters signerParameters = new SignerParameters();
            signerParameters.jsArr = paramArr[0];
            signerParameters.type = paramArr[1];
            signerParameters.serial = paramArr[2];

            // get cert by serial
            CertificateHandle certHandle = new CertificateHandle();
            System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = certHandle.GetCertificate(signerParameters.serial);
            // The match is exact and case-sensitive, so "True" or "1" leaves the PIN cache
            // untouched.
            if (paramArr.Count > 3)
            {
                if (paramArr[3].Equals("true"))
                {
                    certHandle.ClearPINCache(selectedCertificate); // xoa cache
                }
            }

            // add the serial number of certificate to the list
            if (!ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
            {
                ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
            }

            // The first parameter is itself a JSON array held as a string, so it is parsed again
            // into a JArray and flattened into base64 strings.
            List<string> jsArr = JArrayToArray(JsonConvert.DeserializeObject<JArray>(signerParameters.jsArr));

            // One result string is appended per document in input order; a format matching none of
            // the branches leaves the list empty, so the reply is an empty array.
            if (signerParameters.type.Equals(Constants.PDF))
            {
                // luu tham so xac nhan vi tri chu ky
                PdfSigner currSignOption = null;
                // Only one options object is read, so every PDF in the batch is signed with the
                // same placement settings.
                if (paramArr.Count > 4)
                {
                    currSignOption = JsonConvert.DeserializeObject<PrivoRio.Signatures.PdfSigner>(paramArr[4]);
                }
                foreach (var element in jsArr)
                {
                    byte[] rawSigned = null;
                    int ret = (int)ReturnCode.GeneralError;
                    // Only the PDF branch catches per document: a bad PDF gives a GeneralError
                    // entry and the loop continues, while a failure in the other branches aborts
                    // the whole call.
                    try
                    {
                        PrivoRio.Signatures.Pdf pdf = new PrivoRio.Signatures.Pdf(Convert.FromBase64String(element));
                        ret = pdf.Sign(out rawSigned, selectedCertificate, currSignOption);
                    }
                    catch (Exception ex)
                    {
                        PrivoRio.Common.Utils.LOG("SignPDF >> ", ex.Message);
                    }
                    string rs = GetResult(ret, rawSigned);
                    exportResults.Add(rs);
                }
            }
            else if (signerParameters.type.Equals(Constants.CMS) || signerParameters.type.Equals(Constants.P7DETACH))
            {
                foreach (var element in jsArr)
                {
                    byte[] rawSigned;
                    PrivoRio.Signatures.Cms cms = new PrivoRio.Signatures.Cms(Convert.FromBase64String(element));
                    int ret = cms.Sign(out rawSigned, selectedCertificate);
                    string rs = GetResult(ret, rawSigned);
                    exportResults.Add(rs);
                }
            }
            else if (signerParameters.type.Equals(Constants.XML))
            {
                // luu tham so xac nhan vi tri chu ky
                XmlSigner xmlSigner = null;
                if (paramArr.Count > 4)
                {
                    xmlSigner = JsonConvert.DeserializeObject<XmlSigner>(paramArr[4]);
                }
                foreach (var element in jsArr)
                {
                    byte[] rawSigned;
                    PrivoRio.Signatures.Xml xml = new PrivoRio.Signatures.Xml(Convert.FromBase64String(element));
                    int ret = xml.Sign(out rawSigned, selectedCertificate, xmlSigner);
                    string rs = GetResult(ret, rawSigned);
                    exportResults.Add(rs);
                }
            }
            else if (signerParameters.type.Equals(Constants.DOCX) || signerParameters.type.Equals(Constants.XLSX) || signerParameters.type.Equals(Constants.PPTX))
            {
                foreach (var element in jsArr)
                {
                    byte[] rawSigned;
                    Office officeObj = new Office(Convert.FromBase64String(element));
                    int ret = officeObj.Sign(out rawSigned, selectedCertificate);
                    string rs = GetResult(ret, rawSigned);
                    exportResults.Add(rs);
                }
            }
            else if (signerParameters.type.Equals(Constants.PKCS1))
            {
                foreach (var element in jsArr)
                {
                    byte[] rawSigned;
                    Cms cms = new Cms(Convert.FromBase64String(element));
                    int ret = cms.SignHash(out rawSigned, selectedCertificate);
                    string rs = GetResult(ret, rawSigned);
                    exportResults.Add(rs);
                }
            }
            return new JsonConverter().ConvertObjectToJsonString(exportResults );
        }
        #endregion

        #region "Ky mang cac du lieu nang cao"
        /// <summary>
        /// Expects [0] a JSON list of ObjData strings, each with its own format and options, [1]
        /// comma-separated serials or "", an optional [2] "true" to clear the PIN cache after
        /// selection, and an optional [3] "true" that picks a different selection path. It returns
        /// a JSON array of per-item results.
        /// </summary>
        public string SignArrDataAdvanced(JArray jArray)
        {
            try
            {
                List<string> exportResults = new List<string>();
                List<string> paramArr = JArrayToArray(jArray);
                SignerParameters signerParameters = new SignerParameters();
                signerParameters.jsArr = paramArr[0];
                signerParameters.serial = paramArr[1];
                // Mapping "" to null makes the empty serial behave like no serial at all, which
                // sends selection to the store-based paths below.
                if(signerParameters.serial == "") // an empty serial means no certificate was specified
                {
                    signerParameters.serial = null;
                }
                List<string> serials = null;
                if (signerParameters.serial != null)
                {
                    // No trimming is done, so "A1,B2" gives ["A1","B2"] but "A1, B2" gives ["A1","
                    // B2"] with a leading space.
                    serials = new List<string>(signerParameters.serial.Split(','));
                }

                CertificateHandle certHandle = new CertificateHandle();
                System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate = null;
                int rs = 0;
                bool isCallSignData = false;
                // Checking Count first keeps a three-element request from indexing past the end;
                // only the exact string "true" enables the flag.
                if (paramArr.Count > 3 && paramArr[3].Equals("true"))
                {
                    isCallSignData = true;
                }

                if (isCallSignData == false)
                {
                    // The default path hands the whole serial list, or null, to CertificateHandle
                    // along with the language, and receives a status in rs.
                    selectedCertificate = certHandle.GetCertificate(serials, out rs, language);
                }
                else if (serials != null)
                {
                    // With the flag set and serials given, only the first serial is used, and the
                    // token and PKCS#11 flags are forwarded.
                    selectedCertificate = certHandle.GetCertificate(serials[0], ref rs, language, getCertOnlyFromToken, getCertByPkcs11, isCallSignData);
                }
                else
                {
                    // With the flag set but no serial, the Windows-store loader is used with the
                    // same flags.
                    selectedCertificate = certHandle.LoadCertificateFromWindowsStore(out rs, language, getCertOnlyFromToken, getCertByPkcs11);
                }
                if (selectedCertificate == null)
                {
                    string resultNull;
                    // A null certificate with rs of 0 is reported as code 11, meaning nothing was
                    // selected; any other rs becomes CertificateNotFound. Either way the reply is
                    // a one-element array and nothing is signed.
                    if (rs == 0)
                    {
                        resultNull = GetResult(11, null, signerParameters.type);
                    }
                    else { 
                        resultNull = GetResult((int)ReturnCode.CertificateNotFound, null, signerParameters.type);
                    }
                    
                    exportResults.Add(resultNull);
                    return new JsonConverter().ConvertObjectToJsonString(exportResults);
                }

                // The PIN cache is cleared only after a certificate was found, because
                // ClearPINCache needs the certificate itself.
                if (paramArr.Count > 2 && paramArr[2].Equals("true"))
                {
                    certHandle.ClearPINCache(selectedCertificate);
                }

                // The inner list is parsed here, after certificate selection, so malformed JSON is
                // caught only by the outer handler.
                List<string> jsArr = new JsonConverter().ConvertStringToObject<List<string>>(signerParameters.jsArr);

                // ret holds the code of the most recently processed item and drives both the early
                // stop and the final record of the serial.
                int ret = 0;
                foreach (var element in jsArr)
                {
                    // Once an item returns 11, the remaining items are skipped. For example, with
                    // three items where the second returns 11, the reply holds two results.
                    if (ret == 11)
                    {
                        // loi nguoi dung khong chon chu ky
                        break;
                    }
                    // Each element is a JSON object string carrying data, type and sigOptions; a
                    // type matching no branch adds no result and leaves ret unchanged.
                    ObjData objData = new JsonConverter().ConvertStringToObject<ObjData>(element);
                    if (objData.type.Equals(Constants.PDF))
                    {
                        // luu tham so xac nhan vi tri chu ky
                        PrivoRio.Signatures.PdfSigner currSignOption = null;
                        if (objData.sigOptions != null)
                        {
                            currSignOption = new JsonConverter().ConvertStringToObject<PrivoRio.Signatures.PdfSigner>(objData.sigOptions);
                        }
                        byte[] rawSigned = null;
                        string serialcheckvalidcert = null;
                        int ret1 = (int)ReturnCode.GeneralError;
                        try
                        {
                            PrivoRio.Signatures.Pdf pdf = new PrivoRio.Signatures.Pdf(Convert.FromBase64String(objData.data));

                            // The certificate is reloaded by the selected serial for each item, so
                            // every item is signed with a fresh handle to the same certificate.
                            System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate = certHandle.GetCertificate(selectedCertificate.GetSerialNumberString());
                            serialcheckvalidcert = signingCertificate.GetSerialNumberString();
                            ret1 = pdf.Sign(out rawSigned, signingCertificate, currSignOption);
                            signingCertificate = null;
                        }
                        catch (Exception ex)
                        {
                            PrivoRio.Common.Utils.LOG("SignPDF >> ", ex.Message);
                        }

                        // The serial is reported with the result; if the reload or signing threw
                        // before it was set, it stays null and the result carries GeneralError.
                        string result = GetResult(ret1, rawSigned, objData.type, serialcheckvalidcert);
                        exportResults.Add(result);
                        result = null;
                        ret = ret1;
                    }
                    else if (objData.type.Equals(Constants.CMS) || objData.type.Equals(Constants.P7DETACH))
                    {
                        PrivoRio.Signatures.Cms cms = new PrivoRio.Signatures.Cms(Convert.FromBase64String(objData.data));
                        byte[] rawSigned;
                        // A default DataSigner is created so the digest check below has an object
                        // even when no options are sent; if sigOptions parses to null, the null
                        // check skips it.
                        PrivoRio.Signatures.DataSigner currSignOption = new DataSigner();
                        if (objData.sigOptions != null)
                        {
                            currSignOption = new JsonConverter().ConvertStringToObject<PrivoRio.Signatures.DataSigner>(objData.sigOptions);
                        }
                        // The library's default digest is overridden only when the options name a
                        // non-empty algorithm.
                        if (currSignOption != null && !string.IsNullOrEmpty(currSignOption.DigestAlgorithm))
                        {
                            cms.DigestAlgorithm = currSignOption.DigestAlgorithm;
                        }

                        System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate = certHandle.GetCertificate(selectedCertificate.GetSerialNumberString());
                        int ret1 = cms.Sign(out rawSigned, signingCertificate);
                        string result = GetResult(ret1, rawSigned, objData.type, signingCertificate.GetSerialNumberString());
                        signingCertificate = null;
                        exportResults.Add(result);
                        ret = ret1;
                    }
                    else if (objData.type.Equals(Constants.XML))
                    {
                        PrivoRio.Signatures.Xml xml = new PrivoRio.Signatures.Xml(Convert.FromBase64String(objData.data));
                        // luu tham so xac nhan vi tri chu ky
                        XmlSigner xmlSignOptions = null;
                        if (objData.sigOptions != null)
                        {
                            xmlSignOptions = new JsonConverter().ConvertStringToObject<PrivoRio.Signatures.XmlSigner>(objData.sigOptions);
                        }
                        byte[] rawSigned;

                        System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate = certHandle.GetCertificate(selectedCertificate.GetSerialNumberString());
                        int ret1 = xml.Sign(out rawSigned, signingCertificate, xmlSignOptions);
                        string result = GetResult(ret1, rawSigned, objData.type, signingCertificate.GetSerialNumberString());
                        signingCertificate = null;
                        exportResults.Add(result);
                        ret = ret1;
                    }
                    else if (objData.type.Equals(Constants.DOCX) || objData.type.Equals(Constants.XLSX) || objData.type.Equals(Constants.PPTX))
                    {
                        PrivoRio.Signatures.Office officeObj = new PrivoRio.Signatures.Office(Convert.FromBase64String(objData.data));
                        byte[] rawSigned;
                        PrivoRio.Signatures.DataSigner currSignOption = new DataSigner();
                        if (objData.sigOptions != null)
                        {
                            currSignOption = new JsonConverter().ConvertStringToObject<PrivoRio.Signatures.DataSigner>(objData.sigOptions);
                        }
                        if (currSignOption != null && !string.IsNullOrEmpty(currSignOption.DigestAlgorithm))
                        {
                            officeObj.DigestAlgorithm = currSignOption.DigestAlgorithm;
                        }

                        System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate = certHandle.GetCertificate(selectedCertificate.GetSerialNumberString());
                        int ret1 = officeObj.Sign(out rawSigned, signingCertificate);
                        string result = GetResult(ret1, rawSigned, objData.type, signingCertificate.GetSerialNumberString());
                        signingCertificate = null;
                        exportResults.Add(result);
                        ret = ret1;
                    }
                    else if (objData.type.Equals(Constants.PKCS1))
                    {
                        PrivoRio.Signatures.Cms cms = new PrivoRio.Signatures.Cms(Convert.FromBase64String(objData.data));
                        byte[] rawSigned;
                        PrivoRio.Signatures.DataSigner currSignOption = new DataSigner();
                        if (objData.sigOptions != null)
                        {
                            currSignOption = new JsonConverter().ConvertStringToObject<PrivoRio.Signatures.DataSigner>(objData.sigOptions);
                        }
                        if (currSignOption != null && !string.IsNullOrEmpty(currSignOption.DigestAlgorithm))
                        {
                            cms.DigestAlgorithm = currSignOption.DigestAlgorithm;
                        }

                        System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate = certHandle.GetCertificate(selectedCertificate.GetSerialNumberString());
                        int ret1 = cms.SignHash(out rawSigned, signingCertificate);
                        string result = GetResult(ret1, rawSigned, objData.type, signingCertificate.GetSerialNumberString());
                        signingCertificate = null;
                        exportResults.Add(result);
                        ret = ret1;
                    }
                    else if (objData.type.Equals(Constants.PAdES))
                    {
                        //1. sha256
                        int ret1 = (int)ReturnCode.GeneralError;
                        byte[] rsSHA256 = null;
                        try
                        {
                            SHA256Managed sha256 = new SHA256Managed();
                            rsSHA256 = sha256.ComputeHash(Convert.FromBase64String(objData.data));
                        }
                        catch (Exception ex)
                        {
                            // A decoding or hashing failure sets Cancel and leaves rsSHA256 null,
                            // so no signing is attempted and the result carries Cancel with a null
                            // serial.
                            ret1 = (int)ReturnCode.Cancel;
                            PrivoRio.Common.Utils.LOG("ComputeHash SHA256 >> ", ex.Message);
                        }
                        byte[] rawSigned = null;
                        string serial = null;
                        if (rsSHA256 != null)
                        {
                            //2. ky
                            PrivoRio.Signatures.Cms cms = new PrivoRio.Signatures.Cms(rsSHA256);

                            System.Security.Cryptography.X509Certificates.X509Certificate2 signingCertificate = certHandle.GetCertificate(selectedCertificate.GetSerialNumberString());
                            ret1 = cms.SignHash(out rawSigned, signingCertificate);
                            serial = signingCertificate.GetSerialNumberString();
                            signingCertificate = null;
                        }
                        string result = GetResult(ret1, rawSigned, objData.type, serial);
                        exportResults.Add(result);
                        ret = ret1;
                    }

                }

                // add the serial number of certificate to the list
                if (ret == 0 && !ListCertificateForClear.Contains(selectedCertificate.GetSerialNumberString()))
                {
                    ListCertificateForClear.Add(selectedCertificate.GetSerialNumberString());
                }

                return new JsonConverter().ConvertObjectToJsonString(exportResults);
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("Sign Array Advanced >> ", ex.Message);
            }
            List<string> list = new List<string>();
            string error = GetResult((int)ReturnCode.GeneralError, null, "");
            list.Add(error);
            return JsonConvert.SerializeObject(list);
        }
        #endregion

        #region "Cac ham chuc nang"
        #region Ham phu tro
        /// <summary>
        /// Returns null for null input, which GetResult passes into the data field of the reply.
        /// </summary>
        public static string Base64Encode(byte[] plainText)
        {
            if (plainText == null)
            {
                return null;
            }
            var data = Convert.ToBase64String(plainText);

            return data;
        }

        /// <summary>
        /// Interprets the decoded bytes as UTF-8 text; invalid base64 throws FormatException to the
        /// caller.
        /// </summary>
        public static string Base64Decode(string base64EncodedData)
        {
            if (base64EncodedData == null)
            {
                return null;
            }
            var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);

            return Encoding.UTF8.GetString(base64EncodedBytes);
        }
        /// <summary>
        /// Shows a file-open dialog on a separate STA thread and blocks until it closes. It returns
        /// {"Name":...,"Data":...} with the file's content in base64, or " { }" if the dialog was
        /// cancelled or failed.
        /// </summary>
        public string ChooseFile()
        {
            string result = "";
            try
            {
                System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
                openFileDialog1.FilterIndex = 1;
                // Multiple selection is allowed, but only FileName, the first chosen file, is read
                // below.
                openFileDialog1.Multiselect = true;
                List<System.Threading.Thread> ListThread = new List<System.Threading.Thread>();

                System.Threading.Thread thread = new System.Threading.Thread(
                   delegate (object param)
                   {
                       // A hidden top-most owner form makes the dialog appear above other windows,
                       // and disposing it right after ShowDialog releases it whatever the result.
                       Form owner = new Form() { TopMost = true, WindowState = FormWindowState.Minimized };
                       DialogResult dialogResult = openFileDialog1.ShowDialog(owner);
                       owner.Dispose();
                       if (DialogResult.OK == dialogResult)
                       {
                           // The whole file is read into memory and base64-encoded, so the reply
                           // grows to about four thirds of the file size.
                           string fileBase64 = Convert.ToBase64String(PrivoRio.Common.FileUtils.ReadFileToByte(openFileDialog1.FileName));


                           // Backslashes in the path are doubled so the hand-built JSON keeps
                           // Windows paths intact; other characters, such as quotes, are not
                           // escaped.
                           result = "{\"Name\":\"" + openFileDialog1.FileName.Replace("\\", "\\\\") + "\", \"Data\":\"" + fileBase64 + "\"}";
                       }
                   }
               );
                // Windows Forms common dialogs need a single-threaded apartment, which is why the
                // dialog runs on its own thread set to STA before Start.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
                ListThread.Add(thread);
                // The list only ever holds the one thread started above, so this loop is a single
                // Join that blocks until the dialog closes.
                foreach (System.Threading.Thread _thread in ListThread)
                {
                    _thread.Join();
                }
                openFileDialog1.Dispose();
            }
            catch (Exception e)
            {
                PrivoRio.Common.Utils.LOG("ChooseFile >> ", e.Message);
            }

            // An empty result becomes " {" + "" + " }", that is " { }", so a cancelled dialog
            // still returns a JSON object.
            return result.Length > 0 ? result : " {" + result + " }";
        }

        #region "License key"
        /// <summary>
        /// Returns code -1 with a message for empty input or a rejected key, and code 1 after the
        /// key is accepted, the flag is raised and the current domain is remembered.
        /// </summary>
        public string SetLicenseKey(JArray jArray)
        {
            List<string> param = JArrayToArray(jArray);
            if (param == null || param.Count < 1)
            {
                return CreateJsonResult(-1, "", "Du lieu truyen vao rong");
            }

            string message;
            if (!LicenseKey.SetLicenseKey(param[0], out message))
            {
                return CreateJsonResult(-1, "", message);
            }
            IsLicenseChecked = true;

            // remember the domain whose license key was verified
            string domain = InternetExplorerModule.ConnectionDetails.domainConnect;
            // The domain comes from the shared connection details; null is skipped, and the
            // Contains check on the bare name keeps repeated calls from adding duplicates.
            if (domain != null && !DomainLicensChecked.Contains(domain))
            {
                DomainLicensChecked.Add(domain);
                DomainLicensChecked.Add(domain + "/");
            }

            return CreateJsonResult(1, "", message);
        }
        #endregion

        /// <summary>
        /// Appends each character's UTF-16 code in lowercase hex without padding. For example,
        /// "A\n" gives "41" plus "a", that is "41a", so characters below 0x10 contribute a single
        /// digit.
        /// </summary>
        private string StringToHex(string hexstring)
        {
            StringBuilder sb = new StringBuilder();

            foreach (char t in hexstring)
            {
                //Note: X for upper, x for lower case letters
                sb.Append(Convert.ToInt32(t).ToString("x"));
            }

            return sb.ToString();
        }

        #region Chu ky xac thuc
        //Chu ky xac thuc
        public string SignMessage(JArray jArray)
        {
            // An empty parameter list is logged and answered with defaultHex; otherwise the first
            // parameter is signed by Utils.SignMessage together with the fixed certificate and
            // serial fields.
            List<string> param = JArrayToArray(jArray);
            if (param == null || param.Count < 1)
            {
                PrivoRio.Common.Utils.LOG("SignMsg", "Tham so truyen vao rong.");
                return defaultHex;
            }

            string s = param[0];

            return PrivoRio.Common.Utils.SignMessage(certHex, defaultSerialApp, s);
        }
        #endregion

        #region Validate
        // Xac thuc chu ky bang thu vien tren.
        public int ValidateCertificate(JArray jArray)
        {
            try
            {
                // The validation methods below share one pattern: the CertificateHandle result is
                // returned as is, and any exception, including too few parameters, is logged and
                // turned into 1.
                List<string> param = JArrayToArray(jArray);

                // Takes exactly three parameters, in order, and ignores any beyond them.
                int rs = new CertificateHandle().ValidateCertificate(param[0], param[1], param[2]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("ValidateCertificate", ex.Message);
            }
            return 1;
        }

        public int ValidateCertificateBase64(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // The Base64 variant forwards the same three positions to the base64-input form of
                // the check.
                int rs = new CertificateHandle().ValidateCertificateBase64(param[0], param[1], param[2]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("ValidateCertificateBase64", ex.Message);
            }
            return 1;
        }

        public int CheckValidTime(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // Takes two parameters; fewer than two throws inside the try and yields 1.
                int rs = new CertificateHandle().CheckValidTime(param[0], param[1]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckValidTime", ex.Message);
            }
            return 1;
        }

        public int CheckValidTimeBase64(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // Two parameters are passed in order to the base64-input time check.
                int rs = new CertificateHandle().CheckValidTimeBase64(param[0], param[1]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckValidTimeBase64", ex.Message);
            }
            return 1;
        }       

        public int CheckOCSP(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // Takes three parameters for the OCSP check; the return code comes straight from
                // CertificateHandle.
                int rs = new CertificateHandle().CheckOCSP(param[0], param[1], param[2]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckOCSP", ex.Message);
            }
            return 1;
        }

        public int CheckOCSPBase64(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // Same three positions as CheckOCSP, but handled by the base64-input form.
                int rs = new CertificateHandle().CheckOCSPBase64(param[0], param[1], param[2]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckOCSPBase64", ex.Message);
            }
            return 1;
        }

        public int CheckCRL(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // The CRL check needs four parameters, one more than the OCSP check.
                int rs = new CertificateHandle().CheckCRL(param[0], param[1], param[2], param[3]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckOCSP", ex.Message);
            }
            return 1;
        }

        public int CheckCRLBase64(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // Four parameters are passed in order to the base64-input CRL check.
                int rs = new CertificateHandle().CheckCRLBase64(param[0], param[1], param[2], param[3]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckOCSPBase64", ex.Message);
            }
            return 1;
        }

        public int ShowCertificateViewer(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // With no parameter, or when an exception occurs, the method returns 0 rather than
                // the 1 the validation methods use.
                if (param.Count > 0)
                {
                    return CertificateHandle.ShowCertificateViewer(param[0]);
                }
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckOCSPBase64", ex.Message);
            }
            return 0;
        }

        #endregion

        #region Them ham chon ngon ngu

        //Tham so truyen vao: "en", "vi"
        //Tra ve: msg tuong ung
        public string SetLanguage(JArray jArray)
        {
            // Stores the first parameter as the shared language for every later certificate
            // dialog; any string is accepted, and only an empty array returns -1.
            List<string> param = JArrayToArray(jArray);
            if (param == null || param.Count < 1)
            {
                return CreateJsonResult(-1, "", "Du lieu truyen vao rong.");
            }
            LANGUAGE = param[0];

            return CreateJsonResult(1, "", "Dat ngon ngu cho hoi thoai thanh cong.");
        }

        //Tham so truyen vao: "true", "false"
        //Tra ve: msg tuong ung
        public string SetGetCertFromUsbToken(JArray jArray)
        {
            // Any value other than the exact string "true" turns token-only mode off, while an
            // empty array returns -1 and leaves the current setting unchanged.
            List<string> param = JArrayToArray(jArray);

            bool setIsOn = false;
            if (param != null && param.Count > 0)
            {
                if (param[0].Equals("true"))
                {
                    setIsOn = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Du lieu truyen vao rong.");
            }
            GetCertOnlyFromToken = setIsOn;

            return CreateJsonResult(1, "", "Dat che do lay chung thu so len thanh cong.");
        }

        public string SetGetCertByPkcs11(JArray jArray)
        {
            // Same rule as the token setter: only "true" enables PKCS#11 lookup, and an empty
            // array leaves the flag as it was.
            List<string> param = JArrayToArray(jArray);

            bool setIsOn = false;
            if (param != null && param.Count > 0)
            {
                if (param[0].Equals("true"))
                {
                    setIsOn = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Tham so truyen vao rong.");
            }
            GetCertByPkcs11 = setIsOn;

            return CreateJsonResult(1, "", "Dat che do lay chung thu so len thanh cong.");
        }

        //Tham so truyen vao: "true", "false"
        //Tra ve: msg tuong ung
        public string SetShowCertListDialog(JArray jArray)
        {
            // Only "true" enables the flag, and an empty array returns -1 without changing it.
            List<string> param = JArrayToArray(jArray);

            bool setIsOn = false;
            if (param != null && param.Count > 0)
            {
                if (param[0].Equals("true"))
                {
                    setIsOn = true;
                }
            }
            else
            {
                return CreateJsonResult(-1, "", "Du lieu truyen vao rong.");
            }
            ShowCertListDialog = setIsOn;

            return CreateJsonResult(1, "", "Dat che do hien thi dialog cho nguoi dung lua chon chung thu so thanh cong.");
        }

        public int CheckToken()
        {
            try
            {
                // The result of the token check is returned directly, while any exception is
                // logged and turned into -1.
                return new PrivoRio.Token.Pkcs11CryptoToken(null).CheckToken();
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("CheckToken", ex.Message);
            }
            return -1;
        }

        public string GetCertInfo(JArray jArray)
        {
            // A missing parameter or any value other than "true" passes false; the shared language
            // and PKCS#11 flag are always forwarded.
            List<string> param = JArrayToArray(jArray);

            bool isOn = false;
            if (param != null && param.Count > 0)
            {
                if (param[0].Equals("true"))
                {
                    isOn = true;
                }
            }

            return new PrivoRio.Signatures.CertificateHandle().GetCertInfo(language, isOn, getCertByPkcs11);
        }

        public string ClearPinCache(JArray jArray)
        {
            // Parses a delay in seconds: 0 clears now, a positive value clears later on a
            // background thread, and a negative value returns -1. Non-numeric text is caught as
            // FormatException and answered with the wrong-format message.
            List<string> submitParams = JArrayToArray(jArray);
            if (submitParams != null && submitParams.Count > 0)
            {
                try
                {
                    int time = int.Parse(submitParams[0]);
                    if (time == 0)
                    {
                        CertificateHandle certHandle = new PrivoRio.Signatures.CertificateHandle();

                        Utils.LOG("ClearPinCache", "ClearPinCache now");

                        // clear the PIN cache of every certificate in the list
                        foreach (string serial in ListCertificateForClear.ToArray())
                        {
                            System.Security.Cryptography.X509Certificates.X509Certificate2 c = certHandle.GetCertificateBySerial(serial);
                            certHandle.ClearPINCache(c);
                            c = null;
                        }
                    }
                    else if(time > 0)
                    {
                        System.Threading.Thread thread = new System.Threading.Thread(
                            delegate ()
                            {
                                // Marking the thread as background stops a pending clear from
                                // keeping the process alive at shutdown.
                                System.Threading.Thread.CurrentThread.IsBackground = true; // the current thread is running in background
                                // For example, time 30 sleeps 30000 ms before the serials are
                                // read, so certificates signed during the wait are also cleared.
                                System.Threading.Thread.Sleep(time * 1000); //wait "time" seconds

                                CertificateHandle certHandle = new PrivoRio.Signatures.CertificateHandle();

                                Utils.LOG("ClearPinCache", "ClearPinCache now");

                                // clear the PIN cache of every certificate in the list
                                foreach (string serial in ListCertificateForClear.ToArray())
                                {
                                    System.Security.Cryptography.X509Certificates.X509Certificate2 c = certHandle.GetCertificateBySerial(serial);
                                    certHandle.ClearPINCache(c);
                                    c = null;
                                }
                            }
                        );
                        // The delayed thread uses the same STA setting as the dialog thread before
                        // Start.
                        thread.SetApartmentState(System.Threading.ApartmentState.STA);
                        thread.Start();
                    }
                    else
                    {
                        return CreateJsonResult(-1, "", "Tham so truyen vao time < 0.");
                    }
                
                    // For a positive delay, success is reported right away, before the background
                    // clear has actually run.
                    return CreateJsonResult(1, "", "Thanh cong");

                }
                catch (System.FormatException ex)
                {
                    Utils.LOG("ClearPinCache", ex.Message);
                }
            }

            return CreateJsonResult(-1, "", "Tham so truyen vao sai dinh dang.");
        }

        public string GetAllCertificates()
        {
            // Builds one info string per certificate from CertificateHandle, looked up by serial,
            // and returns them as a JSON array of strings.
            CertificateHandle certHandle = new PrivoRio.Signatures.CertificateHandle();

            var certs = certHandle.GetAllCertificates();
            List<string> output = new List<string>();
            foreach (var c in certs)
            {
                //Get Certificate Info
                string info = certHandle.GetCertInfoBySerial(c.SerialNumber);
                output.Add(info);
            }
            return JsonConvert.SerializeObject(output);
        }
        #endregion
        #region "Set and get certificate choose to sign signature"
        public int SetIssuerCert(JArray jArray)
        {
            try
            {
                List<string> param = JArrayToArray(jArray);

                // Forwards the first parameter to be stored as the issuer certificate; a missing
                // parameter or any exception is logged and returns 0.
                int rs = new CertificateHandle().SetIssuerCertToFile(param[0]);
                return rs;
            }
            catch (Exception ex)
            {
                PrivoRio.Common.Utils.LOG("SetIssuerCert", ex.Message);
            }
            return 0;
        }

        public string GetAllCertificatesBase64()
        {
            CertificateHandle certHandle = new PrivoRio.Signatures.CertificateHandle();

            var certs = certHandle.GetAllCertificates();
            List<string> output = new List<string>();
            foreach (var c in certs)
            {
                //Get Certificate Info
                string info = certHandle.GetCertInfoBySerial(c.SerialNumber);
                output.Add(info);
            }
            // Same list as GetAllCertificates, but the JSON text is UTF-8 encoded and then
            // base64-encoded, so the caller must decode it before parsing.
            return Base64Encode(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(output)));
        }
        #endregion
        #endregion
        #endregion
    }
}
