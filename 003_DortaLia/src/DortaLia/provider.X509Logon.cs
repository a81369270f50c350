using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Principal;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using static DortaLia.PlainHelper;
using cleaner = MiroFensario.cleaner;

namespace DortaLia
{
    internal partial class provider : provider._provider, iprovider, ISerializable
    {
        /// <summary>
        /// Reads the current thread's Name rather than any process information. .NET returns null
        /// for an unnamed thread, so the result can be null. It is an empty string only if reading
        /// the name throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public static string Process_Name()
        {
            var processName = "";
            try
            {
                processName = Thread.CurrentThread.Name;
            }
            catch (Exception ex2)
            {
                // Each catch in this file follows this pattern. The exception is recorded in the
                // VB Err object and cleared again at once, so it is dropped and the method goes on
                // with its default value.
                ProjectData.SetProjectError(ex2);
                var ex = ex2;
                ProjectData.ClearProjectError();
            }

            return processName;
        }

        /// <summary>
        /// The flag is stored as the string "1" or "0" in the same value under both HKCU and HKLM.
        /// The getter reports true if either hive holds "1". The setter writes both hives, each in
        /// its own try block, so a failed write to one hive does not stop the write to the other.
        /// </summary>
        public static bool CertificateDialogIsOpen
        {
            get
            {
                var result = false;
                try
                {
                    // The value is trimmed and compared with "1", so " 1 " counts as open. Any
                    // other text, such as "true" or "0", and a missing value (null) all count as
                    // closed.
                    var val = PlainHelper.get_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, false);
                    if (val != null)
                        if (Operators.CompareString(val.Trim(), "1", false) == 0)
                            result = true;
                }
                catch (Exception ex2)
                {
                    ProjectData.SetProjectError(ex2);
                    var ex = ex2;
                    ProjectData.ClearProjectError();
                }

                // HKLM is read only when HKCU did not already give "1", so an open flag in HKCU
                // wins even if HKLM holds "0".
                if (!result)
                    try
                    {
                        var val = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, false);
                        if (val != null)
                            if (Operators.CompareString(val.Trim(), "1", false) == 0)
                                result = true;
                    }
                    catch (Exception ex4)
                    {
                        ProjectData.SetProjectError(ex4);
                        var ex3 = ex4;
                        ProjectData.ClearProjectError();
                    }

