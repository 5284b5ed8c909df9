/*
 * Holds a license's official flag plus its domain and validity bounds as strings.
 */
namespace WebSocketsCmd.Server
{
    public class LicenseKeyInfo
    {
	    public bool official { get; set; }
        public string Domain { get; set; }
        public string validFrom { get; set; }
        public string validTo { get; set; }
    }
}
