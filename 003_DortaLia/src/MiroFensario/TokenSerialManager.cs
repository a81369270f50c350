/*
 * Keeps per-user values in the multi-valued Active Directory attribute altSecurityIdentities and
 * tells three kinds apart by a string prefix: plain serial entries, encrypted data entries and
 * encrypted TOTP entries. Each public store method strips any domain part from the account name
 * and can run the write under other credentials, falling back to the process identity. It then
 * reads the attribute back to confirm the write. Data and TOTP reads undo up to three encryption
 * layers from EncryptUserData and keep a local-system DPAPI-NG copy in the registry as a fallback.
 * A 60-second cached domain-membership check gates all directory access, and a few methods record
 * a per-user logoff action in the registry.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using System.Security.Cryptography;
using static MiroFensario.DpapiNgLocalSystemOnly;
using static MiroFensario.PlainHelper;
using System.IO;
using System.Security.Policy;
using System.ServiceProcess;
using System.Net.Http.Headers;
using System.Net.Http;
using static MiroFensario.DpapiNgDomain;

namespace MiroFensario
{
    /// <summary>
    /// Every member is static, and the class holds no state of its own. All shared state lives
    /// outside it: the cacher entries, registry values under HKLM and the user objects in the
    /// directory. Because the three entry kinds share one attribute, each writer removes only
    /// values carrying its own prefix and leaves all other values in place.
    /// </summary>
    internal class TokenSerialManager
    {
        /// <summary>
        /// This is the only attribute the class reads or writes. Values that start with none of the
        /// three prefixes below are never touched, so unrelated mappings on the same account
        /// survive every clear and replace.
        /// </summary>
        private const string ATTRIBUTE_NAME = "altSecurityIdentities";
        /// <summary>
        /// Prefix of serial entries. The stored value is PREFIX followed by the serial, optionally
        /// with "_" and an action digit. For example, storing "ABC_2" writes PREFIX + "ABC_2", and
        /// every reader strips PREFIX.Length characters to get "ABC_2" back.
        /// </summary>
        private const string PREFIX = "mitetia_";
        /// <summary>
        /// Prefix of the single encrypted data entry per account. The text after it is the Base64
        /// output of EncryptUserData, and the prefix check ignores case.
        /// </summary>
        private const string encPREFIX = "selravio_";
        /// <summary>
        /// Prefix of the single encrypted TOTP entry per account. It is encrypted the same way as a
        /// data entry, but its user secret is the hash chain built in StoreTOTPForUser and
        /// ReadTOTPForUser.
        /// </summary>
        private const string totpPREFIX = "worker_";

        /// <summary>
        /// Returns the lower-cased DNS name of the domain the computer belongs to. It returns ""
        /// when IsDomainMember reports false, which may be a cached answer up to 60 units old.
        /// </summary>
        public static string DomainName()
        {
            string t = "";

            if (IsDomainMember())
            {

                Domain d = Domain.GetComputerDomain();
                if (d != null)
                {
                    t = d.Name.Trim().ToLower();
                }
            }

            if (t == null) { t = ""; }

            return t.ToLower();
        }


        /// <summary>
        /// Starts a fire-and-forget task that passes the account to AdPermissionHelper and returns
        /// at once. The cacher flag limits this to one start per cache key within the 60L window,
        /// and every failure inside or outside the task is swallowed.
        /// </summary>
        public static void StartEnsureDomainComputersCanReadAltSecurityIdentities(string samAccountName)
        {
            if (samAccountName == null) { samAccountName = ""; }
            // The single & evaluates both sides, so IsDomainMember runs even for a blank name. A
            // blank or null name still starts nothing.
            if (samAccountName.Trim() != "" & IsDomainMember())
            {
                try
                {
                    // The key uses only the trimmed, lower-cased name as passed. "Bob " and "bob"
                    // share one key, but "DOM\bob" and "bob" do not, because no domain stripping
                    // happens here.
                    string CacheKey = "StartEnsureDomainComputersCanReadAltSecurityIdentitiessamAccountName" + samAccountName.ToLower().Trim();
                    string CachedState = "";
                    try
                    {
                        // Only a cached "1" suppresses the task. A missing value, any other value
                        // or a read exception all let a new task start.
                        CachedState = Convert.ToString(cacher.get_Second_Cacher(CacheKey, 60L));
                        if (CachedState == null) { CachedState = ""; }
                    }
                    catch (Exception ex)
                    {
                        CachedState = "";
                    }

                    if (CachedState.Trim() != "1")
                    {
                        Task.Run(() =>
                        {
                            try
                            {
                                // The flag is set inside the task before the helper call, so calls
                                // arriving while the helper runs see "1" and do not start a second
                                // task. The flag stays set even if the helper throws.
                                cacher.set_Second_Cacher(CacheKey, 60L, "1");
                                AdPermissionHelper.EnsureDomainComputersCanReadAltSecurityIdentitiesBySamAccountName(samAccountName);
                            }
                            catch (Exception ex)
                            {
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                }
            }

        }

        /// <summary>
        /// Memoises IsDomainMemberorg under the cacher key "IsDomainMember" as "1" or "0". Any
        /// other cached text, or an exception while reading, falls through to a live lookup whose
        /// result is written back. A failed write is ignored, and the live result is still
        /// returned.
        /// </summary>
        public static bool IsDomainMember()
        {
            bool Result = false;
            string CachedState = "";
            bool FromCache = false;

            try
            {
                CachedState = Convert.ToString(cacher.get_Second_Cacher("IsDomainMember", 60L));
                if (CachedState == null) { CachedState = ""; }
                if (CachedState == "1")
                {
                    Result = true;
                    FromCache = true;
                }
                else if (CachedState == "0")
                {
                    Result = false;
                    FromCache = true;
                }
            }
            catch (Exception ex)
            {
                FromCache = false;
            }

            if (!FromCache)
            {
                // This is reached only when the cache gave no usable answer, so the directory
                // lookup runs at most once per cache lifetime while the cache is working.
                Result = IsDomainMemberorg();
                try
                {
                    if (Result)
                    {
                        cacher.set_Second_Cacher("IsDomainMember", 60L, "1");
                    }
                    else
                    {
                        cacher.set_Second_Cacher("IsDomainMember", 60L, "0");
                    }
                }
                catch (Exception ex)
                {
                }
            }

            return Result;
        }
        /// <summary>
        /// Performs the live membership test: true when GetComputerDomain returns a domain object.
        /// ActiveDirectoryObjectNotFoundException, raised for a computer that is not joined to a
        /// domain, and every other exception, including an unreachable domain controller, map to
        /// false.
        /// </summary>
        private static bool IsDomainMemberorg()
        {
            try
            {
                Domain d = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                if (d == null)
                {

                    return false;
                }
                return true;
            }
            catch (ActiveDirectoryObjectNotFoundException ex)
            {
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Imports serials from "*.user" files. The file name without extension is the account, and
        /// the content is one serial or a comma list. Only accounts whose current serial entries
        /// contain "newuser" in any case are accepted. The return value counts the files whose
        /// serials were all stored, and with DeleteAfterImportort such files are deleted.
        /// </summary>
        public static int ImportDirectory(string DirectoryPath, bool DeleteAfterImportort = true, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            int sCount = 0;

            if (RunAsDomain == null) { RunAsDomain = ""; };
            if (RunAspassword == null) { RunAspassword = ""; };
            if (RunAsUsername == null) { RunAsUsername = ""; };

            // The path must contain a backslash and exist. A relative name without a backslash, or
            // a null path, makes the method return 0 without touching the disk.
            if (DirectoryPath != null && DirectoryPath.Contains(@"\") && Directory.Exists(DirectoryPath))
            {

                string[] l = Directory.GetFiles(DirectoryPath, "*.user");
                if (l != null && l.Count() > 0)
                {
                    string SuffixString = "";

                    try
                    {
                        // Builds a suffix from the effective logoff action that is added to every
                        // imported serial. For example, an action "2" turns "ABC" into "ABC_2",
                        // while "0" or any other value adds nothing. A failure reading the
                        // registry also yields no suffix.
                        SuffixString = getLoggoffAction();
                        if (SuffixString == null) { SuffixString = ""; }
                        if (SuffixString.Trim() == "1" | SuffixString.Trim() == "2")
                        {
                            SuffixString = "_" + SuffixString;
                        }
                        else
                        {
                            SuffixString = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        SuffixString = "";
                    }

                    foreach (string fl in l)
                    {
                        string ConentFile = "";
                        try
                        {
                            ConentFile = File.ReadAllText(fl);
                            if (ConentFile != null && ConentFile.Trim() != "")
                            {
                                string[] AddSerials = new string[0];
                                string FileNameUser = System.IO.Path.GetFileNameWithoutExtension(fl);
                                bool UserCanImportSerial = false;

                                string ActionString = "";
                                try
                                {
                                    // ReadSerialForUser returns the comma-joined serial entries
                                    // without their prefix. A Contains test on the lower-cased
                                    // text means a placeholder "newuser" entry, or any serial
                                    // containing that text, opens the gate.
                                    ActionString = ReadSerialForUser(FileNameUser);
                                    if (ActionString == null) { ActionString = ""; }
                                    if (ActionString.Trim() != "" && ActionString.ToLower().Contains("newuser"))
                                    {
                                        UserCanImportSerial = true;
                                    }
                                }
                                catch (Exception ex)
                                {
                                }

                                if (UserCanImportSerial)
                                {

                                    // For example, "A, B" becomes ["A", " B"], and each item is
                                    // trimmed in the loop below. A trailing comma yields an empty
                                    // item. StoreSerialForUser returns false for an empty serial
                                    // when there is no suffix, so the whole file then counts as
                                    // failed and is kept.
                                    if (ConentFile.Contains(","))
                                    {
                                        AddSerials = ConentFile.Split(',');
                                    }
                                    else
                                    {
                                        // Array.Resize on the empty array creates a one-element
                                        // array, so both branches give the loop below the same
                                        // shape.
                                        System.Array.Resize(ref AddSerials, 1);
                                        AddSerials[0] = ConentFile.Trim();
                                    }

                                    if (AddSerials != null && AddSerials.Count() > 0)
                                    {
                                        bool newSAdded = true;
                                        foreach (string newStr in AddSerials)
                                        {
                                            string addStr = newStr.Trim();
                                            try
                                            {
                                                // Each serial is stored on its own.
                                                // Store_SerialForUser also removes the "newuser"
                                                // placeholder entry, so after one successful import
                                                // the gate above stays closed for later files of the
                                                // same account.
                                                if (StoreSerialForUser(FileNameUser, addStr + SuffixString, RunAsUsername, RunAsDomain, RunAspassword) == false)
                                                {
                                                    newSAdded = false;
                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                newSAdded = false;
                                            }
                                        }
                                        // A file is counted and deleted only when every serial in
                                        // it was stored. A failed delete is ignored: the file
                                        // stays on disk but is still counted, and a later import
                                        // would then be refused by the closed gate.
                                        if (newSAdded)
                                        {
                                            sCount = sCount + 1;
                                            if (DeleteAfterImportort)
                                            {
                                                try
                                                {
                                                    File.Delete(fl);
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                            }

                                        }
                                    }

                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any read or processing error skips the file silently and leaves it
                            // on disk. The loop continues with the next file.
                            ConentFile = "";
                        }
                    }
                }
            }

            return sCount;
        }
        /// <summary>
        /// Reads two logoff action values from the registry and returns the larger one as "0", "1"
        /// or "2". An empty value is initialised to "0" in the registry. An out-of-range value such
        /// as "5" is treated as "0" for this call but is not rewritten. For example, a1 = "1" and
        /// a2 = "2" return "2".
        /// </summary>
        private static string getLoggoffAction()
        {
            string res = "0";
            string a1 = "0";
            string a2 = "0";

            try
            {
                // The two get_RegistryRW_STR flags are passed unchanged on every registry access
                // in this class, so both readers and writers address the values the same way.
                a1 = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\LogoffAction", true, false);
                if (a1 == null) { a1 = ""; };
                if (a1.Trim() == "")
                {
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\LogoffAction", true, false, "0");
                }
                if (a1.Trim() != "0" & a1.Trim() != "1" & a1.Trim() != "2")
                {
                    a1 = "0";
                }
            }
            catch (Exception ex)
            {
                a1 = "0";
            }

            try
            {
                a2 = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\LogoffAction", true, false);
                if (a2 == null) { a2 = ""; };
                if (a2.Trim() == "")
                {
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\LogoffAction", true, false, "0");
                }
                if (a2.Trim() != "0" & a2.Trim() != "1" & a2.Trim() != "2")
                {
                    a2 = "0";
                }
            }
            catch (Exception ex)
            {
                a2 = "0";
            }

            try
            {
                // res starts at "0", and both values are already limited to 0 to 2, so these two
                // comparisons compute a plain integer maximum. Convert.ToInt32 cannot fail on the
                // normalised strings.
                if (Convert.ToInt32(a1) > Convert.ToInt32(res))
                {
                    res = a1;
                }
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (Convert.ToInt32(a2) > Convert.ToInt32(res))
                {
                    res = a2;
                }
            }
            catch (Exception ex)
            {
            }

            return res;
        }

        /// <summary>
        /// Public entry for serial entries. "clear" or "delete" in any case removes all serial
        /// entries. Otherwise each comma-separated item is written through Store_SerialForUser. The
        /// result is true only when at least one write succeeded and the read-back afterwards finds
        /// the stored serial.
        /// </summary>
        public static bool StoreSerialForUser(string samAccountName, string serial, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool Result = false;

            try
            {
                if (RunAsUsername == null) { RunAsUsername = ""; }
                if (RunAsDomain == null) { RunAsDomain = ""; }
                if (RunAspassword == null) { RunAspassword = ""; }
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (serial == null) { serial = ""; }
                serial = serial.Trim();

                try
                {
                    // The permission task is started before the blank check, so it also runs for
                    // an empty or whitespace serial.
                    StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                }
                catch (Exception ex)
                {
                }

                if (serial != "")
                {
                    // The clear path never sets Result, so a successful clear reports false to the
                    // caller.
                    if (serial.ToLower() == "clear" | serial.ToLower() == "delete")
                    {
                        clearall(samAccountName);
                    }
                    else
                    {
                        string[] c = serial.Split(',');
                        foreach (string srl in c)
                        {
                            string singleSerial = srl;
                            if (singleSerial == null) { singleSerial = ""; }
                            singleSerial = singleSerial.Trim();
                            bool x = false;

                            // Impersonation is attempted only when all three credentials are
                            // non-blank. If the impersonated write fails or throws, the same write
                            // is retried under the process identity.
                            if (RunAspassword.Trim() != "" & RunAsUsername.Trim() != "" & RunAsDomain.Trim() != "")
                            {
                                x = StoreSerialForUser_AsOtherUser(samAccountName, singleSerial, RunAsUsername, RunAsDomain, RunAspassword);
                                if (x == false)
                                {
                                    x = Store_SerialForUser(samAccountName, singleSerial);
                                }
                            }
                            else
                            {
                                x = Store_SerialForUser(samAccountName, singleSerial);
                            }

                            if (x)
                            {
                                Result = true;
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {

            }

            try
            {
                if (Result)
                {
                    // Prüfen ob die Daten in AD gespeichert wurden oder ob noch ein komplikationen entstanden sind
                    string Serials_READBACK = ReadSerialForUser(samAccountName);
                    // The read-back repeats the directory lookup after the commit. An empty
                    // answer, or an account that cannot be found, turns an apparent success into
                    // false.
                    if (Serials_READBACK == null) { Serials_READBACK = ""; Result = false; }
                    if (Serials_READBACK.Trim() == "")
                    {
                        Result = false;
                    }

                    if (Result)
                    {
                        // Verification uses the whole input, not each item. PREFIX is removed
                        // case-sensitively, then the text is cut at the first "_" and checked as a
                        // substring. For example, "ABC_1" checks "ABC" against the read-back
                        // "ABC_1". A list "A,B" has no "_", so the read-back must contain the
                        // literal "A,B".
                        string RawReadSerial = serial;
                        RawReadSerial = Strings.Replace(RawReadSerial, PREFIX, "", Compare: Constants.vbBinaryCompare);
                        if (RawReadSerial.Contains("_"))
                        {
                            RawReadSerial = RawReadSerial.Split('_')[0];
                        }
                        Result = (Serials_READBACK.Contains(RawReadSerial));
                    }
                }
            }
            catch (Exception ex)
            {
                Result = false;
            }

            return Result;
        }

        /// <summary>
        /// Maps null or empty to an empty array, so the encryption layers always receive a byte
        /// array.
        /// </summary>
        private static byte[] Utf8BytesOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// Maps null or empty input to "", which DecryptUserData returns to signal a failed decode.
        /// </summary>
        public static string Utf8StringOrEmpty(byte[] bytes)
        {
            return bytes == null || bytes.Length == 0 ? "" : Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Maps null or empty input to "", so EncryptUserData never produces Base64 for zero bytes.
        /// </summary>
        public static string ToBase64OrEmpty(byte[] bytes)
        {
            return bytes == null || bytes.Length == 0 ? string.Empty : Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Whitespace or null gives an empty array. Text that is not valid Base64, for example one
        /// containing a comma, makes Convert.FromBase64String throw a FormatException.
        /// </summary>
        public static byte[] FromBase64OrEmpty(string base64)
        {
            return string.IsNullOrWhiteSpace(base64) ? Array.Empty<byte>() : Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Encodes in layers: UTF-8 bytes, then optional AES with usersecret, then AES with the
        /// fixed key below, then, when the registry flag is "1", DPAPI-NG protection for LogonName
        /// and domain computers, and finally Base64. If the fixed-key AES layer or the DPAPI-NG
        /// layer throws, its input bytes pass through unchanged. DecryptUserData undoes the layers
        /// in reverse order.
        /// </summary>
        public static string EncryptUserData(string Data, string LogonName, string usersecret = "")
        {
            // Key of the middle AES layer. DecryptUserData uses the same literal, so both must
            // stay identical or existing entries stop decrypting.
            string xdata = "ENCRYPTION_KEY_PLACEHOLDER";

            byte[] strbuff = Utf8BytesOrEmpty(Data);

            string UseDomainDPAPI = "0";

            try
            {
                // Any flag value other than "0" or "1", including empty, is rewritten to "0" and
                // treated as "0". A read failure also selects "0" but leaves the registry
                // untouched.
                UseDomainDPAPI = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\UseDomainDPAPI", true, false);
                if (UseDomainDPAPI == null) { UseDomainDPAPI = ""; };
                if (UseDomainDPAPI != "1" & UseDomainDPAPI != "0")
                {
                    set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\UseDomainDPAPI", true, true, Convert.ToString(0));
                    UseDomainDPAPI = "0";
                }
            }
            catch (Exception ex)
            {
                UseDomainDPAPI = "0";
            }

            // usersecret must not be null, since Trim is called on it directly. An exception from
            // this AES layer is not caught here and reaches the caller.
            if (usersecret.Trim() != "")
            {
                strbuff = AES_EncryptBA(strbuff, usersecret);
            }


            byte[] IntermediateBytes = new byte[0];

            try
            {
                IntermediateBytes = AES_EncryptBA(strbuff, xdata);
            }
            catch (Exception ex)
            {
                // When the fixed-key layer throws, the stored blob lacks that layer.
                // DecryptUserData copes because its AES step also passes bytes through when
                // decryption fails.
                IntermediateBytes = strbuff;
            }


            byte[] buff = new byte[0];

            if (UseDomainDPAPI == "1")
            {
                try
                {
                    // A DPAPI-NG failure, for example when the account cannot be resolved, leaves
                    // only the AES layers in the output.
                    buff = ProtectForUserAndDomainComputers(LogonName, IntermediateBytes);
                }
                catch (Exception ex) { buff = IntermediateBytes; }
            }
            else
            {
                buff = IntermediateBytes;
            }

            return ToBase64OrEmpty(buff);
        }

        /// <summary>
        /// Reverses EncryptUserData. SkipDPAPI treats the Base64 bytes as having no DPAPI-NG layer.
        /// Without it, a failed Unprotect, a null result or a result shorter than 2 bytes falls
        /// back to the raw bytes. A non-empty usersecret whose AES layer fails yields "", which
        /// callers use as the signal to try the next way.
        /// </summary>
        public static string DecryptUserData(string Data, string usersecret = "", bool SkipDPAPI = false)
        {
            string xdata = "ENCRYPTION_KEY_PLACEHOLDER";

            byte[] buff = FromBase64OrEmpty(Data);

            byte[] IntermediateBytes = new byte[0];
            if (SkipDPAPI)
            {
                IntermediateBytes = buff;
            }
            else
            {

                try
                {
                    // This is the only step that depends on the machine and account being allowed
                    // to unprotect the domain blob. Callers retry with SkipDPAPI when it gives
                    // unusable bytes.
                    IntermediateBytes = DpapiNgDomain.Unprotect(buff);
                    if (IntermediateBytes == null)
                    {
                        IntermediateBytes = buff;
                    }
                    else if (IntermediateBytes.Count()<2)
                    {
                        IntermediateBytes = buff;
                    }
                }
                catch (Exception ex)
                {
                    IntermediateBytes = buff;
                }
            }


            byte[] strbuff = new byte[0];

            try
            {
                // If the fixed-key AES fails, the bytes pass through. A blob written without that
                // layer, or plain UTF-8, can still reach the user-secret step.
                strbuff = AES_DecryptBA(IntermediateBytes, xdata);
            }
            catch (Exception ex)
            {
                strbuff = IntermediateBytes;
            }

            if (usersecret.Trim() != "")
            {
                try
                {
                    // Failure here clears the buffer rather than passing bytes through. Ciphertext
                    // never leaks out as text when a user secret was expected.
                    strbuff = AES_DecryptBA(strbuff, usersecret);
                }
                catch (Exception ex)
                {
                    strbuff = Array.Empty<byte>();
                }
            }

            return Utf8StringOrEmpty(strbuff);
        }

        /// <summary>
        /// Stores the single encrypted data entry for an account. The registry cache is emptied
        /// first, and EncryptUserData is called with the account name as the user secret. All
        /// existing data entries are then replaced by one new entry. Success also requires
        /// ReadDataForUser to return text that contains the original input.
        /// </summary>
        public static bool StoreDataForUser(string samAccountName, string data, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool Result = false;

            // CleanData keeps the untrimmed original. The read-back below compares it with
            // decrypted plaintext, not with the stored Base64.
            string CleanData = data;

            try
            {
                if (RunAsUsername == null) { RunAsUsername = ""; }
                if (RunAsDomain == null) { RunAsDomain = ""; }
                if (RunAspassword == null) { RunAspassword = ""; }
            }
            catch (Exception ex)
            {
            }

            //Clean REGCache
            try
            {
                // Emptying the cache before writing means ReadDataForUser cannot fall back to an
                // older cached value for this key after the write. A null account name throws here
                // and is ignored.
                set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\ADCache\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (data == null) { data = ""; }
                data = data.Trim();

                if (data != "")
                {
                    try
                    {
                        // The permission task runs only for non-blank data. The serial path starts
                        // it before its blank check.
                        StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                    }

                    if (data.ToLower() == "clear" | data.ToLower() == "delete")
                    {
                        // As with serials, the clear path leaves Result false even when removal
                        // succeeds.
                        clearDataall(samAccountName);
                    }
                    else
                    {

                        // The user secret is the lower-cased, trimmed account name exactly as
                        // passed, including any domain part. The DPAPI-NG layer, when enabled, is
                        // bound to the same name.
                        data = EncryptUserData(data, samAccountName, samAccountName.ToLower().Trim());

                        bool x = false;

                        if (RunAspassword.Trim() != "" & RunAsUsername.Trim() != "" & RunAsDomain.Trim() != "")
                        {
                            x = StoreDataForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (x == false)
                            {
                                x = Store_DataForUser(samAccountName, data);
                            }
                        }
                        else
                        {
                            x = Store_DataForUser(samAccountName, data);
                        }



                        if (x)
                        {
                            Result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }

            try
            {
                if (Result)
                {
                    // Prüfen ob die Daten in AD gespeichert wurden oder ob noch ein komplikationen entstanden sind
                    string Serials_READBACK = ReadDataForUser(samAccountName);
                    if (Serials_READBACK == null) { Serials_READBACK = ""; Result = false; }
                    if (Serials_READBACK.Trim() == "")
                    {
                        Result = false;
                    }

                    if (Result)
                    {
                        // The first check uses the text exactly as given. The second removes
                        // encPREFIX case-sensitively, so input that was passed with the prefix
                        // still matches its decrypted form.
                        string RawReadSerial = CleanData;
                        Result = (Serials_READBACK.Contains(RawReadSerial));
                        if (Result == false)
                        {
                            RawReadSerial = Strings.Replace(RawReadSerial, encPREFIX, "", Compare: Constants.vbBinaryCompare);
                            Result = (Serials_READBACK.Contains(RawReadSerial));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Result = false;
            }

            return Result;
        }
        /// <summary>
        /// Does the same as StoreDataForUser for the TOTP entry, with two differences. The user
        /// secret is a chain of three SHA-256 hex digests over the account name, and the registry
        /// cache lives under WorkerCache. Success again requires ReadTOTPForUser to return text
        /// containing the original input.
        /// </summary>
        public static bool StoreTOTPForUser(string samAccountName, string data, string RunAsUsername = "", string RunAsDomain = "", string RunAspassword = "")
        {
            bool Result = false;

            string CleanData = data;


            string SecretFromUserAccount = "";

            try
            {
                if (RunAsUsername == null) { RunAsUsername = ""; }
                if (RunAsDomain == null) { RunAsDomain = ""; }
                if (RunAspassword == null) { RunAspassword = ""; }
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Each step hashes the previous 64-character lowercase hex digest plus the next
                // salt, starting from the lower-cased, trimmed name plus the first salt.
                // ReadTOTPForUser rebuilds the same chain, so the salts and their order must match
                // in both places. A null name throws, the exception is swallowed, and the secret
                // stays "".
                SecretFromUserAccount = GetSHA256Hash(samAccountName.ToLower().Trim() + "SALT_PLACEHOLDER_1");
                SecretFromUserAccount = GetSHA256Hash(SecretFromUserAccount + "SALT_PLACEHOLDER_2");
                SecretFromUserAccount = GetSHA256Hash(SecretFromUserAccount + "SALT_PLACEHOLDER_3");
            }
            catch (Exception ex)
            {
            }


            //Clean REGCache
            try
            {
                // Empties the cached TOTP copy before writing, so a later read cannot return a
                // value cached before this write for the same key.
                set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\WorkerCache\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (data == null) { data = ""; }
                data = data.Trim();

                if (data != "")
                {
                    try
                    {
                        StartEnsureDomainComputersCanReadAltSecurityIdentities(samAccountName);
                    }
                    catch (Exception ex)
                    {
                    }

                    if (data.ToLower() == "clear" | data.ToLower() == "delete")
                    {
                        // Uses the private clearTOTPall. As with data entries, Result stays false
                        // on this path.
                        clearTOTPall(samAccountName);
                    }
                    else
                    {

                        // Unlike data entries, the AES user secret is the hash chain, not the
                        // plain account name.
                        data = EncryptUserData(data, samAccountName, SecretFromUserAccount);

                        bool x = false;

                        if (RunAspassword.Trim() != "" & RunAsUsername.Trim() != "" & RunAsDomain.Trim() != "")
                        {
                            x = StoreTOTPForUser_AsOtherUser(samAccountName, data, RunAsUsername, RunAsDomain, RunAspassword);
                            if (x == false)
                            {
                                x = Store_TOTPForUser(samAccountName, data);
                            }
                        }
                        else
                        {
                            x = Store_TOTPForUser(samAccountName, data);
                        }



                        if (x)
                        {
                            Result = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }

            try
            {
                if (Result)
                {
                    // Prüfen ob die Daten in AD gespeichert wurden oder ob noch ein komplikationen entstanden sind
                    string Serials_READBACK = ReadTOTPForUser(samAccountName);
                    if (Serials_READBACK == null) { Serials_READBACK = ""; Result = false; }
                    if (Serials_READBACK.Trim() == "")
                    {
                        Result = false;
                    }

                    if (Result)
                    {
                        // Compares the original text with the decrypted read-back. The second
                        // attempt strips totpPREFIX case-sensitively, for input that was passed
                        // with the prefix.
                        string RawReadSerial = CleanData;
                        Result = (Serials_READBACK.Contains(RawReadSerial));
                        if (Result == false)
                        {
                            RawReadSerial = Strings.Replace(RawReadSerial, totpPREFIX, "", Compare: Constants.vbBinaryCompare);
                            Result = (Serials_READBACK.Contains(RawReadSerial));
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Result = false;
            }

            return Result;
        }

        // Löschen
        public static void clearall(string samAccountName)
        {
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName.Contains(@"\"))
                    {
                        samAccountName = samAccountName.Split('\\')[1];
                    }

                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split('@')[0];
                    }

                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry != null)
                    {
                        var attr = entry.Properties[ATTRIBUTE_NAME];

                        // Gezielt alle Einträge mit Präfix löschen
                        var values = new List<object>();
                        try
                        {
                            foreach (var val in attr)
                            {
                                if (val.ToString().StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    values.Add(val);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (values != null && values.Count > 0)
                            {
                                foreach (var val in values)
                                    attr.Remove(val);
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                    }
                    // Changes are sent to the directory only here. Removals above exist only in
                    // the local property cache until this commit succeeds.
                    entry.CommitChanges();
                    entry.Close();
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Removes serial entries whose text after PREFIX starts with SerialNumber, ignoring case.
        /// For example, "ABC" removes "ABC", "ABC_1" and also "ABCD_2". A null SerialNumber throws
        /// inside the scan, and that error is swallowed.
        /// </summary>
        public static void RemoveSerialNumber(string samAccountName, string SerialNumber)
        {
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName.Contains(@"\"))
                    {
                        samAccountName = samAccountName.Split('\\')[1];
                    }

                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split('@')[0];
                    }

                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry != null)
                    {
                        var attr = entry.Properties[ATTRIBUTE_NAME];

                        // Gezielt die passenden Einträge löschen
                        var values = new List<object>();
                        try
                        {
                            foreach (var val in attr)
                            {
                                if (val.ToString().StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    string s = val.ToString();
                                    try
                                    {
                                        // Replace is case-sensitive, while the StartsWith above
                                        // ignores case. Only values whose prefix matches PREFIX's
                                        // exact case are reduced to the bare serial for the
                                        // comparison below.
                                        s = s.Replace(PREFIX, "").Trim();
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                    if (s != "" && s.Trim().ToLower().StartsWith(SerialNumber.Trim().ToLower()))
                                    {
                                        values.Add(val);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (values != null && values.Count > 0)
                            {
                                foreach (var val in values)
                                    attr.Remove(val);
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                    }
                    entry.CommitChanges();
                    entry.Close();
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Removes every data entry, matched by a case-insensitive encPREFIX, with the same
        /// collect-then-remove pattern. It does not touch the ADCache registry value.
        /// StoreDataForUser empties that value before calling this.
        /// </summary>
        public static void clearDataall(string samAccountName)
        {
            try
            {
                if (IsDomainMember())
                {
                    if (samAccountName.Contains(@"\"))
                    {
                        samAccountName = samAccountName.Split('\\')[1];
                    }

                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split('@')[0];
                    }

                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry != null)
                    {
                        var attr = entry.Properties[ATTRIBUTE_NAME];

                        // Gezielt alle Einträge mit Präfix löschen
                        var values = new List<object>();
                        try
                        {
                            foreach (var val in attr)
                            {
                                if (val.ToString().StartsWith(encPREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    values.Add(val);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (values != null && values.Count > 0)
                            {
                                foreach (var val in values)
                                    attr.Remove(val);
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                    }
                    entry.CommitChanges();
                    entry.Close();
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Removes every TOTP entry. There is no name normalisation here, but GetUserEntry strips
        /// any domain part itself. The whole body shares one try, so any failure abandons the
        /// commit.
        /// </summary>
        private static void clearTOTPall(string samAccountName)
        {
            try
            {
                if (IsDomainMember())
                {
                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry != null)
                    {
                        var attr = entry.Properties[ATTRIBUTE_NAME];
                        var values = new List<object>();
                        foreach (var val in attr)
                        {
                            if (val.ToString().StartsWith(totpPREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                values.Add(val);
                            }
                        }
                        foreach (var val in values)
                            attr.Remove(val);
                        entry.CommitChanges();
                        entry.Close();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Runs Store_SerialForUser inside ImpersonationHelper.RunAsUser with the given
        /// credentials. Any exception, including a failed logon, becomes false, so the caller falls
        /// back to the process identity.
        /// </summary>
        private static bool StoreSerialForUser_AsOtherUser(string samAccountName, string serial, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser(runAsUser, runAsDomain, runAsPassword,
                    () => Store_SerialForUser(samAccountName, serial)
                );
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs Store_DataForUser under the given credentials. An exception becomes false, which
        /// triggers the caller's fallback write.
        /// </summary>
        private static bool StoreDataForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser(runAsUser, runAsDomain, runAsPassword,
                    () => Store_DataForUser(samAccountName, data)
                );
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Runs Store_TOTPForUser under the given credentials. An exception becomes false, which
        /// triggers the caller's fallback write.
        /// </summary>
        private static bool StoreTOTPForUser_AsOtherUser(string samAccountName, string data, string runAsUser, string runAsDomain, string runAsPassword)
        {
            try
            {
                return ImpersonationHelper.RunAsUser(runAsUser, runAsDomain, runAsPassword,
                    () => Store_TOTPForUser(samAccountName, data)
                );
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Replaces the serial entries related to one serial and adds PREFIX + serial. It removes
        /// values starting with PREFIX plus the part before the first "_", plus the "nocard" and
        /// "newuser" placeholders. For example, storing "ABC_2" over "ABC_1" and "newuser" leaves
        /// only "ABC_2". Matching is a case-insensitive prefix, so "ABC" also removes "ABCD".
        /// </summary>
        private static bool Store_SerialForUser(string samAccountName, string serial)
        {
            try
            {
                if (IsDomainMember())
                {

                    if (serial == null) { serial = ""; }

                    if (serial.Trim() != "")
                    {
                        serial = serial.Trim();
                        if (samAccountName.Contains(@"\"))
                        {
                            samAccountName = samAccountName.Split('\\')[1];
                        }

                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split('@')[0];
                        }

                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                            return false;

                        var attr = entry.Properties[ATTRIBUTE_NAME];

                        // Gezielt die passenden Einträge löschen
                        var values = new List<object>();
                        string MatcherString = serial;
                        // Cutting at the first "_" drops the action suffix. Re-storing a serial
                        // with a different action replaces the old entry instead of adding a
                        // second one.
                        if (MatcherString.Contains("_"))
                        {
                            MatcherString = MatcherString.Split('_')[0];
                        }

                        try
                        {
                            foreach (var val in attr)
                            {
                                if (val.ToString().StartsWith(PREFIX + MatcherString, StringComparison.OrdinalIgnoreCase))
                                {
                                    values.Add(val);
                                }
                                else if (val.ToString().StartsWith(PREFIX + "nocard", StringComparison.OrdinalIgnoreCase))
                                {
                                    values.Add(val);
                                }
                                else if (val.ToString().StartsWith(PREFIX + "newuser", StringComparison.OrdinalIgnoreCase))
                                {
                                    values.Add(val);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (values != null && values.Count > 0)
                            {
                                foreach (var val in values)
                                    attr.Remove(val);
                            }
                        }
                        catch (Exception ex)
                        {
                        }



                        // Seriennummer(n) hinzufügen
                        attr.Add($"{PREFIX}{serial}");
                        entry.CommitChanges();
                        entry.Close();

                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Replaces all data entries with one entry holding the already encrypted text. Emptying
        /// the registry cache here matters for the impersonated path, which reaches this method
        /// without going through StoreDataForUser's own cache clear.
        /// </summary>
        private static bool Store_DataForUser(string samAccountName, string data)
        {

            //Clean REGCache
            try
            {
                set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\ADCache\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (IsDomainMember())
                {

                    if (data == null) { data = ""; }

                    if (data.Trim() != "")
                    {
                        data = data.Trim();
                        if (samAccountName.Contains(@"\"))
                        {
                            samAccountName = samAccountName.Split('\\')[1];
                        }

                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split('@')[0];
                        }

                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                            return false;

                        var attr = entry.Properties[ATTRIBUTE_NAME];

                        // Gezielt alle Einträge mit Präfix löschen
                        var values = new List<object>();
                        try
                        {
                            foreach (var val in attr)
                            {
                                if (val.ToString().StartsWith(encPREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    values.Add(val);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (values != null && values.Count > 0)
                            {
                                foreach (var val in values)
                                    attr.Remove(val);
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // Daten hinzufügen
                        attr.Add($"{encPREFIX}{data}");
                        entry.CommitChanges();
                        entry.Close();

                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Does the same as Store_DataForUser for TOTP entries: it empties WorkerCache, removes
        /// every totpPREFIX value and adds one new value.
        /// </summary>
        private static bool Store_TOTPForUser(string samAccountName, string data)
        {

            //Clean REGCache
            try
            {
                set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\WorkerCache\" + samAccountName.ToLower().Trim(), true, false, "");
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (IsDomainMember())
                {

                    if (data == null) { data = ""; }

                    if (data.Trim() != "")
                    {
                        data = data.Trim();
                        if (samAccountName.Contains(@"\"))
                        {
                            samAccountName = samAccountName.Split('\\')[1];
                        }

                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split('@')[0];
                        }

                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                            return false;

                        var attr = entry.Properties[ATTRIBUTE_NAME];

                        // Gezielt alle Einträge mit Präfix löschen
                        var values = new List<object>();
                        try
                        {
                            foreach (var val in attr)
                            {
                                if (val.ToString().StartsWith(totpPREFIX, StringComparison.OrdinalIgnoreCase))
                                {
                                    values.Add(val);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            if (values != null && values.Count > 0)
                            {
                                foreach (var val in values)
                                    attr.Remove(val);
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        // Daten hinzufügen
                        attr.Add($"{totpPREFIX}{data}");
                        entry.CommitChanges();
                        entry.Close();

                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Searches a comma list of "serial" or "serial_action" entries for a base equal to serial,
        /// ignoring case. For example, csvList "A_1,B_2" with serial "b" returns "B" and sets
        /// actionString to "2". Entries are not trimmed, so " B_2" would not match. With no match
        /// it returns "" and sets actionString to "0".
        /// </summary>
        public static string FindBaseMatch(string csvList, string serial, ref string actionString)
        {
            var entries = csvList.Split(',');

            try
            {
                foreach (var entry in entries)
                {
                    string baseStr = entry;
                    string suffixStr = "0";
                    actionString = "0";

                    if (entry.Contains("_"))
                    {
                        var split = entry.Split('_');
                        baseStr = split[0];
                        // Only the text between the first and second "_" becomes the action:
                        // "A_1_x" gives "1".
                        suffixStr = split[1];
                    }

                    if (string.Equals(baseStr, serial, StringComparison.OrdinalIgnoreCase))
                    {
                        actionString = suffixStr;
                        return baseStr;
                    }

                }
            }
            catch (Exception ex)
            {
            }



            actionString = "0";
            return "";
        }

        /// <summary>
        /// Returns all serial entries without their prefix, joined by commas in attribute order,
        /// for example "ABC_1,DEF". It returns null when the account cannot be found, and "" when
        /// the machine is not a domain member, the name is blank, no entries exist or an error
        /// occurs.
        /// </summary>
        public static string ReadSerialForUser(string samAccountName)
        {
            try
            {
                string AllContents = "";
                if (IsDomainMember())
                {
                    if (samAccountName == null) { samAccountName = ""; };

                    if (samAccountName.Trim() != "")
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains(@"\"))
                        {
                            samAccountName = samAccountName.Split('\\')[1];
                        }

                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split('@')[0];
                        }

                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                            return null;

                        var survayedAttributes = entry.Properties[ATTRIBUTE_NAME];
                        // Alle Einträge mit Präfix finden und auslesen
                        foreach (var attr in survayedAttributes)
                        {
                            string ret_serial = attr.ToString();
                            if (ret_serial.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                // Checking for an empty accumulator avoids a leading comma. An
                                // entry that is only the prefix adds an empty item, which can
                                // yield ",DEF".
                                if (AllContents.Trim() == "")
                                {
                                    AllContents = ret_serial.Substring(PREFIX.Length);
                                }
                                else
                                {
                                    AllContents = AllContents + "," + ret_serial.Substring(PREFIX.Length);
                                }
                            }
                        }
                        entry.Close();
                    }
                }
                if (AllContents == null) { AllContents = ""; };
                return AllContents;
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        /// <summary>
        /// Collects the data entries and decrypts them. It tries all layers with the account name
        /// as secret, then the same without DPAPI-NG, then the local-system-protected registry
        /// cache. A successful directory result containing "{" and "}" is written back into that
        /// cache. It returns null when the account cannot be found.
        /// </summary>
        public static string ReadDataForUser(string samAccountName)
        {
            try
            {
                string AllContents = "";
                // Marks a result taken from the cache, so the write-back below does not re-store
                // the cached text over itself.
                bool EncryptedDataBlobWasUsed = false;
                if (IsDomainMember())
                {
                    if (samAccountName == null) { samAccountName = ""; };

                    if (samAccountName.Trim() != "")
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains(@"\"))
                        {
                            samAccountName = samAccountName.Split('\\')[1];
                        }

                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split('@')[0];
                        }

                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                            return null;

                        var survayedAttributes = entry.Properties[ATTRIBUTE_NAME];
                        // Alle Einträge mit Präfix finden und auslesen
                        foreach (var attr in survayedAttributes)
                        {
                            string ret_serial = attr.ToString();
                            if (ret_serial.StartsWith(encPREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (AllContents.Trim() == "")
                                {
                                    AllContents = ret_serial.Substring(encPREFIX.Length);
                                }
                                else
                                {
                                    // Several data entries joined by a comma cannot be
                                    // Base64-decoded. FromBase64String then throws, the catch
                                    // below yields "", and the cache fallback is tried.
                                    // Store_DataForUser keeps a single entry to avoid this.
                                    AllContents = AllContents + "," + ret_serial.Substring(encPREFIX.Length);
                                }
                            }
                        }
                        entry.Close();
                    }
                }
                if (AllContents == null) { AllContents = ""; };

                // The decrypt and cache steps run only when the directory held at least one data
                // entry. With no entry, the method returns "" without consulting the cache.
                if (AllContents != "")
                {
                    string outerEncryptedBase64 = AllContents;

                    try
                    {
                        // The secret here uses the name after domain stripping. It matches
                        // EncryptUserData's secret when the stored name was passed without a
                        // domain part.
                        AllContents = DecryptUserData(outerEncryptedBase64, samAccountName.ToLower().Trim());
                    }
                    catch (Exception ex)
                    {
                        AllContents = "";
                    }


                    try
                    {
                        if (AllContents == null) { AllContents = ""; }
                        if (AllContents == "")
                        {
                            // Retries with SkipDPAPI, treating the blob as having only the AES
                            // layers. This covers entries written while the UseDomainDPAPI flag
                            // was "0", and cases where a DPAPI-NG attempt returned unusable bytes.
                            AllContents = DecryptUserData(outerEncryptedBase64, samAccountName.ToLower().Trim(), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        AllContents = "";
                    }

                    try
                    {
                        if (AllContents == null) { AllContents = ""; }

                        // The cache is used only when the directory returned entries that this
                        // machine could not decrypt.
                        if (AllContents.Trim() == "")
                        {
                            string chacheStr = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\ADCache\" + samAccountName.ToLower().Trim(), true, false);
                            if (chacheStr != null && chacheStr.Trim()!="")
                            {
                                byte[] buff = FromBase64OrEmpty(chacheStr);
                                if (buff != null && buff.Count()>0)
                                {
                                    byte[] IntermediateBytes = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(buff);
                                    if (IntermediateBytes != null && IntermediateBytes.Count() > 0)
                                    {
                                        string strbuff = Encoding.UTF8.GetString(IntermediateBytes);
                                        // The presence of both braces is the only check that the
                                        // unprotected cache holds a usable value. Anything else
                                        // leaves the result empty.
                                        if (strbuff != null && strbuff.Contains("{") && strbuff.Contains("}"))
                                        {
                                            EncryptedDataBlobWasUsed = true;
                                            AllContents = strbuff;
                                        }
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                }

                // AD DPAPI ENC DATA -> in REG cache
                try
                {
                    // Only a value decrypted from the directory refreshes the cache, and only when
                    // it contains both braces. The cache is protected for the local system with
                    // DPAPI-NG and stored as Base64.
                    if (EncryptedDataBlobWasUsed == false)
                    {
                        if (AllContents != null && AllContents.Trim() != "")
                        {
                            if (AllContents.Contains("{") && AllContents.Contains("}"))
                            {
                                byte[] wbuff = Encoding.UTF8.GetBytes(AllContents);
                                if (wbuff != null && wbuff.Count() > 0)
                                {
                                    byte[] IntermidiaetBytes_ = DpapiNgLocalSystemOnly.ProtectForLocalSystem(wbuff);
                                    if (IntermidiaetBytes_ != null && IntermidiaetBytes_.Count() > 0)
                                    {

                                        string strbuff = ToBase64OrEmpty(IntermidiaetBytes_);
                                        if (strbuff != null && strbuff.Trim() != "")
                                        {
                                            set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\ADCache\" + samAccountName.ToLower().Trim(), true, false, strbuff);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }


                return AllContents;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the SHA-256 digest of the UTF-8 input as 64 lowercase hex characters, treating
        /// null as "". The "x2" format pads each byte to two digits, so the length is always 64.
        /// </summary>
        public static string GetSHA256Hash(string input)
        {
            if (input == null)
            {
                input = "";
            }

            byte[] bytes = Encoding.UTF8.GetBytes(input);

            SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();

            byte[] hashedBytes = sha256.ComputeHash(bytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i <= hashedBytes.Length - 1; i++)
            {
                sb.Append(hashedBytes[i].ToString("x2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the TOTP entries the same way ReadDataForUser reads data entries. The first
        /// decryption uses the three-hash secret. The fallback uses the plain lower-cased account
        /// name with SkipDPAPI, then the WorkerCache registry copy. It returns null when the
        /// account cannot be found.
        /// </summary>
        public static string ReadTOTPForUser(string samAccountName)
        {
            try
            {
                string AllContents = "";
                bool ProtectedFileDataWasUsed = false;
                if (IsDomainMember())
                {
                    if (samAccountName == null) { samAccountName = ""; };

                    if (samAccountName.Trim() != "")
                    {
                        samAccountName = samAccountName.Trim();
                        if (samAccountName.Contains(@"\"))
                        {
                            samAccountName = samAccountName.Split('\\')[1];
                        }

                        if (samAccountName.Contains("@"))
                        {
                            samAccountName = samAccountName.Split('@')[0];
                        }

                        DirectoryEntry entry = GetUserEntry(samAccountName);
                        if (entry == null)
                            return null;

                        var survayedAttributes = entry.Properties[ATTRIBUTE_NAME];
                        // Alle Einträge mit Präfix finden und auslesen
                        foreach (var attr in survayedAttributes)
                        {
                            string ret_serial = attr.ToString();
                            if (ret_serial.StartsWith(totpPREFIX, StringComparison.OrdinalIgnoreCase))
                            {
                                if (AllContents.Trim() == "")
                                {
                                    AllContents = ret_serial.Substring(totpPREFIX.Length);
                                }
                                else
                                {
                                    AllContents = AllContents + "," + ret_serial.Substring(totpPREFIX.Length);
                                }
                            }
                        }
                        entry.Close();
                    }
                }
                if (AllContents == null) { AllContents = ""; };

                if (AllContents != "")
                {

                    string outerEncryptedBase64 = AllContents;

                    string SecretFromUserAccount = "";

                    try
                    {
                        // This rebuilds the chain from StoreTOTPForUser, over the name after
                        // domain stripping and trimming.
                        SecretFromUserAccount = GetSHA256Hash(samAccountName.ToLower().Trim() + "SALT_PLACEHOLDER_1");
                        SecretFromUserAccount = GetSHA256Hash(SecretFromUserAccount + "SALT_PLACEHOLDER_2");
                        SecretFromUserAccount = GetSHA256Hash(SecretFromUserAccount + "SALT_PLACEHOLDER_3");

                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        AllContents = DecryptUserData(outerEncryptedBase64, SecretFromUserAccount);
                    }
                    catch (Exception ex)
                    {
                        AllContents = "";
                    }


                    try
                    {
                        if (AllContents == null) { AllContents = ""; }
                        if (AllContents == "")
                        {
                            // The fallback secret is the account name, not the hash chain. It
                            // matches only blobs encrypted with that name as user secret and
                            // without the DPAPI-NG layer.
                            AllContents = DecryptUserData(outerEncryptedBase64, samAccountName.ToLower().Trim(), true);
                        }
                    }
                    catch (Exception ex)
                    {
                        AllContents = "";
                    }

                    try
                    {
                        if (AllContents == null) { AllContents = ""; }

                        if (AllContents.Trim() == "")
                        {
                            string chacheStr = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\WorkerCache\" + samAccountName.ToLower().Trim(), true, false);
                            if (chacheStr != null && chacheStr.Trim() != "")
                            {
                                byte[] buff = FromBase64OrEmpty(chacheStr);
                                if (buff != null && buff.Count() > 0)
                                {
                                    byte[] IntermediateBytes = DpapiNgLocalSystemOnly.UnprotectForLocalSystem(buff);
                                    if (IntermediateBytes != null && IntermediateBytes.Count() > 0)
                                    {
                                        string strbuff = Encoding.UTF8.GetString(IntermediateBytes);
                                        if (strbuff != null && strbuff.Contains("{") && strbuff.Contains("}"))
                                        {
                                            ProtectedFileDataWasUsed = true;
                                            AllContents = strbuff;
                                        }
                                    }
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                }

                // AD DPAPI ENC DATA -> in REG cache
                try
                {
                    // Only a directory-derived value with both braces is cached. A value read from
                    // the WorkerCache is not written back.
                    if (ProtectedFileDataWasUsed == false)
                    {
                        if (AllContents != null && AllContents.Trim() != "")
                        {
                            if (AllContents.Contains("{") && AllContents.Contains("}"))
                            {
                                byte[] wbuff = Encoding.UTF8.GetBytes(AllContents);
                                if (wbuff != null && wbuff.Count() > 0)
                                {
                                    byte[] IntermidiaetBytes_ = DpapiNgLocalSystemOnly.ProtectForLocalSystem(wbuff);
                                    if (IntermidiaetBytes_ != null && IntermidiaetBytes_.Count() > 0)
                                    {

                                        string strbuff = ToBase64OrEmpty(IntermidiaetBytes_);
                                        if (strbuff != null && strbuff.Trim() != "")
                                        {
                                            set_RegistryRW_STR(@"HKLM\Software\MiteTia\Cache\WorkerCache\" + samAccountName.ToLower().Trim(), true, false, strbuff);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }


                return AllContents;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Returns true when any serial entry equals PREFIX plus the base of serial, or starts with
        /// PREFIX plus base plus "_", ignoring case. For example, "ABC_2" has base "ABC", which
        /// matches "ABC" and "ABC_1" but not "ABCD". Errors, a blank serial or name, and
        /// non-membership all return false.
        /// </summary>
        public static bool HasUserThisSerial(string samAccountName, string serial)
        {
            try
            {
                bool ret = false;
                if (IsDomainMember())
                {
                    if (serial == null) { serial = ""; };
                    serial = serial.Trim();

                    if (serial != "")
                    {
                        if (samAccountName == null) { samAccountName = ""; };

                        if (samAccountName.Trim() != "")
                        {
                            samAccountName = samAccountName.Trim();
                            if (samAccountName.Contains(@"\"))
                            {
                                samAccountName = samAccountName.Split('\\')[1];
                            }

                            if (samAccountName.Contains("@"))
                            {
                                samAccountName = samAccountName.Split('@')[0];
                            }

                            DirectoryEntry entry = GetUserEntry(samAccountName);
                            if (entry == null)
                                return false;

                            var survayedAttributes = entry.Properties[ATTRIBUTE_NAME];
                            // Alle Einträge mit Präfix finden und auslesen
                            foreach (var attr in survayedAttributes)
                            {
                                string ret_serial = attr.ToString();
                                string MatcherString = serial;
                                if (MatcherString.Contains("_"))
                                {
                                    MatcherString = MatcherString.Split('_')[0];
                                }
                                // Requiring an exact match or a following "_" keeps a serial from
                                // matching longer serials that merely begin with it. The directory
                                // searches further down use a plain prefix match.
                                if (ret_serial.Equals(PREFIX + MatcherString, StringComparison.OrdinalIgnoreCase) || ret_serial.StartsWith(PREFIX + MatcherString + "_", StringComparison.OrdinalIgnoreCase))
                                {
                                    ret = true;
                                    break;
                                }
                                if (ret)
                                {
                                    break;
                                }
                            }
                            entry.Close();
                        }
                    }
                }
                return ret;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns only the last serial entry in attribute order, split at "_" into serial and
        /// action. For example, a last entry "ABC_2" returns "ABC" with ActionString "2".
        /// ActionString becomes "0" when there is no suffix. It is not changed when the account is
        /// missing (null is returned) or when an exception occurs ("" is returned).
        /// </summary>
        public static string ReadSerialForUserWithoutAction(string samAccountName, ref string ActionString)
        {
            try
            {
                string AllContents = "";
                if (IsDomainMember())
                {
                    if (samAccountName.Contains(@"\"))
                    {
                        samAccountName = samAccountName.Split('\\')[1];
                    }

                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split('@')[0];
                    }

                    DirectoryEntry entry = GetUserEntry(samAccountName);
                    if (entry == null)
                        return null;

                    var survayedAttributes = entry.Properties[ATTRIBUTE_NAME];
                    // Alle Einträge mit Präfix finden und auslesen
                    foreach (var attr in survayedAttributes)
                    {
                        string ret_serial = attr.ToString();
                        if (ret_serial.StartsWith(PREFIX, StringComparison.OrdinalIgnoreCase))
                        {
                            // Each matching entry overwrites the previous one, so the last entry
                            // wins and earlier serials are ignored.
                            AllContents = ret_serial.Substring(PREFIX.Length);
                        }
                    }
                    entry.Close();
                }
                ActionString = "0";
                if (AllContents == null) { AllContents = ""; };

                if (AllContents.Contains("_"))
                {
                    ActionString = AllContents.Split('_')[1];
                    AllContents = AllContents.Split('_')[0];
                }

                return AllContents;
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Escapes the characters that LDAP search filters treat specially, following the LDAP
        /// filter syntax: backslash, "*", "(", ")" and NUL become a backslash and two hex digits.
        /// For example, "a*b" becomes "a\2ab". Every other character, including non-ASCII, is
        /// passed through unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null) { return ""; }

            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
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

        /// <summary>
        /// Searches the whole default naming context for user objects holding a serial entry that
        /// starts with PREFIX plus the serial. It returns their sAMAccountNames. Non-membership or
        /// an error returns the names collected so far, which may be an empty list.
        /// </summary>
        public static List<string> FindUsersBySerial(string serial)
        {
            var result = new List<string>();
            try
            {
                if (IsDomainMember())
                {

                    // RootDSE → DefaultNamingContext ermitteln
                    var rootDSE = new DirectoryEntry("LDAP://RootDSE");
                    string defaultNamingContext =
                        rootDSE.Properties["defaultNamingContext"][0].ToString();

                    // Domäne
                    var domain = new DirectoryEntry("LDAP://" + defaultNamingContext);

                    // Suche
                    var searcher = new DirectorySearcher(domain);
                    // Only the serial is escaped, and the "*" is appended after escaping, so it
                    // stays a wildcard. "ABC" therefore also finds users holding "ABC_1" or
                    // "ABCD".
                    searcher.Filter = $"(&(objectClass=user)({ATTRIBUTE_NAME}={PREFIX}{EscapeLdapFilterValue(serial)}*))";
                    searcher.PropertiesToLoad.Add("sAMAccountName");

                    // Ergebnisse sammeln
                    foreach (SearchResult res in searcher.FindAll())
                    {
                        if (res.Properties.Contains("sAMAccountName"))
                        {
                            result.Add(res.Properties["sAMAccountName"][0].ToString());
                        }
                    }
                }

            }
            catch (Exception ex)
            {
            }
            return result; // leere Liste falls kein Match
        }

        /// <summary>
        /// Reports whether the per-user CardToken registry key holds both a non-blank serial and a
        /// non-blank Action value. The key is named "user@domain" with the domain taken from the
        /// process environment, not from User. For example, "DOM\bob" with process domain "CORP"
        /// reads "bob@CORP".
        /// </summary>
        public static bool DidAction(string User)
        {
            bool result = false;
            string FMUser = "";
            string sUser = User;
            string UserDomain = "";
            string SerialRegv = "";
            string actionRegv = "";

            if (User == null) { User = ""; };
            try
            {
                UserDomain = Environment.UserDomainName;
            }
            catch (Exception ex)
            {
            }


            try
            {
                if (User.Contains(@"\"))
                {
                    User = User.Split('\\')[1];
                }

                if (User.Contains("@"))
                {
                    User = User.Split('@')[0];
                }

                sUser = User;

                // An empty or "." domain name means the key is just the bare user name, which
                // matches how DoAction writes it.
                if (UserDomain.Trim() == "" | UserDomain.Trim() == ".")
                {
                    FMUser = sUser;
                }
                else
                {
                    FMUser = sUser + "@" + UserDomain;
                }


                try
                {
                    SerialRegv = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FMUser + @"\serial", true, false);
                    if (SerialRegv == null) { SerialRegv = ""; }
                    if (SerialRegv.Trim() != "")
                    {
                        actionRegv = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FMUser + @"\Action", true, false);
                        if (actionRegv == null) { actionRegv = ""; }
                        if (actionRegv.Trim() != "")
                        {
                            result = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                }

            }
            catch (Exception ex)
            {
            }
            return result;
        }
        /// <summary>
        /// Records a serial, an effective action and a timestamp under the user's CardToken
        /// registry key, then passes the key name to cleaner.CleanAllExceptNFC. The effective
        /// action is the highest of the two registry logoff values and the given action. For
        /// example, registry values "1" and "0" with action "2" give "2". Non-numeric values count
        /// as 0.
        /// </summary>
        public static void DoAction(string User, string Serial, string action)
        {
            if (action == null) { action = "0"; }
            if (action.Trim() == "") { action = "0"; }

            if (User == null) { User = ""; };

            try
            {
                if (User.Contains(@"\"))
                {
                    User = User.Split('\\')[1];
                }

                if (User.Contains("@"))
                {
                    User = User.Split('@')[0];
                }
            }
            catch (Exception ex)
            {
            }



            string LogoffAction1 = "";
            string LogoffAction2 = "";

            try
            {
                LogoffAction1 = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\LogoffAction", true, false);
                if (LogoffAction1 == null) { LogoffAction1 = "0"; }
            }
            catch (Exception ex)
            {
                LogoffAction1 = "0";
            }
            try
            {
                LogoffAction2 = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\LogoffAction", true, false);
                if (LogoffAction2 == null) { LogoffAction2 = "0"; }
            }
            catch (Exception ex)
            {
                LogoffAction2 = "0";
            }

            try
            {
                // The passed action can only raise the level set in the registry, never lower it.
                action = GetHighestNumericString(LogoffAction1, LogoffAction2, action);
                if (action == null) { action = "0"; }
            }
            catch (Exception ex)
            {
                action = "0";
            }




            // && binds tighter than |, so this reads as (action != "" && action == "0") | action
            // == "1" | action == "2". Since the line above never returns "", the registry is
            // written only for 0, 1 or 2. A computed "3" skips the whole block.
            if (action != "" && action == "0" | action == "1" | action == "2")
            {
                try
                {
                    string FMUser = "";
                    string sUser = User;
                    string UserDomain = Environment.UserDomainName;
                    // The current time is converted by PlainHelper.Get_Seconds and stored as its
                    // decimal string in the ts value.
                    ulong tms = PlainHelper.Get_Seconds(Microsoft.VisualBasic.DateAndTime.Now);
                    string sTms = tms.ToString();

                    if (UserDomain.Trim() == "" | UserDomain.Trim() == ".")
                    {
                        FMUser = sUser;
                    }
                    else
                    {
                        FMUser = sUser + "@" + UserDomain;
                    }



                    // The three values are written in this order. A null Serial throws before any
                    // write, and the catch leaves the key unchanged.
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FMUser + @"\serial", true, false, Serial.Trim());
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FMUser + @"\Action", true, false, action);
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FMUser + @"\ts", true, false, sTms);



                    try
                    {
                        // FMUser is passed by reference, and nothing after this call reads it.
                        // Exceptions from the cleaner do not undo the registry writes above.
                        cleaner.CleanAllExceptNFC(ref FMUser);
                    }
                    catch (Exception ex)
                    {
                    }

                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Returns the largest of three integers as a string. Text that does not parse counts as 0,
        /// and a negative parsed value is kept. For example, ("-1", "x", "1") returns "1", and
        /// ("5", "0", "0") returns "5".
        /// </summary>
        private static string GetHighestNumericString(string a1, string a2, string action)
        {
            int val1 = int.TryParse(a1, out int _) ? Convert.ToInt32(a1) : 0;
            int val2 = int.TryParse(a2, out int _) ? Convert.ToInt32(a2) : 0;
            int val3 = int.TryParse(action, out int _) ? Convert.ToInt32(action) : 0;
            return Math.Max(val1, Math.Max(val2, val3)).ToString();
        }

        /// <summary>
        /// Uses the same prefix-wildcard filter as FindUsersBySerial but returns a name only when
        /// exactly one user matches. For example, "ABC" with one user holding "ABC_1" and another
        /// holding "ABCD" returns "". Non-membership and errors also return "".
        /// </summary>
        public static string FindUniqueUser(string serialNumber)
        {
            try
            {
                string match = "";
                if (IsDomainMember())
                {
                    // RootDSE → DefaultNamingContext ermitteln
                    var rootDSE = new DirectoryEntry("LDAP://RootDSE");
                    string defaultNamingContext =
                        rootDSE.Properties["defaultNamingContext"][0].ToString();

                    // Domäne
                    var domain = new DirectoryEntry("LDAP://" + defaultNamingContext);

                    // Suche
                    var searcher = new DirectorySearcher(domain)
                    {
                        Filter = $"(&(objectClass=user)({ATTRIBUTE_NAME}={PREFIX}{EscapeLdapFilterValue(serialNumber)}*))",
                        PropertiesToLoad = { "sAMAccountName" }
                    };

                    // Ergebnisse holen
                    SearchResultCollection results = searcher.FindAll();

                    // Nur, wenn genau ein Treffer vorhanden ist
                    if (results.Count == 1)
                    {
                        SearchResult res = results[0];
                        if (res.Properties.Contains("sAMAccountName"))
                        {
                            match = res.Properties["sAMAccountName"][0].ToString();
                        }
                    }
                }
                return match; // leerer String falls kein Match
            }
            catch (Exception ex)
            {
                return "";
            }
        }

        /// <summary>
        /// Resolves a sAMAccountName to its user object by subtree search from the default naming
        /// context. It then binds a new entry by distinguished name. It returns null when the
        /// machine is not a member, nothing matches or any step throws. The caller owns the
        /// returned entry and closes it.
        /// </summary>
        private static DirectoryEntry GetUserEntry(string samAccountName)
        {
            try
            {

                DirectoryEntry entry = null;
                if (IsDomainMember())
                {

                    if (samAccountName.Contains(@"\"))
                    {
                        samAccountName = samAccountName.Split('\\')[1];
                    }

                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split('@')[0];
                    }

                    // RootDSE → DefaultNamingContext ermitteln
                    var rootDSE = new DirectoryEntry("LDAP://RootDSE");
                    // Reading RootDSE finds the naming context of the domain the current
                    // credentials reach, so no domain name is hard-coded.
                    string defaultNamingContext =
                        rootDSE.Properties["defaultNamingContext"][0].ToString();

                    // Domäne
                    var domain = new DirectoryEntry("LDAP://" + defaultNamingContext);

                    // Suche
                    var searcher = new DirectorySearcher(domain)
                    {
                        Filter = $"(sAMAccountName={EscapeLdapFilterValue(samAccountName)})",
                        SearchScope = System.DirectoryServices.SearchScope.Subtree,
                        PropertiesToLoad = { "distinguishedName" }
                    };

                    var result = searcher.FindOne();
                    if (result != null)
                    {
                        string userDn = result.Properties["distinguishedName"][0].ToString();
                        // Binding by DN returns an entry whose Properties can be changed and
                        // committed. The search result itself supports only reading.
                        entry = new DirectoryEntry($"LDAP://{userDn}");
                    }

                }
                return entry;
            }
            catch (Exception ex)
            {
                return null;
            }
        }
        /// <summary>
        /// Performs the same lookup as GetUserEntry without the IsDomainMember gate. It trims the
        /// name and returns null for a blank name, no match or any exception.
        /// </summary>
        public static DirectoryEntry ReadUserEntry(string samAccountName)
        {
            try
            {
                if (samAccountName == null) { samAccountName = ""; };

                samAccountName = samAccountName.Trim();
                if (samAccountName != "")
                {

                    if (samAccountName.Contains(@"\"))
                    {
                        samAccountName = samAccountName.Split('\\')[1];
                    }

                    if (samAccountName.Contains("@"))
                    {
                        samAccountName = samAccountName.Split('@')[0];
                    }

                    // RootDSE → DefaultNamingContext ermitteln
                    var rootDSE = new DirectoryEntry("LDAP://RootDSE");
                    string defaultNamingContext =
                        rootDSE.Properties["defaultNamingContext"][0].ToString();

                    // Domäne
                    var domain = new DirectoryEntry("LDAP://" + defaultNamingContext);

                    // Suche
                    var searcher = new DirectorySearcher(domain)
                    {
                        Filter = $"(sAMAccountName={EscapeLdapFilterValue(samAccountName)})",
                        SearchScope = System.DirectoryServices.SearchScope.Subtree,
                        PropertiesToLoad = { "distinguishedName" }
                    };

                    var result = searcher.FindOne();
                    if (result != null)
                    {
                        string userDn = result.Properties["distinguishedName"][0].ToString();
                        return new DirectoryEntry($"LDAP://{userDn}");
                    }


                }
            }
            catch (Exception ex)
            {
                return null;
            }

            return null;
        }

        /// <summary>
        /// Probes write access by adding PREFIX + "TEST_PERMISSION" to the attribute, committing,
        /// removing it and committing again. It defaults to the process user when no name is given.
        /// It returns false on any exception. If the first commit succeeds and the second fails,
        /// the test value stays in the attribute.
        /// </summary>
        public static bool CanWriteUserAttribute(string testSamAccountName = "")
        {
            try
            {
                if (testSamAccountName == null) { testSamAccountName = ""; };

                testSamAccountName = testSamAccountName.Trim();
                if (testSamAccountName == "") { testSamAccountName = Environment.UserName; };


                if (testSamAccountName.Contains(@"\"))
                {
                    testSamAccountName = testSamAccountName.Split('\\')[1];
                }

                if (testSamAccountName.Contains("@"))
                {
                    testSamAccountName = testSamAccountName.Split('@')[0];
                }

                // AD-Suche
                DirectoryEntry entry = ReadUserEntry(testSamAccountName);
                if (entry == null)
                    return false;

                var originalValues = entry.Properties[ATTRIBUTE_NAME];
                var saveit = new List<string>();
                foreach (var val in originalValues)
                {
                    var v = val;
                    saveit.Add(v.ToString());
                }

                // Test-Eintrag schreiben
                originalValues.Add($"{PREFIX}TEST_PERMISSION");
                // The directory checks permission here. Without this commit the add would only
                // change the local property cache and prove nothing.
                entry.CommitChanges();

                // Testwert wieder löschen
                originalValues.Remove($"{PREFIX}TEST_PERMISSION");
                // The second commit removes the test value again, so on success the attribute ends
                // in its prior state.
                entry.CommitChanges();

                entry.Close();

                // Falls keine Exception → Schreiben erfolgreich
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
    }
}
