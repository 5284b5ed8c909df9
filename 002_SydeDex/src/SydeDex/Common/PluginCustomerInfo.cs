/*
 * Holds the machine, plugin and certificate details saved as JSON and posted to the server; Domain
 * and CertInfo hold JSON arrays as strings.
 */
using System;

namespace SydeDex.common
{
    public class PluginCustomerInfo
    {
        public DateTime InstallDate { get; set; }
        public string PluginVersion { get; set; }
        public string PluginName { get; set; }
        public string ClientOS { get; set; }
        public string ComputerName { get; set; }
        public string ClientMacAdress { get; set; }
        public string Domain { get; set; }
        public string CertInfo { get; set; }
    }
}
