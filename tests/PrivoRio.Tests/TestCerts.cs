/*
 * Gives the tests their signing certificates: the signer with its private key from the current
 * user's personal store, and other certificate files from a stubs/out folder found by walking up
 * from the test binaries.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace PrivoRio.Tests
{
    /// <summary>
    /// The certificates that stubs/certs.sh made; the signer's key is in the personal store.
    /// </summary>
    internal static class TestCerts
    {
        public static readonly string Folder = FindFolder();

        public static X509Certificate2 Signer()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // First throws when the store has no certificate with this exact subject and a private
            // key.
            var cert = store.Certificates.Cast<X509Certificate2>().First(c => c.HasPrivateKey && c.Subject == "CN=Security Test Signer");
            store.Close();
            return cert;
        }

        public static X509Certificate2 Load(string name)
        {
            var path = Path.Combine(Folder, name);
            // .pfx files open with their password and an exportable key; any other file loads
            // without a private key.
            return name.EndsWith(".pfx") ? new X509Certificate2(path, "signer", X509KeyStorageFlags.Exportable) : new X509Certificate2(path);
        }

        private static string FindFolder()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "out")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "stubs", "out");
        }
    }
}
