/*
 * Checks a Windows user name and password by asking the operating system to log the account on,
 * and reports only whether that succeeded. ValidateUser first normalizes the user and domain, then
 * calls LogonUser, then closes the returned token handle. Each stage runs in its own try block
 * whose exception is recorded and cleared, so a failure in one stage leaves the values as they
 * were and the next stage still runs.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.InteropServices;

namespace DortaLia
{
    internal class AuthHelper
    {
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LogonUser", SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "CloseHandle")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns true only when LogonUser succeeds; the logon token is closed before returning
        /// and is never handed to the caller.
        /// </summary>
        public static bool ValidateUser(string username, string password, string domain = ".")
        {
            IntPtr ptr = IntPtr.Zero;
            string text = "";
            bool flag = false;
            try
            {
                unchecked
                {
                    // A name such as "CORP\alice" becomes domain "CORP" and user "alice",
                    // overriding the domain argument; only the first two backslash-separated parts
                    // are used.
                    if (username.Contains("\\"))
                    {
                        domain = username.Split(new char[] { '\\' })[0].Trim();
                        username = username.Split(new char[] { '\\' })[1].Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                unchecked
                {
                    bool nothingString = domain == null;
                    if (nothingString)
                    {
                        domain = "";
                    }
                    // A null or blank domain falls back to the current process's user domain, and
                    // to "." if that is also null or blank.
                    bool flag2 = Operators.CompareString(domain.Trim(), "", false) == 0;
                    if (flag2)
                    {
                        domain = Environment.UserDomainName;
                        bool nothingString2 = domain == null;
                        if (nothingString2)
                        {
                            domain = ".";
                        }
                        bool flag3 = Operators.CompareString(domain.Trim(), "", false) == 0;
                        if (flag3)
                        {
                            domain = ".";
                        }
                    }
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }
            try
            {
                unchecked
                {
                    text = Environment.MachineName;
                    // The comparison ignores case, so on machine "PC01" a domain of "pc01" is
                    // replaced with "." and the name is checked as a local account.
                    bool flag4 = text != null && Operators.CompareString(text, "", false) != 0 && Operators.CompareString(text.Trim().ToLower(), domain.Trim().ToLower(), false) == 0;
                    if (flag4)
                    {
                        domain = ".";
                    }
                }
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Type 2 is an interactive logon and provider 0 the system default, matching the
                // constants below; ptr receives the token handle.
                flag = AuthHelper.LogonUser(username, domain, password, 2, 0, ref ptr);
            }
            catch (Exception ex7)
            {
                ProjectData.SetProjectError(ex7);
                Exception ex8 = ex7;
                ProjectData.ClearProjectError();
            }
            try
            {
                bool flag5 = flag;
                checked
                {
                    // The token only serves to prove the logon, so it is released right away, and
                    // only when the logon succeeded.
                    if (flag5)
                    {
                        AuthHelper.CloseHandle(ptr);
                    }
                }
            }
            catch (Exception ex9)
            {
                ProjectData.SetProjectError(ex9);
                Exception ex10 = ex9;
                ProjectData.ClearProjectError();
            }
            return flag;
        }

        private const int LOGON32_LOGON_INTERACTIVE = 2;

        private const int LOGON32_PROVIDER_DEFAULT = 0;
    }
}
