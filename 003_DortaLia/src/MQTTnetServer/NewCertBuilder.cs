/*
 * Creates a self-signed RSA certificate, including its private key, for a DNS name. A null or
 * blank name becomes "localhost", optional loopback entries are added to the subject alternative
 * names, and a null or empty OID string falls back to the default purpose. The certificate is
 * signed with SHA-512 and PKCS#1 padding, is valid from ten minutes in the past for ten years, and
 * is reloaded from PFX bytes with a machine-stored, exportable key. Any failure is written to
 * standard error, and the method then returns null.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MQTTnetServer
{
    internal class NewCertBuilder
    {
        public NewCertBuilder()
        {

        }


        public static X509Certificate2 CreateSelfSignedCertificateNew(string DNSName, string OIDstr = "1.3.6.1.5.5.7.3.1", bool IncludeLocalhost = false)
        {
            X509Certificate2 retVal = null;

            try
            {
                SubjectAlternativeNameBuilder sanBuilder = new SubjectAlternativeNameBuilder();
                OidCollection ClientServerUsePurposes = null;
                bool isLocalHost = false;

                // The flag stops the loopback block below from adding a second "localhost" DNS
                // entry.
                if (DNSName is null) { DNSName = "localhost"; isLocalHost = true; };
                if (DNSName.Trim() == "") { DNSName = "localhost"; isLocalHost = true; };

                if (DNSName != "")
                {
                    sanBuilder.AddDnsName(DNSName);
                }
                else
                {
                    IncludeLocalhost = true;
                }

                if (IncludeLocalhost)
                {
                    sanBuilder.AddIpAddress(IPAddress.Loopback);
                    sanBuilder.AddIpAddress(IPAddress.IPv6Loopback);
                    if (!isLocalHost)
                    {
                        sanBuilder.AddDnsName("localhost");
                    }
                }

                if (OIDstr is null) { OIDstr = ""; }
                // The default OID is the TLS server-authentication purpose; pass a different OID
                // string to request another extended key usage.
                if (OIDstr == "") { OIDstr = "1.3.6.1.5.5.7.3.1"; }

                try
                {
                    Oid AuthenticOid = new Oid(OIDstr);
                    ClientServerUsePurposes = new OidCollection();
                    ClientServerUsePurposes.Add(AuthenticOid);
                }
                catch (Exception ex1) { }

                using (RSA rsa = RSA.Create())
                {
                    // The subject is "CN=" followed by the name, for example "CN=localhost" when
                    // the name was blank.
                    var certificateRequest = new CertificateRequest($"CN={DNSName}", rsa, HashAlgorithmName.SHA512, RSASignaturePadding.Pkcs1);

                    // The key usage, extended key usage and SAN extensions are all added as
                    // non-critical.
                    certificateRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DataEncipherment | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature, false));

                    certificateRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(ClientServerUsePurposes, false));

                    certificateRequest.CertificateExtensions.Add(sanBuilder.Build(false));

                    // Starting validity ten minutes in the past keeps the certificate valid on
                    // machines whose clocks run slightly behind.
                    using (X509Certificate2 certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.Now.AddMinutes(-10), DateTimeOffset.Now.AddYears(10)))
                    {
                        // The certificate from CreateSelfSigned is disposed when this block ends,
                        // so its PFX export is loaded as a new object. The cast null selects the
                        // string-password overload, and the flags place the private key in the
                        // machine key set and allow it to be exported again.
                        retVal = new X509Certificate2(certificate.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable);
                    }

                }





            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Certificate creation failed: {ex}");
            }

            return retVal;
        }


    }
}
