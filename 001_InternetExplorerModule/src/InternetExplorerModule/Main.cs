/*
 * Takes JSON requests from client script and answers through the IEModuleDelegate event instead of
 * return values. Execute runs Handle on a new thread, and Handle works in four steps. It parses
 * func_id, args, callback and an optional domain, and checks the license and domain against
 * DocumentSigner's static state. It then dispatches on the numeric id to DocumentSigner or Utils.
 * Finally it passes the result to Send as "result#callback", which fires TriggerEvent. The domain
 * is also stored in the static ConnectionDetails.domainConnect, which every request writes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using PrivoRio.Common;
using PrivoRio.Signatures;
using WebSocketsCmd.Server;

namespace InternetExplorerModule
{
    /// <summary>
    /// Exposed to COM with IModuleEvents as its event source and no generated class interface, so
    /// script sees only the public members.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IModuleEvents))]
    [ComVisible(true)]
    public class Main
    {
        //=============================================================================
        // declare Event Handlers and methods that should be available on the
        // client side (in JavaScript).

        //=============================================================================
        private IEModuleDelegate m_pluginEvents = new IEModuleDelegate();

        /// <summary>
        /// Keys read from the request object, e.g.
        /// {"func_id":11,"args":[],"callback":"cb","domain":"x"}.
        /// </summary>
        readonly String FUNC_ID = "func_id";
        readonly String FUNC_CALLBACK = "callback";
        readonly String FUNC_ARGS = "args";

        readonly String DOMAIN = "domain";

        /// <summary>
        /// Returned as the whole result for id 11; it is static, so every instance reports the same
        /// value.
        /// </summary>
        public static String VERSION = "1.2.12";
        public void Execute(String text)
        {
            // The caller gets nothing back; the result arrives later through PluginEvents on this
            // worker thread.
            new System.Threading.Thread(delegate ()
            {
                Handle(text);
            }).Start();

            return;
        }

        /// <summary>
        /// Setting a new delegate object makes Send fire on it, so handlers attached to the
        /// previous object stop receiving replies.
        /// </summary>
        public IEModuleDelegate PluginEvents
        {
            get { return m_pluginEvents; }
            set { m_pluginEvents = value; }
        }

        /// <summary>
        /// TriggerEvent also caches the string as the last value, so a handler added later with
        /// FireToCurrentSubscriber receives the most recent reply.
        /// </summary>
        public void Send(String result)
        {
            m_pluginEvents.TriggerEvent(result);
        }

        public void Handle(String text)
        {
            JObject jsonObj = null;
            // The id stays -1 and the callback stays empty if parsing fails first, so an invalid
            // request is answered as "…#" with no callback name.
            int id = -1;

            JArray jsonArgs = null;
            String callback = "";
            String domains = null;

            String result = "";
            try
            {
                try
                {
                    jsonObj = JsonConvert.DeserializeObject<JObject>(text);
                    id = jsonObj[FUNC_ID].Value<int>();
                    jsonArgs = jsonObj[FUNC_ARGS].Value<JArray>();
                    callback = jsonObj[FUNC_CALLBACK].Value<string>();
                    // This checks the raw request text for the substring rather than the key, so
                    // the domain is read only when that word appears somewhere in the request.
                    if (text.Contains(DOMAIN))
                    {
                        domains = jsonObj[DOMAIN].Value<string>();
                        // This is a static field, so concurrent requests on separate threads
                        // overwrite each other's domain.
                        ConnectionDetails.domainConnect = domains;
                    }

                }
                catch (Exception se)
                {
                    Utils.LOG(GetType().ToString(), se.Message);
                    result = DocumentSigner.CreateJsonResult(-1, "", "Request_Invalid");
                    Send(result + "#" + callback);
                    return;
                }
                // One signer per request; the license fields it reads are static and shared.
                DocumentSigner documentSigner = new DocumentSigner();
                // && binds tighter than ||, so the last clause is (domain not registered AND
                // domain is not "#"). For example, with the license checked, the domain "#" skips
                // this block, and a null domain always enters it.
                if (DocumentSigner.IsLicenseChecked == false || domains == null || !DocumentSigner.DomainLicensChecked.Contains(domains) && !domains.Equals("#"))
                {
                    // Even when the domain fails, a "*" entry in the registered list or ids 6, 7,
                    // 11 and 13 still go through. For example, id 11 from an unregistered domain
                    // still returns the version.
                    if (!DocumentSigner.DomainLicensChecked.Contains("*") && id != 7 && id != 6 && id != 11 && id != 13)
                    {
                        result = DocumentSigner.CreateJsonResult(-1, "", "Domain not registered: " + domains);
                        Utils.LOG(GetType().ToString(), "Domain not registered: " + domains);
                        Send(result + "#" + callback);

                        return;
                    }
                }
                CertificateHandle certificateHandle = new CertificateHandle();
                Utils.LOG(GetType().ToString(), id.ToString());
                // Ids with no case here leave result as "", so the reply is just "#callback".
                switch (id)
                {
                    case 0:
                        result = documentSigner.GetCertInfo(jsonArgs);
                        break;
                    case 1:
                        result = documentSigner.SignXML(jsonArgs);
                        break;
                    case 2:
                        result = documentSigner.SignPDF(jsonArgs);
                        break;
                    case 3:
                        result = documentSigner.SignOffice(jsonArgs);
                        break;
                    case 4:
                        result = documentSigner.SignCMS(jsonArgs);
                        break;
                    case 9:
                        result = documentSigner.SignHash(jsonArgs);
                        break;
                    case 8:
                        result = documentSigner.SignArrData(jsonArgs);
                        break;
                    case 10:
                        result = documentSigner.SignArrDataAdvanced(jsonArgs);
                        break;
                    case 12:
                        result = documentSigner.SignPDFMultiplePages(jsonArgs);
                        break;
                    case 5:
                        result = documentSigner.ChooseFile();
                        break;
                    case 6:
                        result = documentSigner.SetLicenseKey(jsonArgs);
                        break;
                    case 7:
                        Utils.LOG(GetType().ToString(), "Document_Null");
                        result = "false";
                        break;
                    case 13:
                        result = documentSigner.SignMessage(jsonArgs);
                        if (result == null)
                        {
                            result = "false";
                        }
                        // This reply has an extra field, e.g. "1#false#cb" when SignMessage
                        // returns null.
                        result = "1#" + result;
                        Utils.LOG(GetType().ToString(), "Document_Null");
                        break;
                    case 11:
                        Utils.LOG(GetType().ToString(), "Version: " + VERSION);
                        result = VERSION;
                        break;
                    case 14:
                        result = documentSigner.ValidateCertificate(jsonArgs).ToString();
                        break;
                    case 15:
                        result = documentSigner.ValidateCertificateBase64(jsonArgs).ToString();
                        break;
                    case 16:
                        result = documentSigner.CheckValidTime(jsonArgs).ToString();
                        break;
                    case 17:
                        result = documentSigner.CheckValidTimeBase64(jsonArgs).ToString();
                        break;
                    case 18:
                        result = documentSigner.CheckOCSP(jsonArgs).ToString();
                        break;
                    case 19:
                        result = documentSigner.CheckOCSPBase64(jsonArgs).ToString();
                        break;
                    case 21:
                        result = documentSigner.CheckCRL(jsonArgs).ToString();
                        break;
                    case 22:
                        result = documentSigner.CheckCRLBase64(jsonArgs).ToString();
                        break;
                    case 20:
                        result = documentSigner.ShowCertificateViewer(jsonArgs).ToString();
                        break;
                    case 23:
                        result = documentSigner.SetLanguage(jsonArgs);
                        break;
                    case 34:
                        result = documentSigner.CheckToken().ToString();
                        break;
                    case 35:
                        result = documentSigner.SetGetCertFromUsbToken(jsonArgs);
                        break;
                    case 36:
                        result = documentSigner.SetGetCertByPkcs11(jsonArgs);
                        break;
                    case 37:
                        result = documentSigner.SetShowCertListDialog(jsonArgs);
                        break;
                    case 39:
                        result = Utils.GetComputerInfo();
                        break;
                    case 40:
                        result = documentSigner.ClearPinCache(jsonArgs);
                        break;
                    case 45:
                        result = documentSigner.GetAllCertificates();
                        break;
                    case 46:
                        result = documentSigner.SetIssuerCert(jsonArgs).ToString();
                        break;
                    case 47:
                        result = documentSigner.GetAllCertificatesBase64();
                        break;
                }

                // Only a null result from a handler suppresses the reply; the ToString() results
                // are never null.
                if (result != null)
                {
                    // A failing event handler is logged here and does not fall through to the
                    // outer catch, so no second Request_Failed reply is sent.
                    try
                    {
                        Send(result + "#" + callback);
                    }
                    catch (Exception e)
                    {
                        Utils.LOG(GetType().ToString(), e.Message);
                    }
                    result = "";


                }
            }
            catch (Exception e)
            {
                // Exceptions from the license check or any handler end up here, and the reply uses
                // whatever callback was parsed.
                Utils.LOG("Main::Handle", e.Message);
                Send(DocumentSigner.CreateJsonResult(-1, "", "Request_Failed") + "#" + callback);
            }

        }
    }
}
