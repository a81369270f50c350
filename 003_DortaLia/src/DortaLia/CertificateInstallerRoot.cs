using System.Security.Cryptography.X509Certificates;

namespace DortaLia
{
    internal static class CertificateInstallerRoot
    {
        /// <summary>
        /// Adds the certificate to the machine's trusted root store; adding one that is already
        /// there changes nothing. Throws when the bytes are no certificate or the store cannot be
        /// opened for writing (no administrator rights).
        /// </summary>
        public static void InstallCertificate(byte[] certificateData)
        {
            X509Certificate2 certificate = new X509Certificate2(certificateData);
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }
        }
    }
}
