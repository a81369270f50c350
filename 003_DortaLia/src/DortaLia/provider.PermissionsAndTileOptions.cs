/*
 * Static and instance helpers for the partial provider class: they record the last signed-in user
 * in the LogonUI registry values, build an access-control list on one file and apply it to
 * another, and read yes/no and numeric options from a registry Config key. Each option reader
 * follows the same path: read the string, turn null or a failed read into empty, write a default
 * back when the value is empty or, for the yes/no options, anything but exactly "0" or "1", then
 * convert. The ACL builders gather well-known and domain SIDs into a list, each lookup wrapped so
 * that a failure drops only that one entry. Nearly every call sits in a try/catch that records and
 * at once clears the Visual Basic error state, so most failures are swallowed rather than thrown.
 * WriteToEventLog creates its event source on first use and then writes the entry.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;

using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using System.Security;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal partial class provider : provider._provider, iprovider, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// Writes the given user into the LogonUI last-logged-on registry values, but only when all
        /// three arguments are non-blank after trimming. HandleProcessCorruptedStateExceptions lets
        /// the catch blocks here also receive corrupted-state exceptions that the runtime would
        /// otherwise not hand to them.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static void UpdateLastLogin(string LoggedOnUser, string SID, string DisplayName)
        {
            try
            {
                // The static flag on provider is set first, before any argument check, so it is
                // set even when the arguments are blank and nothing else gets written.
                provider.MiteTiaIsDefault = true;
            }
            catch (Exception ex)
            {
                // SetProjectError records the exception in the Visual Basic Err object and
                // ClearProjectError resets it right away, so the exception is dropped and
                // execution goes on; every catch in this file works this way.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            // Null arguments become empty strings so that Trim and the comparisons below cannot
            // throw; a null argument then fails the all-non-blank test and no user value is
            // written.
            if (LoggedOnUser == null)
            {
                LoggedOnUser = "";
            }
            if (SID == null)
            {
                SID = "";
            }
            if (DisplayName == null)
            {
                DisplayName = "";
            }
            // The non-short-circuit & evaluates all three tests. If any one trims to empty, for
            // example a SID of "   ", all four registry writes below are skipped.
            if (Strings.Trim(LoggedOnUser) != "" & Strings.Trim(DisplayName) != "" & Strings.Trim(SID) != "")
            {
                try
                {
                    // A fixed provider identifier is stored as the last logged-on provider. It has
                    // its own try, so a failed write here does not stop the user values that
                    // follow.
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\LastLoggedOnProvider", false, false, "{00000000-bed3-44ed-b273-e7ac1850c663}");
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                try
                {
                    if (DisplayName != null & DisplayName != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\LastLoggedOnDisplayName", false, false, DisplayName);
                    }
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                try
                {
                    if (SID != null)
                    {
                        // Braces are stripped from every position (start 1, count -1, binary
                        // compare) and the result is trimmed, so "{S-1-5-21-1-2-3-1001}" is stored
                        // as "S-1-5-21-1-2-3-1001". A SID made only of braces and spaces ends up
                        // empty and is not written.
                        SID = Strings.Replace(SID, "{", "", 1, -1, CompareMethod.Binary).Trim();
                        SID = Strings.Replace(SID, "}", "", 1, -1, CompareMethod.Binary).Trim();
                        if (SID != "")
                        {
                            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\LastLoggedOnUserSID", false, false, SID);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                try
                {
                    if (LoggedOnUser != null & LoggedOnUser != "")
                    {
                        // The same account name goes into both the SAM-user value and the user
                        // value; both writes share one try, so if the first throws the second is
                        // skipped.
                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\LastLoggedOnSAMUser", false, false, LoggedOnUser);
                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\LogonUI\\LastLoggedOnUser", false, false, LoggedOnUser);
                    }
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
            }
        }



        /// <summary>
        /// Reads the ACL of sourceFile, cuts it off from inheritance, adds explicit full-control
        /// allow rules for a fixed set of local and domain accounts, and writes the result to
        /// destinationFile. Unlike CopyPermissions, a source it cannot read ends the whole method
        /// with the destination unchanged, and the domain groups are found by translating account
        /// names rather than by building SIDs from the domain SID.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static void CopyPermissionsorg(string sourceFile, string destinationFile)
        {
            try
            {
                FileSecurity sourceSecurity = File.GetAccessControl(sourceFile);

                // Remove inherited permissions (False = do not preserve existing inherited permissions)
                try
                {
                    // SetAccessRuleProtection(true, false) blocks inheritance and discards the
                    // inherited rules from this in-memory copy. The explicit rules copied from the
                    // source stay, and the new rules are added on top of them.
                    sourceSecurity.SetAccessRuleProtection(true, false);
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }


                // Define the permissions you want to give to specific groups
                var fullControlRight = FileSystemRights.FullControl;
                var allowAccessType = AccessControlType.Allow;
                // With no inheritance and no propagation flags, each rule applies only to the file
                // object itself.
                var noneInherit = InheritanceFlags.None;
                var noneProp = PropagationFlags.None;

                // LocalSystem and BUILTIN\Administrators do not need a domain SID, so null is
                // passed. This list is built outside any inner try, so a failure here reaches the
                // outer catch and nothing is written.
                List<SecurityIdentifier> identities = new List<SecurityIdentifier>()
                {
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                };
                try
                {
                    // The account Administrator SID is defined relative to a domain SID. When the
                    // constructor rejects the null domain, the catch leaves the list as it is.
                    identities.Add(new SecurityIdentifier(WellKnownSidType.AccountAdministratorSid, null));
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                try
                {
                    // GetComputerDomain throws when the machine is not in a domain, which skips
                    // every domain group entry below.
                    string domain = Domain.GetComputerDomain().Name;
                    // Each name is resolved on its own through AddSIDFromAccount, which swallows
                    // its own failures. Names that do not exist in this domain are skipped while
                    // the others are still added.
                    AddSIDFromAccount(identities, domain + "\\Domain Admins");
                    AddSIDFromAccount(identities, domain + "\\Domänen-Admins");
                    AddSIDFromAccount(identities, domain + "\\Enterprise Admins");
                    AddSIDFromAccount(identities, domain + "\\Organisations-Admins");
                    AddSIDFromAccount(identities, domain + "\\Domain Computers");
                    AddSIDFromAccount(identities, domain + "\\Domänencomputer");
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                // Add access rules for the specified identities
                foreach (SecurityIdentifier identity in identities)
                {
                    try
                    {
                        // Each identity gets its own full-control allow rule inside its own try,
                        // so one rule that fails to add does not stop the rest.
                        var accessRule = new FileSystemAccessRule(identity, fullControlRight, noneInherit, noneProp, allowAccessType);
                        sourceSecurity.AddAccessRule(accessRule);
                    }
                    catch (Exception ex)
                    {
                        Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }

                // Set the updated ACL to the destination file
                File.SetAccessControl(destinationFile, sourceSecurity);
            }
            catch (Exception ex)
            {
                // This catches a failed read of the source or a failed write of the destination;
                // in either case the destination's ACL stays as it was.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

        }

        /// <summary>
        /// Returns the name unchanged when it already contains a backslash. Otherwise, on a
        /// domain-joined machine, it prefixes the upper-cased first label of the computer's domain,
        /// so "alice" on "corp.example.com" becomes "CORP\alice". The username must not be null,
        /// because the Contains check runs outside the try.
        /// </summary>
        public static string EnsureDomainQualifiedUsername(string username)
        {
            if (username.Contains("\\"))
            {
                return username;
            }
            try
            {
                
                // The domain is looked up twice, once here and once below; if the second lookup
                // throws, the catch falls through and the plain name is returned.
                if (IsComputerDomainJoined())
                {
                    // Split on '.' takes the first DNS label, for example "corp" from
                    // "corp.example.com", and ToUpperInvariant makes it "CORP" regardless of the
                    // current culture.
                    string domain = Domain.GetComputerDomain().Name.Split(new char[]
                    {
                        '.'
                    })[0].ToUpperInvariant();
                    return string.Format("{0}\\{1}", domain, username);
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            return username;
        }

        // Helper function to check if the computer is joined to a domain
        private static bool IsComputerDomainJoined()
        {
            // Joined means GetComputerDomain returned an object. When the machine is not joined
            // the call throws, and the catch turns that into false.
            try
            {
                Domain domain = Domain.GetComputerDomain();
                return domain != null;
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Translates a "DOMAIN\name" account into its SID and adds it to sidList. When the name
        /// cannot be mapped or the lookup fails, the list is left unchanged.
        /// </summary>
        private static void AddSIDFromAccount(List<SecurityIdentifier> sidList, string accountName)
        {
            try
            {
                SecurityIdentifier sid = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
                sidList.Add(sid);
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }



        /// <summary>
        /// Builds the same kind of protected, full-control ACL as CopyPermissionsorg and applies it
        /// to destinationFile, but it never gives up on an unreadable source. In that case it
        /// starts from an empty security object, so the destination gets only the rules added here.
        /// Domain Admins and Domain Computers are built from the domain SID found by GetDomainSid,
        /// not looked up by account name.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static void CopyPermissions(string sourceFile, string destinationFile)
        {
            try
            {
                FileSecurity sourceSecurity = null;
                try
                {
                    sourceSecurity = File.GetAccessControl(sourceFile);
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    // A new FileSecurity holds no rules, so the destination ends up with only the
                    // protection setting and the explicit rules added below.
                    sourceSecurity = new FileSecurity();
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                // Remove inherited permissions (False = do not preserve existing inherited permissions)
                try
                {
                    sourceSecurity.SetAccessRuleProtection(true, false);
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }


                // Define the permissions you want to give to specific groups
                var fullControlRight = FileSystemRights.FullControl;
                var allowAccessType = AccessControlType.Allow;
                var noneInherit = InheritanceFlags.None;
                var noneProp = PropagationFlags.None;

                List<SecurityIdentifier> identities = null;

                try
                {
                    // If even the LocalSystem entry cannot be built, the fallback empty list keeps
                    // the later Add calls and the foreach from hitting null.
                    identities = new List<SecurityIdentifier>()
                    {
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null)
                    };
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    identities = new List<SecurityIdentifier>();
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                try
                {
                    // Every well-known SID is added in its own try, so the list grows by whatever
                    // succeeds, anywhere from zero to all of the entries.
                    identities.Add(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }
                try
                {
                    identities.Add(new SecurityIdentifier(WellKnownSidType.AccountAdministratorSid, null));
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                try
                {
                    // This call throws when the computer is not in a domain, which skips the whole
                    // domain block, including the Enterprise Admins entry.
                    string domain = Domain.GetComputerDomain().Name;

                    // Get the domain SID from the current user's groups
                    var domainSid = GetDomainSid();
                    // GetDomainSid returns null when no account SID is found in the current user's
                    // token. Domain Admins and Domain Computers are then skipped, but Enterprise
                    // Admins is still attempted.
                    if (domainSid != null)
                    {
                        // Add well-known domain groups
                        try
                        {
                            // These SIDs are the domain SID plus a well-known relative ID: for
                            // domain "S-1-5-21-1-2-3", Domain Admins is "S-1-5-21-1-2-3-512" and
                            // Domain Computers is "S-1-5-21-1-2-3-515".
                            identities.Add(new SecurityIdentifier(WellKnownSidType.AccountDomainAdminsSid, domainSid));
                        }
                        catch (Exception ex)
                        {
                            Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                        }
                        try
                        {
                            identities.Add(new SecurityIdentifier(WellKnownSidType.AccountComputersSid, domainSid));
                        }
                        catch (Exception ex)
                        {
                            Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                            Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                        }
                    }

                    try
                    {
                        // Enterprise Admins is also defined relative to a domain SID, but null is
                        // passed here. If the constructor rejects that, the catch just leaves this
                        // entry out.
                        identities.Add(new SecurityIdentifier(WellKnownSidType.AccountEnterpriseAdminsSid, null));
                    }
                    catch (Exception ex)
                    {
                        Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }
                catch (Exception ex)
                {
                    Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                    Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                }

                // Add access rules for the specified identities
                foreach (SecurityIdentifier identity in identities)
                {
                    try
                    {
                        var accessRule = new FileSystemAccessRule(identity, fullControlRight, noneInherit, noneProp, allowAccessType);
                        sourceSecurity.AddAccessRule(accessRule);
                    }
                    catch (Exception ex)
                    {
                        Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                        Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
                    }
                }

                // Set the updated ACL to the destination file
                File.SetAccessControl(destinationFile, sourceSecurity);
            }
            catch (Exception ex)
            {
                // A failed SetAccessControl on the destination ends up here, and the caller gets
                // no signal that it failed.
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

        }

        // Helper function to extract the domain SID from the current user's groups
        private static SecurityIdentifier GetDomainSid()
        {
            // Walks the group SIDs in the current process token and takes the first account SID,
            // meaning one that starts with S-1-5-21. It then strips the final relative ID, so
            // "S-1-5-21-1-2-3-513" gives "S-1-5-21-1-2-3". The result depends on the order of
            // groups in the token.
            try
            {
                var identity = WindowsIdentity.GetCurrent();
                foreach (var group in identity.Groups)
                {
                    // The groups are already SID references, so Translate yields
                    // SecurityIdentifier objects; the as-cast and null check guard against any
                    // that are not.
                    var sid = group.Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    if (sid != null && sid.IsAccountSid())
                    {
                        var sidValue = sid.Value;
                        var lastDashIndex = sidValue.LastIndexOf('-');
                        // A last dash at index 0 or a missing dash (-1) would leave no domain
                        // part, so such SIDs are passed over and the loop goes on to the next
                        // group.
                        if (lastDashIndex > 0)
                        {
                            var domainSid = sidValue.Substring(0, lastDashIndex); // Extract the domain SID part
                            return new SecurityIdentifier(domainSid);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }

            // Reached when the token has no usable account SID or when reading the token throws.
            return null;
        }



        /// <summary>
        /// A yes/no option, off by default. A stored value other than exactly "0" or "1", for
        /// example "", "yes" or "true", is overwritten with "0" and read as off. Only "1" returns
        /// true.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public bool HideShowCharacters()
        {
            bool result = false;
            string strtemp = "";
            try
            {
                // A missing value or a failed read both become "", which the next step treats as
                // invalid and replaces with the default.
                strtemp = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideShowCharacters", true, false);
                if (strtemp == null)
                {
                    strtemp = "";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                // CompareString with false compares ordinally and case-sensitively, so "0" and "1"
                // must match exactly; the & evaluates both comparisons.
                if (Operators.CompareString(strtemp, "0", false) != 0 & Operators.CompareString(strtemp, "1", false) != 0)
                {
                    // If writing the default throws, the catch still sets "0", so the caller sees
                    // the default even though the registry keeps the bad value.
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideShowCharacters", true, true, Conversions.ToString(0));
                    strtemp = "0";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "0";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                // Only a trimmed value equal to "1" gives true; the result starts as false, so any
                // other value returns false.
                if (Operators.CompareString(strtemp.Trim(), "1", false) == 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }



        /// <summary>
        /// Reads the same HideUsernameField value as the static Hide_UsernameField and applies the
        /// same default of "0", so both return the same answer. This one needs an instance.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public bool HideUsernameField()
        {
            bool result = false;
            string strtemp = "";
            try
            {
                strtemp = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideUsernameField", true, false);
                if (strtemp == null)
                {
                    strtemp = "";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp, "0", false) != 0 & Operators.CompareString(strtemp, "1", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideUsernameField", true, true, Conversions.ToString(0));
                    strtemp = "0";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "0";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp.Trim(), "1", false) == 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// A yes/no option, off by default: any value other than exactly "0" or "1" is rewritten as
        /// "0", and the method returns true only for "1".
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public bool RestartSmartCardServiceIfNoReaderDetected()
        {
            bool result = false;
            string strtemp = "";
            try
            {
                strtemp = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\RestartSmartCardServiceIfNoReaderDetected", true, false);
                if (strtemp == null)
                {
                    strtemp = "";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp, "0", false) != 0 & Operators.CompareString(strtemp, "1", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\RestartSmartCardServiceIfNoReaderDetected", true, true, Conversions.ToString(0));
                    strtemp = "0";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "0";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp.Trim(), "1", false) == 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// Static twin of HideUsernameField: same registry value, same "0" default and rewrite
        /// rule, and the same result, without needing a provider instance.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static bool Hide_UsernameField()
        {
            bool result = false;
            string strtemp = "";
            try
            {
                strtemp = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideUsernameField", true, false);
                if (strtemp == null)
                {
                    strtemp = "";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp, "0", false) != 0 & Operators.CompareString(strtemp, "1", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideUsernameField", true, true, Conversions.ToString(0));
                    strtemp = "0";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "0";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp.Trim(), "1", false) == 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// A yes/no option, off by default, read and repaired with the same rules as the other hide
        /// options.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static bool HideExtraTile()
        {
            bool result = false;
            string strtemp = "";
            try
            {
                strtemp = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideExtraTile", true, false);
                if (strtemp == null)
                {
                    strtemp = "";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp, "0", false) != 0 & Operators.CompareString(strtemp, "1", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\HideExtraTile", true, true, Conversions.ToString(0));
                    strtemp = "0";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "0";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp.Trim(), "1", false) == 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// The one yes/no option here that defaults to on. A missing or invalid value is rewritten
        /// as "1" and returns true, and a failed write still treats the value as "1".
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static bool ShowWrongPasswordDialog()
        {
            bool result = false;
            string strtemp = "";
            try
            {
                strtemp = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\ShowWrongPasswordDialog", true, false);
                if (strtemp == null)
                {
                    strtemp = "";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp, "0", false) != 0 & Operators.CompareString(strtemp, "1", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\ShowWrongPasswordDialog", true, true, Conversions.ToString(1));
                    strtemp = "1";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "1";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                if (Operators.CompareString(strtemp.Trim(), "1", false) == 0)
                {
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// Returns a delay in milliseconds, taken from a whole number of seconds in the registry.
        /// Empty stores "10" and gives 10000. "3" gives 3000, and "0" or any negative number gives
        /// 0. Text that cannot be converted, such as "abc", gives 10000.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static int DelayCardRemovalEvent()
        {
            // 10000 is the fallback result when the conversion below throws.
            int result = 10000;
            string strtemp = "";
            try
            {
                strtemp = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\DelayCardRemovalEventSEC", true, false);
                if (strtemp == null)
                {
                    strtemp = "";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                // Only an empty value is replaced with the default; any other text is left in the
                // registry and goes on to the conversion.
                if (Operators.CompareString(strtemp, "", false) == 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\DelayCardRemovalEventSEC", true, true, Conversions.ToString(10));
                    strtemp = "10";
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                strtemp = "10";
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            try
            {
                // checked() makes the multiply throw on overflow instead of wrapping: "3000000"
                // seconds overflows int, and the catch below returns 10000.
                result = checked(Conversions.ToInteger(strtemp) * 1000);
                // Anything under one second, negatives included, becomes 0; for example "-2" gives
                // -2000 and is returned as 0.
                if (result < 1000)
                {
                    result = 0;
                }
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                result = 10000;
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// Writes message to the event log under a fixed source name, with Information and ID 1000
        /// as defaults. If the source does not exist yet, it is created together with a log of the
        /// same name, because the second argument of EventSourceCreationData is the log name.
        /// Checking for and creating a source usually needs administrative rights, and any failure
        /// here is swallowed, so logging never throws to the caller.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCriticalAttribute()]
        public static void WriteToEventLog(string message, EventLogEntryType eventType = EventLogEntryType.Information, int eventID = 1000)
        {
            string source = "MiteTia Credential Provider V2"; 
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(new EventSourceCreationData(source, source));
                }
                EventLog.WriteEntry(source, message, eventType, eventID);
            }
            catch (Exception ex)
            {
                Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
                Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
            }
        }
    }
}
