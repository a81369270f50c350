/*
 * Grants a domain-wide group read access to one attribute on a single user object, and does
 * nothing if that access is already present. The public entry point finds the user's distinguished
 * name by an LDAP subtree search. It builds the group SID from the domain's own SID, then scans
 * the user's explicit and inherited access rules. Only when none of them already covers the read
 * does it add an Allow ReadProperty rule and commit. The NFC serial connector also uses the
 * filter-escaping helper to build its searches.
 */
using System;
using System.DirectoryServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace DortaLia
{
    internal class AdPermissionHelper
    {
        /// <summary>
        /// Object-type GUID that limits both the existing-rule check and the new rule to one
        /// property instead of the whole object.
        /// </summary>
        private static readonly Guid AltSecurityIdentitiesGuid = new Guid("00fbf30c-91fe-11d1-aebc-0000f80367c1");

        public AdPermissionHelper()
        {
        }

        /// <summary>
        /// Returns true when a rule was added and committed, and false when an existing Allow rule
        /// already gives the read. It throws on a blank name or an unknown user, and directory
        /// errors pass straight to the caller because nothing is caught here.
        /// </summary>
        public static bool EnsureDomainComputersCanReadAltSecurityIdentitiesBySamAccountName(string samAccountName)
        {
            if (string.IsNullOrWhiteSpace(samAccountName))
            {
                throw new ArgumentNullException("samAccountName");
            }

            // The lookup returns an empty string for no match, and that is turned into an
            // exception so the caller never gets a false that would read as already granted.
            string userDn = FindUserDnBySamAccountName(samAccountName);
            if (string.IsNullOrWhiteSpace(userDn))
            {
                throw new Exception("User not found for sAMAccountName: " + samAccountName);
            }

            SecurityIdentifier domainComputersSid = GetDomainComputersSid();

            using (DirectoryEntry de = new DirectoryEntry("LDAP://" + userDn))
            {
                ActiveDirectorySecurity sec = de.ObjectSecurity;

                // Both explicit and inherited rules are checked, so a grant inherited from a
                // parent container also counts and no duplicate rule is written.
                AuthorizationRuleCollection rules = sec.GetAccessRules(
                    true,
                    true,
                    typeof(SecurityIdentifier));

                foreach (ActiveDirectoryAccessRule rule in rules)
                {
                    if (RuleAlreadyGrantsReadAccess(rule, domainComputersSid, AltSecurityIdentitiesGuid))
                    {
                        return false;
                    }
                }

                // Inheritance None keeps the new rule on this user object alone.
                ActiveDirectoryAccessRule newRule =
                    new ActiveDirectoryAccessRule(
                        domainComputersSid,
                        ActiveDirectoryRights.ReadProperty,
                        AccessControlType.Allow,
                        AltSecurityIdentitiesGuid,
                        ActiveDirectorySecurityInheritance.None);

                // Adding the rule only edits the locally cached descriptor; assigning it back and
                // calling CommitChanges is what sends it to the directory.
                sec.AddAccessRule(newRule);
                de.ObjectSecurity = sec;
                de.CommitChanges();
                return true;
            }
        }

        /// <summary>
        /// Returns the distinguished name of the first person/user object with a matching
        /// sAMAccountName, or an empty string when nothing matches or the result has no
        /// distinguishedName.
        /// </summary>
        private static string FindUserDnBySamAccountName(string samAccountName)
        {
            using (DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE"))
            {
                string defaultNamingContext = Convert.ToString(root.Properties["defaultNamingContext"].Value);

                using (DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + defaultNamingContext))
                using (DirectorySearcher searcher = new DirectorySearcher(searchRoot))
                {
                    searcher.SearchScope = SearchScope.Subtree;
                    searcher.PageSize = 1000;
                    // The name is escaped so characters such as * or ( in the input match
                    // literally and cannot change the filter.
                    searcher.Filter = "(&(objectCategory=person)(objectClass=user)(sAMAccountName=" + EscapeLdapFilterValue(samAccountName) + "))";
                    searcher.PropertiesToLoad.Clear();
                    searcher.PropertiesToLoad.Add("distinguishedName");

                    SearchResult result = searcher.FindOne();
                    if (result == null)
                    {
                        return "";
                    }

                    if (result.Properties["distinguishedName"] != null && result.Properties["distinguishedName"].Count > 0)
                    {
                        return Convert.ToString(result.Properties["distinguishedName"][0]);
                    }

                    return "";
                }
            }
        }

        /// <summary>
        /// Reads the binary objectSid of the domain head and appends a fixed relative ID in string
        /// form, e.g. S-1-5-21-1-2-3 becomes S-1-5-21-1-2-3-515.
        /// </summary>
        private static SecurityIdentifier GetDomainComputersSid()
        {
            using (DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE"))
            {
                string defaultNamingContext = Convert.ToString(root.Properties["defaultNamingContext"].Value);

                using (DirectoryEntry domain = new DirectoryEntry("LDAP://" + defaultNamingContext))
                {
                    byte[] domainSidBytes = (byte[])domain.Properties["objectSid"].Value;
                    SecurityIdentifier domainSid = new SecurityIdentifier(domainSidBytes, 0);
                    return new SecurityIdentifier(domainSid.Value + "-515");
                }
            }
        }

        /// <summary>
        /// A rule counts only when all of these hold: it names the target SID, it is Allow, it
        /// carries ReadProperty, GenericRead or GenericAll in full, and it applies to all
        /// properties or to the given attribute.
        /// </summary>
        private static bool RuleAlreadyGrantsReadAccess(ActiveDirectoryAccessRule rule, SecurityIdentifier targetSid, Guid attributeGuid)
        {
            if (rule == null)
            {
                return false;
            }

            if (targetSid == null)
            {
                return false;
            }

            if (!rule.IdentityReference.Equals(targetSid))
            {
                return false;
            }

            if (rule.AccessControlType != AccessControlType.Allow)
            {
                return false;
            }

            ActiveDirectoryRights rights = rule.ActiveDirectoryRights;
            // Each right is tested by masking the whole flag value, so a rule holding a wider mask
            // such as GenericRead still passes.
            bool hasReadRights =
                (rights & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty ||
                (rights & ActiveDirectoryRights.GenericRead) == ActiveDirectoryRights.GenericRead ||
                (rights & ActiveDirectoryRights.GenericAll) == ActiveDirectoryRights.GenericAll;

            if (!hasReadRights)
            {
                return false;
            }

            // An empty ObjectType means the rule is not limited to one property, so it already
            // covers this attribute.
            if (rule.ObjectType == Guid.Empty)
            {
                return true;
            }

            if (rule.ObjectType == attributeGuid)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replaces each of the five characters that have special meaning in an LDAP filter value
        /// with a backslash and two hex digits, e.g. a*(b becomes a\2a\28b; null gives an empty
        /// string.
        /// </summary>
        internal static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
            {
                return "";
            }

            StringBuilder sb = new StringBuilder();

            foreach (char c in value)
            {
                switch (c)
                {
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}
