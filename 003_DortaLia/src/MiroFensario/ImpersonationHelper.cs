/*
 * Runs a caller-supplied function under other Windows credentials and returns its result. A
 * new-credentials logon token is created, wrapped in a WindowsIdentity and impersonated for the
 * length of the call, then the token handle is closed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;


namespace MiroFensario
{
    class ImpersonationHelper
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        public static T RunAsUser<T>(string user, string domain, string password, Func<T> func)
        {
            IntPtr token = IntPtr.Zero;
            if (!LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_DEFAULT, ref token))
            {
                // SetLastError on the import lets GetLastWin32Error report why the logon failed.
                // No token is open yet, so nothing needs closing.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Impersonation ends and the identity is disposed before the finally block closes
                // the token, even when func throws.
                using (var identity = new WindowsIdentity(token))
                using (identity.Impersonate())
                    return func();
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
