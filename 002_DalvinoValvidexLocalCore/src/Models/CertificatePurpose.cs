/*
 * Lists the two purposes that SelectCertificateFrom can be asked to pick a certificate for.
 */
namespace Dalvino.Valvidex.Local.Core.Models
{
    public enum CertificatePurpose
    {
        Signing, Authentication
    }
}
