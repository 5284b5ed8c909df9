/*
 * Utils gives the signing library a daily log writer, a JSON description of the machine, and a CMS
 * signer that finds its certificate by serial in the current user's personal store. LOG swallows
 * its own failures, so SignMessage can log an error from inside its catch without raising a second
 * exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;

namespace PrivoRio.Common
{
    public static class Utils
    {
        /// <summary>
        /// Logs go under the roaming application-data folder in PrivoRio\Logs, one file per day
        /// named yyyyMMdd.log.
        /// </summary>
        public static readonly string LOG_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrivoRio", "Logs");

        private static readonly object logLock = new object();

        /// <summary>
        /// Appends a dated line to today's log file, creating the folder when needed. Logging
        /// never throws.
        /// </summary>
        public static void LOG(string func, string message)
        {
            try
            {
                // The lock keeps lines from threads of this process from interleaving; other
                // processes writing the same file are not held back by it.
                lock (logLock)
                {
                    // Created on each call, so a folder deleted while running comes back.
                    Directory.CreateDirectory(LOG_FOLDER);
                    var file = Path.Combine(LOG_FOLDER, DateTime.Now.ToString("yyyyMMdd") + ".log");
                    File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}{3}", DateTime.Now, func, message, Environment.NewLine));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The computer's name, operating system and MAC address as JSON.
        /// </summary>
        public static string GetComputerInfo()
        {
            // Interfaces that are up sort first because true orders above false; the first MAC is
            // written as upper-case hex pairs joined by dashes, such as 00-1A-2B-3C-4D-5E, or ""
            // when no interface qualifies.
            var mac = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
                .OrderByDescending(n => n.OperationalStatus == OperationalStatus.Up)
                .Select(n => string.Join("-", n.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))))
                .FirstOrDefault() ?? "";
            return JsonConvert.SerializeObject(new
            {
                computerName = Environment.MachineName,
                os = Environment.OSVersion.VersionString,
                macAddress = mac
            });
        }

        /// <summary>
        /// Hex of a CMS SignedData over the UTF-8 data, signed with the personal-store certificate
        /// whose serial is given; null when no such certificate with a private key is there.
        /// </summary>
        public static string SignMessage(string certHex, string serial, string data)
        {
            if (string.IsNullOrEmpty(serial) || data == null)
            {
                return null;
            }
            try
            {
                var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.ReadOnly);
                // The case-insensitive match lets a serial sent as "0a1b" find the store's "0A1B".
                var cert = store.Certificates.Cast<X509Certificate2>()
                    .FirstOrDefault(c => c.HasPrivateKey && string.Equals(c.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));
                store.Close();
                if (cert == null)
                {
                    return null;
                }
                // Not detached, so the encoded SignedData carries the data itself.
                var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(data)));
                cms.ComputeSignature(new CmsSigner(cert));
                // Each byte becomes two lower-case hex digits, so 0x0A gives "0a".
                return string.Concat(cms.Encode().Select(b => b.ToString("x2")));
            }
            catch (Exception ex)
            {
                // Any failure, such as an unusable key, ends as null, the same answer as no
                // certificate.
                LOG("Utils.SignMessage", ex.Message);
                return null;
            }
        }
    }
}
