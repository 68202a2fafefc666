using System;

using Dalvino.Valvidex.Local.Core.CertificateStores;
using Dalvino.Valvidex.Local.Core.Models;

namespace Dalvino.Valvidex.Local.Core
{
    /// <summary>
    /// What a Child does for Root. Every store name is served by the user's personal store.
    /// </summary>
    public class ChildrenActionContract : IChildrenActionContract
    {
        /// <summary>
        /// The user's name: the Child registers at Root under it, and Root compares the two.
        /// </summary>
        public string Hello()
        {
            return Environment.UserName;
        }

        public GetCertificateModel SelectCertificateFrom(string store, CertificatePurpose purpose, string message,
            bool withLog = false)
        {
            return new AllCertificateStore(withLog).GetCertModel(purpose, message);
        }

        public SignResult Sign(SignModel model, string origin)
        {
            return new AllCertificateStore().Sign(model, origin);
        }

        public BulkSignResult BulkSign(BulkSignModel model, string origin)
        {
            return new AllCertificateStore().BulkSign(model, origin);
        }
    }
}
