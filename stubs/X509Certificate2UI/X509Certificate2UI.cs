// Stand-in for the Windows Forms certificate dialog (X509Certificate2UI), absent from net10.0 off Windows.
// AbstractCertificateStore calls it on Windows only, where the build takes the real dialog instead of this file.
using System;

namespace System.Security.Cryptography.X509Certificates
{
    internal enum X509SelectionFlag
    {
        SingleSelection,
        MultiSelection
    }

    internal static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title,
            string message, X509SelectionFlag selectionFlag, IntPtr hwndParent)
        {
            throw new PlatformNotSupportedException("The certificate dialog needs Windows Forms.");
        }
    }
}
