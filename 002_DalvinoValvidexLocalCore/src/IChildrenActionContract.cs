/*
 * Defines the operations an implementer must provide: a greeting, choosing a certificate from a
 * named store for a given purpose, and single or bulk signing that takes the caller's origin.
 */
using Dalvino.Valvidex.Local.Core.Models;

namespace Dalvino.Valvidex.Local.Core
{
    public interface IChildrenActionContract
    {
        string Hello();

        /// <summary>
        /// Callers that leave out withLog pass false.
        /// </summary>
        GetCertificateModel SelectCertificateFrom(string store, CertificatePurpose purpose, string message,
            bool withLog = false);

        SignResult Sign(SignModel model, string origin);

        BulkSignResult BulkSign(BulkSignModel model, string origin);
    }
}
