/*
 * Checks a remote update server for a newer package and downloads it, keeping all results in
 * static fields shared across calls. CheckForUpdate reads the installed version from the Windows
 * uninstall registry entry and sends it in an HTTPS GET that presents a client certificate,
 * optionally through a proxy. For a server code of 200 it picks the newest entry whose domain is
 * "default" or matches a domain in the local license file, and stores that entry's download URL,
 * version, date and size. Any other outcome returns false and leaves a user-facing message and
 * message type for GetErrorMsg and GetMsgType. DownloadUpdatePackage relies on the stored URL, so
 * it only works after a successful check; it downloads asynchronously and reports to the
 * UpdateDialog it was given.
 */
using log4net;
using Microsoft.Win32;
using Newtonsoft.Json;
using PluginUpdater.common;
using RestSharp;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SydeDex;
using SydeDex.common;
using SydeDex.dialog;
using Properties = SydeDex.Properties;

namespace PluginUpdater.common
{
    class Updater
    {
        /// <summary>
        /// Logger named after the declaring class, found through reflection.
        /// </summary>
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);
        /// <summary>
        /// Saved by DownloadUpdatePackage so the static download event handlers can report to it;
        /// those handlers use it without a null check.
        /// </summary>
        private static UpdateDialog _dialog;
        /// <summary>
        /// Set only when CheckForUpdate succeeds; while it is still empty, building the Uri in
        /// DownloadUpdatePackage throws and the download is skipped.
        /// </summary>
        private static string _url = "";
        private static string _version = "";
        private static string _releaseDate = "";
        private static string _fileSize = "";
        /// <summary>
        /// Reset to empty at the start of each check, once the certificate has been built.
        /// </summary>
        private static string _errorMsg = "";
        /// <summary>
        /// Tells the caller whether to show _errorMsg as an error or as information, for example
        /// the "already current" result.
        /// </summary>
        private static int _msgType = MessageDialog.ERROR_MESSAGE;
        
        /// <summary>
        /// WebClient that attaches the given client certificate to every request it creates.
        /// </summary>
        public class CertificateWebClient : WebClient
        {
            private readonly X509Certificate2 certificate;

            public CertificateWebClient(X509Certificate2 cert)
            {
                certificate = cert;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);

                // Assigning here replaces whatever validation callback is installed for the whole
                // process, unlike the += used in CheckForUpdate.
                ServicePointManager.ServerCertificateValidationCallback = SslHelper.ValidateRemoteCertificate;
                request.ClientCertificates.Add(certificate);

