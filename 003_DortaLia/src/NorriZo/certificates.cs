using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using DortaLia;
namespace NorriZo
{
    [Serializable()]
    partial class certificates
    {
        /// <summary>
        /// Enumerates the current user's personal store with the time-validity filter on,
        /// encryption usage required and no hardware filter, then drops the collection. The only
        /// lasting effect is the certificate count that EnumerateCertStore and EnumerateEncCerts
        /// write to the log.
        /// </summary>
        public void test()
        {
            EnumerateEncCerts(true, false, false);
        }
        /// <summary>
        /// Returns a machine-store certificate that has a private key and whose whole Subject
        /// equals "CN=" plus the given name, compared in lower case after trimming. When none is
        /// found it calls CreateSelfSignCertificate and then searches again. Example: " Host1 " is
        /// matched against "cn=host1", so Subject "CN=Host1" matches while "CN=Host1, O=Org" does
        /// not. Returns null for a null or empty name, or when no match exists even after the
        /// creation step.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 Get_EncCertificate(string SubjectName,[Optional][DefaultParameterValue(null)] ref byte[] PFXArray)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 result = null;
            // A null name becomes "", which the comparison below rejects, so the method returns
            // null without opening any store or creating anything.
            if (SubjectName == null)
            {
                SubjectName = "";
            }

