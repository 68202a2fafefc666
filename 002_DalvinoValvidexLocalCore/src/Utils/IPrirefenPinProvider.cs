/*
 * Extends IPinProvider with a GetPin method that takes a message; as an internal interface it is
 * visible only inside this assembly.
 */
using Dalvino.Net.Pkcs11Interop.X509Store;

namespace Dalvino.Valvidex.Local.Core.Utils
{
    internal interface IPrirefenPinProvider: IPinProvider
    {
        GetPinResult GetPin(string message);
    }
}
