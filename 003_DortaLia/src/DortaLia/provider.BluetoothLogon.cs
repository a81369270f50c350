/*
 * Checks a logon by finding a per-user token file in a configured folder, decrypting it into a
 * JSON map of strings, and calling DoConnect with the device address it holds. On success the
 * caller's ref arguments are rewritten: the username comes from the token, and the password is
 * filled in if it was blank. Unless told not to, the device details are then written under an HKLM
 * key named after the user. The other members check that a built path stays directly inside a
 * folder, load and show a Form type from an assembly path, and match cached card serials against
 * decrypted files in a 2FA folder to produce a domain\alias account. Before reading local files,
 * both lookups first try to copy files from a remote data folder into the local one. Almost every
 * failure is logged or swallowed, so callers see a false flag or return value rather than an
 * exception.
 */
using NorriZo;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using static DortaLia.PlainHelper;
using cleaner = MiroFensario.cleaner;
using MiteTia_totp = MiroFensario.MiteTia_totp;

namespace DortaLia
{
    internal partial class provider : provider._provider, iprovider, ISerializable
    {
        /// <summary>
        /// Results come back only through the ref parameters. Validated is true only when a
        /// DoConnect call succeeds. Username and UserPass may be replaced, and BlueAction receives
        /// the token's action code of "0", "1" or "2". NeverDoAction set to true skips the registry
        /// writes and the cleaner call. The attributes let the catch blocks on .NET Framework also
        /// receive corrupted-state exceptions such as access violations, so even those end up as a
        /// log line.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void Validate_Bluetooth(ref string Username, ref string UserPass, ref string PIN, ref bool Validated, [Optional, DefaultParameterValue(false)] ref bool NeverDoAction, [Optional, DefaultParameterValue("0")] ref string BlueAction)
        {
            try
            {
                ZenraRen.BT browser;
                // Reset first, so that every early exit, log-only branch or caught exception
                // leaves the caller with false. Only the two successful DoConnect branches below
                // set it to true.
                Validated = false;

                if (Username is not null)
                {
                    // Operators.CompareString with false does a binary, case-sensitive compare and
                    // treats null as equal to "". Null and empty usernames therefore both end in
                    // the "No Username" log.
                    if (Operators.CompareString(Username, "", false) != 0)
                    {
                        // Normalised here because UserPass.Trim() and PIN.Trim() are called later
                        // without further null checks.
                        if (UserPass is null) UserPass = "";
                        if (PIN is null) PIN = "";

                        // -----------------------------------------
                        var btFolder = GetBluetoothFolder();
                        if (btFolder is not null)
                        {
                            if (Directory.Exists(btFolder))
                            {
                                var User = Username;
                                var UserDomain = "";
                                // DefaultPin is a working copy used only to build the key for the
                                // stored password. The caller's own PIN is still what gets passed
                                // to PairDevice.
                                var DefaultPin = PIN;


                                // setting ussage folders
                                var NowMiteTiaDataFolder = MiteTiaDataFolder;
                                // A configured folder without a backslash is treated as unset. An
                                // exception while reading the property also leaves it as "".
                                try
                                {
                                    NowMiteTiaDataFolder = MiteTiaDataFolder;
                                    if (NowMiteTiaDataFolder.Contains("\\") == false) NowMiteTiaDataFolder = "";
                                }
                                catch (Exception ex) { NowMiteTiaDataFolder = ""; }

                                var NowRemoteMiteTiaFolder = "";
                                try
                                {
                                    // The same rule applies to the remote folder: no backslash, or
                                    // an exception, means "" and no copy is attempted.
                                    NowRemoteMiteTiaFolder = RemoteMiteTiaDataFolder;
                                    if (NowRemoteMiteTiaFolder.Contains("\\") == false) NowRemoteMiteTiaFolder = "";
                                }
                                catch (Exception ex) { NowRemoteMiteTiaFolder = ""; }
                                try
                                {

                                    // A trailing backslash is added before the folder is handed
                                    // over. Copy errors are ignored, so an unreachable remote
                                    // folder never stops the lookup of local files.
                                    if (NowRemoteMiteTiaFolder is not null && NowRemoteMiteTiaFolder.Contains("\\"))
                                    {
                                        if (NowRemoteMiteTiaFolder.EndsWith("\\") == false) NowRemoteMiteTiaFolder += "\\";
                                        try
                                        {
                                            // Passes the subfolder name, the *.b64 pattern, the
                                            // local data folder and the remote folder. Whatever
                                            // lands locally becomes visible to the file lookups
                                            // that follow.
                                            CopyRemoteFiles(@"ZenraRen", "*.b64", NowMiteTiaDataFolder, NowRemoteMiteTiaFolder); // try copying from DC Server then we have it local
                                        }
                                        catch (Exception ex) { }

                                    }

                                }
                                catch (Exception ex) { }

                                // user domain
                                MiteTiaHelper.WriteLog("Bluetooth Folder is: " + btFolder);

                                if (Username.Contains("\\"))
                                {
                                    User = Username.Split('\\')[1];
                                    UserDomain = Username.Split('\\')[0];
                                }
                                if (User.Contains("@"))
                                {
                                    UserDomain = User.Split('@')[1];
                                    User = User.Split('@')[0];
                                }

                                // A domain of "." means this computer, so it is swapped for the
                                // machine name before any file name is built from it.
                                if (Operators.CompareString(UserDomain, ".", false) == 0)
                                    UserDomain = Environment.MachineName;
                                if (UserDomain is null) UserDomain = "";

                                // File names are appended directly to the folder string, so it has
                                // to end in a separator.
                                if (btFolder.EndsWith("\\") == false) btFolder += "\\";

                                var BtSerDevicePath = "";
                                // file name username@domain.b64
                                if (Operators.CompareString(UserDomain, "", false) != 0)
                                {
                                    BtSerDevicePath = btFolder + User.Trim() + "@" + UserDomain.Trim() + ".b64";
                                    if (IsFileInFolder(btFolder, BtSerDevicePath) == false || File.Exists(BtSerDevicePath) == false)
                                    {
                                        BtSerDevicePath = btFolder + User.Trim() + ".b64";
                                        if (IsFileInFolder(btFolder, BtSerDevicePath) == false || File.Exists(BtSerDevicePath) == false)
                                        {
                                            BtSerDevicePath = "";
                                        }
                                    }
                                }
                                else
                                {
                                    BtSerDevicePath = btFolder + User.Trim() + ".b64";
                                    if (IsFileInFolder(btFolder, BtSerDevicePath) == false || File.Exists(BtSerDevicePath) == false)
                                    {
                                        BtSerDevicePath = btFolder + User.Trim() + "@" + Environment.MachineName.Trim() + ".b64";
                                        if (IsFileInFolder(btFolder, BtSerDevicePath) == false || File.Exists(BtSerDevicePath) == false)
                                        {
                                            BtSerDevicePath = "";
                                        }
                                        else
                                        {
                                            UserDomain = Environment.MachineName;
                                        }
                                    }
                                }
                                if (Operators.CompareString(BtSerDevicePath, "", false) == 0)
                                {
                                    // search for files
                                    var files = new DirectoryInfo(btFolder).GetFiles("*.b64");
                                    if (files is not null && files.Count() > 0)
                                    {
                                        foreach (var file in files)
                                        {
                                            // Replace removes every ".b64" in the name, not only
                                            // the extension. Split('@')[1] keeps only the text
                                            // between the first and second '@'.
                                            var shortname = file.Name.Replace(".b64", "");
                                            var shortuser = shortname;
                                            var shortdomain = "";
                                            if (shortname.Contains("@"))
                                            {
                                                shortuser = shortname.Split('@')[0];
                                                shortdomain = shortname.Split('@')[1];
                                            }
                                            else
                                            {
                                                shortdomain = Environment.MachineName.Trim();
                                            }

                                            if (Operators.CompareString(shortuser, User, false) == 0)
                                            {
                                                BtSerDevicePath = file.FullName;
                                                UserDomain = shortdomain;
                                                break;
                                            }

                                        }
                                    }

                                }

                                // check file exists and do decryption
                                if (Operators.CompareString(BtSerDevicePath, "", false) != 0)
                                {
                                    // Checked again because the fallback scan sets the path
                                    // without any existence or containment test.
                                    if (File.Exists(BtSerDevicePath))
                                    {
                                        MiteTiaHelper.WriteLog("using Token: " + BtSerDevicePath);
                                        // The whole file is one encrypted string. An empty file is
                                        // logged and ends the attempt.
                                        var TokenStuff = File.ReadAllText(BtSerDevicePath);
                                        if (TokenStuff is not null)
                                        {
                                            if (Operators.CompareString(TokenStuff, "", false) != 0)
                                            {
                                                var DecryptedTokenData = "";

                                                var key = "<TOKEN_KEY>";
                                                // The token's passphrase is the key string written
                                                // twice. The same key also forms the tail of the key
                                                // for the stored password below, so changing it
                                                // affects both decryptions.
                                                DecryptedTokenData = PlainHelper.AES_Decrypt(TokenStuff, key + key);
                                                if (DecryptedTokenData is not null)
                                                {
                                                    if (Operators.CompareString(DecryptedTokenData, "", false) != 0)
                                                    {
                                                        // The decrypted text must be a flat JSON object of
                                                        // string values. The keys read here are
                                                        // deviceaddress, user, domain, encpass, devicename,
                                                        // service and action. Any other keys are ignored.
                                                        var tokarray = JsonConvert.DeserializeObject<Dictionary<string, string>>(DecryptedTokenData);
                                                        if (tokarray is not null && tokarray.Count > 0)
                                                        {
                                                            var btuser = "";
                                                            var btdomain = "";
                                                            var btaddr = "";
                                                            var btname = "";
                                                            var btservice = "";
                                                            var btaction = "";
                                                            var btencpass = "";
                                                            var btpass = "";
                                                            // The device address is the one required field. If
                                                            // it is missing, null or empty, nothing else is read
                                                            // and the attempt ends with "Could not find BT
                                                            // Address".
                                                            try { if (tokarray.ContainsKey("deviceaddress")) btaddr = tokarray["deviceaddress"]; if (btaddr is null) btaddr = ""; }
                                                            catch (Exception ex) { btaddr = ""; }
                                                            if (Operators.CompareString(btaddr, "", false) != 0)
                                                            {
                                                                try { if (tokarray.ContainsKey("user")) btuser = tokarray["user"]; if (btuser is null) btuser = ""; }
                                                                catch (Exception ex) { btuser = ""; }

                                                                try { if (tokarray.ContainsKey("domain")) btdomain = tokarray["domain"]; if (btdomain is null) btdomain = ""; }
                                                                catch (Exception ex) { btdomain = ""; }

                                                                // A missing or "." domain in the token means the
                                                                // local machine.
                                                                if (Operators.CompareString(btdomain, "", false) == 0 || Operators.CompareString(btdomain, ".", false) == 0)
                                                                {
                                                                    btdomain = Environment.MachineName.Trim();
                                                                }
                                                                // When the token domain matches the resolved
                                                                // UserDomain ignoring case, the UserDomain spelling
                                                                // is kept. For example, token "corp" and typed
                                                                // "CORP" give "CORP" in the rewritten username.
                                                                if (Operators.CompareString(btdomain, "", false) != 0 && Operators.CompareString(btdomain.ToLower(), UserDomain.ToLower(), false) == 0)
                                                                {
                                                                    btdomain = UserDomain;
                                                                }

                                                                // the rest of these are no big deal if they fail. we will default to null or empty
                                                                try
                                                                {
                                                                    // The password key is the PIN, then the trimmed,
                                                                    // lower-cased address, then the key string. For
                                                                    // example, PIN "1234" and address "AA:BB" give
                                                                    // "1234aa:bb" followed by the key. A blank PIN is
                                                                    // replaced by DefaultSerialPIN(). If that throws or
                                                                    // returns null or "", "0000" is used. Any failure
                                                                    // leaves btpass as "".
                                                                    if (tokarray.ContainsKey("encpass"))
                                                                    {
                                                                        btencpass = tokarray["encpass"];
                                                                        if (btencpass is null) btencpass = "";
                                                                        if (Operators.CompareString(btencpass, "", false) != 0)
                                                                        {
                                                                            if (DefaultPin is null) DefaultPin = "";
                                                                            try
                                                                            {
                                                                                if (Operators.CompareString(DefaultPin, "", false) == 0)
                                                                                {
                                                                                    DefaultPin = DefaultSerialPIN();
                                                                                }
                                                                            }
                                                                            catch (Exception ex) { DefaultPin = "0000"; }
                                                                            // After this line DefaultPin is never empty, so the
                                                                            // following test always passes.
                                                                            if (Operators.CompareString(DefaultPin, "", false) == 0) DefaultPin = "0000";
                                                                            if (Operators.CompareString(DefaultPin, "", false) != 0)
                                                                                btpass = PlainHelper.AES_Decrypt(btencpass, DefaultPin + btaddr.Trim().ToLower() + key);
                                                                            if (btpass is null) btpass = "";
                                                                        }

                                                                    }
                                                                }
                                                                catch (Exception ex) { btencpass = ""; btpass = ""; }

                                                                try { if (tokarray.ContainsKey("devicename")) btname = tokarray["devicename"]; if (btname is null) btname = ""; }
                                                                catch (Exception ex) { btname = ""; }

                                                                try { if (tokarray.ContainsKey("service")) btservice = tokarray["service"]; if (btservice is null) btservice = ""; }
                                                                catch (Exception ex) { btservice = ""; }


                                                                // Any action value other than exactly "0", "1" or
                                                                // "2" falls back to "0". That includes a missing
                                                                // key, which leaves "" here.
                                                                try { if (tokarray.ContainsKey("action")) btaction = tokarray["action"]; if (btaction is null) btaction = "0"; }
                                                                catch (Exception ex) { btaction = "0"; }
                                                                if (Operators.CompareString(btaction, "0", false) != 0 && Operators.CompareString(btaction, "1", false) != 0 && Operators.CompareString(btaction, "2", false) != 0)
                                                                {
                                                                    btaction = "0";
                                                                }

                                                                try
                                                                {
                                                                    browser = new ZenraRen.BT();
                                                                    if (browser is not null)
                                                                    {
                                                                        try
                                                                        {
                                                                            // btservice is passed by ref, so whatever value the
                                                                            // call leaves in it is the one written to the
                                                                            // registry below.
                                                                            if (browser.DoConnect(btaddr, ref btservice))
                                                                            {
                                                                                Validated = true;
                                                                                BlueAction = btaction;
                                                                                Username = btdomain + @"\" + btuser;
                                                                                if (btpass is not null && Operators.CompareString(btpass, "", false) != 0
                                                                                    && Operators.CompareString(UserPass.Trim(), "", false) == 0)
                                                                                    UserPass = btpass;
                                                                            }
                                                                            else
                                                                            {
                                                                                // try pairing and connecting
                                                                                try
                                                                                {
                                                                                    // The connect is retried exactly once, after pairing
                                                                                    // with the caller's original PIN, or with "" when
                                                                                    // that PIN is blank. DefaultPin is not used here.
                                                                                    if (Operators.CompareString(PIN.Trim(), "", false) != 0)
                                                                                    {
                                                                                        browser.PairDevice(btaddr, PIN);
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        browser.PairDevice(btaddr, "");
                                                                                    }

                                                                                    if (browser.DoConnect(btaddr, ref btservice))
                                                                                    {
                                                                                        Validated = true;
                                                                                        BlueAction = btaction;
                                                                                        Username = btdomain + @"\" + btuser;
                                                                                        if (btpass is not null && Operators.CompareString(btpass, "", false) != 0
                                                                                            && Operators.CompareString(UserPass.Trim(), "", false) == 0)
                                                                                            UserPass = btpass;
                                                                                    }
                                                                                    else
                                                                                    {
                                                                                        // Reaching this line leaves Validated false. An
                                                                                        // exception in pairing or the retry is logged as
                                                                                        // "Error 51" instead.
                                                                                        MiteTiaHelper.WriteLog("Could not connect BT device");
                                                                                    }


                                                                                }
                                                                                catch (Exception ex) { MiteTiaHelper.WriteLog("Error 51: " + ex.Message); }
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            MiteTiaHelper.WriteLog("Error 1: " + ex.Message);
                                                                        }
                                                                        // kill the browser
                                                                        try
                                                                        {
                                                                            if (browser is not null)
                                                                            {
                                                                                browser = null;
                                                                            }

                                                                        }
                                                                        catch (Exception ex) { }



                                                                        // do BT Login and PWD Launch
                                                                        // set BT start and do the rest
                                                                        try
                                                                        {
                                                                            // Registry and cleaner side effects happen only
                                                                            // after a successful connect. With NeverDoAction
                                                                            // set, the caller gets the same validation and
                                                                            // rewritten credentials without these writes.
                                                                            if (Validated && NeverDoAction == false)
                                                                            {
                                                                                var DevicEaC = "";
                                                                                // The timestamp is taken now and stored as a
                                                                                // whole-number string under the "ts" value.
                                                                                var TSSEC = (long)PlainHelper.Get_Seconds(DateAndTime.Now);
                                                                                var TSSS = TSSEC.ToString();
                                                                                // Set Registry
                                                                                if (Operators.CompareString(UserDomain.Trim(), "", false) == 0 | Operators.CompareString(UserDomain.Trim(), ".", false) == 0) { DevicEaC = User; } else { DevicEaC = User + "@" + UserDomain.Trim(); }

                                                                                // The subkey is User, or User@UserDomain when a
                                                                                // domain is known. Note that UserDomain comes from
                                                                                // the typed name or the matched file, not from the
                                                                                // token's domain. The five values written are
                                                                                // address, devicename, Action, service and ts.
                                                                                PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\Bluetooth\" + DevicEaC + @"\address", true, false, btaddr);
                                                                                PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\Bluetooth\" + DevicEaC + @"\devicename", true, false, btname);
                                                                                PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\Bluetooth\" + DevicEaC + @"\Action", true, false, btaction);
                                                                                PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\Bluetooth\" + DevicEaC + @"\service", true, false, btservice);
                                                                                PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\Bluetooth\" + DevicEaC + @"\ts", true, false, TSSS);

                                                                                // connect reset app
                                                                                try
                                                                                {
                                                                                    // Passes the same User or User@Domain name that
                                                                                    // keyed the registry values. Any exception is
                                                                                    // ignored, so validation stands even if this call
                                                                                    // fails.
                                                                                    cleaner.CleanAllExceptBluetooth(ref DevicEaC);
                                                                                }
                                                                                catch (Exception ex) { }


                                                                            }
                                                                        }
                                                                        catch (Exception ex) { }

                                                                    }
                                                                    else
                                                                    {
                                                                        MiteTiaHelper.WriteLog("Could not load BT Class");
                                                                    }



                                                                }
                                                                catch (Exception ex) { MiteTiaHelper.WriteLog("Error 2: " + ex.Message); }
                                                            }
                                                            else
                                                            {
                                                                MiteTiaHelper.WriteLog("Could not find BT Address");
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        MiteTiaHelper.WriteLog("BT Token could not be decrypted");
                                                    }

                                                }
                                                else
                                                {
                                                    MiteTiaHelper.WriteLog("BT Token could not be decrypted");
                                                }

                                            }
                                            else
                                            {
                                                MiteTiaHelper.WriteLog("BT Token is empty");
                                            }
                                        }
                                        else
                                        {
                                            MiteTiaHelper.WriteLog("BT Token is empty");
                                        }
                                    }
                                    else
                                    {
                                        MiteTiaHelper.WriteLog("BT Token doesnot exist: " + BtSerDevicePath);
                                    }
                                }
                                else
                                {
                                    MiteTiaHelper.WriteLog("BT Token not found");
                                }
                            }
                            else
                            {
                                MiteTiaHelper.WriteLog("BT Folder does not exist");
                            }
                        }
                        else
                        {
                            MiteTiaHelper.WriteLog("Could not find BT Folder");
                        }
                        // ---------------------------------------


                    }
                    else
                    {
                        MiteTiaHelper.WriteLog("No Username");
                    }
                }
                else
                {
                    MiteTiaHelper.WriteLog("No Username");
                }
            }
            catch (Exception ex) { MiteTiaHelper.WriteLog("Error 3: " + ex.Message); }
        }
        /// <summary>
        /// Both paths are resolved with Path.GetFullPath. The result is true only when the file
        /// path starts with the folder plus "\" (ignoring case) and has no further backslash after
        /// that prefix. For example, with folder C:\bt, "C:\bt\alice.b64" gives true,
        /// "C:\bt\sub\x.b64" gives false, and "C:\bt\..\x.b64" resolves to C:\x.b64 and gives
        /// false. Any exception, such as an invalid character, gives false.
        /// </summary>
        private static bool IsFileInFolder(string folder, string filePath)
        {
            try
            {
                var baseFull = Path.GetFullPath(folder);
                if (baseFull.EndsWith("\\") == false) baseFull += "\\";
                var full = Path.GetFullPath(filePath);
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) && full.IndexOf('\\', baseFull.Length) < 0;
            }
            catch (Exception ex) { return false; }
        }
        /// <summary>
        /// Requires a path containing a backslash, a type name containing a dot, and an existing
        /// file. Assembly.LoadFrom loads the file, and GetType returns null for an unknown type
        /// name. A type that is not a Form makes the cast throw, and like every other error here
        /// that is swallowed silently. ShowDialog blocks the calling thread until the form is
        /// closed.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public static void LaunchFormFromAssembly(string path, string NameSpacePlusClassName)
        {
            try
            {
                if (path is null) path = "";
                if (NameSpacePlusClassName is null) NameSpacePlusClassName = "";
                if (path.Contains("\\") && NameSpacePlusClassName.Contains(".") && File.Exists(path))
                {

                    var type = Assembly.LoadFrom(path).GetType(NameSpacePlusClassName);
                    if (type is not null)
                    {

                        Form frm = (Form)Activator.CreateInstance(type);

                        try
                        {
                            // Each call is wrapped separately, because
                            // SetCompatibleTextRenderingDefault throws once any window has been
                            // created in the process. The form can still be shown in that case.
                            Application.EnableVisualStyles();
                        }
                        catch (Exception ex) { }
                        try
                        {
                            Application.SetCompatibleTextRenderingDefault(false);
                        }
                        catch (Exception ex) { }
                        frm.ShowDialog();
                    }

                }
            }
            catch (Exception ex) { }
        }
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public static void Launch2FA()
        {
            try
            {
                // The assembly path comes from a single HKLM registry value. A value without a
                // backslash does nothing.
                var path = PlainHelperThreadSafe.get_RegistryRW_STR(@"HKLM\Software\MiteTia\2FAPath", true, false);
                if (path is null) path = "";
                if (path.Contains("\\"))
                {
                    if (File.Exists(path))
                    {
                        // The type name is fixed, so the assembly must contain Link2FA.Form1
                        // deriving from Form.
                        LaunchFormFromAssembly(path, "Link2FA.Form1");
                    }
                    else if (File.Exists(path + ".bak"))
                    {
                        // If only the ".bak" copy exists, it is copied over the expected path,
                        // overwriting it. The dialog is shown from that copy, and because
                        // ShowDialog blocks, the ".bak" file is deleted only after the form
                        // closes.
                        File.Copy(path + ".bak", path,true);
                        if (File.Exists(path))
                        {
                            LaunchFormFromAssembly(path, "Link2FA.Form1");
                            try
                            {
                                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                            }
                            catch (Exception ex) { }

                        }
                    }

                }
            }
            catch (Exception ex) { }
        }
        /// <summary>
        /// The outputs are set only on success, which is also when it returns true. Otherwise they
        /// keep the caller's values and the caller falls back to its usual way of finding the user.
        /// The first cached card serial that leads to a decrypted file with a matching "cardserial"
        /// and a non-empty "user" wins.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public bool Find2FaUser(ref string DomainUserOut, ref string AliasOut, ref string CardSerialout)
        {
            var successful = false;
            // Both folders are fetched once. Only FindFileFolder is used for the scan below.
            var FindFileFolder = MiteTia_totp.Get2FAFolder();

            var NowMiteTiaDataFolder = MiteTiaDataFolder;
            var NowRemoteMiteTiaFolder = "";
            string OTPFolder = MiteTia_totp.GetOTPFOlder();
            string entcode = "";

            string outalias = "";
            string outcardserial = "";
            string outdomain = "";
            try
            {
                // A remote folder without a backslash, or an exception while reading it, disables
                // the copy step.
                NowRemoteMiteTiaFolder = RemoteMiteTiaDataFolder;
                if (NowRemoteMiteTiaFolder.Contains("\\") == false) NowRemoteMiteTiaFolder = "";
            }
            catch (Exception ex) { NowRemoteMiteTiaFolder = ""; }

            try
            {
                // Keys are copied into an array, so the loop walks a snapshot. The matching uses
                // each key's value, not the key itself.
                var SerdKeys = helpercache.CardSerials.Keys.ToArray();
                if (SerdKeys is not null)
                {
                    if (SerdKeys.Length > 0)
                    {
                        foreach (var ser in SerdKeys)
                        {
                            var sername = "";
                            // entcode is only overwritten when a non-empty value is found.
                            // Otherwise it keeps the value from the previous pass.
                            if (helpercache.CardSerials.TryGetValue(ser, out sername) && sername is not null)
                                if (Operators.CompareString(sername, "", false) != 0)
                                    entcode = sername;
                            if (entcode is null) entcode = "";
                            if (Operators.CompareString(entcode.Trim(), "", false) != 0)
                            {
                                if (FindFileFolder is not null)
                                {
                                    if (FindFileFolder.Contains("\\"))
                                    {
                                        if (FindFileFolder.EndsWith("\\") == false) FindFileFolder += "\\";
                                        // A trailing separator is added, and the folder is created
                                        // if missing, so the listing below does not throw on a
                                        // first run. The remote copy is attempted again on each
                                        // serial pass that gets this far.
                                        if (Directory.Exists(FindFileFolder) == false) Directory.CreateDirectory(FindFileFolder);
                                        try
                                        {
                                            CopyRemoteFiles(@"2FA", "*.*", NowMiteTiaDataFolder, NowRemoteMiteTiaFolder);
                                        }
                                        catch (Exception ex) { }
                                        var dirdetect = new DirectoryInfo(FindFileFolder);
                                        if (dirdetect is not null)
                                        {
                                            var foundTokens = dirdetect.GetFiles("*.*");
                                            if (foundTokens is not null)
                                            {
                                                if (foundTokens.Count() < 1)
                                                {
                                                    MiteTiaHelper.WriteLog("Nothing found in: " + FindFileFolder);
                                                    //  ok nothing in it, it will just revert back to normal behavior
                                                }
                                                else
                                                {
                                                    // -------
                                                    // sort by best matched serial
                                                    if (entcode is null) entcode = "";
                                                    var entcomp = "";
                                                    if (Operators.CompareString(entcode.Trim(), "", false) != 0)
                                                    {
                                                        // The serial is given a leading dot before it goes
                                                        // to SortFileInfos. For example, serial "AB12"
                                                        // becomes ".AB12", and an empty serial becomes "".
                                                        entcomp = "." + entcode;
                                                    }

                                                    foundTokens = SortFileInfos(foundTokens, entcomp);

                                                    foreach (FileInfo x in foundTokens)
                                                    {
                                                        var aFile = x.FullName;
                                                        try
                                                        {
                                                            if (File.Exists(aFile))
                                                            {
                                                                // Empty files and files whose DecryptData returns
                                                                // null or an empty map are skipped. Exceptions in
                                                                // this per-file block are swallowed, so one bad file
                                                                // does not stop the scan.
                                                                var OtpInfo = File.ReadAllText(aFile);
                                                                if (OtpInfo is not null && Operators.CompareString(OtpInfo, "", false) != 0)
                                                                {
                                                                    var dtotkk = MiteTia_totp.DecryptData(OtpInfo);
                                                                    if (dtotkk is not null)
                                                                    {
                                                                        var cardserval = "";
                                                                        if (dtotkk.Count > 0)
                                                                        {
                                                                            try { if (dtotkk.ContainsKey("cardserial")) cardserval = dtotkk["cardserial"]; }
                                                                            catch (Exception ex) { cardserval = ""; }
                                                                            // The match ignores surrounding spaces and case, so
                                                                            // a stored cardserial of " ab12 " matches a cached
                                                                            // "AB12". An empty stored serial never matches.
                                                                            if (Operators.CompareString(cardserval.Trim(), "", false) != 0 && Operators.CompareString(cardserval.Trim().ToUpper(), entcode.Trim().ToUpper(), false) == 0)
                                                                            {
                                                                                try { if (dtotkk.ContainsKey("user")) outalias = dtotkk["user"]; }
                                                                                catch (Exception ex) { outalias = ""; }
                                                                                if (Operators.CompareString(outalias.Trim(), "", false) != 0)
                                                                                {
                                                                                    // The serial is recorded in upper case, and the
                                                                                    // domain is read only once a non-empty alias has
                                                                                    // been found.
                                                                                    outcardserial = cardserval.Trim().ToUpper();
                                                                                    try { if (dtotkk.ContainsKey("domain")) outdomain = dtotkk["domain"]; }
                                                                                    catch (Exception ex) { outdomain = ""; }
                                                                                }
                                                                                if (Operators.CompareString(outalias.Trim(), "", false) != 0) break;
                                                                            }

                                                                        }
                                                                    }
                                                                }

                                                            }
                                                        }
                                                        catch (Exception ex) { }

                                                        // no more required
                                                        if (Operators.CompareString(outalias.Trim(), "", false) != 0) break;
                                                    }
                                                    // -------------
                                                }
                                            }
                                            else
                                            {
                                                MiteTiaHelper.WriteLog("Nothing found in: " + FindFileFolder);
                                                //  ok nothing in it, it will just revert back to normal behavior
                                            }
                                        }
                                        else
                                        {
                                            MiteTiaHelper.WriteLog("Nothing found in: " + FindFileFolder);
                                            //  ok nothing in it, it will just revert back to normal behavior
                                        }
                                    }
                                    else
                                    {
                                        MiteTiaHelper.WriteLog("Nothing found in: " + FindFileFolder);
                                        //  ok nothing in it, it will just revert back to normal behavior
                                    }
                                }
                                else
                                {
                                    MiteTiaHelper.WriteLog("Nothing found in: " + FindFileFolder);
                                    //  ok nothing in it, it will just revert back to normal behavior
                                }
                            }
                            // Stops the serial loop too, so later cached serials are not tried
                            // once a user has been found.
                            if (Operators.CompareString(outalias.Trim(), "", false) != 0) break; // found him the outer loop
                        }

                    }
                }
                if (Operators.CompareString(outalias.Trim(), "", false) != 0)
                {
                    successful = true;
                    AliasOut = outalias.Trim();
                    CardSerialout = outcardserial.Trim();
                    // A missing or empty domain becomes the machine name. For example, alias
                    // "alice" with no domain gives "MACHINE\alice", which is then passed through
                    // SanitizeAccount in place.
                    if (outdomain is null) outdomain = Environment.MachineName;
                    if (Operators.CompareString(outdomain, "", false) == 0) outdomain = Environment.MachineName;
                    DomainUserOut = outdomain.Trim() + "\\" + outalias.Trim();
                    SanitizeAccount(ref DomainUserOut);
                }
            }
            catch (Exception ex) { } // basicly if we are not ok then we will fail out and revert back to old user finder

            return successful;
        }
    }
}