            if ((Operators.CompareString(SubjectName, "", false) != 0))
            {
                try
                {
                    certificates oObj = new certificates();
                    // All four filter flags are false, so the whole LocalMachine personal store
                    // comes back unfiltered; the subject and private-key checks below are the only
                    // selection. A null or empty collection goes straight on to the creation step.
                    System.Security.Cryptography.X509Certificates.X509Certificate2Collection machineCerts = oObj.EnumerateCertStore(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My, false, false, false, false);
                    if (machineCerts != null && machineCerts.Count > 0)
                    {
                        // The name is lowered and trimmed before the prefix is added, so spaces
                        // around SubjectName don't matter. A stored subject with a space after the
                        // equals sign, such as "CN= Host1", still does not match, because the
                        // comparison is exact.
                        string wantedSubject = ("CN=" + SubjectName.ToLower().Trim()).ToLower();
                        foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 candidate in machineCerts)
                        {
                            // Both conditions are required, so a certificate with a matching
                            // subject but no private key is skipped. The first match in store
                            // order ends the loop.
                            if (candidate.HasPrivateKey && Operators.CompareString(candidate.Subject.ToLower().Trim(), wantedSubject, false) == 0)
                            {
                                result = candidate;
                                break;
                            }
                        }
                    }
                }
                catch (Exception excep)
                {
                    // SetProjectError records the exception in the VB Err object and
                    // ClearProjectError resets it at once, so this handler, like the many others
                    // in this class, simply discards the failure. Here result stays null and the
                    // creation step runs.
                    ProjectData.SetProjectError(excep);
                    Exception ex = excep;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (result == null)
                    {
                        // Creation runs only when the first search found nothing. The validity
                        // window starts one day before now and ends fifty years ahead. PFXArray is
                        // passed through by reference; this method never reads or sets it itself.
                        // A failure is swallowed, and the second search then decides the result.
                        CreateSelfSignCertificate(SubjectName, DateAndTime.Now.AddDays(-1.0), DateAndTime.Now.AddYears(50), true, true, ref PFXArray);
                    }
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex = excep;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (result == null)
                    {
                        // The second search applies the first one's rule to a freshly enumerated
                        // store. If the new certificate is not placed in LocalMachine My, or its
                        // subject does not take the exact "CN=name" form, result remains null.
                        certificates oObj2 = new certificates();
                        System.Security.Cryptography.X509Certificates.X509Certificate2Collection createdCerts = oObj2.EnumerateCertStore(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My, false, false, false, false);
                        if (createdCerts != null && createdCerts.Count > 0)
                        {
                            string wantedSubject = ("CN=" + SubjectName.ToLower().Trim()).ToLower();
                            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 candidate in createdCerts)
                            {
                                if (candidate.HasPrivateKey && Operators.CompareString(candidate.Subject.ToLower().Trim(), wantedSubject, false) == 0)
                                {
                                    result = candidate;
                                    break;
                                }
                            }
                        }
                    }
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex = excep;
                    ProjectData.ClearProjectError();
                }
            }
            // Null means either the name was empty or no matching certificate with a private key
            // was found in either search.
            return result;
        }
        /// <summary>
        /// Reads exactly one personal store, never both: CurrentUser when ShowMachineStore is
        /// false, LocalMachine when it is true. EnumerateCertStore is always asked for
        /// encryption-capable certificates only, and TimeValidOnly and HardwareOnly are passed
        /// through. The result is copied into a collection created here, so the caller always gets
        /// a non-null collection, which is empty when the store could not be read.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection EnumerateEncCerts(bool TimeValidOnly = false, bool HardwareOnly = false, bool ShowMachineStore = false)
        {
            // EnumCol holds the current-user result and EnumCol1 the machine result. EnumCol2 is
            // the collection returned, filled from whichever of the two was read.
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection EnumCol = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection EnumCol1 = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection EnumCol2 = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
            // This check and the one just below it are exact opposites, so exactly one of the two
            // store reads runs, and later the matching copy loop.
            if ((ShowMachineStore == false))
            {
                try
                {
                    EnumCol = EnumerateCertStore(System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser, System.Security.Cryptography.X509Certificates.StoreName.My, TimeValidOnly, true, false, HardwareOnly);
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex = excep;
                    ProjectData.ClearProjectError();
                }
            }
            if ((ShowMachineStore == true))
            {
                try
                {
                    EnumCol1 = EnumerateCertStore(System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine, System.Security.Cryptography.X509Certificates.StoreName.My, TimeValidOnly, true, false, HardwareOnly);
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex1 = excep;
                    ProjectData.ClearProjectError();
                }
            }
            if ((ShowMachineStore == false))
            {
                try
                {
                    if (EnumCol != null && EnumCol.Count > 0)
                    {
                         System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator Enumerator1 = EnumCol.GetEnumerator();
                        while (Enumerator1.MoveNext())
                        {
                            System.Security.Cryptography.X509Certificates.X509Certificate2 Cert = Enumerator1.Current;
                            try
                            {
                                // Each Add has its own guard, so one failing certificate does not
                                // stop the others from being copied.
                                EnumCol2.Add(Cert);
                            }
                            catch (Exception excep)
                            {
                                ProjectData.SetProjectError(excep);
                                Exception ex2 = excep;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex3 = excep;
                    ProjectData.ClearProjectError();
                }
            }
            if ((ShowMachineStore == true))
            {
                try
                {
                    if (EnumCol1 != null && EnumCol1.Count > 0)
                    {
                        System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator Enumerator2 = EnumCol1.GetEnumerator();
                        while (Enumerator2.MoveNext())
                        {
                            System.Security.Cryptography.X509Certificates.X509Certificate2 Cert = Enumerator2.Current;
                            try
                            {
                                EnumCol2.Add(Cert);
                            }
                            catch (Exception excep)
                            {
                                ProjectData.SetProjectError(excep);
                                Exception ex2 = excep;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex3 = excep;
                    ProjectData.ClearProjectError();
                }
            }
            try
            {
                // The count is logged whenever the collection exists, including a count of zero.
                if (EnumCol2 != null && EnumCol2.Count > -1)
                    MiteTiaHelper.WriteLog(("Found certificates: " + Conversions.ToString(EnumCol2.Count)));
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex4 = excep;
                ProjectData.ClearProjectError();
            }
            // The returned collection is separate from the one EnumerateCertStore built, although
            // both hold the same certificate objects.
            return EnumCol2;
        }

        /// <summary>
        /// Opens one certificate store and narrows its contents in a fixed order: time validity,
        /// then encryption usage, then signature usage, then hardware backing. Returns null when
        /// the store cannot be created or opened. If a later step throws, certcol keeps the value
        /// from the last step that completed, so a partly filtered collection can come back.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public System.Security.Cryptography.X509Certificates.X509Certificate2Collection EnumerateCertStore(System.Security.Cryptography.X509Certificates.StoreLocation CertStoreLocation = System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser, System.Security.Cryptography.X509Certificates.StoreName CertStoreName = System.Security.Cryptography.X509Certificates.StoreName.My, bool TimeValidOnly = false, bool EncryptionEnabledOnly = false, bool SignatureEnabledOnly = false, bool HardwareOnly = false)
        {
            System.Security.Cryptography.X509Certificates.X509Store CertStrEncryptionX509 = null;
            // Set when the store cannot be opened. A failed open skips all reading, so certcol
            // stays null and nothing is logged.
            bool CertStorFail = false;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection certcol = null;
            try
            {
                CertStrEncryptionX509 = new System.Security.Cryptography.X509Certificates.X509Store(CertStoreName, CertStoreLocation);
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex = excep;
                ProjectData.ClearProjectError();
            }

            if ((CertStrEncryptionX509 != null))
            {
                try
                {
                    // OpenExistingOnly makes Open throw instead of creating a store that does not
                    // exist. Without other flags the store is opened read-only.
                    CertStrEncryptionX509.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex1 = excep;
                    CertStorFail = true;
                    ProjectData.ClearProjectError();
                }
                if (CertStorFail == false)
                {
                    try
                    {
                        certcol = CertStrEncryptionX509.Certificates;
                        if (TimeValidOnly == true)
                        {
                            // With validOnly true, Find keeps only certificates whose validity
                            // period covers the current local time and that also pass chain
                            // validation. An expired certificate, or one with an untrusted chain,
                            // is dropped here.
                            certcol = certcol.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByTimeValid, DateAndTime.Now, TimeValidOnly);
                        }
                        // When both usage flags are set, the encryption filter runs first and the
                        // signature filter runs on its output. FilterByUsage returns its input
                        // unchanged when nothing passes, so a filter that matches no certificate
                        // leaves the collection as it was rather than emptying it.
                        if ((EncryptionEnabledOnly || SignatureEnabledOnly))
                        {
                            if ((EncryptionEnabledOnly == true))
                            {
                                System.Security.Cryptography.X509Certificates.X509Certificate2Collection fcol = null;
                                fcol = FilterByUsage(certcol, EncryptionEnabledOnly);
                                if (fcol != null)
                                {
                                    certcol = fcol;
                                }
                            }
                            if ((SignatureEnabledOnly == true))
                            {
                                System.Security.Cryptography.X509Certificates.X509Certificate2Collection fcol = null;
                                // Passing false for the encryption flag makes FilterByUsage take
                                // its signature branch. With both flags true it would test
                                // encryption only.
                                fcol = FilterByUsage(certcol, false, SignatureEnabledOnly);
                                if (fcol != null)
                                {
                                    certcol = fcol;
                                }
                            }
                        }
                        if ((HardwareOnly == true))
                        {
                            try
                            {
                                System.Security.Cryptography.X509Certificates.X509Certificate2Collection fcol = null;
                                // The hardware filter runs only when there are two or more
                                // certificates, so a single certificate is kept whatever its key
                                // storage. With two or more, UseHardWareTokenOnly returns an empty
                                // collection when none qualifies. For example, two software-key
                                // certificates leave zero, while a single software-key certificate
                                // is kept.
                                if ((certcol.Count > 1))
                                {
                                    fcol = UseHardWareTokenOnly(certcol);
                                    if (fcol != null)
                                    {
                                        certcol = fcol;
                                    }
                                }
                            }
                            catch (Exception excep)
                            {
                                ProjectData.SetProjectError(excep);
                                Exception ex2 = excep;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception ex3 = excep;
                        CertStorFail = true;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            try
            {
                // Logs only when a collection was obtained; a store that failed to open writes
                // nothing.
                if ((certcol != null && certcol.Count > -1))
                    MiteTiaHelper.WriteLog(("Found certificates: " + Conversions.ToString(certcol.Count)));
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex4 = excep;
                ProjectData.ClearProjectError();
            }
            // Null when the store could not be created or opened; otherwise a collection that may
            // be empty.
            return certcol;
        }
        /// <summary>
        /// Looks up a personal certificate by serial number, in CurrentUser first and in
        /// LocalMachine only when that fails. A store counts as a hit only when Find returns
        /// exactly one certificate, so two certificates with the same serial in one store count as
        /// no hit there. validOnly is false, so expired or untrusted certificates are still
        /// returned.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 CertBySerial(string SerialNumber)
        {
            if (SerialNumber == null)
            {
                SerialNumber = "";
            }

            bool CertFound = false;
            System.Security.Cryptography.X509Certificates.X509Certificate2 oCert = null;
            System.Security.Cryptography.X509Certificates.X509Store CertStrX509CU = null;
            System.Security.Cryptography.X509Certificates.X509Store CertStrX509LM = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection certcol_CU = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection certcol_LM = null;
            // An empty serial skips both stores; the only effect is the not-found log line.
            if ((Operators.CompareString(SerialNumber, "", false) != 0))
            {
                try
                {
                    CertStrX509CU = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                    if ((CertStrX509CU != null))
                    {
                        CertStrX509CU.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                        certcol_CU = CertStrX509CU.Certificates;
                        if ((certcol_CU != null && certcol_CU.Count > 0))
                        {
                            certcol_CU = certcol_CU.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindBySerialNumber, SerialNumber, false);
                            if ((certcol_CU.Count == 1))
                            {
                                oCert = certcol_CU[0];
                                CertFound = true;
                            }
                        }
                    }
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex = excep;
                    ProjectData.ClearProjectError();
                }
                // The machine store is read only when the user store gave no single match, so a
                // certificate present in both stores comes from CurrentUser.
                if ((CertFound == false))
                {
                    try
                    {
                        CertStrX509LM = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                        if ((CertStrX509LM != null))
                        {
                            CertStrX509LM.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                            certcol_LM = CertStrX509LM.Certificates;
                            if ((certcol_LM != null && certcol_LM.Count > 0))
                            {
                                certcol_LM = certcol_LM.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindBySerialNumber, SerialNumber, false);
                                if ((certcol_LM.Count == 1))
                                {
                                    oCert = certcol_LM[0];
                                    CertFound = true;
                                }
                            }
                        }
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception ex1 = excep;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            try
            {
                if ((oCert != null))
                {
                    // The serial is logged as given, for both outcomes.
                    MiteTiaHelper.WriteLog(("Found certificate for serial: " + SerialNumber));
                }
                else
                {
                    MiteTiaHelper.WriteLog(("Did not find certificate for serial: " + SerialNumber));
                }
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex2 = excep;
                ProjectData.ClearProjectError();
            }
            return oCert;
        }
        /// <summary>
        /// Looks up a personal certificate by thumbprint with the same rule as CertBySerial:
        /// CurrentUser first, then LocalMachine, exactly one match per store, validOnly false. When
        /// neither store yields one and ProviderName is non-empty, GetDefaultKey is asked for that
        /// provider's key. If it supplies an RSA provider, that provider and its unique container
        /// name go out through the reference parameters while the return value stays null. Callers
        /// therefore need to check both the returned certificate and RSACryptoServiceProviderOut.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static System.Security.Cryptography.X509Certificates.X509Certificate2 CertByHash(ref string CertificateHash, [Optional][DefaultParameterValue("")] ref string ProviderName, [Optional][DefaultParameterValue(null)] ref System.Security.Cryptography.RSACryptoServiceProvider RSACryptoServiceProviderOut, [Optional][DefaultParameterValue("")] ref string UniqeContainerNameOut)
        {
            // CertificateHash is passed by reference, so a null becomes "" in the caller's
            // variable as well.
            if (CertificateHash == null)
            {
                CertificateHash = "";
            }

            bool CertFound = false;
            System.Security.Cryptography.X509Certificates.X509Certificate2 oCert = null;
            System.Security.Cryptography.X509Certificates.X509Store CertStrX509CU = null;
            System.Security.Cryptography.X509Certificates.X509Store CertStrX509LM = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection certcol_CU = null;
            System.Security.Cryptography.X509Certificates.X509Certificate2Collection certcol_LM = null;
            if ((Operators.CompareString(CertificateHash, "", false) != 0))
            {
                try
                {
                    CertStrX509CU = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
                    if ((CertStrX509CU != null))
                    {
                        CertStrX509CU.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                        certcol_CU = CertStrX509CU.Certificates;
                        if ((certcol_CU != null && certcol_CU.Count > 0))
                        {
                            // Matches against the certificate thumbprint. Because validOnly is
                            // false, the certificate is returned even when it has expired.
                            certcol_CU = certcol_CU.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, CertificateHash, false);
                            if ((certcol_CU.Count == 1))
                            {
                                oCert = certcol_CU[0];
                                CertFound = true;
                            }
                        }
                    }
                }
                catch (Exception excep)
                {
                    ProjectData.SetProjectError(excep);
                    Exception ex = excep;
                    // Unlike CertBySerial, a failure while reading a store is logged with its
                    // message before being discarded.
                    MiteTiaHelper.WriteLog(("Problem finding certificate with hash in CU: " + CertificateHash + " error: " + ex.Message));
                    ProjectData.ClearProjectError();
                }
                // The machine store is consulted only when CurrentUser gave no single match.
                if ((CertFound == false))
                {
                    try
                    {
                        CertStrX509LM = new System.Security.Cryptography.X509Certificates.X509Store(System.Security.Cryptography.X509Certificates.StoreName.My, System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine);
                        if ((CertStrX509LM != null))
                        {
                            CertStrX509LM.Open(System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
                            certcol_LM = CertStrX509LM.Certificates;
                            if ((certcol_LM != null && certcol_LM.Count > 0))
                            {
                                certcol_LM = certcol_LM.Find(System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint, CertificateHash, false);
                                if ((certcol_LM.Count == 1))
                                {
                                    oCert = certcol_LM[0];
                                    CertFound = true;
                                }
                            }
                        }
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception ex1 = excep;
                        MiteTiaHelper.WriteLog(("Problem finding certificate with hash in LM: " + CertificateHash + " error: " + ex1.Message));
                        ProjectData.ClearProjectError();
                    }
                }
            }
            try
            {
                // The provider fallback runs only when no certificate was found and a provider
                // name was given. FindUserToken passes an empty name, so its lookups never reach
                // this branch; DecryptUserToken passes the provider stored in the token.
                if ((oCert == null && ProviderName != null && Operators.CompareString(ProviderName, "", false) != 0))
                {
                     System.Security.Cryptography.RSACryptoServiceProvider DefRSA = null;
                     System.Security.Cryptography.CspParameters csppass = null;
                    try
                    {
                        MiteTiaHelper.WriteLog(("Trying to get default key for provider: " + ProviderName));
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception excep1 = excep;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        // GetDefaultKey fills DefRSA and csppass by reference; csppass is not used
                        // again in this method. An exception leaves DefRSA null, and the method
                        // writes the no-default log line.
                        NativeCrypto.GetDefaultKey(ProviderName, ref DefRSA, ref csppass);
                    }
                    catch (Exception excep2)
                    {
                        ProjectData.SetProjectError(excep2);
                        Exception ex2 = excep2;
                        ProjectData.ClearProjectError();
                    }

                    if ((DefRSA != null))
                    {
                        // The provider is handed out before its container name is read. If reading
                        // CspKeyContainerInfo throws, the caller still gets the provider, and
                        // UniqeContainerNameOut keeps whatever value it came in with.
                        RSACryptoServiceProviderOut = DefRSA;
                        try
                        {
                            UniqeContainerNameOut = DefRSA.CspKeyContainerInfo.UniqueKeyContainerName;
                        }
                        catch (Exception excep3)
                        {
                            ProjectData.SetProjectError(excep3);
                            Exception ex3 = excep3;
                            ProjectData.ClearProjectError();
                        }
                        // This log call sits outside the inner try, so a WriteLog failure here is
                        // caught by the outer handler.
                        MiteTiaHelper.WriteLog(("Found a Unique Container Name: "+ UniqeContainerNameOut));
                    }
                    else
                    {
                        try
                        {
                            MiteTiaHelper.WriteLog(("No default for provider: " + ProviderName));
                        }
                        catch (Exception excep4)
                        {
                            ProjectData.SetProjectError(excep4);
                            Exception ex4 = excep4;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception excep5)
            {
                ProjectData.SetProjectError(excep5);
                Exception ex5 = excep5;
                ProjectData.ClearProjectError();
            }
            try
            {
                // The result log depends only on the certificate. On the provider path it reports
                // "not found" even though a key was handed out.
                if ((oCert != null))
                {
                    MiteTiaHelper.WriteLog(("Found certificate for hash: " + CertificateHash));
                }
                else
                {
                    MiteTiaHelper.WriteLog(("Did not find certificate for hash: " + CertificateHash));
                }
            }
            catch (Exception excep6)
            {
                ProjectData.SetProjectError(excep6);
                Exception ex6 = excep6;
                ProjectData.ClearProjectError();
            }
            return oCert;
        }
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static string EncryptUserToken(ref string Username,ref string UserPass,ref System.Security.Cryptography.RSACryptoServiceProvider RSA_Provider,ref System.Security.Cryptography.X509Certificates.X509Certificate2 eCert,  string Domain = ".", string secret = "", string lasttoken = "")
        {
            // Stays "" unless every step up to serialisation succeeds, so callers can treat an
            // empty result as failure.
            string Usertoken = "";
            if (Domain == null)
            {
                Domain = ".";
            }

            // A blank Domain becomes ".", the same rule DecryptUserToken applies. The lookup keys
            // built on both sides therefore agree for local accounts.
            if ((Operators.CompareString(Domain.Trim(), "", false) == 0))
            {
                Domain = ".";
            }
            Domain = Domain.Trim().ToLower();
            // Username is lower-cased before any guarded block, so it must be non-null on entry.
            // Because it is passed by reference, the lowered and trimmed form is written back to
            // the caller's variable.
            Username = Username.ToLower().Trim();
            try
            {
                // Both the key provider and the certificate are required. If either is null,
                // nothing is built and "" is returned.
                if ((RSA_Provider != null & eCert != null))
                {
                     System.Collections.Generic.Dictionary<string, object> StoredTokens = new  System.Collections.Generic.Dictionary<string, object>();
                     System.Collections.Generic.Dictionary<string, object> oCredentials1 = new System.Collections.Generic.Dictionary<string, object>();
                     System.Collections.Generic.Dictionary<string, string> oCredentials = new System.Collections.Generic.Dictionary<string, string>();
                    string thumbprint = "";
                    string provider = null;
                    System.Security.Cryptography.RSA eCert_Pubkey = null;
                    string username2 = "";
                    string hwcontainer = "";
                    // A null lasttoken starts from an empty map. Text that is not a JSON object
                    // also starts from an empty map, so the new token then holds only this user.
                    if (lasttoken != null)
                    {
                        if ((Operators.CompareString(lasttoken, "", false) != 0))
                        {
                            try
                            {
                                StoredTokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(lasttoken);
                            }
                            catch (Exception excep)
                            {
                                ProjectData.SetProjectError(excep);
                                Exception ex = excep;
                                StoredTokens = new System.Collections.Generic.Dictionary<string, object>();
                                ProjectData.ClearProjectError();
                            }
                        }
                        if ((StoredTokens != null))
                        {
                            try
                            {
                                if ((StoredTokens.ContainsKey("user")))
                                {
                                    // Json.NET returns the user map as a JObject; serialising it
                                    // and reading it back turns it into a Dictionary<string,
                                    // object> that can be edited. If the value is not a JSON
                                    // object, the exception leaves oCredentials1 as the empty
                                    // dictionary created above, and users carried in lasttoken are
                                    // dropped.
                                    oCredentials1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject( RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(StoredTokens["user"]))));
                                    if ((oCredentials1 != null && oCredentials1.Count > 0))
                                    {
                                        if ((StoredTokens.ContainsKey("user")))
                                        {
                                            StoredTokens.Remove("user");
                                        }
                                        StoredTokens.Add("user", oCredentials1);
                                    }
                                }
                            }
                            catch (Exception excep)
                            {
                                ProjectData.SetProjectError(excep);
                                Exception ex1 = excep;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                    try
                    {
                        // GetRSAPublicKey returns null for a certificate without an RSA key.
                        // eCert_Pubkey then stays null, the Encrypt call below throws inside its
                        // own try, and the method returns "".
                        thumbprint = eCert.Thumbprint;
                        eCert_Pubkey = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPublicKey(eCert);
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception ex2 = excep;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        // The stored provider and container come from RSA_Provider, not from
                        // eCert. FindUserToken and findUserbyCard later compare them against a
                        // provider's default key, so they should describe the key pair behind
                        // eCert's public key.
                        provider = RSA_Provider.CspKeyContainerInfo.ProviderName;
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception ox3 = excep;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        // A failure here leaves hwcontainer empty, and the null check below covers
                        // a provider that reports no name. The token then stores an empty
                        // container, which the reader-based pass of FindUserToken skips.
                        hwcontainer = RSA_Provider.CspKeyContainerInfo.UniqueKeyContainerName;
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception ox4 = excep;
                        ProjectData.ClearProjectError();
                    }

                    if (UserPass == null)
                    {
                        UserPass = "";
                    }

                    if (Domain == null)
                    {
                        Domain = "";
                    }
                    if (hwcontainer == null)
                    {
                        hwcontainer = "";
                    }
                    // An empty password builds nothing and the method returns ""; the steps above
                    // only gathered values.
                    if ((Operators.CompareString(UserPass, "", false) != 0))
                    {
                        if ((Operators.CompareString(Domain, "", false) != 0))
                        {
                            // Domain was forced to "." above when blank, so this entry is always
                            // written, for example "." for a local account.
                            oCredentials.Add("domain", Domain.Trim());
                        }

                        if (Username == null)
                        {
                            Username = "";
                        }

                        oCredentials.Add("username", Username.Trim());
                        // Dictionary.Add throws on a duplicate key, so each key is removed first.
                        // This also replaces the values carried over from lasttoken.
                        if ((StoredTokens.ContainsKey("hash")))
                        {
                            StoredTokens.Remove("hash");
                        }
                        if ((StoredTokens.ContainsKey("provider")))
                        {
                            StoredTokens.Remove("provider");
                        }
                        if ((StoredTokens.ContainsKey("container")))
                        {
                            StoredTokens.Remove("container");
                        }
                        StoredTokens.Add("hash", thumbprint);
                        // provider is still null when reading CspKeyContainerInfo failed; Json.NET
                        // then writes null for it.
                        StoredTokens.Add("provider", provider);
                        StoredTokens.Add("container", hwcontainer);
                        // This is the user entry's key. For example, Domain " CORP " and Username
                        // "Alice" give "corp\alice", and a blank domain gives ".\alice".
                        // DecryptUserToken and FindUserToken build the same form to look the entry
                        // up.
                        username2 = Domain.ToLower().Trim() + "\\" + Username.ToLower().Trim();
                        string plainstr = UserPass;
                        string OTPsecret;
                        // A non-blank secret is reduced by GenerateMD5_HEX and appended after the
                        // separator. DecryptUserToken splits on the same separator and returns the
                        // second part as Secret, so the caller gets back the GenerateMD5_HEX
                        // value, not the original secret.
                        if (secret != null && Operators.CompareString(secret.Trim(), "", false) != 0)
                        {
                            OTPsecret = PlainHelper.GenerateMD5_HEX(secret);
                            plainstr = plainstr + "@@@|@@@" + OTPsecret;
                        }
                        // UTF-16 uses two bytes per character. PKCS#1 v1.5 encryption accepts at
                        // most the key size in bytes minus 11, for example 245 bytes, or 122
                        // characters, with a 2048-bit key. A longer plaintext makes Encrypt throw,
                        // enc stays empty, and "" is returned.
                        byte[] plainarr = System.Text.Encoding.Unicode.GetBytes(plainstr);
                        byte[] enc = new byte[0];
                        try
                        {
                            enc = eCert_Pubkey.Encrypt(plainarr, System.Security.Cryptography.RSAEncryptionPadding.Pkcs1);
                        }
                        catch (Exception excep)
                        {
                            ProjectData.SetProjectError(excep);
                            Exception ex4 = excep;
                            ProjectData.ClearProjectError();
                        }

                        // Only a non-empty ciphertext with a non-empty Base64 form produces a
                        // token; anything else falls through and returns "".
                        if ((enc != null))
                        {
                            if (enc.Count() > 0)
                            {
                                string encpass = Convert.ToBase64String(enc);
                                if ((encpass != null))
                                {
                                    if (encpass.Length > 0)
                                    {
                                        oCredentials.Add("pass", encpass);
                                        // An existing entry for the same user is replaced. Entries
                                        // for other users carried in from lasttoken stay, so one
                                        // token can hold several users that share the same hash,
                                        // provider and container.
                                        if ((oCredentials1.ContainsKey(username2)))
                                        {
                                            oCredentials1.Remove(username2);
                                        }

                                        oCredentials1.Add(username2, oCredentials);
                                        if ((StoredTokens.ContainsKey("user")))
                                        {
                                            StoredTokens.Remove("user");
                                        }
                                        StoredTokens.Add("user", oCredentials1);
                                        Usertoken = JsonConvert.SerializeObject(StoredTokens);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception ex5 = excep;
                ProjectData.ClearProjectError();
            }
            return Usertoken;
        }
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static string FindUserToken(ref string Username, [Optional][DefaultParameterValue("")] ref string Domain)
        {
            string result = "";
            string UserPass = "";
            string CredFolder = "";
            if (Username == null)
            {
                Username = "";
            }

            if (Domain == null)
            {
                Domain = "";
            }
            MiteTiaHelper.WriteLog(("Entering FindUserToken for user: " + Username + " in domain: " + Domain));

            if (Username == null)
            {
                Username = "";
            }

            if (Domain == null)
            {
                Domain = "";
            }
            CredFolder = PlainHelper.MiteTiaDataFolder;
            if ((Operators.CompareString(Username.ToLower().Trim(), "", false) != 0))
            {
                // This is the lookup key: Domain "Corp" and Username " Alice" give "corp\alice".
                // An empty Domain gives "\alice", which differs from the ".\alice" key
                // EncryptUserToken writes for a blank domain.
                UserPass = Domain.ToLower().Trim() + "\\" + Username.ToLower().Trim();
            }

            if (CredFolder == null)
            {
                CredFolder = "";
            }
            // Nothing is searched without both a data folder and a user key; the method then only
            // logs and returns "".
            if ((Operators.CompareString(CredFolder, "", false) != 0 & Operators.CompareString(UserPass, "", false) != 0))
            {
                // A trailing separator is added before and after the subfolder name, so a folder X
                // becomes X\CodeBX509Credentials\ whether or not X already ended in a backslash.
                if ((Operators.CompareString(CredFolder, "", false) != 0 && !CredFolder.EndsWith("\\")))
                {
                    CredFolder += "\\";
                }

                CredFolder += "CodeBX509Credentials";
                try
                {
                    if (Directory.Exists(CredFolder) == false)
                    {
                        // If creating the folder fails, the exception is dropped here, and the
                        // GetFiles call below, which has no guard, throws to the caller.
                        Directory.CreateDirectory(CredFolder);
                    }
                }
                catch (Exception exOuter)
                {
                    ProjectData.SetProjectError(exOuter);
                    Exception ex = exOuter;
                    ProjectData.ClearProjectError();
                }
                if ((Operators.CompareString(CredFolder, "", false) != 0 && !CredFolder.EndsWith("\\")))
                {
                    CredFolder += "\\";
                }
                DirectoryInfo oDir = new DirectoryInfo(CredFolder);
                if ((oDir != null))
                {
                     // Files are read in the order GetFiles returns, which the file system
                     // decides. The first acceptable file wins, so when several files qualify, the
                     // choice depends on that order.
                     System.IO.FileInfo[] fi = oDir.GetFiles("*.json");
                    if ((fi != null))
                    {
                        if ((fi.Length > 0))
                        {
                            System.IO.FileInfo[] loopArray = fi;
                            for (int z = 0; z < loopArray.Length; z++)
                            {
                                System.IO.FileInfo finfo = loopArray[z];
                                string curpluschars = "";
                                try
                                {
                                    // A file that cannot be read leaves the text empty and is
                                    // skipped.
                                    curpluschars = File.ReadAllText(finfo.FullName);
                                }
                                catch (Exception excep1)
                                {
                                    ProjectData.SetProjectError(excep1);
                                    Exception excep = excep1;
                                    ProjectData.ClearProjectError();
                                }

                                if ((curpluschars != null))
                                {
                                    if ((Operators.CompareString(curpluschars, "", false) != 0))
                                    {
                                         System.Collections.Generic.Dictionary<string, object> StrTokens = null;
                                        try
                                        {
                                            // Text that is not a JSON object leaves StrTokens
                                            // null, and the file is skipped.
                                            StrTokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(curpluschars);
                                        }
                                        catch (Exception excep1)
                                        {
                                            ProjectData.SetProjectError(excep1);
                                            Exception excep = excep1;
                                            ProjectData.ClearProjectError();
                                        }
                                        if ((StrTokens != null))
                                        {
                                            if ((StrTokens.Count > 0))
                                            {
                                                string hash = "";
                                                try
                                                {
                                                    // A missing hash key throws KeyNotFoundException,
                                                    // which leaves hash empty; such a file is passed
                                                    // over by the hash check further down.
                                                    hash = Conversions.ToString(StrTokens["hash"]);
                                                }
                                                catch (Exception excep1)
                                                {
                                                    ProjectData.SetProjectError(excep1);
                                                    Exception excep = excep1;
                                                    ProjectData.ClearProjectError();
                                                }
                                                string prov = "";
                                                try
                                                {
                                                    prov = Conversions.ToString(StrTokens["provider"]);
                                                }
                                                catch (Exception excep1)
                                                {
                                                    ProjectData.SetProjectError(excep1);
                                                    Exception excep = excep1;
                                                    ProjectData.ClearProjectError();
                                                }
                                                if (hash == null)
                                                {
                                                    hash = "";
                                                }

                                                if (prov == null)
                                                {
                                                    prov = "";
                                                }
                                                if ((StrTokens.ContainsKey("user")))
                                                {

                                                    object oUser_1 = null;
                                                    try
                                                    {
                                                        // The user map is round-tripped through JSON text to
                                                        // turn the JObject into a Dictionary<string,
                                                        // object>. A failure at any step leaves
                                                        // oCredentials1 null, and the file is skipped.
                                                        oUser_1 = RuntimeHelpers.GetObjectValue(StrTokens["user"]);
                                                    }
                                                    catch (Exception excep1)
                                                    {
                                                        ProjectData.SetProjectError(excep1);
                                                        Exception excep = excep1;
                                                        ProjectData.ClearProjectError();
                                                    }
                                                    string oUsers_1 = "";
                                                    try
                                                    {
                                                        oUsers_1 = JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(oUser_1));
                                                    }
                                                    catch (Exception excep1)
                                                    {
                                                        ProjectData.SetProjectError(excep1);
                                                        Exception excep = excep1;
                                                        ProjectData.ClearProjectError();
                                                    }
                                                     System.Collections.Generic.Dictionary<string, object> oCredentials1 = null;
                                                    try
                                                    {
                                                        oCredentials1 = JsonConvert.DeserializeObject <Dictionary<string, object>>(oUsers_1);
                                                    }
                                                    catch (Exception excep1)
                                                    {
                                                        ProjectData.SetProjectError(excep1);
                                                        Exception excep = excep1;
                                                        ProjectData.ClearProjectError();
                                                    }
                                                    if ((oCredentials1 != null))
                                                    {
                                                        if ((oCredentials1.Count > 0))
                                                        {
                                                            if (UserPass == null)
                                                            {
                                                                UserPass = "";
                                                            }
                                                            try
                                                            {
                                                                if ((Operators.CompareString(UserPass, "", false) == 0))
                                                                {
                                                                    UserPass = oCredentials1.Keys.ToArray()[0];
                                                                }
                                                            }
                                                            catch (Exception excep1)
                                                            {
                                                                ProjectData.SetProjectError(excep1);
                                                                Exception excep = excep1;
                                                                ProjectData.ClearProjectError();
                                                            }
                                                            if ((oCredentials1.ContainsKey(UserPass)))
                                                            {
                                                                object curobject_2 = null;
                                                                try
                                                                {
                                                                    curobject_2 = RuntimeHelpers.GetObjectValue(oCredentials1[UserPass]);
                                                                }
                                                                catch (Exception excep1)
                                                                {
                                                                    ProjectData.SetProjectError(excep1);
                                                                    Exception excep = excep1;
                                                                    ProjectData.ClearProjectError();
                                                                }
                                                                string curstr_2 = "";
                                                                try
                                                                {
                                                                    curstr_2 = JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(curobject_2));
                                                                }
                                                                catch (Exception excep1)
                                                                {
                                                                    ProjectData.SetProjectError(excep1);
                                                                    Exception excep = excep1;
                                                                    ProjectData.ClearProjectError();
                                                                }
                                                                 System.Collections.Generic.Dictionary<string, string> oCredentials2 = null;
                                                                try
                                                                {
                                                                    // If the entry does not deserialise as a string map,
                                                                    // oCredentials2 stays null and the file is skipped.
                                                                    oCredentials2 = JsonConvert.DeserializeObject<Dictionary<string, string>>(curstr_2);
                                                                }
                                                                catch (Exception excep1)
                                                                {
                                                                    ProjectData.SetProjectError(excep1);
                                                                    Exception excep = excep1;
                                                                    ProjectData.ClearProjectError();
                                                                }
                                                                if ((oCredentials2 != null))
                                                                {
                                                                    if ((oCredentials2.Count > 0 && Operators.CompareString(hash, "", false) != 0))
                                                                    {
                                                                         System.Security.Cryptography.X509Certificates.X509Certificate2 his_cert = null;
                                                                        try
                                                                        {
                                                                             string providername = "";
                                                                             System.Security.Cryptography.RSACryptoServiceProvider DefRSA = null;
                                                                             string uniqecontainer = "";
                                                                            // An empty provider name limits CertByHash to its
                                                                            // two store searches. The default-key fallback is
                                                                            // never taken in this pass, so only a certificate
                                                                            // present in a personal store can accept the file.
                                                                            his_cert = CertByHash(ref hash, ref providername, ref DefRSA, ref uniqecontainer);
                                                                        }
                                                                        catch (Exception excep1)
                                                                        {
                                                                            ProjectData.SetProjectError(excep1);
                                                                            Exception excep = excep1;
                                                                            ProjectData.ClearProjectError();
                                                                        }
                                                                        if ((his_cert != null))
                                                                        {
                                                                            if ((Operators.CompareString(his_cert.Thumbprint, "", false) != 0))
                                                                            {
                                                                                try
                                                                                {
                                                                                    // Having the private key is the only acceptance
                                                                                    // test; the certificate is not otherwise used here.
                                                                                    if ((his_cert.HasPrivateKey == true))
                                                                                    {
                                                                                        // result is assigned before the entry is read. If
                                                                                        // domain or username is missing, the indexer throws
                                                                                        // and the break is skipped, so later files can still
                                                                                        // replace result, and Domain may already have been
                                                                                        // overwritten.
                                                                                        result = curpluschars;
                                                                                        Domain = oCredentials2["domain"];
                                                                                        Username = oCredentials2["username"];
                                                                                        break;
                                                                                    }
                                                                                }
                                                                                catch (Exception excep1)
                                                                                {
                                                                                    ProjectData.SetProjectError(excep1);
                                                                                    Exception excep = excep1;
                                                                                    ProjectData.ClearProjectError();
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
                            if (result == null)
                            {
                                result = "";
                            }

                            // The reader-based pass runs only when the certificate pass accepted
                            // no file.
                            if ((Operators.CompareString(result, "", false) == 0))
                            {
                                string[] rlist = new string[0];
                                long rlistcount = 0;
                                try
                                {
                                    // An exception reading Reader_List leaves the empty array,
                                    // which keeps the second pass from running.
                                    rlist = MiniWinscard.Reader_List;
                                }
                                catch (Exception exOuter)
                                {
                                    ProjectData.SetProjectError(exOuter);
                                    Exception ex = exOuter;
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    // The reader count is taken only when the list is non-empty
                                    // and the VB Err object holds no error number. A zero count
                                    // skips the second pass.
                                    if ((rlist != null && rlist.Count() > 0 && Information.Err().Number == 0))
                                    {
                                        rlistcount = rlist.Length;
                                    }
                                }
                                catch (Exception exOuter)
                                {
                                    ProjectData.SetProjectError(exOuter);
                                    Exception ex = exOuter;
                                    ProjectData.ClearProjectError();
                                }
                                if ((rlistcount > 0))
                                {
                                    // The key is rebuilt the same way as before. Domain and
                                    // Username are unchanged at this point, because the first pass
                                    // changes them only together with setting result.
                                    UserPass = "";
                                    try
                                    {
                                        if ((Operators.CompareString(Username.ToLower().Trim(), "", false) != 0))
                                        {
                                            UserPass = Domain.ToLower().Trim() + "\\" + Username.ToLower().Trim();
                                        }
                                    }
                                    catch (Exception excep1)
                                    {
                                        ProjectData.SetProjectError(excep1);
                                        Exception excep = excep1;
                                        ProjectData.ClearProjectError();
                                    }
                                     System.Collections.Generic.Dictionary<string, string> usedProviders = new System.Collections.Generic.Dictionary<string, string>();
                                     System.IO.FileInfo[] loopArray1 = fi;
                                    for (int z = 0; z < loopArray1.Length; z++)
                                    {
                                        System.IO.FileInfo finfo = loopArray1[z];
                                        string curpluschars = "";
                                        try
                                        {
                                            curpluschars = File.ReadAllText(finfo.FullName);
                                        }
                                        catch (Exception excep1)
                                        {
                                            ProjectData.SetProjectError(excep1);
                                            Exception excep = excep1;
                                            ProjectData.ClearProjectError();
                                        }

                                        if ((curpluschars != null))
                                        {
                                            if ((Operators.CompareString(curpluschars, "", false) != 0))
                                            {
                                                 System.Collections.Generic.Dictionary<string, object> StrTokens = null;
                                                try
                                                {
                                                    StrTokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(curpluschars);
                                                }
                                                catch (Exception excep1)
                                                {
                                                    ProjectData.SetProjectError(excep1);
                                                    Exception excep = excep1;
                                                    ProjectData.ClearProjectError();
                                                }
                                                if ((StrTokens != null))
                                                {
                                                    if ((StrTokens.Count > 0))
                                                    {
                                                        try
                                                        {
                                                            Conversions.ToString(StrTokens["hash"]);
                                                        }
                                                        catch (Exception excep1)
                                                        {
                                                            ProjectData.SetProjectError(excep1);
                                                            Exception excep = excep1;
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        string curprov_1 = "";
                                                        try
                                                        {
                                                            curprov_1 = Conversions.ToString(StrTokens["provider"]);
                                                        }
                                                        catch (Exception excep1)
                                                        {
                                                            ProjectData.SetProjectError(excep1);
                                                            Exception excep = excep1;
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        string curcontainer_1 = "";
                                                        try
                                                        {
                                                            // A missing container key leaves the value empty,
                                                            // and the check below then skips the file.
                                                            curcontainer_1 = Conversions.ToString(StrTokens["container"]);
                                                        }
                                                        catch (Exception excep1)
                                                        {
                                                            ProjectData.SetProjectError(excep1);
                                                            Exception excep = excep1;
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        // A provider is queried for each file naming it. It is
                                                        // recorded in usedProviders only when its default key's
                                                        // container matches the file's container.
                                                        if ((curcontainer_1 != null && Operators.CompareString(curcontainer_1, "", false) != 0 && (usedProviders.ContainsKey(curprov_1) == false)))
                                                        {
                                                             System.Security.Cryptography.RSACryptoServiceProvider DefRSA1 = null;
                                                             System.Security.Cryptography.CspParameters csppass = null;
                                                            try
                                                            {
                                                                // The match ignores case and surrounding spaces. A
                                                                // default key whose container name is null compares
                                                                // as "", which never equals the non-empty file
                                                                // container.
                                                                NativeCrypto.GetDefaultKey(curprov_1, ref DefRSA1, ref csppass);
                                                                if ((DefRSA1 != null && Operators.CompareString((DefRSA1.CspKeyContainerInfo.UniqueKeyContainerName ?? "").Trim().ToLower(), curcontainer_1.Trim().ToLower(), false) == 0))
                                                                {
                                                                    usedProviders.Add(curprov_1, curcontainer_1);
                                                                }
                                                            }
                                                            catch (Exception excep1)
                                                            {
                                                                ProjectData.SetProjectError(excep1);
                                                                Exception excep = excep1;
                                                                ProjectData.ClearProjectError();
                                                            }
                                                            // Both the provider and the CspParameters from
                                                            // GetDefaultKey are needed to go on. When csppass is
                                                            // null, the file is not taken even if the containers
                                                            // matched.
                                                            if ((DefRSA1 != null & csppass != null))
                                                            {
                                                                string defc_1 = "";
                                                                try
                                                                {
                                                                    if ((DefRSA1.CspKeyContainerInfo.UniqueKeyContainerName != null))
                                                                    {
                                                                        defc_1 = DefRSA1.CspKeyContainerInfo.UniqueKeyContainerName;
                                                                    }

                                                                }
                                                                catch (Exception excep1)
                                                                {
                                                                    ProjectData.SetProjectError(excep1);
                                                                    Exception excep = excep1;
                                                                    ProjectData.ClearProjectError();
                                                                }
                                                                // The container comparison is repeated on a freshly
                                                                // read name. On a match, the file is taken whether
                                                                // or not it holds an entry for the requested user.
                                                                if ((Operators.CompareString(defc_1.Trim().ToLower(), curcontainer_1.Trim().ToLower(), false) == 0))
                                                                {
                                                                    if ((StrTokens.ContainsKey("user")))
                                                                    {

                                                                        object oUser_1 = null;
                                                                        try
                                                                        {
                                                                            oUser_1 = RuntimeHelpers.GetObjectValue(StrTokens["user"]);
                                                                        }
                                                                        catch (Exception excep1)
                                                                        {
                                                                            ProjectData.SetProjectError(excep1);
                                                                            Exception excep = excep1;
                                                                            ProjectData.ClearProjectError();
                                                                        }
                                                                        string oUsers_1 = "";
                                                                        try
                                                                        {
                                                                            oUsers_1 = JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(oUser_1));
                                                                        }
                                                                        catch (Exception excep1)
                                                                        {
                                                                            ProjectData.SetProjectError(excep1);
                                                                            Exception excep = excep1;
                                                                            ProjectData.ClearProjectError();
                                                                        }

                                                                        System.Collections.Generic.Dictionary<string, object> oCredentials1 = null;
                                                                        try
                                                                        {
                                                                            oCredentials1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(oUsers_1);
                                                                        }
                                                                        catch (Exception excep1)
                                                                        {
                                                                            ProjectData.SetProjectError(excep1);
                                                                            Exception excep = excep1;
                                                                            ProjectData.ClearProjectError();
                                                                        }
                                                                        if ((oCredentials1 != null))
                                                                        {
                                                                            if ((oCredentials1.Count > 0))
                                                                            {
                                                                                if (UserPass == null)
                                                                                {
                                                                                    UserPass = "";
                                                                                }
                                                                                try
                                                                                {
                                                                                    if ((Operators.CompareString(UserPass, "", false) == 0))
                                                                                    {
                                                                                        UserPass = oCredentials1.Keys.ToArray()[0];
                                                                                    }
                                                                                }
                                                                                catch (Exception excep1)
                                                                                {
                                                                                    ProjectData.SetProjectError(excep1);
                                                                                    Exception excep = excep1;
                                                                                    ProjectData.ClearProjectError();
                                                                                }
                                                                                try
                                                                                {
                                                                                    if ((oCredentials1.ContainsKey(UserPass)))
                                                                                    {
                                                                                        // When the token holds the requested key, Domain and
                                                                                        // Username are replaced by the stored values. A
                                                                                        // missing key or a failure leaves them as given, but
                                                                                        // the file is still returned below.
                                                                                        Dictionary<string, string> oCredentials2 = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(oCredentials1[UserPass]))));
                                                                                        Domain = oCredentials2["domain"];
                                                                                        Username = oCredentials2["username"];
                                                                                    }
                                                                                }
                                                                                catch (Exception excep1)
                                                                                {
                                                                                    ProjectData.SetProjectError(excep1);
                                                                                    Exception excep = excep1;
                                                                                    ProjectData.ClearProjectError();
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    // The file's whole text becomes the token, and the
                                                                    // scan ends at the first container match.
                                                                    result = curpluschars;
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
            if (result == null)
            {
                result = "";
            }

            // Only the outcome is logged, never the token text.
            if ((Operators.CompareString(result.Trim(), "", false) != 0))
            {
                MiteTiaHelper.WriteLog("Found UserToken");
            }
            else
            {
                MiteTiaHelper.WriteLog("Could not find UserToken");
            }
            // The VB Err object is reset, so no error number from the scan remains visible through
            // Err after return.
            Information.Err().Clear();
            return result;
        }
        /// <summary>
        /// Finds a token through the keys that providers named in the token files expose. For each
        /// *.json file it reads the provider name and calls GetDefaultKey once for each provider
        /// that yields a key. The returned string, lower-cased and trimmed, goes through
        /// GenerateMD5_HEX, and the file with that name plus ".json" in the same folder is loaded
        /// as the candidate token. The first candidate with a non-empty user map sets UserToken,
        /// Username and Domain and returns true; otherwise the result is false.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool findUserbyCard(ref string UserToken, ref string Username, ref string Domain)
        {
             bool result = false;
            // UserPass is the lookup key. It starts empty and is set only once a candidate token
            // is examined.
            string UserPass = "";
            string CredFolder = "";
            if (Username == null)
            {
                Username = "";
            }

            if (Domain == null)
            {
                Domain = "";
            }
            MiteTiaHelper.WriteLog("Entering findUserbyCard");

            // Unlike FindUserToken, this method does not wrap the folder creation, the read of the
            // candidate file or the split of the user key in try blocks. Their exceptions reach
            // the caller; DecryptUserToken calls this method inside its own try.
            CredFolder = PlainHelper.MiteTiaDataFolder;
            if ((Operators.CompareString(CredFolder, "", false) != 0 && !CredFolder.EndsWith("\\")))
            {
                CredFolder += "\\";
            }

            CredFolder += "CodeBX509Credentials";
            if (Directory.Exists(CredFolder) == false)
            {
                Directory.CreateDirectory(CredFolder);
            }
            if ((Operators.CompareString(CredFolder, "", false) != 0 && !CredFolder.EndsWith("\\")))
            {
                CredFolder += "\\";
            }

            DirectoryInfo oDir = new DirectoryInfo(CredFolder);
            if ((oDir != null))
            {
                 System.IO.FileInfo[] fi = oDir.GetFiles("*.json");
                if ((fi != null))
                {
                    if ((fi.Length > 0))
                    {
                         // Holds the providers whose GetDefaultKey call produced a key, so each of
                         // them is queried only once. A provider that produced no key is queried
                         // again for every file naming it.
                         System.Collections.Generic.Dictionary<string, string> usedProviders = new System.Collections.Generic.Dictionary<string, string>();
                         System.IO.FileInfo[] loopArray1 = fi;
                        for (int z = 0; z < loopArray1.Length; z++)
                        {
                             System.IO.FileInfo finfo = loopArray1[z];
                            string curpluschars = "";
                            try
                            {
                                curpluschars = File.ReadAllText(finfo.FullName);
                            }
                            catch (Exception excep1)
                            {
                                ProjectData.SetProjectError(excep1);
                                Exception excep = excep1;
                                ProjectData.ClearProjectError();
                            }

                            if ((curpluschars != null))
                            {
                                if ((Operators.CompareString(curpluschars, "", false) != 0))
                                {
                                    string curFileName = finfo.Name;
                                    string curFileExt = finfo.Extension;
                                    string curJsonCertFileClean_1 = Strings.Left(curFileName, Strings.Len(curFileName) - Strings.Len(curFileExt));
                                     System.Collections.Generic.Dictionary<string, object> StrTokens = null;
                                    try
                                    {
                                        StrTokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(curpluschars);
                                    }
                                    catch (Exception excep1)
                                    {
                                        ProjectData.SetProjectError(excep1);
                                        Exception excep = excep1;
                                        StrTokens = null;
                                        ProjectData.ClearProjectError();
                                    }

                                    if ((StrTokens != null))
                                    {
                                        if ((StrTokens.Count > 0))
                                        {
                                            // The scanned file only supplies a provider name; its
                                            // own user entries are not used.
                                            string curprov_1 ="";
                                            try
                                            {
                                                curprov_1 = Conversions.ToString(StrTokens["provider"]);
                                            }
                                            catch (Exception excep1)
                                            {
                                                ProjectData.SetProjectError(excep1);
                                                Exception excep = excep1;
                                                curprov_1 = "";
                                                ProjectData.ClearProjectError();
                                            }

                                            // Files without a provider, and providers already
                                            // handled, are skipped.
                                            if ((curprov_1 != null && Operators.CompareString(curprov_1, "", false) != 0 && (usedProviders.ContainsKey(curprov_1) == false)))
                                            {

                                                 System.Security.Cryptography.RSACryptoServiceProvider DefRSA1 = null;
                                                 System.Security.Cryptography.CspParameters csppass = null;
                                                string curuniqecontainer = "";
                                                string keyhash = "";
                                                try
                                                {
                                                    // Unlike the other callers, this one uses
                                                    // GetDefaultKey's string return value as well as the
                                                    // provider handed back by reference.
                                                    curuniqecontainer = NativeCrypto.GetDefaultKey(curprov_1, ref DefRSA1, ref csppass);
                                                    if ((DefRSA1 != null))
                                                    {
                                                        usedProviders.Add(curprov_1, curprov_1);
                                                    }
                                                    if ((curuniqecontainer != null && Operators.CompareString(curuniqecontainer, "", false) != 0))
                                                    {
                                                        // The token for a key is expected under the
                                                        // GenerateMD5_HEX of that string, lower-cased and
                                                        // trimmed, plus ".json". Normalising first means
                                                        // differences in case or spacing do not change the
                                                        // file name.
                                                        keyhash = PlainHelper.GenerateMD5_HEX(curuniqecontainer.ToLower().Trim());
                                                    }
                                                }
                                                catch (Exception excep1)
                                                {
                                                    ProjectData.SetProjectError(excep1);
                                                    Exception excep = excep1;
                                                    ProjectData.ClearProjectError();
                                                }
                                                if ((keyhash != null && Operators.CompareString(keyhash, "", false) != 0))
                                                {
                                                    // The candidate file is looked up in the same folder
                                                    // as the scanned file; if it does not exist, the
                                                    // scan moves on to the next file.
                                                    if ((File.Exists(finfo.DirectoryName + "\\" + keyhash + ".json") == true))
                                                    {
                                                        string srccontent = File.ReadAllText(finfo.DirectoryName + "\\" + keyhash + ".json");
                                                        if ((Operators.CompareString(srccontent, "", false) != 0))
                                                        {
                                                            try
                                                            {
                                                                StrTokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(srccontent);
                                                            }
                                                            catch (Exception excep1)
                                                            {
                                                                ProjectData.SetProjectError(excep1);
                                                                Exception excep = excep1;
                                                                StrTokens = null;
                                                                ProjectData.ClearProjectError();
                                                            }

                                                            // A candidate that is empty or not a JSON object is
                                                            // passed over, and the scan continues. From here on,
                                                            // StrTokens describes the candidate file.
                                                            if ((StrTokens != null && StrTokens.Count > 0))
                                                            {
                                                                curpluschars = srccontent;
                                                                try
                                                                {
                                                                    curprov_1 = Conversions.ToString(StrTokens["provider"]);
                                                                }
                                                                catch (Exception excep1)
                                                                {
                                                                    ProjectData.SetProjectError(excep1);
                                                                    Exception excep = excep1;
                                                                    curprov_1 = "";
                                                                    ProjectData.ClearProjectError();
                                                                }
                                                                if ((StrTokens.ContainsKey("user")))
                                                                {
                                                                    // UserToken is set before an entry is chosen, so a
                                                                    // candidate whose user map is empty still changes
                                                                    // UserToken while the scan goes on.
                                                                    UserToken = srccontent;

                                                                    Dictionary<string, object> oCredentials1 = JsonConvert.DeserializeObject<Dictionary<string,object>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(StrTokens["user"]))));
                                                                    if ((oCredentials1 != null))
                                                                    {
                                                                        if ((oCredentials1.Count > 0))
                                                                        {
                                                                            if ((Operators.CompareString(Username, "", false) != 0))
                                                                            {
                                                                                UserPass = Domain.ToLower().Trim() + "\\" + Username.ToLower().Trim();
                                                                            }
                                                                            if ((Operators.CompareString(UserPass, "", false) == 0))
                                                                            {
                                                                                UserPass = oCredentials1.Keys.ToArray()[0];
                                                                            }
                                                                            if ((oCredentials1.ContainsKey(UserPass) == false))
                                                                            {
                                                                                UserPass = oCredentials1.Keys.ToArray()[0];
                                                                            }
                                                                            // This holds whenever the map is non-empty, since
                                                                            // the fallback always picks an existing key.
                                                                            if ((oCredentials1.ContainsKey(UserPass)))
                                                                            {
                                                                                result = true;
                                                                                // The chosen key is split on the backslash, so
                                                                                // "corp\alice" gives Username "alice" and Domain
                                                                                // "corp". A key without a backslash makes index 1
                                                                                // throw, and that exception leaves the method.
                                                                                Username = Strings.Split(UserPass, "\\", -1, Microsoft.VisualBasic.CompareMethod.Binary)[1];
                                                                                Domain = Strings.Split(UserPass, "\\", -1, Microsoft.VisualBasic.CompareMethod.Binary)[0];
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
            // True only when a candidate token with a user entry was found; Username and Domain
            // then come from that entry's key.
            return result;
        }
        /// <summary>
        /// Recovers a password from a token made by EncryptUserToken. Missing inputs are filled
        /// first: with neither Username nor UserToken and at least one card reader, findUserbyCard
        /// supplies token, user and domain. A still-empty Username then comes from FindUserName,
        /// and a still-empty token from FindUserToken. The entry is read, CertByHash finds the
        /// certificate or the stored provider's default key, a non-blank CertPIN is applied, and
        /// pass is decrypted with PKCS#1 v1.5 and decoded as UTF-16. Returns the password or "";
        /// UserToken, Username, Domain and Secret are updated through their references.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static string DecryptUserToken(ref string UserToken, [Optional][DefaultParameterValue("")] ref string Username, [Optional][DefaultParameterValue(".")] ref string Domain, [Optional][DefaultParameterValue("")] ref string Secret, string CertPIN = "")
        {
             System.Collections.Generic.Dictionary<string, object> StoredTokens = null;
             System.Collections.Generic.Dictionary<string, object> oCredentials1 = null;
             System.Collections.Generic.Dictionary<string, string> oCredentials = null;
            string password = "";
            string hwcontainer = "";
            string username2 = "";
            if (Domain == null)
            {
                Domain = ".";
            }

            if ((Operators.CompareString(Domain.Trim(), "", false) == 0))
            {
                Domain = ".";
            }
            if (Username == null)
            {
                Username = "";
            }

            // Both values are normalised the way EncryptUserToken normalises them, blank domain
            // becoming ".", so the lookup key built later matches the stored one.
            Domain = Domain.Trim().ToLower();
            Username = Username.ToLower().Trim();
            try
            {
                // The caller's username and domain are logged before any lookup changes them.
                MiteTiaHelper.WriteLog(("Entering DecryptUserToken for username: " + Username + " and domain: " + Domain));
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception excep1 = excep;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (UserToken == null)
                {
                    UserToken = "";
                }

                if (Username == null)
                {
                    Username = "";
                }
                // The card path is taken only when both Username and UserToken are empty. It needs
                // at least one reader in Reader_List, and an exception reading the list leaves the
                // count at zero.
                if ((Operators.CompareString(Username, "", false) == 0 & Operators.CompareString(UserToken, "", false) == 0))
                {
                    string[] rlist = new string[0];
                    long rlistcount = 0;
                    try
                    {
                        rlist = MiniWinscard.Reader_List;
                        if ((rlist != null))
                        {
                            if ((rlist.Length > 0))
                            {
                                rlistcount = rlist.Length;
                            }
                        }
                    }
                    catch (Exception exOuter)
                    {
                        ProjectData.SetProjectError(exOuter);
                        Exception ex = exOuter;
                        ProjectData.ClearProjectError();
                    }
                    if ((rlistcount > 0))
                    {
                        string curUserToken = "";
                        string curUser = "";
                        string curdomain = "";
                        if ((findUserbyCard(ref curUserToken, ref curUser, ref curdomain) == true))
                        {
                            // The card result is used only when user and token are non-empty. An
                            // empty domain from findUserbyCard is copied as it is, giving a lookup
                            // key such as "\alice".
                            if ((curUser != null & curdomain != null & curUserToken != null))
                            {
                                if ((Operators.CompareString(curUser, "", false) != 0 & Operators.CompareString(curUserToken, "", false) != 0))
                                {
                                    Domain = curdomain;
                                    Username = curUser;
                                    UserToken = curUserToken;
                                }
                            }
                        }
                    }
                }

                if ((Operators.CompareString(Username, "", false) == 0))
                {
                    // FindUserName receives the token and Domain by reference. Its result is used
                    // only when it contains a backslash: "corp\alice" gives Username "alice" and
                    // Domain "corp", and a blank domain part becomes ".".
                    string vuser = FindUserName(ref UserToken, ref Domain);
                    if (vuser == null)
                    {
                        vuser = "";
                    }

                    if ((vuser.Contains("\\")))
                    {
                        Username = Strings.Split(vuser, "\\", -1, Microsoft.VisualBasic.CompareMethod.Binary)[1];
                        Domain = Strings.Split(vuser, "\\", -1, Microsoft.VisualBasic.CompareMethod.Binary)[0];
                        if ((Domain == null))
                        {
                            Domain = ".";
                        }
                        if ((Operators.CompareString(Domain.Trim(), "", false) == 0))
                        {
                            Domain = ".";
                        }
                    }
                }
                // A known user without a token triggers the file search. FindUserToken may also
                // replace Domain and Username with the values stored in the chosen file.
                if ((Operators.CompareString(UserToken, "", false) == 0 & Operators.CompareString(Username, "", false) != 0))
                {
                    UserToken = FindUserToken(ref Username, ref Domain);
                    if (UserToken == null)
                    {
                        UserToken = "";
                    }
                }
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception excep3 = excep;
                ProjectData.ClearProjectError();
            }

            try
            {
                // These checks only log. An empty token skips the decryption block below, and the
                // method returns "".
                if ((UserToken == null))
                {
                    try
                    {
                        MiteTiaHelper.WriteLog("UserToken is emtpy");
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception excep1 = excep;
                        ProjectData.ClearProjectError();
                    }
                }
                if ((UserToken != null))
                {
                    if ((Operators.CompareString(UserToken.Trim(), "", false) == 0))
                    {
                        try
                        {
                            MiteTiaHelper.WriteLog("UserToken is emtpy");
                        }
                        catch (Exception excep)
                        {
                            ProjectData.SetProjectError(excep);
                            Exception excep1 = excep;
                            ProjectData.ClearProjectError();
                        }
                    }
                    if ((Operators.CompareString(UserToken, "", false) != 0))
                    {
                        try
                        {
                            // Text that is not a JSON object leaves StoredTokens null, and nothing
                            // is decrypted.
                            StoredTokens = JsonConvert.DeserializeObject<Dictionary<string, object>>(UserToken);
                        }
                        catch (Exception excep)
                        {
                            ProjectData.SetProjectError(excep);
                            Exception excep2 = excep;
                            ProjectData.ClearProjectError();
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
                            // This is the default lookup key: Domain "." and Username "alice" give
                            // ".\alice", the key EncryptUserToken writes when no domain was given.
                            username2 = Domain.ToLower().Trim() + "\\" + Username.ToLower().Trim();
                        }
                        catch (Exception excep)
                        {
                            ProjectData.SetProjectError(excep);
                            Exception ex = excep;
                            ProjectData.ClearProjectError();
                        }
                        if ((StoredTokens != null))
                        {
                            if ((StoredTokens.Count > 0))
                            {
                                try
                                {
                                    if ((StoredTokens.ContainsKey("user")))
                                    {
                                        // The user map is round-tripped through JSON to become an
                                        // editable dictionary, then put back under "user" for the
                                        // reads that follow.
                                        oCredentials1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(StoredTokens["user"]))));
                                        if ((oCredentials1 != null))
                                        {
                                            if ((oCredentials1.Count > 0))
                                            {
                                                if ((StoredTokens.ContainsKey("user")))
                                                {
                                                    StoredTokens.Remove("user");
                                                }

                                                StoredTokens.Add("user", oCredentials1);
                                                // A token with a single user entry uses that entry
                                                // whatever name was requested. For example, asking
                                                // for "alice" against a token holding only
                                                // "corp\bob" decrypts bob's password, and on success
                                                // Username and Domain become bob's.
                                                if ((oCredentials1.Count == 1))
                                                {
                                                    string c_username = oCredentials1.Keys.ToArray()[0];
                                                    if ((c_username != null))
                                                    {
                                                        if ((Operators.CompareString(c_username, "", false) != 0))
                                                        {
                                                            username2 = c_username;
                                                        }
                                                    }
                                                }
                                                // With several entries and no exact key,
                                                // oCredentials stays null and pass stays empty, so
                                                // nothing is decrypted.
                                                if ((oCredentials1.ContainsKey(username2) == true))
                                                {
                                                    try
                                                    {
                                                        oCredentials = JsonConvert.DeserializeObject<Dictionary<string, string>>(JsonConvert.SerializeObject(RuntimeHelpers.GetObjectValue(RuntimeHelpers.GetObjectValue(oCredentials1[username2]))));
                                                    }
                                                    catch (Exception excep)
                                                    {
                                                        ProjectData.SetProjectError(excep);
                                                        Exception excep3 = excep;
                                                        ProjectData.ClearProjectError();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception excep)
                                {
                                    ProjectData.SetProjectError(excep);
                                    Exception excep4 = excep;
                                    ProjectData.ClearProjectError();
                                }
                                string thumbprint = "";
                                string encpass = "";
                                byte[] encpass_1 = new byte[0];
                                string domain_3 = "";
                                string username_3 = "";
                                string provider = "";
                                try
                                {
                                    // A missing key throws KeyNotFoundException, which leaves the
                                    // value empty. An empty thumbprint makes CertByHash skip both
                                    // stores and rely only on the provider fallback.
                                    thumbprint = Conversions.ToString(StoredTokens["hash"]);
                                }
                                catch (Exception excep)
                                {
                                    ProjectData.SetProjectError(excep);
                                    Exception ex1 = excep;
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    provider = Conversions.ToString(StoredTokens["provider"]);
                                }
                                catch (Exception excep)
                                {
                                    ProjectData.SetProjectError(excep);
                                    Exception ex2 = excep;
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    Conversions.ToString(StoredTokens["container"]);
                                }
                                catch (Exception excep)
                                {
                                    ProjectData.SetProjectError(excep);
                                    Exception ex3 = excep;
                                    ProjectData.ClearProjectError();
                                }
                                if ((oCredentials != null))
                                {
                                    if ((oCredentials.Count > 0))
                                    {
                                        try
                                        {
                                            // The stored domain and username replace the caller's
                                            // values only after a successful decryption, further
                                            // down.
                                            domain_3 = oCredentials["domain"];
                                        }
                                        catch (Exception excep)
                                        {
                                            ProjectData.SetProjectError(excep);
                                            Exception excep5 = excep;
                                            ProjectData.ClearProjectError();
                                        }
                                        try
                                        {
                                            username_3 = oCredentials["username"];
                                        }
                                        catch (Exception excep)
                                        {
                                            ProjectData.SetProjectError(excep);
                                            Exception excep6 = excep;
                                            ProjectData.ClearProjectError();
                                        }
                                        try
                                        {
                                            encpass = oCredentials["pass"];
                                        }
                                        catch (Exception excep)
                                        {
                                            ProjectData.SetProjectError(excep);
                                            Exception excep7 = excep;
                                            ProjectData.ClearProjectError();
                                        }
                                    }
                                }
                                if ((encpass != null && Operators.CompareString(encpass, "", false) != 0))
                                {
                                    try
                                    {
                                        // Malformed Base64 throws and leaves encpass_1 as the
                                        // empty array it started as, so the length check below
                                        // logs and skips decryption.
                                        encpass_1 = Convert.FromBase64String(encpass);
                                    }
                                    catch (Exception excep)
                                    {
                                        ProjectData.SetProjectError(excep);
                                        Exception excep8 = excep;
                                        ProjectData.ClearProjectError();
                                    }
                                    if ((encpass_1 == null))
                                    {
                                        try
                                        {
                                            MiteTiaHelper.WriteLog("Could not find encpass");
                                        }
                                        catch (Exception excep)
                                        {
                                            ProjectData.SetProjectError(excep);
                                            Exception excep9 = excep;
                                            ProjectData.ClearProjectError();
                                        }
                                    }
                                    if ((encpass_1 != null))
                                    {
                                        if ((encpass_1.Length < 1))
                                        {
                                            try
                                            {
                                                MiteTiaHelper.WriteLog("Could not find encpass");
                                            }
                                            catch (Exception excep)
                                            {
                                                ProjectData.SetProjectError(excep);
                                                Exception excep10 = excep;
                                                ProjectData.ClearProjectError();
                                            }
                                        }
                                        if ((encpass_1.Length > 0))
                                        {
                                             System.Security.Cryptography.X509Certificates.X509Certificate2 UseCertificate = null;
                                             System.Security.Cryptography.RSACryptoServiceProvider DecProvider = null;
                                             string uniquecontainername = "";
                                            try
                                            {
                                                 // The token's provider turns on CertByHash's
                                                 // default-key fallback. When a store certificate is
                                                 // found, DecProvider is still null here and is
                                                 // filled later by UniqueContainerName. When only the
                                                 // fallback succeeds, DecProvider and
                                                 // uniquecontainername come from the default key, and
                                                 // UseCertificate stays null.
                                                 UseCertificate = CertByHash(ref thumbprint, ref provider, ref DecProvider, ref uniquecontainername);
                                            }
                                            catch (Exception excep)
                                            {
                                                ProjectData.SetProjectError(excep);
                                                Exception excep11 = excep;
                                                ProjectData.ClearProjectError();
                                            }
                                            if ((UseCertificate == null & DecProvider == null))
                                            {
                                                try
                                                {
                                                    MiteTiaHelper.WriteLog(("Could not find cert with hash: " + thumbprint));
                                                }
                                                catch (Exception excep)
                                                {
                                                    ProjectData.SetProjectError(excep);
                                                    Exception excep12 = excep;
                                                    ProjectData.ClearProjectError();
                                                }
                                            }
                                            if ((UseCertificate != null | DecProvider != null))
                                            {
                                                // A non-blank PIN is passed to SetPinForPrivateKey
                                                // together with the certificate and the provider,
                                                // both by reference, before the key is used. A
                                                // failure there is dropped, and decryption is still
                                                // attempted.
                                                if ((CertPIN != null & (UseCertificate != null | DecProvider != null) && Operators.CompareString(CertPIN.Trim(), "", false) != 0))
                                                {
                                                    try
                                                    {
                                                         string pinstr = CertPIN;
                                                         string CertPIN2 = "";
                                                        NativeCrypto.SetPinForPrivateKey(ref UseCertificate, pinstr, ref DecProvider, ref CertPIN2);
                                                    }
                                                    catch (Exception exOuter)
                                                    {
                                                        ProjectData.SetProjectError(exOuter);
                                                        Exception ex4 = exOuter;
                                                        ProjectData.ClearProjectError();
                                                    }
                                                }
                                                // A container name obtained from the fallback is
                                                // used as it is; otherwise it is read from the
                                                // certificate below.
                                                if ((uniquecontainername != null && Operators.CompareString(uniquecontainername, "", false) != 0))
                                                {
                                                    hwcontainer = uniquecontainername;
                                                }
                                                try
                                                {
                                                    if ((hwcontainer == null))
                                                    {
                                                        hwcontainer = "";
                                                    }
                                                    if ((Operators.CompareString(hwcontainer, "", false) == 0))
                                                    {
                                                        // Besides returning the container name,
                                                        // UniqueContainerName sets DecProvider to the
                                                        // certificate's RSA key on its RSA path. This is how
                                                        // a store certificate gets a provider to decrypt
                                                        // with. A DSA key leaves DecProvider null, and
                                                        // decryption is skipped.
                                                        hwcontainer = UniqueContainerName(ref UseCertificate, ref DecProvider);
                                                    }

                                                }
                                                catch (Exception excep)
                                                {
                                                    ProjectData.SetProjectError(excep);
                                                    Exception excep13 = excep;
                                                    ProjectData.ClearProjectError();
                                                }
                                                if ((hwcontainer == null))
                                                {
                                                    try
                                                    {
                                                        MiteTiaHelper.WriteLog(("Could not find unique container name for certificate: " + thumbprint));
                                                    }
                                                    catch (Exception excep)
                                                    {
                                                        ProjectData.SetProjectError(excep);
                                                        Exception excep14 = excep;
                                                        ProjectData.ClearProjectError();
                                                    }
                                                }
                                                // Decryption needs both a provider and a non-empty
                                                // container name. The name serves only as this gate,
                                                // since Decrypt uses DecProvider alone.
                                                if ((hwcontainer != null & DecProvider != null))
                                                {
                                                    if ((Operators.CompareString(hwcontainer.Trim(), "", false) == 0))
                                                    {
                                                        try
                                                        {
                                                            MiteTiaHelper.WriteLog(("Could not find unique container name for certificate: " + thumbprint));
                                                        }
                                                        catch (Exception excep)
                                                        {
                                                            ProjectData.SetProjectError(excep);
                                                            Exception excep15 = excep;
                                                            ProjectData.ClearProjectError();
                                                        }
                                                    }
                                                    if ((Operators.CompareString(hwcontainer, "", false) != 0))
                                                    {
                                                        byte[] plainarr_1 = new byte[0];
                                                        try
                                                        {
                                                            // false selects PKCS#1 v1.5 padding, matching the
                                                            // Pkcs1 padding EncryptUserToken uses. The key must
                                                            // be the private half of the public key the token
                                                            // was encrypted with; otherwise Decrypt throws and
                                                            // its message is logged.
                                                            plainarr_1 = DecProvider.Decrypt(encpass_1, false);
                                                        }
                                                        catch (Exception excep)
                                                        {
                                                            ProjectData.SetProjectError(excep);
                                                            Exception excep_1 = excep;
                                                            string err = excep_1.Message;
                                                            if ((err != null))
                                                            {
                                                                try
                                                                {
                                                                    MiteTiaHelper.WriteLog(("Decrypt returned error: " + err));
                                                                }
                                                                catch (Exception exLog)
                                                                {
                                                                    ProjectData.SetProjectError(exLog);
                                                                    Exception excepLog = exLog;
                                                                    ProjectData.ClearProjectError();
                                                                }
                                                            }
                                                            ProjectData.ClearProjectError();
                                                        }
                                                        if ((plainarr_1 != null && plainarr_1.Length > 0))
                                                        {
                                                            string plainstr_1 = "";
                                                            try
                                                            {
                                                                // Decoded as UTF-16, the encoding EncryptUserToken
                                                                // used.
                                                                plainstr_1 = System.Text.Encoding.Unicode.GetString(plainarr_1);
                                                            }
                                                            catch (Exception excep)
                                                            {
                                                                ProjectData.SetProjectError(excep);
                                                                Exception excep16 = excep;
                                                                ProjectData.ClearProjectError();
                                                            }
                                                            if ((plainstr_1 != null && Operators.CompareString(plainstr_1, "", false) != 0))
                                                            {
                                                                if ((plainstr_1.Contains("@@@|@@@")))
                                                                {
                                                                    // The plaintext is split at the separator, so
                                                                    // "pw@@@|@@@h" yields Secret "h" and password "pw".
                                                                    // Without a separator, Secret keeps the value the
                                                                    // caller passed in.
                                                                    Secret = Strings.Split(plainstr_1, "@@@|@@@", -1, Microsoft.VisualBasic.CompareMethod.Binary)[1];
                                                                    plainstr_1 = Strings.Split(plainstr_1, "@@@|@@@", -1, Microsoft.VisualBasic.CompareMethod.Binary)[0];
                                                                }
                                                                password = plainstr_1;
                                                                if ((username_3 == null))
                                                                {
                                                                    username_3 = "";
                                                                }
                                                                if ((Operators.CompareString(username_3, "", false) != 0))
                                                                {
                                                                    // The stored username and domain replace the
                                                                    // caller's values only when they are non-empty; the
                                                                    // log line below shows the values that now apply.
                                                                    Username = username_3;
                                                                }
                                                                if ((domain_3 == null))
                                                                {
                                                                    domain_3 = "";
                                                                }
                                                                if ((Operators.CompareString(domain_3, "", false) != 0))
                                                                {
                                                                    Domain = domain_3;
                                                                }
                                                                try
                                                                {
                                                                    MiteTiaHelper.WriteLog(("Found password for user: " + Username + " in domain: " + Domain));
                                                                }
                                                                catch (Exception excep)
                                                                {
                                                                    ProjectData.SetProjectError(excep);
                                                                    Exception excep17 = excep;
                                                                    ProjectData.ClearProjectError();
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
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception excep18 = excep;
                ProjectData.ClearProjectError();
            }
            // Empty unless decryption produced text. A plaintext that begins with the separator
            // yields an empty password with Secret set.
            return password;
        }
        /// <summary>
        /// Returns the unique key container name of the certificate's private key. The RSA cast is
        /// tried first, then DSA, and the first non-empty name wins. RSA_Provider is set only on
        /// the RSA path. It returns "" when there is no private key or when neither cast applies,
        /// because the cast exceptions are swallowed. An RSA key whose container has no name is
        /// named by the certificate's thumbprint.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static string UniqueContainerName(ref System.Security.Cryptography.X509Certificates.X509Certificate2 cert,[Optional][DefaultParameterValue(null)] ref System.Security.Cryptography.RSACryptoServiceProvider RSA_Provider)
        {
            string result = "";
            try
            {
                if ((cert != null && cert.HasPrivateKey == true))
                {
                     // This new provider is only a placeholder that the cast below replaces. If
                     // the cast throws, RSA_Provider keeps the value the caller passed.
                     System.Security.Cryptography.RSACryptoServiceProvider EncProv = new System.Security.Cryptography.RSACryptoServiceProvider();
                    try
                    {
                        // PrivateKey is read and cast inside the inner try. If the key cannot be
                        // cast, result stays empty, so the DSA attempt below runs.
                        if ((cert.PrivateKey != null))
                        {
                            EncProv = (System.Security.Cryptography.RSACryptoServiceProvider)cert.PrivateKey;
                            if ((EncProv != null && EncProv.CspKeyContainerInfo != null))
                            {
                                RSA_Provider = EncProv;
                                result = EncProv.CspKeyContainerInfo.UniqueKeyContainerName;
                            }
                        }
                    }
                    catch (Exception excep)
                    {
                        ProjectData.SetProjectError(excep);
                        Exception excep1 = excep;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception excep2)
            {
                ProjectData.SetProjectError(excep2);
                Exception excep3 = excep2;
                ProjectData.ClearProjectError();
            }
            if (result == null)
            {
                result = "";
            }

            if ((Operators.CompareString(result, "", false) == 0))
            {
                try
                {
                    if ((cert != null && cert.HasPrivateKey == true))
                    {
                         System.Security.Cryptography.DSACryptoServiceProvider EncProv = new System.Security.Cryptography.DSACryptoServiceProvider();
                        try
                        {
                            if ((cert.PrivateKey != null))
                            {
                                EncProv = (System.Security.Cryptography.DSACryptoServiceProvider)cert.PrivateKey;
                                if ((EncProv != null && EncProv.CspKeyContainerInfo != null))
                                {
                                    result = EncProv.CspKeyContainerInfo.UniqueKeyContainerName;
                                }
                            }
                        }
                        catch (Exception excep)
                        {
                            ProjectData.SetProjectError(excep);
                            Exception excep1 = excep;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                catch (Exception excep2)
                {
                    ProjectData.SetProjectError(excep2);
                    Exception excep3 = excep2;
                    ProjectData.ClearProjectError();
                }
            }
            // A key whose container has no name of its own (Mono gives "\\" for every key) is named
            // by its certificate's thumbprint, so each certificate keeps its own token file.
            if (Operators.CompareString(result.Trim('\\', ' '), "", false) == 0 && RSA_Provider != null && cert != null)
                result = cert.Thumbprint;
            try
            {
                if ((result != null))
                {
                    // The logged name includes a thumbprint substituted above.
                    MiteTiaHelper.WriteLog(("Found Unique Container Name: " + result));
                }

            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception excep3 = excep;
                ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// Keeps the certificates whose private key casts to RSACryptoServiceProvider with a
        /// non-empty unique container name and that count as hardware-backed. A certificate counts
        /// when its key container reports HardwareDevice, or when CertificateHasProperty reports
        /// property 91 or 90 on it. The result starts as an empty collection, so it is empty rather
        /// than null when nothing qualifies, and kept certificates stay in input order.
        /// Certificates with no private key, another key type, or checks that throw are left out.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private  System.Security.Cryptography.X509Certificates.X509Certificate2Collection UseHardWareTokenOnly(System.Security.Cryptography.X509Certificates.X509Certificate2Collection CertCol)
        {
             System.Security.Cryptography.X509Certificates.X509Certificate2Collection result = null;
            string ucontainername = "";
            try
            {
                 System.Security.Cryptography.X509Certificates.X509Certificate2Collection newhwcolorig = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
                result = newhwcolorig;
                 System.Security.Cryptography.X509Certificates.X509Certificate2Collection col = CertCol;
                if ((col != null))
                {
                    if ((col.Count > 0))
                    {
                         System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator colenum = col.GetEnumerator();
                        while (colenum.MoveNext() == true)
                        {
                             System.Security.Cryptography.X509Certificates.X509Certificate2 curcert1 = colenum.Current;
                            ucontainername = "";
                            if ((curcert1.HasPrivateKey == true))
                            {
                                // DisableDialog is called with the certificate before its private
                                // key is touched.
                                NativeCrypto.DisableDialog(ref curcert1);
                                 System.Security.Cryptography.CspParameters EncProvCsp = new System.Security.Cryptography.CspParameters();
                                 System.Security.Cryptography.RSACryptoServiceProvider EncProv = new System.Security.Cryptography.RSACryptoServiceProvider();
                                try
                                {
                                    if ((curcert1.PrivateKey != null))
                                    {
                                        EncProv = (System.Security.Cryptography.RSACryptoServiceProvider)curcert1.PrivateKey;
                                        EncProvCsp = new System.Security.Cryptography.CspParameters(EncProv.CspKeyContainerInfo.ProviderType, EncProv.CspKeyContainerInfo.ProviderName);
                                        try
                                        {
                                            ucontainername = EncProv.CspKeyContainerInfo.UniqueKeyContainerName;
                                            if ((ucontainername == null))
                                            {
                                                ucontainername = "";
                                            }
                                        }
                                        catch (Exception excep)
                                        {
                                            ProjectData.SetProjectError(excep);
                                            Exception excep1 = excep;
                                            ProjectData.ClearProjectError();
                                        }
                                        // An empty container name leaves the certificate out,
                                        // wherever its key lives.
                                        if ((Operators.CompareString(ucontainername, "", false) != 0))
                                        {
                                            // HardwareDevice is read from the key container's CSP
                                            // information; a certificate that passes here skips
                                            // the property checks.
                                            if ((EncProv.CspKeyContainerInfo.HardwareDevice == true))
                                            {
                                                newhwcolorig.Add(curcert1);
                                                result = newhwcolorig;
                                            }
                                            else
                                            {
                                                // Both property checks run, since | does not
                                                // short-circuit, and either one keeps the
                                                // certificate.
                                                bool isnetidcert = NativeCrypto.CertificateHasProperty(curcert1, 91);
                                                bool issmartcardcert = NativeCrypto.CertificateHasProperty(curcert1, 90);
                                                if ((isnetidcert == true | issmartcardcert == true))
                                                {
                                                    newhwcolorig.Add(curcert1);
                                                    result = newhwcolorig;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception excep)
                                {
                                    ProjectData.SetProjectError(excep);
                                    Exception excep2 = excep;
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception excep3 = excep;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Keeps the certificates for which CertisEncryptionEnabled, or otherwise
        /// CertisSignatureEnabled, returns true. result starts as the input and switches to the new
        /// collection only when the first certificate passes. So when none passes, or when neither
        /// flag is set, the input collection itself comes back. With both flags set, only the
        /// encryption test decides, because the signature branch is an else.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private System.Security.Cryptography.X509Certificates.X509Certificate2Collection FilterByUsage(System.Security.Cryptography.X509Certificates.X509Certificate2Collection CertCol, bool EncryptionEnabledOnly = false, bool SignatureEnabledOnly = false)
        {
             System.Security.Cryptography.X509Certificates.X509Certificate2Collection result = CertCol;
            try
            {
                // With neither flag set, this block is skipped, and the input is returned
                // untouched.
                if ((EncryptionEnabledOnly || SignatureEnabledOnly) == true)
                {
                     System.Security.Cryptography.X509Certificates.X509Certificate2Collection newhwcolorig_1 = new System.Security.Cryptography.X509Certificates.X509Certificate2Collection();
                     System.Security.Cryptography.X509Certificates.X509Certificate2Collection col_1 = CertCol;
                    if ((col_1 != null))
                    {
                        if ((col_1.Count > 0))
                        {
                             System.Security.Cryptography.X509Certificates.X509Certificate2Enumerator colenum_1 = col_1.GetEnumerator();
                            while (colenum_1.MoveNext() == true)
                            {
                                 System.Security.Cryptography.X509Certificates.X509Certificate2 curcert2 = colenum_1.Current;
                                if ((EncryptionEnabledOnly == true))
                                {
                                    if ((CertisEncryptionEnabled(curcert2) == true))
                                    {
                                        newhwcolorig_1.Add(curcert2);
                                        // This is reassigned on every match, but only the first
                                        // assignment changes anything.
                                        result = newhwcolorig_1;
                                    }
                                }
                                else if ((SignatureEnabledOnly == true))
                                {
                                    if ((CertisSignatureEnabled(curcert2) == true))
                                    {
                                        newhwcolorig_1.Add(curcert2);
                                        result = newhwcolorig_1;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception excep)
            {
                ProjectData.SetProjectError(excep);
                Exception excep1 = excep;
                ProjectData.ClearProjectError();
            }
            return result;
        }
    }
}
