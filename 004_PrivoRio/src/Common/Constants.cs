namespace PrivoRio.Common
{
    /// <summary>
    /// The document types a request names.
    /// </summary>
    public static class Constants
    {
        public const string PDF = "PDF";
        public const string CMS = "CMS";
        public const string P7DETACH = "P7DETACH";
        public const string XML = "XML";
        public const string DOCX = "DOCX";
        public const string XLSX = "XLSX";
        public const string PPTX = "PPTX";
        public const string PKCS1 = "PKCS1";
        public const string PAdES = "PAdES";
    }

    /// <summary>
    /// Results of the signers, numbered as the DocumentSigners' GetResult tables read them.
    /// </summary>
    public enum ReturnCode
    {
        Success = 0,
        Cancel = 1,
        CertificateNotFound = 2,
        GeneralError = 3,
        InvalidData = 5,
        NoPrivateKey = 7,
        CertificateExpired = 8
    }

    /// <summary>
    /// Why a chosen file could not be read.
    /// </summary>
    public enum FileError
    {
        locked = 1,
        unkFile = 2
    }
}
