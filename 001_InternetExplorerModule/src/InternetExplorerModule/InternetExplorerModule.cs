/*
 * Declares an event contract and string delegate for plugin notifications, plus an integer enum
 * naming the plugin's operations, from certificate lookup and signing to scanning, file handling
 * and token settings. NoOpHelper's members have empty bodies marked NoInlining, so calls to them
 * stay real calls.
 */
using System;
using System.Configuration.Provider;
using PrivoRio;
using Newtonsoft.Json;
using InternetExplorerModule;
namespace SignatureStubs
{
    class NoOpHelper
    {
        static bool initialized = false;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Execute()
        {

        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public NoOpHelper()
        {

        }
    }
}

namespace InternetExplorerModule
{
    public partial interface IModuleEvents_Event
    {
        event PluginDelegate PluginEvent;
    }

    public delegate void PluginDelegate(String text);

    /// <summary>
    /// Members without a value take the previous value plus one, starting at zero, so inserting or
    /// reordering one shifts every later number; the trailing numbered comments mark those
    /// positions.
    /// </summary>
    public enum functionId : int
    {
        GetCertInfo,
        SignXML,
        SignPDF,
        SignOFFICE,
        SignCMS,
        ChooseFile,
        SetLicenseKey,
        CheckPlugin,
        signArrData,            //8
        signHash,
        signArrDataAdvanced,
        getVersion,             //11
        SignPDFMultiplePages,
        checkPluginAdvanced,    //13
        ValidateCertificate,    //14
        ValidateCertificateBase64,  //15
        CheckValidTime,    //16
        CheckValidTimeBase64,    //17
        CheckOCSP,
        CheckOCSPBase64,
        ShowCertificateViewer,
        CheckCRL,
        CheckCRLBase64,
        SetLanguage,
        Scan,
        OpenDocument,
        BatchScan,
        HandleFile,
        DeleteFile,
        SetIgnoreListFiles,
        GetAllFiles,
        GetFilePreview,
        UploadFile,
        GetDataScanned,
        CheckToken,
        SetGetCertFromUsbToken,
        SetGetCertByPkcs11,
        SetShowCertListDialog,
        ConvertOfficeToPdf,
        GetComputerInfo,
        ClearPinCache,
        /// <summary>
        /// ClearPinCache is 40, so 41 to 44 go unnamed; AddIssuerCert and GetAllCertificatesBase64
        /// follow as 46 and 47.
        /// </summary>
        GetAllCertificates = 45,
        AddIssuerCert,
        GetAllCertificatesBase64
    };
}
