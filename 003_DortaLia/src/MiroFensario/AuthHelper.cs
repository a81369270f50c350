using System;
using System.Runtime.InteropServices;


namespace MiroFensario
{
    class AuthHelper
    {
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", EntryPoint = "LogonUser", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Auto)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns true only when LogonUser succeeds. Each step swallows its own exceptions, so a
        /// failure before or during the call yields false.
        /// </summary>
        public static bool ValidateUser(string username, string password, string domain = ".")
        {
            IntPtr token = IntPtr.Zero;
            string machineName = "";
            bool worked = false;
            try
            {
                // "CORP\alice" becomes domain "CORP" and user "alice". With more backslashes, only
                // the first two parts are kept.
                if (username.Contains(@"\"))
                {
                    domain = username.Split('\\')[0].Trim();
                    username = username.Split('\\')[1].Trim();
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (domain == null) { domain = ""; }
                // A null or blank domain falls back to the current user's domain name, and to "."
                // if that is blank too.
                if (domain.Trim() == "")
                {
                    domain = System.Environment.UserDomainName;
                    if (domain == null) { domain = "."; }
                    if (domain.Trim() == "") { domain = "."; }
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                machineName = System.Environment.MachineName;
                if (machineName != null)
                {
                    if (machineName != "")
                    {
                        // Example: machine "PC01" and domain "pc01 " match after trimming and
                        // lower-casing, so "." is passed instead.
                        if (machineName.Trim().ToLower() == domain.Trim().ToLower()) { domain = "."; }
                    }
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                worked = AuthHelper.LogonUser(username, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token);
            }
            catch (Exception ex)
            {
            }
            try
            {
                // The token only proves the logon and is used nowhere else, so it is closed right
                // after success.
                if (worked == true) { CloseHandle(token); }
            }
            catch (Exception ex)
            {
            }
            return worked;
        }

    }//Class
}//Namespace
