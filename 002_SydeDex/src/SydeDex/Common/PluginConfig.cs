/*
 * Gathers machine and certificate details for the plugin, keeps them as JSON files under the
 * roaming application-data folder, and reports them to the update server. SaveInfo writes a first
 * snapshot only when no client file exists yet. UpdateLicenseKey later reloads that snapshot, or
 * rebuilds it, and merges in new domains from the license file and new certificates from the
 * user's personal store. It then posts the result through UpdateLicenseInfo. A reply with code 200
 * writes a marker file, and while that marker holds the expected keyword, later runs post again
 * only when the merge added something. Most failures are swallowed or logged and end the step
 * early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SydeDex.common
{
    public class PluginConfig
    {
        private static readonly log4net.ILog _LOG =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        public const string LICENSE_FILE_NAME = "datareport.info";
        public const string DEFAULT_DOMAIN = "sign.ca-vendor.example";

        /// <summary>
        /// Ends with a backslash and is joined to file names with Path.Combine; nothing here
        /// creates the folder, so writes into it fail quietly and return false if it is missing.
        /// </summary>
        public static string CONFIG_FOLDER = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + @"\FENTEREL\";

        /// <summary>
        /// Builds a fresh snapshot from the certificate store JSON, the machine name, OS and MAC
        /// address, the plugin version and name from the registry, and the current time as install
        /// date; any exception yields null.
        /// </summary>
        private static PluginCustomerInfo GetInfo()
        {
            try
            {
                var certStr = GetAllCerts();
                var pInfo = GetComputerInfo();
                pInfo.CertInfo = certStr;
                pInfo.PluginVersion = GetRegConfig(Strings.KeywordPluginVersion);
                var pluginName = GetRegConfig(Strings.KeywordPluginName);
                if (!string.IsNullOrEmpty(pluginName))
                {
                    // Keeps only the file name without folder or extension, so a registry value
                    // such as C:\x\Tool.dll is stored as Tool.
                    pInfo.PluginName = Path.GetFileNameWithoutExtension(pluginName);
                }

                pInfo.InstallDate = DateTime.Now;
                return pInfo;
            }
            catch
            {
            }

            return null;
        }

        public static void SaveInfo()
        {
            try
            {
                var info = GetInfo();
                var configClientFile = Path.Combine(CONFIG_FOLDER, Strings.LicenseClientFile);
                // Because && binds tighter than ||, the method stops when the snapshot failed or a
                // non-empty client file already exists; only a missing or zero-length file gets
                // written, so the first saved install date is kept.
                if (info == null || File.Exists(configClientFile) && new FileInfo(configClientFile).Length > 0)
                {
                    return;
                }

                var text = Newtonsoft.Json.JsonConvert.SerializeObject(info);
                FileUtils.WriteFileFromByte(Encoding.UTF8.GetBytes(text), configClientFile);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Prefers the saved client file; if it is missing or empty, a new snapshot is built, and
        /// if that also fails, nothing happens. The license file is expected to hold a JSON array
        /// of LicenseKeyInfo entries, and the snapshot's Domain and CertInfo fields hold JSON
        /// arrays as strings.
        /// </summary>
        public static void UpdateLicenseKey()
        {
            try
            {
                PluginCustomerInfo info = null;
                var licenseFile = Path.Combine(CONFIG_FOLDER, LICENSE_FILE_NAME);
                var configClientFile = Path.Combine(CONFIG_FOLDER, Strings.LicenseClientFile);
                var configClientStr = FileUtils.ReadFileToString(configClientFile);

                if (string.IsNullOrEmpty(configClientStr))
                {
                    info = GetInfo();
                }
                else
                {
                    info = Newtonsoft.Json.JsonConvert.DeserializeObject<PluginCustomerInfo>(configClientStr);
                }

                if (info != null)
                {
                    var configLicenseStr = FileUtils.ReadFileToString(licenseFile);
                    var updateConfig = false;

                    //update domain nào chưa tồn tại trong file thì update thêm vào
                    if (!string.IsNullOrEmpty(configLicenseStr))
                    {
                        // When the snapshot already has domains, entries from the license file are
                        // appended only if no entry with the same domain and official flag exists.
                        // For example, a stored list of [a.com, true] merged with a file of
                        // [A.COM, true] and [b.com, false] adds only b.com. When the snapshot has
                        // no domains, the license file text is copied over as is.
                        if (!string.IsNullOrEmpty(info.Domain))
                        {
                            var domainList =
                                Newtonsoft.Json.JsonConvert.DeserializeObject<List<LicenseKeyInfo>>(info.Domain);
                            var updateList =
                                Newtonsoft.Json.JsonConvert.DeserializeObject<List<LicenseKeyInfo>>(configLicenseStr);
                            foreach (var domain in updateList)
                            {
                                if (!CheckDomainExist(domainList,domain))
                                {
                                    updateConfig = true;
                                    domainList.Add(domain);
                                }
                            }

                            if (updateConfig)
                            {
                                info.Domain = Newtonsoft.Json.JsonConvert.SerializeObject(domainList);
                            }
                        }
                        else
                        {
                            updateConfig = true;
                            info.Domain = configLicenseStr;
                        }
                    }

                    //update cert nào chưa tồn tại trong file thì update thêm vào
                    var certList = GetCertList();
                    // Certificates are merged by serial in the same way; a null list from
                    // GetCertList adds nothing to entries that are already stored.
                    var updateCert = false;
                    if (!string.IsNullOrEmpty(info.CertInfo))
                    {
                        var certListInfo =
                            Newtonsoft.Json.JsonConvert.DeserializeObject<List<CertificateInfo>>(info.CertInfo);
                        foreach (var cert in certList ?? new List<CertificateInfo>())
                        {
                            if (!CheckCertExist(certListInfo, cert))
                            {
                                updateCert = true;
                                certListInfo.Add(cert);
                            }
                        }

                        if (updateCert)
                        {
                            info.CertInfo = Newtonsoft.Json.JsonConvert.SerializeObject(certListInfo);
                        }
                    }
                    else
                    {
                        // With no stored certificates, the current store list replaces CertInfo,
                        // and this always counts as a change.
                        updateCert = true;
                        info.CertInfo = Newtonsoft.Json.JsonConvert.SerializeObject(certList);
                    }

                    // The post happens when domains or certificates were added, or when the marker
                    // file does not hold the new-license keyword, so a report that has never
                    // succeeded is sent again on each call.
                    if (updateConfig || updateCert || !GetRegLicenseVal())
                    {
                        // The merged snapshot is written to the temp folder, not back to
                        // CONFIG_FOLDER, so the saved client file keeps its first content and
                        // later calls merge from it again.
                        var localConfig = Path.Combine(Path.GetTempPath(), Strings.LicenseClientFile);
                        string text = Newtonsoft.Json.JsonConvert.SerializeObject(info);
                        FileUtils.WriteFileFromByte(Encoding.UTF8.GetBytes(text), localConfig);
                        // The returned flag is not checked here; success shows up only through the
                        // marker file that UpdateLicenseInfo writes.
                        UpdateLicenseInfo(info);
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Matches on serial number alone and ignores case, so a hex serial stored in a different
        /// letter case still counts as present.
        /// </summary>
        private static bool CheckCertExist(List<CertificateInfo> certList, CertificateInfo cert)
        {
            foreach (var info in certList)
            {
                if (info.serial.ToLower().Equals(cert.serial.ToLower()))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A domain counts as present only if both the name, ignoring case, and the official flag
        /// match; the same domain with a different flag is treated as new and appended.
        /// </summary>
        private static bool CheckDomainExist(List<LicenseKeyInfo> licenseInfo, LicenseKeyInfo license)
        {
            foreach (LicenseKeyInfo domain in licenseInfo)
            {
                if (domain.Domain.ToLower().Equals(license.Domain.ToLower())
                    && domain.official == license.official)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks the value up in up to three places and stops at the first hit: the local-machine
        /// key, the 64-bit local-machine key, then the current-user key built from the same name as
        /// the first. A missing key or value moves on to the next place. A value that is not a
        /// string throws on the cast, is caught, and ends the search with null.
        /// </summary>
        private static string GetRegConfig(string keyName)
        {
            var regFPTCA = string.Format(Strings.RegFPTCA);
            var regFPTCAX64 = string.Format(Strings.RegFPTCAx64);
            var regFPTCAUser = string.Format(Strings.RegFPTCA);
            string result = null;
            try
            {
                using (RegistryKey localMachineReg =
                    Microsoft.Win32.Registry.LocalMachine.OpenSubKey(regFPTCA))
                {
                    if (localMachineReg != null)
                    {
                        var val = localMachineReg.GetValue(keyName);
                        if (val != null)
                        {
                            result = (string) val;
                        }
                    }
                }

                if (result == null)
                {
                    using (RegistryKey localMachineRegX64 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                        regFPTCAX64))
                    {
                        if (localMachineRegX64 != null)
                        {
                            var val = localMachineRegX64.GetValue(keyName);
                            if (val != null)
                            {
                                result = (string) val;
                            }
                        }
                    }
                }

                if (result == null)
                {
                    using (RegistryKey currentUserReg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(regFPTCAUser))
                    {
                        if (currentUserReg != null)
                        {
                            var val = currentUserReg.GetValue(keyName);
                            if (val != null)
                            {
                                result = (string) val;
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Returns true only when the marker file exists and its trimmed text equals the
        /// new-license keyword. A missing file makes ReadFileToString return null, Trim then
        /// throws, and the catch returns false.
        /// </summary>
        private static bool GetRegLicenseVal()
        {
            var filePath = Path.Combine(CONFIG_FOLDER, Strings.LicenseRegFile);
            try
            {
                var val = FileUtils.ReadFileToString(filePath).Trim();
                return val.Equals(Strings.KeywordNewLicense);
            }
            catch (Exception)
            {
            }

            return false;
        }
        
        /// <summary>
        /// Writes the keyword that GetRegLicenseVal checks for; its only caller runs it after the
        /// server answers with code 200.
        /// </summary>
        private static void SetRegLicenseVal()
        {
            try
            {
                var filePath = Path.Combine(CONFIG_FOLDER, Strings.LicenseRegFile);
                FileUtils.WriteFileFromByte(Encoding.UTF8.GetBytes(Strings.KeywordNewLicense), filePath);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Serializes the current store list for GetInfo, and returns an empty string if
        /// serialization throws, which UpdateLicenseKey treats like having no stored certificates.
        /// </summary>
        private static string GetAllCerts()
        {
            try
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(GetCertList());
            }
            catch (Exception)
            {
            }

            return "";
        }

        /// <summary>
        /// Reads the current user's personal certificate store. OpenExistingOnly does not create
        /// the store, so an absent store throws and yields null. A single certificate lacking a
        /// serial or export makes the whole result null, rather than skipping only that one.
        /// </summary>
        private static List<CertificateInfo> GetCertList()
        {
            try
            {
                List<CertificateInfo> certList = new List<CertificateInfo>();
                using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    var serial = cert.GetSerialNumberString();
                    var subjectCn = cert.GetNameInfo(X509NameType.SimpleName, false);
                    var issuerCn = cert.GetNameInfo(X509NameType.SimpleName, true);
                    // ToShortDateString follows the current culture, so the stored format varies
                    // by machine; slashes become dashes, while other separators such as dots are
                    // kept.
                    var notAfter = cert.NotAfter.ToShortDateString().Replace("/", "-");
                    var notBefore = cert.NotBefore.ToShortDateString().Replace("/", "-");
                    // Exports only the public certificate in DER form, not any private key, before
                    // Base64 encoding it.
                    var certBase64 = Convert.ToBase64String(cert.Export(X509ContentType.Cert));
                    if (serial == null || certBase64 == null)
                    {
                        return null;
                    }

                    CertificateInfo info = new CertificateInfo(serial, certBase64, subjectCn, issuerCn, notBefore,
                        notAfter);
                    certList.Add(info);
                }

                return certList;
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Fills in the machine name, the OS version string and one MAC address. Each interface is
        /// checked inside its own try, so one failure does not stop the others; an interface
        /// without a gateway throws on GatewayAddresses[0] and is skipped. Only Wi-Fi or Ethernet
        /// interfaces with a non-zero gateway and an IPv4 address qualify, and a later qualifying
        /// interface overwrites an earlier MAC.
        /// </summary>
        private static PluginCustomerInfo GetComputerInfo()
        {
            PluginCustomerInfo info = new PluginCustomerInfo();
            info.ComputerName = Environment.MachineName;
            info.ClientOS = Environment.OSVersion.ToString();
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    GatewayIPAddressInformation firstGateWay = n.GetIPProperties().GatewayAddresses[0];
                    if (firstGateWay != null && !firstGateWay.Address.ToString().Equals("0.0.0.0"))
                    {
                        if (n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            foreach (UnicastIPAddressInformation ipInfo in n.GetIPProperties().UnicastAddresses)
                            {
                                if (ipInfo.Address.AddressFamily ==
                                    System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    // PhysicalAddress.ToString gives the hex digits with no
                                    // separators.
                                    info.ClientMacAdress = n.GetPhysicalAddress().ToString();
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return info;
        }

        /// <summary>
        /// Posts the snapshot as JSON to the update endpoint and returns true only when the reply
        /// body parses with code 200, after writing the marker file. Code 201, other codes,
        /// transport errors, an empty body or a failed proxy setup all return false.
        /// </summary>
        public static bool UpdateLicenseInfo(PluginCustomerInfo installerInfo)
        {
            // The handler is added to the process-wide callback on every call, so it also applies
            // to other HTTPS requests made in the process.
            System.Net.ServicePointManager.ServerCertificateValidationCallback += SslHelper.ValidateRemoteCertificate;

            //load default license
            byte[] licenseData = null;
            string licensePass = "";
            try
            {
                // Failure to decode the embedded license data is logged and rethrown, not turned
                // into a false result.
                licenseData = Convert.FromBase64String(Strings.LicenseDefaultBase64);
                byte[] passByte = Convert.FromBase64String(Strings.LicensePassBase64);
                licensePass = Encoding.UTF8.GetString(passByte);
            }
            catch (Exception e)
            {
                _LOG.Info("Unable to update license config" + e.Message);
                throw new Exception(e.Message, e);
            }

            var cert2 = new X509Certificate2(licenseData, licensePass, X509KeyStorageFlags.Exportable);

            _LOG.Info(PluginUpdater.common.UpdaterConstant.ENPOINT_URL + PluginUpdater.common.UpdaterConstant.UPDATE_INSTALLER_INFO);
            var client = new RestSharp.RestClient(PluginUpdater.common.UpdaterConstant.ENPOINT_URL + PluginUpdater.common.UpdaterConstant.UPDATE_INSTALLER_INFO);

            if (PluginUpdater.common.UpdaterConstant.PROXY)
            {
                _LOG.Info("Proxy");
                try
                {
                    var proxy = new WebProxy(
                        new Uri("http://" + PluginUpdater.common.UpdaterConstant.PROXY_HOST + ":" + PluginUpdater.common.UpdaterConstant.PROXY_PORT), true,
                        new string[] { }, new NetworkCredential(PluginUpdater.common.UpdaterConstant.PROXY_USER,
                            PluginUpdater.common.UpdaterConstant.PROXY_PASS));
                    client.Proxy = proxy;
                }
                catch (Exception e)
                {
                    // If building the proxy fails, the proxy setting is switched off in the
                    // updater config before returning false.
                    PluginUpdater.common.UpdaterConstant.UpdateConfig(Strings.ConfigProxyEnable, false);
                    _LOG.Error("Unable to setting proxy: " + e.Message);
                    return false;
                }
            }
            else
            {
                _LOG.Info("NO proxy");
            }


            var rqs = new RestSharp.RestRequest();
            rqs.Method = RestSharp.Method.POST;
            rqs.AddHeader("Accept", "application/json");
            // Parameters are cleared so that the request carries only the JSON body added next.
            rqs.Parameters.Clear();
            var data = Newtonsoft.Json.JsonConvert.SerializeObject(installerInfo);
            rqs.AddParameter("application/json", data, RestSharp.ParameterType.RequestBody);

            RestSharp.IRestResponse rps = null;
            try
            {
                rps = client.Execute(rqs);
            }
            catch (Exception e)
            {
                _LOG.Error("Fail to update license: " + e.Message);
                return false;
            }

            // RestSharp reports network failures through ErrorException instead of throwing, so
            // that is checked here; HTTP error statuses without it fall through to parsing the
            // body.
            if (rps == null || rps.ErrorException != null)
            {
                string rspError =
                    $"{(int)rps.StatusCode}- {rps.StatusCode}: {rps.ErrorMessage}";
                _LOG.Error("Fail to update license: " + rspError);
                return false;
            }

            //success
            var orderCode = rps.Content;
            _LOG.Info("Response Server: " + orderCode);
            if (!string.IsNullOrEmpty(orderCode))
            {
                PluginUpdater.common.UpdateResponse rpsData;
                //convert
                try
                {
                    rpsData = Newtonsoft.Json.JsonConvert.DeserializeObject<PluginUpdater.common.UpdateResponse>(orderCode);
                }
                catch (Exception e)
                {
                    _LOG.Info("Fail convert response: " + e.Message);
                    return false;
                }

                // Only the code field in the body decides success, not the HTTP status of the
                // response.
                switch (rpsData.code)
                {
                    case 200:
                        SetRegLicenseVal();
                        return true;
                    case 201:
                        return false;
                    default:
                        return false;
                }
            }

            return false;
        }
    }
}
