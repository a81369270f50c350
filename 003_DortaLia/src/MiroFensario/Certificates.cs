/*
 * Finds X.509 certificates in the Windows My stores and uses a certificate's RSA key to store and
 * recover user passwords in JSON tokens. EncryptUserToken encrypts a password with a certificate's
 * public key and merges it into a token that records the thumbprint, provider and key container.
 * DecryptUserToken reverses this: it finds the token through a given string, FindUserToken or
 * findUserbyCard, finds the private key through CertByHash and UniqueContainerName, and decrypts.
 * Token files are read as *.json from a CodeBX509Credentials folder under
 * MiteTiaHelper.MiteTiaDataFolder. The enumeration methods chain EnumerateCertStore, FilterByUsage
 * and UseHardWareTokenOnly to narrow a store's certificates, and nearly every step sits in its own
 * try block with an empty catch, so failures surface as null or empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;

namespace MiroFensario
{

    [Serializable]
    internal partial class certificates
    {

        /// <summary>
        /// Runs EnumerateEncCerts with time-valid filtering on and the hardware filter off against
        /// the current user's My store; that call logs how many certificates were found, and the
        /// collection itself is discarded.
        /// </summary>
        public void test()
        {
            this.EnumerateEncCerts(true, false, false);
        }

        /// <summary>
        /// Returns the LocalMachine My certificate that has a private key and whose subject is
        /// exactly CN=&lt;SubjectName&gt;. When none exists, it calls CreateSelfSignCertificate and
        /// searches again. A null or empty SubjectName returns null without touching the store. On
        /// .NET Framework, the HandleProcessCorruptedStateExceptions attribute lets the catch
        /// blocks here also receive corrupted-state exceptions such as access violations. Every
        /// failure is swallowed, so a null return is the only failure signal.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static X509Certificate2 Get_EncCertificate(string SubjectName, [Optional, DefaultParameterValue(null)] ref byte[] PFXArray)
        {
            // Stays null until a match is found, and this null test is also what decides whether
            // the creation call and the second scan run.
            X509Certificate2 outCert = null;

            try
            {
                // A null SubjectName becomes empty, which the next check treats as nothing to look
                // for.
                if ((SubjectName == null))
                {
                    SubjectName = "";
                }

                // The emptiness test is made before trimming, so a whitespace-only subject passes
                // it and is then compared as the bare text cn= against each certificate subject.
                if ((string.Compare(SubjectName, "", false) != 0))
                {
                    try
                    {
                        certificates certHelper = new certificates();
                        // With all filters off, this returns every certificate in the machine
                        // store. It returns null if the store cannot be opened, and the null check
                        // below then skips the loop.
                        X509Certificate2Collection certCol = certHelper.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
                        if ((certCol != null))
                        {
                            if ((certCol.Count > 0))
                            {
                                foreach (X509Certificate2 c in certCol)
                                {
                                    if ((c.HasPrivateKey))
                                    {
                                        // Both sides are lowercased and trimmed, so the match
                                        // ignores case but the subject must hold nothing besides
                                        // the CN. Example: SubjectName "Alice " gives "cn=alice",
                                        // which matches a subject of "CN=Alice" but not "CN=Alice,
                                        // O=Example".
                                        if ((string.Compare(c.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0))
                                        {
                                            outCert = c;
                                            // Stops at the first match, so when several
                                            // certificates with private keys share the subject,
                                            // the store's enumeration order decides which one is
                                            // returned.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        if ((outCert == null))
                        {
                            // The validity runs from one day before now to fifty years ahead, and
                            // the two flags and PFXArray are passed through as given. A
                            // certificate this call leaves in the machine store is picked up by
                            // the second scan below. If the call throws, the scan still runs and
                            // may find nothing.
                            CreateSelfSignCertificate(SubjectName, Microsoft.VisualBasic.DateAndTime.Now.AddDays(-1), Microsoft.VisualBasic.DateAndTime.Now.AddYears(50), true, true, ref PFXArray);
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        // Repeats the first scan with a new helper instance and the same exact-CN
                        // and private-key test, so the result stays null if no such certificate is
                        // present after the creation attempt.
                        if ((outCert == null))
                        {
                            certificates certHelper1 = new certificates();
                            X509Certificate2Collection certCol = certHelper1.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
                            if ((certCol != null))
                            {
                                if ((certCol.Count > 0))
                                {
                                    foreach (X509Certificate2 c in certCol)
                                    {
                                        if ((c.HasPrivateKey))
                                        {
                                            if ((string.Compare(c.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0))
                                            {
                                                outCert = c;
                                                break;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                    }
                }


            }
            catch (Exception ex)
            {
            }

            // Null when SubjectName is empty, when the store cannot be read, or when no matching
            // certificate exists even after the creation attempt.
            return outCert;
        }

        /// <summary>
        /// Collects the certificates from one My store that pass the encryption-usage filter: the
        /// current user's store when ShowMachineStore is false, the local machine's when true. The
        /// caller can also restrict the result to time-valid and hardware-backed certificates. The
        /// result is never null: a store that cannot be opened, or one with no matches, gives an
        /// empty collection. Certificates are copied into a fresh collection rather than returning
        /// the one EnumerateCertStore built.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public X509Certificate2Collection EnumerateEncCerts(bool TimeValidOnly = false, bool HardwareOnly = false, bool ShowMachineStore = false)
        {
            X509Certificate2Collection CurrentUserCertCol = null;
            X509Certificate2Collection LocalMachineCertCol = null;
            X509Certificate2Collection outCol = new X509Certificate2Collection();


            //// Current User
            if ((ShowMachineStore == false))
            {
                try
                {
                    // EncryptionEnabledOnly is fixed to true and SignatureEnabledOnly to false,
                    // while TimeValidOnly and HardwareOnly come from the caller. A null result
                    // from an unopenable store leaves CurrentUserCertCol null, and the copy step
                    // below then adds nothing.
                    CurrentUserCertCol = this.EnumerateCertStore(StoreLocation.CurrentUser, StoreName.My, TimeValidOnly, true, false, HardwareOnly);
                }
                catch (Exception ex)
                {
                }
            }


            //// Local Machine
            if ((ShowMachineStore == true))
            {
                try
                {
                    // Applies the same filters as the current-user branch to the machine store.
                    // The two branches test opposite values of one flag, so the result never mixes
                    // certificates from both stores.
                    LocalMachineCertCol = this.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, TimeValidOnly, true, false, HardwareOnly);
                }
                catch (Exception ex)
                {
                }
            }


            //// Handle Current User
            if ((ShowMachineStore == false))
            {
                try
                {
                    if ((CurrentUserCertCol != null))
                    {
                        if ((CurrentUserCertCol.Count > 0))
                        {
                            foreach (X509Certificate2 cert in CurrentUserCertCol)
                            {
                                try
                                {
                                    // Each certificate is added inside its own try, so one failing
                                    // Add does not stop the rest of the copy.
                                    outCol.Add(cert);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }


            //// Handel Local Machine
            if ((ShowMachineStore == true))
            {
                try
                {
                    if ((LocalMachineCertCol != null))
                    {
                        if ((LocalMachineCertCol.Count > 0))
                        {
                            foreach (X509Certificate2 cert in LocalMachineCertCol)
                            {
                                try
                                {
                                    outCol.Add(cert);
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }


            try
            {
                if (outCol != null)
                {
                    // The count test holds for any existing collection, so a "Found certificates:
                    // 0" line is written when nothing matched.
                    if (outCol.Count > -1)
                    {
                        MiteTiaHelper.WriteLog("Found certificates: " + Conversions.ToString(outCol.Count));
                    }
                }
            }
            catch (Exception ex)
            {
                
            }

            return outCol;
        }


        /// <summary>
        /// Opens a certificate store and returns its certificates after up to four optional
        /// filters, applied in this order: time validity, encryption usage, signature usage,
        /// hardware backing. It returns null when the store cannot be constructed or opened. If a
        /// later step throws, the collection from the last completed step is returned. Each filter
        /// replaces the working collection only when it returns non-null.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public X509Certificate2Collection EnumerateCertStore(StoreLocation CertStoreLocation = StoreLocation.CurrentUser, StoreName CertStoreName = StoreName.My, bool TimeValidOnly = false, bool EncryptionEnabledOnly = false, bool SignatureEnabledOnly = false, bool HardwareOnly = false)
        {
            X509Store x509StoreCertStore = null;
            bool ErrorEncountered = false;
            X509Certificate2Collection findResult = null;

            try
            {
                // If construction throws, x509StoreCertStore stays null and the method goes
                // straight to logging and returns null.
                x509StoreCertStore = new X509Store(CertStoreName, CertStoreLocation);
            }
            catch (Exception ex)
            {

            }

            if ((x509StoreCertStore != null))
            {
                try
                {
                    // OpenExistingOnly without a write flag opens the store read-only and does not
                    // create a missing store. A failure sets ErrorEncountered, which skips all
                    // filtering and leaves findResult null.
                    x509StoreCertStore.Open(OpenFlags.OpenExistingOnly);
                }
                catch (Exception ex)
                {
                    ErrorEncountered = true;
                }

                if (ErrorEncountered == false)
                {
                    try
                    {
                        findResult = x509StoreCertStore.Certificates;
                        if (TimeValidOnly == true)
                        {
                            // Find with FindByTimeValid keeps certificates whose validity period
                            // contains DateTime.Now. Because validOnly is passed as TimeValidOnly,
                            // which is true inside this branch, Find also drops certificates that
                            // fail chain validation.
                            findResult = findResult.Find(X509FindType.FindByTimeValid, DateTime.Now, TimeValidOnly);
                        }

                        // With both flags set, the encryption filter runs first and the signature
                        // filter runs on its output, so a certificate has to pass both. The
                        // exception is a filter that matches nothing: FilterByUsage then returns
                        // its input unchanged, and that stage filters nothing.
                        if (EncryptionEnabledOnly | SignatureEnabledOnly)
                        {
                            if (EncryptionEnabledOnly == true)
                            {
                                X509Certificate2Collection EncryptionOnlyCol = null;
                                EncryptionOnlyCol = this.FilterByUsage(findResult, EncryptionEnabledOnly);
                                if ((EncryptionOnlyCol != null))
                                {
                                    findResult = EncryptionOnlyCol;
                                }
                            }

                            if (SignatureEnabledOnly == true)
                            {
                                X509Certificate2Collection SignatureOnlyCol = null;
                                // The false argument turns off the encryption test so that
                                // FilterByUsage reaches its signature branch. With the encryption
                                // flag true, that branch would not run.
                                SignatureOnlyCol = this.FilterByUsage(findResult, false, SignatureEnabledOnly);
                                if ((SignatureOnlyCol != null))
                                {
                                    findResult = SignatureOnlyCol;
                                }
                            }
                        }

                        if (HardwareOnly) {
                            try {
                                X509Certificate2Collection HardwareOnlyCol = null;
                                // Hardware filtering runs only when more than one certificate is
                                // left, so a single certificate passes through whether or not it
                                // is hardware-backed. When the filter runs, UseHardWareTokenOnly
                                // returns an empty collection rather than null if nothing
                                // qualifies, so the result can become empty.
                                if (findResult.Count > 1) {
                                    HardwareOnlyCol = this.UseHardWareTokenOnly(findResult);
                                    if (HardwareOnlyCol != null)
                                    {
                                        findResult = HardwareOnlyCol;
                                    }
                                }
                            }
                            catch (Exception ex) {

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ErrorEncountered = true;
                    }
                }

            }


            try
            {
                if (findResult != null)
                {
                    // Logs whenever a collection exists, because the greater-than-minus-one test
                    // holds for every count, including zero. Nothing is logged when the store
                    // could not be opened.
                    if (findResult.Count > -1)
                    {
                        MiteTiaHelper.WriteLog("Found certificates: " + Conversions.ToString(findResult.Count));
                    }
                }
            }
            catch (Exception ex)
            {
                
            }

            // Can be null, and both callers in this class check for that before iterating.
            return findResult;
        }

        /// <summary>
        /// Looks up a certificate by serial number in the current user's My store, then in the
        /// local machine's My store if the first lookup fails, and logs the outcome. A null or
        /// empty serial returns null without opening any store. A store counts as a hit only when
        /// exactly one certificate matches, so duplicates in the user store fall through to the
        /// machine store, and duplicates there give null.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static X509Certificate2 CertBySerial(string SerialNumber)
        {
            if (SerialNumber == null)
            {
                SerialNumber = "";
            }

            bool Found = false;


            X509Certificate2 CertResult = null;

            X509Store StoreCU = null;
            X509Store StoreLM = null;

            X509Certificate2Collection foundCU = null;
            X509Certificate2Collection foundLM = null;


            if ((string.Compare(SerialNumber, "", false) != 0))
            {
                // Current User
                try
                {
                    StoreCU = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    if ((StoreCU != null))
                    {
                        StoreCU.Open(OpenFlags.OpenExistingOnly);
                        foundCU = StoreCU.Certificates;
                        if ((foundCU != null))
                        {
                            if ((foundCU.Count > 0))
                            {
                                // Find with FindBySerialNumber and validOnly false matches the
                                // serial string regardless of expiry or chain status, and the
                                // matches replace foundCU.
                                foundCU = foundCU.Find(X509FindType.FindBySerialNumber, SerialNumber, false);
                                if ((foundCU.Count == 1))
                                {
                                    CertResult = foundCU[0];
                                    Found = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }


                // Local Machine
                if ((Found == false))
                {
                    // Runs only when the current user store gave no single match, including when
                    // opening it threw. Exceptions here are swallowed and leave CertResult null.
                    try
                    {
                        StoreLM = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                        if ((StoreLM != null))
                        {
                            StoreLM.Open(OpenFlags.OpenExistingOnly);
                            foundLM = StoreLM.Certificates;
                            if ((foundLM != null))
                            {
                                if ((foundLM.Count > 0))
                                {
                                    foundLM = foundLM.Find(X509FindType.FindBySerialNumber, SerialNumber, false);
                                    if ((foundLM.Count == 1))
                                    {
                                        CertResult = foundLM[0];
                                        Found = true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }

            }


            try
            {
                if (CertResult != null)
                {
                    // The serial is logged in both outcomes. With an empty serial, this logs a
                    // miss even though no store was searched.
                    MiteTiaHelper.WriteLog("Found certificate for serial: " + SerialNumber);
                }
                else
                {
                    MiteTiaHelper.WriteLog("Did not find certificate for serial: " + SerialNumber);
                }
            }
            catch (Exception ex)
            {
                
            }

            return CertResult;
        }


        /// <summary>
        /// Finds a certificate by thumbprint in the current user's My store, then in the local
        /// machine's. If both fail and a provider name is given, it asks NativeCrypto.GetDefaultKey
        /// for that provider's default key instead. In that fallback the returned certificate stays
        /// null, and the key arrives only through RSACryptoServiceProviderOut and
        /// UniqeContainerNameOut. Callers therefore treat either a certificate or a provider object
        /// as success. ProviderName is passed by reference but only read.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static X509Certificate2 CertByHash(ref string CertificateHash, [Optional, DefaultParameterValue("")] ref string ProviderName, [Optional, DefaultParameterValue(null)] ref RSACryptoServiceProvider RSACryptoServiceProviderOut, [Optional, DefaultParameterValue("")] ref string UniqeContainerNameOut)
        {
            // Because the parameter is passed by reference, replacing a null hash with an empty
            // string also changes the caller's variable.
            if (CertificateHash == null)
            {
                CertificateHash = "";
            }

            bool Found = false;
            X509Certificate2 CertResult = null;

            X509Store StoreCU = null;
            X509Store StoreLM = null;

            X509Certificate2Collection foundCU = null;
            X509Certificate2Collection foundLM = null;


            // An empty hash skips both stores but not the provider fallback below, so a call that
            // carries only a provider name can still yield a key.
            if ((string.Compare(CertificateHash, "", false) != 0))
            {
                // Current User
                try
                {
                    StoreCU = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                    if ((StoreCU != null))
                    {
                        StoreCU.Open(OpenFlags.OpenExistingOnly);

                        foundCU = StoreCU.Certificates;
                        if ((foundCU != null))
                        {
                            if ((foundCU.Count > 0))
                            {
                                // FindByThumbprint with validOnly false also finds expired
                                // certificates. As in CertBySerial, only a single match counts as
                                // found.
                                foundCU = foundCU.Find(X509FindType.FindByThumbprint, CertificateHash, false);
                                if ((foundCU.Count == 1))
                                {
                                    CertResult = foundCU[0];
                                    Found = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Unlike CertBySerial, failures while opening or searching the stores are
                    // logged with the exception message before the search moves on.
                    MiteTiaHelper.WriteLog("Problem finding certificate with hash in CU: " + CertificateHash + " error: " + ex.Message);  
                }


                // Local Machine
                if ((Found == false))
                {
                    try
                    {
                        StoreLM = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                        if ((StoreLM != null))
                        {
                            StoreLM.Open(OpenFlags.OpenExistingOnly);
                            foundLM = StoreLM.Certificates;
                            if ((foundLM != null))
                            {
                                if ((foundLM.Count > 0))
                                {
                                    foundLM = foundLM.Find(X509FindType.FindByThumbprint, CertificateHash, false);
                                    if ((foundLM.Count == 1))
                                    {
                                        CertResult = foundLM[0];
                                        Found = true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MiteTiaHelper.WriteLog("Problem finding certificate with hash in LM: " + CertificateHash + " error: " + ex.Message);  
                    }
                }

            }



            // No certificate found in the stores by its hash; this may be a soft token,
            // so try the default key of the given provider
            try
            {
                // Runs only when neither store produced exactly one match. Example: a hash that is
                // in neither store, with ProviderName set, leads to GetDefaultKey being called
                // with that name. If that call yields an RSA object, the caller gets the object
                // and its unique container name, but the method still returns null.
                if (CertResult == null)
                {
                    if ((ProviderName != null))
                    {
                        if ((string.Compare(ProviderName, "", false) != 0))
                        {
                            RSACryptoServiceProvider RSACryptoServiceProvider = null;
                            CspParameters MyCspParameters = null;

                            try {
                                MiteTiaHelper.WriteLog("Trying to get default key for provider: " + ProviderName); 
                            }
                            catch (Exception ex) {

                            }

                            try
                            {
                                // MyCspParameters is passed by reference, but nothing read from it
                                // afterward is used here; only the RSA object matters.
                                NativeCrypto.GetDefaultKey(ProviderName, ref RSACryptoServiceProvider, ref MyCspParameters);
                            }
                            catch (Exception ex)
                            {
                            }


                            if ((RSACryptoServiceProvider != null))
                            {
                                // The out parameters are written only on this path; on every other
                                // path they keep the values the caller passed in.
                                RSACryptoServiceProviderOut = RSACryptoServiceProvider;
                                try
                                {
                                    UniqeContainerNameOut = RSACryptoServiceProvider.CspKeyContainerInfo.UniqueKeyContainerName;
                                }
                                catch (Exception ex)
                                {
                                }
                                // If reading UniqueKeyContainerName throws, this log line shows
                                // the caller's original value of UniqeContainerNameOut.
                                MiteTiaHelper.WriteLog("Found a Unique Container Name: " + UniqeContainerNameOut);
                            }
                            else
                            {
                                try {
                                    MiteTiaHelper.WriteLog("No default for provider: " + ProviderName); 
                                }
                                catch (Exception ex) {

                                }
                            }

                        }

                    }

                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (CertResult != null)
                {
                    // This log reflects only the store search: a successful provider fallback is
                    // still logged as not found, because CertResult stays null.
                    MiteTiaHelper.WriteLog("Found certificate for hash: " + CertificateHash);
                }
                else
                {
                    MiteTiaHelper.WriteLog("Did not find certificate for hash: " + CertificateHash);
                }
            }
            catch (Exception ex)
            {
                
            }

            // Null whenever no store produced exactly one match, even when the provider fallback
            // filled the out parameters.
            return CertResult;
        }


        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static string EncryptUserToken(ref string Username, ref string UserPass, ref RSACryptoServiceProvider RSA_Provider, ref X509Certificate2 eCert, string Domain = ".", string secret = "", string lasttoken = "")
        {
            // Stays empty unless every step through serialization succeeds.
            string newUserToken = "";
            if ((Domain == null))
            {
                Domain = ".";
            }
            // A null or blank Domain becomes ".", and it is then trimmed and lowercased, so Domain
            // is never empty in the rest of the method.
            if ((string.Compare(Domain.Trim(), "", false) == 0))
            {
                Domain = ".";
            }

            Domain = Domain.Trim().ToLower();
            // Username must not be null on entry: it is lowercased here, before any null check and
            // outside the try block, so a null reaches the caller as an exception.
            Username = Username.ToLower().Trim();


            try
            {
                // Both the key container and the certificate are required; if either is missing,
                // the method returns an empty string.
                if (((RSA_Provider != null) & (eCert != null)))
                {
                    Dictionary<string, object> lastTokenDict = new Dictionary<string, object>();
                    Dictionary<string, object> UsersDict = new Dictionary<string, object>();
                    if ((lasttoken != null))
                    {
                        if ((string.Compare(lasttoken, "", false) != 0))
                        {
                            try
                            {
                                // A lasttoken that is not valid JSON is discarded and a fresh
                                // token is started. A null lasttoken skips this whole block and
                                // keeps the empty dictionaries.
                                lastTokenDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(lasttoken);
                            }
                            catch (Exception ex)
                            {
                                lastTokenDict = new Dictionary<string, object>();
                            }
                        }

                        if ((lastTokenDict != null))
                        {
                            try
                            {
                                if (lastTokenDict.ContainsKey("user"))
                                {
                                    // Json.NET deserializes a nested object inside
                                    // Dictionary<string, object> as a JObject, so the "user" value
                                    // is serialized and read back as a plain Dictionary<string,
                                    // object>. That conversion lets ContainsKey, Remove and Add
                                    // work on the user entries below. An empty or unreadable user
                                    // object leaves UsersDict empty.
                                    UsersDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(lastTokenDict["user"])));
                                    if ((UsersDict != null))
                                    {
                                        if ((UsersDict.Count > 0))
                                        {
                                            if (lastTokenDict.ContainsKey("user"))
                                            {
                                                lastTokenDict.Remove("user");
                                            }

                                            // Swaps the JObject for the converted dictionary. The
                                            // Remove just before is what allows this Add, because
                                            // Dictionary.Add throws on an existing key.
                                            lastTokenDict.Add("user", UsersDict);
                                        }
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                
                            }
                        }
                    }


                    string Thumbprint = "";
                    string ProviderName = null;
                    RSA CertPubKey = null;
                    string ContainerName = "";
                    string UserDomain = "";
                    Dictionary<string, string> UserDict = new Dictionary<string, string>();

                    Thumbprint = "";
                    try
                    {
                        Thumbprint = eCert.Thumbprint;
                        // GetRSAPublicKey returns null for a certificate without an RSA key, so
                        // the Encrypt call below then throws, is caught, and the method returns an
                        // empty string. If reading either property throws, Thumbprint stays empty.
                        CertPubKey = eCert.GetRSAPublicKey();
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        // Each container property is read in its own try, so one failure does not
                        // lose the other. A failure leaves ProviderName null or ContainerName
                        // empty, and those values go into the token as they are.
                        ProviderName = RSA_Provider.CspKeyContainerInfo.ProviderName;
                    }
                    catch (Exception ex)
                    {

                    }

                    try
                    {
                        ContainerName = RSA_Provider.CspKeyContainerInfo.UniqueKeyContainerName;
                    }
                    catch (Exception ex)
                    {
                    }

                    if ((UserPass == null))
                    {
                        UserPass = "";
                    }

                    if ((Domain == null))
                    {
                        Domain = "";
                    }

                    if ((ContainerName == null))
                    {
                        ContainerName = "";
                    }

                    // An empty or null password produces no token: the method returns an empty
                    // string and lastTokenDict is never serialized.
                    if ((string.Compare(UserPass, "", false) != 0))
                    {
                        if ((string.Compare(Domain, "", false) != 0))
                        {
                            // Domain cannot be empty here because of the normalisation at the top,
                            // so "domain" is written for every user entry, as "." when no domain
                            // was given.
                            UserDict.Add("domain", Domain.Trim());
                        }

                        if ((Username == null))
                        {
                            Username = "";
                        }
                        UserDict.Add("username", Username.Trim());

                        // Each top-level key is removed before being added again, because
                        // Dictionary.Add throws on a duplicate. The token then describes only the
                        // certificate and container just used, while any other top-level keys from
                        // lasttoken stay.
                        if (lastTokenDict.ContainsKey("hash"))
                        {
                            lastTokenDict.Remove("hash");
                        }

                        if (lastTokenDict.ContainsKey("provider"))
                        {
                            lastTokenDict.Remove("provider");
                        }

                        if (lastTokenDict.ContainsKey("container"))
                        {
                            lastTokenDict.Remove("container");
                        }


                        // Thumbprint is the value CertByHash later looks up with FindByThumbprint,
                        // and this is how DecryptUserToken gets from a token back to its
                        // certificate.
                        lastTokenDict.Add("hash", Thumbprint);
                        lastTokenDict.Add("provider", ProviderName);
                        lastTokenDict.Add("container", ContainerName);

                        // Forms the per-user key from the already trimmed and lowercased parts.
                        // Example: Domain "CORP" and Username " Bob" become "corp" and "bob"
                        // above, giving corp\bob.
                        UserDomain = Domain.ToLower().Trim() + @"\" + Username.ToLower().Trim();


                        //// Start Encrypting
                        string EncryptValue = UserPass;

                        string SecretMD5 = null;
                        if (secret != null)
                        {
                            if (string.Compare(secret.Trim(), "", false) != 0)
                            {
                                SecretMD5 = PlainHelper.GenerateMD5_HEX(secret);
                                // A non-blank secret is not stored as is: the value
                                // PlainHelper.GenerateMD5_HEX returns for it is appended after the
                                // @@@|@@@ separator. DecryptUserToken splits on that separator and
                                // hands this value back as Secret. Example: password "pw" with
                                // secret "s" encrypts pw@@@|@@@ followed by the result for "s". A
                                // blank secret leaves the password alone.
                                EncryptValue = EncryptValue + "@@@|@@@" + SecretMD5;
                            }
                        }

                        // Encoding.Unicode is UTF-16 little-endian, two bytes per character, and
                        // DecryptUserToken decodes with the same encoding. PKCS#1 v1.5 padding
                        // allows at most the key size in bytes minus 11, so a 2048-bit key accepts
                        // 245 bytes, or 122 characters including any separator and appended value.
                        // Longer input makes Encrypt throw, and the method then returns an empty
                        // string.
                        byte[] EncryptThis = Encoding.Unicode.GetBytes(EncryptValue);
                        byte[] EncryptResults = new byte[0];

                        try
                        {
                            // PKCS#1 v1.5 padding here matches the Decrypt(..., false) call in
                            // DecryptUserToken, which selects the same padding. Changing one
                            // without the other stops existing tokens from decrypting.
                            EncryptResults = CertPubKey.Encrypt(EncryptThis, RSAEncryptionPadding.Pkcs1);
                        }
                        catch (Exception ex)
                        {
                        }

                        if ((EncryptResults != null))
                        {
                            try
                            {
                                if (EncryptResults.Count() > 0)
                                {
                                    // Base64 turns the ciphertext into text that fits in a JSON
                                    // string, and DecryptUserToken reverses it with
                                    // Convert.FromBase64String before decrypting.
                                    string EncPass = Convert.ToBase64String(EncryptResults);
                                    if ((EncPass != null))
                                    {
                                        if ((EncPass.Length > 0))
                                        {
                                            UserDict.Add("pass", EncPass);

                                            if (UsersDict.ContainsKey(UserDomain))
                                            {
                                                UsersDict.Remove(UserDomain);
                                            }

                                            // Replaces only this user's entry and leaves other
                                            // entries in UsersDict untouched, so encrypting for a
                                            // second user extends the token instead of overwriting
                                            // it.
                                            UsersDict.Add(UserDomain, UserDict);

                                            if (lastTokenDict.ContainsKey("user"))
                                            {
                                                lastTokenDict.Remove("user");
                                            }

                                            // The converted user dictionary replaces whatever
                                            // "user" held before, including a JObject that was
                                            // left in place when the old user object was empty.
                                            lastTokenDict.Add("user", UsersDict);

                                            // Example result:
                                            // {"hash":"<thumbprint>","provider":"<provider>","container":"<container>","user":{"corp\\bob":{"domain":"corp","username":"bob","pass":"<base64>"}}},
                                            // plus any other keys lasttoken carried.
                                            newUserToken = JsonConvert.SerializeObject(lastTokenDict);
                                        }

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Empty on any failure, such as a missing key container or certificate, an empty
            // password or an encryption error; the return value alone does not tell these apart.
            return newUserToken;
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static string FindUserToken(ref string Username, [Optional, DefaultParameterValue("")] ref string Domain)
        {
            string CurrentUserToken = "";
            string CurrentUserName = "";
            string MiteTiaDataFolder2 = "";

            if ((Username == null))
            {
                Username = "";
            }

            if ((Domain == null))
            {
                Domain = "";
            }

            MiteTiaHelper.WriteLog("Entering FindUserToken for user: " + Username + " in domain: " + Domain);

            if ((Username == null))
            {
                Username = "";
            }
            if ((Domain == null))
            {
                Domain = "";
            }

            // The data folder comes from MiteTiaHelper.MiteTiaDataFolder; a null value is treated
            // as empty, which stops the search below.
            MiteTiaDataFolder2 = MiteTiaHelper.MiteTiaDataFolder;

            if ((string.Compare(Username.ToLower().Trim(), "", false) != 0))
            {
                // Unlike EncryptUserToken, this method does not turn an empty Domain into ".". So
                // Username "Bob" with Domain "" looks for the key \bob, which does not match an
                // entry written with the default domain, .\bob.
                CurrentUserName = Domain.ToLower().Trim() + @"\" + Username.ToLower().Trim();
            }

            if ((MiteTiaDataFolder2 == null))
            {
                MiteTiaDataFolder2 = "";
            }

            // No search happens without both a data folder and a user name. In that case the
            // method logs that no token was found and returns an empty string.
            if (((string.Compare(MiteTiaDataFolder2, "", false) != 0) & (string.Compare(CurrentUserName, "", false) != 0)))
            {
                if (((string.Compare(MiteTiaDataFolder2, "", false) != 0) && !MiteTiaDataFolder2.EndsWith(@"\")))
                {
                    MiteTiaDataFolder2 = MiteTiaDataFolder2 + @"\";
                }
                // Produces <data folder>\CodeBX509Credentials, adding a backslash between the two
                // parts when the data folder lacks a trailing one.
                MiteTiaDataFolder2 = MiteTiaDataFolder2 + "CodeBX509Credentials";

                try
                {
                    if (Directory.Exists(MiteTiaDataFolder2) == false)
                    {
                        // The folder is created if missing, so a first run lists an empty
                        // directory. Creation errors are swallowed, and the listing below is not
                        // inside a try block.
                        Directory.CreateDirectory(MiteTiaDataFolder2);
                    }
                }
                catch (Exception ex)
                {
                }


                if (((string.Compare(MiteTiaDataFolder2, "", false) != 0) && !MiteTiaDataFolder2.EndsWith(@"\")))
                {
                    MiteTiaDataFolder2 = MiteTiaDataFolder2 + @"\";
                }

                DirectoryInfo dirInfo = new DirectoryInfo(MiteTiaDataFolder2);
                if ((dirInfo != null))
                {
                    // Only .json files are read, in whatever order GetFiles returns them, which
                    // the file system does not guarantee. The first acceptable file wins, so with
                    // several matching files the chosen one can depend on that order.
                    FileInfo[] infos = dirInfo.GetFiles("*.json");
                    if ((infos != null))
                    {
                        if ((infos.Length > 0))
                        {
                            foreach (FileInfo info in infos)
                            {
                                string wholefile = "";

                                try
                                {
                                    // A file that cannot be read leaves wholefile empty and is
                                    // skipped.
                                    wholefile = File.ReadAllText(info.FullName);
                                }
                                catch (Exception ex)
                                {
                                    
                                }

                                if ((wholefile != null))
                                {
                                    if ((string.Compare(wholefile, "", false) != 0))
                                    {
                                        Dictionary<string, object> rootConfig = null;

                                        try
                                        {
                                            rootConfig = JsonConvert.DeserializeObject<Dictionary<string, object>>(wholefile);
                                        }
                                        catch (Exception ex)
                                        {
                                        }



                                        if ((rootConfig != null))
                                        {
                                            if ((rootConfig.Count > 0))
                                            {
                                                string hash = "";
                                                try
                                                {
                                                    // A missing "hash" or "provider" key throws
                                                    // KeyNotFoundException, which is caught and leaves
                                                    // the value empty. Only hash is used in this pass.
                                                    hash = Conversions.ToString(rootConfig["hash"]);
                                                }
                                                catch (Exception ex)
                                                {
                                                }

                                                string provider = "";
                                                try
                                                {
                                                    provider = Conversions.ToString(rootConfig["provider"]);
                                                }
                                                catch (Exception ex)
                                                {
                                                }


                                                if ((hash == null))
                                                {
                                                    hash = "";
                                                }

                                                if ((provider == null))
                                                {
                                                    provider = "";
                                                }

                                                // Files without a "user" object are skipped in this
                                                // pass.
                                                if (rootConfig.ContainsKey("user"))
                                                {
                                                    object Userselement = null;
                                                    try
                                                    {
                                                        Userselement = RuntimeHelpers.GetObjectValue(rootConfig["user"]);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }

                                                    string userElementJson = "";

                                                    try
                                                    {
                                                        userElementJson = JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(Userselement));
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }

                                                    Dictionary<string, object> Users = null;

                                                    try
                                                    {
                                                        Users = JsonConvert.DeserializeObject<Dictionary<string, object>>(userElementJson);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }


                                                    if ((Users != null))
                                                    {
                                                        if ((Users.Count > 0))
                                                        {
                                                            if ((CurrentUserName == null))
                                                            {
                                                                CurrentUserName = "";
                                                            }

                                                            try
                                                            {
                                                                if ((string.Compare(CurrentUserName, "", false) == 0))
                                                                {
                                                                    CurrentUserName = Users.Keys.ToArray()[0];
                                                                }

                                                            }
                                                            catch (Exception ex)
                                                            {
                                                            }

                                                            // Dictionary lookups are case-sensitive.
                                                            // EncryptUserToken writes lowercased keys and
                                                            // CurrentUserName is lowercased as well, so keys
                                                            // stored in any other case are not found.
                                                            if (Users.ContainsKey(CurrentUserName))
                                                            {
                                                                object CUserUserInfoEle = null;
                                                                try
                                                                {
                                                                    CUserUserInfoEle = RuntimeHelpers.GetObjectValue(Users[CurrentUserName]);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                }

                                                                string CUserUserInfoJson = "";

                                                                try
                                                                {
                                                                    CUserUserInfoJson = JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(CUserUserInfoEle));
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                }

                                                                Dictionary<string, string> CUserUserInfoDict = null;

                                                                try
                                                                {
                                                                    CUserUserInfoDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(CUserUserInfoJson);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                }

                                                                if ((CUserUserInfoDict != null))
                                                                {
                                                                    if ((CUserUserInfoDict.Count > 0))
                                                                    {
                                                                        // The user entry must be non-empty and the file's
                                                                        // "hash" non-empty, because acceptance depends on
                                                                        // finding that certificate.
                                                                        if ((string.Compare(hash, "", false) != 0))
                                                                        {
                                                                            X509Certificate2 hashCert = null;

                                                                            try
                                                                            {
                                                                                string ProviderNameOut = "";
                                                                                RSACryptoServiceProvider RSACryptoServiceProviderOut = null;
                                                                                string UniqeContainerNameOut = "";

                                                                                // ProviderNameOut is empty, so CertByHash does not
                                                                                // try a provider's default key. Only a certificate
                                                                                // in a My store with exactly this thumbprint counts.
                                                                                hashCert = CertByHash(ref hash, ref ProviderNameOut, ref RSACryptoServiceProviderOut, ref UniqeContainerNameOut);
                                                                            }
                                                                            catch (Exception ex)
                                                                            {

                                                                            }


                                                                            // The certificate must have a non-empty thumbprint
                                                                            // and, below, HasPrivateKey true; otherwise the loop
                                                                            // moves on to the next file.
                                                                            if (((hashCert != null) && (string.Compare(hashCert.Thumbprint, "", false) != 0)))
                                                                            {
                                                                                try
                                                                                {
                                                                                    if ((hashCert.HasPrivateKey))
                                                                                    {
                                                                                        // The token is recorded before the two field
                                                                                        // lookups. If the entry lacks "domain" or
                                                                                        // "username", the KeyNotFoundException is caught,
                                                                                        // the break is skipped, and later files can replace
                                                                                        // the token. On success, the caller's Username and
                                                                                        // Domain receive the stored values.
                                                                                        CurrentUserToken = wholefile;
                                                                                        Domain = CUserUserInfoDict["domain"];
                                                                                        Username = CUserUserInfoDict["username"];
                                                                                        break;
                                                                                    }
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }

                            }

                            // Maybe there are soft certs, try to find them through the card readers
                            if ((CurrentUserToken == null))
                            {
                                CurrentUserToken = "";
                            }
                            // The second pass runs only when the first found nothing. It sits
                            // inside the check that at least one .json file exists, so an empty
                            // folder never reaches the reader query.
                            if ((string.Compare(CurrentUserToken, "", false) == 0))
                            {
                                string[] gethindex = new string[0];
                                long gethindex_bound = 0L;

                                try
                                {
                                    // Only the length of Reader_List is used; its entries are not
                                    // read.
                                    gethindex = MiniWinscard.Reader_List;
                                }
                                catch (Exception ex)
                                {
                                }

                                try
                                {
                                    if (gethindex != null)
                                    {
                                        // Information.Err() is the Visual Basic error object. The
                                        // reader count is taken only when its Number is 0, and
                                        // Information.Err().Clear() at the end of the method
                                        // resets the object.
                                        if (gethindex.Count() > 0 & Information.Err().Number == 0)
                                        {
                                            gethindex_bound = gethindex.Length;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                }

                                // With no readers listed, gethindex_bound stays 0 and the method
                                // returns an empty token.
                                if (gethindex_bound > 0L)
                                {
                                    // we have cards, make sure currentuser name is filled in

                                    CurrentUserName = "";
                                    // CurrentUserName is rebuilt from the caller's Username and
                                    // Domain. The first pass changes those only after setting a
                                    // token, and this pass runs only when the token is still
                                    // empty.
                                    try
                                    {
                                        if ((string.Compare(Username.ToLower().Trim(), "", false) != 0))
                                        {
                                            CurrentUserName = Domain.ToLower().Trim() + @"\" + Username.ToLower().Trim();
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                    }

                                    // Created fresh for each call, so the once-per-pair rule
                                    // applies within a single search only.
                                    Dictionary<string, string> LoadedContainersDict = new Dictionary<string, string>();
                                    foreach (FileInfo info in infos)
                                    {
                                        string wholefile = "";
                                        try
                                        {
                                            wholefile = File.ReadAllText(info.FullName);
                                        }
                                        catch (Exception ex)
                                        {
                                            
                                        }

                                        if ((wholefile != null))
                                        {
                                            if ((string.Compare(wholefile, "", false) != 0))
                                            {
                                                Dictionary<string, object> rootConfig = null;
                                                try
                                                {
                                                    rootConfig = JsonConvert.DeserializeObject<Dictionary<string, object>>(wholefile);
                                                }
                                                catch (Exception ex)
                                                {
                                                }

                                                if ((rootConfig != null))
                                                {
                                                    if ((rootConfig.Count > 0))
                                                    {
                                                        string thumb = "";
                                                        try
                                                        {
                                                            thumb = Conversions.ToString(rootConfig["hash"]);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }

                                                        string currentProvider = "";
                                                        try
                                                        {
                                                            currentProvider = Conversions.ToString(rootConfig["provider"]);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }

                                                        string container = "";
                                                        try
                                                        {
                                                            // "container" holds the key container name
                                                            // EncryptUserToken recorded; files without one are
                                                            // skipped in this pass.
                                                            container = Conversions.ToString(rootConfig["container"]);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }

                                                        if ((container != null))
                                                        {
                                                            if ((string.Compare(container, "", false) != 0))
                                                            {
                                                                // Each provider's default key is fetched at most
                                                                // once per stored container. Later files naming a
                                                                // provider and container already in the dictionary
                                                                // are skipped.
                                                                if (LoadedContainersDict.ContainsKey(currentProvider + "|" + container) == false)
                                                                {
                                                                    RSACryptoServiceProvider RSACryptoServiceProvider = null;
                                                                    CspParameters MyCspParameters = null;

                                                                    try
                                                                    {
                                                                        // GetDefaultKey is called with only the provider
                                                                        // named in the file. A match below therefore depends
                                                                        // on that provider's current default key being the
                                                                        // one the token was written for.
                                                                        NativeCrypto.GetDefaultKey(currentProvider, ref RSACryptoServiceProvider, ref MyCspParameters);
                                                                        if ((RSACryptoServiceProvider != null))
                                                                        {
                                                                            // The provider|container pair is recorded only when
                                                                            // a key object came back, so a provider that
                                                                            // returned nothing is asked again for later files.
                                                                            LoadedContainersDict.Add(currentProvider + "|" + container, container);
                                                                        }

                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                    }

                                                                    // MyCspParameters must also come back non-null; when
                                                                    // either object is missing, the file is skipped.
                                                                    if (((RSACryptoServiceProvider != null) & (MyCspParameters != null)))
                                                                    {
                                                                        string uniqueContainerName = "";
                                                                        try
                                                                        {
                                                                            if (RSACryptoServiceProvider.CspKeyContainerInfo.UniqueKeyContainerName != null)
                                                                            {
                                                                                uniqueContainerName = RSACryptoServiceProvider.CspKeyContainerInfo.UniqueKeyContainerName;
                                                                            }

                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                        }

                                                                        // Compares the default key's unique container name
                                                                        // with the stored one, trimmed and
                                                                        // case-insensitively. A null name from the key
                                                                        // leaves uniqueContainerName empty, which matches
                                                                        // nothing because empty containers were skipped
                                                                        // above.
                                                                        if ((string.Compare(uniqueContainerName.Trim().ToLower(), container.Trim().ToLower(), false) == 0))
                                                                        {
                                                                            if ((rootConfig.ContainsKey("user")))
                                                                            {
                                                                                object Userselement = null;
                                                                                try
                                                                                {
                                                                                    Userselement = RuntimeHelpers.GetObjectValue(rootConfig["user"]);
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                }

                                                                                string userElementJson = "";
                                                                                try
                                                                                {
                                                                                    userElementJson = JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(Userselement));
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                }

                                                                                Dictionary<string, object> Users = null;
                                                                                try
                                                                                {
                                                                                    Users = JsonConvert.DeserializeObject<Dictionary<string, object>>(userElementJson);
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                }


                                                                                if ((Users != null))
                                                                                {
                                                                                    if ((Users.Count > 0))
                                                                                    {
                                                                                        if ((CurrentUserName == null))
                                                                                        {
                                                                                            CurrentUserName = "";
                                                                                        }
                                                                                        try
                                                                                        {
                                                                                            if ((string.Compare(CurrentUserName, "", false) == 0))
                                                                                            {
                                                                                                CurrentUserName = Users.Keys.ToArray()[0];
                                                                                            }

                                                                                        }
                                                                                        catch (Exception ex)
                                                                                        {
                                                                                        }


                                                                                        try
                                                                                        {
                                                                                            if ((Users.ContainsKey(CurrentUserName)))
                                                                                            {
                                                                                                // Reads the entry for CurrentUserName, which falls
                                                                                                // back to the first key in "user" when no user name
                                                                                                // was given. If a field is missing, the exception is
                                                                                                // caught, and Domain may already be updated while
                                                                                                // Username is not.
                                                                                                Dictionary<string, string> UsersInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(Users[CurrentUserName]))));
                                                                                                Domain = UsersInfo["domain"];
                                                                                                Username = UsersInfo["username"];
                                                                                            }

                                                                                        }
                                                                                        catch (Exception ex)
                                                                                        {
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                            // Once the container matches, the file is taken and
                                                                            // the search stops, even when the file has no entry
                                                                            // for the requested user.
                                                                            CurrentUserToken = wholefile;
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            if ((CurrentUserToken == null))
            {
                CurrentUserToken = "";
            }
            if ((string.Compare(CurrentUserToken.Trim(), "", false) != 0))
            {
                MiteTiaHelper.WriteLog("Found UserToken");
            }
            else
            {
                MiteTiaHelper.WriteLog("Could not find UserToken");
            }

            // Clears the Visual Basic error object read in the reader check, so its error number
            // does not carry into later Err checks.
            Information.Err().Clear();

            // Empty when nothing matched; otherwise the whole file text, which DecryptUserToken
            // parses as the token.
            return CurrentUserToken;
        }

        /// <summary>
        /// Looks for a token through the default key of each provider named in the token files, and
        /// returns true with UserToken, Username and Domain set when one is found. For each newly
        /// seen provider, the container name NativeCrypto.GetDefaultKey returns is lowercased,
        /// trimmed and passed to PlainHelper.GenerateMD5_HEX. A file named with that result plus
        /// .json, in the same folder, is then read as that key's token. The first hashed file with
        /// a non-empty "user" object ends the search.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static bool findUserbyCard(ref string UserToken, ref string Username, ref string Domain)
        {
            bool cardUserFound = false;
            string CurrentUserName = "";
            string MiteTiaDataFolder2 = "";

            if ((Username == null))
            {
                Username = "";
            }
            if ((Domain == null))
            {
                Domain = "";
            }


            MiteTiaHelper.WriteLog("Entering findUserbyCard");


            MiteTiaDataFolder2 = MiteTiaHelper.MiteTiaDataFolder;

            if (((string.Compare(MiteTiaDataFolder2, "", false) != 0) && !MiteTiaDataFolder2.EndsWith(@"\")))
            {
                MiteTiaDataFolder2 = MiteTiaDataFolder2 + @"\";
            }
            // The folder is built as in FindUserToken, but the directory creation and listing here
            // are not wrapped in try blocks. An I/O failure therefore propagates to the caller; in
            // DecryptUserToken, a surrounding try catches it.
            MiteTiaDataFolder2 = MiteTiaDataFolder2 + "CodeBX509Credentials";

            if ((Directory.Exists(MiteTiaDataFolder2) == false))
            {
                Directory.CreateDirectory(MiteTiaDataFolder2);
            }

            if (((string.Compare(MiteTiaDataFolder2, "", false) != 0) && !MiteTiaDataFolder2.EndsWith(@"\")))
            {
                MiteTiaDataFolder2 = MiteTiaDataFolder2 + @"\";
            }

            DirectoryInfo dirInfo = new DirectoryInfo(MiteTiaDataFolder2);
            if ((dirInfo != null))
            {
                FileInfo[] infos = dirInfo.GetFiles("*.json");
                if ((infos != null))
                {
                    if ((infos.Length > 0))
                    {
                        // Keyed by provider name alone, so each provider's default key is fetched
                        // at most once per call. FindUserToken instead keys by provider and
                        // container together.
                        Dictionary<string, string> LoadedContainersDict = new Dictionary<string, string>();
                        foreach (FileInfo info in infos)
                        {
                            string wholefile = "";
                            try
                            {
                                wholefile = File.ReadAllText(info.FullName);
                            }
                            catch (Exception ex)
                            {
                                
                            }
                            if ((wholefile != null))
                            {
                                if ((string.Compare(wholefile, "", false) != 0))
                                {
                                    string name1 = info.Name;
                                    string ext = info.Extension;
                                    Strings.Left(name1, Strings.Len(name1) - Strings.Len(ext));

                                    Dictionary<string, object> rootConfig = null;
                                    try
                                    {
                                        rootConfig = JsonConvert.DeserializeObject<Dictionary<string, object>>(wholefile);
                                    }
                                    catch (Exception ex)
                                    {
                                        rootConfig = null;
                                    }

                                    if ((rootConfig != null))
                                    {
                                        if ((rootConfig.Count > 0))
                                        {
                                            string provider = "";
                                            try
                                            {
                                                provider = Conversions.ToString(rootConfig["provider"]);
                                            }
                                            catch (Exception ex)
                                            {
                                                provider = "";
                                            }


                                            if ((provider != null))
                                            {
                                                // Files without a provider are skipped, because the
                                                // lookup below starts from that provider's default
                                                // key.
                                                if ((string.Compare(provider, "", false) != 0))
                                                {
                                                    if ((LoadedContainersDict.ContainsKey(provider) == false))
                                                    {

                                                        // this provider has not been used yet
                                                        RSACryptoServiceProvider RSACryptoServiceProvider = null;
                                                        CspParameters MyCspParameters = null;
                                                        string ContainerNameLocal = "";
                                                        string SubjectHash = "";

                                                        try
                                                        {
                                                            // Here the string GetDefaultKey returns is used as
                                                            // the container name. The RSA object only serves to
                                                            // mark the provider as loaded.
                                                            ContainerNameLocal = NativeCrypto.GetDefaultKey(provider, ref RSACryptoServiceProvider, ref MyCspParameters);
                                                            if ((RSACryptoServiceProvider != null))
                                                            {
                                                                LoadedContainersDict.Add(provider, provider);
                                                            }

                                                            // A null or empty container name leaves SubjectHash
                                                            // empty, so no hashed file is looked for.
                                                            if ((ContainerNameLocal != null) && (string.Compare(ContainerNameLocal, "", false) != 0))
                                                            {
                                                                try
                                                                {
                                                                    // The token file name comes from the lowercased,
                                                                    // trimmed container name, so " ABC" and "abc" lead
                                                                    // to the same file. The file being scanned supplies
                                                                    // only the provider name, and the token actually
                                                                    // read is the hashed file, which may be a different
                                                                    // one.
                                                                    SubjectHash = PlainHelper.GenerateMD5_HEX(ContainerNameLocal.ToLower().Trim());
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }

                                                        // This read is outside the earlier try, so an error
                                                        // reading the hashed file propagates to the caller.
                                                        if ((SubjectHash != null && string.Compare(SubjectHash, "", false) != 0 && File.Exists(info.DirectoryName + @"\" + SubjectHash + ".json")))
                                                        {
                                                            string possUserTokenJson = File.ReadAllText(info.DirectoryName + @"\" + SubjectHash + ".json");
                                                            if ((string.Compare(possUserTokenJson, "", false) != 0))
                                                            {
                                                                rootConfig = null;
                                                                try
                                                                {
                                                                    rootConfig = JsonConvert.DeserializeObject<Dictionary<string, object>>(possUserTokenJson);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    rootConfig = null;
                                                                }

                                                                if ((rootConfig != null))
                                                                {
                                                                    if ((rootConfig.Count > 0))
                                                                    {
                                                                        wholefile = possUserTokenJson;
                                                                        try
                                                                        {
                                                                            provider = Conversions.ToString(rootConfig["provider"]);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            provider = "";
                                                                        }

                                                                        if (rootConfig.ContainsKey("user"))
                                                                        {
                                                                            // UserToken is set as soon as the hashed file has a
                                                                            // "user" key, before any entry is checked, so it can
                                                                            // be filled even when the method ends up returning
                                                                            // false.
                                                                            UserToken = possUserTokenJson;
                                                                            Dictionary<string, object> Userselement = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(rootConfig["user"]))));
                                                                            if ((Userselement != null))
                                                                            {
                                                                                if ((Userselement.Count > 0))
                                                                                {
                                                                                    if ((string.Compare(Username, "", false) != 0))
                                                                                    {
                                                                                        CurrentUserName = Domain.ToLower().Trim() + @"\" + Username.ToLower().Trim();
                                                                                    }
                                                                                    if ((string.Compare(CurrentUserName, "", false) == 0))
                                                                                    {
                                                                                        CurrentUserName = Userselement.Keys.ToArray()[0];
                                                                                    }

                                                                                    if ((Userselement.ContainsKey(CurrentUserName) == false))
                                                                                    {
                                                                                        CurrentUserName = Userselement.Keys.ToArray()[0];
                                                                                    }

                                                                                    if ((Userselement.ContainsKey(CurrentUserName)))
                                                                                    {
                                                                                        cardUserFound = true;
                                                                                        Username = Strings.Split(CurrentUserName, @"\")[1];
                                                                                        Domain = Strings.Split(CurrentUserName, @"\")[0];
                                                                                        break;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                        }
                    }
                }
            }

            // True only when a user entry was chosen from a hashed token file; UserToken, Username
            // and Domain then come from that file and entry.
            return cardUserFound;
        }

        /// <summary>
        /// Recovers a stored password from a JSON token, returning it as plain text or an empty
        /// string on any failure. With no user name, it tries findUserbyCard when the token is also
        /// empty and readers are listed, then FindUserName. With no token, it calls FindUserToken.
        /// It then picks the user's entry, finds the private key through CertByHash and
        /// UniqueContainerName, applies CertPIN if given, and decrypts the Base64 "pass" field. On
        /// success, Username, Domain and Secret may be updated.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static string DecryptUserToken(ref string UserToken, [Optional, DefaultParameterValue("")] ref string Username, [Optional, DefaultParameterValue(".")] ref string Domain, [Optional, DefaultParameterValue("")] ref string Secret, string CertPIN = "")
        {
            Dictionary<string, object> UserTokenDict = null;
            Dictionary<string, object> UsersDict = null;
            Dictionary<string, string> UserDict = null;
            string retPass = "";
            string containerName = "";
            string CurrentUser = "";

            // Normalises the names as EncryptUserToken does: a null or blank domain becomes ".",
            // and both names are trimmed and lowercased so the user key built below matches the
            // one used when encrypting.
            if ((Domain == null))
            {
                Domain = ".";
            }
            if ((string.Compare(Domain.Trim(), "", false) == 0))
            {
                Domain = ".";
            }
            if ((Username == null))
            {
                Username = "";
            }
            Domain = Domain.Trim().ToLower();
            Username = Username.ToLower().Trim();

            try
            {
                MiteTiaHelper.WriteLog("Entering DecryptUserToken for username: " + Username + " and domain: " + Domain);
            }
            catch (Exception ex) {
                
            }


            try
            {
                if ((UserToken == null))
                {
                    UserToken = "";
                }

                if ((Username == null))
                {
                    Username = "";
                }

                // The card path is tried only when both the user name and the token are empty.
                if (((string.Compare(Username, "", false) == 0) & (string.Compare(UserToken, "", false) == 0)))
                {
                    // Get the card here
                    string[] cards = new string[0];
                    long cards_bound = 0L;

                    try
                    {
                        // Only the length of the reader list is used; a null or empty list skips
                        // the card lookup.
                        cards = MiniWinscard.Reader_List;
                        if (cards != null)
                        {
                            if (cards.Length > 0)
                            {
                                cards_bound = cards.Length;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    if (cards_bound > 0L)
                    {
                        string userTokenFromCard = "";
                        string UsernameFromCard = "";
                        string DomainFromCard = "";
                        if (findUserbyCard(ref userTokenFromCard, ref UsernameFromCard, ref DomainFromCard))
                        {
                            // Card results are adopted only when the user name and the token are
                            // non-empty; the domain may be empty.
                            if ((UsernameFromCard != null & DomainFromCard != null & userTokenFromCard != null) & ((string.Compare(UsernameFromCard, "", false) != 0) & (string.Compare(userTokenFromCard, "", false) != 0)))
                            {
                                Domain = DomainFromCard;
                                Username = UsernameFromCard;
                                UserToken = userTokenFromCard;
                            }
                        }
                    }
                }

                if ((string.Compare(Username, "", false) == 0))
                {
                    // FindUserName receives the token and Domain by reference. Only a result
                    // containing a backslash is used: it is split into a domain at index 0 and a
                    // user at index 1, and an empty domain becomes ".".
                    string UserNameFromCert = FindUserName(ref UserToken, ref Domain);
                    if ((UserNameFromCert == null))
                    {
                        UserNameFromCert = "";
                    }

                    if ((UserNameFromCert.Contains(@"\")))
                    {
                        Username = Strings.Split(UserNameFromCert, @"\")[1];
                        Domain = Strings.Split(UserNameFromCert, @"\")[0];
                        if ((Domain == null))
                        {
                            Domain = ".";
                        }
                        if ((string.Compare(Domain.Trim(), "", false) == 0))
                        {
                            Domain = ".";
                        }
                    }
                }

                // A token is searched for only when none was supplied and a user name is known,
                // whether it came from the caller or from the steps above.
                if (((string.Compare(UserToken, "", false) == 0) & (string.Compare(Username, "", false) != 0)))
                {
                    UserToken = FindUserToken(ref Username, ref Domain);
                    if ((UserToken == null))
                    {
                        UserToken = "";
                    }
                }

            }
            catch (Exception ex)
            {
            }

            try
            {
                // Null and whitespace-only tokens are both logged as empty. A whitespace-only
                // token is still passed to the parser below, which yields no dictionary, so the
                // result is empty.
                if (UserToken == null)
                {
                    try
                    {
                        MiteTiaHelper.WriteLog("UserToken is emtpy");
                    }
                    catch (Exception ex) {

                    }
                }

                if ((UserToken != null))
                {
                    if ((string.Compare(UserToken.Trim(), "", false) == 0))
                    {
                        try
                        {
                            MiteTiaHelper.WriteLog("UserToken is emtpy");
                        }
                        catch (Exception ex) {

                        }
                    }
                    if ((string.Compare(UserToken, "", false) != 0))
                    {
                        try
                        {
                            // Invalid JSON leaves UserTokenDict null, and the method returns an
                            // empty string.
                            UserTokenDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(UserToken);
                        }
                        catch (Exception ex)
                        {
                        }


                        try
                        {
                            if (Domain == null)
                            {
                                Domain = "";
                            }
                            if (Username == null)
                            {
                                Username = "";
                            }
                            // Builds the default lookup key. Example: Domain "." and Username
                            // "bob" give .\bob, the key EncryptUserToken writes when no domain was
                            // given.
                            CurrentUser = Domain.ToLower().Trim() + @"\" + Username.ToLower().Trim();
                        }
                        catch (Exception ex)
                        {
                        }

                        if ((UserTokenDict != null))
                        {
                            if ((UserTokenDict.Count > 0))
                            {
                                string newKey;
                                try
                                {
                                    if (UserTokenDict.ContainsKey("user"))
                                    {
                                        // Converts the "user" JObject into a Dictionary<string,
                                        // object> through a JSON round trip, the same conversion
                                        // EncryptUserToken performs.
                                        UsersDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(UserTokenDict["user"]))));
                                        if ((UsersDict != null))
                                        {
                                            if ((UsersDict.Count > 0))
                                            {
                                                if (UserTokenDict.ContainsKey("user"))
                                                {
                                                    UserTokenDict.Remove("user");
                                                }

                                                UserTokenDict.Add("user", UsersDict);

                                                // With a single user in the token, that user's key
                                                // is used regardless of the requested name. A token
                                                // holding only corp\bob therefore decrypts even when
                                                // the caller asked for corp\alice. With several
                                                // users, the requested key must exist.
                                                if (UsersDict.Count == 1)
                                                {
                                                    newKey = UsersDict.Keys.ToArray()[0];
                                                    if ((newKey != null))
                                                    {
                                                        if ((string.Compare(newKey, "", false) != 0))
                                                        {
                                                            CurrentUser = newKey;
                                                        }
                                                    }
                                                }

                                                // With several users and no entry for CurrentUser,
                                                // UserDict stays null, pin stays empty and nothing
                                                // is decrypted.
                                                if ((UsersDict.ContainsKey(CurrentUser)))
                                                {
                                                    try
                                                    {
                                                        UserDict = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(UsersDict[CurrentUser]))));
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }

                                                }


                                                string currentThumb = "";
                                                string currentProvider = "";
                                                byte[] Convertedpass = new byte[0];
                                                string pin = "";
                                                string userName = "";
                                                string domain2 = "";

                                                try
                                                {
                                                    // A missing "hash" or "provider" leaves the value
                                                    // empty. An empty thumbprint sends CertByHash
                                                    // straight to the provider fallback.
                                                    currentThumb = Conversions.ToString(UserTokenDict["hash"]);
                                                }
                                                catch (Exception ex)
                                                {
                                                }

                                                try
                                                {
                                                    currentProvider = Conversions.ToString(UserTokenDict["provider"]);
                                                }
                                                catch (Exception ex)
                                                {
                                                }

                                                try
                                                {
                                                    Conversions.ToString(UserTokenDict["container"]);
                                                }
                                                catch (Exception ex)
                                                {
                                                }

                                                if ((UserDict != null))
                                                {
                                                    if ((UserDict.Count > 0))
                                                    {
                                                        try
                                                        {
                                                            // Each field is read under its own guard, so an
                                                            // entry without "domain" or "username" can still be
                                                            // decrypted; only "pass" is required.
                                                            domain2 = UserDict["domain"];
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // No Domain Field
                                                        }

                                                        try
                                                        {
                                                            userName = UserDict["username"];
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // No Username Field
                                                        }

                                                        try
                                                        {
                                                            pin = UserDict["pass"];
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // No Encryptedpass field
                                                        }
                                                    }
                                                }


                                                if ((pin != null) && (string.Compare(pin, "", false) != 0))
                                                {
                                                    try
                                                    {
                                                        // Invalid Base64 leaves Convertedpass as the empty
                                                        // array, and the entry is not decrypted.
                                                        Convertedpass = Convert.FromBase64String(pin);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }

                                                    if ((Convertedpass == null))
                                                    {
                                                        try
                                                        {
                                                            MiteTiaHelper.WriteLog("Could not find encpass");
                                                        }
                                                        catch (Exception ex) {

                                                        }
                                                    }

                                                    if ((Convertedpass != null))
                                                    {
                                                        if ((Convertedpass.Length < 1))
                                                        {
                                                            try
                                                            {
                                                                MiteTiaHelper.WriteLog("Could not find encpass");
                                                            }
                                                            catch (Exception ex) {

                                                            }
                                                        }

                                                        if ((Convertedpass.Length > 0))
                                                        {
                                                            X509Certificate2 cert = null;
                                                            RSACryptoServiceProvider RSA_Provider = null;
                                                            string CertBYHashCNGContainerName = "";
                                                            try
                                                            {
                                                                // CertByHash tries both stores first, then the
                                                                // provider's default key. A store hit returns the
                                                                // certificate with RSA_Provider still null, while
                                                                // the fallback returns a provider object and its
                                                                // container name but no certificate.
                                                                cert = CertByHash(ref currentThumb, ref currentProvider, ref RSA_Provider, ref CertBYHashCNGContainerName);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                            }

                                                            // Logged when neither a certificate nor a provider
                                                            // key was found; the method then returns an empty
                                                            // string.
                                                            if (((cert == null) & (RSA_Provider == null)))
                                                            {
                                                                try
                                                                {
                                                                    MiteTiaHelper.WriteLog("Could not find cert with hash: " + currentThumb);
                                                                }
                                                                catch (Exception ex) {

                                                                }
                                                            }

                                                            if (((cert != null) | (RSA_Provider != null)))
                                                            {
                                                                // A non-blank CertPIN is passed to
                                                                // NativeCrypto.SetPinForPrivateKey with the
                                                                // certificate and provider before any private-key
                                                                // use below. A null or blank PIN skips the call.
                                                                if (CertPIN != null & ((cert != null) | (RSA_Provider != null)) && ((string.Compare(CertPIN.Trim(), "", false) != 0)))
                                                                {
                                                                    try
                                                                    {
                                                                        string PIN = CertPIN;
                                                                        string pszPassword = "";
                                                                        NativeCrypto.SetPinForPrivateKey(ref cert, PIN, ref RSA_Provider, ref pszPassword);
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                    }
                                                                }

                                                                // A container name from the provider fallback takes
                                                                // priority. Otherwise UniqueContainerName reads it
                                                                // from the certificate's private key and, for a
                                                                // CryptoAPI RSA key, also fills RSA_Provider, which
                                                                // the decryption step needs.
                                                                if ((CertBYHashCNGContainerName != null))
                                                                {
                                                                    if ((string.Compare(CertBYHashCNGContainerName, "", false) != 0))
                                                                        containerName = CertBYHashCNGContainerName;
                                                                }
                                                                try
                                                                {
                                                                    if (containerName == null)
                                                                    {
                                                                        containerName = "";
                                                                    }
                                                                    if ((string.Compare(containerName, "", false) == 0))
                                                                    {
                                                                        containerName = UniqueContainerName(ref cert, ref RSA_Provider);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {

                                                                }


                                                                if (containerName == null)
                                                                {
                                                                    try
                                                                    {
                                                                        MiteTiaHelper.WriteLog("Could not find unique container name for certificate: " + currentThumb);
                                                                    }
                                                                    catch (Exception ex)
                                                                    {

                                                                    }
                                                                }

                                                                // Decryption needs both a provider object and a
                                                                // non-empty container name. A store certificate
                                                                // whose key cannot be cast to
                                                                // RSACryptoServiceProvider leaves RSA_Provider null,
                                                                // and nothing is decrypted.
                                                                if ((containerName != null & RSA_Provider != null))
                                                                {
                                                                    if ((string.Compare(containerName.Trim(), "", false) == 0))
                                                                    {
                                                                        try
                                                                        {
                                                                            MiteTiaHelper.WriteLog("Could not find unique container name for certificate: " + currentThumb);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            
                                                                        }
                                                                    }

                                                                    if ((string.Compare(containerName, "", false) != 0))
                                                                    {
                                                                        byte[] ByteResults = new byte[0];
                                                                        try
                                                                        {
                                                                            // The false argument selects PKCS#1 v1.5 padding,
                                                                            // matching the encryption in EncryptUserToken. With
                                                                            // a wrong key or corrupt data the call throws, the
                                                                            // message is logged, and ByteResults stays empty.
                                                                            ByteResults = RSA_Provider.Decrypt(Convertedpass, false);
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            string res = ex.Message;
                                                                            if (res != null)
                                                                            {
                                                                                try
                                                                                {
                                                                                    MiteTiaHelper.WriteLog("Decrypt returned error: " + res);
                                                                                }
                                                                                catch (Exception ex2) {
                                                                                    
                                                                                }

                                                                            }
                                                                        }

                                                                        if ((ByteResults != null))
                                                                        {
                                                                            if ((ByteResults.Length > 0))
                                                                            {
                                                                                string DecryptedPass = "";
                                                                                try
                                                                                {
                                                                                    // Decodes as UTF-16 little-endian, the encoding used
                                                                                    // when the value was encrypted.
                                                                                    DecryptedPass = Encoding.Unicode.GetString(ByteResults);
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                }

                                                                                if ((DecryptedPass != null))
                                                                                {
                                                                                    if ((string.Compare(DecryptedPass, "", false) != 0))
                                                                                    {
                                                                                        // Only the text before the @@@|@@@ separator is the
                                                                                        // password.
                                                                                        if ((DecryptedPass.Contains("@@@|@@@")))
                                                                                        {
                                                                                            // Splits at the separator: index 1 goes to Secret
                                                                                            // and index 0 stays as the password. Secret
                                                                                            // therefore receives the GenerateMD5_HEX result that
                                                                                            // EncryptUserToken appended, not the original
                                                                                            // secret. Without a separator, Secret keeps the
                                                                                            // value passed in.
                                                                                            Secret = Strings.Split(DecryptedPass, "@@@|@@@")[1];
                                                                                            DecryptedPass = Strings.Split(DecryptedPass, "@@@|@@@")[0];
                                                                                        }


                                                                                        retPass = DecryptedPass;
                                                                                        if (userName == null)
                                                                                        {
                                                                                            userName = "";
                                                                                        }
                                                                                        // Username and Domain are overwritten only with
                                                                                        // non-empty stored values, and only after a
                                                                                        // successful decryption.
                                                                                        if ((string.Compare(userName, "", false) != 0))
                                                                                        {
                                                                                            Username = userName;
                                                                                        }
                                                                                        if (domain2 == null)
                                                                                        {
                                                                                            domain2 = "";
                                                                                        }
                                                                                        if ((string.Compare(domain2, "", false) != 0))
                                                                                        {
                                                                                            Domain = domain2;
                                                                                        }
                                                                                        try
                                                                                        {
                                                                                            MiteTiaHelper.WriteLog("Found password for user: " + Username + " in domain: " + Domain);
                                                                                        }
                                                                                        catch (Exception ex) {
                                                                                            
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {

                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }

            // Empty when any step fails; a missing token, a missing key and a decryption error can
            // be told apart only through the log.
            return retPass;
        }


        /// <summary>
        /// Returns the unique key container name of a certificate's private key, trying the key
        /// first as a CryptoAPI RSA key and then as a CryptoAPI DSA key, or returns an empty
        /// string. Only the RSA attempt writes RSA_Provider, so a caller's null stays null for
        /// other key types. Every result, including an empty one, is logged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        public static string UniqueContainerName(ref X509Certificate2 cert, [Optional, DefaultParameterValue(null)] ref RSACryptoServiceProvider RSA_Provider)
        {
            string retVal = "";

            try
            {
                if ((cert != null))
                {
                    if ((cert.HasPrivateKey))
                    {
                        RSACryptoServiceProvider RSAProv = new RSACryptoServiceProvider();
                        try
                        {
                            if (cert.PrivateKey != null)
                            {
                                // The cast throws for a key that is not an
                                // RSACryptoServiceProvider, and reading PrivateKey can throw as
                                // well. Either exception is caught and leaves retVal empty, so the
                                // DSA attempt runs.
                                RSAProv = (RSACryptoServiceProvider)(cert.PrivateKey);
                                if ((RSAProv != null))
                                {
                                    if ((RSAProv.CspKeyContainerInfo != null))
                                    {
                                        RSA_Provider = RSAProv;
                                        retVal = RSAProv.CspKeyContainerInfo.UniqueKeyContainerName;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }


            if ((retVal == null))
            {
                retVal = "";
            }

            // The DSA attempt runs only when the RSA attempt produced no name.
            if ((string.Compare(retVal, "", false) == 0))
            {
                try
                {
                    if ((cert != null))
                    {
                        if ((cert.HasPrivateKey))
                        {
                            DSACryptoServiceProvider DSAProv = new DSACryptoServiceProvider();
                            try
                            {
                                if (cert.PrivateKey != null)
                                {
                                    DSAProv = (DSACryptoServiceProvider)(cert.PrivateKey);
                                    if ((DSAProv != null))
                                    {
                                        if ((DSAProv.CspKeyContainerInfo != null))
                                        {
                                            retVal = DSAProv.CspKeyContainerInfo.UniqueKeyContainerName;
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            try
            {
                if ((retVal != null))
                {
                    MiteTiaHelper.WriteLog("Found Unique Container Name: " + retVal);
                }
            }
            catch (Exception ex)
            {
                
            }

            return retVal;
        }


        /// <summary>
        /// Keeps the certificates that have a private key with a non-empty unique container name
        /// and that either report HardwareDevice or pass one of two
        /// NativeCrypto.CertificateHasProperty checks. When none qualify, it returns an empty
        /// collection rather than null, and EnumerateCertStore uses that as its result.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        private X509Certificate2Collection UseHardWareTokenOnly(X509Certificate2Collection CertCol)
        {
            X509Certificate2Collection OutCol = null;
            string UniqueContainerName = "";
            try
            {
                X509Certificate2Collection returnCol = new X509Certificate2Collection();
                // OutCol points at the new empty collection before the loop, so that collection is
                // returned whether or not any certificate is added.
                OutCol = returnCol;
                X509Certificate2Collection EarlyCol = CertCol;
                if ((EarlyCol != null))
                {
                    if ((EarlyCol.Count > 0))
                    {
                        foreach (X509Certificate2 listedCert in EarlyCol)
                        {
                            X509Certificate2 cert = listedCert;
                            UniqueContainerName = "";
                            // Certificates without a private key are left out.
                            if ((cert.HasPrivateKey))
                            {
                                // NativeCrypto.DisableDialog is called on the certificate before
                                // its private key is read.
                                NativeCrypto.DisableDialog(ref cert);
                                CspParameters DefSPParams = new CspParameters();
                                RSACryptoServiceProvider MyPrivRSA = new RSACryptoServiceProvider();
                                try
                                {
                                    if ((cert.PrivateKey != null))
                                    {
                                        // Only CryptoAPI RSA keys get past this point: any other
                                        // key type makes the cast throw, the exception is caught,
                                        // and the certificate is left out.
                                        MyPrivRSA = (RSACryptoServiceProvider)(cert.PrivateKey);
                                        DefSPParams = new CspParameters(MyPrivRSA.CspKeyContainerInfo.ProviderType, MyPrivRSA.CspKeyContainerInfo.ProviderName);
                                        try
                                        {
                                            UniqueContainerName = MyPrivRSA.CspKeyContainerInfo.UniqueKeyContainerName;
                                            if ((UniqueContainerName == null))
                                            {
                                                UniqueContainerName = "";
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                        }

                                        // A certificate whose key has no unique container name is
                                        // left out even if it is hardware-backed.
                                        if ((string.Compare(UniqueContainerName, "", false) != 0))
                                        {
                                            if ((MyPrivRSA.CspKeyContainerInfo.HardwareDevice == true))
                                            {
                                                returnCol.Add(cert);
                                                OutCol = returnCol;
                                            }
                                            else
                                            {
                                                // The two property checks run only when
                                                // CspKeyContainerInfo.HardwareDevice is false, and
                                                // passing either one is enough.
                                                bool IsSmartCard = NativeCrypto.CertificateHasProperty(cert, 91);
                                                bool IsHardWareToken = NativeCrypto.CertificateHasProperty(cert, 90);

                                                if ((IsSmartCard | IsHardWareToken))
                                                {
                                                    returnCol.Add(cert);
                                                    OutCol = returnCol;
                                                }
                                            }
                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return OutCol;
        }

        /// <summary>
        /// Narrows a collection to certificates that pass CertisEncryptionEnabled, or
        /// CertisSignatureEnabled when only SignatureEnabledOnly is set. With both flags set, only
        /// the encryption test applies, which is why EnumerateCertStore calls this method once per
        /// flag. If no certificate passes, or both flags are false, the input collection is
        /// returned unchanged.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]  // auto-generated
        private X509Certificate2Collection FilterByUsage(X509Certificate2Collection CertCol, bool EncryptionEnabledOnly = false, bool SignatureEnabledOnly = false)
        {
            // Starts as the input and switches to returnCol only when the first certificate is
            // added; this is what makes a filter with no matches return its input.
            X509Certificate2Collection OutCol = CertCol;

            try
            {
                if (EncryptionEnabledOnly | SignatureEnabledOnly)
                {
                    X509Certificate2Collection returnCol = new X509Certificate2Collection();
                    X509Certificate2Collection EarlyCol = CertCol;
                    if ((EarlyCol != null))
                    {
                        if ((EarlyCol.Count > 0))
                        {
                            foreach (X509Certificate2 cert in EarlyCol)
                            {
                                // Encryption is tested first, and the else branch means the
                                // signature test never runs while EncryptionEnabledOnly is true.
                                if (EncryptionEnabledOnly == true)
                                {

                                    if (this.CertisEncryptionEnabled(cert))
                                    {
                                        returnCol.Add(cert);
                                        OutCol = returnCol;
                                    }

                                }
                                else if ((SignatureEnabledOnly == true))
                                {
                                    if (this.CertisSignatureEnabled(cert))
                                    {
                                        returnCol.Add(cert);
                                        OutCol = returnCol;
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Null only when CertCol itself is null.
            return OutCol;
        }

    }
}
