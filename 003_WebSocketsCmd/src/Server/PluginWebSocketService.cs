/*
 * Handles text frames on a plugin WebSocket connection, where each frame is either a ping or a
 * JSON request naming a function number, its arguments and a callback name. A request first passes
 * a license gate that reads static state on DocumentSigner and ConnectionDetails. It is then
 * dispatched by number to a new DocumentSigner or answered directly. Each result goes back as one
 * text frame made of the result, DocumentSigner.STRING_ARG_SPLITTER and the callback name, so the
 * client can route the reply. Parse errors, unlicensed domains and unexpected exceptions are
 * answered in the same framed form with a -1 result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrivoRio.Common;
using PrivoRio.Signatures;
using WebSockets.Common;
using WebSockets.Server;
using WebSockets.Server.WebSocket;

namespace WebSocketsCmd.Server
{
    /// <summary>
    /// Created by ServiceFactory for WebSocket requests on the /connect path.
    /// </summary>
    class PluginWebSocketService : WebSocketService
    {
        private readonly IWebSocketLogger _logger;

        /// <summary>
        /// JSON property names read from each request; the JObject lookups match them exactly,
        /// including case.
        /// </summary>
        private readonly string FUNC_ID = "FUNC_ID";
        private readonly string FUNC_CALLBACK = "FUNC_CALLBACK";
        private readonly string FUNC_ARGS = "FUNC_ARGS";
        public PluginWebSocketService(Stream stream, TcpClient tcpClient, string header, IWebSocketLogger logger) : base(stream, tcpClient, header, true, logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Runs once per text frame. Replies end with STRING_ARG_SPLITTER and the callback name,
        /// which keeps its initial value until the request is parsed, so early error replies do not
        /// carry the client's callback.
        /// </summary>
        protected override void OnTextFrame(string text)
        {
            string strCallbackFunction = DocumentSigner.STRING_EMPTY;
            try
            {
                JObject jsonObject = null;
                int funcId = -1;
                JArray arrArgument = null;
                string result = "";
                try
                {
                    // Ping frames are matched before any JSON parsing and answered with a bare
                    // pong, with no splitter or callback.
                    if (text.Equals(DocumentSigner.STRING_PING))
                    {
                        base.Send("pong");
                        return;
                    }
                    jsonObject = new JsonConverter().ConvertStringToObject<JObject>(text);
                    // A null parse result is answered as invalid input. A failure in the three
                    // reads below, such as a non-numeric FUNC_ID, reaches the catch and gets the
                    // same reply.
                    if (jsonObject == null)
                    {
                        _logger.Error(this.GetType(), "Invalid input format");
                        result = DocumentSigner.CreateJsonResult(-1, "", "Invalid input format");
                        base.Send(result + DocumentSigner.STRING_ARG_SPLITTER + strCallbackFunction);
                        return;
                    }

                    funcId = jsonObject[FUNC_ID].Value<int>();
                    arrArgument = jsonObject[FUNC_ARGS].Value<JArray>();
                    // The callback is read last, so when an earlier read fails, the error reply
                    // still lacks the callback name.
                    strCallbackFunction = jsonObject[FUNC_CALLBACK].Value<string>();
                }
                catch (Exception ex)
                {
                    _logger.Error(this.GetType(), ex);

                    result = DocumentSigner.CreateJsonResult(-1, "", "Invalid input format");
                    base.Send(result + DocumentSigner.STRING_ARG_SPLITTER + strCallbackFunction);
                    return;
                }

                // A new DocumentSigner is made for each request, but the license state checked
                // below is static on DocumentSigner, so it persists across requests and
                // connections.
                DocumentSigner cryptoExecutor = new DocumentSigner(_logger);
                // The same static ConnectionDetails field that LicenseKey compares licensed
                // domains with.
                string strDomainConnect = ConnectionDetails.domainConnect;

                /*kiem tra license*/
                if (!DocumentSigner.IsLicenseChecked
                    || strDomainConnect == null
                    || (!DocumentSigner.DomainLicensChecked.Contains(strDomainConnect) && !strDomainConnect.Equals("*")))
                {
                    if (!DocumentSigner.DomainLicensChecked.Contains("*")
                    && !funcId.Equals(7) && !funcId.Equals(6) && !funcId.Equals(11) && !funcId.Equals(13))
                    {
                        result = DocumentSigner.CreateJsonResult(-1, DocumentSigner.STRING_EMPTY, "Domain chua được cấp phép " + strDomainConnect);
                        _logger.Information(this.GetType(), "Domain chua được cấp phép " + strDomainConnect);
                        base.Send(result + DocumentSigner.STRING_ARG_SPLITTER + strCallbackFunction);
                        return;
                    }
                }

                CertificateHandle certificateHandle = new CertificateHandle();
                _logger.Information(this.GetType(), funcId.ToString());
                // Each case fills result. An unknown number leaves the empty string, so the client
                // still gets a reply holding only the splitter and callback.
                switch (funcId)
                {
                    case 0: // get signing cert info from local computer
                        result = cryptoExecutor.GetCertInfo(arrArgument);
                        break;
                    case 1: //ky XML
                        result = cryptoExecutor.SignXML(arrArgument);
                        break;
                    case 2: //ky PDF
                        result = cryptoExecutor.SignPDF(arrArgument);
                        break;
                    case 3://ky Office Document
                        result = cryptoExecutor.SignOffice(arrArgument);
                        break;
                    case 4://ky CMS
                        result = cryptoExecutor.SignCMS(arrArgument);
                        break;
                    case 9://ky hash
                        result = cryptoExecutor.SignHash(arrArgument);
                        break;
                    case 8: //Ky nhieu file cung luc
                        result = cryptoExecutor.SignArrData(arrArgument);
                        break;

                    case 10: //Ky nhieu file cung luc
                        result = cryptoExecutor.SignArrDataAdvanced(arrArgument);
                        break;
                    case 12: // Ky PDF nhieu trang
                        result = cryptoExecutor.SignPDFMultiplePages(arrArgument);
                        break;
                    case 5://choose multiple file from Client
                        result = cryptoExecutor.ChooseFile();

                        break;
                    case 6://Set license key
                        result = cryptoExecutor.SetLicenseKey(arrArgument);
                        break;
                    case 7:
                        // Function 7 does no work and returns the fixed
                        // STRING_KEY_DA_DUOC_KICHHOAT text.
                        result = DocumentSigner.STRING_KEY_DA_DUOC_KICHHOAT;
                        break;
                    case 13:
                        // A null from SignMessage is replaced by the same fixed text, and either
                        // way the result is prefixed with signedmessage: before framing.
                        result = cryptoExecutor.SignMessage(arrArgument);
                        if (result == null)
                            result = DocumentSigner.STRING_KEY_DA_DUOC_KICHHOAT;
                        result = "signedmessage:" + result;
                        break;
                    case 11://get plugin version
                        _logger.Information(this.GetType(), "get version:" + Program.VERSION);
                        result = Program.VERSION;
                        break;
                    case 14:
                        result = cryptoExecutor.ValidateCertificate(arrArgument).ToString();
                        break;
                    case 15:
                        result = cryptoExecutor.ValidateCertificateBase64(arrArgument).ToString();
                        break;
                    case 16:
                        result = cryptoExecutor.CheckValidTime(arrArgument).ToString();
                        break;
                    case 17:
                        result = cryptoExecutor.CheckValidTimeBase64(arrArgument).ToString();
                        break;
                    case 18:
                        result = cryptoExecutor.CheckOCSP(arrArgument).ToString();
                        break;
                    case 19:
                        result = cryptoExecutor.CheckOCSPBase64(arrArgument).ToString();
                        break;
                    case 21:
                        result = cryptoExecutor.CheckCRL(arrArgument).ToString();
                        break;
                    case 22:
                        result = cryptoExecutor.CheckCRLBase64(arrArgument).ToString();
                        break;
                    case 20:
                        result = cryptoExecutor.ShowCertificateViewer(arrArgument).ToString();
                        break;
                    case 23: //set language
                        result = cryptoExecutor.SetLanguage(arrArgument);
                        break;
                    case 29://set ignore list file name
                        // The first argument is a JSON array of strings that replaces the static
                        // DocumentSigner.IgnoreListFiles for all later requests; with no
                        // arguments, null is passed to the deserializer.
                        var ignoreListArgs = DocumentSigner.JArrayToArray(arrArgument);
                        DocumentSigner.IgnoreListFiles = JsonConvert.DeserializeObject<List<string>>(ignoreListArgs.Count > 0 ? ignoreListArgs[0] : null);
                        result = DocumentSigner.STRING_KEY_DA_DUOC_KICHHOAT;
                        break;
                    case 34://check token
                        result = cryptoExecutor.CheckToken().ToString();
                        break;
                    case 35:
                        result = cryptoExecutor.SetGetCertFromUsbToken(arrArgument);
                        break;
                    case 36:
                        result = cryptoExecutor.SetGetCertByPkcs11(arrArgument);
                        break;
                    case 37:
                        result = cryptoExecutor.SetShowCertListDialog(arrArgument);
                        break;
                    case 39:
                        result = PrivoRio.Common.Utils.GetComputerInfo();
                        break;
                    case 40:
                        Utils.LOG("ClearPinCache", DocumentSigner.STRING_KEY_DA_DUOC_KICHHOAT);
                        result = cryptoExecutor.ClearPinCache(arrArgument);
                        break;
                    case 45:
                        result = cryptoExecutor.GetAllCertificates();
                        break;
                    case 46:
                        result = cryptoExecutor.SetIssuerCert(arrArgument).ToString();
                        break;
                    case 47:
                        result = cryptoExecutor.GetAllCertificatesBase64();
                        break;
                    case 48:
                        result = cryptoExecutor.GetCertInfoAdvanced();
                        break;
                    default:
                        break;

                }
                // A case that returns null sends nothing, so the client's callback never fires for
                // that request.
                if (result != null)
                {
                    try
                    {
                        base.Send(result + DocumentSigner.STRING_ARG_SPLITTER + strCallbackFunction);
                        _logger.Information(this.GetType(), "End function");
                        // Runs after every reply that was sent, forcing a full garbage collection
                        // once per request.
                        GC.Collect();
                    }
                    catch (Exception e)
                    {
                        // A failed send is only logged, and no further reply is attempted.
                        _logger.Error(this.GetType(), e);
                    }
                    finally
                    {
                        result = null;

                        new JsonConverter().ConvertObjectToJsonString(null);
                    }
                }
            }
            catch (Exception e)
            {
                // Any other exception, including one thrown inside a dispatched function, produces
                // a Request failed reply; if this Send throws, nothing here catches it.
                _logger.Error(this.GetType(), e);
                base.Send(DocumentSigner.CreateJsonResult(-1, DocumentSigner.STRING_EMPTY, "Request failed") + DocumentSigner.STRING_ARG_SPLITTER + strCallbackFunction);
            }
        }

    }
}
