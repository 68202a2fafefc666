using System;
using System.Security.Cryptography.X509Certificates;

namespace Dalvino.Valvidex.Core.Utils
{
    public static class X509Extensions
    {
        /// <summary>
        /// Compares the Authenticode signer certificates of two files (Windows only).
        /// </summary>
        /// <returns>(true, null) when they match, (false, null) when not, (false, the error) when a file cannot be read</returns>
        public static (bool, string) CheckIfSignedFileCertificatesMatch(string rootExePath, string childExePath)
        {
            try
            {
                var rootSigner = X509Certificate.CreateFromSignedFile(rootExePath);
                var childSigner = X509Certificate.CreateFromSignedFile(childExePath);
                return (rootSigner.GetCertHashString() == childSigner.GetCertHashString(), null);
            }
            catch (Exception e)
            {
                return (false, e.Message);
            }
        }
    }
}