                return result;
            }
            set
            {
                // Both hives receive the same string. A reader that checks either hive then sees a
                // matching state whenever both writes succeed.
                if (value)
                {
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, true, "1");
                    }
                    catch (Exception ex2)
                    {
                        ProjectData.SetProjectError(ex2);
                        var ex = ex2;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, true, "1");
                    }
                    catch (Exception ex4)
                    {
                        ProjectData.SetProjectError(ex4);
                        var ex3 = ex4;
                        ProjectData.ClearProjectError();
                    }
                }
                else
                {
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, true, "0");
                    }
                    catch (Exception ex6)
                    {
                        ProjectData.SetProjectError(ex6);
                        var ex5 = ex6;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, true, "0");
                    }
                    catch (Exception ex8)
                    {
                        ProjectData.SetProjectError(ex8);
                        var ex7 = ex8;
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }


        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public static string Sanitize_Account(string Account)
        {

            var result = "";

            var potentialAccount = "";
            try
            {
                if (Account == null)
                    Account = "";
                Account = Account.Trim();
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                var ex = ex2;
                ProjectData.ClearProjectError();
            }

            try
            {
                result = Account;
            }
            catch (Exception ex4)
            {
                ProjectData.SetProjectError(ex4);
                var ex3 = ex4;
                ProjectData.ClearProjectError();
            }

            try
            {
                potentialAccount = Account;
            }
            catch (Exception ex6)
            {
                ProjectData.SetProjectError(ex6);
                var ex5 = ex6;
                ProjectData.ClearProjectError();
            }

            try
            {

                // SanitizeAccount works on a separate copy. This keeps the trimmed original in
                // result as the fallback if the rewritten name turns out blank or fails the checks
                // below.
                SanitizeAccount(ref potentialAccount);

                if (potentialAccount == null)
                    potentialAccount = "";
                potentialAccount = potentialAccount.Trim();

                // The rewritten name is accepted only if it is non-empty, contains a backslash and
                // differs from the trimmed input. Otherwise the trimmed input is returned as it
                // is.
                if (Operators.CompareString(potentialAccount, "", false) != 0)
                    if (potentialAccount.Contains("\\") && Operators.CompareString(potentialAccount, result, false) != 0)
                        result = potentialAccount;

            }
            catch (Exception ex8)
            {
                ProjectData.SetProjectError(ex8);
                var ex7 = ex8;
                ProjectData.ClearProjectError();
            }


            return result;
        }



        /// <summary>
        /// Rewrites Account in place. A name with neither "@" nor "\" gets a domain prefix from the
        /// first non-blank source, tried in this order: GetGroupInformation(null).GroupName,
        /// Environment.UserDomainName, Environment.MachineName. A null Account becomes "". An empty
        /// name or a UPN-style name with "@" is left as it is. Exceptions are swallowed, so Account
        /// keeps whatever value it had reached.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public static void SanitizeAccount(ref string Account)
        {

            try
            {
                var ComputerName = "";
                var finished = false;

                if (Account == null)
                    Account = "";
                if (Operators.CompareString(Account, "", false) != 0)
                    if (!Account.Contains("@"))
                    {
                        if (!Account.Contains("\\"))
                        {
                            // If this call throws, control jumps to the outer catch. The
                            // UserDomainName and MachineName fallbacks are then not tried, and
                            // Account stays without a prefix.
                            ComputerName = GetGroupInformation(null).GroupName;
                            if (ComputerName == null)
                                ComputerName = "";
                            ComputerName = ComputerName.Trim();
                            if (Operators.CompareString(ComputerName, "", false) != 0)
                            {
                                Account = ComputerName.Trim() + "\\" + Account;
                                finished = true;
                            }

                            if (!finished)
                            {
                                ComputerName = Environment.UserDomainName;
                                if (ComputerName == null)
                                    ComputerName = "";
                                ComputerName = ComputerName.Trim();
                                if (Operators.CompareString(ComputerName, "", false) != 0)
                                {
                                    Account = ComputerName.Trim() + "\\" + Account;
                                    finished = true;
                                }
                            }

                            if (!finished)
                            {
                                ComputerName = Environment.MachineName;
                                if (ComputerName == null)
                                    ComputerName = "";
                                ComputerName = ComputerName.Trim();
                                if (Operators.CompareString(ComputerName, "", false) != 0)
                                {
                                    Account = ComputerName.Trim() + "\\" + Account;
                                    finished = true;
                                }
                            }
                        }

                        // This step runs only when no prefix was added above, which in practice
                        // means the name already had a backslash. A leading ".\" is replaced by
                        // the machine name. For example, ".\admin" on machine PC01 becomes
                        // "PC01\admin". Replace removes every ".\" in the string, not only the
                        // leading one.
                        if (!finished)
                            if (Account.StartsWith(".\\"))
                            {
                                ComputerName = Environment.MachineName;
                                if (ComputerName == null)
                                    ComputerName = "";
                                ComputerName = ComputerName.Trim();
                                if (Operators.CompareString(ComputerName, "", false) != 0)
                                {
                                    Account = ComputerName.Trim() + "\\" + Account.Replace(".\\", "");
                                    finished = true;
                                }
                            }
                    }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                var ex = ex2;
                ProjectData.ClearProjectError();
            }


            return;
        }

        /// <summary>
        /// Reads the ForcedAuthPackage registry string and returns it as a number. A blank value is
        /// first seeded as "0" and read as 0. Any value that cannot be parsed ends in the catch and
        /// also gives 0. For example, "3" gives 3, while "abc" or "-1" make ToUInteger throw and
        /// give 0.
        /// </summary>
        public static uint ForcedAuthPackage()
        {
            var authpackage = 0;

            try
            {
                var val = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\CP\ForcedAuthPackage", true, false);
                if (val == null)
                    val = "";
                val = val.Trim();

                if (Operators.CompareString(val, "", false) == 0)
                {
                    val = "0";

                    // Writes "0" back when the value is missing, so the next read finds an
                    // explicit default instead of a blank.
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CP\ForcedAuthPackage", true, true, Conversions.ToString(0));
                }

                // The uint is squeezed through a checked int cast. A value above int.MaxValue,
                // such as "4294967295", overflows, is caught and becomes 0. So the usable range is
                // 0 to 2147483647.
                authpackage = checked((int)Conversions.ToUInteger(val));
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                var result = ex2;

                authpackage = 0;

                ProjectData.ClearProjectError();
            }


            return checked((uint)authpackage);
        }

        /// <summary>
        /// Runs only when AdminCheck reports elevation. It asks GetEncCertificate for two named
        /// certificates in turn and resets the ref buffer to null before the second call. Any
        /// exception ends the method without notice.
        /// </summary>
        private void InstallCertificates()
        {
            try
            {

                if (AdminCheck.IsRunAsAdmin())
                {
                    var certname = "MiteTia_TOTP";
                    byte[] EncCertibyte = null;
                    MiroFensario.MiteTia_totp.GetEncCertificate(certname, ref EncCertibyte, false);


                    var certname1 = "MiteTia_Encryption";
                    EncCertibyte = null;
                    MiroFensario.MiteTia_totp.GetEncCertificate(certname1, ref EncCertibyte, false);




                }



            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                var ex = ex2;
                ProjectData.ClearProjectError();
            }
        }



        /// <summary>
        /// Returns the cached tile image if there is one. Otherwise it loads the file named by the
        /// TilePath registry value and caches it. If no usable file exists, it falls back to the
        /// embedded blk192 resource. A failure during the lookup clears the cache, so the next call
        /// tries again from the registry.
        /// </summary>
        public static Bitmap TileBMP
        {
            get
            {

                Bitmap result = null;
                var Path = "";
                try
                {
                    try
                    {
                        if (helpercache.TileImage != null)
                            result = helpercache.TileImage;
                    }
                    catch (Exception ex100)
                    {
                        ProjectData.SetProjectError(ex100);
                        var ex10 = ex100;
                        result = null;
                        ProjectData.ClearProjectError();
                    }

                    if (result == null)
                    {
                        Path = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\CP\TilePath", true, false);
                        if (Path == null)
                            Path = "";
                        if (Operators.CompareString(Path, "", false) == 0)
                        {
                            // A blank value is seeded with the text "none". It has no backslash,
                            // so it fails the path check below, and the resource image is used.
                            Path = "none";

                            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CP\TilePath", true, false, Path);
                        }

                        // A path is kept only if it contains a backslash and the file exists. A
                        // bare file name such as "tile.bmp" is rejected even when that file is
                        // present in the working directory.
                        if (!Path.Contains("\\"))
                            Path = "";
                        if (!File.Exists(Path))
                            Path = "";
                        if (Path.Contains("\\"))
                        {
                            if (File.Exists(Path))
                            {
                                // A Bitmap built from a file keeps that file locked while the
                                // image exists. The cached instance is also handed to every later
                                // caller.
                                result = new Bitmap(Path);
                                if (result != null)
                                    helpercache.TileImage = result;
                            }
                            else
                            {
                                Path = "";
                            }
                        }
                    }
                }
                catch (Exception ex7)
                {
                    // Clearing helpercache.TileImage here means a bad image is not kept, and a
                    // later call retries the registry path.
                    ProjectData.SetProjectError(ex7);
                    var ex5 = ex7;
                    Path = "";
                    result = null;
                    helpercache.TileImage = null;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // The embedded blk192 resource is the fallback whenever no cached or file
                    // image was found.
                    if (result == null)
                        result = DortaLia.My.Resources.Resources.blk192;

                    return result;
                }
                catch (Exception ex11)
                {
                    ProjectData.SetProjectError(ex11);
                    var ex6 = ex11;
                    ProjectData.ClearProjectError();

                    return result;
                }
            }
        }



        /// <summary>
        /// Returns the embedded wht192 resource on every call, with no caching and no registry
        /// lookup. It returns null only if reading the resource throws.
        /// </summary>
        public static Bitmap TileBMP_White
        {
            get
            {

                Bitmap result = null;

                try
                {

                    result = DortaLia.My.Resources.Resources.wht192;

                    return result;
                }
                catch (Exception ex11)
                {
                    ProjectData.SetProjectError(ex11);
                    var ex6 = ex11;
                    ProjectData.ClearProjectError();

                    return result;
                }
            }
        }




        /// <summary>
        /// Creates a late-bound COM object from a ProgID and calls its UserPassword member with the
        /// user name and token. A reply is accepted only if it is non-empty and contains "|".
        /// Anything else, including a failure to create the object, leaves the "passnotfound"
        /// sentinel. Null arguments are turned into empty strings first.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public static string UserPassword(string Username, string token)
        {

            var result = "passnotfound";

            try
            {

                if (Username == null)
                    Username = "";

                if (token == null)
                    token = "";


                object objX = null;
                try
                {
                    // An empty server name creates the object on the local machine. If the ProgID
                    // is not registered, the exception goes to the catch below, and the sentinel
                    // result is returned.
                    objX = RuntimeHelpers.GetObjectValue(Interaction.CreateObject("SelravioCredentials.Provider", ""));

                    if (objX != null)
                    {
                        var val = "";


                        try
                        {

                            var obj = objX;
                            var Item1 = "UserPassword";
                            var array1 = new object[] { Username, token };
                            var array = array1;
                            // Copy-back flags set to true tell NewLateBinding to write any changes
                            // the COM method makes to its arguments back into the array. They are
                            // read into the local parameters below, which the caller never sees.
                            var array2 = new bool[] { true, true };
                            var array3 = array2;
                            var objectValue = RuntimeHelpers.GetObjectValue(NewLateBinding.LateGet(obj, null, Item1, array1, null, null, array2));
                            if (array3[0])
                                Username = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(array[0]), typeof(string));
                            if (array3[1])
                                token = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(array[1]), typeof(string));
                            val = Conversions.ToString(objectValue);

                            if (val == null)
                                val = "";
                            // A reply without the "|" separator counts as no password found, and
                            // the sentinel is kept.
                            if (Operators.CompareString(val, "", false) != 0)
                                if (val.Contains("|"))
                                    result = val;

                        }
                        catch (Exception ex100)
                        {
                            ProjectData.SetProjectError(ex100);
                            var ex10 = ex100;
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            objX = null;
                        }
                        catch (Exception ex101)
                        {
                            ProjectData.SetProjectError(ex101);
                            var ex11 = ex101;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                catch (Exception ex3)
                {
                    ProjectData.SetProjectError(ex3);
                    var ex2 = ex3;
                    ProjectData.ClearProjectError();
                }


                return result;
            }
            catch (Exception ex7)
            {
                ProjectData.SetProjectError(ex7);
                var ex5 = ex7;
                ProjectData.ClearProjectError();

                return result;
            }
        }

        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void X509_Password(ref string Username, ref string Token, ref string additionalData, [Optional, DefaultParameterValue("")] ref string PIN)
        {
            try
            {
                var additionalData2 = "";

                var uname = Username; // combined
                // "." stands for the local machine and is used when Username has no domain part.
                var cdomain = ".";
                var secret = additionalData;
                var adomain = Environment.MachineName;
                if (PIN == null)
                    PIN = "";

                if (uname.Contains("\\"))
                {
                    // Only the first two pieces of the split are used. For example, "A\B\C" gives
                    // cdomain "A" and uname "B".
                    cdomain = Strings.Split(uname, "\\")[0];
                    uname = Strings.Split(uname, "\\")[1];
                }

                // A domain equal to this machine's name, compared case-insensitively, becomes ".".
                // For example, "pc01\bob" on machine PC01 gives cdomain "." and uname "bob".
                if (Operators.CompareString(cdomain.Trim().ToLower(), adomain.Trim().ToLower(), false) == 0)
                    cdomain = ".";
                // A secret that matches the bare user name or the full Username counts as no
                // secret. For example, additionalData "bob" with Username "PC01\bob" gives secret
                // "", and the owner check below is then skipped.
                if (secret != null & uname != null && Operators.CompareString(secret.Trim(), "", false) != 0 & Operators.CompareString(uname.Trim(), "", false) != 0)
                    if (Operators.CompareString(secret.Trim(), uname.Trim(), false) == 0 |
                        Operators.CompareString(secret.Trim(), Username.Trim(), false) == 0)
                        secret = "";

                // DecryptUserToken takes uname, cdomain and secret by ref and may rewrite them.
                // additionalData2 is a new empty buffer that is not read afterwards.
                var temptoken = NorriZo.certificates.DecryptUserToken(ref additionalData2, ref uname, ref cdomain, ref secret, PIN);

                if (temptoken != null && Operators.CompareString(temptoken, "", false) != 0)
                {
                    // A blank domain returned by decryption becomes the machine name. For example,
                    // cdomain "" with uname "bob" on PC01 gives Username "PC01\bob". The "."
                    // fallbacks apply only when the machine name is itself blank.
                    if (cdomain == null)
                        cdomain = adomain;
                    if (Operators.CompareString(cdomain.Trim(), "", false) == 0)
                        cdomain = adomain;
                    if (cdomain == null)
                        cdomain = ".";
                    if (Operators.CompareString(cdomain.Trim(), "", false) == 0)
                        cdomain = ".";

                    if (uname == null)
                        uname = "";
                    if (Operators.CompareString(uname, "", false) != 0)
                    {
                        // Username is overwritten before the owner check. If that check fails,
                        // Username is cleared again below.
                        Username = cdomain + @"\" + uname;
                        if (secret == null)
                            secret = "";
                        // safety case - cert owner validation - successfully decrypted but not same owner

                        if (secret != null)
                            if (Operators.CompareString(secret.Trim(), "", false) != 0)
                                if (NorriZo.certificates.ValidateSecret(additionalData.Trim(), secret) == false)
                                {
                                    // On a failed owner check, all three outputs are emptied.
                                    // Token below then receives the emptied temptoken, so the
                                    // caller gets no token.
                                    temptoken = "";
                                    Username = "";
                                    additionalData = "";
                                }

                        // Token is assigned only when a non-empty uname came back. Otherwise the
                        // caller's Token stays untouched.
                        Token = temptoken;
                    }
                }

            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                var ex = ex5;
                ProjectData.ClearProjectError();
            }
        }


        /// <summary>
        /// Records a card serial, an action code and a timestamp under CardToken\SubName in HKLM.
        /// It does this only when the serial and uname are non-empty and ActionSTR is "1" or "2".
        /// Unless DontDeleteOthers is set, it then calls cleaner.CleanAllExceptNFC for the same
        /// SubName.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        private void FoundCardUser(string uname, string domain, string cserial, string ActionSTR, bool DontDeleteOthers = false)
        {
            try
            {
                if (ActionSTR == null)
                    ActionSTR = "";
                if (uname == null)
                    uname = "";
                if (domain == null)
                    domain = "";
                if (cserial == null)
                    cserial = "";
                if (Operators.CompareString(cserial, "", false) != 0 &&
                    Operators.CompareString(uname, "", false) != 0 &&
                    (Operators.CompareString(ActionSTR, "1", false) == 0 | Operators.CompareString(ActionSTR, "2", false) == 0))
                {
                    var SubName = "";
                    // The timestamp comes from PlainHelper.Get_Seconds for the current local time
                    // and is stored as a string.
                    var dtDate = PlainHelper.Get_Seconds(DateAndTime.Now);
                    var dtStr = Conversions.ToString(dtDate);

                    // A blank or "." domain uses the bare user name as SubName. Any other domain
                    // gives "user@domain". For example, uname "bob" with domain "CORP" gives
                    // "bob@CORP".
                    if (Operators.CompareString(domain.Trim(), "", false) == 0 |
                        Operators.CompareString(domain.Trim(), ".", false) == 0)
                        SubName = uname;
                    else
                        SubName = uname + "@" + domain;

                    // The three values are written in this order: serial, Action, ts. If one write
                    // throws, the outer catch ends the method, which can leave a partial entry and
                    // skip the cleaner call.
                    PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + SubName + @"\serial", true, false, cserial);
                    PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + SubName + @"\Action", true, false, ActionSTR);
                    PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + SubName + @"\ts", true, false, dtStr);


                    // The cleaner runs only after all three values are written. Its own try block
                    // keeps its exceptions from reaching the outer catch.
                    try
                    {
                        if (DontDeleteOthers == false)
                            cleaner.CleanAllExceptNFC(ref SubName);
                    }
                    catch (Exception ex5)
                    {
                        ProjectData.SetProjectError(ex5);
                        var ex = ex5;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex7)
            {
                ProjectData.SetProjectError(ex7);
                var ex6 = ex7;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Copies files matching Extension from RemoteTokenPath\FolderName to
        /// LocalFolder\FolderName. A file is copied when the destination copy is missing or older,
        /// and its permissions are then copied with CopyPermissions. Each distinct set of arguments
        /// is handled once per helpercache lifetime. A remote path that is missing or invalid sets
        /// RemoteDataFolderNotAvailable, which makes this and every later call return at once.
        /// </summary>
        [HandleProcessCorruptedStateExceptions, SecurityCritical]
        public void CopyRemoteFiles(string FolderName, string Extension, string LocalFolder = "",  string RemoteTokenPath="")
        {
            var AlreadyCopiedFiles = false;

            // Once the remote folder has been marked unavailable, nothing below runs again until
            // that flag is reset.
            if (!helpercache.RemoteDataFolderNotAvailable)
            {
                try
                {
                    if (FolderName == null)
                        FolderName = "";
                }
                catch (Exception ex7)
                {
                    ProjectData.SetProjectError(ex7);
                    var ex = ex7;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    if (Extension == null)
                        Extension = "";
                    // A bare extension gets a wildcard prefix. For example, "pfx" becomes "*.pfx",
                    // while "*.pfx" is left as it is. An empty extension stops the copy at the
                    // check below.
                    if (Operators.CompareString(Extension, "", false) != 0)
                    {
                        if (!Extension.StartsWith("*."))
                            Extension = "*." + Extension;
                        if (!Extension.StartsWith("*"))
                            Extension = "*" + Extension;
                    }
                }
                catch (Exception ex9)
                {
                    ProjectData.SetProjectError(ex9);
                    var ex2 = ex9;
                    ProjectData.ClearProjectError();
                }

                // Both FolderName and Extension must be non-empty. Either check failing skips the
                // whole copy without touching the cache or the unavailable flag.
                if (Operators.CompareString(FolderName, "", false) != 0 &
                    Operators.CompareString(Extension, "", false) != 0)
                {
                    // The key is a lowercased, trimmed concatenation with no separator. For
                    // example, FolderName "Tokens", Extension "*.pfx" and both optional paths
                    // empty give "tokens*.pfx".
                    var ValueKey = FolderName.Trim().ToLower() + Extension.Trim().ToLower() +
                                   LocalFolder.ToLower().Trim() + RemoteTokenPath.ToLower().Trim();

                    try
                    {
                        if (helpercache.CopiedAlready == null)
                            helpercache.CopiedAlready = new Dictionary<string, bool>();

                        if (helpercache.CopiedAlready.Count > 0)
                            AlreadyCopiedFiles = helpercache.CopiedAlready.ContainsKey(ValueKey);
                        
                    }
                    catch (Exception ex11)
                    {
                        ProjectData.SetProjectError(ex11);
                        var ex3 = ex11;
                        ProjectData.ClearProjectError();
                    }

                    if (!AlreadyCopiedFiles)
                    {
                        try
                        {
                            // The key is recorded before any copying. A copy that fails or finds
                            // nothing is therefore not retried by later calls with the same
                            // arguments.
                            helpercache.CopiedAlready.Add(ValueKey, true);
                        }
                        catch (Exception ex13)
                        {
                            ProjectData.SetProjectError(ex13);
                            var ex4 = ex13;
                            ProjectData.ClearProjectError();
                        }


                        try
                        {


                            if (RemoteTokenPath == null)
                                RemoteTokenPath = "";
                            // A remote path without a backslash is replaced by
                            // RemoteMiteTiaDataFolder. If that has none either, the path is
                            // blanked and the remote is marked unavailable.
                            if (!RemoteTokenPath.Contains("\\"))
                            {
                                RemoteTokenPath = RemoteMiteTiaDataFolder;
                                if (!RemoteTokenPath.Contains("\\"))
                                {
                                    RemoteTokenPath = "";
                                }
                            }


                        }
                        catch (Exception ex17)
                        {
                            ProjectData.SetProjectError(ex17);
                            var ex8 = ex17;
                            RemoteTokenPath = "";
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            // A remote path still lacking a backslash at this point marks the
                            // remote folder unavailable through the else branch below.
                            if (RemoteTokenPath.Contains("\\"))
                            {
                                try
                                {
                                    if (LocalFolder == null)
                                        LocalFolder = "";
                                    // A local folder without a backslash is replaced by
                                    // MiteTiaDataFolder, or blanked if that has none either.
                                    if (!LocalFolder.Contains("\\"))
                                    {
                                        LocalFolder = MiteTiaDataFolder;
                                        if (!LocalFolder.Contains("\\"))
                                        {
                                            LocalFolder = "";
                                        }
                                    }


                                }
                                catch (Exception ex19)
                                {
                                    ProjectData.SetProjectError(ex19);
                                    var ex10 = ex19;
                                    LocalFolder = "";
                                    ProjectData.ClearProjectError();
                                }

                                // A local folder without a backslash ends the method with nothing
                                // copied, and the unavailable flag is not set.
                                if (LocalFolder.Contains("\\") && RemoteTokenPath != null)
                                {
                                    if (RemoteTokenPath.Contains("\\"))
                                    {
                                        // A remote directory that does not exist sets
                                        // RemoteDataFolderNotAvailable, which stops every later
                                        // call.
                                        if (Directory.Exists(RemoteTokenPath))
                                        {

                                            if (!RemoteTokenPath.EndsWith("\\"))
                                                RemoteTokenPath = RemoteTokenPath + "\\";
                                            if (!LocalFolder.EndsWith("\\"))
                                                LocalFolder = LocalFolder + "\\";

                                            var SourceSubfolder = RemoteTokenPath + FolderName;
                                            var DestSubfolder = LocalFolder + FolderName;

                                            // When source and destination resolve to the same
                                            // path, compared case-insensitively, nothing is
                                            // copied, so a file is never copied onto itself.
                                            if (Operators.CompareString(SourceSubfolder.ToLower(), DestSubfolder.ToLower(), false) !=
                                                0)
                                            {
                                                // The destination subfolder must already exist,
                                                // because it is not created here. A missing source
                                                // subfolder also means nothing is copied, and the
                                                // unavailable flag is not set.
                                                if (Directory.Exists(DestSubfolder))
                                                {
                                                    if (Directory.Exists(SourceSubfolder))
                                                    {
                                                        var dirInfo = new DirectoryInfo(SourceSubfolder);
                                                        if (dirInfo != null)
                                                        {
                                                            // GetFiles matches the pattern with Windows wildcard
                                                            // rules. With a three-character extension, "*.pfx"
                                                            // also matches longer extensions that begin with
                                                            // "pfx".
                                                            var files = dirInfo.GetFiles(Extension);
                                                            if (files != null)
                                                                if (files.Count() > 0)
                                                                {
                                                                    if (!SourceSubfolder.EndsWith("\\"))
                                                                        SourceSubfolder = SourceSubfolder + "\\";
                                                                    if (!DestSubfolder.EndsWith("\\"))
                                                                        DestSubfolder = DestSubfolder + "\\";

                                                                    foreach (var file in files)
                                                                        try
                                                                        {
                                                                            var FNAME = file.Name;

                                                                            var mustcopy = false;
                                                                            var srcinfo = new FileInfo(SourceSubfolder + FNAME);
                                                                            // Last-write times decide the copy. A newer source
                                                                            // is copied, while an older or equal one is skipped.
                                                                            // For example, source 10:05 and destination 10:00
                                                                            // means the file is copied.
                                                                            var SRClastwrite = srcinfo.LastWriteTime;
                                                                            var DESTlastwrite = System.DateTime.MinValue;
                                                                            try
                                                                            {
                                                                                if (File.Exists(DestSubfolder + FNAME))
                                                                                {
                                                                                    var destinfo =
                                                                                        new FileInfo(DestSubfolder + FNAME);
                                                                                    DESTlastwrite = destinfo.LastWriteTime;

                                                                                    try
                                                                                    {
                                                                                        if (System.DateTime.Compare(
                                                                                                SRClastwrite, DESTlastwrite) > 0)
                                                                                            mustcopy = true;
                                                                                        else if (System.DateTime.Compare(
                                                                                            SRClastwrite, DESTlastwrite) < 0)
                                                                                            mustcopy = false;
                                                                                        else
                                                                                            mustcopy =
                                                                                                false; // same timestamp
                                                                                    }
                                                                                    catch (Exception ex24)
                                                                                    {
                                                                                        ProjectData.SetProjectError(ex24);
                                                                                        var ex20 = ex24;
                                                                                        ProjectData.ClearProjectError();
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    mustcopy = true;
                                                                                }
                                                                            }
                                                                            catch (Exception ex16)
                                                                            {
                                                                                ProjectData.SetProjectError(ex16);
                                                                                var ex15 = ex16;
                                                                                // If reading the destination's details throws, the
                                                                                // file is copied anyway.
                                                                                mustcopy = true;
                                                                                ProjectData.ClearProjectError();
                                                                            }


                                                                            if (mustcopy)
                                                                            {
                                                                                // The existing destination is deleted first. If the
                                                                                // delete fails, the file still exists, so the check
                                                                                // below skips the copy even though overwrite is
                                                                                // passed as true.
                                                                                if (File.Exists(DestSubfolder + FNAME))
                                                                                    try
                                                                                    {
                                                                                        File.Delete(DestSubfolder + FNAME);
                                                                                    }
                                                                                    catch (Exception ex18)
                                                                                    {
                                                                                        ProjectData.SetProjectError(ex18);
                                                                                        var ex17 = ex18;
                                                                                        ProjectData.ClearProjectError();
                                                                                    }

                                                                                if (!File.Exists(DestSubfolder + FNAME))
                                                                                    try
                                                                                    {
                                                                                        File.Copy(SourceSubfolder + FNAME,
                                                                                            DestSubfolder + FNAME,
                                                                                            true);
                                                                                        try
                                                                                        {
                                                                                            // CopyPermissions runs after each successful copy. A
                                                                                            // failure there is swallowed and does not undo the
                                                                                            // copied file.
                                                                                            CopyPermissions(
                                                                                                SourceSubfolder + FNAME,
                                                                                                DestSubfolder + FNAME);
                                                                                        }
                                                                                        catch (Exception ex19)
                                                                                        {
                                                                                            ProjectData.SetProjectError(ex19);
                                                                                            var ex18 = ex19;
                                                                                            ProjectData.ClearProjectError();
                                                                                        }
                                                                                    }
                                                                                    catch (Exception ex20)
                                                                                    {
                                                                                        ProjectData.SetProjectError(ex20);
                                                                                        var ex19 = ex20;
                                                                                        ProjectData.ClearProjectError();
                                                                                    }
                                                                            }
                                                                        }
                                                                        catch (Exception ex8)
                                                                        {
                                                                            ProjectData.SetProjectError(ex8);
                                                                            var ex22 = ex8;
                                                                            ProjectData.ClearProjectError();
                                                                        }
                                                                }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            helpercache.RemoteDataFolderNotAvailable = true;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                helpercache.RemoteDataFolderNotAvailable = true;
                            }


                        }
                        catch (Exception ex22)
                        {
                            ProjectData.SetProjectError(ex22);
                            var ex21 = ex22;
                            // Any failure in resolving the paths or listing the files marks the
                            // remote folder unavailable, which blocks all later calls.
                            helpercache.RemoteDataFolderNotAvailable = true;
                            ProjectData.ClearProjectError();
                        }

                    }




                }


            }
        }
    }
}
