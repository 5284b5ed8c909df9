/*
 * Validates a Base64-encoded, signed XML license against a fixed signing certificate, an
 * allowed-domain list and a validity window. SetLicenseKey and SetLicenseKeyForApp follow the same
 * sequence. They decode the text, ask Xml.Verify to check it, take the embedded certificate from
 * Xml.GetCertificate and compare its thumbprint and its subject and issuer simple names with the
 * constants. Then they read the Domain, TimeValidFrom and TimeValidTo elements through
 * GetValueByTagName. They differ only in the domain rule: SetLicenseKey matches the list against
 * the ConnectionDetails domains, while SetLicenseKeyForApp accepts only "*" and only while
 * ConnectionDetails.domainConnect is null.
 */
namespace WebSocketsCmd.Server;

using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using InternetExplorerModule;
using PrivoRio.Common;
using PrivoRio.Signatures;

public class LicenseKey
{

    /// <summary>
    /// Compared with the certificate thumbprint after lowercasing, so this constant must stay
    /// lowercase hex.
    /// </summary>
    private static readonly string CertLicenseThumbprint = "683fd9f6842e028e0e62a40b007f33d7a01ad253";
    private static readonly string IssuerCA = "Chungthu so cong cong Cuc chung thuc dien tu quoc gia CA";
    private static readonly string SubjectCN = "Sample License Signing Station";
    /// <summary>
    /// When both the TimeValidFrom and TimeValidTo texts, trimmed, equal this exact string, the
    /// date check is skipped.
    /// </summary>
    private static readonly string TIME_FOREVER = "00:00:00 01/01/1753";
    /// <summary>
    /// Returns the inner XML of the element named tag only when exactly one such element exists.
    /// Zero or several matches, null or empty inputs, or malformed XML all give null. InnerXml
    /// keeps markup, so "a&amp;amp;b" comes back escaped.
    /// </summary>
    public static string GetValueByTagName(string data, string tag)
    {
        if (string.IsNullOrEmpty(data) || string.IsNullOrEmpty(tag))
            return null;
        XmlDocument doc = new XmlDocument();
        // With no resolver, LoadXml does not fetch external DTDs or entities.
        doc.XmlResolver = null;
        XmlNodeList list;
        string value = null;
        try
        {
            doc.LoadXml(data);
            list = doc.GetElementsByTagName(tag);
            if (list.Count == 1)
                value = list.Item(0).InnerXml;
        }
        catch (Exception ex)
        {
            Utils.LOG("LicenseKey_GetValueByTagName", ex.Message);
        }
        return value;
    }
    /// <summary>
    /// Takes the text before the first space, splits it on '/' and reads month, day, year. For
    /// example "03/15/2025 10:00" gives March 15, 2025 at midnight. Fewer than three parts, or
    /// non-numeric parts, throw.
    /// </summary>
    private static DateTime ConverStringToDate(string source)
    {
        string spl_1 = source.Split(' ')[0];
        string[] arrDate = spl_1.Split('/');
        int mm = int.Parse(arrDate[0]);
        int dd = int.Parse(arrDate[1]);
        int yy = int.Parse(arrDate[2]);
        return new DateTime(yy, mm, dd);
    }
    /// <summary>
    /// Returns true only when every check passes, with message set to the outcome. A failed
    /// thumbprint or name check falls through to the final log with message still empty. An
    /// exception makes its text the message.
    /// </summary>
    public static bool SetLicenseKey(string xmlLicense, out string message)
    {
        message = "";
        try
        {
            string domainConnect = ConnectionDetails.domainConnect;
            string domainWithoutHttp = ConnectionDetails.domainWithoutHttp;
            Utils.LOG("LicenseKey_SetLicenseKey", "Domain S.H.T.K: " + domainConnect);
            Utils.LOG("LicenseKey_SetLicenseKey", "Domain S.H.T.K: " + domainWithoutHttp);
            // This early return happens before any logging and leaves message empty.
            if (xmlLicense == null || xmlLicense.Length < 1 || domainConnect == null || domainConnect.Length < 1)
                return false;
            // Invalid Base64 throws FormatException here, which the catch turns into the message.
            byte[] dataLicense = Convert.FromBase64String(xmlLicense);
            bool isValidateLicense = Xml.Verify(dataLicense);
            if (isValidateLicense)
            {
                X509Certificate2 certificate = Xml.GetCertificate(dataLicense);
                if (certificate != null)
                {
                    //verify sign certificate
                    string thumbprint = certificate.Thumbprint;
                    if (thumbprint.ToLower().Equals(CertLicenseThumbprint))
                    {
                        //verify cn
                        string subjectCN = certificate.GetNameInfo(X509NameType.SimpleName, false);
                        string issuerCA = certificate.GetNameInfo(X509NameType.SimpleName, true);
                        if (subjectCN.Equals(SubjectCN) && issuerCA.Equals(IssuerCA))
                        {
                            string originalData = Encoding.Default.GetString(dataLicense);
                            // If the Domain element is missing or repeated, value is null and the
                            // call below throws, which ends in the catch.
                            string value = GetValueByTagName(originalData, "Domain");
                            bool isValid = true;
                            // "*" accepts any domain. Otherwise each comma-separated entry,
                            // untrimmed, must equal either domain, or end domainConnect at a '.'
                            // or '/' boundary.
                            if (!value.Equals("*"))
                            {
                                isValid = false;
                                string[] array = value.Split(',');
                                foreach(string st in array)
                                {
                                    if(st.Equals(domainConnect) || st.Equals(domainWithoutHttp))
                                    {
                                        isValid = true;
                                        break;
                                    }
                                    else if (st.Length > 0 && domainConnect.Contains(st))
                                    {
                                        int index = domainConnect.LastIndexOf(st);
                                        string phan_cat = domainConnect.Substring(index + st.Length, domainConnect.Length - index - st.Length);
                                        // When the match starts at index 0 there is no preceding
                                        // character, so '/' stands in and the boundary test
                                        // passes.
                                        char truoc = index > 0 ? domainConnect[index - 1] : '/';
                                        if ((string.IsNullOrEmpty(phan_cat) || phan_cat.Equals("/")) && (truoc == '.' || truoc == '/'))
                                        {
                                            isValid = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            if (!isValid)
                            {
                                message = "Sai domain auth";
                                Utils.LOG("LicenseKey_SetLicenseKey", message);
                                return false;
                            }
                            string timeValidFromString = GetValueByTagName(originalData, "TimeValidFrom");
                            string timeValidToString = GetValueByTagName(originalData, "TimeValidTo");
                            // If either text differs from TIME_FOREVER, both are parsed, so one
                            // sentinel beside one real date still goes through ConverStringToDate.
                            if (!timeValidFromString.Trim().Equals(TIME_FOREVER) || !timeValidToString.Trim().Equals(TIME_FOREVER))
                            {
                                DateTime timeValidFrom, timeValidTo;
                                timeValidFrom = ConverStringToDate(timeValidFromString);
                                timeValidTo = ConverStringToDate(timeValidToString);
                                // Parsed dates fall at midnight, so a TimeValidTo of 03/15/2025
                                // already fails at any moment after midnight starting that day.
                                if (timeValidFrom > DateTime.Now || timeValidTo < DateTime.Now)
                                {
                                    message = "Gióa phép hết hạn";
                                    Utils.LOG("LicenseKey_SetLicenseKey", message);
                                    return false;
                                }
                            }
                            message = "Hợp lệ";
                            Utils.LOG("LicenseKey_SetLicenseKey", message);
                            return true;
                        }
                    }
                }
                else
                {
                    message = "Giấy phép không hợp lệ";
                    Utils.LOG("LicenseKey_SetLicenseKey", "Khong tim thay thu cua so!");
                }
            }
            else
            {
                message = "Giấy phép không hợp lệ";
            }
        }
        catch (Exception e)
        {
            message = e.Message;
        }
        Utils.LOG("LicenseKey_SetLicenseKey", message);
        return false;
    }
    
    
    /// <summary>
    /// Same checks as SetLicenseKey, but domainConnect may be null and is not matched against any
    /// list.
    /// </summary>
    public static bool SetLicenseKeyForApp(string xmlLicense, out string message)
    {
        message = "";
        try
        {
            string domainConnect = ConnectionDetails.domainConnect;
            string domainWithoutHttp = ConnectionDetails.domainWithoutHttp;
            if (xmlLicense == null || xmlLicense.Length < 1)
                return false;
            byte[] dataLicense = Convert.FromBase64String(xmlLicense);
            bool isValidateLicense = Xml.Verify(dataLicense);
            if (isValidateLicense)
            {
                X509Certificate2 certificate = Xml.GetCertificate(dataLicense);
                if (certificate != null)
                {
                    //verify sign certificate
                    string thumbprint = certificate.Thumbprint;
                    if (thumbprint.ToLower().Equals(CertLicenseThumbprint))
                    {
                        //verify cn
                        string subjectCN = certificate.GetNameInfo(X509NameType.SimpleName, false);
                        string issuerCA = certificate.GetNameInfo(X509NameType.SimpleName, true);
                        if (subjectCN.Equals(SubjectCN) && issuerCA.Equals(IssuerCA))
                        {
                            string originalData = Encoding.Default.GetString(dataLicense);
                            string value = GetValueByTagName(originalData, "Domain");
                            bool isValid = true;
                            // Passes only for Domain "*" with domainConnect null. A "*" license
                            // while domainConnect is set, or any specific domain list, gets the
                            // domain-mismatch message.
                            if (!value.Equals("*") || domainConnect != null)
                            {
                                isValid = false;
                            }
                            if (!isValid)
                            {
                                message = "Sai domain auth";
                                Utils.LOG("LicenseKey_SetLicenseKey", message);
                                return false;
                            }
                            string timeValidFromString = GetValueByTagName(originalData, "TimeValidFrom");
                            string timeValidToString = GetValueByTagName(originalData, "TimeValidTo");
                            // The date rule is the same as in SetLicenseKey: skipped only when
                            // both texts equal TIME_FOREVER.
                            if (!timeValidFromString.Trim().Equals(TIME_FOREVER) || !timeValidToString.Trim().Equals(TIME_FOREVER))
                            {
                                DateTime timeValidFrom, timeValidTo;
                                timeValidFrom = ConverStringToDate(timeValidFromString);
                                timeValidTo = ConverStringToDate(timeValidToString);
                                if (timeValidFrom > DateTime.Now || timeValidTo < DateTime.Now)
                                {
                                    message = "Gióa phép hết hạn";
                                    Utils.LOG("LicenseKey_SetLicenseKey", message);
                                    return false;
                                }
                            }
                            message = "Hợp lệ";
                            Utils.LOG("LicenseKey_SetLicenseKey", message);
                            return true;
                        }
                    }
                }
                else
                {
                    message = "Giấy phép không hợp lệ";
                    Utils.LOG("LicenseKey_SetLicenseKey", "Khong tim thay thu cua so!");
                }
            }
            else
            {
                message = "Giấy phép không hợp lệ";
            }
        }
        catch (Exception e)
        {
            // The exception text becomes the message, which is then logged below before false is
            // returned.
            message = e.Message;
        }
        Utils.LOG("LicenseKey_SetLicenseKey", message);
        return false;
    }
}
