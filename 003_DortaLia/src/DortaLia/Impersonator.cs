using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace DortaLia
{
    /// <summary>
    /// Signs in as the target user and performs the change under that identity.
    /// </summary>
    internal static class Impersonator
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns true only if logon and the change both succeed; ReturnValue holds the logon
        /// error or the change status.
        /// </summary>
        public static bool ChangePasswordAsUser(
            string domainName,
            string userName,
            string oldPassword,
            string newPassword,
            ref uint ReturnValue,
            bool localMachine = false)
        {
            bool engaged = false;

            // logon token for target acct (domain or .)
            IntPtr userTokenHandle = IntPtr.Zero;
            // Blank domain or localMachine maps to ".", which LogonUser treats as the local
            // account database.
            string domainToUse = localMachine || string.IsNullOrWhiteSpace(domainName) ? "." : domainName;
            // Interactive logon validates the old password; if it is wrong, the change is never
            // attempted.
            bool ok = LogonUser(userName, domainToUse, oldPassword, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref userTokenHandle);

            if (!ok)
            {
                // checked makes an out-of-range error value throw instead of wrapping silently.
                ReturnValue = checked((uint)Marshal.GetLastWin32Error());
                return false;
            }

            // run the change under the user's identity
            using (SafeAccessTokenHandle safeHandle = new SafeAccessTokenHandle(userTokenHandle))
            {
                uint localRet = 0;
                bool didChange = false;

                // The lambda writes into captured locals because RunImpersonated returns nothing
                // for an Action.
                WindowsIdentity.RunImpersonated(safeHandle, () =>
                {
                    try
                    {
                        didChange = PasswordChanger.ChangeUserPassword(domainName, userName, oldPassword, newPassword, ref localRet, localMachine);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are swallowed here so impersonation always reverts and the
                        // caller gets a status code instead.
                        localRet = 999998; // unknown exception surface
                        didChange = false;
                    }
                });

                ReturnValue = localRet;
                engaged = didChange;
            }

            return engaged;
        }
    }
}
