/*
 * Checks a base64-encoded signed XML license and, when it passes, records it on disk.
 * SetLicenseKey decodes the text and has Xml.Verify check it. It then requires the signing
 * certificate to match a fixed thumbprint, subject name and issuer name, and reads the domain,
 * validFrom and validTo elements through GetValueByTagName. The licensed domains are compared with
 * the connection domains held in static ConnectionDetails fields, and the dates are checked with
 * ConverStringToDate. On success a LicenseKeyInfo goes to UpdateLicenseInfo, which merges it into
 * a JSON list in the config folder, while SetLicenseKeyForApp runs the same checks without a
 * connection domain and stores nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using PrivoRio.Signatures;
using WebSockets.Server;

namespace WebSocketsCmd.Server
{
    public class LicenseKey
    {
        /// <summary>
        /// Compared with the signing certificate's thumbprint after lowercasing it, so this value
        /// must stay lowercase hex or no license can match.
        /// </summary>
        private static readonly string CertLicenseThumbprint = "d21d3ef86d41858a4f0dc7f732f98dab93b847f0";
        /// <summary>
        /// Checked against the simple name of the certificate's issuer (GetNameInfo with forIssuer
        /// true), while the next constant is checked against the subject's simple name; both
        /// comparisons are exact and case-sensitive.
        /// </summary>
        private static readonly string IssuerCA = "VNPT-CERT-SERVICE-CA";
        private static readonly string SubjectCN = "vnpt-liceence";
        /// <summary>
        /// Licenses whose validFrom and validTo both equal this text after trimming skip the date
        /// check and are stored as official; if either differs, both dates are parsed.
        /// </summary>
        private static readonly string TIME_FOREVER = "00:00:00 01/01/0001";
        /// <summary>
        /// Public and mutable, and it ends with a backslash; UpdateLicenseInfo builds its data file
        /// path from it, so changing it moves where licenses are recorded.
        /// </summary>
        public static string CONFIG_FOLDER = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\FENTEREL\\";

        /// <summary>
        /// Returns the inner XML of the single element named tag anywhere in data. Null comes back
        /// for null or empty input, for text that fails to parse (the error is logged), and when
        /// the tag appears zero times or more than once, so every caller must be ready for null.
        /// </summary>
        public static string GetValueByTagName(string data, string tag)
        {
            if(string.IsNullOrEmpty(data) || string.IsNullOrEmpty(tag))
            {
                return null;
            }
            XmlDocument xmlDoc = new XmlDocument();
            string returnvalue = null;
            try
            {
                xmlDoc.LoadXml(data);
                XmlNodeList nodes = xmlDoc.GetElementsByTagName(tag);
                if(nodes.Count == 1)
                {
                    // InnerXml keeps child markup and entity escapes, so a value such as a&amp;b
                    // comes back still escaped rather than as a&b.
                    returnvalue = nodes.Item(0).InnerXml;
                }
            }
            catch(Exception e)
            {
                PrivoRio.Common.Utils.LOG("SetLicenseKey", e.Message);
            }
            return returnvalue;
        }
        /// <summary>
        /// Reads only the text before the first space and splits it on slashes as month/day/year;
        /// for example "03/15/2024 10:00:00" gives 15 March 2024 at midnight. Text without three
        /// slash-separated numbers throws, and the callers' catch turns that into a failed result.
        /// </summary>
        private static DateTime ConverStringToDate(string source)
        {
            string[] asplit = source.Split(' ')[0].Split('/');
            int mm = Int32.Parse(asplit[0]);
            int dd = Int32.Parse(asplit[1]);
            int yyyy = Int32.Parse(asplit[2]);
            return new DateTime(yyyy, mm, dd);
        }

        /// <summary>
        /// Validates the license for the current connection domain; on success it records the
        /// license and returns true with message OK. Every failure returns false, with message
        /// holding the reason or the exception text, or left empty when the certificate's
        /// thumbprint or names do not match.
        /// </summary>
        public static bool SetLicenseKey(string xmlLicense, out string message)
        {
            message = "";
            try
            {
                // Both domains come from static ConnectionDetails fields and must be set for this
                // connection before the call. Only the first must be non-empty here; the stored
                // record prefers the second and falls back to the first.
                string strDomainConnect = ConnectionDetails.domainConnect;
                string strDomainConnectWithoutHttp = ConnectionDetails.domainWithoutHttp;
                PrivoRio.Common.Utils.LOG("SetLicenseKey", "domainConnect= " + strDomainConnect);
                PrivoRio.Common.Utils.LOG("SetLicenseKey", "domainConnect= " + strDomainConnectWithoutHttp);

                if (xmlLicense == null || xmlLicense.Length < 1
                    || strDomainConnect == null || strDomainConnect.Length < 1) return false;

                // A malformed base64 string throws FormatException here, which ends in the outer
                // catch with the exception text as message.
                byte[] bSignedMessage = System.Convert.FromBase64String(xmlLicense);

                // Xml.Verify and Xml.GetCertificate both work on the raw decoded bytes, and the
                // same bytes are later decoded as text to read the license fields.
                if (Xml.Verify(bSignedMessage))
                {
                    X509Certificate2 cert = Xml.GetCertificate(bSignedMessage);
                    if (cert != null)
                    {
                        // X509Certificate2.Thumbprint is uppercase hex, hence the ToLower before
                        // comparing with the lowercase constant.
                        if (cert.Thumbprint.ToLower().Equals(CertLicenseThumbprint))
                        {
                            string CN = cert.GetNameInfo(X509NameType.SimpleName, false);
                            string RootCN = cert.GetNameInfo(X509NameType.SimpleName, true);
                            if (CN.Equals(SubjectCN) && RootCN.Equals(IssuerCA))
                            {
                                /*lay noi dung */
                                string xmlPaySignature = System.Text.Encoding.Default.GetString(bSignedMessage);

                                // A license without exactly one domain element gives null here,
                                // and the Equals call then throws into the outer catch. A value of
                                // * accepts any domain; any other value is a comma-separated list
                                // checked entry by entry.
                                String domain = GetValueByTagName(xmlPaySignature, "domain");
                                bool domainValid = true;
                                if(!domain.Equals("*"))
                                {
                                    domainValid = false;
                                    // Entries are compared exactly as written, so a space after a
                                    // comma or a different letter case makes an entry miss.
                                    foreach(var dns in domain.Split(','))
                                    {
                                        if (dns.Equals(strDomainConnect) || dns.Equals(strDomainConnectWithoutHttp))
                                        {
                                            domainValid = true;
                                            break;
                                        }
                                        else if (strDomainConnect.Contains(dns))
                                        {
                                            int pos = strDomainConnect.LastIndexOf(dns);
                                            var lastPart = strDomainConnect.Substring(pos + dns.Length, strDomainConnect.Length - pos - dns.Length);
                                            if (String.IsNullOrEmpty(lastPart) || lastPart.Equals("/"))
                                            {
                                                domainValid = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                if(!domainValid)
                                {
                                    message = "Domain not match";
                                    PrivoRio.Common.Utils.LOG("SetLicenseKey", message);
                                    return false;
                                }

                                // A missing or duplicated date element gives null, and the Trim
                                // below then throws into the outer catch.
                                string validFrom = GetValueByTagName(xmlPaySignature, "validFrom");
                                string validTo = GetValueByTagName(xmlPaySignature, "validTo");

                                // The record keeps the date strings as read, not the parsed dates,
                                // so UpdateLicenseInfo later compares them as text.
                                LicenseKeyInfo licenseKeyInfo = new LicenseKeyInfo()
                                {
                                    Domain = !String.IsNullOrEmpty(strDomainConnectWithoutHttp) ? strDomainConnectWithoutHttp : strDomainConnect,
                                    validFrom = validFrom,
                                    validTo = validTo
                                };

                                // If either date differs from the forever marker, the license is
                                // marked not official and rejected when now is before validFrom or
                                // after validTo. validTo parses to midnight, so a license ending
                                // 03/15/2024 already fails at any time during that day.
                                if (!validFrom.Trim().Equals(TIME_FOREVER) || !validTo.Trim().Equals(TIME_FOREVER))
                                {
                                    licenseKeyInfo.official = false;
                                    DateTime dtValidFrom = ConverStringToDate(validFrom);
                                    DateTime dtValidTo = ConverStringToDate(validTo);
                                    if (dtValidFrom > DateTime.Now || dtValidTo < DateTime.Now)
                                    {
                                        message = "license key hết hạn";
                                        PrivoRio.Common.Utils.LOG("SetLicenseKey", message);
                                        return false;
                                    }
                                }
                                else
                                {
                                    licenseKeyInfo.official = true;
                                }

                                // Reached only after every check passes. Write errors inside
                                // UpdateLicenseInfo are swallowed, so a true result does not prove
                                // the record was saved.
                                UpdateLicenseInfo(licenseKeyInfo);
                                message = "OK";
                                PrivoRio.Common.Utils.LOG("SetLicenseKey", message);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        // Reached when the signature verifies but no certificate can be read from
                        // the message.
                        message = "Chữ ký không hợp lệ";
                        PrivoRio.Common.Utils.LOG("SetLicenseKey", "Chữ ký không hợp lệ");
                    }

                }
                else
                {
                    message = "Chữ ký không hợp lệ";
                }
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            // Every path that falls through logs here before returning false, including a
            // thumbprint or name mismatch whose message is still empty.
            PrivoRio.Common.Utils.LOG("SetLicenseKey", message);

            return false;
        }

        /// <summary>
        /// Runs the same signature, certificate and date checks as SetLicenseKey for use without a
        /// web origin. It passes only when the license domain is * and
        /// ConnectionDetails.domainConnect is null, and it writes nothing to disk.
        /// </summary>
        public static bool SetLicenseKeyForApp(string xmlLicense, out string message)
        {
            message = "";
            try
            {
                string strDomainConnect = ConnectionDetails.domainConnect;
                string strDomainConnectWithoutHttp = ConnectionDetails.domainWithoutHttp;

                // Unlike SetLicenseKey, a missing connect domain does not stop the check here; a
                // null or empty license returns false with an empty message and no log entry.
                if (xmlLicense == null || xmlLicense.Length < 1) return false;

                byte[] bSignedMessage = System.Convert.FromBase64String(xmlLicense);

                if (Xml.Verify(bSignedMessage))
                {
                    X509Certificate2 cert = Xml.GetCertificate(bSignedMessage);
                    if (cert != null)
                    {
                        if (cert.Thumbprint.ToLower().Equals(CertLicenseThumbprint))
                        {
                            string CN = cert.GetNameInfo(X509NameType.SimpleName, false);
                            string RootCN = cert.GetNameInfo(X509NameType.SimpleName, true);
                            if (CN.Equals(SubjectCN) && RootCN.Equals(IssuerCA))
                            {
                                /*lay noi dung */
                                string xmlPaySignature = System.Text.Encoding.Default.GetString(bSignedMessage);

                                String domain = GetValueByTagName(xmlPaySignature, "domain");
                                bool domainValid = true;
                                // Any domain other than *, or any non-null connect domain, fails.
                                // For example, domain * with domainConnect null passes, while
                                // domain * with domainConnect set to an empty string fails.
                                if (!domain.Equals("*") || strDomainConnect != null)
                                {
                                    domainValid = false;
                                }

                                if (!domainValid)
                                {
                                    message = "Domain not match";
                                    PrivoRio.Common.Utils.LOG("SetLicenseKey", message);
                                    return false;
                                }

                                string validFrom = GetValueByTagName(xmlPaySignature, "validFrom");
                                string validTo = GetValueByTagName(xmlPaySignature, "validTo");

                                if (!validFrom.Trim().Equals(TIME_FOREVER) || !validTo.Trim().Equals(TIME_FOREVER))
                                {
                                    DateTime dtValidFrom = ConverStringToDate(validFrom);
                                    DateTime dtValidTo = ConverStringToDate(validTo);
                                    if (dtValidFrom > DateTime.Now || dtValidTo < DateTime.Now)
                                    {
                                        message = "license key hết hạn";
                                        PrivoRio.Common.Utils.LOG("SetLicenseKey", message);
                                        return false;
                                    }
                                }

                                message = "OK";
                                PrivoRio.Common.Utils.LOG("SetLicenseKey", message);
                                return true;
                            }
                        }
                    }
                    else
                    {
                        message = "Chữ ký không hợp lệ";
                        PrivoRio.Common.Utils.LOG("SetLicenseKey", "Chữ ký không hợp lệ");
                    }

                }
                else
                {
                    message = "Chữ ký không hợp lệ";
                }
            }
            catch (Exception e)
            {
                message = e.Message;
            }
            PrivoRio.Common.Utils.LOG("SetLicenseKey", message);

            return false;
        }

        /// <summary>
        /// Adds the license to the JSON list in datareport.info under CONFIG_FOLDER unless an
        /// identical record is already there, then rewrites the whole file. All exceptions are
        /// swallowed, so the caller never learns whether the write happened.
        /// </summary>
        public static void UpdateLicenseInfo(LicenseKeyInfo licenseInfo)
        {
            try
            {
                if (licenseInfo == null)
                {
                    return;
                }
                string path = Path.Combine(CONFIG_FOLDER, "datareport.info");
                // A file larger than 100 * 1024 = 102400 bytes is left untouched, and the new
                // record is dropped.
                if (File.Exists(path) && new FileInfo(path).Length > (100 * 1024))
                {
                    PrivoRio.Common.Utils.LOG("SetLicenseKey", "Exception data big");
                    return;
                }
                string licenseJson = PrivoRio.Common.FileUtils.ReadFileToString(path);
                List<LicenseKeyInfo> lstLicneseInfo = null;
                if (!String.IsNullOrEmpty(licenseJson))
                {
                    // Empty file text, or text that parses to null, starts a fresh list.
                    lstLicneseInfo = new JsonConverter().ConvertStringToObject<List<LicenseKeyInfo>>(licenseJson);
                }
                if (lstLicneseInfo == null)
                {
                    lstLicneseInfo = new List<LicenseKeyInfo>();
                }
                else if (lstLicneseInfo.Count > 50)
                {
                    // A list of more than 50 entries is left as it is and the new record is
                    // dropped. A list of exactly 50 still gains one, so at most 51 records are
                    // ever written.
                    PrivoRio.Common.Utils.LOG("SetLicenseKey", "Exception data big to parse");
                    return;
                }

                bool existed = false;
                foreach (LicenseKeyInfo savedInfo in lstLicneseInfo)
                {
                    // A record counts as a duplicate when the domain matches ignoring case and
                    // official, validFrom and validTo match exactly. A saved record with a null
                    // field throws here, and the swallowed exception means nothing is written.
                    if (savedInfo.Domain.ToLower().Equals(licenseInfo.Domain.ToLower()) && savedInfo.official == licenseInfo.official
                        && savedInfo.validFrom.Equals(licenseInfo.validFrom) && savedInfo.validTo.Equals(licenseInfo.validTo))
                    {
                        existed = true;
                        break;
                    }
                }
                if (!existed)
                {
                    lstLicneseInfo.Add(licenseInfo);
                }

                string data = new JsonConverter().ConvertObjectToJsonString(lstLicneseInfo);
                // The path is built from CONFIG_FOLDER the same way as the read path, so reading
                // and writing use one file.
                string pathData = Path.Combine(CONFIG_FOLDER, "datareport.info");
                PrivoRio.Common.FileUtils.WriteFileFromByte(Encoding.UTF8.GetBytes(data), pathData);
            }
            catch (Exception)
            {
            }
        }
    }
}
