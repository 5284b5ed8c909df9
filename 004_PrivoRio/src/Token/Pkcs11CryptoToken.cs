using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace PrivoRio.Token
{
    /// <summary>
    /// The USB tokens reached through a PKCS#11 module.
    /// </summary>
    public class Pkcs11CryptoToken
    {
        /// <summary>
        /// The appSettings key that names the module when none is given.
        /// </summary>
        public const string MODULE_SETTING = "PKCS11_MODULE";

        private readonly string module;

        /// <param name="module">the PKCS#11 library; null takes the one in the program's configuration</param>
        public Pkcs11CryptoToken(string module)
        {
            this.module = module ?? ConfigurationManager.AppSettings[MODULE_SETTING];
        }

        /// <summary>
        /// The number of initialised tokens present.
        /// </summary>
        public int CheckToken()
        {
            using (var library = Load())
            {
                return TokenSlots(library).Count;
            }
        }

        /// <summary>
        /// The DER of every certificate that the tokens hold.
        /// </summary>
        public List<byte[]> GetCertificates()
        {
            var result = new List<byte[]>();
            using (var library = Load())
            {
                foreach (var slot in TokenSlots(library))
                {
                    using (var session = slot.OpenSession(SessionType.ReadOnly))
                    {
                        var factory = session.Factories.ObjectAttributeFactory;
                        var search = new List<IObjectAttribute> { factory.Create(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) };
                        foreach (var handle in session.FindAllObjects(search))
                        {
                            result.Add(session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray());
                        }
                    }
                }
            }
            return result;
        }

        private IPkcs11Library Load()
        {
            if (string.IsNullOrEmpty(module))
            {
                throw new InvalidOperationException("No PKCS#11 module is configured (" + MODULE_SETTING + ").");
            }
            var factories = new Pkcs11InteropFactories();
            return factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, module, AppType.MultiThreaded);
        }

        private static List<ISlot> TokenSlots(IPkcs11Library library)
        {
            return library.GetSlotList(SlotsType.WithTokenPresent).Where(s => s.GetTokenInfo().TokenFlags.TokenInitialized).ToList();
        }
    }
}
