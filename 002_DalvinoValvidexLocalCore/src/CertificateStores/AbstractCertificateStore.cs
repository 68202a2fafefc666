/*
 * Signs data with a certificate's private key and lets the user pick certificates from a store
 * that each subclass supplies through getCollection. BulkSign looks up the stored certificate
 * equal to the one sent in, then takes a CNG path or a CryptoAPI path depending on the type of its
 * private key. On either path a PIN, if given, is decrypted with an embedded RSA key and handed to
 * the key provider; without one, the provider's own prompt is tied to the foreground window.
 * SelectCertificate and GetCertModel use the same store lookup to show a picker and describe the
 * chosen certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NLog;
using Dalvino.Valvidex.Local.Core.Avalonia;
using Dalvino.Valvidex.Local.Core.Models;
using Dalvino.Valvidex.Local.Core.Utils;

namespace Dalvino.Valvidex.Local.Core.CertificateStores
{
    abstract class AbstractCertificateStore
    {
        protected bool _enableLogging;
        /// <summary>
        /// One logger shared by every store instance; _addLineToLog writes to it only when logging
        /// was enabled in the constructor.
        /// </summary>
        private static  NLog.Logger _logger = LogManager.GetCurrentClassLogger();
        public AbstractCertificateStore(bool enableLogging = false)
        {
            _enableLogging = enableLogging;
        }

        /// <summary>
        /// Wraps the single request as a bulk request and returns only the first signature of the
        /// bulk result.
        /// </summary>
        public virtual SignResult Sign(SignModel model, string message)
        {
           var result = BulkSign(model.ToBulk(), message);
           return new SignResult
           {
              Result = result.Result[0]
           };
        }

        /// <summary>
        /// Signatures come back base64 encoded and in a fixed order: all dtbsArray entries first,
        /// then all hashArray entries, each in input order.
        /// </summary>
        public virtual BulkSignResult BulkSign(BulkSignModel model, string message)
        {
            var signed = new List<byte[]>();
            var cert = getCert(Convert.FromBase64String(model.certificate));
            // The algorithm name is upper-cased so that, for example, "sha256" becomes "SHA256",
            // the form HashAlgorithmName matching expects.
            var algorithmName = new HashAlgorithmName(model.algorithm.ToUpperInvariant());

            // CNG keys sign directly after PrepareKey; any other key is cast to
            // RSACryptoServiceProvider, so a key of another type makes this cast throw.
            if (cert.PrivateKey is RSACng)
            {
                var privateKey = (RSACng) cert.PrivateKey;
                PrepareKey(privateKey, model.pinEncrypted);

                foreach (var dtbs in model.dtbsArray)
                {
                    // SignData hashes the decoded bytes itself; SignHash below expects an already
                    // computed digest. Both use PKCS#1 v1.5 padding.
                    signed.Add(privateKey.SignData(Convert.FromBase64String(dtbs), algorithmName, RSASignaturePadding.Pkcs1));
                }
                foreach (var hash in model.hashArray)
                {
                    signed.Add(privateKey.SignHash(Convert.FromBase64String(hash), algorithmName, RSASignaturePadding.Pkcs1));
                }
                
                return new BulkSignResult {Result = signed.Select(s => Convert.ToBase64String(s)).ToArray() };

            }
            else
            {
                // A new provider is opened on the same key container so the PIN or window handle
                // can be supplied; using disposes it when the method returns.
                using var privateKey = NewKeyProvider((RSACryptoServiceProvider) cert.PrivateKey, model.pinEncrypted);
                
                if(privateKey.CspKeyContainerInfo != null)
                {
                    Console.WriteLine("ProviderName: {0}", privateKey.CspKeyContainerInfo.ProviderName);
                }
                Console.WriteLine("SignatureAlgorithm: {0}", privateKey.SignatureAlgorithm);

                
                foreach (var dtbs in model.dtbsArray)
                {
                    // The CryptoAPI SignData overload takes an OID, so the algorithm name is
                    // mapped through CryptoConfig.
                    signed.Add(privateKey.SignData(Convert.FromBase64String(dtbs), CryptoConfig.MapNameToOID(model.algorithm)));
                }
                foreach (var hash in model.hashArray)
                {
                    signed.Add(privateKey.SignHash(Convert.FromBase64String(hash), algorithmName, RSASignaturePadding.Pkcs1));
                }
                return new BulkSignResult {Result = signed.Select(s => Convert.ToBase64String(s)).ToArray()};
            }
        }

        /// <summary>
        /// Returns null when the user selects nothing or the platform is neither Windows, Linux nor
        /// macOS.
        /// </summary>
        public X509Certificate2 SelectCertificate(CertificatePurpose purpose, string message, bool autoChooseIfOnlyOneCertificate = false)
        {
            var collection = getCollection(purpose);
            X509Certificate2Collection selectedCert = null;
            // With exactly one candidate and auto-choose on, no window is shown at all.
            if ( autoChooseIfOnlyOneCertificate && collection.Count == 1)
            {
                return collection[0];
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // The native dialog is parented to the foreground window so it opens in front of
                // the calling application.
                IntPtr hwnd = WindowHandleHelper.GetForegroundWindowHandle();
                selectedCert = X509Certificate2UI.SelectFromCollection(collection, message ?? "Dokumento pasirašymas",
                    "Pasirinkite sertifikatą kurį norėsite naudoti",
                    X509SelectionFlag.SingleSelection, hwnd);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return AvaloniaCore.ShowCertChooseWindow(collection, message);
            }

            if (selectedCert != null && selectedCert.Count > 0)
                return selectedCert[0];

            return null;
        }

        /// <summary>
        /// Always searches the Signing collection, and throws if no certificate there equals the
        /// supplied raw certificate.
        /// </summary>
        private X509Certificate2 getCert(byte[] certRawData)
        {
            var collection = getCollection(CertificatePurpose.Signing);
            var selectedCert = new X509Certificate(certRawData);

            foreach (var cert in collection.ToList())
            {
                // X509Certificate.Equals compares issuer and serial number, so a matching store
                // entry is found even though it is a different object.
                if (cert.Equals(selectedCert))
                    return cert;
            }

            throw new Exception("Neranda pasirašymui skirto sertifikato");
        }

        /// <summary>
        /// Subclasses decide which certificates count for a purpose; everything here that lists or
        /// finds certificates goes through this method.
        /// </summary>
        protected abstract X509Certificate2Collection getCollection(CertificatePurpose purpose);

        /// <summary>
        /// Returns null when SelectCertificate returns null; otherwise the raw certificate is
        /// base64 encoded and the subject and issuer simple names are read.
        /// </summary>
        public GetCertificateModel GetCertModel(CertificatePurpose purpose, string message)
        {
            var selected = SelectCertificate(purpose, message);
            if (selected != null)
            {
                return new GetCertificateModel
                {
                    Certificate = Convert.ToBase64String( selected.GetRawCertData() ),
                    Name = selected.GetNameInfo(X509NameType.SimpleName, false),
                    Issuer = selected.GetNameInfo(X509NameType.SimpleName, true),
                    ValidTo = new DateTimeOffset(selected.NotAfter)
                };
            }

            return null;
        }

        protected void _addLineToLog(string line)
        {
            if (_enableLogging)
            {
                Console.WriteLine(line);
                _logger.Info(line);
            }
        }

        /// <summary>
        /// Either supplies the PIN as a key property so no prompt appears, or leaves the prompt to
        /// the provider and parents it to the foreground window.
        /// </summary>
        private void PrepareKey(RSACng rsaCng, string pinEncryptedBase64)
        {
            if(!String.IsNullOrEmpty(pinEncryptedBase64))
            {
                // The PIN is encoded as UTF-16 with one zero byte appended, so a PIN "1234"
                // becomes 8 bytes plus 1, 9 bytes in all.
                byte[] propertyBytes = System.Text.Encoding.Unicode.GetBytes(PinDecrypted(pinEncryptedBase64)).Append<byte>(0).ToArray();
                rsaCng.Key.SetProperty(new CngProperty("SmartCardPin", propertyBytes, CngPropertyOptions.None));
            } else
            {
                rsaCng.Key.ParentWindowHandle = WindowHandleHelper.GetForegroundWindowHandle();
            }
        }

        /// <summary>
        /// Copies provider type, provider name, container name, key number and machine-store flag
        /// from the certificate's key so the new provider opens the same container.
        /// </summary>
        private RSACryptoServiceProvider NewKeyProvider(RSACryptoServiceProvider rsaCsp, string pinEncryptedBase64)
        {
            CspKeyContainerInfo keyContainerInfo = rsaCsp.CspKeyContainerInfo;
            CspParameters csp = new CspParameters();
            csp.ProviderType = keyContainerInfo.ProviderType;
            csp.ProviderName = keyContainerInfo.ProviderName;
            csp.KeyContainerName = keyContainerInfo.KeyContainerName;
            csp.KeyNumber = (int)keyContainerInfo.KeyNumber;
            // UseExistingKey makes opening fail rather than create a new key if the container is
            // missing.
            csp.Flags = CspProviderFlags.UseExistingKey;
            if (keyContainerInfo.MachineKeyStore)
            {
                csp.Flags |= CspProviderFlags.UseMachineKeyStore;
            }

            if(!String.IsNullOrEmpty(pinEncryptedBase64))
            {
                string pin = PinDecrypted(pinEncryptedBase64);
                csp.KeyPassword = ToSecured(pin);
                return new RSACryptoServiceProvider(csp);
            } else
            {
                csp.ParentWindowHandle = WindowHandleHelper.GetForegroundWindowHandle();
                return new RSACryptoServiceProvider(csp);
            }
        }
        /// <summary>
        /// The caller must encrypt the PIN with the public half of this embedded key; decryption
        /// uses PKCS#1 v1.5 padding, since false selects non-OAEP, and the result is read as UTF-8.
        /// </summary>
        protected string PinDecrypted(string encryptedBase64)
        {
            var privateKeyBase64 = "PIN_DECRYPTION_PRIVATE_KEY_BASE64_PLACEHOLDER";
            var privateKeyBytes = Convert.FromBase64String(privateKeyBase64);
            var decryptedData = new byte[]{};

            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // ImportRSAPrivateKey expects a PKCS#1 RSAPrivateKey structure.
                rsa.ImportRSAPrivateKey(privateKeyBytes, out _);
                decryptedData = rsa.Decrypt(Convert.FromBase64String(encryptedBase64), false);
            }

            return System.Text.Encoding.UTF8.GetString(decryptedData);
        }
        /// <summary>
        /// Copies each character into a SecureString, the form CspParameters.KeyPassword requires.
        /// </summary>
        private SecureString ToSecured(string s)
        {
            SecureString secured = new SecureString();
            foreach (char c in s)
            {
                secured.AppendChar(c);
            }

            return secured;
        }
    }
}