                return request;
            }
        }

        public static string GetErrorMsg()
        {
            return _errorMsg;
        }

        public static int GetMsgType()
        {
            return _msgType;
        }

        public static string GetLatestVersion()
        {
            return _version;
        }
        public static string GetReleaseDate()
        {
            return _releaseDate;
        }
        public static string GetFileSize()
        {
            return _fileSize;
        }
        /// <summary>
        /// Tries the native uninstall path first and then the Wow6432Node path, returning "" if
        /// neither key exists. If the key exists but has no DisplayVersion value, the result is
        /// null.
        /// </summary>
        public static string GetCurrentVersion()
        {
            string KEY_BASE = UpdaterConstant.REG_SUBKEY;
            string KEY_NAME = UpdaterConstant.APP_KEY;

            RegistryKey rk = Registry.LocalMachine;
            RegistryKey subKey = rk.OpenSubKey(KEY_BASE + KEY_NAME);
            if (subKey == null)
            {
                subKey = rk.OpenSubKey(UpdaterConstant.REG_SUBKEY_x64 + KEY_NAME);
            }
            if (subKey == null)
            {
                return "";
            }
            // Disposes the opened subkey once the value is read.
            using (subKey)
            {
                return (string)subKey.GetValue("DisplayVersion");
            }
        }

        /// <summary>
        /// Returns true only when a server entry applies to this install, storing its details for
        /// DownloadUpdatePackage and the getters. Failure to decode the certificate data is
        /// rethrown; every other failure returns false with _errorMsg set.
        /// </summary>
        public static bool CheckForUpdate()
        {
            // Adds the handler to the process-wide certificate validation callback used by this
            // request.
            ServicePointManager.ServerCertificateValidationCallback += SslHelper.ValidateRemoteCertificate;

            byte[] certificateAsBytes = null;
            string pass = "";
            try
            { 
                // Both constants are Base64 text: the first yields the certificate bytes and the
                // second the UTF-8 password that opens them.
                certificateAsBytes = Convert.FromBase64String(KeyCTX.CLIENT_P12_PATH);

                byte[] passwordBytestring = Convert.FromBase64String(KeyCTX.PASSWORD_P12);
                pass = Encoding.UTF8.GetString(passwordBytestring);
            }
            catch (Exception e)
            {
                _LOG.Info("checkForUpdate certificate " + e.Message);
                // Rethrown with the original exception kept as the inner exception.
                throw new Exception(e.Message, e);
            }

            X509Certificate2 certificate = new X509Certificate2(certificateAsBytes, pass, X509KeyStorageFlags.Exportable);

            _errorMsg = "";
            _LOG.Info("Beginning check for License Key");

            string currentVersion = GetCurrentVersion();

            _LOG.Info(UpdaterConstant.ENPOINT_URL + UpdaterConstant.CHECK_UPDATE_URL);
            RestClient client = new RestClient(UpdaterConstant.ENPOINT_URL + UpdaterConstant.CHECK_UPDATE_URL);
            // The certificate is offered to the server during the TLS handshake.
            client.ClientCertificates = new X509CertificateCollection { certificate };
             
            // If the proxy cannot be built, for example because host or port form an invalid URI,
            // "PROXY" is saved as false in settings. The in-memory UpdaterConstant.PROXY keeps its
            // value until LoadConfig runs again.
            if (UpdaterConstant.PROXY)
            {
                _LOG.Info("Use Proxy ");
                try
                {
                    WebProxy myProxy = new WebProxy(new Uri("http://" + UpdaterConstant.PROXY_HOST + ":" + UpdaterConstant.PROXY_PORT), true, new string[] { }, new NetworkCredential(UpdaterConstant.PROXY_USER, UpdaterConstant.PROXY_PASS));
                    client.Proxy = myProxy;
                }
                catch (Exception ex )
                {
                    UpdaterConstant.UpdateConfig("PROXY", false); 
                    _LOG.Error("new WebProxy : " + ex.Message);
                    _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + "Something Bad Success: " + ex.Message + Environment.NewLine + Properties.Resources.CONTACT_INFO;
                    _msgType = MessageDialog.ERROR_MESSAGE;
                    return false;
                }
            }
            else
            {
                _LOG.Info("NO Proxy ");
            }
            RestRequest request = new RestRequest(Method.GET);

            request.AddHeader("Accept", "application/json");
            request.Parameters.Clear();
            // On a GET, RestSharp sends this as a query string, as in ?currentVersion=1.2.0.
            request.AddParameter("currentVersion", currentVersion);

            IRestResponse response = null;
            try
            {
                // RestSharp usually reports transport failures in ErrorException, which is checked
                // below, rather than throwing; this catch handles what it does throw.
                response = client.Execute(request);
            } catch (Exception e)
            {
                _LOG.Error("client.Execute " + e.Message);
                _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + "Something Bad Success: " + e.Message;
                _msgType = MessageDialog.ERROR_MESSAGE;
                return false;
            }
            // An HTTP error status with no transport exception passes this check, and its body is
            // then parsed like a normal reply.
            if(response == null || response.ErrorException != null)
            {
                string errorMessage = String.Format("Code {0}, {1} - {2}", (int)response.StatusCode, response.StatusCode, response.ErrorMessage);
                _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + "Something Bad Success: " + response.ErrorMessage;
                string debugMsg = "Error : " + errorMessage;
                _LOG.Error("client.Execute " + debugMsg); 
                _msgType = MessageDialog.ERROR_MESSAGE;
                return false;
            }
            string msg = response.Content;
            _LOG.Info("ResponseMsg --> " + msg);

            // An empty body is reported as an error that shows the HTTP status code.
            if (!string.IsNullOrEmpty(msg))
            {
                UpdateResponse updateResponse = null;
                try {
                    updateResponse = JsonConvert.DeserializeObject<UpdateResponse>(msg);
                }
                catch (Exception e)
                {
                    _LOG.Info("read msg response " + e.Message);
                    _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + "Something Bad Success: " + e.Message;
                    _msgType = MessageDialog.ERROR_MESSAGE;
                    return false;
                }
                // This is the code field inside the JSON body, not the HTTP status: 200 means
                // entries were offered, 201 means the installed version is current, and anything
                // else shows the server's message.
                switch (updateResponse.code)
                {
                    case 200:
                        if(updateResponse.response != null && updateResponse.response.Count > 0)
                        {
                            // Sorts newest first by numeric version comparison, so "1.10.0" comes
                            // before "1.2.0", unlike a string sort. A version string that Version
                            // cannot parse throws out of CheckForUpdate.
                            updateResponse.response.Sort((x, y) => new Version(y.version).CompareTo(new Version(x.version)));

                            string CONFIG_FILE = Path.Combine(SydeDex.common.PluginConfig.CONFIG_FOLDER, SydeDex.common.PluginConfig.LICENSE_FILE_NAME);
                             
                            List<LicenseKeyInfo> licenseInfo = null;
                            // A missing or unparsable license file leaves licenseInfo null, so no
                            // entry matches, not even a "default" one, because the matching loop
                            // runs only when at least one license is present.
                            try
                            {
                                 licenseInfo = JsonConvert.DeserializeObject<List<LicenseKeyInfo>>(FileUtils.ReadFileToString(CONFIG_FILE));
                            }
                            catch (Exception)
                            {
                            }
                            if (licenseInfo != null && licenseInfo.Count > 0 )
                            {
                                foreach (ResponseContext responseContext in updateResponse.response)
                                {
                                    // A "default" entry applies to any install that has a license.
                                    // Because the list is sorted, the first match is the newest
                                    // entry that applies.
                                    if(responseContext.domain.Equals("default"))
                                    {
                                        _LOG.Info("Check for updates new version DEFAULT OK");
                                        _url = UpdaterConstant.ENPOINT_URL + UpdaterConstant.DOWNLOAD_URL + responseContext.url;
                                        _version = responseContext.version;
                                        _releaseDate = responseContext.releaseDate;
                                        _fileSize = responseContext.fileSize;
                                        return true;
                                    }
                                    // The domain field is a comma-separated list compared exactly,
                                    // with no trimming: "a.com, b.com" yields "a.com" and "
                                    // b.com", and the second does not match "b.com".
                                    string delimStr = responseContext.domain;
                                    char[] delimiter = { ',' };
                                    string[] namesArr;
                                    namesArr = delimStr.Split(delimiter);
                                    List<string> domains = new List<string>();
                                    domains.AddRange(namesArr);
                                    foreach (LicenseKeyInfo info in licenseInfo)
                                    {
                                        if (domains.Contains(info.Domain))
                                        {
                                            _LOG.Info("Check for updates new version DEFAULT OK");

                                            _url = UpdaterConstant.ENPOINT_URL + UpdaterConstant.DOWNLOAD_URL + responseContext.url;
                                            _version = responseContext.version;
                                            _releaseDate = responseContext.releaseDate;
                                            _fileSize = responseContext.fileSize;
                                            return true;
                                        }
                                    }
                                }
                            }
                            // No entry applied, so the result is shown as information together
                            // with the installed version.
                            _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + Properties.Resources.PHIEN_BAN_HIEN_TAI + GetCurrentVersion();
                            _msgType = MessageDialog.INFO_MESSAGE;
                            return false;
                        }
                        // Code 200 with no entries is reported as an error; the break leads to the
                        // final return false.
                        _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + Properties.Resources.KHONG_CO_GOI_CAP_NHAT;
                        _msgType = MessageDialog.ERROR_MESSAGE;
                        break;

                    case 201:
                        _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + Properties.Resources.PHIEN_BAN_HIEN_TAI + GetCurrentVersion();
                        _msgType = MessageDialog.INFO_MESSAGE;
                        return false;

                    default:
                        _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + "Something Bad Success: " + updateResponse.message;
                        _msgType = MessageDialog.ERROR_MESSAGE;
                        return false;
                }
            }
            else
            {
                _errorMsg = Properties.Resources.UPDATE_ERROR + Environment.NewLine + "Something Bad Success: " + response.StatusCode.ToString();
                _msgType = MessageDialog.ERROR_MESSAGE;
            }
            return false;
        }

        private static string _getDownloadLink()
        {
            return _url;
        }

        /// <summary>
        /// Handlers are attached to the supplied client on every call. The target path joins
        /// SETUP_FOLDER and SETUP_NAME by plain concatenation, so the separator must already be
        /// part of one of them. A bad URL is only logged, and the dialog is not told.
        /// </summary>
        public static void DownloadUpdatePackage(WebClient client, UpdateDialog dialog)
        {
            _dialog = dialog;

            _LOG.Info("DownloadUpdatePackageAsync method called ");

            String url = _getDownloadLink();

            Uri myUri = null;
            try
            {
                myUri = new Uri(url);
            }
            catch (Exception ex)
            {
                _LOG.Error("Exception : " + ex.Message);
                return;
            }
            _LOG.Info("URL Uri : " + myUri);
            try
            {
                client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(WebClientDownloadProgressChanged);
                client.DownloadFileCompleted += new AsyncCompletedEventHandler(WebClientDownloadCompleted);

                string tempdir = UpdateDialog.SETUP_FOLDER;
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(tempdir);

                // Returns at once; the outcome arrives through the two handlers attached above.
                client.DownloadFileAsync(myUri, tempdir + UpdateDialog.SETUP_NAME);
            }
            catch (Exception ex)
            {
                _LOG.Error("Exception : " + ex.Message);
                // Covers only failures to start the download; failures after it starts come
                // through WebClientDownloadCompleted.
                _dialog.InvokeErrorMessage(ex.Message);
            }
        }

        private static void WebClientDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // TotalBytesToReceive is -1 when the server sends no content length.
            _dialog.InvokeChangeProgressBar(e.ProgressPercentage, e.TotalBytesToReceive, e.BytesReceived);
        }

        /// <summary>
        /// Cancellation is only logged and the dialog is not notified. On error the dialog gets a
        /// fixed message, and the exception text goes only to the log.
        /// </summary>
        private static void WebClientDownloadCompleted(object sender, AsyncCompletedEventArgs args)
        {
            // Displays a message indicating that the download is complete.
            if (args.Cancelled)
            {
                _LOG.Info("WebClientDownloadCompleted canceled!");
                return;
            }
            if (args.Error != null)
            {
                _LOG.Error("WebClientDownloadCompleted : " + args.Error.Message);

                const string errorMessage = "There was an error downloading the update!";
                _dialog.InvokeErrorMessage(errorMessage);
            }
            else
            {
                _LOG.Info("WebClientDownloadCompleted Successfully!");
                _dialog.InvokeDownloadComplete();
            }
        }
    }
}
