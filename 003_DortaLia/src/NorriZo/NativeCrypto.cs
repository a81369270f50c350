/*
 * Wraps Windows CryptoAPI and CNG calls for smart card keys: listing a provider's key containers,
 * finding its default container, testing certificate properties, and giving a PIN to a
 * certificate's private key so no PIN dialog appears. SetPinForPrivateKey is the main path. It
 * resolves an RSACryptoServiceProvider from the certificate or a caller-given provider, opens a
 * silent CryptoAPI context on the same container, sets the key exchange PIN there and attaches
 * that handle to the certificate. When no silent context can be opened, it falls back to
 * SetCNGPIN. DisableDialog instead reopens a certificate's key with the NoPrompt flag. No mutable
 * state is shared between calls, and the managed methods report failure through return values,
 * empty results or the LastErr reference rather than by throwing.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text;

namespace NorriZo
{
    /// <summary>
    /// StandardModule marks the class as a Visual Basic module; every member here is static and no
    /// instance state exists.
    /// </summary>
    [System.Serializable, StandardModule]
    internal sealed class NativeCrypto
    {
        // Static Fields
        public const int AT_KEYEXCHANGE = 1;
        public const int AT_SIGNATURE = 2;
        public const int CERT_COMPARE_ANY = 0;
        public const string CERT_PERSONAL_STORE_NAME = "My";
        public const int CERT_SCARD_INFO_PROP_ID = 0x5b;
        public const int CERT_SCARD_PIN_ID_PROP_ID = 90;
        public const int CERT_STORE_PROV_SYSTEM = 10;
        public const int CERT_STORE_PROV_SYSTEM_W = 10;
        /// <summary>
        /// 0x10000 is CERT_SYSTEM_STORE_CURRENT_USER_ID (1) shifted left by
        /// CERT_SYSTEM_STORE_LOCATION_SHIFT (16).
        /// </summary>
        public const int CERT_SYSTEM_STORE_CURRENT_USER = 0x10000;
        public const int CERT_SYSTEM_STORE_CURRENT_USER_ID = 1;
        public const int CERT_SYSTEM_STORE_LOCATION_SHIFT = 0x10;
        /// <summary>
        /// CRYPT_FIRST and CRYPT_NEXT are the enumeration flags that GetKeyContainers passes, 1 on
        /// the first read and 2 on each later one.
        /// </summary>
        public const uint CRYPT_FIRST = 1;
        public const uint CRYPT_NEXT = 2;
        /// <summary>
        /// Equals 0xF0000000 read as a signed int; it opens a provider without selecting a key
        /// container, which is enough for enumerating container names.
        /// </summary>
        public const int CRYPT_VERIFYCONTEXT = -268435456;
        public const uint ERROR_NO_MORE_ITEMS = 0x103;
        /// <summary>
        /// 0x10001 is PKCS_7_ASN_ENCODING (0x10000) combined with X509_ASN_ENCODING (1).
        /// </summary>
        public const int MY_TYPE = 0x10001;
        public const int PKCS_7_ASN_ENCODING = 0x10000;
        public const uint PROV_RSA_FULL = 1;
        public const int PP_ENUMCONTAINERS = 2;
        public const int X509_ASN_ENCODING = 1;
        // Methods
        [DllImport("advapi32.dll", EntryPoint="CryptAcquireContext", CharSet=CharSet.Auto, SetLastError=true)]
        public static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, int dwProvType, int dwFlags);
        /// <summary>
        /// ANSI variant of the same entry point taking uint provider type and flags; C# overload
        /// resolution chooses between the two by the argument types given.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptAcquireContext", SetLastError=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        public static extern bool CryptAcquireContext(ref IntPtr phProv, [MarshalAs(UnmanagedType.LPStr)] string pszContainer, [MarshalAs(UnmanagedType.LPStr)] string pszProvider, uint dwProvType, uint dwFlags);
        [DllImport("advapi32.dll", EntryPoint="CryptReleaseContext", SetLastError=true)]
        public static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);
        /// <summary>
        /// With pbData null the call only reports a buffer size in pdwDataLen; with a StringBuilder
        /// it writes one ANSI container name per call.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint="CryptGetProvParam", SetLastError=true, BestFitMapping=false, ThrowOnUnmappableChar=true)]
        public static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, [MarshalAs(UnmanagedType.LPStr)] StringBuilder pbData, ref uint pdwDataLen, uint dwFlags);
        [DllImport("advapi32.dll", EntryPoint="CryptSetProvParam", SetLastError=true)]
        public static extern bool CryptSetProvParam(IntPtr hProv, int dwParam, byte[] pbData, int dwFlags);
        /// <summary>
        /// pvData is passed as a raw pointer; SetPinForPrivateKey gives it the provider handle
        /// itself rather than a pointer to it.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertSetCertificateContextProperty", SetLastError=true)]
        public static extern bool CertSetCertificateContextProperty(IntPtr pCertContext, CertificateProperty propertyId, uint dwFlags, IntPtr pvData);
        /// <summary>
        /// Only CertificateHasProperty calls this, with a null pvData so that just the property
        /// size is queried.
        /// </summary>
        [DllImport("crypt32.dll", EntryPoint="CertGetCertificateContextProperty", SetLastError=true)]
        private static extern bool CertGetCertificateContextProperty(IntPtr pCertContext, int dwPropId, IntPtr pvData, ref int pcbData);
        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch below also receive corrupted-state
        /// exceptions, such as access violations from the native call, on .NET Framework.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool CertificateHasProperty(X509Certificate x509, int propId)
        {
            // Receives the property size in bytes; only whether the call succeeded is used.
            int num = 0;
            bool flag2 = false;
            try
            {
                // True only when the certificate context carries propId, for example
                // CERT_SCARD_PIN_ID_PROP_ID (90); a missing property or a thrown exception leaves
                // false.
                flag2 = CertGetCertificateContextProperty(x509.Handle, propId, IntPtr.Zero, ref num);
            }
            catch (Exception exception1)
            {
                // SetProjectError followed at once by ClearProjectError records the exception in
                // the Visual Basic Err object and clears it again, so the exception is dropped and
                // execution continues; the same pair is used throughout.
                ProjectData.SetProjectError(exception1);
                ProjectData.ClearProjectError();
            }
            return flag2;
        }
        /// <summary>
        /// Returns the container names the named provider reports, in enumeration order, or an
        /// empty list when the provider cannot be opened or the size query fails.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static List<string> GetKeyContainers( string CSPName = "Microsoft Base Smart Card Crypto Provider")
        {
            
            List<string> list2 = new List<string>();
            IntPtr hProv = IntPtr.Zero;
            bool fResult = false;
            var dataLen = (uint)0 ;
            // Starts as CRYPT_FIRST and becomes CRYPT_NEXT (2) once the first name has been read.
            var flag2 = (uint)1; 
            var readSuccess = false;
            try
            {
                // Provider type 1 is PROV_RSA_FULL; the null container with CRYPT_VERIFYCONTEXT
                // opens the provider without touching any key.
                fResult = CryptAcquireContext(ref hProv, null, CSPName, 1, CRYPT_VERIFYCONTEXT);
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                ProjectData.ClearProjectError();
            }
            if (fResult)
            {
                try
                {
                    // Size query: CRYPT_FIRST with a null buffer sets dataLen to the length of the
                    // longest container name instead of returning a name.
                    readSuccess = CryptGetProvParam(hProv, 2, null, ref dataLen, flag2);
                }
                catch (Exception exception2)
                {
                    ProjectData.SetProjectError(exception2);
                    ProjectData.ClearProjectError();
                }
                if (readSuccess)
                {
                    // One extra character is reserved for the terminator, so a reported length of
                    // 40 gives a capacity of 41.
                    StringBuilder builder = new StringBuilder(((int)(dataLen + 1L)));
                    // Each call sets dataLen to the name it returned, so it is put back to the
                    // longest length before the next call.
                    uint maxLen = dataLen;
                    try
                    {
                        // The loop stops at the first false return, normally when the provider
                        // runs out of containers (ERROR_NO_MORE_ITEMS); names already read stay in
                        // the list.
                        while (CryptGetProvParam(hProv, 2, builder, ref dataLen, flag2))
                        {
                            list2.Add(builder.ToString());
                            flag2 = 2;
                            dataLen = maxLen;
                        }
                    }
                    catch (Exception exception3)
                    {
                        ProjectData.SetProjectError(exception3);
                        ProjectData.ClearProjectError();
                    }
                    Marshal.GetLastWin32Error();
                    if (!hProv.Equals(IntPtr.Zero))
                    {
                        try
                        {
                            // Flags 0 releases the provider handle; hProv is reset afterwards so
                            // the handle cannot be released twice.
                            CryptReleaseContext(hProv, 0);
                        }
                        catch (Exception exception4)
                        {
                            ProjectData.SetProjectError(exception4);
                            ProjectData.ClearProjectError();
                        }
                        hProv = IntPtr.Zero;
                    }
                }
            }
            return list2;
        }

        /// <summary>
        /// Opens the provider's default key container and returns its unique container name, or an
        /// empty string on any failure. CSP_Para and RSA_Provider are replaced only when a
        /// non-empty name is found, handing the caller the objects that opened the key.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static string GetDefaultKey([Optional, DefaultParameterValue("Microsoft Base Smart Card Crypto Provider")] string CSPName, [Optional, DefaultParameterValue(null)] ref RSACryptoServiceProvider RSA_Provider, [Optional, DefaultParameterValue(null)] ref CspParameters CSP_Para)
        {
            CspParameters parameters1 = null;
            RSACryptoServiceProvider provider = null;
            CspKeyContainerInfo info = null;
            string text = "";
            try
            {
                // Type 1 with no container name makes the RSACryptoServiceProvider below open the
                // provider's default container.
                parameters1 = new CspParameters(1, CSPName);
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                ProjectData.ClearProjectError();
            }
            if (!(parameters1 == null))
            {
                try
                {
                    // Constructing the provider opens the container; if that fails it throws, and
                    // the outer catch leaves text empty.
                    provider = new RSACryptoServiceProvider(parameters1);
                    if (!(provider == null))
                    {
                        try
                        {
                            if (!(provider.CspKeyContainerInfo == null))
                            {
                                info = provider.CspKeyContainerInfo;
                            }
                        }
                        catch (Exception exception2)
                        {
                            ProjectData.SetProjectError(exception2);
                            ProjectData.ClearProjectError();
                        }
                        if (!(info == null))
                        {
                            try
                            {
                                if (!(info.UniqueKeyContainerName == null))
                                {
                                    text = info.UniqueKeyContainerName;
                                }
                            }
                            catch (Exception exception3)
                            {
                                ProjectData.SetProjectError(exception3);
                                ProjectData.ClearProjectError();
                            }
                            // Operators.CompareString treats null as an empty string, so both
                            // tests together reject only an empty name.
                            if (!(Operators.CompareString(text, null, false) == 0) && (Operators.CompareString(text, "", false) != 0))
                            {
                                CSP_Para = parameters1;
                                RSA_Provider = provider;
                            }
                        }
                    }
                }
                catch (Exception exception4)
                {
                    ProjectData.SetProjectError(exception4);
                    ProjectData.ClearProjectError();
                }
            }
            return text;
        }

        /// <summary>
        /// Rebuilds the certificate's private key from the same provider type, provider name,
        /// container and key number, but with CspProviderFlags.NoPrompt, so later key use fails
        /// instead of showing a dialog. A certificate whose key is not an RSACryptoServiceProvider
        /// is left unchanged because the cast throws into the catch.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void DisableDialog(ref X509Certificate2 cert)
        {
            try
            {
                if ((cert != null) && cert.HasPrivateKey)
                {
                    CspParameters provParams = new CspParameters();
                    RSACryptoServiceProvider rsaPrivateKey = new RSACryptoServiceProvider();
                    rsaPrivateKey = (RSACryptoServiceProvider)cert.PrivateKey;
                    // KeyNumber is copied so that the same exchange or signature key
                    // (AT_KEYEXCHANGE 1 or AT_SIGNATURE 2) is reopened.
                    provParams = new CspParameters(rsaPrivateKey.CspKeyContainerInfo.ProviderType, rsaPrivateKey.CspKeyContainerInfo.ProviderName)
                    {
                        KeyContainerName = rsaPrivateKey.CspKeyContainerInfo.KeyContainerName,
                        KeyNumber = (int)rsaPrivateKey.CspKeyContainerInfo.KeyNumber,
                        Flags = CspProviderFlags.NoPrompt
                    };
                    // The certificate's key is opened again with NoPrompt and set as its private key.
                    cert.PrivateKey = new RSACryptoServiceProvider(provParams);
                }
            }
            catch (Exception exception1)
            {
                ProjectData.SetProjectError(exception1);
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Gives pin to the private key of certificate, or to RSA when the certificate has no
        /// usable key, so later key use needs no prompt. Returns true on success; on failure
        /// LastErr holds an exception message or a fixed text naming the failing step.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool SetPinForPrivateKey(ref X509Certificate2 certificate, string pin, [Optional, DefaultParameterValue(null)] ref RSACryptoServiceProvider RSA, [Optional, DefaultParameterValue("")] ref string LastErr)
        {
            bool sucess = false;
            bool error = false;
            bool acquireSuccess = false;
            bool setProvider = false;
            bool setCert = false;
            // A null PIN becomes empty and is trimmed; an empty result makes the method return
            // false without changing LastErr.
            if (pin == null)
            {
                pin = "";
            }
            pin = pin.Trim();
            if ((!(certificate == null) || !(RSA == null)) && (Operators.CompareString(pin, "", false) != 0))
            {
                bool flag = false;
                try
                {
                    // A null certificate throws here; the catch leaves flag false, so the RSA
                    // argument decides whether to go on.
                    if (certificate.HasPrivateKey)
                    {
                        flag = true;
                    }
                }
                catch (Exception exception1)
                {
                    ProjectData.SetProjectError(exception1);
                    ProjectData.ClearProjectError();
                }
               
                    // Fails with "no private key" only when neither the certificate nor RSA offers
                    // a key.
                    if (!(flag | (RSA != null)))
                    {
                        LastErr = "no private key";
                        error = true;
                    }
                    else
                    {
                        RSACryptoServiceProvider provider = null;
                        if (certificate != null)
                        {
                            try
                            {
                                // The cast throws for keys of another type; the catch then falls
                                // back to RSA or, without one, records the message and marks an
                                // error.
                                provider = (RSACryptoServiceProvider)certificate.PrivateKey;
                            }
                            catch (Exception exception3)
                            {
                                ProjectData.SetProjectError(exception3);
                                Exception exception = exception3;
                                try
                                {
                                    if (RSA != null)
                                    {
                                        provider = RSA;
                                    }
                                    else
                                    {
                                        LastErr = exception.Message;
                                        error = true;
                                    }
                                }
                                catch (Exception exception4)
                                {
                                    ProjectData.SetProjectError(exception4);
                                    Exception exception2 = exception4;
                                    LastErr = exception.Message;
                                    error = true;
                                    ProjectData.ClearProjectError();
                                }
                                ProjectData.ClearProjectError();
                            }
                        }
                        // Covers a null certificate, where the block above was skipped, and a
                        // certificate without a private key, whose PrivateKey is null.
                        if (provider == null & RSA != null)
                        {
                            provider = RSA;
                        }
                        // Only fills an empty LastErr, so a message recorded by the catch above is
                        // kept.
                        if ((provider == null) && (Operators.CompareString(LastErr.Trim(), "", false) == 0))
                        {
                            LastErr = "no private key";
                        }
                        if (!(error || (provider == null)))
                        {
                            // phProv receives a second handle to the key's container; for the PIN
                            // "1234" the buffer built below holds five bytes, the last one zero.
                            IntPtr phProv = IntPtr.Zero;
                            // The CryptoAPI PIN parameter takes the PIN as null-terminated ASCII
                            // bytes, unlike the CNG path which uses UTF-16.
                            byte[] bytes = Encoding.ASCII.GetBytes(pin + "\0");
                            try
                            {
                                // 0x40 is CryptContextFlags.Silent: the context for the key's own
                                // container, provider and type opens without any UI and fails
                                // rather than prompts.
                                acquireSuccess = CryptAcquireContext(ref phProv, provider.CspKeyContainerInfo.KeyContainerName, provider.CspKeyContainerInfo.ProviderName, provider.CspKeyContainerInfo.ProviderType, 0x40);
                            }
                            catch (Exception exception5)
                            {
                                ProjectData.SetProjectError(exception5);
                                Exception exception2 = exception5;
                                LastErr = exception2.Message;
                                error = true;
                                ProjectData.ClearProjectError();
                            }
                            // Without a CryptoAPI handle the PIN is tried through CNG; that
                            // attempt counts only when SetCNGPIN returns true and leaves LastErr
                            // empty.
                            if (!acquireSuccess && (phProv == IntPtr.Zero))
                            {
                                try
                                {
                                    if ( SetCNGPIN( ref certificate, pin, ref LastErr) && (Operators.CompareString(LastErr, "", false) == 0))
                                    {

                                        sucess = true;
                                        error = false;
                                    }
                                }
                                catch (Exception exception6)
                                {
                                    ProjectData.SetProjectError(exception6);
                                    ProjectData.ClearProjectError();
                                }
                            }
                            if (!sucess)
                            {
                                // The fixed text is set only when no earlier message exists.
                                if (!acquireSuccess && (Operators.CompareString(LastErr.Trim(), "", false) == 0))
                                {
                                    LastErr = "CryptAcquireContext failed";
                                }
                                if (!error && acquireSuccess)
                                {
                                    try
                                    {
                                        // 0x20 is CryptParameter.KeyExchangePin; success here
                                        // already makes the method return true, even with no
                                        // certificate or when attaching the handle later fails and
                                        // LastErr holds a message.
                                        setProvider = CryptSetProvParam(phProv, 0x20, bytes, 0);
                                        if (setProvider)
                                        {
                                            sucess = true;
                                        }
                                    }
                                    catch (Exception exception7)
                                    {
                                        ProjectData.SetProjectError(exception7);
                                        Exception exception2 = exception7;
                                        LastErr = exception2.Message;
                                        error = true;
                                        ProjectData.ClearProjectError();
                                    }
                                    if (!(setProvider || (Operators.CompareString(LastErr.Trim(), "", false) != 0)))
                                    {
                                        LastErr = "CryptSetProvParam failed";
                                    }
                                    if (!error && setProvider && certificate != null)
                                    {
                                        try
                                        {
                                            // CertificateProperty.CryptoProviderHandle has the
                                            // value 1; this stores phProv, which already holds the
                                            // PIN, on the certificate context as its key provider
                                            // handle.
                                            setCert = CertSetCertificateContextProperty(certificate.Handle, CertificateProperty.CryptoProviderHandle, 0, phProv);
                                        }
                                        catch (Exception exception8)
                                        {
                                            ProjectData.SetProjectError(exception8);
                                            Exception exception2 = exception8;
                                            LastErr = exception2.Message;
                                            error = true;
                                            ProjectData.ClearProjectError();
                                        }
                                        if (!(setCert || (Operators.CompareString(LastErr.Trim(), "", false) != 0)))
                                        {
                                            LastErr = "CertSetCertificateContextProperty failed";
                                        }
                                        if (setCert && !error)
                                        {
                                            // Clears any message the caller passed in, since the
                                            // whole CryptoAPI path succeeded.
                                            LastErr = "";
                                            sucess = true;
                                        }
                                    }
                                }
                            }
                        }
                }
            }
            return sucess;
        }

        /// <summary>
        /// Sets pin on a CNG RSA key through the provider's SmartCardPin property. Returns false
        /// and leaves LastErr unchanged when the certificate's RSA key is absent or is not an
        /// RSACng; unlike SetPinForPrivateKey, an empty PIN is still sent.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool SetCNGPIN(ref X509Certificate2 certificate, string pin, [Optional, DefaultParameterValue("")] ref string LastErr)
        {
            bool sucess = false;
            bool error = false;
            if (pin == null)
            {
                pin = "";
            }
            pin = pin.Trim();
            RSACng key = null;
            try
            {
              // The as cast yields null for any other RSA type instead of throwing; a null
              // certificate throws here and its message goes to LastErr.
              key = RSACertificateExtensions.GetRSAPrivateKey(certificate) as RSACng;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                LastErr = exception.Message;
                error = true;
                ProjectData.ClearProjectError();
            }
            if ((key != null) && !error)
            {
                // The property takes the PIN as UTF-16 with no terminating zero, so "1234" becomes
                // eight bytes.
                byte[] propertyBytes = Encoding.Unicode.GetBytes(pin);
                try
                {
                    CngProperty prop = new CngProperty("SmartCardPin", propertyBytes, CngPropertyOptions.None);
                    if (prop.Name != null)
                    {
                        // Setting the property on the key handle can throw when the provider
                        // refuses it; the catch then stores that message and returns false.
                        key.Key.SetProperty(prop);
                        LastErr = "";
                        sucess = true;
                    }
                }
                catch (Exception exception3)
                {
                    ProjectData.SetProjectError(exception3);
                    Exception exception2 = exception3;
                    LastErr = exception2.Message;
                    error = true;
                    ProjectData.ClearProjectError();
                }
            }
            return sucess;
        }

        // Nested Types
        public struct CERT_CONTEXT
        {
            /// <summary>
            /// Fields keep the order of the native CERT_CONTEXT, matching the sequential layout C#
            /// uses for structs by default.
            /// </summary>
            public int dwCertEncodingType;
            public byte[] pbCertEncoded;
            public int cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }

        public struct CERT_INFO
        {
            /// <summary>
            /// Follows the native CERT_INFO layout; rgExtension points to cExtension extension
            /// entries.
            /// </summary>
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

        public struct CERT_PUBLIC_KEY_INFO
        {
            public NativeCrypto.CRYPT_ALGORITHM_IDENTIFIER Algorithm;
            public NativeCrypto.CRYPT_BIT_BLOB PublicKey;
        }

        public struct CRYPTOAPI_BLOB
        {
            /// <summary>
            /// cbData is the number of bytes in the block that pbData points to.
            /// </summary>
            public int cbData;
            public IntPtr pbData;
        }

        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            /// <summary>
            /// The algorithm's object identifier, marshaled as an ANSI string pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public NativeCrypto.CRYPTOAPI_BLOB Parameters;
        }

        public struct CRYPT_BIT_BLOB
        {
            public int cbData;
            public byte[] pbData;
            /// <summary>
            /// cUnusedBits counts the trailing bits of the last byte that are not part of the
            /// value.
            /// </summary>
            public int cUnusedBits;
        }

        public enum CertificateProperty
        {
            None,
            /// <summary>
            /// CryptoProviderHandle takes the implicit value 1, the identifier that
            /// SetPinForPrivateKey passes to CertSetCertificateContextProperty.
            /// </summary>
            CryptoProviderHandle
        }

        public enum CryptContextFlags
        {
            None,
            /// <summary>
            /// Silent (0x40) matches the flags value SetPinForPrivateKey passes literally to
            /// CryptAcquireContext.
            /// </summary>
            Silent = 0x40
        }

        public enum CryptParameter
        {
            None,
            /// <summary>
            /// KeyExchangePin (0x20) matches the parameter number SetPinForPrivateKey passes
            /// literally to CryptSetProvParam.
            /// </summary>
            KeyExchangePin = 0x20
        }

        public struct FILETIME
        {
            /// <summary>
            /// Low and high 32-bit halves of a 64-bit Windows file time, low half first.
            /// </summary>
            public int dwLowDateTime;
            public int dwHighDateTime;
        }

        public enum HashTypes
        {
            /// <summary>
            /// Values start at 1, so zero names no hash type.
            /// </summary>
            SHA1 = 1,
            SHA256 = 2,
            SHA384 = 3,
            RIPEMD160 = 4,
            SHA512 = 5
        }
    }
}
