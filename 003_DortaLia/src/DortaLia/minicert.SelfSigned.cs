using System;
using System.Security.Cryptography.X509Certificates;
using NorriZo;

namespace DortaLia
{
    internal partial class minicert
    {
        public static void CreateSelfSignCertificate(string SubjectName, DateTime NotBefore, DateTime NotAfter, bool ForEncryption, bool ForSignature, ref byte[] PFXArray)
        {
            certificates.CreateSelfSignCertificate(SubjectName, NotBefore, NotAfter, ForEncryption, ForSignature, ref PFXArray);
        }

        public static bool CertisEncryptionEnabled(X509Certificate2 Cert)
        {
            return certificates.CertisEncryptionEnabled(Cert);
        }

        public static bool CertisSignatureEnabled(X509Certificate2 Cert)
        {
            return certificates.CertisSignatureEnabled(Cert);
        }
    }
}
