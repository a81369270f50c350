/*
 * Declares the COM contracts through which a host reaches the provider class: an event interface
 * bound only through IDispatch, a large interface whose members carry fixed dispatch numbers, and
 * an enum that tells a Kerberos container lookup how to treat an empty NFC value. Alongside them
 * sit static helpers that keep no shared state. AdminCheck reads the elevation flag of the current
 * process token and, only when it is set, passes certificate bytes from embedded resources to two
 * installer classes. NativeHelperMethods derives boot time and uptime from GetTickCount64,
 * SidHelper turns an account name into a string SID, and ServiceHelper starts or restarts the
 * smart card service within a 30-second budget.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;
using System.Runtime.Serialization;
using System.Runtime.ExceptionServices;
using System.Security;
using SerialNumberEventArgs = MiroFensario.SerialNumberEventArgs;

namespace DortaLia {

internal partial class provider : provider._provider, iprovider, ISerializable
{
    /// <summary>
    /// Takes no arguments, matching the shape of CardRemoved in the event interface below.
    /// </summary>
    public delegate void CardRemovedEventHandler();

    /// <summary>
    /// Because this interface is IDispatch-only, late-bound COM clients reach its events by DispId
    /// alone, so the numbers 1 and 2 must stay as they are even if members are renamed.
    /// </summary>
    [Guid("9cf9c800-26f2-4f87-8a82-61b19ee26fe6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface __provider
    {
        /// <summary>
        /// Raised with the sender and a SerialNumberEventArgs; the argument type comes from the
        /// alias declared in the using list.
        /// </summary>
        [DispId(1)]
        void NewCardSerialNumber(object sender, SerialNumberEventArgs e);
        [DispId(2)]
        void CardRemoved();
    }

    /// <summary>
    /// With no InterfaceType attribute, COM interop exposes this as a dual interface, so both the
    /// Guid and the member order matter to clients compiled against it, while DispIds serve
    /// late-bound callers.
    /// </summary>
    [Guid("cafe5c47-2457-48d6-9917-9151f81c11d7")]
    [ComVisible(true)]
    public interface _provider
    {
        /// <summary>
        /// The string is passed by ref, so the method writes its result back into the caller's
        /// variable instead of returning it.
        /// </summary>
        [DispId(1)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void translate(ref string InputString);
        [DispId(2)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool HideShowCharacters();
        [DispId(3)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool HideUsernameField();
        [DispId(4)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool RestartSmartCardServiceIfNoReaderDetected();
        [DispId(5)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool Always_ShowOptionalSecretField();
        [DispId(6)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool Hide_OptionalSecretField();
        [DispId(7)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool Hide_TOTPField();
        [DispId(8)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool DoNotAllowMagicWords();
        [DispId(9)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool Is_OptionalSecretFieldRequired();
        /// <summary>
        /// Unlike most neighbours, this member carries only a DispId, without the corrupted-state
        /// and security attributes.
        /// </summary>
        [DispId(10)]
        bool FolderHasFiles(string folderPath);
        [DispId(11)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string Get_UPN_From_SID(string SID = "");
        [DispId(12)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string UsernameString();
        [DispId(13)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string FailedCredentials();
        [DispId(14)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string OptionalSecretOrPassword();
        [DispId(15)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string TOTPorPIN();
        [DispId(16)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string ConfirmPassword();
        [DispId(17)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string CodeBLogon();
        [DispId(18)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string EnterYourCredentials();
        [DispId(19)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string UnmaskFields();
        [DispId(20)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        int ActiveField();
        [DispId(21)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string TranslateIt(string InputString);
        [DispId(22)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void UnloadMifare();
        [DispId(23)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool UsernamePasswordAllowed(string User);
        [DispId(24)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void Start_WebPing(string licenseKey = "");
        [DispId(25)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool DoesNFCCardExist(string CardSerial);
        /// <summary>
        /// ReaderName, ContainerName and LoggingData are ref parameters that carry results back,
        /// while Matching takes one of the NFCMatchingWhenEmpty values declared at the end of this
        /// class.
        /// </summary>
        [DispId(26)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool KerberosContainerName(string UPN, ref string ReaderName, ref string ContainerName, string PIN, string NFC, provider.NFCMatchingWhenEmpty Matching, ref string LoggingData);
        /// <summary>
        /// Read-only to COM: only a getter is declared, and it repeats the property's DispId so
        /// both resolve to the same dispatch number.
        /// </summary>
        [DispId(27)]
        string KerberosCSP
        {
            [DispId(27)]
            get;
        }
        [DispId(28)]
        bool HasKerberosData
        {
            [DispId(28)]
            get;
        }
        [DispId(29)]
        string CodeBKerberosFolder
        {
            [DispId(29)]
            get;
        }
        /// <summary>
        /// The parameter type is the CredentialProviderTypes enum nested in iprovider, which the
        /// provider class also implements.
        /// </summary>
        [DispId(30)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string GetRegSTR(iprovider.CredentialProviderTypes WhichCredentialsProvider);
        /// <summary>
        /// Has the same signature as ISerializable.GetObjectData, which the class implements too,
        /// so one method serves both contracts.
        /// </summary>
        [DispId(31)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void GetObjectData(SerializationInfo Info, StreamingContext Context);
        /// <summary>
        /// C# default values cannot be given to ref parameters, so Optional with
        /// DefaultParameterValue lets COM callers omit PIN and receive an empty string.
        /// </summary>
        [DispId(32)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void X509_Password(ref string Username, ref string Token, ref string additionalData, [Optional, DefaultParameterValue("")] ref string PIN);
        [DispId(33)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void CopyRemoteFiles(string FolderName, string Extension, string LocalFolder = "", string RemoteTokenPath = "");
        /// <summary>
        /// ValidatedCredentials and outCardSerialUsed are ref outputs with COM defaults of false
        /// and empty; inEnteredPIN is an ordinary optional input.
        /// </summary>
        [DispId(34)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void SerialUser_Password(ref string Username, ref string Token, ref string additionalData, [Optional, DefaultParameterValue(false)] ref bool ValidatedCredentials, [Optional, DefaultParameterValue("")] ref string outCardSerialUsed, string inEnteredPIN = "");
        [DispId(35)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string GetOIDCFolder();
        [DispId(36)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string GetWWPFolder();
        [DispId(37)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool UseWWPassKerberos();
        [DispId(38)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void OIDCUser_Password(ref string Username, ref string UserPIN, ref string additionalData, [Optional, DefaultParameterValue(false)] ref bool validatedoidc);
        [DispId(39)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void Validate_Bluetooth(ref string Username, ref string UserPass, ref string PIN, ref bool Validated, [Optional, DefaultParameterValue(false)] ref bool NeverDoAction, [Optional, DefaultParameterValue("0")] ref string BlueAction);
        [DispId(40)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        bool Find2FaUser(ref string DomainUserOut, ref string AliasOut, ref string CardSerialout);
        /// <summary>
        /// Takes an optional extension; an empty default is passed when the caller leaves it out.
        /// </summary>
        [DispId(41)]
        FileInfo[] SortFileInfos(FileInfo[] files, string extension = "");
        [DispId(42)]
        string[] SortFilenames(string[] files, string extension = "");
        [DispId(43)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void TOTPUser_Password(ref string Username, ref string Token, ref string additionalData, [Optional, DefaultParameterValue(false)] ref bool validated, [Optional, DefaultParameterValue("")] ref string outCardSerialUsed);
        [DispId(44)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        string DefaultSerialPIN();
        /// <summary>
        /// Only a getter is exposed, so a COM client can read the count but not set it.
        /// </summary>
        [DispId(45)]
        int Cards
        {
            [DispId(45)]
            get;
        }
        [DispId(46)]
        bool UseCardsOrCertificates
        {
            [DispId(46)]
            get;
        }
        [DispId(47)]
        bool Use_AD_altSecurityIdentities
        {
            [DispId(47)]
            get;
        }
        [DispId(48)]
        bool UseTOTP
        {
            [DispId(48)]
            get;
        }
        [DispId(49)]
        bool UseOIDC
        {
            [DispId(49)]
            get;
        }
        [DispId(50)]
        bool UseBluetooth
        {
            [DispId(50)]
            get;
        }
        /// <summary>
        /// Carries the highest dispatch number, 51; new members need fresh numbers so existing
        /// late-bound callers keep binding correctly.
        /// </summary>
        [DispId(51)]
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        void User_Password(ref string Username, ref string Token);
    }

    internal sealed partial class cv
    {
        /// <summary>
        /// Ranks a file by its extension: 0 when the lowercased extension equals auc and auc is not
        /// empty, 2 for ".token", and 1 for everything else. CompareString with false is a binary
        /// comparison, so only the file side is lowercased. For example "a.TOKEN" gives ".token"
        /// and ranks 2, unless auc is exactly ".token", in which case it ranks 0. A file with no
        /// extension yields "" and ranks 1.
        /// </summary>
        [SpecialName]
        internal int aud(string @file)
        {
            string obj1 = Path.GetExtension(@file).ToLowerInvariant();
            int result;
            if (!string.IsNullOrEmpty(this.auc) && Operators.CompareString(obj1, this.auc, false) == 0)
            {
                result = 0;
            }
            else if (Operators.CompareString(obj1, ".token", false) == 0)
                result = 2;
            else
                result = 1;
            return result;
        }
    }

    /// <summary>
    /// The members take the implicit values 0, 1 and 2, so reordering them changes what a numeric
    /// argument from a COM caller means.
    /// </summary>
    public enum NFCMatchingWhenEmpty
    {
        ReturnAny,
        ReturnOnlyWithoutNFC,
        ReturnOnlyWithNFC,
    }
}

/// <summary>
/// Queries the elevation state of the current process through the Win32 token API, opening and
/// closing its own handle on every call.
/// </summary>
internal class AdminCheck
{
    /// <summary>
    /// TOKEN_QUERY (8) is the access right needed to read token information, and 20 is the
    /// TokenElevation member of the token information class enumeration.
    /// </summary>
    const int TOKEN_QUERY = 8;
    const int TokenElevation = 20;

    /// <summary>
    /// Declared with an out int because TokenElevation returns a single DWORD; callers pass
    /// Marshal.SizeOf of an int, which is 4, as the buffer length.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetTokenInformation(IntPtr hToken, int tokenInfoClass, out int tokenInformation, int tokenInformationLength, ref int returnLength);

    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr processHandle, int desiredAccess, ref IntPtr tokenHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// When the process token reports elevation, passes certificate bytes from the embedded
    /// resources to CertificateInstallerRoot and then to RootCertInstaller. Without elevation
    /// nothing is installed, and every failure along the way is swallowed, so the method never
    /// throws to its caller.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    [SecurityCritical]
    public static void registerTrustedRootCert()
    {
        int TokenInformation = 0;
        IntPtr tokenHandle = IntPtr.Zero;
        bool IsAdministratorVal = false;
        int ReturnLength = default;

        try
        {
            // When opening fails, the flag is set false; the following query then also fails and
            // leaves it false, so no install follows.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, ref tokenHandle))
            {
                IsAdministratorVal = false;
            }
            if (GetTokenInformation(tokenHandle, TokenElevation, out TokenInformation, Marshal.SizeOf(TokenInformation), ref ReturnLength))
            {
                IsAdministratorVal = TokenInformation != 0;
            }
            else
            {
                IsAdministratorVal = false;
            }
        }
        finally
        {
            // The handle is closed only if OpenProcessToken actually filled it in, and the finally
            // block does this even if the query throws.
            if (tokenHandle != IntPtr.Zero)
                CloseHandle(tokenHandle);
        }


        if (IsAdministratorVal)
        {
            // Starts as an empty array, so a failed resource read leaves length 0 and the size
            // check below skips both installers.
            byte[] codeB = new byte[0];
            try
            {
                codeB = DortaLia.My.Resources.Resources.CodeSigning_codeb;
            }
            catch (Exception ex)
            {
            }
            try
            {
                // Each installer runs in its own try, so a failure in the first still lets the
                // second receive the same bytes.
                if (codeB != null && codeB.Count() > 100) // seems to be valid certificate in resources
                {
                    try
                    {
                        CertificateInstallerRoot.InstallCertificate(codeB);
                    }
                    catch (Exception ex)
                    {
                    }
                    try
                    {
                        RootCertInstaller.EnsureRootCertInstalled(codeB, null);
                    }
                    catch (Exception ex)
                    {
                    }

                }
            }
            catch (Exception ex)
            {
            }
        }
    }
    /// <summary>
    /// Returns true only when the token opens, the query succeeds and TokenIsElevated is nonzero;
    /// every other path returns false. The finally block closes the handle even on the early
    /// returns.
    /// </summary>
    [HandleProcessCorruptedStateExceptions]
    [SecurityCritical]
    public static bool IsRunAsAdmin()
    {
        int ReturnLength = default;
        int TokenInformation = 0;

        IntPtr tokenHandle = IntPtr.Zero;
        try
        {
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, ref tokenHandle))
            {
                return false;
            }

            if (GetTokenInformation(tokenHandle, TokenElevation, out TokenInformation, Marshal.SizeOf(TokenInformation), ref ReturnLength))
            {
                return TokenInformation != 0;
            }

            return false;
        }
        finally
        {
            if (tokenHandle != IntPtr.Zero)
                CloseHandle(tokenHandle);
        }
    }
}

/// <summary>
/// StandardModule is the Visual Basic module marker, which lets VB callers use these shared members
/// without qualifying them by class name.
/// </summary>
[StandardModule]
    internal sealed class NativeHelperMethods
    {
        /// <summary>
        /// Returns the milliseconds elapsed since the system started, as a 64-bit value.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern long GetTickCount64();

        /// <summary>
        /// Milliseconds times 10,000 gives 100-nanosecond ticks, so an uptime of 3,600,000 ms
        /// becomes 36,000,000,000 ticks, and the boot time is one hour before now. The result is
        /// local time, and the "/" in the format string is replaced by the current culture's date
        /// separator.
        /// </summary>
        public static string boottime()
        {
            string val12;
            val12 = DateTime.Now.Subtract(new TimeSpan(10000L * GetTickCount64())).ToString("dd/MM/yyyy HH:mm:ss");
            var val90 = uptimeSEC();
            return val12;
        }
        /// <summary>
        /// Computes the boot moment the same way, reads the clock again, and asks DateDiff for the
        /// difference in seconds, which comes back as a whole number held in a double.
        /// </summary>
        public static double uptimeSEC()
        {
            var val1 = DateTime.Now.Subtract(new TimeSpan(10000L * NativeHelperMethods.GetTickCount64()));
            var val2 = DateTime.Now;
            var val3 = DateAndTime.DateDiff(DateInterval.Second, val1, val2, FirstDayOfWeek.Sunday, FirstWeekOfYear.Jan1);
            return val3;
        }
        /// <summary>
        /// Gives the boot moment as UTC ticks counted from the start of DateTime's range.
        /// </summary>
        public static long boottimeInTicks()
        {
            long val1 = DateTime.Now.Subtract(new TimeSpan(10000L * NativeHelperMethods.GetTickCount64())).ToUniversalTime().Ticks;
            return val1;
        }
        /// <summary>
        /// Converts the UTC boot moment to seconds since the Unix epoch. Math.Round uses to-even
        /// rounding by default, so a difference of 12.5 s becomes 12 and 13.5 s becomes 14.
        /// </summary>
        public static long boottimeInSconds()
        {
            long result;
            DateTime dt0 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            result = (long)Math.Round((DateTime.Now.Subtract(new TimeSpan(10000L * NativeHelperMethods.GetTickCount64())).ToUniversalTime() - dt0).TotalSeconds);
            return result;
        }
        /// <summary>
        /// Returns an empty string instead of throwing when boottime fails.
        /// </summary>
        public static string GetBootTimeSTR()
        {
            string result = "";
            try
            {
                result = NativeHelperMethods.boottime();
            }
            catch (Exception ex)
            {
                result = "";
            }
            return result;
        }
    }

    class SidHelper
    {
        /// <summary>
        /// Passing null for systemName makes the lookup run on the local computer.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool LookupAccountName(
        [MarshalAs(UnmanagedType.LPTStr)] string systemName,
        [MarshalAs(UnmanagedType.LPTStr)] string accountName,
        IntPtr sid,
        ref int cbSid,
        StringBuilder referencedDomainName,
        ref int cbReferencedDomainName,
        out int peUse);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool ConvertSidToStringSid(
            IntPtr sid,
            [MarshalAs(UnmanagedType.LPTStr)] ref string stringSid);

        /// <summary>
        /// Reads the SID of the identity the current thread runs under, in its "S-1-..." string
        /// form.
        /// </summary>
        public static string GetCurrentUserSID()
        {
            return WindowsIdentity.GetCurrent().User.Value;
        }
        /// <summary>
        /// Tries the native lookup first and then normalizes the result: null becomes "", a string
        /// without "-" becomes "", and braces are stripped, so "{S-1-5-18}" becomes "S-1-5-18".
        /// Only if that leaves "" does it fall back to NTAccount.Translate, after which the same
        /// normalization runs again. Exceptions are swallowed at each step, so the method returns a
        /// string and never null.
        /// </summary>
        public static string GetSidFromUsername(string username)
        {
            string retsid = "";
            try
            {
                retsid = GetSid(username);
            }
            catch (Exception ex)
            {
                retsid = "";
            }
            try
            {
                if (retsid == null)
                {
                    retsid = "";
                }
                if (retsid.Contains("-") == false)
                {
                    retsid = "";
                }
                if (retsid.Contains("{"))
                {
                    retsid = retsid.Replace("{", "");
                }
                if (retsid.Contains("}"))
                {
                    retsid = retsid.Replace("}", "");
                }
            }
            catch (Exception ex)
            {
            }
            if (Operators.CompareString(retsid, "", false) == 0)
            {
                try
                {
                    NTAccount account = new NTAccount(username);
                    retsid = account.Translate(typeof(SecurityIdentifier)).ToString();
                }
                catch (Exception ex)
                {
                    retsid = "";
                }
            }
            try
            {
                if (retsid == null)
                {
                    retsid = "";
                }
                if (retsid.Contains("-") == false)
                {
                    retsid = "";
                }
                if (retsid.Contains("{"))
                {
                    retsid = retsid.Replace("{", "");
                }
                if (retsid.Contains("}"))
                {
                    retsid = retsid.Replace("}", "");
                }
            }
            catch (Exception ex)
            {
            }
            return retsid;
        }
        /// <summary>
        /// Uses the usual two-call pattern: the first LookupAccountName call passes zero sizes and
        /// only fills cbsid and cbdomain with the buffer sizes needed; the second call fills
        /// buffers allocated to those sizes. The SID is then converted to its string form, and a
        /// null result is mapped to "" by GetSidFromUsername.
        /// </summary>
        public static string GetSid(string name)
        {
            IntPtr ptrsid = System.IntPtr.Zero;
            int cbsid = 0;
            int cbdomain = 0;
            int val;
            var domain = new StringBuilder();
            var bresult = LookupAccountName(null, name, ptrsid, ref cbsid, domain, ref cbdomain, out val);
            var last_err = Marshal.GetLastWin32Error();
            domain = new StringBuilder(cbdomain);
            ptrsid = Marshal.AllocHGlobal(cbsid);
            try
            {
                bresult = LookupAccountName(null, name, ptrsid, ref cbsid, domain, ref cbdomain, out val);
                last_err = Marshal.GetLastWin32Error();
                string sid = null;
                bresult = ConvertSidToStringSid(ptrsid, ref sid);
                last_err = Marshal.GetLastWin32Error();
                return sid;
            }
            finally
            {
                // The unmanaged SID buffer is freed in finally, so it is released whether the
                // conversion succeeds or throws.
                if (ptrsid != System.IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrsid);
                }
            }
        }
    }

    class ServiceHelper
    {

        /// <summary>
        /// Works on the Windows smart card service, "SCardSvr". If it is not running, the method
        /// starts it, waits up to 15 s and returns true even if the start fails. If it is running,
        /// it stops and then starts it, and both waits share one 30-second budget tracked by the
        /// stopwatch. For example, a stop that takes 12 s leaves 18 s for the start.
        /// </summary>
        public static bool RestartSmartCardService()
        {
            TimeSpan timeout = TimeSpan.FromSeconds(30);
            var sw = Stopwatch.StartNew();

            try
            {
                using (var sc = new ServiceController("SCardSvr"))
                {
                    sc.Refresh();

                    // not running → just start it
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        try
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 15));
                        }
                        catch (Exception e)
                        {
                        }
                        return true;
                    }

                    // ---- STOP phase ----
                    TimeSpan remaining = GetRemainingTime(sw, timeout);
                    // This is reached only if querying the status used up the whole budget; the
                    // method then returns false without stopping the service.
                    if (remaining <= TimeSpan.Zero)
                        return false;

                    sc.Stop();
                    // WaitForStatus throws System.ServiceProcess.TimeoutException when the time
                    // runs out, and the first outer catch handles that case.
                    sc.WaitForStatus(
                        ServiceControllerStatus.Stopped,
                        remaining);
                    // ---- START phase ----
                    remaining = GetRemainingTime(sw, timeout);
                    if (remaining <= TimeSpan.Zero)
                    {
                        // With no budget left after stopping, a start is still attempted without
                        // waiting so the service is not left down, but the result reports failure.
                        try
                        {
                            sc.Start();
                        }
                        catch (Exception e)
                        {
                        }
                        return false;
                    }
                    try
                    {
                        // A timeout while waiting for Running is caught here, so the method still
                        // returns true in that case.
                        sc.Start();
                        sc.WaitForStatus(
                            ServiceControllerStatus.Running,
                            remaining);
                    }
                    catch (Exception e)
                    {
                    }
                    return true;
                }
            }
            catch (System.ServiceProcess.TimeoutException tex)
            {
                // The specific timeout catch must come before the general Exception catch. Both
                // try one more start on a new controller and return false.
                try
                {
                    sw.Stop();
                }
                catch (Exception ex)
                {
                }
                try
                {
                    var sc = new ServiceController("SCardSvr");
                    sc.Start();
                }
                catch (Exception ex)
                {
                }
                return false;
            }
            catch (Exception ex)
            {
                try
                {
                    sw.Stop();
                }
                catch (Exception e)
                {
                }
                try
                {
                    var sc = new ServiceController("SCardSvr");
                    sc.Start();
                }
                catch (Exception e)
                {
                }
                return false;
            }
            finally
            {
                // Stopping an already stopped Stopwatch has no effect, so the repeated Stop calls
                // in the catches and here do no harm.
                try
                {
                    sw.Stop();
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Clamps the time left at zero: with 30 s total and 31 s elapsed, the difference is -1 s
        /// and Zero is returned, so callers never pass a negative timeout.
        /// </summary>
        private static TimeSpan GetRemainingTime(Stopwatch sw, TimeSpan total)
        {
            TimeSpan remaining = total - sw.Elapsed;
            return remaining < TimeSpan.Zero
                ? TimeSpan.Zero
                : remaining;
        }

    }

}
