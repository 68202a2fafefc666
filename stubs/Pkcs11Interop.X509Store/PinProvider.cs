// Stand-in for the PIN-provider types of Pkcs11Interop.X509Store, which no registry here serves.
// IPrirefenPinProvider builds on them; nothing calls their members, so they are declared and nothing more.
namespace Dalvino.Net.Pkcs11Interop.X509Store
{
    internal interface IPinProvider
    {
    }

    internal class GetPinResult
    {
    }
}
