/*
 * Carries one certificate's serial, Base64 public export, subject and issuer simple names and
 * validity dates as plain strings; lists of these are stored as JSON and matched by serial,
 * ignoring case.
 */
namespace SydeDex.common
{
    public class CertificateInfo
    {
        public CertificateInfo()
        {
        }

        public CertificateInfo(string serial, string base64, string subjectCN, string issuerCN, string notBefore, string notAfter)
        {
            this.serial = serial;
            this.base64 = base64;
            this.subjectCN = subjectCN;
            this.issuerCN = issuerCN;
            this.notBefore = notBefore;
            this.notAfter = notAfter;
        }

        public string serial { get; set; }
        public string base64 { get; set; }
        public string subjectCN { get; set; }
        public string issuerCN { get; set; }
        public string notBefore { get; set; }
        public string notAfter { get; set; }
    }
}
