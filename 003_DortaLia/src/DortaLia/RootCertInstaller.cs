using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal static class RootCertInstaller
    {
        /// <summary>
        /// Makes sure the certificate is in the machine's trusted root store: it is looked up by
        /// thumbprint and added only when missing. password is the blob's password when it holds a
        /// PKCS#12 file; Nothing for a plain certificate. Throws as CertificateInstallerRoot does.
        /// </summary>
        public static void EnsureRootCertInstalled(byte[] certificateData, object password)
        {
            X509Certificate2 certificate = new X509Certificate2(certificateData, Conversions.ToString(password));
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                if (store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false).Count == 0)
                {
                    store.Add(certificate);
                }
            }
            finally
            {
                store.Close();
            }
        }
    }
}
