namespace PrivoRio.Signatures
{
    /// <summary>
    /// Options of an XML signing request.
    /// </summary>
    public class XmlSigner
    {
        public string CertificateSerial { get; set; }
    }

    /// <summary>
    /// Options of a PDF signing request: the certificate and the visible signature (page from 1,
    /// rectangle in points from the page's bottom-left corner, as PDF places annotations, and its text). A width or height of 0
    /// gives an invisible signature.
    /// </summary>
    public class PdfSigner
    {
        public string CertificateSerial { get; set; }
        public int Page { get; set; } = 1;
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Description { get; set; }
        public string Reason { get; set; }
        public string Location { get; set; }
    }

    /// <summary>
    /// Options of a CMS or Office signing request.
    /// </summary>
    public class DataSigner
    {
        public string DigestAlgorithm { get; set; }
    }
}
