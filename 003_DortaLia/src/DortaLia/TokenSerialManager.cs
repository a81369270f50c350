/*
 * Stores and reads per-user values in the Active Directory attribute altSecurityIdentities,
 * telling three kinds apart by text prefix: card serials ("mitetia_"), encrypted data
 * ("selravio_") and encrypted TOTP entries ("worker_"). Each public store method normalises its
 * input and starts a background permission task. It writes through an impersonated identity when
 * full credentials are given, falling back to the current identity, then reads the value back to
 * confirm it. Read methods join matching values with commas; the data and TOTP readers also
 * decrypt and keep a machine-local registry copy as a fallback. Nearly every directory operation
 * first asks IsDomainMember, whose answer is cached, and most methods catch every exception and
 * turn it into "", null or false. Logoff actions from two registry values and from the caller are
 * combined by taking the highest number.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using MiroFensario;

namespace DortaLia
{
    /// <summary>
    /// All members are static and the class holds no fields beyond constants, so all state lives in
    /// the directory, the registry and the cacher keys it reads and writes.
    /// </summary>
    internal class TokenSerialManager
    {
        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        /// <summary>
        /// A directory value is a serial entry when it starts with this text, compared without
        /// regard to case; the rest of the value is the serial, optionally followed by "_" and a
        /// logoff action digit.
        /// </summary>
        private const string PREFIX = "mitetia_";
        /// <summary>
        /// Marks the single encrypted data entry each user keeps; Store_DataForUser removes all
        /// older entries with this prefix before adding a new one.
        /// </summary>
        private const string encPREFIX = "selravio_";
        /// <summary>
        /// Marks the encrypted TOTP entry; like data entries, Store_TOTPForUser keeps one per user,
        /// and clearTOTPall removes them all.
        /// </summary>
        private const string totpPREFIX = "worker_";

        /// <summary>
        /// Returns the lower-cased, trimmed name of the domain the computer belongs to, or "" when
        /// IsDomainMember says it is not joined. Domain.GetComputerDomain is called again here
        /// outside any try, so an exception from it reaches the caller even though the membership
        /// check passed.
        /// </summary>
        public static string DomainName()
        {
            string text = "";
            if (IsDomainMember())
            {
                Domain computerDomain = Domain.GetComputerDomain();
                if (computerDomain != null)
                    text = computerDomain.Name.Trim().ToLower();
            }
            return (text ?? "").ToLower();
        }

        /// <summary>
        /// Fire-and-forget helper: after the name and membership checks it starts a background task
        /// that calls AdPermissionHelper for the account, at most once per cache window per
        /// lower-cased name. The caller never waits on the task, and every exception inside it is
        /// discarded, so a store call cannot tell whether the permission step ran.
        /// </summary>
        public static void StartEnsureDomainComputersCanReadAltSecurityIdentities(string samAccountName)
        {
            string text = samAccountName ?? "";
            // The non-short-circuit "|" evaluates both sides, so IsDomainMember runs, and may
            // query the domain, even when the name is blank.
            if (text.Trim() == "" | !IsDomainMember())
                return;
            try
            {
                // The key includes the account name, so each account is handled once in the window.
                string cacheKey = "StartEnsureDomainComputersCanReadAltSecurityIdentitiessamAccountName" + text.ToLower().Trim();
                string cachedValue = "";
                try
                {
                    // A failed or missing cache read leaves cachedValue at "", which counts as not
                    // yet handled and lets the task start.
                    cachedValue = Conversions.ToString(cacher.get_Second_Cacher(cacheKey, 60L));
                    if (cachedValue == null)
                        cachedValue = "";
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    cachedValue = "";
                    ProjectData.ClearProjectError();
                }

                // Only the exact trimmed value "1" suppresses the task; "", "0" or any other value
                // lets it start again.
                if (cachedValue.Trim() != "1")
                    Task.Run(delegate
                    {
                        try
                        {
                            // The marker is written inside the task before the helper runs, so it
                            // stays set even when the helper throws, and later calls for the same
                            // account skip the work while the cached value lasts.
                            cacher.set_Second_Cacher(cacheKey, 60L, "1");
                            AdPermissionHelper.EnsureDomainComputersCanReadAltSecurityIdentitiesBySamAccountName(text);
                        }
                        catch (Exception ex3)
                        {
                            ProjectData.SetProjectError(ex3);
                            Exception ex4 = ex3;
                            ProjectData.ClearProjectError();
                        }
                    });
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Answers from the cached "IsDomainMember" value when it is exactly "1" or "0"; anything
        /// else, including a missing entry or a cache error, falls through to a live domain query
        /// whose answer is then written back as "1" or "0". For example, an empty cache runs
        /// IsDomainMemberorg once, and later calls read "1" without touching the directory.
        /// </summary>
        public static bool IsDomainMember()
        {
            bool result = false;
            string a = "";
            bool flag = false;
            try
            {
                a = Conversions.ToString(cacher.get_Second_Cacher("IsDomainMember", 60L));
                if (a == null)
                    a = "";
                // CompareString with false is a binary, case-sensitive comparison, so only the
                // exact text "1" or "0" counts; " 1" with a space falls through to the live query.
                if (Operators.CompareString(a, "1", false) == 0)
                {
                    result = true;
                    flag = true;
                }
                else if (Operators.CompareString(a, "0", false) == 0)
                {
                    result = false;
                    flag = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                flag = false;
                ProjectData.ClearProjectError();
            }
            // flag is true only when the cache held a usable answer, so result is returned without
            // a directory call.
            if (flag)
                return result;
            // The live query is run here only when the cache gave no usable answer; its result is
            // cached even when it is false.
            result = IsDomainMemberorg();
            try
            {
                // A failure to write the cache is ignored; the computed result is still returned,
                // and the next call queries the domain again.
                if (result)
                    cacher.set_Second_Cacher("IsDomainMember", 60L, "1");
                else
                    cacher.set_Second_Cacher("IsDomainMember", 60L, "0");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Live membership test: true when Domain.GetComputerDomain returns a domain. Any
        /// exception, including a domain that cannot be reached, gives false, and IsDomainMember
        /// then caches that false as "0".
        /// </summary>
        private static bool IsDomainMemberorg()
        {
            try
            {
                return Domain.GetComputerDomain() != null;
            }
            catch (ActiveDirectoryObjectNotFoundException ex)
            {
                ProjectData.SetProjectError(ex);
                ActiveDirectoryObjectNotFoundException ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Imports card serials from "*.user" files: the file name without extension is the
        /// account, and the content is one serial or a comma list. A file is imported only when the
        /// account already holds a serial entry containing "newuser", and counts only if every
        /// serial in it stores. Returns the number of counted files; blank or null credentials mean
        /// the writes use the current identity.
        /// </summary>
        public static int ImportDirectory(string DirectoryPath, bool DeleteAfterImportort = true, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            int num = 0;
            if (RunAsDomain == null)
                RunAsDomain = "";
            if (RunAspassword == null)
                RunAspassword = "";
            if (RunAsUsername == null)
                RunAsUsername = "";
            // The path must contain a backslash and exist; a bare relative name such as "import"
            // returns 0 without reading anything.
            if (DirectoryPath != null && DirectoryPath.Contains("\\") && Directory.Exists(DirectoryPath))
            {
                // Directory.GetFiles returns full paths, so each text below is a full path and
                // GetFileNameWithoutExtension gives the account name, e.g. "C:\in\bob.user" gives
                // "bob".
                string[] files = Directory.GetFiles(DirectoryPath, "*.user");
                if (files != null && ((IEnumerable<string>)files).Count() > 0)
                {
                    string fileNameSuffix = "";
                    try
                    {
                        // The same suffix is used for every file in this run; only "1" or "2" add
                        // "_1" or "_2", and "0" or a failed read adds nothing.
                        fileNameSuffix = getLoggoffAction();
                        if (fileNameSuffix == null)
                            fileNameSuffix = "";
                        if (Operators.CompareString(fileNameSuffix.Trim(), "1", false) == 0 | Operators.CompareString(fileNameSuffix.Trim(), "2", false) == 0)
                            fileNameSuffix = "_" + fileNameSuffix;
                        else
                            fileNameSuffix = "";
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        fileNameSuffix = "";
                        ProjectData.ClearProjectError();
                    }
                    foreach (string text in files)
                    {
                        string text2 = "";
                        try
                        {
                            // Blank files are skipped and left in place; they neither count nor
                            // get deleted.
                            text2 = File.ReadAllText(text);
                            if (text2 != null && Operators.CompareString(text2.Trim(), "", false) != 0)
                            {
                                string[] array = Array.Empty<string>();
                                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(text);
                                bool flag = false;
                                string a = "";
                                try
                                {
                                    // ReadSerialForUser returns the stored serials without their
                                    // prefix, so an entry "mitetia_newuser" comes back as
                                    // "newuser"; the check is case-insensitive and matches
                                    // anywhere in the comma list.
                                    a = ReadSerialForUser(fileNameWithoutExtension);
                                    if (a == null)
                                        a = "";
                                    if (Operators.CompareString(a.Trim(), "", false) != 0 && a.ToLower().Contains("newuser"))
                                        flag = true;
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    Exception ex2 = ex;
                                    ProjectData.ClearProjectError();
                                }
                                if (flag)
                                {
                                    // Items from a comma split are trimmed one by one below, so
                                    // "A, B" stores "A" and "B"; content without a comma is
                                    // trimmed once here.
                                    if (text2.Contains(","))
                                        array = text2.Split(',');
                                    else
                                    {
                                        Array.Resize(ref array, 1);
                                        array[0] = text2.Trim();
                                    }
                                    if (array != null && ((IEnumerable<string>)array).Count() > 0)
                                    {
                                        // flag2 stays true only when every item stores; one failed
                                        // item leaves the file in place and uncounted, even though
                                        // the other items were written.
                                        bool flag2 = true;
                                        foreach (string text3 in array)
                                        {
                                            string serial = text3.Trim();
                                            try
                                            {
                                                // The global logoff action is appended to every
                                                // imported serial. For example, setting "2" stores
                                                // "ABC" as "mitetia_ABC_2".
                                                if (!StoreSerialForUser(fileNameWithoutExtension, serial + fileNameSuffix, RunAsUsername, RunAsDomain, RunAspassword))
                                                    flag2 = false;
                                            }
                                            catch (Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                Exception ex2 = ex;
                                                flag2 = false;
                                                ProjectData.ClearProjectError();
                                            }
                                        }
                                        if (flag2)
                                        {
                                            num++;
                                            // A failed delete is ignored, and the file is still
                                            // counted as imported.
                                            if (DeleteAfterImportort)
                                            {
                                                try
                                                {
                                                    File.Delete(text);
                                                }
                                                catch (Exception ex)
                                                {
                                                    ProjectData.SetProjectError(ex);
                                                    Exception ex2 = ex;
                                                    ProjectData.ClearProjectError();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error on one file, such as an unreadable file, skips only that
                            // file; the loop continues with the next.
                            ProjectData.SetProjectError(ex);
                            Exception ex2 = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            return num;
        }

        /// <summary>
        /// Reads the card-token and the general logoff action from the registry, writes "0" into
        /// either value that is blank, treats anything other than "0", "1" or "2" as "0", and
        /// returns the higher of the two as a string. For example, card-token "1" and general "2"
        /// give "2"; general "7" with card-token "0" gives "0".
        /// </summary>
        private static string getLoggoffAction()
        {
            string text = "0";
            string text2 = "0";
            string text3 = "0";
            try
            {
                text2 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false);
                if (text2 == null)
                    text2 = "";
                // Only a blank value is rewritten; an invalid non-blank value such as "7" is left
                // in the registry but treated as "0" below.
                if (Operators.CompareString(text2.Trim(), "", false) == 0)
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false, "0");
                // The non-short-circuit "&" tests all three comparisons; a value passes only when
                // it is exactly "0", "1" or "2" after trimming.
                if (Operators.CompareString(text2.Trim(), "0", false) != 0 & Operators.CompareString(text2.Trim(), "1", false) != 0 & Operators.CompareString(text2.Trim(), "2", false) != 0)
                    text2 = "0";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                text2 = "0";
                ProjectData.ClearProjectError();
            }
            try
            {
                text3 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false);
                if (text3 == null)
                    text3 = "";
                if (Operators.CompareString(text3.Trim(), "", false) == 0)
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false, "0");
                if (Operators.CompareString(text3.Trim(), "0", false) != 0 & Operators.CompareString(text3.Trim(), "1", false) != 0 & Operators.CompareString(text3.Trim(), "2", false) != 0)
                    text3 = "0";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                text3 = "0";
                ProjectData.ClearProjectError();
            }
            try
            {
                // text starts at "0", so the comparisons keep the larger numeric value; both
                // inputs are already limited to "0", "1" or "2".
                if (Conversions.ToInteger(text2) > Conversions.ToInteger(text))
                    text = text2;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (Conversions.ToInteger(text3) > Conversions.ToInteger(text))
                    text = text3;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            return text;
        }

        /// <summary>
        /// Stores one serial or a comma list of serials for an account and returns true only when
        /// at least one item was written and the read-back contains it. The words "clear" or
        /// "delete", in any case, remove every serial entry instead; that path never sets result,
        /// so it returns false even when the removal succeeds.
        /// </summary>
        public static bool StoreSerialForUser(string samAccountName, string serial, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool result = false;
            try
            {
                if (RunAsUsername == null)
                    RunAsUsername = "";
                if (RunAsDomain == null)
                    RunAsDomain = "";
                if (RunAspassword == null)
                    RunAspassword = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (serial == null)
                    serial = "";
                serial = serial.Trim();
                try
                {
                    // The background permission task starts before the serial is checked, so it
                    // runs even for a blank serial.
                    StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                if (Operators.CompareString(serial, "", false) != 0)
                {
                    if (Operators.CompareString(serial.ToLower(), "clear", false) == 0 | Operators.CompareString(serial.ToLower(), "delete", false) == 0)
                        clearall(samAccountName);
                    else
                    {
                        // Each comma item is trimmed and written separately; result becomes true
                        // if any one of them is written, so "A,B" where only "A" stores still
                        // passes this stage.
                        string[] array = serial.Split(',');
                        for (int i = 0; i < array.Length; i++)
                        {
                            string text = array[i];
                            if (text == null)
                                text = "";
                            text = text.Trim();
                            bool flag = false;
                            // Impersonation is used only when all three credentials are non-blank;
                            // if the impersonated write fails, the same item is written again
                            // under the current identity.
                            if (Operators.CompareString(RunAspassword.Trim(), "", false) != 0 & Operators.CompareString(RunAsUsername.Trim(), "", false) != 0 & Operators.CompareString(RunAsDomain.Trim(), "", false) != 0)
                            {
                                flag = StoreSerialForUser_AsOtherUser(samAccountName, text, RunAsUsername, RunAsDomain, RunAspassword);
                                if (!flag)
                                    flag = Store_SerialForUser(samAccountName, text);
                            }
                            else
                                flag = Store_SerialForUser(samAccountName, text);
                            if (flag)
                                result = true;
                        }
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
                if (result)
                {
                    // The read-back goes to the directory again, so a write that was committed
                    // under either identity is seen; a null answer means the account was not
                    // found.
                    string text2 = ReadSerialForUser(samAccountName);
                    if (text2 == null)
                    {
                        text2 = "";
                        result = false;
                    }
                    if (Operators.CompareString(text2.Trim(), "", false) == 0)
                        result = false;
                    if (result)
                    {
                        string text3 = serial;
                        // The check only requires the serial base to appear somewhere in the
                        // combined read-back. For "mitetia_ABC_1" the base is "ABC". Any other
                        // serial containing "ABC" also passes, and for a comma list only the text
                        // before the first "_" is checked.
                        text3 = Strings.Replace(text3, "mitetia_", "", 1, -1, CompareMethod.Binary);
                        if (text3.Contains("_"))
                            text3 = text3.Split('_')[0];
                        result = text2.Contains(text3);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private static string ShortAccountName(string name)
        {
            name = name.Trim();
            if (name.Contains("\\"))
                name = name.Split('\\')[1];
            if (name.Contains("@"))
                name = name.Split('@')[0];
            return name;
        }

        /// <summary>
        /// Removes every TOTP entry of the account. Unlike clearall and clearDataall, it uses
        /// ShortAccountName, so the name is also trimmed before the lookup.
        /// </summary>
        private static void clearTOTPall(string samAccountName)
        {
            try
            {
                if (!IsDomainMember())
                    return;
                DirectoryEntry userEntry = GetUserEntry(ShortAccountName(samAccountName));
                if (userEntry == null)
                    return;
                PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                // ToList copies the matches before any removal, so the property collection is not
                // changed while it is being enumerated.
                List<object> list = properties.Cast<object>().Where(o => o.ToString().StartsWith("worker_", StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (object value in list)
                    properties.Remove(RuntimeHelpers.GetObjectValue(value));
                // One commit writes all removals together; any failure is swallowed and nothing
                // reports it.
                userEntry.CommitChanges();
                userEntry.Close();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Null or "" gives an empty array rather than throwing, so EncryptUserData can encrypt
        /// empty input.
        /// </summary>
        private static byte[] Utf8BytesOrEmpty(string value)
        {
            if (string.IsNullOrEmpty(value))
                return new byte[0];
            return Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// Null or empty input gives "" rather than throwing.
        /// </summary>
        public static string Utf8StringOrEmpty(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return "";
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Null input gives "" instead of an ArgumentNullException from Convert.
        /// </summary>
        public static string ToBase64OrEmpty(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return string.Empty;
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Null, empty or whitespace-only text gives an empty array; any other text that is not
        /// valid Base64 throws a FormatException.
        /// </summary>
        public static byte[] FromBase64OrEmpty(string base64)
        {
            if (string.IsNullOrWhiteSpace(base64))
                return new byte[0];
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Builds the stored form in layers: an optional inner AES step with usersecret, an outer
        /// AES step with a fixed key, an optional DPAPI-NG step bound to LogonName, and finally
        /// Base64. DecryptUserData undoes the layers in reverse. A failing outer or DPAPI step
        /// passes its input on unchanged, so the output can be missing that layer without any
        /// signal.
        /// </summary>
        public static string EncryptUserData(string Data, string LogonName, string usersecret = "")
        {
            // This outer key must stay equal to the one in DecryptUserData, or no stored value can
            // be read back.
            string text = "REPLACE_WITH_USER_DATA_KEY";
            byte[] array = Utf8BytesOrEmpty(Data);
            string a = "0";
            try
            {
                // The DPAPI layer is used only when this registry value is exactly "1"; any other
                // text is reset to "0", and a failed read also means "0".
                a = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\UseDomainDPAPI", true, false);
                if (a == null)
                    a = "";
                if (Operators.CompareString(a, "1", false) != 0 & Operators.CompareString(a, "0", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\UseDomainDPAPI", true, true, Conversions.ToString(0));
                    a = "0";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                a = "0";
                ProjectData.ClearProjectError();
            }
            // usersecret.Trim runs outside any try, so a null secret throws to the caller; a blank
            // secret skips the inner layer, and an exception from the inner AES step also reaches
            // the caller.
            if (Operators.CompareString(usersecret.Trim(), "", false) != 0)
                array = PlainHelper.AES_EncryptBA(array, usersecret);
            byte[] array2 = new byte[0];
            try
            {
                array2 = PlainHelper.AES_EncryptBA(array, text);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                array2 = array;
                ProjectData.ClearProjectError();
            }
            byte[] array3 = new byte[0];
            // LogonName is used only by this layer; when it fails, the outer-AES bytes are stored
            // without it.
            if (Operators.CompareString(a, "1", false) == 0)
            {
                try
                {
                    array3 = DpapiNgDomain.ProtectForUserAndDomainComputers(LogonName, array2);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    array3 = array2;
                    ProjectData.ClearProjectError();
                }
            }
            else
                array3 = array2;
            return ToBase64OrEmpty(array3);
        }

        /// <summary>
        /// Undoes EncryptUserData in reverse order. The DPAPI and outer AES steps pass their input
        /// through when they fail (or DPAPI's result is shorter than two bytes); a failed
        /// user-secret step gives "". SkipDPAPI lets data that was written without the DPAPI layer
        /// be read.
        /// </summary>
        public static string DecryptUserData(string Data, string usersecret = "", bool SkipDPAPI = false)
        {
            // Must equal the outer key in EncryptUserData.
            string text = "REPLACE_WITH_USER_DATA_KEY";
            byte[] array = FromBase64OrEmpty(Data);
            byte[] array2 = new byte[0];
            if (SkipDPAPI)
            {
                array2 = array;
            }
            else
            {
                try
                {
                    array2 = DpapiNgDomain.Unprotect(array);
                    if (array2 == null)
                        array2 = array;
                    else if (((IEnumerable<byte>)array2).Count() < 2)
                        array2 = array;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    array2 = array;
                    ProjectData.ClearProjectError();
                }
            }
            byte[] array3 = new byte[0];
            try
            {
                // If the outer AES step throws, its input is passed on, which lets data stored
                // before that layer existed still decode.
                array3 = PlainHelper.AES_DecryptBA(array2, text);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                array3 = array2;
                ProjectData.ClearProjectError();
            }
            byte[] bytes = new byte[0];
            if (Operators.CompareString(usersecret.Trim(), "", false) != 0)
            {
                try
                {
                    bytes = PlainHelper.AES_DecryptBA(array3, usersecret);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    bytes = new byte[0];
                    ProjectData.ClearProjectError();
                }
            }
            else
                bytes = array3;
            // When a step passed raw ciphertext through and no user secret is set, this gives
            // unreadable text rather than "", so callers that only check for "" treat it as a
            // result.
            return Utf8StringOrEmpty(bytes);
        }

        /// <summary>
        /// Stores encrypted data for an account as its single data entry: blanks the local cached
        /// copy, encrypts with the short account name as inner secret, writes it through the
        /// impersonated or current identity, then reads it back decrypted to confirm. "clear" or
        /// "delete" removes all data entries and returns false, as the serial path does.
        /// </summary>
        public static bool StoreDataForUser(string samAccountName, string data, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool result = false;
            string text = data;
            try
            {
                if (RunAsUsername == null)
                    RunAsUsername = "";
                if (RunAsDomain == null)
                    RunAsDomain = "";
                if (RunAspassword == null)
                    RunAspassword = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Blanking the local cached copy first means a later read that cannot decrypt will
                // not fall back to an older value. A null name throws here, and the exception is
                // swallowed.
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (data == null)
                    data = "";
                data = data.Trim();
                if (Operators.CompareString(data, "", false) != 0)
                {
                    try
                    {
                        StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(data.ToLower(), "clear", false) == 0 | Operators.CompareString(data.ToLower(), "delete", false) == 0)
                        clearDataall(samAccountName);
                    else
                    {
                        // The lower-cased, trimmed short account name is the inner AES secret, and
                        // ReadDataForUser decrypts with the same value. Changing one without the
                        // other makes existing data unreadable.
                        data = EncryptUserData(data, samAccountName, ShortAccountName(samAccountName).ToLower().Trim());
                        bool flag = false;
                        // Impersonation needs all three credentials non-blank; a failed
                        // impersonated write is retried under the current identity.
                        if (Operators.CompareString(RunAspassword.Trim(), "", false) != 0 & Operators.CompareString(RunAsUsername.Trim(), "", false) != 0 & Operators.CompareString(RunAsDomain.Trim(), "", false) != 0)
                        {
                            flag = StoreDataForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (!flag)
                                flag = Store_DataForUser(samAccountName, data);
                        }
                        else
                            flag = Store_DataForUser(samAccountName, data);
                        if (flag)
                            result = true;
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
                if (result)
                {
                    // ReadDataForUser decrypts the entry, so this compares plaintext; if
                    // decryption fails it may return the cached copy, which Store_DataForUser
                    // blanked just before writing.
                    string text2 = ReadDataForUser(samAccountName);
                    if (text2 == null)
                    {
                        text2 = "";
                        result = false;
                    }
                    if (Operators.CompareString(text2.Trim(), "", false) == 0)
                        result = false;
                    if (result)
                    {
                        // The original plaintext is compared against the decrypted read-back,
                        // first as given and then with "selravio_" removed. The encrypted form is
                        // never compared.
                        string text3 = text;
                        result = text2.Contains(text3);
                        if (!result)
                        {
                            text3 = Strings.Replace(text3, "selravio_", "", 1, -1, CompareMethod.Binary);
                            result = text2.Contains(text3);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Stores an encrypted TOTP value the same way StoreDataForUser stores data, but with the
        /// "worker_" prefix, a separate WorkerCache registry copy and a hashed secret. "clear" or
        /// "delete" removes all TOTP entries and returns false.
        /// </summary>
        public static bool StoreTOTPForUser(string samAccountName, string data, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool result = false;
            string text = data;
            string hash = "";
            try
            {
                if (RunAsUsername == null)
                    RunAsUsername = "";
                if (RunAsDomain == null)
                    RunAsDomain = "";
                if (RunAspassword == null)
                    RunAspassword = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // The TOTP secret key is a triple salted SHA-256 chain over the lower-cased
                // short account name. ReadTOTPForUser rebuilds the same chain, so both must change
                // together.
                hash = GetSHA256Hash(ShortAccountName(samAccountName).ToLower().Trim() + "REPLACE_WITH_TOTP_SALT_1");
                // Each round hashes the previous 64-character hex digest plus the next salt. If
                // any step throws, hash stays at "" or a partial chain, and a "" secret makes
                // EncryptUserData skip the inner layer.
                hash = GetSHA256Hash(hash + "REPLACE_WITH_TOTP_SALT_2");
                hash = GetSHA256Hash(hash + "REPLACE_WITH_TOTP_SALT_3");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Blanks the cached TOTP copy so a later failed decrypt cannot return an older
                // value.
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (data == null)
                    data = "";
                data = data.Trim();
                if (Operators.CompareString(data, "", false) != 0)
                {
                    try
                    {
                        StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(data.ToLower(), "clear", false) == 0 | Operators.CompareString(data.ToLower(), "delete", false) == 0)
                        clearTOTPall(samAccountName);
                    else
                    {
                        // samAccountName is passed as the DPAPI target, and the hash, not the
                        // name, is the inner AES secret.
                        data = EncryptUserData(data, samAccountName, hash);
                        bool flag = false;
                        // Same credential rule as the other store methods: all three credentials
                        // non-blank, else the current identity, with a retry under the current
                        // identity on failure.
                        if (Operators.CompareString(RunAspassword.Trim(), "", false) != 0 & Operators.CompareString(RunAsUsername.Trim(), "", false) != 0 & Operators.CompareString(RunAsDomain.Trim(), "", false) != 0)
                        {
                            flag = StoreTOTPForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (!flag)
                                flag = Store_TOTPForUser(samAccountName, data);
                        }
                        else
                            flag = Store_TOTPForUser(samAccountName, data);
                        if (flag)
                            result = true;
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
                if (result)
                {
                    // ReadTOTPForUser rebuilds the hash from the name after stripping any domain
                    // part, so "CORP\bob" and "bob@corp" lead to the same secret as "bob".
                    string text2 = ReadTOTPForUser(samAccountName);
                    if (text2 == null)
                    {
                        text2 = "";
                        result = false;
                    }
                    if (Operators.CompareString(text2.Trim(), "", false) == 0)
                        result = false;
                    if (result)
                    {
                        string text3 = text;
                        result = text2.Contains(text3);
                        if (!result)
                        {
                            // A value given with its own "worker_" prefix is checked again without
                            // it; Binary compare means only the lower-case prefix is removed.
                            text3 = Strings.Replace(text3, "worker_", "", 1, -1, CompareMethod.Binary);
                            result = text2.Contains(text3);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Removes every serial entry whose value starts with "mitetia_". Data and TOTP entries
        /// are left alone.
        /// </summary>
        public static void clearall(string samAccountName)
        {
            try
            {
                if (IsDomainMember())
                {
                    // Only the domain part is removed; the name is not trimmed here, and a null
                    // name throws, which the outer catch swallows.
                    if (samAccountName.Contains("\\"))
                        samAccountName = samAccountName.Split('\\')[1];
                    if (samAccountName.Contains("@"))
                        samAccountName = samAccountName.Split('@')[0];
                    DirectoryEntry userEntry = GetUserEntry(samAccountName);
                    if (userEntry != null)
                    {
                        PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                        List<object> list = new List<object>();
                        // Matches are collected first and removed afterwards, so the property
                        // collection is not changed during the foreach.
                        try
                        {
                            foreach (object obj in properties)
                            {
                                object objectValue = RuntimeHelpers.GetObjectValue(obj);
                                if (obj.ToString().StartsWith("mitetia_", StringComparison.OrdinalIgnoreCase))
                                    list.Add(RuntimeHelpers.GetObjectValue(objectValue));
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
                            if (list != null && list.Count > 0)
                            {
                                foreach (object value in list)
                                    properties.Remove(RuntimeHelpers.GetObjectValue(value));
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception ex2 = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                    // One commit writes all removals; with no matches it commits an unchanged
                    // attribute.
                    userEntry.CommitChanges();
                    userEntry.Close();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Removes the account's serial entries whose text after the prefix starts with
        /// SerialNumber, ignoring case. For example "AB" removes "mitetia_AB", "mitetia_AB_1" and
        /// also "mitetia_ABC", while "mitetia_" with nothing after it is never removed.
        /// </summary>
        public static void RemoveSerialNumber(string samAccountName, string SerialNumber)
        {
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName.Contains("\\"))
                        samAccountName = samAccountName.Split('\\')[1];
                    if (samAccountName.Contains("@"))
                        samAccountName = samAccountName.Split('@')[0];
                    DirectoryEntry userEntry = GetUserEntry(samAccountName);
                    if (userEntry != null)
                    {
                        PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                        List<object> list = new List<object>();
                        try
                        {
                            foreach (object obj in properties)
                            {
                                object objectValue = RuntimeHelpers.GetObjectValue(obj);
                                if (obj.ToString().StartsWith("mitetia_", StringComparison.OrdinalIgnoreCase))
                                {
                                    string text = obj.ToString();
                                    try
                                    {
                                        // The prefix is removed with a case-sensitive Replace
                                        // before the comparison below.
                                        text = text.Replace("mitetia_", "").Trim();
                                    }
                                    catch (Exception ex)
                                    {
                                        ProjectData.SetProjectError(ex);
                                        Exception ex2 = ex;
                                        ProjectData.ClearProjectError();
                                    }
                                    // An empty or whitespace SerialNumber matches every entry with
                                    // a non-empty remainder, so it removes all of the account's
                                    // serials.
                                    if (Operators.CompareString(text, "", false) != 0 && text.Trim().ToLower().StartsWith(SerialNumber.Trim().ToLower()))
                                        list.Add(RuntimeHelpers.GetObjectValue(objectValue));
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
                            if (list != null && list.Count > 0)
                            {
                                foreach (object value in list)
                                    properties.Remove(RuntimeHelpers.GetObjectValue(value));
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception ex2 = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                    // All removals are written in one commit; errors anywhere in the method are
                    // swallowed.
                    userEntry.CommitChanges();
                    userEntry.Close();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Removes every data entry of the account; serial and TOTP entries are left alone. Like
        /// clearall, it strips a domain part but does not trim the name.
        /// </summary>
        public static void clearDataall(string samAccountName)
        {
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName.Contains("\\"))
                        samAccountName = samAccountName.Split('\\')[1];
                    if (samAccountName.Contains("@"))
                        samAccountName = samAccountName.Split('@')[0];
                    DirectoryEntry userEntry = GetUserEntry(samAccountName);
                    if (userEntry != null)
                    {
                        PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                        List<object> list = new List<object>();
                        try
                        {
                            foreach (object obj in properties)
                            {
                                object objectValue = RuntimeHelpers.GetObjectValue(obj);
                                if (obj.ToString().StartsWith("selravio_", StringComparison.OrdinalIgnoreCase))
                                    list.Add(RuntimeHelpers.GetObjectValue(objectValue));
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
                            if (list != null && list.Count > 0)
                            {
                                foreach (object value in list)
                                    properties.Remove(RuntimeHelpers.GetObjectValue(value));
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception ex2 = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                    userEntry.CommitChanges();
                    userEntry.Close();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Passes the credentials and a callback to ImpersonationHelper.RunAsUser and returns its
        /// answer; any exception gives false, and StoreSerialForUser then retries under the current
        /// identity.
        /// </summary>
        private static bool StoreSerialForUser_AsOtherUser(string samAccountName, string serial, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser(runAsUser, runAsDomain, runAsPassword, () => Store_SerialForUser(samAccountName, serial));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Same wrapper for data entries: the callback runs Store_DataForUser, and any exception
        /// gives false so the caller can retry directly.
        /// </summary>
        private static bool StoreDataForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser(runAsUser, runAsDomain, runAsPassword, () => Store_DataForUser(samAccountName, data));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Same wrapper for TOTP entries: the callback runs Store_TOTPForUser, and any exception
        /// gives false so the caller can retry directly.
        /// </summary>
        private static bool StoreTOTPForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser(runAsUser, runAsDomain, runAsPassword, () => Store_TOTPForUser(samAccountName, data));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Writes one serial: looks up the account, removes entries with the same serial base and
        /// any "nocard" or "newuser" placeholders, adds the new prefixed value and commits. Returns
        /// false for a non-member, a blank serial or an unknown account, and returns false on any
        /// exception, including a failed commit.
        /// </summary>
        private static bool Store_SerialForUser(string samAccountName, string serial)
        {
            try
            {
                if (!IsDomainMember())
                    return false;
                if (serial == null)
                    serial = "";
                if (Operators.CompareString(serial.Trim(), "", false) == 0)
                    return false;
                serial = serial.Trim();
                if (samAccountName.Contains("\\"))
                    samAccountName = samAccountName.Split('\\')[1];
                if (samAccountName.Contains("@"))
                    samAccountName = samAccountName.Split('@')[0];
                DirectoryEntry userEntry = GetUserEntry(samAccountName);
                if (userEntry == null)
                    return false;
                PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                List<object> list = new List<object>();
                string text = serial;
                // The base is the text before the first "_": "ABC_2" gives "ABC", and "ABC" stays
                // "ABC".
                if (text.Contains("_"))
                    text = text.Split('_')[0];
                try
                {
                    foreach (object obj in properties)
                    {
                        object objectValue = RuntimeHelpers.GetObjectValue(obj);
                        // Entries are matched on the serial base only, so storing "ABC_2" replaces
                        // an existing "mitetia_ABC_1". Nocard and newuser placeholders are also
                        // dropped once a real serial is written.
                        if (obj.ToString().StartsWith("mitetia_" + text, StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(RuntimeHelpers.GetObjectValue(objectValue));
                            continue;
                        }

                        if (obj.ToString().StartsWith("mitetia_nocard", StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(RuntimeHelpers.GetObjectValue(objectValue));
                            continue;
                        }

                        if (obj.ToString().StartsWith("mitetia_newuser", StringComparison.OrdinalIgnoreCase))
                        {
                            list.Add(RuntimeHelpers.GetObjectValue(objectValue));
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                // Removal errors are swallowed, and the new value is still added below.
                try
                {
                    if (list != null && list.Count > 0)
                    {
                        foreach (object value in list)
                            properties.Remove(RuntimeHelpers.GetObjectValue(value));
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                // Every value this class writes is the serial prefix plus the serial, so "ABC_1"
                // is stored as "mitetia_ABC_1". Readers strip the prefix by its length, and a
                // suffix after "_" is the logoff action.
                properties.Add("mitetia_" + serial);
                // Removals and the addition are written in a single commit.
                userEntry.CommitChanges();
                userEntry.Close();
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Writes one already-encrypted data value: blanks the local cached copy, removes every
        /// existing data entry, adds the new prefixed value and commits. When called through the
        /// impersonation wrapper, the registry blanking also runs under that identity. Returns
        /// false for a non-member, blank data, an unknown account or any exception.
        /// </summary>
        private static bool Store_DataForUser(string samAccountName, string data)
        {
            try
            {
                try
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, "");
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                if (!IsDomainMember())
                    return false;
                if (data == null)
                    data = "";
                if (Operators.CompareString(data.Trim(), "", false) == 0)
                    return false;
                data = data.Trim();
                if (samAccountName.Contains("\\"))
                    samAccountName = samAccountName.Split('\\')[1];
                if (samAccountName.Contains("@"))
                    samAccountName = samAccountName.Split('@')[0];
                DirectoryEntry userEntry = GetUserEntry(samAccountName);
                if (userEntry == null)
                    return false;
                PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                List<object> list = new List<object>();
                try
                {
                    foreach (object obj in properties)
                    {
                        object objectValue = RuntimeHelpers.GetObjectValue(obj);
                        // Every data entry is removed, so the account holds at most the one value
                        // added below.
                        if (obj.ToString().StartsWith("selravio_", StringComparison.OrdinalIgnoreCase))
                            list.Add(RuntimeHelpers.GetObjectValue(objectValue));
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
                    if (list != null && list.Count > 0)
                    {
                        foreach (object value in list)
                            properties.Remove(RuntimeHelpers.GetObjectValue(value));
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex3 = ex;
                    ProjectData.ClearProjectError();
                }
                // The value stored is the Base64 text from EncryptUserData behind the data prefix.
                properties.Add("selravio_" + data);
                userEntry.CommitChanges();
                userEntry.Close();
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Writes one already-encrypted TOTP value: blanks the local cached TOTP copy, removes
        /// every existing TOTP entry, adds the new prefixed value and commits. Returns false for a
        /// non-member, blank data, an unknown account or any exception.
        /// </summary>
        private static bool Store_TOTPForUser(string samAccountName, string data)
        {
            try
            {
                try
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, "");
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                if (!IsDomainMember())
                    return false;
                if (data == null)
                    data = "";
                if (Operators.CompareString(data.Trim(), "", false) == 0)
                    return false;
                data = data.Trim();
                if (samAccountName.Contains("\\"))
                    samAccountName = samAccountName.Split('\\')[1];
                if (samAccountName.Contains("@"))
                    samAccountName = samAccountName.Split('@')[0];
                DirectoryEntry userEntry = GetUserEntry(samAccountName);
                if (userEntry == null)
                    return false;
                PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                List<object> list = new List<object>();
                try
                {
                    foreach (object obj in properties)
                    {
                        object objectValue = RuntimeHelpers.GetObjectValue(obj);
                        // Every TOTP entry is removed, so the account keeps one TOTP value.
                        if (obj.ToString().StartsWith("worker_", StringComparison.OrdinalIgnoreCase))
                            list.Add(RuntimeHelpers.GetObjectValue(objectValue));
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
                    if (list != null && list.Count > 0)
                    {
                        foreach (object value in list)
                            properties.Remove(RuntimeHelpers.GetObjectValue(value));
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex3 = ex;
                    ProjectData.ClearProjectError();
                }
                // The Base64 text from EncryptUserData is stored behind the TOTP prefix.
                properties.Add("worker_" + data);
                userEntry.CommitChanges();
                userEntry.Close();
                return true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Looks for serial in a comma list whose items are "BASE" or "BASE_ACTION" and returns the
        /// stored base, setting actionString to that item's action. For example, list "ABC_2,DEF"
        /// with serial "abc" returns "ABC" and sets "2". No match or an error returns "" with "0".
        /// </summary>
        public static string FindBaseMatch(string csvList, string serial, ref string actionString)
        {
            // The split runs before the try, so a null csvList throws to the caller; items are not
            // trimmed, so in "ABC, DEF" the second item is " DEF" and does not equal "DEF".
            string[] array = csvList.Split(',');
            try
            {
                foreach (string text in array)
                {
                    string text2 = text;
                    string text3 = "0";
                    actionString = "0";
                    if (text.Contains("_"))
                    {
                        // Only the first two parts are used: "ABC_1_2" gives base "ABC" and action
                        // "1".
                        string[] array2 = text.Split('_');
                        text2 = array2[0];
                        text3 = array2[1];
                    }
                    if (string.Equals(text2, serial, StringComparison.OrdinalIgnoreCase))
                    {
                        actionString = text3;
                        return text2;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            actionString = "0";
            return "";
        }

        /// <summary>
        /// Returns the account's serials without their prefix, joined with commas in the order the
        /// directory lists them; for entries "mitetia_ABC_1" and "mitetia_DEF" it gives
        /// "ABC_1,DEF". It gives "" for a non-member, a blank name or any error, and null when the
        /// account is not found.
        /// </summary>
        public static string ReadSerialForUser(string samAccountName)
        {
            string text = "";
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName == null)
                        samAccountName = "";
                    if (Operators.CompareString(samAccountName.Trim(), "", false) != 0)
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains("\\"))
                            samAccountName = samAccountName.Split('\\')[1];
                        if (samAccountName.Contains("@"))
                            samAccountName = samAccountName.Split('@')[0];
                        DirectoryEntry userEntry = GetUserEntry(samAccountName);
                        if (userEntry == null)
                            return null;
                        PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                        foreach (object obj in properties)
                        {
                            string text2 = RuntimeHelpers.GetObjectValue(obj).ToString();
                            if (text2.StartsWith("mitetia_", StringComparison.OrdinalIgnoreCase))
                            {
                                // The first match starts the list and later ones are appended
                                // after a comma, so no leading comma appears.
                                if (Operators.CompareString(text.Trim(), "", false) == 0)
                                    text = text2.Substring("mitetia_".Length);
                                else
                                    text = text + "," + text2.Substring("mitetia_".Length);
                            }
                        }
                        userEntry.Close();
                    }
                }
                if (text == null)
                    text = "";
                return text;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return "";
            }
        }

        /// <summary>
        /// Reads and decrypts the data entries of an account, then falls back to the locally
        /// protected registry copy when decryption yields blank. Decrypted text containing both "{"
        /// and "}" is written back to that copy. It returns "" for a non-member, a blank name or
        /// any error, and null when the account is not found.
        /// </summary>
        public static string ReadDataForUser(string samAccountName)
        {
            string text = "";
            bool flag = false;
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName == null)
                        samAccountName = "";
                    if (Operators.CompareString(samAccountName.Trim(), "", false) != 0)
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains("\\"))
                            samAccountName = samAccountName.Split('\\')[1];
                        if (samAccountName.Contains("@"))
                            samAccountName = samAccountName.Split('@')[0];
                        DirectoryEntry userEntry = GetUserEntry(samAccountName);
                        if (userEntry == null)
                            return null;
                        PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                        foreach (object obj in properties)
                        {
                            string text2 = RuntimeHelpers.GetObjectValue(obj).ToString();
                            if (text2.StartsWith("selravio_", StringComparison.OrdinalIgnoreCase))
                            {
                                if (Operators.CompareString(text.Trim(), "", false) == 0)
                                    text = text2.Substring("selravio_".Length);
                                else
                                    text = text + "," + text2.Substring("selravio_".Length);
                            }
                        }
                        userEntry.Close();
                    }
                }
                if (text == null)
                    text = "";
                if (Operators.CompareString(text, "", false) != 0)
                {
                    string data = text;
                    try
                    {
                        // The first attempt includes the DPAPI layer; samAccountName here already
                        // has any domain part removed and is trimmed, matching the secret
                        // StoreDataForUser used.
                        text = DecryptUserData(data, samAccountName.ToLower().Trim(), false);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        text = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (text == null)
                            text = "";
                        // The second attempt skips the DPAPI layer, for values that were written
                        // without it.
                        if (Operators.CompareString(text, "", false) == 0)
                            text = DecryptUserData(data, samAccountName.ToLower().Trim(), true);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        text = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (text == null)
                            text = "";
                        // The registry copy is used only when both decrypt attempts gave blank
                        // text; it is protected with DpapiNgLocalSystemOnly and Base64-encoded.
                        if (Operators.CompareString(text.Trim(), "", false) == 0)
                        {
                            string text3 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false);
                            if (text3 != null && Operators.CompareString(text3.Trim(), "", false) != 0)
                            {
                                byte[] array = FromBase64OrEmpty(text3);
                                if (array != null && ((IEnumerable<byte>)array).Count() > 0)
                                {
                                    byte[] array2 = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(array);
                                    if (array2 != null && ((IEnumerable<byte>)array2).Count() > 0)
                                    {
                                        string text4 = Encoding.UTF8.GetString(array2);
                                        // A cached value is accepted only when it contains both
                                        // braces; flag then stops it from being written back
                                        // below.
                                        if (text4 != null && text4.Contains("{") && text4.Contains("}"))
                                        {
                                            text = text4;
                                            flag = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
                try
                {
                    // Only freshly decrypted text containing both braces is cached; other data is
                    // returned but never stored locally, so it has no fallback.
                    if (!flag && text != null && Operators.CompareString(text.Trim(), "", false) != 0 && text.Contains("{") && text.Contains("}"))
                    {
                        byte[] array3 = Encoding.UTF8.GetBytes(text);
                        if (array3 != null && ((IEnumerable<byte>)array3).Count() > 0)
                        {
                            byte[] array4 = DpapiNgLocalSystemOnly.ProtectForLocalSystem(array3);
                            if (array4 != null && ((IEnumerable<byte>)array4).Count() > 0)
                            {
                                string text5 = ToBase64OrEmpty(array4);
                                if (text5 != null && Operators.CompareString(text5.Trim(), "", false) != 0)
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + samAccountName.ToLower().Trim(), true, false, text5);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                // With several data entries, text holds their comma-joined encrypted forms, and
                // the decrypt steps receive that combined string.
                return text;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return "";
            }
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 bytes of input as lower-case hex, always 64
        /// characters; null is hashed as "".
        /// </summary>
        public static string GetSHA256Hash(string input)
        {
            if (input == null)
                input = "";
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            SHA256CryptoServiceProvider sha256CryptoServiceProvider = new SHA256CryptoServiceProvider();
            byte[] array = sha256CryptoServiceProvider.ComputeHash(bytes);
            StringBuilder stringBuilder = new StringBuilder();
            // The digest has 32 bytes, so the inclusive loop runs from 0 to 31 and appends two hex
            // digits per byte.
            int num = checked(array.Length - 1);
            for (int i = 0; i <= num; i++)
                stringBuilder.Append(array[i].ToString("x2"));
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Reads and decrypts the TOTP entries of an account in the same way as ReadDataForUser,
        /// but with the salted hash chain as the first secret and the WorkerCache registry copy as
        /// the fallback. It returns "" for a non-member, a blank name or any error, and null when
        /// the account is not found.
        /// </summary>
        public static string ReadTOTPForUser(string samAccountName)
        {
            string text = "";
            bool flag = false;
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName == null)
                        samAccountName = "";
                    if (Operators.CompareString(samAccountName.Trim(), "", false) != 0)
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains("\\"))
                            samAccountName = samAccountName.Split('\\')[1];
                        if (samAccountName.Contains("@"))
                            samAccountName = samAccountName.Split('@')[0];
                        DirectoryEntry userEntry = GetUserEntry(samAccountName);
                        if (userEntry == null)
                            return null;
                        PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                        foreach (object obj in properties)
                        {
                            string text2 = RuntimeHelpers.GetObjectValue(obj).ToString();
                            if (text2.StartsWith("worker_", StringComparison.OrdinalIgnoreCase))
                            {
                                if (Operators.CompareString(text.Trim(), "", false) == 0)
                                    text = text2.Substring("worker_".Length);
                                else
                                    text = text + "," + text2.Substring("worker_".Length);
                            }
                        }
                        userEntry.Close();
                    }
                }
                if (text == null)
                    text = "";
                if (Operators.CompareString(text, "", false) != 0)
                {
                    string data = text;
                    string usersecret = "";
                    try
                    {
                        // samAccountName has its domain part removed and is trimmed here, so this
                        // rebuilds the same chain StoreTOTPForUser built from ShortAccountName.
                        usersecret = GetSHA256Hash(samAccountName.ToLower().Trim() + "REPLACE_WITH_TOTP_SALT_1");
                        usersecret = GetSHA256Hash(usersecret + "REPLACE_WITH_TOTP_SALT_2");
                        usersecret = GetSHA256Hash(usersecret + "REPLACE_WITH_TOTP_SALT_3");
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // The first attempt uses the hash secret and includes the DPAPI layer.
                        text = DecryptUserData(data, usersecret);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        text = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (text == null)
                            text = "";
                        // The second attempt skips DPAPI and uses the lower-cased account name as
                        // secret, the same secret the data entries use, not the hash chain.
                        if (Operators.CompareString(text, "", false) == 0)
                            text = DecryptUserData(data, samAccountName.ToLower().Trim(), true);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        text = "";
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (text == null)
                            text = "";
                        if (Operators.CompareString(text.Trim(), "", false) == 0)
                        {
                            // The cached TOTP copy is read only when both attempts gave blank, and
                            // is accepted only with both braces.
                            string text3 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false);
                            if (text3 != null && Operators.CompareString(text3.Trim(), "", false) != 0)
                            {
                                byte[] array = FromBase64OrEmpty(text3);
                                if (array != null && ((IEnumerable<byte>)array).Count() > 0)
                                {
                                    byte[] array2 = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(array);
                                    if (array2 != null && ((IEnumerable<byte>)array2).Count() > 0)
                                    {
                                        string text4 = Encoding.UTF8.GetString(array2);
                                        if (text4 != null && text4.Contains("{") && text4.Contains("}"))
                                        {
                                            text = text4;
                                            flag = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
                try
                {
                    // As in ReadDataForUser, only freshly decrypted text containing both braces
                    // refreshes the local copy.
                    if (!flag && text != null && Operators.CompareString(text.Trim(), "", false) != 0 && text.Contains("{") && text.Contains("}"))
                    {
                        byte[] array3 = Encoding.UTF8.GetBytes(text);
                        if (array3 != null && ((IEnumerable<byte>)array3).Count() > 0)
                        {
                            byte[] array4 = DpapiNgLocalSystemOnly.ProtectForLocalSystem(array3);
                            if (array4 != null && ((IEnumerable<byte>)array4).Count() > 0)
                            {
                                string text5 = ToBase64OrEmpty(array4);
                                if (text5 != null && Operators.CompareString(text5.Trim(), "", false) != 0)
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\WorkerCache\\" + samAccountName.ToLower().Trim(), true, false, text5);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                return text;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return "";
            }
        }
        /// <summary>
        /// The serial base must match a stored serial whole, so "ABC" matches a stored "ABC_1" and
        /// "AB" does not.
        /// </summary>
        public static bool HasUserThisSerial(string samAccountName, string serial)
        {
            // Returns false for a non-member, a blank serial or name, an unknown account or any
            // error.
            bool flag = false;
            try
            {
                if (IsDomainMember())
                {
                    if (serial == null)
                        serial = "";
                    serial = serial.Trim();
                    if (Operators.CompareString(serial, "", false) != 0)
                    {
                        if (samAccountName == null)
                            samAccountName = "";
                        if (Operators.CompareString(samAccountName.Trim(), "", false) != 0)
                        {
                            samAccountName = samAccountName.Trim();
                            if (samAccountName.Contains("\\"))
                                samAccountName = samAccountName.Split('\\')[1];
                            if (samAccountName.Contains("@"))
                                samAccountName = samAccountName.Split('@')[0];
                            DirectoryEntry userEntry = GetUserEntry(samAccountName);
                            if (userEntry == null)
                                return false;
                            PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                            foreach (object obj in properties)
                            {
                                string value = RuntimeHelpers.GetObjectValue(obj).ToString();
                                // The serial is reduced to its base on the first pass, and later
                                // passes see no "_", so asking for "ABC_2" checks base "ABC".
                                if (serial.Contains("_"))
                                    serial = serial.Split('_')[0];
                                // Matches either the bare value or the base followed by "_",
                                // ignoring case: stored "mitetia_abc_1" matches "ABC_2", and
                                // stored "mitetia_ABCD" does not match "ABC".
                                if (value.Equals("mitetia_" + serial, StringComparison.OrdinalIgnoreCase) || value.StartsWith("mitetia_" + serial + "_", StringComparison.OrdinalIgnoreCase))
                                {
                                    flag = true;
                                    break;
                                }
                                if (flag)
                                    break;
                            }
                            userEntry.Close();
                        }
                    }
                }
                return flag;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }

        /// <summary>
        /// Returns one serial base and its action: the last serial entry in directory order wins,
        /// and "mitetia_ABC_2" gives "ABC" with ActionString "2". With no serial entry, or for a
        /// non-member, it returns "" with "0". It returns null when the account is not found, and
        /// "" on an exception; in both cases ActionString keeps the caller's value.
        /// </summary>
        public static string ReadSerialForUserWithoutAction(string samAccountName, ref string ActionString)
        {
            string text = "";
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName.Contains("\\"))
                        samAccountName = samAccountName.Split('\\')[1];
                    if (samAccountName.Contains("@"))
                        samAccountName = samAccountName.Split('@')[0];
                    DirectoryEntry userEntry = GetUserEntry(samAccountName);
                    if (userEntry == null)
                        return null;
                    PropertyValueCollection properties = userEntry.Properties["altSecurityIdentities"];
                    foreach (object obj in properties)
                    {
                        string text2 = RuntimeHelpers.GetObjectValue(obj).ToString();
                        // Each match overwrites text, so with several serial entries only the last
                        // one is returned.
                        if (text2.StartsWith("mitetia_", StringComparison.OrdinalIgnoreCase))
                            text = text2.Substring("mitetia_".Length);
                    }
                    userEntry.Close();
                }
                ActionString = "0";
                if (text == null)
                    text = "";
                // Only the first two "_" parts are used: "ABC_1_9" gives "ABC" with action "1".
                if (text.Contains("_"))
                {
                    ActionString = text.Split('_')[1];
                    text = text.Split('_')[0];
                }
                return text;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return "";
            }
        }

        /// <summary>
        /// The serial is escaped so that "*" and parentheses are taken literally. The wildcard
        /// only follows "_", so "AB" finds users holding "AB" or "AB_1" but not "ABC".
        /// </summary>
        public static List<string> FindUsersBySerial(string serial)
        {
            List<string> list = new List<string>();
            try
            {
                if (IsDomainMember())
                {
                    // The search base is the default naming context read from RootDSE, so the
                    // whole domain partition is searched.
                    string text = new DirectoryEntry("LDAP://RootDSE").Properties["defaultNamingContext"][0].ToString();
                    DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + text);
                    DirectorySearcher directorySearcher = new DirectorySearcher(searchRoot);
                    // For serial "AB" the filter becomes
                    // "(&(objectClass=user)(|(altSecurityIdentities=mitetia_AB)(altSecurityIdentities=mitetia_AB_*)))";
                    // only the escaped serial comes from the caller.
                    directorySearcher.Filter = string.Format("(&(objectClass=user)(|({0}={1}{2})({0}={1}{2}_*)))", "altSecurityIdentities", "mitetia_", EscapeLdapFilterValue(serial));
                    directorySearcher.PropertiesToLoad.Add("sAMAccountName");
                    // Results without a sAMAccountName are skipped; any error returns the names
                    // gathered so far, or an empty list.
                    foreach (SearchResult searchResult in directorySearcher.FindAll())
                    {
                        if (searchResult.Properties.Contains("sAMAccountName"))
                            list.Add(searchResult.Properties["sAMAccountName"][0].ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            return list;
        }

        /// <summary>
        /// True when the registry already holds both a non-blank serial and a non-blank Action for
        /// the user's key. The key uses the short user name plus the domain of the running process,
        /// not a domain given in User: "CORP\bob" under process domain "CORP" gives "bob@CORP". A
        /// blank or "." domain gives just "bob".
        /// </summary>
        public static bool DidAction(string User)
        {
            bool result = false;
            string text = "";
            string text2 = User;
            string text3 = "";
            string text4 = "";
            string text5 = "";
            if (User == null)
                User = "";
            try
            {
                text3 = Environment.UserDomainName;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (User.Contains("\\"))
                    User = User.Split('\\')[1];
                if (User.Contains("@"))
                    User = User.Split('@')[0];
                text2 = User;
                // If reading Environment.UserDomainName threw, text3 is still "", so the key falls
                // back to the bare user name.
                if (Operators.CompareString(text3.Trim(), "", false) == 0 | Operators.CompareString(text3.Trim(), ".", false) == 0)
                    text = text2;
                else
                    text = text2 + "@" + text3;
                try
                {
                    text4 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + text + "\\serial", true, false);
                    if (text4 == null)
                        text4 = "";
                    if (Operators.CompareString(text4.Trim(), "", false) != 0)
                    {
                        text5 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + text + "\\Action", true, false);
                        if (text5 == null)
                            text5 = "";
                        if (Operators.CompareString(text5.Trim(), "", false) != 0)
                            result = true;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// Records a card action for a user under the same per-user registry key DidAction reads:
        /// the serial, the action and a timestamp. The action written is the highest of the two
        /// logoff settings and the given action. Values other than "0", "1" or "2" write nothing:
        /// settings "0" and "1" with action "2" give "2", and a setting of "5" gives "5" and skips
        /// the write.
        /// </summary>
        public static void DoAction(string User, string Serial, string action)
        {
            if (action == null)
                action = "0";
            if (Operators.CompareString(action.Trim(), "", false) == 0)
                action = "0";
            if (User == null)
                User = "";
            try
            {
                if (User.Contains("\\"))
                    User = User.Split('\\')[1];
                if (User.Contains("@"))
                    User = User.Split('@')[0];
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            string a = "";
            string a2 = "";
            try
            {
                // Unlike getLoggoffAction, these reads are not limited to 0 to 2 and blank values
                // are not repaired; GetHighestNumericString turns unparseable text into 0.
                a = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", true, false);
                if (a == null)
                    a = "0";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                a = "0";
                ProjectData.ClearProjectError();
            }
            try
            {
                a2 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", true, false);
                if (a2 == null)
                    a2 = "0";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                a2 = "0";
                ProjectData.ClearProjectError();
            }
            try
            {
                action = GetHighestNumericString(a, a2, action);
                if (action == null)
                    action = "0";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                action = "0";
                ProjectData.ClearProjectError();
            }
            // Since the result is a number string, any value above "2" falls outside the allowed
            // set and nothing is written.
            if (Operators.CompareString(action, "", false) != 0 && (Operators.CompareString(action, "0", false) == 0 | Operators.CompareString(action, "1", false) == 0 | Operators.CompareString(action, "2", false) == 0))
            {
                try
                {
                    string text = "";
                    string text2 = User;
                    string userDomainName = Environment.UserDomainName;
                    // The ts value is whatever PlainHelper.Get_Seconds gives for the current time,
                    // written as text.
                    string s = PlainHelper.Get_Seconds(DateAndTime.Now).ToString();
                    if (Operators.CompareString(userDomainName.Trim(), "", false) == 0 | Operators.CompareString(userDomainName.Trim(), ".", false) == 0)
                        text = text2;
                    else
                        text = text2 + "@" + userDomainName;
                    // A null Serial throws here before any value is written, and the outer catch
                    // swallows it, so the call records nothing.
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + text + "\\serial", true, false, Serial.Trim());
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + text + "\\Action", true, false, action);
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\" + text + "\\ts", true, false, s);
                    try
                    {
                        // Runs only after all three values are written; its failure is swallowed
                        // and does not undo them.
                        cleaner.CleanAllExceptNFC(ref text);
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex2 = ex3;
                        ProjectData.ClearProjectError();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Returns the largest of three integers as text, counting unparseable input as 0. For
        /// example "1", "x" and "2" give "2", and "-1" three times gives "-1".
        /// </summary>
        private static string GetHighestNumericString(string a1, string a2, string action)
        {
            int num;
            if (!int.TryParse(a1, out num))
                num = 0;
            int num2;
            if (!int.TryParse(a2, out num2))
                num2 = 0;
            int num3;
            if (!int.TryParse(action, out num3))
                num3 = 0;
            return Math.Max(num, Math.Max(num2, num3)).ToString();
        }
        /// <summary>
        /// Returns the sAMAccountName of the single user holding the serial, using the same filter
        /// as FindUsersBySerial. It returns "" when no user or more than one user matches, when the
        /// computer is not joined, or when any error occurs.
        /// </summary>
        public static string FindUniqueUser(string serialNumber)
        {
            string result;
            try
            {
                string text = "";
                if (IsDomainMember())
                {
                    string text2 = new DirectoryEntry("LDAP://RootDSE").Properties["defaultNamingContext"][0].ToString();
                    DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + text2);
                    SearchResultCollection searchResultCollection = new DirectorySearcher(searchRoot)
                    {
                        Filter = string.Format("(&(objectClass=user)(|({0}={1}{2})({0}={1}{2}_*)))", "altSecurityIdentities", "mitetia_", EscapeLdapFilterValue(serialNumber)),
                        PropertiesToLoad =
                        {
                            "sAMAccountName"
                        }
                    }.FindAll();
                    // Exactly one match is required; a serial held by two accounts gives "" rather
                    // than either name.
                    if (searchResultCollection.Count == 1)
                    {
                        SearchResult searchResult = searchResultCollection[0];
                        if (searchResult.Properties.Contains("sAMAccountName"))
                            text = searchResult.Properties["sAMAccountName"][0].ToString();
                    }
                }
                result = text;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                result = "";
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Replaces the characters that have meaning in an LDAP filter with hex escapes, so "a*(b)"
        /// becomes "a\2a\28b\29", and a backslash becomes "\5c"; null gives "".
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return "";
            StringBuilder stringBuilder = new StringBuilder();
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        stringBuilder.Append("\\5c");
                        break;
                    case '*':
                        stringBuilder.Append("\\2a");
                        break;
                    case '(':
                        stringBuilder.Append("\\28");
                        break;
                    case ')':
                        stringBuilder.Append("\\29");
                        break;
                    case '\0':
                        stringBuilder.Append("\\00");
                        break;
                    default:
                        stringBuilder.Append(c);
                        break;
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Finds the account by sAMAccountName anywhere under the default naming context and binds
        /// a new DirectoryEntry to its distinguished name. It returns null for a non-member, no
        /// match or any error; callers close the entry they get. If more than one object matches,
        /// FindOne returns just one of them.
        /// </summary>
        private static DirectoryEntry GetUserEntry(string samAccountName)
        {
            DirectoryEntry result = null;
            try
            {
                if (IsDomainMember())
                {
                    // Strips a domain part again, so callers may pass "CORP\bob" or "bob@corp"; a
                    // null name throws and gives null through the catch.
                    if (samAccountName.Contains("\\"))
                        samAccountName = samAccountName.Split('\\')[1];
                    if (samAccountName.Contains("@"))
                        samAccountName = samAccountName.Split('@')[0];
                    string text = new DirectoryEntry("LDAP://RootDSE").Properties["defaultNamingContext"][0].ToString();
                    DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + text);
                    SearchResult searchResult = new DirectorySearcher(searchRoot)
                    {
                        Filter = string.Format("(sAMAccountName={0})", EscapeLdapFilterValue(samAccountName)),
                        SearchScope = SearchScope.Subtree,
                        PropertiesToLoad =
                        {
                            "distinguishedName"
                        }
                    }.FindOne();
                    if (searchResult != null)
                    {
                        string path = searchResult.Properties["distinguishedName"][0].ToString();
                        result = new DirectoryEntry("LDAP://" + path);
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            return null;
        }

        /// <summary>
        /// Same lookup as GetUserEntry but without the membership check; the name is trimmed first,
        /// and a blank name, no match or any error gives null.
        /// </summary>
        public static DirectoryEntry ReadUserEntry(string samAccountName)
        {
            try
            {
                if (samAccountName == null)
                    samAccountName = "";
                samAccountName = samAccountName.Trim();
                if (Operators.CompareString(samAccountName, "", false) != 0)
                {
                    if (samAccountName.Contains("\\"))
                        samAccountName = samAccountName.Split('\\')[1];
                    if (samAccountName.Contains("@"))
                        samAccountName = samAccountName.Split('@')[0];
                    string text = new DirectoryEntry("LDAP://RootDSE").Properties["defaultNamingContext"][0].ToString();
                    DirectoryEntry searchRoot = new DirectoryEntry("LDAP://" + text);
                    SearchResult searchResult = new DirectorySearcher(searchRoot)
                    {
                        Filter = string.Format("(sAMAccountName={0})", EscapeLdapFilterValue(samAccountName)),
                        SearchScope = SearchScope.Subtree,
                        PropertiesToLoad =
                        {
                            "distinguishedName"
                        }
                    }.FindOne();
                    if (searchResult != null)
                    {
                        string path = searchResult.Properties["distinguishedName"][0].ToString();
                        return new DirectoryEntry("LDAP://" + path);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
                return null;
            }
            return null;
        }

        /// <summary>
        /// Tests write access by adding the value "mitetia_TEST_PERMISSION" to the account's
        /// attribute and removing it again, committing after each step. A blank name tests the
        /// current Environment.UserName, and any exception, including access denied, gives false.
        /// </summary>
        public static bool CanWriteUserAttribute(string testSamAccountName = "")
        {
            try
            {
                if (testSamAccountName == null)
                    testSamAccountName = "";
                testSamAccountName = testSamAccountName.Trim();
                if (Operators.CompareString(testSamAccountName, "", false) == 0)
                    testSamAccountName = Environment.UserName;
                if (testSamAccountName.Contains("\\"))
                    testSamAccountName = testSamAccountName.Split('\\')[1];
                if (testSamAccountName.Contains("@"))
                    testSamAccountName = testSamAccountName.Split('@')[0];
                DirectoryEntry directoryEntry = ReadUserEntry(testSamAccountName);
                if (directoryEntry == null)
                    return false;
                PropertyValueCollection properties = directoryEntry.Properties["altSecurityIdentities"];
                List<string> list = new List<string>();
                foreach (object obj in properties)
                {
                    object objectValue = RuntimeHelpers.GetObjectValue(obj);
                    list.Add(objectValue.ToString());
                }
                // The test value carries the serial prefix, so while it exists, readers in this
                // class list "TEST_PERMISSION" as one of the account's serials.
                properties.Add("mitetia_TEST_PERMISSION");
                directoryEntry.CommitChanges();
                properties.Remove("mitetia_TEST_PERMISSION");
                // The second commit removes the test value; if the first commit throws, nothing
                // was added, and the method returns false.
                directoryEntry.CommitChanges();
                directoryEntry.Close();
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                ProjectData.SetProjectError(ex);
                UnauthorizedAccessException ex2 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
            catch (COMException ex)
            {
                ProjectData.SetProjectError(ex);
                COMException ex3 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex4 = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }
    }
}
