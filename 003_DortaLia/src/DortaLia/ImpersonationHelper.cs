using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ComponentModel;

namespace DortaLia
{
    class ImpersonationHelper
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(
            string lpszUsername,
            string lpszDomain,
            string lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Value 9 makes LogonUser keep the caller's local identity and use these credentials only
        /// for outbound network access, so the logon succeeds without verifying them locally.
        /// </summary>
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        public static T RunAsUser<T>(string user, string domain, string password, Func<T> func)
        {
            IntPtr token = IntPtr.Zero;
            if (!LogonUser(
                user,
                domain,
                password,
                LOGON32_LOGON_NEW_CREDENTIALS,
                LOGON32_PROVIDER_DEFAULT,
                ref token))
            {
                // GetLastWin32Error works only because SetLastError is set on the import; read it
                // before any other call can overwrite it.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            try
            {
                using (WindowsIdentity identity = new WindowsIdentity(token))
                {
                    // Disposing the context reverts impersonation even when func throws.
                    using (WindowsImpersonationContext context = identity.Impersonate())
                    {
                        return func();
                    }
                }
            }
            finally
            {
                // The identity holds its own copy of the token, so this one is closed here.
                CloseHandle(token);
            }
        }
    }
}
