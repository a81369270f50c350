/*
 * Encrypts a byte array with DPAPI-NG so that either one domain account or the Domain Computers
 * group of its domain can decrypt it, and decrypts such blobs again. Protection runs as a chain:
 * the logon name is qualified with the joined domain's NetBIOS name, translated to a SID, cut to
 * its domain SID, and both SIDs go into an OR rule for the descriptor. Each SID that resolves is
 * written to the registry through PlainHelper, and a SID that fails to resolve is read back from
 * there. Native buffers and handles are released in finally blocks after their contents are copied
 * into managed arrays.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace MiroFensario
{
    internal static class DpapiNgDomain
    {
        // Constants for protection flags
        private const uint NCRYPT_SILENT_FLAG = 0x00000040;

        // Import DPAPI-NG functions from ncrypt.dll
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptCreateProtectionDescriptor(string pwszDescriptorString, uint dwFlags, ref IntPtr phDescriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptCloseProtectionDescriptor(IntPtr hDescriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptProtectSecret(IntPtr hDescriptor, uint dwFlags, byte[] pbData, uint cbData, IntPtr pMemPara, IntPtr hWnd, ref IntPtr ppbProtectedBlob, ref uint pcbProtectedBlob);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptUnprotectSecret(ref IntPtr phDescriptor, uint dwFlags, byte[] pbProtectedBlob, uint cbProtectedBlob, IntPtr pMemPara, IntPtr hWnd, ref IntPtr ppbData, ref uint pcbData);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        // Import for getting domain information
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string lpServer, ref IntPtr lpNameBuffer, ref JoinStatus bufferType);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Values follow the native join-status order by position, so the order must stay as is;
        /// only NetSetupDomainName leads to a returned name.
        /// </summary>
        private enum JoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        // Constants
        private const int ERROR_SUCCESS = 0;

        // Get current domain name
        private static string GetJoinedNetbiosDomainName()
        {
            IntPtr strPtr = IntPtr.Zero;
            JoinStatus joinStatus = JoinStatus.NetSetupUnknownStatus;
            // A null server asks about the local computer. strPtr can be filled even when the
            // result is not a domain name, so the finally frees it whenever it is non-zero, not
            // only on the success path.
            int status = NetGetJoinInformation(null, ref strPtr, ref joinStatus);
            try
            {
                if (status == ERROR_SUCCESS && joinStatus == JoinStatus.NetSetupDomainName && strPtr != IntPtr.Zero)
                    return Marshal.PtrToStringUni(strPtr);
                // A failed call, a workgroup or an unjoined computer all yield an empty string,
                // which QualifyLogonName turns into an exception.
                return string.Empty;
            }
            finally
            {
                if (strPtr != IntPtr.Zero)
                    NetApiBufferFree(strPtr);
            }
        }
        /// <summary>
        /// Throws on a blank name or null plaintext, and also when an unqualified name is given on
        /// a computer that is not domain-joined, because QualifyLogonName runs outside any try. An
        /// empty plaintext array is passed on with length 0.
        /// </summary>
        public static byte[] ProtectForUserAndDomainComputers(string logonName, byte[] plaintext)
        {
            if (string.IsNullOrWhiteSpace(logonName))
                throw new ArgumentNullException(nameof(logonName));
            if (plaintext == null)
                throw new ArgumentNullException(nameof(plaintext));

            // Qualify the account name ("user" → "CurrentDomain\user", or accept DOMAIN\user / UPN).
            string finalLogonName = QualifyLogonName(logonName);

            string userSid = "";
            try
            {
                userSid = ResolveSidFromAccountName(finalLogonName).Value;
                if (userSid == null) { userSid = ""; }
                if (userSid.Trim() != "")
                {
                    PlainHelper.set_RegistryRW_STR((@"HKLM\Software\MiteTia\Cache\SIDMapping\" + finalLogonName), true, false, userSid.Trim());
                }
                else
                {
                    userSid = PlainHelper.get_RegistryRW_STR((@"HKLM\Software\MiteTia\Cache\SIDMapping\" + finalLogonName), true, false);
                }
            }
            catch (Exception ex)
            {
                userSid = PlainHelper.get_RegistryRW_STR((@"HKLM\Software\MiteTia\Cache\SIDMapping\" + finalLogonName), true, false);
            }

            // Step 2: Extract the domain SID from the user SID by removing the last RID.
            string domainSid = "";
            try
            {
                // An empty or dash-less user SID makes GetDomainSidFromUserSid throw, so this step
                // then falls back to the single domainSid value, which is shared by every account
                // rather than keyed per name.
                domainSid = GetDomainSidFromUserSid(userSid);
                if (domainSid == null) { domainSid = ""; }
                if (domainSid.Trim() != "")
                {
                    PlainHelper.set_RegistryRW_STR((@"HKLM\Software\MiteTia\Cache\SIDMapping\domainSid"), true, false, domainSid.Trim());
                }
                else
                {
                    domainSid = PlainHelper.get_RegistryRW_STR((@"HKLM\Software\MiteTia\Cache\SIDMapping\domainSid"), true, false);
                }
            }
            catch (Exception ex)
            {
                domainSid = PlainHelper.get_RegistryRW_STR((@"HKLM\Software\MiteTia\Cache\SIDMapping\domainSid"), true, false);
            }

            // Step 3: Construct the descriptor: user OR Domain Computers (domainSid + -515)
            string descriptorString = $"SID={userSid} OR SID={domainSid}-515";

            // Step 4: Create a protection descriptor handle.
            IntPtr hDescriptor = IntPtr.Zero;
            // For userSid S-1-5-21-111-222-333-1234 the rule reads SID=S-1-5-21-111-222-333-1234
            // OR SID=S-1-5-21-111-222-333-515. A non-zero status throws here, before the try, so
            // the outer finally only runs once a descriptor exists.
            int status = NCryptCreateProtectionDescriptor(descriptorString, 0, ref hDescriptor);
            if (status != ERROR_SUCCESS)
                throw new InvalidOperationException($"NCryptCreateProtectionDescriptor failed: 0x{status:X8}");

            try
            {
                IntPtr protectedBlobPtr = IntPtr.Zero;
                uint protectedBlobSize = 0;
                // Step 5: Protect the secret using DPAPI‑NG.
                status = NCryptProtectSecret(hDescriptor, NCRYPT_SILENT_FLAG, plaintext, (uint)plaintext.Length,
                                             IntPtr.Zero, IntPtr.Zero, ref protectedBlobPtr, ref protectedBlobSize);
                if (status != ERROR_SUCCESS)
                    throw new InvalidOperationException($"NCryptProtectSecret failed: 0x{status:X8}");

                try
                {
                    // The size returned by NCryptProtectSecret sizes the managed copy, which must
                    // finish before the finally hands the native buffer to LocalFree; that finally
                    // also runs if allocation or copying throws.
                    byte[] protectedBlob = new byte[protectedBlobSize];
                    Marshal.Copy(protectedBlobPtr, protectedBlob, 0, protectedBlob.Length);
                    return protectedBlob;
                }
                finally
                {
                    if (protectedBlobPtr != IntPtr.Zero)
                        LocalFree(protectedBlobPtr);
                }
            }
            finally
            {
                // Runs after the inner finally, so the blob buffer is released before the
                // descriptor, and the handle is closed whether protection succeeded or threw.
                if (hDescriptor != IntPtr.Zero)
                    NCryptCloseProtectionDescriptor(hDescriptor);
            }
        }
        // --- Unprotect with DPAPI-NG ---
        public static byte[] Unprotect(byte[] protectedBlob)
        {
            if (protectedBlob == null)
                throw new ArgumentNullException(nameof(protectedBlob));

            // The rule is read from the blob itself, so no descriptor string is given; the call
            // may still return the blob's descriptor through this ref, and the finally closes it
            // if set.
            IntPtr hDescriptor = IntPtr.Zero; // we will NOT create a descriptor
            IntPtr unprotectedDataPtr = IntPtr.Zero;
            uint unprotectedDataSize = 0;

            // Any non-zero status throws with the code in hex before the try, so the finally only
            // runs after a successful unprotect.
            int status = NCryptUnprotectSecret(
                ref hDescriptor,
                NCRYPT_SILENT_FLAG,
                protectedBlob, (uint)protectedBlob.Length,
                IntPtr.Zero, IntPtr.Zero,
                ref unprotectedDataPtr, ref unprotectedDataSize);

            if (status != ERROR_SUCCESS)
                throw new InvalidOperationException($"NCryptUnprotectSecret failed: 0x{status:X8}");

            try
            {
                var plaintext = new byte[unprotectedDataSize];
                Marshal.Copy(unprotectedDataPtr, plaintext, 0, plaintext.Length);
                return plaintext;
            }
            finally
            {
                if (unprotectedDataPtr != IntPtr.Zero)
                    LocalFree(unprotectedDataPtr);
                if (hDescriptor != IntPtr.Zero)
                    NCryptCloseProtectionDescriptor(hDescriptor);
            }
        }

        private static string QualifyLogonName(string logonName)
        {
            // Repeats the blank check so this helper also holds on its own. "alice" on a computer
            // joined to CORP becomes "CORP\alice"; any string containing a backslash or @ anywhere
            // passes through unchanged.
            if (string.IsNullOrWhiteSpace(logonName)) throw new ArgumentNullException(nameof(logonName));
            string res;
            // If they already supplied a qualified name, respect it (DOMAIN\user or user@domain).
            if (logonName.Contains("\\") || logonName.Contains("@"))
            {
                res = logonName;
            }
            else
            {
                string domainName = GetJoinedNetbiosDomainName();
                if (string.IsNullOrWhiteSpace(domainName))
                    throw new InvalidOperationException("This computer is not joined to an Active Directory domain.");
                res= $"{domainName}\\{logonName}"; 
            }
            return res;
        }
        /// <summary>
        /// Resolve "DOMAIN\user" or "user@domain" to a SecurityIdentifier.
        /// </summary>
        private static SecurityIdentifier ResolveSidFromAccountName(string accountName)
        {
            try
            {
                // NTAccount path (DOMAIN\user or user@domain)
                var nt = new NTAccount(accountName);
                // Translate to a SecurityIdentifier
                var ret = (SecurityIdentifier)nt.Translate(typeof(SecurityIdentifier));
                return ret;
            }
            catch (IdentityNotMappedException ex)
            {
                // Only the not-mapped case is wrapped; other exceptions from Translate propagate
                // as they are, and the caller's catch sends both kinds to the registry fallback.
                throw new ArgumentException($"Account name could not be resolved to a SID: '{accountName}'. Use DOMAIN\\user or user@domain.", nameof(accountName), ex);
            }
        }

        private static string GetDomainSidFromUserSid(string userSid)
        {
            // The last "-RID" is removed (e.g., "...-1234" => domainSid with "...-1234" removed)
            int lastDash = userSid.LastIndexOf('-');
            // lastDash <= 0 rejects an empty string (index -1) or a leading dash, and a trailing
            // dash would leave an empty RID. S-1-5-21-111-222-333-1234 has its last dash before
            // 1234 and is cut there.
            if (lastDash <= 0 || lastDash == (userSid.Length - 1))
                throw new ArgumentException("Invalid SID format.", nameof(userSid));

            return userSid.Substring(0, lastDash); // e.g., "S-1-5-21-111-222-333"
        }

    }
}
