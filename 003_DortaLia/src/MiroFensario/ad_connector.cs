/*
 * Stores and reads an NFC serial as a prefixed value inside a user's multi-valued
 * altSecurityIdentities attribute in Active Directory, and finds accounts that carry a given
 * serial. The public get and set overloads first locate the user by sAMAccountName or objectGUID
 * with a subtree search under the domain's default naming context. They then bind a DirectoryEntry
 * by distinguished name and pass it to shared internal helpers that pick out values by PREFIX.
 * Lookup failures and directory errors come back as null, false or an empty list rather than as
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Text;
using Microsoft.VisualBasic;

namespace MiroFensario
{
    internal class ad_connector
    {
        // 속성 이름 (Active Directory에서 NFC 시리얼을 저장하는 속성)
        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        /// <summary>
        /// Only values beginning with this marker count as the NFC serial, and the match ignores
        /// case, so other identity mappings in the same attribute are left alone.
        /// </summary>
        private const string PREFIX = "mitetia_";
        private const string encPREFIX = "selravio_";

        public ad_connector()
        {
        }

        // sAMAccountName으로 검색하여 NFC 시리얼 업데이트
        public static bool SetNfcSerial(string samAccountName, string nfcSerial)
        {
            // If the account is not found, the lookup yields null and the set returns false.
            return SetNfcSerial_Internal(GetUserDirectoryEntryBySam(samAccountName), nfcSerial);
        }

        // sAMAccountName으로 검색하여 NFC 시리얼 불러오기
        public static string GetNfcSerial(string samAccountName)
        {
            return GetNfcSerial_Internal(GetUserDirectoryEntryBySam(samAccountName));
        }

        // objectGUID로 검색하여 update
        public static bool SetNfcSerial(Guid userGuid, string nfcSerial)
        {
            return SetNfcSerial_Internal(GetUserDirectoryEntryByGuid(userGuid), nfcSerial);
        }

        // objectGUID로 검색하여 불러오기
        public static string GetNfcSerial(Guid userGuid)
        {
            return GetNfcSerial_Internal(GetUserDirectoryEntryByGuid(userGuid));
        }

        // Active Directory에서 특정 NFC 시리얼을 가진 사용자 검색 (sAMAccountName 반환)
        public static List<String> FindUserBySerial(string nfcSerial)
        {
            // Several accounts may hold the same serial, so every match is returned, and the list
            // is empty when nothing matches or the search fails.
            List<String> desLists = new List<String>();
            

            try
            {
                // Active Directory 서버 설정
                string defaultNamingContext;
                using (DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE"))
                    defaultNamingContext = root.Properties["defaultNamingContext"].Value.ToString();

                using (DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + defaultNamingContext))
                // AD에서 특정 NFC 시리얼을 가진 사용자 검색
                using (DirectorySearcher deSearch = new DirectorySearcher(rootEntry))
                {
                    // The stored value is matched as PREFIX plus the escaped serial, so a serial
                    // such as "a*b" is searched as PREFIX + "a\2ab" and is not treated as a
                    // wildcard.
                    deSearch.Filter = $"(&(objectClass=user)({ATTRIBUTE_NAME}={PREFIX + EscapeLdapFilterValue(nfcSerial)}))"; // objectClass와 altSecurityIdentities 모두 체크
                    deSearch.PropertiesToLoad.Add("sAMAccountName");

                    using (SearchResultCollection results = deSearch.FindAll())
                    foreach (SearchResult sr in results)
                    {
                        if (sr.Properties.Contains("sAMAccountName"))
                        {
                            // Only the first value is taken, since sAMAccountName is
                            // single-valued.
                            desLists.Add(sr.Properties["sAMAccountName"][0].ToString());
                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
            }

            return desLists;
        }

        private static bool SetNfcSerial_Internal(DirectoryEntry de, string nfcSerial)
        {
            try
            {
                if (de == null)
                    return false;

                PropertyValueCollection propValue = de.Properties[ATTRIBUTE_NAME];
                // PREFIX로 시작하는 모든 값을 찾아서 제거
                var itemsToRemove = new List<object>();
                // Matches are collected first and removed afterwards, so the collection is not
                // changed while it is being enumerated.
                foreach (object val in propValue)
                {
                    if (val.ToString().StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                    {
                        itemsToRemove.Add(val);
                    }
                }
                foreach (var item in itemsToRemove)
                {
                    propValue.Remove(item);
                }
                // 새로운 NFC 시리얼 추가
                propValue.Add(PREFIX + nfcSerial);

                // Nothing is written to the directory until this call. A failure here is caught
                // and reported as false.
                de.CommitChanges();
                de.Close();
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        private static string GetNfcSerial_Internal(DirectoryEntry de)
        {
            try
            {
                if (de == null)
                    return null;

                PropertyValueCollection propValue = de.Properties[ATTRIBUTE_NAME];
                // The first prefixed value wins. For example, PREFIX + "04A1" returns "04A1", and
                // the prefix length is used to strip it whatever its case.
                foreach (object val in propValue)
                {
                    string s = val.ToString();
                    if (s.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                    {
                        return s.Substring(PREFIX.Length);
                    }
                }
                de.Close();
            }
            catch (Exception ex)
            {
            }
            // Reached when the entry is null, no value carries the prefix, or reading threw.
            return null;
        }

        // sAMAccountName을 이용하여 DirectoryEntry 찾기
        private static DirectoryEntry GetUserDirectoryEntryBySam(string samAccountName)
        {
            try
            {
                // RootDSE supplies the domain's default naming context, so the search base follows
                // whichever domain the process binds to.
                DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE");
                string defaultNamingContext = root.Properties["defaultNamingContext"].Value.ToString();

                DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + defaultNamingContext);
                DirectorySearcher deSearch = new DirectorySearcher(rootEntry)
                {
                    Filter = $"(sAMAccountName={EscapeLdapFilterValue(samAccountName)})",
                    SearchScope = SearchScope.Subtree,
                    PropertiesToLoad = { "distinguishedName" }
                };

                SearchResult result = deSearch.FindOne();
                if (result != null)
                {
                    string distinguishedName = result.Properties["distinguishedName"][0].ToString();
                    // The returned entry is bound directly by distinguished name, so callers can
                    // read or commit changes on it. It is null when no account matches.
                    return new DirectoryEntry("LDAP://" + distinguishedName);
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        private static DirectoryEntry GetUserDirectoryEntryByGuid(Guid userGuid)
        {
            try
            {
                DirectoryEntry root = new DirectoryEntry("LDAP://RootDSE");
                string defaultNamingContext = root.Properties["defaultNamingContext"].Value.ToString();

                DirectoryEntry rootEntry = new DirectoryEntry("LDAP://" + defaultNamingContext);
                DirectorySearcher deSearch = new DirectorySearcher(rootEntry)
                {
                    Filter = $"(&(objectClass=user)(objectGUID={GuidToOctetString(userGuid)}))",
                    SearchScope = SearchScope.Subtree,
                    PropertiesToLoad = { "distinguishedName" }
                };

                SearchResult result = deSearch.FindOne();
                if (result != null)
                {
                    string distinguishedName = result.Properties["distinguishedName"][0].ToString();
                    return new DirectoryEntry("LDAP://" + distinguishedName);
                }
            }
            catch (Exception ex)
            {
            }
            return null;
        }

        private static string GuidToOctetString(Guid g)
        {
            // ToByteArray stores the first three GUID fields in little-endian order, and that byte
            // order is what the directory compares against.
            byte[] bytes = g.ToByteArray();
            StringBuilder sb = new StringBuilder();
            foreach (byte b in bytes)
                sb.AppendFormat(@"\{0:X2}", b);
            return sb.ToString();
        }

        // LDAP 필터 값의 특수 문자 이스케이프
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                // These are the characters that have special meaning in an LDAP filter. Each
                // becomes a backslash plus its two-digit hex code, and any other character passes
                // through unchanged.
                switch (ch)
                {
                    case '\\': sb.Append(@"\5c"); break;
                    case '*': sb.Append(@"\2a"); break;
                    case '(': sb.Append(@"\28"); break;
                    case ')': sb.Append(@"\29"); break;
                    case '\0': sb.Append(@"\00"); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        // Guid -> String 변환 함수
        public static string GuidToString(Guid guid)
        {
            // The "D" format is 32 hex digits in hyphen-separated groups, 36 characters in all,
            // and StringToGuid accepts that form.
            return guid.ToString("D"); // 표준 포맷으로 변환 (예: "d4f6...")
        }

        // String -> Guid 변환 함수
        public static Guid StringToGuid(string guidString)
        {
            // Guid.Parse throws on null or malformed text instead of returning a default value.
            return Guid.Parse(guidString);
        }
    }
}
