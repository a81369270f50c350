/*
 * Stores, reads and looks up a per-user NFC card serial kept as a prefixed value inside the
 * multi-valued altSecurityIdentities attribute of Active Directory users. The public methods take
 * either a sAMAccountName or an objectGUID and resolve it to a DirectoryEntry by a subtree search
 * from the default naming context. They then pass that entry to a shared internal setter or
 * getter. Only values starting with the prefix are touched, so other entries in the attribute stay
 * as they are. Lookup and write failures are swallowed and come back as null, false or an empty
 * list instead of exceptions.
 */
using System;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Text;

namespace DortaLia
{
    class ad_connector
    {
        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        /// <summary>
        /// Marks which value in the attribute holds the serial; every prefix match here ignores
        /// case.
        /// </summary>
        private const string PREFIX = "mitetia_";
        private const string encPREFIX = "selravio_";

        /// <summary>
        /// Write or update NFC serial number in altSecurityIdentities attribute.
        /// Prefix used: mitetia_
        /// </summary>
        public static bool SetNfcSerial(string samAccountName, string nfcSerial)
        {
            // A failed lookup gives null, which the internal setter turns into false.
            DirectoryEntry de = GetUserDirectoryEntryBySam(samAccountName);
            return SetNfcSerial_Internal(de, nfcSerial);
        }

        /// <summary>
        /// Get the NFC serial number stored in altSecurityIdentities (with prefix).
        /// </summary>
        public static string GetNfcSerial(string samAccountName)
        {
            // A failed lookup gives null, which the internal getter returns unchanged.
            DirectoryEntry de = GetUserDirectoryEntryBySam(samAccountName);
            return GetNfcSerial_Internal(de);
        }

        /// <summary>
        /// Write or update NFC serial number in altSecurityIdentities attribute.
        /// </summary>
        public static bool SetNfcSerial(Guid userGuid, string nfcSerial)
        {
            DirectoryEntry de = GetUserDirectoryEntryByGuid(userGuid);
            return SetNfcSerial_Internal(de, nfcSerial);
        }

        /// <summary>
        /// Get the NFC serial number stored in altSecurityIdentities (with prefix).
        /// </summary>
        public static string GetNfcSerial(Guid userGuid)
        {
            DirectoryEntry de = GetUserDirectoryEntryByGuid(userGuid);
            return GetNfcSerial_Internal(de);
        }

        /// <summary>
        /// Query Active Directory for users whose altSecurityIdentities attribute
        /// contains the given NFC serial number (with prefix).
        /// </summary>
        public static List<string> FindUserBySerial(string nfcSerial)
        {
            // Collects the account name of every user whose attribute holds the exact prefixed
            // value, so a serial stored on several accounts yields several names. An error keeps
            // whatever was gathered before it, which is often an empty list.
            List<string> result = new List<string>();

            try
            {
                // Fetch AD defaultNamingContext
                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                string baseDN = rootDSE.Properties["defaultNamingContext"][0].ToString();

                DirectoryEntry entry = new DirectoryEntry("LDAP://" + baseDN);

                DirectorySearcher searcher = new DirectorySearcher(entry);
                // Exact match on prefix plus escaped serial, e.g. serial "04A1" is searched as
                // "mitetia_04A1".
                searcher.Filter = $"(&(objectClass=user)(altSecurityIdentities={PREFIX}{AdPermissionHelper.EscapeLdapFilterValue(nfcSerial)}))";

                // Properties to retrieve
                searcher.PropertiesToLoad.Add("sAMAccountName");

                // Disposing the result collection after the loop releases the search's unmanaged
                // resources.
                using (SearchResultCollection results = searcher.FindAll())
                foreach (SearchResult r in results)
                {
                    // Results without a returned sAMAccountName are skipped instead of failing the
                    // loop.
                    if (r.Properties.Contains("sAMAccountName"))
                    {
                        string username = r.Properties["sAMAccountName"][0].ToString();
                        result.Add(username);
                    }
                }
            }
            catch { }

            return result;
        }

        // Internal implementation for setting NFC serial

