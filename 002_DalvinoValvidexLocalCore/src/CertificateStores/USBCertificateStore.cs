/*
 * Builds the candidate list for a purpose from the current user's personal store through a chain
 * of filters. It keeps certificates valid at the current time whose key usage includes digital
 * signature, sorts them by friendly name and drops duplicates. Then only those with an enhanced
 * key usage extension matching the purpose remain, and of these only those whose private key can
 * be read without throwing. The Obsolete attribute with error set to true turns any reference to
 * this class into a compile error.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Dalvino.Valvidex.Local.Core.Models;

namespace Dalvino.Valvidex.Local.Core.CertificateStores
{
    [Obsolete("Unused. Left for future reference", true)]
    class USBCertificateStore : AbstractCertificateStore
    {
        public USBCertificateStore(bool enableLogging = false) : base(enableLogging)
        {
        }

        protected override X509Certificate2Collection getCollection(CertificatePurpose purpose)
        {
            var myStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            myStore.Open(OpenFlags.OpenExistingOnly);

            // Distinct relies on certificate equality, so two entries with the same issuer and
            // serial number count as one.
            var totalList = myStore.Certificates
                .Find(X509FindType.FindByTimeValid, DateTime.Now, false)
                .Find(X509FindType.FindByKeyUsage, X509KeyUsageFlags.DigitalSignature, false)
                .ToList()
                .OrderBy(x => x.FriendlyName)
                .ToList()
                .Distinct()
                .ToList();

            IList<X509Certificate2> forSigning = new List<X509Certificate2>();
            foreach (X509Certificate2 cert in totalList)
            {
                foreach (X509Extension extension in cert.Extensions)
                {
                    // Only enhanced key usage extensions are checked, so a certificate without one
                    // is never kept.
                    if (extension is X509EnhancedKeyUsageExtension ext &&
                        _matchesPurpose(purpose, ext))
                    {
                        forSigning.Add(cert);
                    }
                }
            }

            IList<X509Certificate2> queried = new List<X509Certificate2>();
            foreach (var x in forSigning)
            {
                try
                {
                    // Reading PrivateKey throws when the key is absent or cannot be opened; such
                    // certificates are skipped silently.
                    var pk = x.PrivateKey;
                    queried.Add(x);
                }
                catch (Exception)
                {
                }
            }

            X509Certificate2Collection certs = new X509Certificate2Collection(queried.ToArray());
            myStore.Close();

            return certs;
        }
        
        /// <summary>
        /// Each purpose is tied to one fixed OID; the first usage equal to the OID for the
        /// requested purpose gives true, and any other purpose gives false.
        /// </summary>
        private bool _matchesPurpose(CertificatePurpose purpose, X509EnhancedKeyUsageExtension extension)
        {
            foreach (var oid in extension.EnhancedKeyUsages)
            {
                if (purpose == CertificatePurpose.Signing && oid.Value == "1.3.6.1.4.1.311.10.3.12")
                {
                    return true;
                }
                if (purpose == CertificatePurpose.Authentication && oid.Value == "1.3.6.1.5.5.7.3.2")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
