/*
 * Looks up the current user's SID, domain\name and principal name from the environment, the
 * process token, GetUserNameEx and the IdentityStore cache under HKLM, then cross-links them
 * through PlainHelper registry writes. GetCurrentUserSID is the common starting point:
 * GetUPNFromSID uses it when no SID is passed, and GetUserData uses it to fill its SID argument.
 * EvalUserData takes what GetUserData returns and writes to HKCU and HKLM. GetUPNFromSID writes to
 * HKU\<sid> and HKLM and also answers from values stored there earlier. checkLocaluserdom only
 * copies the environment names into form text boxes.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
using WWPassWrapper;

namespace WWPassWrapper
{
    /// <summary>
    /// Module of static helpers that map the current user's security ID, domain\name pair and
    /// principal name to each other and store those mappings under the MiteTia\User registry keys.
    /// Every step swallows its own exceptions, so callers get empty strings rather than errors.
    /// </summary>
    [StandardModule]
    internal sealed class UserDataProperties
    {
        /// <summary>
        /// Returns a principal name for the given SID, or for the current user's token SID when SID
        /// is null or blank; the ref argument is overwritten with the SID actually used. It returns
        /// only a value containing "@" or "". Example: with "" it resolves the token SID and reads
        /// IdentityCache\&lt;sid&gt;\UserName. If that is "u@d", it stores the mappings and returns
        /// it. Otherwise it returns the first "@" value found under the MiteTia keys, or "" when
        /// none exists.
        /// </summary>
        public static string GetUPNFromSID([Optional, DefaultParameterValue("")] ref string SID)
        {
            string UPN = "";
            string cachedName = "";
            string SAM = "";
            string prov = "";


            try
            {
                // Null and whitespace-only SIDs both select the token SID; if that lookup throws,
                // SID becomes "" and every registry step below is skipped.
                if (SID == null)
                    SID = "";
                if (Operators.CompareString(SID.Trim(), "", false) == 0)
                    SID = GetCurrentUserSID();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                SID = "";
                ProjectData.ClearProjectError();
            }


            try
            {
                // GetCurrentUserSID can also return null, so both null and "" end here with
                // nothing read or written and an empty result.
                if (SID != null && Operators.CompareString(SID, "", false) != 0)
                {
                    // The cache path nests the SID twice, as Cache\<sid>\IdentityCache\<sid>, and
                    // the SAMName and ProviderName reads below use the same prefix.
                    cachedName = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\UserName", false, false);
                    if (cachedName == null)
                        cachedName = "";
                    // A cached UserName counts as a principal name only if it contains "@". A
                    // plain account name is ignored here and the lookup falls back to the MiteTia
                    // keys.
                    if (cachedName.Contains("@"))
                    {

                        UPN = cachedName;
                        // Each write has its own try, so a failing HKU write neither blocks the
                        // HKLM write nor the provider\SAM mappings, and UPN is already set
                        // regardless.
                        try
                        {
                            PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false, UPN);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception exception1 = ex;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false, UPN);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception exception1 = ex;
                            ProjectData.ClearProjectError();
                        }

                        // The provider\SAM mappings need both SAMName and ProviderName to be
                        // non-blank; with only a principal name cached, just the SID-keyed entries
                        // above are written.
                        SAM = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\SAMName", false, false);
                        if (SAM != null && Operators.CompareString(SAM.Trim(), "", false) != 0)
                        {
                            prov = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\ProviderName", false, false);
                            if (prov != null && Operators.CompareString(prov.Trim(), "", false) != 0)
                            {
                                try
                                {
                                    // Writes a forward and a reverse mapping in each hive. With
                                    // ProviderName P and SAMName S, key User\P\S receives the UPN
                                    // and key User\<upn> receives "P\S".
                                    PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + prov + "\\" + SAM, true, false, UPN);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    Exception exception1 = ex;
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + UPN, true, false, prov + "\\" + SAM);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    Exception exception1 = ex;
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + prov + "\\" + SAM, true, false, UPN);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    Exception exception1 = ex;
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + UPN, true, false, prov + "\\" + SAM);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    Exception exception1 = ex;
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }

                    }
                    if (cachedName == null)
                        cachedName = "";
                    // This is reached only when the identity cache gave no "@" name. It falls back
                    // to values stored earlier under the MiteTia keys, trying HKU first and then
                    // HKLM.
                    if (cachedName.Contains("@") == false)
                    {
                        // This is the same HKU\<sid> key that the branch above writes, so a name
                        // cached on an earlier run is found here even when the identity cache no
                        // longer has it.
                        cachedName = PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false);
                        if (cachedName == null)
                            cachedName = "";
                        if (cachedName.Contains("@") == false)
                        {
                            cachedName = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false);
                            if (cachedName == null)
                                cachedName = "";
                        }
                        // A value without "@" from either hive is discarded, and UPN stays "".
                        if (cachedName.Contains("@"))
                        {
                            UPN = cachedName;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

            // Keeps the result non-null for callers that compare it directly.
            if (UPN == null)
                UPN = "";
            return UPN;
        }

        /// <summary>
        /// Collects name, domain, UPN and SID through GetUserData. It writes only when the UPN
        /// contains "@" and both domain and name are non-empty. It records domain\name to UPN, UPN
        /// to domain\name and SID to UPN, first under HKCU and then the same three under HKLM. If
        /// any condition fails nothing is written; an empty SID skips only the two SID entries.
        /// </summary>
        public static void EvalUserData()
        {
            try
            {
                string name = "";
                string dom = "";
                string upn = "";
                string sid = "";
                try
                {
                    GetUserData(ref name, ref dom, ref upn, ref sid);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception exception = ex;
                    ProjectData.ClearProjectError();
                }

                // The last pair uses non-short-circuit &, so both comparisons are evaluated; the
                // outcome equals &&, because the null checks earlier in the chain already guard
                // them.
                if (upn != null && name != null && dom != null && Operators.CompareString(upn, "", false) != 0 && upn.Contains("@") && (Operators.CompareString(dom, "", false) != 0 & Operators.CompareString(name, "", false) != 0))
                {
                    try
                    {
                        PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + dom + "\\" + name, true, false, upn);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exception1 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + upn, true, false, dom + "\\" + name);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exception1 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (sid != null && Operators.CompareString(sid, "", false) != 0)
                        {
                            PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + sid, true, false, upn);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exception1 = ex;
                        ProjectData.ClearProjectError();
                    }

                    // The HKLM copies repeat the HKCU writes; because every write is tried on its
                    // own, a failed HKLM write leaves the HKCU entries already stored.
                    try
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + dom + "\\" + name, true, false, upn);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exception1 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + upn, true, false, dom + "\\" + name);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exception1 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (sid != null && Operators.CompareString(sid, "", false) != 0)
                        {
                            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + sid, true, false, upn);
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception exception1 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Fills all four ref arguments independently. The user and domain come from Environment,
        /// the SID from the process token and the UPN from GetUserNameEx. A step that throws or
        /// fails sets only its own argument to "", so every argument ends non-null.
        /// </summary>
        public static void GetUserData(ref string Username, ref string DomainName, ref string UPN, [Optional, DefaultParameterValue("")] ref string SID)
        {
            // bufferSize passes the builder's 1024-character capacity to GetUserNameEx by ref, and
            // the call may update it.
            StringBuilder nameBuffer = new StringBuilder(1024);
            int bufferSize = nameBuffer.Capacity;

            try
            {
                Username = Environment.UserName;
                if (Username == null)
                    Username = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                Username = "";
                ProjectData.ClearProjectError();
            }

            try
            {
                DomainName = Environment.UserDomainName;
                if (DomainName == null)
                    DomainName = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                DomainName = "";
                ProjectData.ClearProjectError();
            }

            try
            {
                SID = GetCurrentUserSID();
                if (SID == null)
                    SID = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                SID = "";
                ProjectData.ClearProjectError();
            }

            try
            {
                // Format 8 is NameUserPrincipal in EXTENDED_NAME_FORMAT; a zero return means the
                // call failed, and UPN becomes "" instead of whatever the buffer holds.
                if (GetUserNameEx(8, nameBuffer, ref bufferSize) != 0)
                    UPN = nameBuffer.ToString();
                else
                    UPN = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                UPN = "";
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Copies the environment user name into userbox and the domain into userdomain. A box is
        /// left unchanged when it is null or when its value came back empty, so existing text is
        /// kept in those cases. userdomain defaults to null, so the domain is written only when a
        /// box is passed.
        /// </summary>
        public static void checkLocaluserdom(ref TextBox userbox, [Optional, DefaultParameterValue(null)] ref TextBox userdomain)
        {
            string user = "";
            string dom = "";

            try
            {
                user = Environment.UserName;
                if (user == null)
                    user = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                user = "";
                ProjectData.ClearProjectError();
            }

            try
            {
                dom = Environment.UserDomainName;
                if (dom == null)
                    dom = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                dom = "";
                ProjectData.ClearProjectError();
            }

            try
            {
                if (Operators.CompareString(user, "", false) != 0 && userbox != null)
                {
                    userbox.Text = user;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(dom, "", false) != 0 && userdomain != null)
                {
                    userdomain.Text = dom;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Returns the process token's user SID as a string, or null when opening the token,
        /// reading TokenUser or converting the SID fails. The first GetTokenInformation call passes
        /// no buffer only so it reports the size needed in tokenInfoLength; the second call fills a
        /// block of that size. The converted string is released with LocalFree and the token block
        /// with FreeHGlobal.
        /// </summary>
        private static string GetCurrentUserSID()
        {
            IntPtr tokenHandle = IntPtr.Zero;

            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_QUERY, ref tokenHandle))
                return null;

            uint tokenInfoLength = 0;
            GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, tokenInfoLength, ref tokenInfoLength);
            // The checked cast throws OverflowException if the reported size exceeds int.MaxValue;
            // GetUPNFromSID and GetUserData catch it and use an empty SID.
            IntPtr tokenInfo = Marshal.AllocHGlobal(checked((int)tokenInfoLength));

            if (!GetTokenInformation(tokenHandle, TOKEN_INFORMATION_CLASS.TokenUser, tokenInfo, tokenInfoLength, ref tokenInfoLength))
            {
                Marshal.FreeHGlobal(tokenInfo);
                return null;
            }

            // The Sid pointer in TOKEN_USER points into the same tokenInfo block, so the block
            // must stay allocated until ConvertSidToStringSid has run.
            TOKEN_USER tokenUser = Marshal.PtrToStructure<TOKEN_USER>(tokenInfo);
            IntPtr sidString = IntPtr.Zero;

            if (!ConvertSidToStringSid(tokenUser.User.Sid, ref sidString))
            {
                Marshal.FreeHGlobal(tokenInfo);
                return null;
            }

            // PtrToStringAuto matches CharSet.Auto on ConvertSidToStringSid, so the string is read
            // with the same character width it was written in.
            string sid = Marshal.PtrToStringAuto(sidString);
            LocalFree(sidString);
            Marshal.FreeHGlobal(tokenInfo);

            return sid;
        }

        /// <summary>
        /// Format codes for GetUserNameEx's nameFormat argument; GetUserData passes 8,
        /// NameUserPrincipal, as a plain integer.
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

        [DllImport("secur32.dll", CharSet = CharSet.Auto)]
        private static extern int GetUserNameEx(int nameFormat, StringBuilder userName, ref int userNameSize);

        /// <summary>
        /// Access right for reading token information, the only access OpenProcessToken asks for
        /// here.
        /// </summary>
        private const uint TOKEN_QUERY = 0x0008;
        /// <summary>
        /// Information classes for GetTokenInformation; GetCurrentUserSID asks only for TokenUser.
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
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GetTokenInformation(IntPtr TokenHandle,
                                                       TOKEN_INFORMATION_CLASS TokenInformationClass,
                                                       IntPtr TokenInformation,
                                                       uint TokenInformationLength,
                                                       ref uint ReturnLength);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool ConvertSidToStringSid(IntPtr pSID, ref IntPtr strSID);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Managed view of the TokenUser result: one SID_AND_ATTRIBUTES whose Sid points to the SID
        /// data.
        /// </summary>
        private struct TOKEN_USER
        {
            public SID_AND_ATTRIBUTES User;
        }

        /// <summary>
        /// Field order must match the native structure, because Marshal.PtrToStructure reads the
        /// fields in declaration order.
        /// </summary>
        private struct SID_AND_ATTRIBUTES
        {
            public IntPtr Sid;
            public uint Attributes;
        }
    }
}