        private static bool SetNfcSerial_Internal(DirectoryEntry de, string nfcSerial)
        {
            // Replaces the serial by removing every existing value that starts with the prefix, in
            // any case, and adding one new prefixed value. Repeated calls therefore leave a single
            // entry, e.g. mitetia_04A1 is replaced by mitetia_04B2. Returns false for a null entry
            // or any directory error.
            try
            {
                if (de == null)
                    return false;

                PropertyValueCollection attr = de.Properties[ATTRIBUTE_NAME];
                // Matches are collected first and removed afterwards, because removing items while
                // enumerating the same collection would break the enumerator.
                List<object> delete = new List<object>();
                foreach (var old in attr)
	            {
                    if(old.ToString().StartsWith(PREFIX,StringComparison.OrdinalIgnoreCase))
                        delete.Add(old);
	            }

                foreach (var old in delete)
                    attr.Remove(old);

                // The serial is stored as given with no validation, so an empty serial leaves only
                // the prefix.
                attr.Add(PREFIX + nfcSerial);
                // The removals and the addition are cached locally until CommitChanges sends them
                // to the directory.
                de.CommitChanges();
                de.Close();
                return true;
            }
            catch
            {
                return false;
            }
        }

        // Internal implementation for getting NFC serial

        private static string GetNfcSerial_Internal(DirectoryEntry de)
        {
            // Returns the text after the prefix of the first matching value, e.g. mitetia_04A1
            // gives 04A1. Returns null when the entry is missing, no value has the prefix, or
            // reading fails.
            try
            {
                if (de == null)
                    return null;

                PropertyValueCollection attr = de.Properties[ATTRIBUTE_NAME];

                foreach (object val in attr)
                {
                    string s = val.ToString();
                    if (s.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                        return s.Substring(PREFIX.Length);
                }

                de.Close();
            }
            catch { }

            return null;
        }

        // Find user by SAM

        private static DirectoryEntry GetUserDirectoryEntryBySam(string samAccountName)
        {
            // Returns an entry bound by distinguished name for the first object with that
            // sAMAccountName, or null when none matches or the search throws.
            try
            {
                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                string baseDN = rootDSE.Properties["defaultNamingContext"][0].ToString();

                DirectoryEntry entry = new DirectoryEntry("LDAP://" + baseDN);

                DirectorySearcher searcher = new DirectorySearcher(entry);
                // This filter has no objectClass term, so an object of any class with that name
                // can match.
                searcher.Filter = $"(sAMAccountName={AdPermissionHelper.EscapeLdapFilterValue(samAccountName)})";
                searcher.SearchScope = SearchScope.Subtree;

                searcher.PropertiesToLoad.Add("distinguishedName");
                SearchResult result = searcher.FindOne();

                if (result != null)
                {
                    string path = result.Properties["distinguishedName"][0].ToString();
                    return new DirectoryEntry("LDAP://" + path);
                }
            }
            catch { }

            return null;
        }

        // Find user by GUID

        private static DirectoryEntry GetUserDirectoryEntryByGuid(Guid userGuid)
        {
            // Same search as the name lookup, but it matches on objectGUID and is limited to user
            // objects.
            try
            {
                DirectoryEntry rootDSE = new DirectoryEntry("LDAP://RootDSE");
                string baseDN = rootDSE.Properties["defaultNamingContext"][0].ToString();

                DirectoryEntry entry = new DirectoryEntry("LDAP://" + baseDN);

                DirectorySearcher searcher = new DirectorySearcher(entry);

                // objectGUID is stored as binary, so the filter compares it as escaped hex bytes
                // built by GuidToOctetString.
                searcher.Filter =
                    $"(&(objectClass=user)(objectGUID={GuidToOctetString(userGuid)}))";

                searcher.SearchScope = SearchScope.Subtree;
                searcher.PropertiesToLoad.Add("distinguishedName");

                SearchResult result = searcher.FindOne();

                if (result != null)
                {
                    string path = result.Properties["distinguishedName"][0].ToString();
                    return new DirectoryEntry("LDAP://" + path);
                }
            }
            catch { }

            return null;
        }

        // GUID to OCTET STRING

        private static string GuidToOctetString(Guid g)
        {
            // ToByteArray stores the first three GUID groups little-endian, and each byte becomes
            // a backslash plus two hex digits. For example, a GUID starting 01020304-0506 yields
            // \04\03\02\01\06\05 first.
            byte[] bytes = g.ToByteArray();
            StringBuilder sb = new StringBuilder();

            foreach (byte b in bytes)
                sb.AppendFormat("\\{0:X2}", b);

            return sb.ToString();
        }

        public static string GuidToString(Guid guid)
        {
            // The D format gives lowercase hex digits in 8-4-4-4-12 hyphen groups without braces.
            return guid.ToString("D");
        }

        public static Guid StringToGuid(string guidString)
        {
            // Guid.Parse accepts D and other standard formats, throws FormatException on text it
            // cannot read, and throws ArgumentNullException on null.
            return Guid.Parse(guidString);
        }

    };

}
