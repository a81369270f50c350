using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.VisualBasic;

namespace DortaLia
{
    /// <summary>
    /// Encrypts secrets with DPAPI-NG, so that either the given user or any member of the domain's
    /// Domain Computers group can decrypt them.
    /// </summary>
    internal static class DpapiNgDomain
    {
        private const int ERROR_SUCCESS = 0;
        private const uint NCRYPT_SILENT_FLAG = 0x00000040;

        // CNG DPAPI-NG prototypes
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptCreateProtectionDescriptor(
            string pwszDescriptorString,
            uint dwFlags,
            ref IntPtr phDescriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptCloseProtectionDescriptor(IntPtr hDescriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptProtectSecret(
            IntPtr hDescriptor,
            uint dwFlags,
            byte[] pbData,
            uint cbData,
            IntPtr pMemPara,
            IntPtr hWnd,
            ref IntPtr ppbProtectedBlob,
            ref uint pcbProtectedBlob);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptUnprotectSecret(
            ref IntPtr phDescriptor,
            uint dwFlags,
            byte[] pbProtectedBlob,
            uint cbProtectedBlob,
            IntPtr pMemPara,
            IntPtr hWnd,
            ref IntPtr ppbData,
            ref uint pcbData);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(
            string lpServer,
            ref IntPtr lpNameBuffer,
            ref JoinStatus bufferType);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        private enum JoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        /// <summary>
        /// Returns an empty string, not null, when the call fails, the machine is not
        /// domain-joined, or no name comes back.
        /// </summary>
        private static string GetJoinedNetbiosDomainName()
        {
            IntPtr pBuffer = IntPtr.Zero;
            JoinStatus status = JoinStatus.NetSetupUnknownStatus;

            int rc = NetGetJoinInformation(null, ref pBuffer, ref status);
            try
            {
                if (rc == ERROR_SUCCESS && status == JoinStatus.NetSetupDomainName && pBuffer != IntPtr.Zero)
                {
                    return Marshal.PtrToStringUni(pBuffer);
                }
                return String.Empty;
            }
            finally
            {
                if (pBuffer != IntPtr.Zero)
                {
                    NetApiBufferFree(pBuffer);
                }
            }
        }

        /// <summary>
        /// Throws if logonName is blank or plaintext is null, and throws for a bare name on a
        /// machine that is not joined. SIDs resolved from the directory are written to HKLM so that
        /// a later failed lookup can fall back to the stored value.
        /// </summary>
        public static byte[] ProtectForUserAndDomainComputers(string logonName, byte[] plaintext)
        {
            if (String.IsNullOrWhiteSpace(logonName))
            {
                throw new ArgumentNullException(nameof(logonName));
            }
            if (plaintext == null)
            {
                throw new ArgumentNullException(nameof(plaintext));
            }

            // Normalize the logon name if plain
            string resolvedName = QualifyLogonName(logonName);

            // Get the sid by any means necessary

            var userSid = "";
            try
            {
                userSid = ResolveSidFromAccountName(resolvedName).Value;
                if (userSid == null)
                {
                    userSid = "";
                }
                if (userSid.Trim() != "")
                {
                    // The registry cache is keyed by the qualified name, so "DOM\\bob" and
                    // "bob@dom" get separate entries.
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\SIDMapping\" + resolvedName, true, false, userSid.Trim());
                }
                else
                {
                    userSid = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\SIDMapping\" + resolvedName, true, false);
                }
            }
            catch (Exception ex)
            {
                userSid = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\SIDMapping\" + resolvedName, true, false);
            }

            var domainSid = "";
            try
            {
                // If userSid is empty here, GetDomainSidFromUserSid throws and the code falls back
                // to the domainSid stored in the registry.
                domainSid = GetDomainSidFromUserSid(userSid);
                if (domainSid == null)
                {
                    domainSid = "";
                }
                if (domainSid.Trim() != "")
                {
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\SIDMapping\domainSid", true, false, domainSid.Trim());
                }
                else
                {
                    domainSid = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\SIDMapping\domainSid", true, false);
                }
            }
            catch (Exception ex)
            {
                domainSid = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\SIDMapping\domainSid", true, false);
            }

            // 515 is the well-known RID for Domain Computers, so a domain SID S-1-5-21-a-b-c gives
            // S-1-5-21-a-b-c-515.
            var domainComputersSid = $"{domainSid}-515"; // Domain Computers group

            // Allow either the user or the domain computers group to unprotect
            var sddl = string.Format("SID={0} OR SID={1}", userSid, domainComputersSid);

            IntPtr hDescriptor = IntPtr.Zero;
            // The descriptor rule "SID=x OR SID=y" lets either principal unprotect the blob.
            int result = NCryptCreateProtectionDescriptor(sddl, 0, ref hDescriptor);
            if (result != ERROR_SUCCESS)
            {
                throw new InvalidOperationException(string.Format("NCryptCreateProtectionDescriptor failed: 0x{0:X8}", result));
            }

            try
            {
                IntPtr pProtectedBlob = IntPtr.Zero;
                uint protectedLen = 0;

                // NOTE: do NOT use LOCAL_MACHINE scope
                result = NCryptProtectSecret(
                    hDescriptor,
                    NCRYPT_SILENT_FLAG,
                    plaintext,
                    unchecked((uint)plaintext.Length),
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref pProtectedBlob,
                    ref protectedLen);

                if (result != ERROR_SUCCESS)
                {
                    throw new InvalidOperationException(string.Format("NCryptProtectSecret failed: 0x{0:X8}", result));
                }

                try
                {
                    // Copy out the protected blob.
                    byte[] protectedBlob = new byte[protectedLen];
                    Marshal.Copy(pProtectedBlob, protectedBlob, 0, protectedBlob.Length);
                    return protectedBlob;
                }
                finally
                {
                    if (pProtectedBlob != IntPtr.Zero)
                    {
                        // The protected blob is allocated by ncrypt and released with LocalFree
                        // after it has been copied into managed memory.
                        LocalFree(pProtectedBlob);
                    }
                }
            }
            finally
            {
                if (hDescriptor != IntPtr.Zero)
                {
                    NCryptCloseProtectionDescriptor(hDescriptor);
                }
            }
        }

        /// <summary>
        /// Decrypts any DPAPI-NG blob the caller is permitted to open. The rule is read from the
        /// blob itself, so no descriptor string is needed here.
        /// </summary>
        public static byte[] Unprotect(byte[] protectedBlob)
        {
            if (protectedBlob == null)
            {
                throw new ArgumentNullException(nameof(protectedBlob));
            }

            IntPtr hDescriptor = IntPtr.Zero;
            IntPtr pOutBlob = IntPtr.Zero;
            uint outLen = 0;

            int result = NCryptUnprotectSecret(
                ref hDescriptor,
                NCRYPT_SILENT_FLAG,
                protectedBlob,
                unchecked((uint)protectedBlob.Length),
                IntPtr.Zero,
                IntPtr.Zero,
                ref pOutBlob,
                ref outLen);

            if (result != ERROR_SUCCESS)
            {
                throw new InvalidOperationException(string.Format("NCryptUnprotectSecret failed: 0x{0:X8}", result));
            }

            try
            {
                byte[] plaintext = new byte[outLen];
                Marshal.Copy(pOutBlob, plaintext, 0, plaintext.Length);
                return plaintext;
            }
            finally
            {
                if (pOutBlob != IntPtr.Zero)
                {
                    LocalFree(pOutBlob);
                }

                // NCryptUnprotectSecret may return a descriptor handle, and that handle must be
                // closed as well as the data buffer being freed.
                if (hDescriptor != IntPtr.Zero)
                {
                    NCryptCloseProtectionDescriptor(hDescriptor);
                }
            }
        }

        // ---------- AD helpers ----------

        // If the logon name is plain "Username", prefix the joined NetBIOS domain.
        private static string QualifyLogonName(string logonName)
        {
            if (String.IsNullOrWhiteSpace(logonName))
            {
                throw new ArgumentNullException(nameof(logonName));
            }

            if (logonName.Contains("\\") || logonName.Contains("@"))
            {
                return logonName; // already qualified
            }

            // If not joined, there is no AD domain group to target
            string netbios = GetJoinedNetbiosDomainName();
            if (String.IsNullOrWhiteSpace(netbios))
            {
                throw new InvalidOperationException("This computer is not joined to an Active Directory domain.");
            }

            return netbios + "\\" + logonName;
        }

        private static SecurityIdentifier ResolveSidFromAccountName(string accountName)
        {
            try
            {
                NTAccount account = new NTAccount(accountName);
                IdentityReference translated = account.Translate(typeof(SecurityIdentifier));
                return (SecurityIdentifier)translated;
            }
            catch (IdentityNotMappedException ex)
            {
                throw new ArgumentException(
                    string.Format("Account name could not be resolved to a SID: '{0}'. Use DOMAIN\\user or user@domain.", accountName),
                    "accountName",
                    ex);
            }
        }

        /// <summary>
        /// Drops the last -RID part. For example, S-1-5-21-1-2-3-1104 becomes S-1-5-21-1-2-3. It
        /// throws when there is no dash, or when the dash is first or last.
        /// </summary>
        private static string GetDomainSidFromUserSid(string userSid)
        {
            // Strip the relative identifier to produce the domain SID prefix.
            int idx = userSid.LastIndexOf('-');
            if (idx <= 0 || idx == userSid.Length - 1)
            {
                throw new ArgumentException("Invalid SID format.", "userSid");
            }
            return userSid.Substring(0, idx);
        }
    }
}
