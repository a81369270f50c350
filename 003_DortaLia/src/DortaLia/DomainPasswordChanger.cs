using System;
using System.DirectoryServices.AccountManagement;

namespace DortaLia
{
    internal static class DomainPasswordChanger
    {
        /// <summary>
        /// Returns true only when the change was saved; on false, errorcode and errorMessage
        /// describe the failure. errorMessage is left untouched only on success paths, where it is
        /// cleared.
        /// </summary>
        public static bool ChangeDomainPassword(
            string domainName,
            string userName,
            string oldPassword,
            string newPassword,
            ref uint errorcode,
            ref string errorMessage)
        {
            // Reset first so a caller reusing the ref variable never sees a stale code on success.
            errorcode = 0;

            try
            {
                // resource hygiene: dispose context & principal
                using (var context = new PrincipalContext(
                           ContextType.Domain,
                           domainName,
                           null,
                           ContextOptions.Negotiate
                           | ContextOptions.Signing
                           | ContextOptions.Sealing,
                           userName,
                           oldPassword))
                using (var user = UserPrincipal.FindByIdentity(context, userName))
                {
                    // FindByIdentity returns null rather than throwing when no match exists, so
                    // this is the not-found path.
                    if (user == null)
                    {
                        errorcode = 2221;
                        errorMessage = "User not found in domain.";
                        return false;
                    }

                    // guard: AD flag blocks change regardless of permissions
                    if (user.UserCannotChangePassword)
                    {
                        // Custom code outside the Win32 range so callers can tell this flag apart
                        // from a policy rejection.
                        errorcode = 7777;
                        errorMessage = "Account is flagged 'User cannot change password' in AD.";
                        return false;
                    }

                    // ChangePassword needs the old password and runs under the bound credentials;
                    // Save persists the principal afterwards.
                    user.ChangePassword(oldPassword, newPassword);
                    user.Save();

                    errorMessage = "";
                    return true;
                }
            }
            catch (PasswordException pex)
            {
                // PasswordException covers policy rejections such as length, complexity or
                // history.
                errorcode = 2245;
                errorMessage = "Password policy violation: " + pex.Message;
                return false;
            }
            catch (UnauthorizedAccessException uaEx)
            {
                errorcode = 86;
                errorMessage = "Access denied: " + uaEx.Message;
                return false;
            }
            catch (PrincipalOperationException pex)
            {
                // minimal LDAP error surface, not raw codes
                errorcode = 9999;
                errorMessage = "Directory error: " + pex.Message;
                return false;
            }
            catch (Exception ex)
            {
                // Catch-all keeps the method non-throwing; the exception type name is prefixed so
                // the cause stays identifiable.
                errorcode = 8888;
                errorMessage = ex.GetType().Name + ": " + ex.Message;
                return false;
            }
        }
    }
}
