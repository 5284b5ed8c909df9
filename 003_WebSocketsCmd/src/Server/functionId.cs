using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WebSocketsCmd.Server
{
    /// <summary>
    /// Each member's integer value is the command number sent by the calling page, so existing
    /// values must never be renumbered or reused.
    /// </summary>
    internal enum functionId
    {
        /// <summary>
        /// Lấy thông tin chứng chỉ
        /// </summary>
        GetCertInfo = 0,
        /// <summary>
        /// Hàm ký XML
        /// </summary>
        SignXML = 1,
        /// <summary>
        /// Hàm ký PDF
        /// </summary>
        SignPDF = 2,
        /// <summary>
        /// Hàm SignOffice
        /// </summary>
        SignOFFICE = 3,
        /// <summary>
        /// Hàm ký CMS
        /// </summary>
        SignCMS = 4,
        /// <summary>
        /// Hàm mở file
        /// </summary>
        ChooseFile = 5,
        /// <summary>
        /// Hàm nhập licensekey
        /// </summary>
        SetLicenseKey = 6,
        /// <summary>
        /// Kiểm tra phiên bản plugin
        /// </summary>
        CheckPlugin = 7,

        /// <summary>
        /// Hàm ký mảng dữ liệu
        /// </summary>
        signArrData = 8,
        /// <summary>
        /// Hàm kí hash
        /// </summary>
        signHash = 9,
        /// <summary>
        /// Hàm ký mảng dữ liệu nâng cao
        /// </summary>
        signArrDataAdvanced = 10,

        /// <summary>
        /// Hàm lấy thông tin phiên bản plugin
        /// </summary>
        getVersion = 11,

        /// <summary>
        /// Hàm ký pdf nhiều trang
        /// </summary>
        SignPDFMultiplePages = 12,

        /// <summary>
        /// Values from here on have no summary; each is matched only by its number, so new commands
        /// must take numbers not yet used.
        /// </summary>
        checkPluginAdvanced = 13,
        ValidateCertificate    = 14,
        ValidateCertificateBase64 = 15,
        CheckValidTime = 16,
        CheckValidTimeBase64 = 17,
        CheckOCSP = 18,
        CheckOCSPBase64 = 19,
        ShowCertificateViewer = 20,
        CheckCRL = 21,
        CheckCRLBase64 = 22,
        SetLanguage = 23,
        Scan = 24,
        OpenDocument = 25,
        BatchScan = 26,
        HandleFile = 27,
        DeleteFile = 28,
        SetIgnoreListFiles = 29,
        GetAllFiles = 30,
        GetFilePreview = 31,
        UploadFile = 32,

        GetDataScanned = 33,
        CheckToken = 34,
        SetGetCertFromUsbToken = 35,
        SetGetCertByPkcs11 = 36,
        SetShowCertListDialog = 37,
        ConvertOfficeToPdf = 38,
        GetComputerInfo = 39,
        /// <summary>
        /// The numbers jump from 40 to 45, leaving 41 to 44 unassigned; an incoming 41 to 44
        /// matches no named member.
        /// </summary>
        ClearPinCache = 40,
        /// <summary>
        /// Get list certificates of current computer.
        /// </summary>
        GetAllCertificates = 45,

        /// <summary>
        /// This function adds intermediate certificate, which might be not available on computer.
        /// </summary>
        AddIssuerCert = 46,

        /// <summary>
        /// Get list certificates in form of base64 encoded of current computer.
        /// </summary>
        GetAllCertificatesBase64 = 47,

        /// <summary>
        /// This is the highest value; a new command should take a fresh number rather than fill the
        /// gap at 41 to 44 without checking the callers.
        /// </summary>
        GetCertInfoAdvanced = 48,
    }
}
