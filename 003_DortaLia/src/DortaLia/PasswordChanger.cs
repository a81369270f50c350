using System.Runtime.InteropServices;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Thin wrapper over NetUserChangePassword that reports the raw native status through
    /// ReturnValue.
    /// </summary>
    internal static class PasswordChanger
    {
        [DllImport("Netapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint NetUserChangePassword(
            [MarshalAs(UnmanagedType.LPWStr)] string domainName,
            [MarshalAs(UnmanagedType.LPWStr)] string userName,
            [MarshalAs(UnmanagedType.LPWStr)] string oldPassword,
            [MarshalAs(UnmanagedType.LPWStr)] string newPassword);

        /// <summary>
        /// Returns true only when the native call returns 0; otherwise ReturnValue holds its
        /// status, or 99999 for a missing user name.
        /// </summary>
        public static bool ChangeUserPassword(string domainName,
                                              string userName,
                                              string oldPassword,
                                              string newPassword,
                                              ref uint ReturnValue,
                                              bool localMachine = false)
        {
            bool okay = false;

            // basic arg guard
            if (string.IsNullOrEmpty(userName))
            {
                okay = false;
                // Sentinel well above the native status codes so a missing user name is
                // distinguishable from an API failure.
                ReturnValue = 99999;
            }
            else
            {
                // NetUserChangePassword takes a server name (UNC) for local accounts,
                // otherwise the domain name is passed through.
                string serverName = null;
                // Null becomes empty before trimming, so null, blank and "." all take the
                // local-machine branch.
                string trimmedDomain = (domainName ?? "").Trim();
                if (localMachine || Operators.CompareString(trimmedDomain, "", false) == 0
                    || Operators.CompareString(trimmedDomain, ".", false) == 0)
                {
                    // local machine account workstation account or disconnected domain
                    serverName = @"\\" + System.Environment.MachineName;
                }
                else if (!string.IsNullOrWhiteSpace(domainName))
                {
                    // Reached only with a non-empty domain; the untrimmed value is passed, so
                    // surrounding spaces go to the API unchanged.
                    serverName = domainName;
                }
                else
                {
                    // fallback to local
                    serverName = null;
                }

                // The status is copied out before okay is computed so the caller always gets the
                // exact native code.
                uint nativeRet = NetUserChangePassword(serverName, userName, oldPassword, newPassword);
                ReturnValue = nativeRet;
                okay = nativeRet == 0;
            }

            return okay;
        }
    }
}
