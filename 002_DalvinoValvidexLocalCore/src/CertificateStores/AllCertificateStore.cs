/*
 * Supplies every certificate in the current user's personal store, whatever the requested purpose.
 */
using System.Security.Cryptography.X509Certificates;

using Dalvino.Valvidex.Local.Core.Models;

namespace Dalvino.Valvidex.Local.Core.CertificateStores
{
    class AllCertificateStore : AbstractCertificateStore
    {
        public AllCertificateStore(bool enableLogging = false) : base(enableLogging)
        {
        }

        protected override X509Certificate2Collection getCollection(CertificatePurpose purpose)
        {
            X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            // OpenExistingOnly keeps the store from being created if it is missing; the collection
            // read before Close stays usable after it.
            x509Store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection collection = x509Store.Certificates;
            x509Store.Close();

            return collection;
        }
    }
}
