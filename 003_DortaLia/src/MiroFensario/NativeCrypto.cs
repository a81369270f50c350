/*
 * Supplies a smart-card PIN to a certificate's private key so the key can be used without a
 * prompt, and inspects keys and key containers through CryptoAPI, CNG and the .NET RSA wrappers.
 * SetPinForPrivateKey obtains an RSACryptoServiceProvider from the certificate or the caller,
 * opens its container silently, sets the PIN on that handle and attaches the handle to the
 * certificate. When the silent open fails, it falls back to SetCNGPIN, which puts the PIN on a CNG
 * key. The other methods list a provider's containers, report a provider's key container name,
 * check for a certificate property, or rebuild a certificate's key with no-prompt flags. There are
 * no fields, so calls share no state, and failures mostly come back as a false, empty or unchanged
 * result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace MiroFensario
{
    /// <summary>
    /// Holds only static methods, nested native-layout types and constants, so it is never
    /// instantiated to be used.
    /// </summary>
    [Serializable]
    internal sealed class NativeCrypto
    {
        // Methods
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);
        
        /// <summary>
        /// Takes the provider type and flags as uint and marshals both names as ANSI; a character
        /// with no ANSI mapping throws instead of being best-fit replaced. Calls that pass int
        /// arguments, as SetPinForPrivateKey does, bind to the overload above instead.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern bool CryptAcquireContext(ref IntPtr phProv, [MarshalAs(UnmanagedType.LPStr)] string pszContainer, [MarshalAs(UnmanagedType.LPStr)] string pszProvider, uint dwProvType, uint dwFlags);

        /// <summary>
        /// Releases a handle obtained from CryptAcquireContext; dwFlags must be zero.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        /// <summary>
        /// pbData receives ANSI text, and pdwDataLen is in/out: the buffer size on entry and the
        /// length written on return. With a null pbData, only the required size is reported.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, BestFitMapping = false, ThrowOnUnmappableChar = true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pbData, ref uint pdwDataLen, uint dwFlags);

        /// <summary>
        /// Sends pbData as raw bytes, so the caller supplies any terminator the parameter needs, as
        /// the PIN bytes in SetPinForPrivateKey do.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, int dwParam, byte[] pbData, int dwFlags);
        
        /// <summary>
        /// pvData is passed as the value itself, so a provider handle can be given directly as the
        /// property data.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, CertificateProperty propertyId, uint dwFlags, IntPtr pvData);
               
        /// <summary>
        /// Called with a null pvData, this only reports the property's size in pcbData, which is
        /// enough to learn whether the property exists.
        /// </summary>
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId, IntPtr pvData, ref int pcbData);
       
        /// <summary>
        /// Returns true when the certificate context carries property propId. The size-only query
        /// copies no data, and any exception, including one from reading x509.Handle on a null
        /// certificate, leaves the result false.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static bool CertificateHasProperty(X509Certificate x509, int propId)
        {
            int num = 0;
            bool flag = false;
            try
            {
                flag = CertGetCertificateContextProperty(x509.Handle, propId, IntPtr.Zero, ref num);
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception exception = exception1;
                string msg = exception.Message;
                ProjectData.ClearProjectError();
            }
            return flag;
        }

        /// <summary>
        /// Lists the key container names of the CSP named CSPName with provider type 1, which is
        /// PROV_RSA_FULL. A context is acquired without a container, the maximum name length is
        /// queried, and names are read one by one into a buffer of that size. Any failure before
        /// the loop yields an empty list, and a failure inside the loop keeps the names read so
        /// far.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static List<string> GetKeyContainers(string CSPName = "Microsoft Base Smart Card Crypto Provider")
        {
            List<string> list = new List<string>();
            IntPtr zero = IntPtr.Zero;
            bool flag = false;
            uint pdwDataLen = 0;
            // Starts as CRYPT_FIRST for the first enumeration call and becomes CRYPT_NEXT after
            // it.
            uint num2 = 1;
            bool flag2 = false;
            try
            {
                // The flag value equals CRYPT_VERIFYCONTEXT, so no key container has to exist for
                // the enumeration to work.
                flag = CryptAcquireContext(ref zero, null, CSPName, 1, -268435456);
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception exception = exception1;
                ProjectData.ClearProjectError();
            }
            if (flag)
            {
                try
                {
                    // With a null buffer and CRYPT_FIRST, this call reports in pdwDataLen the
                    // buffer size needed for the longest container name.
                    flag2 = CryptGetProvParam(zero, 2, null, ref pdwDataLen, num2);
                }
                catch (Exception exception3)
                {
                    ProjectData.SetProjectError(exception3);
                    Exception exception2 = exception3;
                    ProjectData.ClearProjectError();
                }
                if (flag2)
                {
                    // One extra character of capacity is reserved; for a reported size of 40 the
                    // buffer holds 41. The checked conversion throws OverflowException for a size
                    // that does not fit an int, and this line is outside every try block.
                    StringBuilder pbData = new StringBuilder(checked((int)(pdwDataLen + 1)));
                    uint num3 = pdwDataLen;
                    try
                    {
                        // Each successful call fills pbData with the next container name; the loop
                        // ends at the first false return, normally when no names remain.
                        while (CryptGetProvParam(zero, 2, pbData, ref pdwDataLen, num2))
                        {
                            list.Add(pbData.ToString());
                            num2 = 2;
                            // The call overwrites pdwDataLen with the length of the name it just
                            // wrote. Restoring the maximum keeps a long name from failing after a
                            // short one: a maximum of 40 left at 12 would reject the next 30-byte
                            // name.
                            pdwDataLen = num3;
                        }
                    }
                    catch (Exception exception5)
                    {
                        ProjectData.SetProjectError(exception5);
                        Exception exception4 = exception5;
                        string msg = exception4.Message;
                        ProjectData.ClearProjectError();
                    }
                    Marshal.GetLastWin32Error();
                    if (zero != IntPtr.Zero)
                    {
                        try
                        {
                            CryptReleaseContext(zero, 0);
                        }
                        catch (Exception exception7)
                        {
                            ProjectData.SetProjectError(exception7);
                            Exception exception6 = exception7;
                            ProjectData.ClearProjectError();
                        }
                        zero = IntPtr.Zero;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Opens an RSACryptoServiceProvider for provider type 1 and the name CSPName, and returns
        /// its UniqueKeyContainerName. The parameters and provider go back through the ref
        /// arguments only when that name is non-empty. Any failure returns "" and leaves both ref
        /// arguments as they were.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static string GetDefaultKey([Optional, DefaultParameterValue("Microsoft Base Smart Card Crypto Provider")] string CSPName, [Optional, DefaultParameterValue(null)] ref System.Security.Cryptography.RSACryptoServiceProvider RSA_Provider, [Optional, DefaultParameterValue(null)] ref System.Security.Cryptography.CspParameters CSP_Para)
        {
            System.Security.Cryptography.CspParameters cspParameters = null;
            System.Security.Cryptography.RSACryptoServiceProvider rsacryptoServiceProvider = null;
            System.Security.Cryptography.CspKeyContainerInfo cspKeyContainerInfo = null;
            string text = "";
            try
            {
                cspParameters = new System.Security.Cryptography.CspParameters(1, CSPName);
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception exception = exception1;
                ProjectData.ClearProjectError();
            }
            if (cspParameters != null)
            {
                try
                {
                    rsacryptoServiceProvider = new System.Security.Cryptography.RSACryptoServiceProvider(cspParameters);
                    if (rsacryptoServiceProvider != null)
                    {
                        try
                        {
                            if (rsacryptoServiceProvider.CspKeyContainerInfo != null)
                            {
                                cspKeyContainerInfo = rsacryptoServiceProvider.CspKeyContainerInfo;
                            }
                        }
                        catch (Exception exception3)
                        {
                            ProjectData.SetProjectError(exception3);
                            Exception exception2 = exception3;
                            ProjectData.ClearProjectError();
                        }
                        if (cspKeyContainerInfo != null)
                        {
                            try
                            {
                                if (cspKeyContainerInfo.UniqueKeyContainerName != null)
                                {
                                    text = cspKeyContainerInfo.UniqueKeyContainerName;
                                }
                            }
                            catch (Exception exception5)
                            {
                                ProjectData.SetProjectError(exception5);
                                Exception exception4 = exception5;
                                ProjectData.ClearProjectError();
                            }
                            // Operators.CompareString with false compares text case-sensitively,
                            // so any non-empty name counts as success.
                            if (text != null && Operators.CompareString(text, "", false) != 0)
                            {
                                CSP_Para = cspParameters;
                                RSA_Provider = rsacryptoServiceProvider;
                            }
                        }
                    }
                }
                catch (Exception exception7)
                {
                    ProjectData.SetProjectError(exception7);
                    Exception exception6 = exception7;
                    ProjectData.ClearProjectError();
                }
            }
            return text;
        }

        /// <summary>
        /// Builds a NoPrompt RSACryptoServiceProvider for the certificate's key container and sets
        /// it as the certificate's private key. Every failure is swallowed, including a key that is not an
        /// RSACryptoServiceProvider, where the cast throws.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static void DisableDialog(ref X509Certificate2 cert)
        {
            try
            {
                if (cert != null)
                {
                    if (cert.HasPrivateKey)
                    {
                        System.Security.Cryptography.CspParameters cspParameters = new System.Security.Cryptography.CspParameters();
                        RSACryptoServiceProvider rsacryptoServiceProvider = new System.Security.Cryptography.RSACryptoServiceProvider();
                        rsacryptoServiceProvider = (RSACryptoServiceProvider)cert.PrivateKey;
                        // Copies the provider type, provider name, container name and key number,
                        // so the new provider opens the same key the certificate already uses.
                        cspParameters = new System.Security.Cryptography.CspParameters(rsacryptoServiceProvider.CspKeyContainerInfo.ProviderType, rsacryptoServiceProvider.CspKeyContainerInfo.ProviderName);
                        cspParameters.KeyContainerName = rsacryptoServiceProvider.CspKeyContainerInfo.KeyContainerName;
                        cspParameters.KeyNumber = (int)rsacryptoServiceProvider.CspKeyContainerInfo.KeyNumber;
                        // NoPrompt stops the CSP from showing any UI for this context, so an
                        // operation that needs a PIN fails instead of asking the user.
                        cspParameters.Flags = System.Security.Cryptography.CspProviderFlags.NoPrompt;
                        rsacryptoServiceProvider = new RSACryptoServiceProvider(cspParameters);
                        cert.PrivateKey = rsacryptoServiceProvider;
                    }
                }
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception exception = exception1;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Returns true once the PIN is accepted, either by the CNG key or by a silently opened CSP
        /// handle. flag is the result and flag2 marks an error that stops later steps. flag3, flag4
        /// and flag5 record the open, the PIN set and the attach to the certificate, which run in
        /// that order, each only if the one before succeeded. A PIN that is empty after trimming,
        /// such as "   ", returns false without touching LastErr.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static bool SetPinForPrivateKey(ref X509Certificate2 certificate, string pin, [Optional, DefaultParameterValue(null)] ref System.Security.Cryptography.RSACryptoServiceProvider RSA, [Optional, DefaultParameterValue("")] ref string LastErr)
        {
            bool flag = false;
            bool flag2 = false;
            bool flag3 = false;
            bool flag4 = false;
            bool flag5 = false;
            if (pin == null)
            {
                pin = "";
            }
            pin = pin.Trim();
            // The non-short-circuit | and & evaluate both sides, and either a certificate or an
            // explicit RSA provider is enough to continue.
            if ((certificate != null | RSA != null) & (Operators.CompareString(pin, "", false) != 0))
            {
                bool flag6 = false;
                try
                {
                    // With a null certificate this throws, which is caught and leaves flag6 false,
                    // so only a supplied RSA provider can carry the call further.
                    if (certificate.HasPrivateKey)
                    {
                        flag6 = true;
                    }
                }
                catch (Exception exception1)
                {
                    ProjectData.SetProjectError(exception1);
                    Exception exception = exception1;
                    ProjectData.ClearProjectError();
                }
                if ((!flag6 & (RSA == null)))
                {
                    LastErr = "no private key";
                    flag2 = true;
                }
                else
                {
                    RSACryptoServiceProvider rsacryptoServiceProvider = null;
                    if (certificate != null)
                    {
                        try
                        {
                            // The cast throws when the certificate's key is not an
                            // RSACryptoServiceProvider. The catch then uses RSA when one was
                            // passed, or else records the message and sets flag2, which skips
                            // every later step, including the CNG fallback.
                            rsacryptoServiceProvider = (RSACryptoServiceProvider)certificate.PrivateKey;
                        }
                        catch (Exception exception3)
                        {
                            ProjectData.SetProjectError(exception3);
                            Exception exception2 = exception3;
                            try
                            {
                                if (RSA != null)
                                {
                                    rsacryptoServiceProvider = RSA;
                                }
                                else
                                {
                                    LastErr = exception2.Message;
                                    flag2 = true;
                                }
                            }
                            catch (Exception exception4)
                            {
                                ProjectData.SetProjectError(exception4);
                                Exception exception5 = exception4;
                                LastErr = exception2.Message;
                                flag2 = true;
                                ProjectData.ClearProjectError();
                            }
                            ProjectData.ClearProjectError();
                        }
                    }
                    // Also covers a null certificate: the supplied provider is used directly.
                    if (rsacryptoServiceProvider == null & RSA != null)
                    {
                        rsacryptoServiceProvider = RSA;
                    }
                    if ((rsacryptoServiceProvider == null & (Operators.CompareString(LastErr.Trim(), "", false) == 0)))
                    {
                        LastErr = "no private key";
                    }
                    if (((!flag2 & (rsacryptoServiceProvider != null))))
                    {
                        IntPtr phProv = IntPtr.Zero;
                        // ASCII encoding maps any non-ASCII character to '?', so such a PIN
                        // reaches the card altered. "1234" becomes 5 bytes with the terminating null.
                        byte[] bytes = Encoding.ASCII.GetBytes(pin + "\0");
                        try
                        {
                            // The flag value matches CryptContextFlags.Silent, so the CSP may not
                            // show UI; opening a key that needs user interaction then fails
                            // instead of prompting.
                            flag3 = CryptAcquireContext(ref phProv, rsacryptoServiceProvider.CspKeyContainerInfo.KeyContainerName, rsacryptoServiceProvider.CspKeyContainerInfo.ProviderName, rsacryptoServiceProvider.CspKeyContainerInfo.ProviderType, 0x40);
                        }
                        catch (Exception exception7)
                        {
                            ProjectData.SetProjectError(exception7);
                            Exception exception6 = exception7;
                            LastErr = exception6.Message;
                            flag2 = true;
                            ProjectData.ClearProjectError();
                        }
                        // A failed open with no handle leads to the CNG route. Success there sets
                        // the result and clears flag2, so the CSP steps below are skipped. Both
                        // operands of & are evaluated, and SetCNGPIN may itself overwrite LastErr.
                        if (((!flag3 & (phProv == IntPtr.Zero))))
                        {
                            try
                            {
                                if ((SetCNGPIN(ref certificate, pin, ref LastErr) & (Operators.CompareString(LastErr, "", false) == 0)))
                                {
                                    flag = true;
                                    flag2 = false;
                                }
                            }
                            catch (Exception exception9)
                            {
                                ProjectData.SetProjectError(exception9);
                                Exception exception8 = exception9;
                                ProjectData.ClearProjectError();
                            }
                        }
                        if (!flag)
                        {
                            // Supplies a message only if none was recorded, so an earlier
                            // exception text takes priority.
                            if ((!flag3 & (Operators.CompareString(LastErr.Trim(), "", false) == 0)))
                            {
                                LastErr = "CryptAcquireContext failed";
                            }
                            if (((!flag2 & flag3)))
                            {
                                try
                                {
                                    // The parameter value matches CryptParameter.KeyExchangePin.
                                    // Success alone already makes the result true, even if
                                    // attaching the handle to the certificate fails below.
                                    flag4 = CryptSetProvParam(phProv, 0x20, bytes, 0);
                                    if (flag4)
                                    {
                                        flag = true;
                                    }
                                }
                                catch (Exception exception11)
                                {
                                    ProjectData.SetProjectError(exception11);
                                    Exception exception10 = exception11;
                                    LastErr = exception10.Message;
                                    flag2 = true;
                                    ProjectData.ClearProjectError();
                                }
                                if ((!flag4 & (Operators.CompareString(LastErr.Trim(), "", false) == 0)))
                                {
                                    LastErr = "CryptSetProvParam failed";
                                }
                                if (((!flag2 & flag4) & (certificate != null)))
                                {
                                    try
                                    {
                                        // Stores the provider handle, which now carries the PIN,
                                        // as the certificate's CryptoProviderHandle property.
                                        // Later private-key work on this certificate context can
                                        // then reuse that handle; phProv is not released here.
                                        flag5 = CertSetCertificateContextProperty(certificate.Handle, CertificateProperty.CryptoProviderHandle, 0, phProv);
                                    }
                                    catch (Exception exception13)
                                    {
                                        ProjectData.SetProjectError(exception13);
                                        Exception exception12 = exception13;
                                        LastErr = exception12.Message;
                                        flag2 = true;
                                        ProjectData.ClearProjectError();
                                    }
                                    if ((!flag5 & (Operators.CompareString(LastErr.Trim(), "", false) == 0)))
                                    {
                                        LastErr = "CertSetCertificateContextProperty failed";
                                    }
                                    // Clearing LastErr here means a fully successful call ends
                                    // with an empty message even if an earlier step wrote one.
                                    if ((flag5 & !flag2))
                                    {
                                        LastErr = "";
                                        flag = true;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Reads the certificate's private key as RSACng and sets the PIN as the key's
        /// "SmartCardPin" property. A key that is not RSACng makes the as-cast yield null, so the
        /// method returns false without changing LastErr. An exception, including one from a null
        /// certificate, writes its message to LastErr and returns false.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        [System.Security.SecurityCritical]
        public static bool SetCNGPIN(ref X509Certificate2 certificate, string pin, [Optional, DefaultParameterValue("")] ref string LastErr)
        {
            bool flag = false;
            bool flag2 = false;
            if (pin == null)
            {
                pin = "";
            }
            pin = pin.Trim();

            System.Security.Cryptography.RSACng rsaCng1 = null;
            try
            {
                rsaCng1 = System.Security.Cryptography.X509Certificates.RSACertificateExtensions.GetRSAPrivateKey(certificate) as System.Security.Cryptography.RSACng;
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                Exception exception = exception1;
                LastErr = exception.Message;
                flag2 = true;
                ProjectData.ClearProjectError();
            }
            if (((!(rsaCng1 == null) & !flag2)))
            {
                // UTF-16 little-endian without a terminator: "1234" becomes 8 bytes, unlike the 5
                // ASCII bytes sent to the CSP route.
                byte[] bytes = Encoding.Unicode.GetBytes(pin);
                try
                {
                    System.Security.Cryptography.CngProperty property = new System.Security.Cryptography.CngProperty("SmartCardPin", bytes, System.Security.Cryptography.CngPropertyOptions.None);
                    if (property.Name != null)
                    {
                        rsaCng1.Key.SetProperty(property);
                        LastErr = "";
                        flag = true;
                    }
                }
                catch (Exception exception3)
                {
                    ProjectData.SetProjectError(exception3);
                    Exception exception2 = exception3;
                    LastErr = exception2.Message;
                    flag2 = true;
                    ProjectData.ClearProjectError();
                }
            }
            return flag;
        }


        /// <summary>
        /// Values match the native provider parameter used in SetPinForPrivateKey: 0x20 sets the
        /// key-exchange PIN.
        /// </summary>
        public enum CryptParameter
        {
            None,
            KeyExchangePin = 0x20
        }

        /// <summary>
        /// Silent (0x40) is the flag SetPinForPrivateKey passes when it opens a key's container.
        /// </summary>
        public enum CryptContextFlags
        {
            None,
            Silent = 0x40
        }

        /// <summary>
        /// CryptoProviderHandle (1) is the property id under which SetPinForPrivateKey stores the
        /// provider handle.
        /// </summary>
        public enum CertificateProperty
        {
            None,
            CryptoProviderHandle = 1
        }

        /// <summary>
        /// Fields follow the order of the native certificate context; the encoded bytes and their
        /// length sit in separate fields.
        /// </summary>
        public struct CERT_CONTEXT
        {
            public int dwCertEncodingType;
            public byte[] pbCertEncoded;
            public int cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        /// <summary>
        /// cbData is the byte count of the data that pbData points to.
        /// </summary>
        public struct CRYPTOAPI_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Two 32-bit halves of one 64-bit count of 100-nanosecond intervals since the start of
        /// 1601.
        /// </summary>
        public struct FILETIME
        {
            public int dwLowDateTime;
            public int dwHighDateTime;
        }

        /// <summary>
        /// Pairs the algorithm of a certificate's public key with the key's bits.
        /// </summary>
        public struct CERT_PUBLIC_KEY_INFO
        {
            public NativeCrypto.CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public NativeCrypto.CRYPT_BIT_BLOB PublicKey;
        }

        /// <summary>
        /// pszObjId is marshalled as an ANSI dotted object-identifier string; Parameters holds any
        /// encoded algorithm parameters.
        /// </summary>
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public NativeCrypto.CRYPTOAPI_BLOB Parameters;
        }

        /// <summary>
        /// Field order follows the native certificate info layout: serial number, signature
        /// algorithm, issuer, validity window, subject and key, with cExtension counting the
        /// entries at rgExtension.
        /// </summary>
        public struct CERT_INFO
        {
            public int dwVersion;
            public NativeCrypto.CRYPTOAPI_BLOB SerialNumber;
            public NativeCrypto.CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
            public NativeCrypto.CRYPTOAPI_BLOB Issuer;
            public NativeCrypto.FILETIME NotBefore;
            public NativeCrypto.FILETIME NotAfter;
            public NativeCrypto.CRYPTOAPI_BLOB Subject;
            public NativeCrypto.CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
            public NativeCrypto.CRYPT_BIT_BLOB IssuerUniqueId;
            public NativeCrypto.CRYPT_BIT_BLOB SubjectUniqueId;
            public int cExtension;
            public IntPtr rgExtension;
        }

        /// <summary>
        /// cUnusedBits is how many trailing bits of the last byte are not part of the value.
        /// </summary>
        public struct CRYPT_BIT_BLOB
        {
            public int cbData;
            public byte[] pbData;
            public int cUnusedBits;
        }

        /// <summary>
        /// Values count up from SHA1 = 1, so SHA256 is 2, SHA384 is 3, RIPEMD160 is 4 and SHA512 is
        /// 5.
        /// </summary>
        public enum HashTypes
        {
            SHA1 = 1,
            SHA256,
            SHA384,
            RIPEMD160,
            SHA512
        }

        public const uint PROV_RSA_FULL = 1;
        public const int X509_ASN_ENCODING = 1;
        public const int PKCS_7_ASN_ENCODING = 65536;
        public const int PP_ENUMCONTAINERS = 2;
        /// <summary>
        /// CRYPT_FIRST and CRYPT_NEXT are the enumeration flags GetKeyContainers switches between.
        /// </summary>
        public const uint CRYPT_FIRST = 1;
        public const uint CRYPT_NEXT = 2;
        /// <summary>
        /// The signed int form of 0xF0000000, the same value GetKeyContainers passes to
        /// CryptAcquireContext.
        /// </summary>
        public const int CRYPT_VERIFYCONTEXT = -268435456;
        public const uint ERROR_NO_MORE_ITEMS = 259;
        public const int AT_KEYEXCHANGE = 1;
        public const int AT_SIGNATURE = 2;
        public const int CERT_STORE_PROV_SYSTEM = 10;
        public const int CERT_STORE_PROV_SYSTEM_W = 10;
        /// <summary>
        /// Equals CERT_SYSTEM_STORE_CURRENT_USER_ID shifted left by
        /// CERT_SYSTEM_STORE_LOCATION_SHIFT: 1 &lt;&lt; 16 = 65536.
        /// </summary>
        public const int CERT_SYSTEM_STORE_CURRENT_USER = 65536;
        public const int CERT_SYSTEM_STORE_CURRENT_USER_ID = 1;
        public const int CERT_SYSTEM_STORE_LOCATION_SHIFT = 16;
        public const string CERT_PERSONAL_STORE_NAME = "My";
        /// <summary>
        /// X509_ASN_ENCODING combined with PKCS_7_ASN_ENCODING: 1 | 65536 = 65537.
        /// </summary>
        public const int MY_TYPE = 65537;
        public const int CERT_COMPARE_ANY = 0;
        public const int CERT_SCARD_PIN_ID_PROP_ID = 90;
        public const int CERT_SCARD_INFO_PROP_ID = 91;
    }

}
