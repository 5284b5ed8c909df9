/*
 * Holds a license key's fields: an official flag, a domain, and validity bounds kept as plain
 * strings rather than parsed dates.
 */
namespace SydeDex.common
{
    public class LicenseKeyInfo
    {
        private bool _official;
        private string _domain;
        private string _validFrom;
        private string _validTo;

        public bool official { get => _official; set => _official = value; }
        public string Domain { get => _domain; set => _domain = value; }
        public string validFrom { get => _validFrom; set => _validFrom = value; }
        public string validTo { get => _validTo; set => _validTo = value; }
    }
}
