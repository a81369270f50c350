using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
using DortaLia;

namespace NorriZo
{
/// <summary>
/// Module of static helpers that gathers the current user's names and security identifier and
/// records the links between them under the MiteTia\User registry keys; every public method
/// swallows its own exceptions so callers never see a failure.
/// </summary>
[StandardModule]
    internal sealed class UserDataProperties
    {
        /// <summary>
        /// GetUserData passes format 8 (NameUserPrincipal) with a 1024-character buffer and treats
        /// a nonzero return as success.
        /// </summary>
        [DllImport("secur32.dll", CharSet = CharSet.Auto, SetLastError = false)]
        private static extern int GetUserNameEx([In] int nameFormat, [Optional][In][Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder userName, [Optional][In] [Out][MarshalAs(UnmanagedType.U4)] ref int userNameSize);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken([In] IntPtr ProcessHandle,   [In] uint DesiredAccess,   [In] [Out] ref IntPtr TokenHandle);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GetTokenInformation([In] IntPtr TokenHandle,   [In] TOKEN_INFORMATION_CLASS TokenInformationClass,   [Optional][In] IntPtr TokenInformation,   [In] uint TokenInformationLength,   [In] [Out]  ref uint ReturnLength);
        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ConvertSidToStringSid([In] IntPtr pSID,   [In] [Out] ref IntPtr strSID);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = false)]
        private static extern IntPtr LocalFree([In] IntPtr hMem);
        [DllImport("kernel32.dll", SetLastError = false)]
        private static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle([In] IntPtr hObject);
        private const uint TOKEN_QUERY = 8U;
        /// <summary>
        /// Values match the Windows EXTENDED_NAME_FORMAT numbering, because GetUserNameEx receives
        /// the raw integer.
        /// </summary>
        private enum EXTENDED_NAME_FORMAT
        {
            NameUnknown = 0,
            NameFullyQualifiedDN = 1,
            NameSamCompatible = 2,
            NameDisplay = 3,
            NameUniqueId = 6,
            NameCanonical = 7,
            NameUserPrincipal = 8,
            NameCanonicalEx = 9,
            NameServicePrincipal = 10,
            NameDnsDomain = 12
        }
        /// <summary>
        /// Layout matches the native structure so PtrToStructure can read it. Sid points into the
        /// token buffer that GetCurrentUserSID allocates, not into separate memory.
        /// </summary>
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }
        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }
        /// <summary>
        /// The numbering must match the native enumeration, because the value is passed straight to
        /// GetTokenInformation. TokenUser is the only member used here.
        /// </summary>
        private enum TOKEN_INFORMATION_CLASS
        {
            TokenUser = 1,
            TokenGroups = 2,
            TokenPrivileges = 3,
            TokenOwner = 4,
            TokenPrimaryGroup = 5,
            TokenDefaultDacl = 6,
            TokenSource = 7,
            TokenType = 8,
            TokenImpersonationLevel = 9,
            TokenStatistics = 10,
            TokenRestrictedSids = 11,
            TokenSessionId = 12,
            TokenGroupsAndPrivileges = 13,
            TokenSessionReference = 14,
            TokenSandBoxInert = 15,
            TokenAuditPolicy = 16,
            TokenOrigin = 17,
            TokenElevationType = 18,
            TokenLinkedToken = 19,
            TokenElevation = 20,
            TokenHasRestrictions = 21,
            TokenAccessInformation = 22,
            TokenVirtualizationAllowed = 23,
            TokenVirtualizationEnabled = 24,
            TokenIntegrityLevel = 25,
            TokenUIAccess = 26,
            TokenMandatoryPolicy = 27,
            TokenLogonSid = 28
        }
        /// <summary>
        /// Returns the UPN for SID, or "" when none is found. A null SID becomes "", and a blank
        /// one becomes the current user's SID; the caller sees both changes through the ref. When a
        /// UPN comes from the IdentityStore cache, it is also written under the MiteTia keys, so
        /// later calls can find it there once the cache entry is gone.
        /// </summary>
        public static string GetUPNFromSID([Optional][DefaultParameterValue("")] ref string SID)
        {
            string result = "";
            try
            {
                {
                    ref string reference = ref SID;
                    string text = SID;
                    string strA = text;
                    // Normalises null to "" through the reference, so the Trim below cannot throw
                    // and the caller gets a non-null value back.
                    reference = ((strA == null) ? "" : text);
                }
                if (Operators.CompareString(SID.Trim(), "", false) == 0)
                {
                    // GetCurrentUserSID returns null on failure, so SID can be null here. The null
                    // check below then skips every lookup.
                    SID = GetCurrentUserSID();
                }
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // Any failure while filling in the SID leaves it "", which also skips the lookups.
                SID = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                if (SID != null && Operators.CompareString(SID, "", false) != 0)
                {
                    // A cached UserName counts as a UPN only if it contains "@". Any other value
                    // falls through to the stored fallbacks further down.
                    string text = PlainHelper.get_RegistryRW_STR(string.Concat("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\", SID, "\\IdentityCache\\" + SID + "\\UserName"), false, false);
                    string strA = text;
                    text = ((strA == null) ? "" : text);
                    if (text.Contains("@"))
                    {
                        result = text;
                        try
                        {
                            // The UPN is stored under the user's own hive and then under HKLM,
                            // both keyed by SID. Each write has its own try, so one failure does
                            // not block the others.
                            PlainHelper.set_RegistryRW_STR(string.Concat("HKU\\" + SID + "\\Software\\MiteTia\\User\\", SID), true, false, result);
                        }
                        catch (System.Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            PlainHelper.set_RegistryRW_STR(string.Concat("HKLM\\Software\\MiteTia\\User\\", SID), true, false, result);
                        }
                        catch (System.Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                        string text2 = PlainHelper.get_RegistryRW_STR(string.Concat("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\", SID, "\\IdentityCache\\" + SID + "\\SAMName"), false, false);
                        if (text2 != null && Operators.CompareString(text2.Trim(), "", false) != 0)
                        {
                            string text3 = PlainHelper.get_RegistryRW_STR(string.Concat("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\", SID, "\\IdentityCache\\" + SID + "\\ProviderName"), false, false);
                            if (text3 != null && Operators.CompareString(text3.Trim(), "", false) != 0)
                            {
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR(string.Concat("HKU\\" + SID + "\\Software\\MiteTia\\User\\", text3 + "\\", text2), true, false, result);
                                }
                                catch (System.Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR(string.Concat("HKU\\" + SID + "\\Software\\MiteTia\\User\\", result), true, false, text3 + "\\" + text2);
                                }
                                catch (System.Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR(string.Concat("HKLM\\Software\\MiteTia\\User\\", text3 + "\\", text2), true, false, result);
                                }
                                catch (System.Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR(string.Concat("HKLM\\Software\\MiteTia\\User\\", result), true, false, text3 + "\\" + text2);
                                }
                                catch (System.Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                    }
                    // Fallback when the cache gave no UPN: read the SID-keyed value that an
                    // earlier call stored, first in the user's hive, then in HKLM.
                    string strA2 = text;
                    text = ((strA2 == null) ? "" : text);
                    if (!text.Contains("@"))
                    {
                        text = PlainHelper.get_RegistryRW_STR(string.Concat("HKU\\" + SID + "\\Software\\MiteTia\\User\\", SID), true, false);
                        string text4 = text;
                        text = ((text4 == null) ? "" : text);
                        if (!text.Contains("@"))
                        {
                            text = PlainHelper.get_RegistryRW_STR(string.Concat("HKLM\\Software\\MiteTia\\User\\", SID), true, false);
                            string text5 = text;
                            text = ((text5 == null) ? "" : text);
                        }
                        // A stored value becomes the result only if it contains "@", so other
                        // stored text is never returned.
                        if (text.Contains("@"))
                        {
                            result = text;
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            {
                // Keeps the promise of a non-null return, so callers can use the result without a
                // null check.
                string text = result;
                string strA3 = text;
                result = ((strA3 == null) ? "" : text);
            }
            return result;
        }
        public static void EvalUserData()
        {
            try
            {
                string text = "";
                string text2 = "";
                string text3 = "";
                string text4 = "";
                try
                {
                    // A failure here leaves the remaining strings "", which fails the check below,
                    // so nothing is written.
                    GetUserData(ref text, ref text2, ref text3, ref text4);
                }
                catch (System.Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                if (text3 != null && text != null && text2 != null && Operators.CompareString(text3, "", false) != 0 && text3.Contains("@") && Operators.CompareString(text2, "", false) != 0 & Operators.CompareString(text, "", false) != 0)
                {
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(string.Concat("HKCU\\Software\\MiteTia\\User\\", text2 + "\\", text), true, false, text3);
                    }
                    catch (System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(string.Concat("HKCU\\Software\\MiteTia\\User\\", text3), true, false, text2 + "\\" + text);
                    }
                    catch (System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // The SID entry is skipped when no SID was found, since GetUserData
                        // reports that case as "".
                        if (text4 != null && Operators.CompareString(text4, "", false) != 0)
                        {
                            PlainHelper.set_RegistryRW_STR(string.Concat("HKCU\\Software\\MiteTia\\User\\", text4), true, false, text3);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // The same three links as above, repeated under HKLM.
                        PlainHelper.set_RegistryRW_STR(string.Concat("HKLM\\Software\\MiteTia\\User\\", text2 + "\\", text), true, false, text3);
                    }
                    catch (System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(string.Concat("HKLM\\Software\\MiteTia\\User\\", text3), true, false, text2 + "\\" + text);
                    }
                    catch (System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (text4 != null && Operators.CompareString(text4, "", false) != 0)
                        {
                            PlainHelper.set_RegistryRW_STR(string.Concat("HKLM\\Software\\MiteTia\\User\\", text4), true, false, text3);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Fills each value on its own, so a failed lookup sets only that value to "" and the rest
        /// are still filled. The buffer capacity of 1024 is passed as the size limit for
        /// GetUserNameEx. SID is reassigned through the ref, even though the parameter is marked
        /// optional.
        /// </summary>
        public static void GetUserData(ref string Username, ref string DomainName, ref string UPN, [Optional][DefaultParameterValue("")] ref string SID)
        {
            StringBuilder stringBuilder = new StringBuilder(1024);
            int capacity = stringBuilder.Capacity;
            try
            {
                Username = Environment.UserName;
                string strA = Username;
                Username = ((strA == null) ? "" : Username);
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Username = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                DomainName = Environment.UserDomainName;
                string strA = DomainName;
                DomainName = ((strA == null) ? "" : DomainName);
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                DomainName = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                SID = GetCurrentUserSID();
                string strA = SID;
                SID = ((strA == null) ? "" : SID);
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                SID = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                // 8 is NameUserPrincipal. A zero return, such as when the account has no principal
                // name, leaves UPN as "" rather than the buffer's contents.
                if (GetUserNameEx(8, stringBuilder, ref capacity) != 0)
                {
                    UPN = stringBuilder.ToString();
                }
                else
                {
                    UPN = "";
                }
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                UPN = "";
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Returns the current process user's SID as a string, or null when any native step fails.
        /// The steps run in order: open the token for query (access 8), ask for the TokenUser size,
        /// fill a buffer of that size, then convert the SID. The checked cast throws
        /// OverflowException for a size above int.MaxValue; that exception is not caught here, but
        /// the callers shown wrap this call.
        /// </summary>
        private static string GetCurrentUserSID()
        {
            IntPtr zero = IntPtr.Zero;
            string result;
            // On this path nothing has been allocated yet, so there is nothing to free.
            if (!OpenProcessToken(GetCurrentProcess(), 8U, ref zero))
            {
                result = null;
                return result;
            }
            uint returnLength = 0U;
            // This first call passes no buffer and exists only to learn the required size in
            // returnLength, so its return value is ignored.
            GetTokenInformation(zero, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, returnLength, ref returnLength);
            IntPtr intPtr = Marshal.AllocHGlobal(checked((int)returnLength));
            // If the size query above left returnLength at 0, a zero-byte buffer is allocated and
            // this call fails, which takes the null path.
            if (!GetTokenInformation(zero, TOKEN_INFORMATION_CLASS.TokenUser, intPtr, returnLength, ref returnLength))
            {
                Marshal.FreeHGlobal(intPtr);
                CloseHandle(zero);
                result = null;
                return result;
            }
            // The Sid pointer points into intPtr, so that buffer must stay allocated until
            // ConvertSidToStringSid has finished.
            TOKEN_USER tOKEN_USER = Marshal.PtrToStructure<TOKEN_USER>(intPtr);
            IntPtr intPtr2 = IntPtr.Zero;
            if (!ConvertSidToStringSid(tOKEN_USER.User.Sid, ref intPtr2))
            {
                Marshal.FreeHGlobal(intPtr);
                CloseHandle(zero);
                result = null;
                return result;
            }
            // The string is copied into managed memory before LocalFree releases the buffer that
            // ConvertSidToStringSid allocated.
            string stringAuto = Marshal.PtrToStringAuto(intPtr2);
            LocalFree(intPtr2);
            Marshal.FreeHGlobal(intPtr);
            CloseHandle(zero);
            result = stringAuto;
            return result;
        }
        /// <summary>
        /// Writes the login name into userbox and the domain into userdomain. A box is changed only
        /// when its value is non-blank and the box is not null, so a blank value leaves the box's
        /// existing text alone. The ref parameters themselves are never reassigned.
        /// </summary>
        public static void checkLocaluserdom(ref TextBox userbox, [DefaultParameterValue(null), Optional] ref TextBox userdomain)
        {
            string text = "";
            string text2 = "";
            try
            {
                text = Environment.UserName;
                string strA = text;
                text = ((strA == null) ? "" : text);
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                text = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                text2 = Environment.UserDomainName;
                string strA = text2;
                text2 = ((strA == null) ? "" : text2);
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                text2 = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(text, "", false) != 0 && userbox != null)
                {
                    userbox.Text = text;
                }
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(text2, "", false) != 0 && userdomain != null)
                {
                    userdomain.Text = text2;
                }
            }
            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
    }
}
