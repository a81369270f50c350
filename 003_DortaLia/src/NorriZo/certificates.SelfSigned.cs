using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using DortaLia;

namespace NorriZo
{
    partial class certificates
    {
        /// <summary>
        /// Creates a self-signed "CN=&lt;SubjectName&gt;" certificate with a 2048-bit RSA key and
        /// adds it, with its exportable private key, to LocalMachine\My. The key usage holds key
        /// and data encipherment when ForEncryption is set and digital signature when ForSignature
        /// is set. PFXArray receives the certificate and key as PFX without a password. Failures
        /// are logged and leave PFXArray as it was.
        /// </summary>
        public static void CreateSelfSignCertificate(string SubjectName, DateTime NotBefore, DateTime NotAfter, bool ForEncryption, bool ForSignature, ref byte[] PFXArray)
        {
            try
            {
                AsymmetricCipherKeyPair keys;
                Org.BouncyCastle.X509.X509Certificate bcCert;
                byte[] pfx = SelfSignedPfx(SubjectName, NotBefore, NotAfter, ForEncryption, ForSignature, out keys, out bcCert);

                X509Certificate2 cert = new X509Certificate2(pfx, "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                try
                {
                    store.Add(cert);
                }
                finally
                {
                    store.Close();
                }

                // Mono's store keeps only the certificate and reads its key from the machine key
                // container named by the hex hash of the to-be-signed part (SHA-256 here, the
                // signature's hash), so the key is put there as well.
                if (Type.GetType("Mono.Runtime") != null)
                {
                    CspParameters csp = new CspParameters();
                    using (SHA256 sha = SHA256.Create())
                        csp.KeyContainerName = BitConverter.ToString(sha.ComputeHash(bcCert.GetTbsCertificate())).Replace("-", "");
                    csp.Flags = CspProviderFlags.UseMachineKeyStore;
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(csp))
                    {
                        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keys.Private));
                        rsa.PersistKeyInCsp = true;
                    }
                }
                PFXArray = pfx;
                MiteTiaHelper.WriteLog("Created certificate: " + cert.Subject + " " + cert.Thumbprint);
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex = excep;
                MiteTiaHelper.WriteLog("Could not create certificate " + SubjectName + ": " + ex.Message);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// A self-signed "CN=&lt;SubjectName&gt;" certificate with a new 2048-bit RSA key, as PFX
        /// without a password; the key pair and the certificate come back as well. The key usage
        /// is as CreateSelfSignCertificate describes.
        /// </summary>
        internal static byte[] SelfSignedPfx(string SubjectName, DateTime NotBefore, DateTime NotAfter, bool ForEncryption, bool ForSignature, out AsymmetricCipherKeyPair Keys, out Org.BouncyCastle.X509.X509Certificate Certificate)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            // Mono hands a stored key to its TLS layer, which refuses it ("Assigning private key
            // failed") when D (at the modulus' length) or DP, DQ or QInv (at half of it) begins
            // with a 0 byte; the key would be lost, so such a key pair is made again.
            RsaPrivateCrtKeyParameters key;
            int bytes;
            do
            {
                Keys = keyGenerator.GenerateKeyPair();
                key = (RsaPrivateCrtKeyParameters)Keys.Private;
                bytes = (key.Modulus.BitLength + 7) / 8;
            }
            while (key.Exponent.BitLength <= 8 * (bytes - 1) || key.DP.BitLength <= 8 * (bytes / 2 - 1) || key.DQ.BitLength <= 8 * (bytes / 2 - 1) || key.QInv.BitLength <= 8 * (bytes / 2 - 1));

            X509Name name = new X509Name("CN=" + SubjectName.Trim());
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, random).Add(BigInteger.One));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(NotBefore.ToUniversalTime());
            generator.SetNotAfter(NotAfter.ToUniversalTime());
            generator.SetPublicKey(Keys.Public);
            int usage = 0;
            if (ForEncryption)
                usage = usage | KeyUsage.KeyEncipherment | KeyUsage.DataEncipherment;
            if (ForSignature)
                usage = usage | KeyUsage.DigitalSignature;
            if (usage != 0)
                generator.AddExtension(X509Extensions.KeyUsage, false, new KeyUsage(usage));
            Certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Keys.Private, random));

            Pkcs12Store pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry(SubjectName.Trim(), new AsymmetricKeyEntry(Keys.Private), new X509CertificateEntry[] { new X509CertificateEntry(Certificate) });
            using (MemoryStream stream = new MemoryStream())
            {
                pkcs12.Save(stream, new char[0], random);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// True when the certificate's key may encrypt: its key usage holds key or data
        /// encipherment, or it has no key usage extension at all.
        /// </summary>
        public static bool CertisEncryptionEnabled(X509Certificate2 Cert)
        {
            return HasKeyUsage(Cert, X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DataEncipherment);
        }

        /// <summary>
        /// True when the certificate's key may sign: its key usage holds digital signature or
        /// non-repudiation, or it has no key usage extension at all.
        /// </summary>
        public static bool CertisSignatureEnabled(X509Certificate2 Cert)
        {
            return HasKeyUsage(Cert, X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation);
        }

        private static bool HasKeyUsage(X509Certificate2 Cert, X509KeyUsageFlags Flags)
        {
            bool result = false;
            try
            {
                if (Cert != null)
                {
                    result = true;
                    foreach (System.Security.Cryptography.X509Certificates.X509Extension extension in Cert.Extensions)
                    {
                        X509KeyUsageExtension keyUsage = extension as X509KeyUsageExtension;
                        if (keyUsage != null)
                            result = (keyUsage.KeyUsages & Flags) != 0;
                    }
                }
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex = excep;
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Returns the "domain\user" key of a token's "user" entry: the first key of the given
        /// domain, else the token's first key. "" for an empty token or one without users.
        /// </summary>
        public static string FindUserName(ref string UserToken, ref string Domain)
        {
            string result = "";
            try
            {
                if (UserToken != null && Operators.CompareString(UserToken.Trim(), "", false) != 0)
                {
                    Dictionary<string, object> StoredTokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(UserToken);
                    if (StoredTokens != null && StoredTokens.ContainsKey("user"))
                    {
                        Dictionary<string, object> oCredentials1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(StoredTokens["user"])));
                        string prefix = (Domain == null ? "" : Domain.ToLower().Trim()) + "\\";
                        if (oCredentials1 != null)
                        {
                            foreach (string key in oCredentials1.Keys)
                            {
                                if (Operators.CompareString(result, "", false) == 0)
                                    result = key;
                                if (key.StartsWith(prefix))
                                {
                                    result = key;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex = excep;
                result = "";
                ProjectData.ClearProjectError();
            }
            MiteTiaHelper.WriteLog("FindUserName found: " + result);
            return result;
        }

        /// <summary>
        /// Checks an entered secret against the one a token holds, which is its MD5 hex (see
        /// EncryptUserToken).
        /// </summary>
        public static bool ValidateSecret(string Secret, string StoredSecret)
        {
            if (Secret == null)
                Secret = "";
            if (StoredSecret == null)
                StoredSecret = "";
            return Operators.CompareString(PlainHelper.GenerateMD5_HEX(Secret), StoredSecret.Trim().ToLower(), false) == 0;
        }
    }
}
