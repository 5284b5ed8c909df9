/*
 * Finds certificates in the current user's personal store and checks them, using the platform X509
 * types for lookup and BouncyCastle for signature, OCSP and CRL work. Lookups go through
 * SigningCertificates, which keeps certificates with a key that are valid now and, on request,
 * also present on the PKCS#11 token; Choose then returns one directly or through
 * CertificateListDialog. Each public check takes the certificate by serial or from base64, runs
 * inside Guard and returns a CertificateStatus as int. Validate, Ocsp and Crl share FindIssuer: a
 * given issuer first, then the file SetIssuerCertToFile wrote, then the CA and Root stores.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using PrivoRio.Common;
using PrivoRio.Token;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace PrivoRio.Signatures
{
    /// <summary>
    /// Finds the signer's certificate in the user's personal store (or on the PKCS#11 token) and
    /// checks certificates: validity time, issuer, OCSP and CRL.
    /// </summary>
    public class CertificateHandle
    {
        /// <summary>
        /// Where SetIssuerCertToFile keeps the issuer certificate for later checks.
        /// </summary>
        public static readonly string ISSUER_FILE = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrivoRio", "issuer.cer");

        /// <summary>
        /// Shows the list even when only one certificate fits.
        /// </summary>
        public bool ShowCertListDialog { get; set; }

        #region Lookup

        public X509Certificate2 GetCertificate(string serial)
        {
            // No key or validity filter here, so an expired certificate or one without a key can
            // be returned.
            return GetCertificateBySerial(serial);
        }

        public X509Certificate2 GetCertificateBySerial(string serial)
        {
            // Null or empty serials give null at once, without opening the store.
            if (string.IsNullOrEmpty(serial))
            {
                return null;
            }
            // Several store entries can share a serial; ordering by HasPrivateKey descending puts
            // a copy with a key first, and the stable sort keeps store order among ties.
            return StoreCertificates().Where(c => SameSerial(c, serial)).OrderByDescending(c => c.HasPrivateKey).FirstOrDefault();
        }

        /// <summary>
        /// One of the certificates whose serials are given (null: any); several open the list.
        /// </summary>
        public X509Certificate2 GetCertificate(List<string> serials, out int err, string language)
        {
            // Null serials accept every signing certificate; an empty list matches none, and
            // Choose then gives CertificateNotFound.
            var fitting = SigningCertificates(false, false).Where(c => serials == null || serials.Any(s => SameSerial(c, s))).ToList();
            return Choose(fitting, language, out err);
        }

        public X509Certificate2 GetCertificate(string serial, ref int err, string language, bool onlyToken, bool pkcs11, bool clearPin)
        {
            // No list is shown here: the first match in store order is taken, and err is written
            // only when nothing matches.
            var cert = SigningCertificates(onlyToken, pkcs11).FirstOrDefault(c => SameSerial(c, serial));
            if (cert == null)
            {
                err = (int)ReturnCode.CertificateNotFound;
                return null;
            }
            if (clearPin)
            {
                ClearPINCache(cert);
            }
            return cert;
        }

        public X509Certificate2 LoadCertificateFromWindowsStore()
        {
            int err;
            // English texts, all signing certificates (token not required), and err discarded.
            return LoadCertificateFromWindowsStore(out err, "en", false, false);
        }

        public X509Certificate2 LoadCertificateFromWindowsStore(out int err, string language, bool onlyToken, bool pkcs11)
        {
            return Choose(SigningCertificates(onlyToken, pkcs11), language, out err);
        }

        public List<X509Certificate2> GetAllCertificates()
        {
            // Every personal certificate, with or without a key and in or out of its validity
            // time.
            return StoreCertificates();
        }

        /// <summary>
        /// The keys here are held by the key store or the token, which keep no PIN in this
        /// process: there is nothing to forget, and the next use asks again where the token asks.
        /// </summary>
        public void ClearPINCache(X509Certificate2 cert)
        {
            // A null certificate is ignored.
            if (cert != null)
            {
                Utils.LOG("CertificateHandle.ClearPINCache", cert.SerialNumber);
            }
        }

        #endregion

        #region Info

        public string GetCertInfoBySerial(string serial)
        {
            var cert = GetCertificateBySerial(serial);
            // An empty string, not null, when the serial finds nothing.
            return cert == null ? "" : Info(cert);
        }

        public string GetCertInfo(string language, bool onlyToken, bool pkcs11)
        {
            int err;
            // A cancelled list, no certificate and an empty store all give the same empty string,
            // because err is not looked at.
            var cert = LoadCertificateFromWindowsStore(out err, language, onlyToken, pkcs11);
            return cert == null ? "" : Info(cert);
        }

        /// <summary>
        /// The info of every certificate that can sign, as a JSON list.
        /// </summary>
        public string GetCertInfoAdvanced()
        {
            // Joins the JSON objects from Info into an array; no signing certificate gives "[]".
            return "[" + string.Join(",", SigningCertificates(false, false).Select(Info)) + "]";
        }

        private static string Info(X509Certificate2 cert)
        {
            // Dates are local times in dd/MM/yyyy HH:mm:ss, a form ParseTime reads back; base64
            // holds the DER certificate.
            return JsonConvert.SerializeObject(new
            {
                serial = cert.SerialNumber,
                base64 = Convert.ToBase64String(cert.RawData),
                subjectCN = cert.GetNameInfo(X509NameType.SimpleName, false),
                issuerCN = cert.GetNameInfo(X509NameType.SimpleName, true),
                notBefore = cert.NotBefore.ToString("dd/MM/yyyy HH:mm:ss"),
                notAfter = cert.NotAfter.ToString("dd/MM/yyyy HH:mm:ss")
            });
        }

        /// <summary>
        /// Shows the certificate's fields; 1 when it was shown, 0 for data that is no certificate.
        /// </summary>
        public static int ShowCertificateViewer(string base64)
        {
            X509Certificate2 cert;
            try
            {
                // Bad base64 and bytes that are no certificate both fall into the catch and give
                // 0.
                cert = new X509Certificate2(Convert.FromBase64String(base64));
            }
            catch (Exception ex)
            {
                Utils.LOG("CertificateHandle.ShowCertificateViewer", ex.Message);
                return 0;
            }
            // Blocks until the viewer is closed, so 1 is returned only after the user dismisses
            // it.
            CertificateListDialog.RunSta(() =>
            {
                using (var viewer = new CertificateViewer(cert))
                {
                    viewer.ShowDialog();
                }
            });
            return 1;
        }

        #endregion

        #region Checks

        public int CheckValidTime(string serial, string time)
        {
            // An unknown serial gives NotFound; a time ParseTime rejects throws inside the lambda,
            // which Guard turns into InvalidInput.
            return Check(serial, cert => ValidTime(cert, ParseTime(time)));
        }

        public int CheckValidTimeBase64(string certBase64, string time)
        {
            // Decoding happens inside Guard, so a malformed certificate gives InvalidInput rather
            // than an exception.
            return CheckBase64(certBase64, cert => ValidTime(cert, ParseTime(time)));
        }

        public int ValidateCertificate(string serial, string issuerBase64, string time)
        {
            return Check(serial, cert => Validate(cert, issuerBase64, ParseTime(time)));
        }

        public int ValidateCertificateBase64(string certBase64, string issuerBase64, string time)
        {
            return CheckBase64(certBase64, cert => Validate(cert, issuerBase64, ParseTime(time)));
        }

        public int CheckOCSP(string serial, string issuerBase64, string url)
        {
            return Check(serial, cert => Ocsp(cert, issuerBase64, url));
        }

        public int CheckOCSPBase64(string certBase64, string issuerBase64, string url)
        {
            return CheckBase64(certBase64, cert => Ocsp(cert, issuerBase64, url));
        }

        public int CheckCRL(string serial, string issuerBase64, string url, string time)
        {
            return Check(serial, cert => Crl(cert, issuerBase64, url, ParseTime(time)));
        }

        public int CheckCRLBase64(string certBase64, string issuerBase64, string url, string time)
        {
            return CheckBase64(certBase64, cert => Crl(cert, issuerBase64, url, ParseTime(time)));
        }

        /// <summary>
        /// Keeps the issuer certificate for the checks that are given none; 1 when it was saved.
        /// </summary>
        public int SetIssuerCertToFile(string issuerBase64)
        {
            try
            {
                // Parsing first ensures only data that loads as a certificate is saved, and only
                // its DER bytes are written, which FindIssuer reads back.
                var issuer = new X509Certificate2(Convert.FromBase64String(issuerBase64));
                // The folder under ApplicationData may not exist yet on first use.
                Directory.CreateDirectory(Path.GetDirectoryName(ISSUER_FILE));
                return FileUtils.WriteFileFromByte(issuer.RawData, ISSUER_FILE) ? 1 : 0;
            }
            catch (Exception ex)
            {
                Utils.LOG("CertificateHandle.SetIssuerCertToFile", ex.Message);
                return 0;
            }
        }

        private int Check(string serial, Func<X509Certificate2, CertificateStatus> check)
        {
            var cert = GetCertificateBySerial(serial);
            // A missing certificate is reported as NotFound before the check runs; everything
            // after that goes through Guard.
            return cert == null ? (int)CertificateStatus.NotFound : Guard(() => check(cert));
        }

        private int CheckBase64(string certBase64, Func<X509Certificate2, CertificateStatus> check)
        {
            return Guard(() => check(new X509Certificate2(Convert.FromBase64String(certBase64))));
        }

        private static int Guard(Func<CertificateStatus> check)
        {
            try
            {
                return (int)check();
            }
            catch (Exception ex)
            {
                Utils.LOG("CertificateHandle", ex.Message);
                // Any exception from a check maps to InvalidInput. Ocsp and Crl catch their own
                // network and parse errors and return OcspError or CrlError, but FindIssuer runs
                // before their try, so a bad issuer base64 also ends here.
                return (int)CertificateStatus.InvalidInput;
            }
        }

        private static CertificateStatus ValidTime(X509Certificate2 cert, DateTime time)
        {
            // Both bounds are inclusive: a time equal to NotBefore or NotAfter is Valid. Both
            // sides are local times, as ParseTime returns local times.
            if (time < cert.NotBefore)
            {
                return CertificateStatus.NotYetValid;
            }
            if (time > cert.NotAfter)
            {
                return CertificateStatus.Expired;
            }
            return CertificateStatus.Valid;
        }

        private CertificateStatus Validate(X509Certificate2 cert, string issuerBase64, DateTime time)
        {
            // Time comes first, so an expired certificate reports Expired even when its issuer
            // cannot be found.
            var status = ValidTime(cert, time);
            if (status != CertificateStatus.Valid)
            {
                return status;
            }
            var issuer = FindIssuer(cert, issuerBase64);
            if (issuer == null)
            {
                return CertificateStatus.IssuerNotFound;
            }
            // Checks the one link only: the certificate's signature verified with the issuer's
            // public key.
            return SignedBy(cert, issuer) ? CertificateStatus.Valid : CertificateStatus.NotSignedByIssuer;
        }

        private CertificateStatus Ocsp(X509Certificate2 cert, string issuerBase64, string url)
        {
            // The issuer is needed to build the CertificateID, which hashes the issuer's name and
            // key.
            var issuer = FindIssuer(cert, issuerBase64);
            if (issuer == null)
            {
                return CertificateStatus.IssuerNotFound;
            }
            var bcCert = Bc(cert);
            var bcIssuer = Bc(issuer);
            if (string.IsNullOrEmpty(url))
            {
                // An empty url falls back to the OCSP entry of the certificate's Authority
                // Information Access extension.
                url = AccessLocation(bcCert, AccessDescription.IdADOcsp);
            }
            if (string.IsNullOrEmpty(url))
            {
                return CertificateStatus.OcspError;
            }
            try
            {
                // A SHA-1 CertificateID from the issuer and the serial; the same id selects the
                // matching answer below.
                var id = new CertificateID(CertificateID.HashSha1, bcIssuer, bcCert.SerialNumber);
                var generator = new OcspReqGenerator();
                generator.AddRequest(id);
                byte[] answer;
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/ocsp-request";
                    // POSTs the DER request with the OCSP content type; HTTP or network failures
                    // land in the catch as OcspError.
                    answer = client.UploadData(url, "POST", generator.Generate().GetEncoded());
                }
                var response = new OcspResp(answer);
                // Any responder status other than successful gives OcspError before the body is
                // read.
                if (response.Status != OcspRespStatus.Successful)
                {
                    return CertificateStatus.OcspError;
                }
                var basic = (BasicOcspResp)response.GetResponseObject();
                // The response signer is the first included certificate that the issuer signed;
                // with none, the issuer is taken as the signer.
                var responder = basic.GetCerts().FirstOrDefault(c => SignedBy(c, bcIssuer)) ?? bcIssuer;
                if (!basic.Verify(responder.GetPublicKey()))
                {
                    return CertificateStatus.OcspError;
                }
                // CertificateID equality compares hash algorithm, name hash, key hash and serial,
                // so answers about other certificates are skipped.
                var single = basic.Responses.FirstOrDefault(r => r.GetCertID().Equals(id));
                if (single == null)
                {
                    return CertificateStatus.OcspError;
                }
                var state = single.GetCertStatus();
                // BouncyCastle reports a good status as null.
                if (state == null)
                {
                    return CertificateStatus.Valid;
                }
                // A non-null status that is not revoked is the unknown status.
                return state is RevokedStatus ? CertificateStatus.Revoked : CertificateStatus.OcspUnknown;
            }
            catch (Exception ex)
            {
                Utils.LOG("CertificateHandle.CheckOCSP", ex.Message);
                return CertificateStatus.OcspError;
            }
        }

        private CertificateStatus Crl(X509Certificate2 cert, string issuerBase64, string url, DateTime time)
        {
            var issuer = FindIssuer(cert, issuerBase64);
            if (issuer == null)
            {
                return CertificateStatus.IssuerNotFound;
            }
            var bcCert = Bc(cert);
            if (string.IsNullOrEmpty(url))
            {
                // An empty url falls back to the first URI in the CRL Distribution Points
                // extension.
                url = CrlLocation(bcCert);
            }
            if (string.IsNullOrEmpty(url))
            {
                return CertificateStatus.CrlError;
            }
            try
            {
                byte[] data;
                using (var client = new WebClient())
                {
                    data = client.DownloadData(url);
                }
                var crl = new X509CrlParser().ReadCrl(data);
                // A null from ReadCrl means the data held no CRL.
                if (crl == null)
                {
                    return CertificateStatus.CrlError;
                }
                // Verify returns nothing and throws when the issuer's key did not sign the CRL, so
                // such a list ends as CrlError.
                crl.Verify(Bc(issuer).GetPublicKey());
                var entry = crl.GetRevokedCertificate(bcCert.SerialNumber);
                // Revoked only when the entry's date is at or before the asked time, both in UTC.
                // A certificate revoked three days after the asked time gives Valid.
                return entry != null && entry.RevocationDate <= time.ToUniversalTime() ? CertificateStatus.Revoked : CertificateStatus.Valid;
            }
            catch (Exception ex)
            {
                Utils.LOG("CertificateHandle.CheckCRL", ex.Message);
                return CertificateStatus.CrlError;
            }
        }

        /// <summary>
        /// The issuer given, else the one SetIssuerCertToFile saved, else one in the stores, whose
        /// name is the certificate's issuer.
        /// </summary>
        private X509Certificate2 FindIssuer(X509Certificate2 cert, string issuerBase64)
        {
            if (!string.IsNullOrEmpty(issuerBase64))
            {
                // A given issuer wins outright; the name match below applies only to the saved and
                // store candidates.
                return new X509Certificate2(Convert.FromBase64String(issuerBase64));
            }
            var candidates = new List<X509Certificate2>();
            var saved = FileUtils.ReadFileToByte(ISSUER_FILE);
            // A null result skips the saved file and goes on to the stores.
            if (saved != null)
            {
                candidates.Add(new X509Certificate2(saved));
            }
            // Search order is the saved file, then CurrentUser CA and Root, then LocalMachine CA
            // and Root; the first name match wins.
            foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                foreach (var name in new[] { StoreName.CertificateAuthority, StoreName.Root })
                {
                    candidates.AddRange(ReadStore(name, location));
                }
            }
            // Compares the DER bytes of the names, so two equal names encoded differently do not
            // match.
            return candidates.FirstOrDefault(c => c.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData));
        }

        private static bool SignedBy(X509Certificate2 cert, X509Certificate2 issuer)
        {
            return SignedBy(Bc(cert), Bc(issuer));
        }

        private static bool SignedBy(BcCertificate cert, BcCertificate issuer)
        {
            try
            {
                // Verify throws on a mismatch; any exception, such as an unsupported algorithm,
                // counts as not signed.
                cert.Verify(issuer.GetPublicKey());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static BcCertificate Bc(X509Certificate2 cert)
        {
            // Re-parses the DER bytes into BouncyCastle's type for the checks that need it.
            return new X509CertificateParser().ReadCertificate(cert.RawData);
        }

        private static string AccessLocation(BcCertificate cert, DerObjectIdentifier method)
        {
            var value = cert.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (value == null)
            {
                return null;
            }
            var access = AuthorityInformationAccess.GetInstance(X509ExtensionUtilities.FromExtensionValue(value));
            // The first URI of the requested access method; names of other kinds are skipped, and
            // null when there is none.
            return access.GetAccessDescriptions().Where(d => d.AccessMethod.Equals(method))
                .Select(d => d.AccessLocation).Where(n => n.TagNo == GeneralName.UniformResourceIdentifier)
                .Select(n => DerIA5String.GetInstance(n.Name).GetString()).FirstOrDefault();
        }

        private static string CrlLocation(BcCertificate cert)
        {
            var value = cert.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            if (value == null)
            {
                return null;
            }
            var points = CrlDistPoint.GetInstance(X509ExtensionUtilities.FromExtensionValue(value));
            // Keeps only full-name distribution points, flattens their general names and returns
            // the first URI, or null.
            return points.GetDistributionPoints().Select(p => p.DistributionPointName)
                .Where(n => n != null && n.Type == DistributionPointName.FullName)
                .SelectMany(n => GeneralNames.GetInstance(n.Name).GetNames())
                .Where(n => n.TagNo == GeneralName.UniformResourceIdentifier)
                .Select(n => DerIA5String.GetInstance(n.Name).GetString()).FirstOrDefault();
        }

        /// <summary>
        /// Empty means now; otherwise dd/MM/yyyy[ HH:mm:ss] or an ISO 8601 time.
        /// </summary>
        private static DateTime ParseTime(string time)
        {
            if (string.IsNullOrWhiteSpace(time))
            {
                // A blank time means the current local time.
                return DateTime.Now;
            }
            // Formats are tried under the invariant culture, with the day first in the dd/MM
            // forms. AssumeLocal treats a time without an offset as local, and a time with an
            // offset is converted to local. Any other text throws FormatException, which Guard
            // turns into InvalidInput.
            return DateTime.ParseExact(time.Trim(), new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ssK", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
        }

        #endregion

        #region Store

        private static List<X509Certificate2> ReadStore(StoreName name, StoreLocation location)
        {
            try
            {
                // Opened read-only; any failure to open or read gives an empty list, so a missing
                // store just adds no candidates.
                var store = new X509Store(name, location);
                store.Open(OpenFlags.ReadOnly);
                var certs = store.Certificates.Cast<X509Certificate2>().ToList();
                store.Close();
                return certs;
            }
            catch (Exception)
            {
                return new List<X509Certificate2>();
            }
        }

        private static List<X509Certificate2> StoreCertificates()
        {
            return ReadStore(StoreName.My, StoreLocation.CurrentUser);
        }

        /// <summary>
        /// The personal certificates that can sign now: with a private key, in their validity
        /// time, and, for onlyToken or pkcs11, held by the PKCS#11 token too.
        /// </summary>
        private static List<X509Certificate2> SigningCertificates(bool onlyToken, bool pkcs11)
        {
            var now = DateTime.Now;
            // Now is read once so every certificate is compared to the same instant; both bounds
            // are inclusive.
            var certs = StoreCertificates().Where(c => c.HasPrivateKey && c.NotBefore <= now && now <= c.NotAfter).ToList();
            if (onlyToken || pkcs11)
            {
                List<byte[]> onToken;
                try
                {
                    // If the token cannot be read, its list stays empty, and the filter below then
                    // removes every certificate.
                    onToken = new Pkcs11CryptoToken(null).GetCertificates();
                }
                catch (Exception ex)
                {
                    Utils.LOG("CertificateHandle.SigningCertificates", ex.Message);
                    onToken = new List<byte[]>();
                }
                // A store certificate is kept only when the token holds the same DER bytes.
                certs = certs.Where(c => onToken.Any(t => t.SequenceEqual(c.RawData))).ToList();
            }
            return certs;
        }

        /// <summary>
        /// None gives CertificateNotFound; one is taken unless ShowCertListDialog is set; else
        /// the list is shown, and a cancelled choice gives err 0.
        /// </summary>
        private X509Certificate2 Choose(List<X509Certificate2> certs, string language, out int err)
        {
            // 0 is also what a chosen or cancelled list leaves in err, so a null result with err 0
            // means the user cancelled.
            err = 0;
            if (certs.Count == 0)
            {
                err = (int)ReturnCode.CertificateNotFound;
                return null;
            }
            // ShowCertListDialog makes even a single match go through the list.
            if (certs.Count == 1 && !ShowCertListDialog)
            {
                return certs[0];
            }
            return CertificateListDialog.Choose(certs, language);
        }

        private static bool SameSerial(X509Certificate2 cert, string serial)
        {
            // Ignores leading zeros, spaces and letter case on both sides: " 00 1A2b " matches the
            // store serial "001A2B" because both reduce to "1A2B". A null serial never matches.
            return serial != null && string.Equals(cert.SerialNumber.TrimStart('0'), serial.Trim().Replace(" ", "").TrimStart('0'), StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
