/*
 * Tests CertificateHandle and Pkcs11CryptoToken against test certificate files, the current user's
 * store and a SoftHSM2 token. Calls that may open the certificate list dialog run on a task
 * through WithDialog. WithDialog waits for the form to appear, answers it on the form's own
 * thread, and then takes the task's result. Some tests change shared surroundings: the store, a
 * key container, the saved issuer file and SOFTHSM2_CONF. The store, key container and
 * SOFTHSM2_CONF changes are undone in finally blocks, so that later tests again see a single
 * signer and the original token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PrivoRio.Signatures;
using PrivoRio.Token;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrivoRio.Tests
{
    public class CertificateHandleTests
    {
        /// <summary>
        /// The SoftHSM2 PKCS#11 library is loaded from this fixed path, so these tests need it
        /// installed there.
        /// </summary>
        private const string Module = "/usr/lib/softhsm/libsofthsm2.so";

        /// <summary>
        /// Loads a named test certificate and returns its DER bytes in base64, which is the form
        /// that the *Base64 checks take.
        /// </summary>
        private static string B64(string name) => Convert.ToBase64String(TestCerts.Load(name).RawData);

        /// <summary>
        /// The loop polls up to 100 times, 100 ms apart, for a visible form holding
        /// "certificateList". If no such form appears in about ten seconds, Assert.NotNull fails.
        /// The call must then finish within ten seconds of the answer.
        /// </summary>
        private static X509Certificate2 WithDialog(Func<X509Certificate2> call, Action<Form> answer)
        {
            var task = Task.Run(call);
            Form dialog = null;
            for (int i = 0; i < 100 && dialog == null; i++)
            {
                Thread.Sleep(100);
                dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Controls.Find("certificateList", true).Length > 0 && f.Visible);
            }
            Assert.NotNull(dialog);
            // Invoke runs the answer on the dialog's own UI thread, because WinForms controls may
            // only be touched from the thread that made them.
            dialog.Invoke((Action)(() => answer(dialog)));
            Assert.True(task.Wait(10000));
            return task.Result;
        }

        private static void Pick(Form dialog, int index)
        {
            // Selects row index of the list and presses OK. The index must exist, or the Items
            // indexer throws.
            var list = (ListView)dialog.Controls.Find("certificateList", true)[0];
            list.Items[index].Selected = true;
            ((Button)dialog.Controls.Find("okButton", true)[0]).PerformClick();
        }

        [Fact]
        public void OneCertificateIsTakenWithoutDialogAndTwoOpenIt()
        {
            var handle = new CertificateHandle();
            // With only the signer in the store, the call must return within ten seconds. A dialog
            // would sit unanswered and make the Wait fail with this message.
            var single = Task.Run(() => handle.LoadCertificateFromWindowsStore(out _, "en", false, false));
            Assert.True(single.Wait(10000), "a single certificate opened a dialog");
            Assert.Equal(TestCerts.Signer().Thumbprint, single.Result.Thumbprint);

            // Mono's store keeps a key apart, in the key container named by the SHA-1 of the
            // certificate's signed part (what certmgr -importKey does); X509Store.Add drops it.
            var second = TestCerts.Load("signer2.pfx");
            var tbs = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(second.RawData).GetTbsCertificate();
            // "X2" writes each hash byte as two uppercase hex digits, so the container name is 40
            // characters.
            var container = string.Concat(SHA1.Create().ComputeHash(tbs).Select(b => b.ToString("X2")));
            // PersistKeyInCsp keeps the imported private key in the container after this object is
            // gone; the finally block turns it off again and clears the key.
            var key = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = container }) { PersistKeyInCsp = true };
            key.ImportParameters(((RSA)second.PrivateKey).ExportParameters(true));
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // With two certificates in the store, the later calls open the dialog.
            store.Add(second);
            try
            {
                int err = -1;
                // The list order is not asserted, so choosing row 1 is only checked to give one of
                // the two serials, with err 0.
                var chosen = WithDialog(() => handle.LoadCertificateFromWindowsStore(out err, "vi", false, false), d => Pick(d, 1));
                Assert.Equal(0, err);
                var serials = new[] { TestCerts.Signer().SerialNumber, second.SerialNumber };
                Assert.Contains(chosen.SerialNumber, serials);

                // Cancelling the dialog gives a null certificate and leaves err at 0, so a cancel
                // is not reported as an error code.
                var listed = WithDialog(() => handle.GetCertificate(serials.ToList(), out err, "en"), d => ((Button)d.Controls.Find("cancelButton", true)[0]).PerformClick());
                Assert.Null(listed);
                Assert.Equal(0, err);
            }
            finally
            {
                // The second certificate and its key container are removed even when an assert
                // fails, so that other tests again find the signer alone.
                store.Remove(second);
                store.Close();
                key.PersistKeyInCsp = false;
                key.Clear();
            }

            // ShowCertListDialog makes the dialog open even with one certificate, and row 0 is
            // then the signer.
            handle.ShowCertListDialog = true;
            var forced = WithDialog(() => handle.LoadCertificateFromWindowsStore(), d => Pick(d, 0));
            Assert.Equal(TestCerts.Signer().Thumbprint, forced.Thumbprint);
        }

        [Fact]
        public void UnknownSerialGivesNonZeroErr()
        {
            var handle = new CertificateHandle();
            int err = 0;
            // Each GetCertificate overload returns null for a serial that is not in the store, and
            // the overloads that report an error set err to nonzero.
            Assert.Null(handle.GetCertificate("DEADBEEF", ref err, "en", false, false, false));
            Assert.NotEqual(0, err);
            Assert.Null(handle.GetCertificate(new List<string> { "DEADBEEF" }, out err, "en"));
            Assert.NotEqual(0, err);
            Assert.Null(handle.GetCertificate("DEADBEEF"));
        }

        [Fact]
        public void CertInfoBySerialGivesTheCertificateFields()
        {
            var signer = TestCerts.Signer();
            var info = Newtonsoft.Json.Linq.JObject.Parse(new CertificateHandle().GetCertInfoBySerial(signer.SerialNumber));
            Assert.Equal(signer.SerialNumber, (string)info["serial"]);
            Assert.Equal(Convert.ToBase64String(signer.RawData), (string)info["base64"]);
            Assert.Equal("Security Test Signer", (string)info["subjectCN"]);
            Assert.Equal("Security Test CA", (string)info["issuerCN"]);
            // X509Certificate2.NotAfter is in local time, so the expected text depends on the
            // machine's time zone.
            Assert.Equal(signer.NotAfter.ToString("dd/MM/yyyy HH:mm:ss"), (string)info["notAfter"]);
        }

        [Fact]
        public void ValidTimeAndIssuerChecks()
        {
            var handle = new CertificateHandle();
            var ca = B64("ca.cer");
            Assert.Equal((int)CertificateStatus.Valid, handle.CheckValidTimeBase64(B64("signer.cer"), ""));
            Assert.Equal((int)CertificateStatus.Expired, handle.CheckValidTimeBase64(B64("expired.cer"), ""));
            // A date in dd/MM/yyyy form changes the moment being checked, and signer.cer counts as
            // not yet valid on 01/01/2020. Text that is not base64, or a date that does not parse,
            // gives InvalidInput.
            Assert.Equal((int)CertificateStatus.NotYetValid, handle.CheckValidTimeBase64(B64("signer.cer"), "01/01/2020"));
            Assert.Equal((int)CertificateStatus.Valid, handle.CheckValidTime(TestCerts.Signer().SerialNumber, ""));
            Assert.Equal((int)CertificateStatus.NotFound, handle.CheckValidTime("DEADBEEF", ""));
            Assert.Equal((int)CertificateStatus.InvalidInput, handle.CheckValidTimeBase64("not base64", ""));
            Assert.Equal((int)CertificateStatus.InvalidInput, handle.CheckValidTimeBase64(B64("signer.cer"), "yesterday"));

            Assert.Equal((int)CertificateStatus.Valid, handle.ValidateCertificateBase64(B64("signer.cer"), ca, ""));
            // forged.cer fails the issuer check against ca.cer. expired.cer has the right issuer
            // but is reported Expired.
            Assert.Equal((int)CertificateStatus.NotSignedByIssuer, handle.ValidateCertificateBase64(B64("forged.cer"), ca, ""));
            Assert.Equal((int)CertificateStatus.Expired, handle.ValidateCertificateBase64(B64("expired.cer"), ca, ""));
        }

        [Fact]
        public void SavedIssuerIsFoundWhenNoStoreHoldsIt()
        {
            var handle = new CertificateHandle();
            // Each save replaces the stored issuer, so the order matters: after other.pem the
            // signer fails the issuer check, and after ca.cer it passes. The empty issuer
            // arguments leave the saved file as the only source of the issuer.
            Assert.Equal(1, handle.SetIssuerCertToFile(B64("other.pem")));
            Assert.Equal((int)CertificateStatus.NotSignedByIssuer, handle.ValidateCertificate(TestCerts.Signer().SerialNumber, "", ""));
            Assert.Equal(1, handle.SetIssuerCertToFile(B64("ca.cer")));
            Assert.Equal((int)CertificateStatus.Valid, handle.ValidateCertificate(TestCerts.Signer().SerialNumber, "", ""));
        }

        [Fact]
        public void OcspAnswersGoodAndRevoked()
        {
            var handle = new CertificateHandle();
            var ca = B64("ca.cer");
            Assert.Equal((int)CertificateStatus.Valid, handle.CheckOCSPBase64(B64("signer.cer"), ca, ""));
            Assert.Equal((int)CertificateStatus.Revoked, handle.CheckOCSPBase64(B64("revoked.cer"), ca, ""));
            // Pointing the OCSP check at an address where the request fails gives OcspError, not
            // Valid.
            Assert.Equal((int)CertificateStatus.OcspError, handle.CheckOCSPBase64(B64("signer.cer"), ca, "http://127.0.0.1:9/"));
        }

        [Fact]
        public void CrlFindsRevokedSerial()
        {
            var handle = new CertificateHandle();
            var ca = B64("ca.cer");
            Assert.Equal((int)CertificateStatus.Valid, handle.CheckCRLBase64(B64("signer.cer"), ca, "", ""));
            Assert.Equal((int)CertificateStatus.Revoked, handle.CheckCRLBase64(B64("revoked.cer"), ca, "", ""));
            // The same revoked certificate is reported Valid when the date argument is 01/01/2020,
            // so the CRL answer depends on that date.
            Assert.Equal((int)CertificateStatus.Valid, handle.CheckCRLBase64(B64("revoked.cer"), ca, "", "01/01/2020"));
            // With other.pem as the issuer, the CRL check answers CrlError.
            Assert.Equal((int)CertificateStatus.CrlError, handle.CheckCRLBase64(B64("signer.cer"), B64("other.pem"), "", ""));
        }

        [Fact]
        public void CheckTokenCountsSoftHsmTokens()
        {
            Assert.Equal(1, new Pkcs11CryptoToken(Module).CheckToken());
            // Single throws unless the token holds exactly one certificate, and that certificate
            // must be byte for byte the signer's.
            Assert.Equal(TestCerts.Signer().RawData, new Pkcs11CryptoToken(Module).GetCertificates().Single());

            var conf = Environment.GetEnvironmentVariable("SOFTHSM2_CONF");
            var empty = Path.Combine(Path.GetTempPath(), "softhsm-empty");
            Directory.CreateDirectory(Path.Combine(empty, "tokens"));
            // Writes a SoftHSM2 configuration whose token directory is empty, so a module started
            // under it finds no tokens.
            File.WriteAllText(Path.Combine(empty, "softhsm2.conf"), "directories.tokendir = " + Path.Combine(empty, "tokens") + "\n");
            Environment.SetEnvironmentVariable("SOFTHSM2_CONF", Path.Combine(empty, "softhsm2.conf"));
            try
            {
                Assert.Equal(0, new Pkcs11CryptoToken(Module).CheckToken());
            }
            finally
            {
                // The original SOFTHSM2_CONF is restored even when the assert fails, so that later
                // tests again see the token holding the signer.
                Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
            }
        }
    }
}
