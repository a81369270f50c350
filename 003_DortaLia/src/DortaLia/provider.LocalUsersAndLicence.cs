/*
 * Adds helpers to the partial provider class: granting full-control file permissions, translating
 * strings through a lazily created translator, releasing card-reader objects, switching machine
 * policy registry values, recording a first-seen date in the registry, and checking a licence with
 * a cached result. Almost every step runs in its own try block whose catch sets and clears the
 * Visual Basic project error, so a failure is swallowed and the method falls back to a default
 * result. The fields trans, ReaderNames, ReaderSerial and ConnectedReaders, and the cache reached
 * through cacher, are the state these methods touch.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
namespace DortaLia
{
    internal partial class provider : provider._provider, iprovider, ISerializable
    {
        /// <summary>
        /// Grants full control on an existing file to SYSTEM, the built-in Administrators group,
        /// the domain and enterprise admin groups, the local Administrators group, the calling
        /// account and, if given, User. Rules are gathered in one FileSecurity object and written
        /// once at the end. Nothing happens unless TokenPath is non-null, contains a backslash and
        /// names an existing file.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void AddUserPermission(string TokenPath, string User, string domain)
        {
            // A bare file name with no backslash is rejected here, even if it exists in the
            // current directory.
            if (TokenPath != null && TokenPath.Contains(@"\") && File.Exists(TokenPath))
            {
                try
                {
                    // A null, blank, "." or "\" domain becomes the machine name, so User is
                    // resolved as a local account. Each check has its own try, so a failure in one
                    // does not skip the rest.
                    if (domain == null)
                    {
                        domain = Environment.MachineName;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception e = ex;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (Operators.CompareString(domain.Trim(), "", false) == 0)
                    {
                        domain = Environment.MachineName;
                    }
                }
                catch (Exception ex2)
                {
                    ProjectData.SetProjectError(ex2);
                    Exception e2 = ex2;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (Operators.CompareString(domain.Trim(), ".", false) == 0)
                    {
                        domain = Environment.MachineName;
                    }
                }
                catch (Exception ex3)
                {
                    ProjectData.SetProjectError(ex3);
                    Exception e3 = ex3;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (Operators.CompareString(domain.Trim(), @"\", false) == 0)
                    {
                        domain = Environment.MachineName;
                    }
                }
                catch (Exception ex4)
                {
                    ProjectData.SetProjectError(ex4);
                    Exception e4 = ex4;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    // Permissions are read once here and changed only in memory until
                    // SetAccessControl below, so a failed rule just drops that one entry.
                    FileInfo objFileInfo = new(TokenPath);
                    FileSecurity objFileSecurity = objFileInfo.GetAccessControl();
                    try
                    {
                        NTAccount adminAccount = new("SYSTEM");
                        objFileSecurity.AddAccessRule(new FileSystemAccessRule(adminAccount, FileSystemRights.FullControl, AccessControlType.Allow));
                    }
                    catch (Exception ex5)
                    {
                        ProjectData.SetProjectError(ex5);
                        Exception e5 = ex5;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // The built-in Administrators group is addressed by its well-known SID, so
                        // it resolves whatever the system language is.
                        SecurityIdentifier adminSID = new(WellKnownSidType.BuiltinAdministratorsSid, null);
                        objFileSecurity.AddAccessRule(new FileSystemAccessRule(adminSID, FileSystemRights.FullControl, AccessControlType.Allow));
                    }
                    catch (Exception ex6)
                    {
                        ProjectData.SetProjectError(ex6);
                        Exception e6 = ex6;
                        ProjectData.ClearProjectError();
                    }
                    // These group names may not exist, for example on a machine outside a domain.
                    // The account is mapped to a SID when the rule is added, and a name that fails
                    // to map is skipped. Only IdentityNotMappedException is caught here; any other
                    // exception reaches the outer handler and nothing is saved.
                    try
                    {
                        NTAccount domadmins = new("Domain Admins");
                        objFileSecurity.AddAccessRule(new FileSystemAccessRule(domadmins, FileSystemRights.FullControl, AccessControlType.Allow));
                    }
                    catch (IdentityNotMappedException ex7)
                    {
                        ProjectData.SetProjectError(ex7);
                        IdentityNotMappedException ex8 = ex7;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        NTAccount domadmins = new("Enterprise Admins");
                        objFileSecurity.AddAccessRule(new FileSystemAccessRule(domadmins, FileSystemRights.FullControl, AccessControlType.Allow));
                    }
                    catch (IdentityNotMappedException ex9)
                    {
                        ProjectData.SetProjectError(ex9);
                        IdentityNotMappedException ex10 = ex9;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // Qualified with the machine name so the local group is used rather than a
                        // domain group with the same name.
                        NTAccount domadmins = new(Environment.MachineName + "\\Administrators");
                        objFileSecurity.AddAccessRule(new FileSystemAccessRule(domadmins, FileSystemRights.FullControl, AccessControlType.Allow));
                    }
                    catch (IdentityNotMappedException ex11)
                    {
                        ProjectData.SetProjectError(ex11);
                        IdentityNotMappedException ex12 = ex11;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // The account running this code keeps full control, so it can still read
                        // or change the file afterwards.
                        NTAccount selfaccount = new(Environment.UserDomainName, Environment.UserName);
                        objFileSecurity.AddAccessRule(new FileSystemAccessRule(selfaccount, FileSystemRights.FullControl, AccessControlType.Allow));
                    }
                    catch (Exception ex13)
                    {
                        ProjectData.SetProjectError(ex13);
                        Exception e7 = ex13;
                        ProjectData.ClearProjectError();
                    }
                    // The same null, blank, "." and "\" checks, this time with the user's domain
                    // as the fallback.
                    try
                    {
                        if (domain == null)
                        {
                            domain = Environment.UserDomainName;
                        }
                    }
                    catch (Exception ex14)
                    {
                        ProjectData.SetProjectError(ex14);
                        Exception e8 = ex14;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (Operators.CompareString(domain.Trim(), "", false) == 0)
                        {
                            domain = Environment.UserDomainName;
                        }
                    }
                    catch (Exception ex15)
                    {
                        ProjectData.SetProjectError(ex15);
                        Exception e9 = ex15;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (Operators.CompareString(domain.Trim(), ".", false) == 0)
                        {
                            domain = Environment.UserDomainName;
                        }
                    }
                    catch (Exception ex16)
                    {
                        ProjectData.SetProjectError(ex16);
                        Exception e10 = ex16;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        if (Operators.CompareString(domain.Trim(), @"\", false) == 0)
                        {
                            domain = Environment.UserDomainName;
                        }
                    }
                    catch (Exception ex17)
                    {
                        ProjectData.SetProjectError(ex17);
                        Exception e11 = ex17;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // A null or blank User adds no rule. Otherwise the account is domain\User,
                        // with domain as normalised above.
                        if (User == null)
                        {
                            User = "";
                        }
                        if (Operators.CompareString(User.Trim(), "", false) != 0)
                        {
                            NTAccount currentuser = new(domain, User);
                            objFileSecurity.AddAccessRule(new FileSystemAccessRule(currentuser, FileSystemRights.FullControl, AccessControlType.Allow));
                        }
                    }
                    catch (Exception ex18)
                    {
                        ProjectData.SetProjectError(ex18);
                        Exception e12 = ex18;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // This is the only call that persists the rules. Its failure is passed on
                        // to the outer handler, so the success message below is not printed.
                        objFileInfo.SetAccessControl(objFileSecurity);
                    }
                    catch (Exception ex19)
                    {
                        ProjectData.SetProjectError(ex19);
                        Exception e13 = ex19;
                        ProjectData.ClearProjectError();
                        throw;
                    }
                    Console.WriteLine("File permissions successfully updated.");
                }
                catch (Exception ex20)
                {
                    ProjectData.SetProjectError(ex20);
                    Exception e14 = ex20;
                    // Errors are only written to the console; the caller gets no signal that the
                    // permissions were not changed.
                    Console.WriteLine("Error securing file: " + e14.Message);
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Returns the translated text, or InputString unchanged when it is null or blank, when
        /// translation fails, or when the translator returns blank text or the same text.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public string TranslateIt(string InputString)
        {
            string returnStr = InputString;
            if (InputString != null && Operators.CompareString(InputString.Trim(), "", false) != 0)
            {
                string origString = InputString;
                try
                {
                    try
                    {
                        // The translator is built on first use and reused afterwards. If building
                        // it fails, trans stays null, the Translate call below throws, and the
                        // catch returns the original text.
                        if (trans == null)
                        {
                            trans = new translatorlibrary.translator();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception e = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // Translate works in place through ref, so InputString now holds the
                        // candidate result. It is kept only if it is non-blank and differs from
                        // the input.
                        trans.Translate(ref InputString);
                        if (InputString != null && Operators.CompareString(InputString.Trim(), "", false) != 0 && Operators.CompareString(InputString, returnStr, false) != 0)
                        {
                            returnStr = InputString;
                        }
                    }
                    catch (Exception ex2)
                    {
                        ProjectData.SetProjectError(ex2);
                        Exception e2 = ex2;
                        // Any exception during translation restores both the argument and the
                        // result to the text that was passed in.
                        InputString = origString;
                        returnStr = origString;
                        ProjectData.ClearProjectError();
                    }
                }
                catch (Exception ex3)
                {
                    ProjectData.SetProjectError(ex3);
                    Exception e3 = ex3;
                    InputString = origString;
                    returnStr = origString;
                    ProjectData.ClearProjectError();
                }
            }
            return returnStr;
        }

        /// <summary>
        /// Detaches the three event handlers from each connected reader, calls Cleanup on it and
        /// clears its slot, then empties the reader name, serial and reader arrays.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public void UnloadMifare()
        {
            try
            {
                // The loop bound comes from ReaderNames, but the objects are taken from
                // ConnectedReaders at the same index, so both arrays are expected to line up.
                if (ReaderNames.Count() > 0)
                {
                    int loopTo = ReaderNames.Count() - 1;
                    for (int i = 0; i <= loopTo; i++)
                    {
                        // Each step for a reader has its own try, so a null entry or a failing
                        // Cleanup on one reader does not stop the others from being released.
                        try
                        {
                            ConnectedReaders[i].CardWasInserted -= mifare_CardWasInserted;
                            ConnectedReaders[i].CardWasRemoved -= mifare_CardWasRemoved;
                            ConnectedReaders[i].NewSerialNumber -= mifare_NewSerialNumber;
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception e = ex;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            if (ConnectedReaders[i] != null)
                            {
                                ConnectedReaders[i].Cleanup();
                            }
                        }
                        catch (Exception ex2)
                        {
                            ProjectData.SetProjectError(ex2);
                            Exception e2 = ex2;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            if (ConnectedReaders[i] != null)
                            {
                                ConnectedReaders[i] = null;
                            }
                        }
                        catch (Exception ex3)
                        {
                            ProjectData.SetProjectError(ex3);
                            Exception e3 = ex3;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                // All three arrays are resized to zero even when the loop found nothing, so later
                // code sees no readers at all.
                Array.Resize(ref ReaderNames, 0);
                Array.Resize(ref ReaderSerial, 0);
                Array.Resize(ref ConnectedReaders, 0);
            }
            catch (Exception ex4)
            {
                ProjectData.SetProjectError(ex4);
                Exception e4 = ex4;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Sets the EnumerateLocalUsers policy value under HKLM to "1", writing it only when it
        /// does not already read as "1".
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void EnableEnumerateLocalUsers()
        {
            try
            {
                string classicCPS = "";
                try
                {
                    classicCPS = Conversions.ToString(PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System\EnumerateLocalUsers", false, false));
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    // An unreadable value counts as "0", so a write is still attempted; if that
                    // write fails as well, the outer catch swallows it.
                    classicCPS = "0";
                    ProjectData.ClearProjectError();
                }
                if (classicCPS == null)
                {
                    classicCPS = "";
                }
                if (Operators.CompareString(classicCPS, "1", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System\EnumerateLocalUsers", false, true, Conversions.ToString(1));
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception e = ex3;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Writes "0" to the same policy value without reading it first; any failure is ignored.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void DisableEnumerateLocalUsers()
        {
            try
            {
                PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Policies\Microsoft\Windows\System\EnumerateLocalUsers", false, true, Conversions.ToString(0));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Returns how many days lie between today and a date stored as a yyyy-MM-dd string under
        /// rootKey\subKeyPath. If the value is missing it stores today's date and returns 0. It
        /// returns -2 when a value exists but cannot be parsed, and -1 when the key cannot be
        /// created or written.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static int GetOrCreateRegistryDateAgeDays(Microsoft.Win32.RegistryKey rootKey, string subKeyPath, string valueName)
        {
            DateTime today = DateTime.Today;
            try
            {
                // The key is opened read-only first, so a value that is already present can be
                // read without needing write access.
                using (Microsoft.Win32.RegistryKey readKey = rootKey.OpenSubKey(subKeyPath, false))
                {
                    if (readKey != null)
                    {
                        object existingValue = readKey.GetValue(valueName, null);
                        if (existingValue is not null)
                        {
                            // The text must match yyyy-MM-dd exactly in the invariant culture,
                            // apart from surrounding spaces removed by Trim; a value with a time
                            // part or a different layout falls through to -2.
                            if (DateTime.TryParseExact(Convert.ToString(RuntimeHelpers.GetObjectValue(existingValue), CultureInfo.InvariantCulture).Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var savedDate))
                            {
                                TimeSpan ageSpan = today - savedDate.Date;
                                // Both dates are at midnight, so TotalDays is a whole number. Abs
                                // makes a saved date three days ahead of today count as 3, the
                                // same as one three days ago. A value saved today also gives 0,
                                // just like a newly created one.
                                return Math.Abs((int)Math.Round(ageSpan.TotalDays));
                            }

                            return -2;
                        }
                    }
                }

                using Microsoft.Win32.RegistryKey createKey = rootKey.CreateSubKey(subKeyPath, true);
                if (createKey == null)
                {
                    return -1;
                }

                // Writes the date in the same invariant yyyy-MM-dd layout that the read path
                // parses.
                createKey.SetValue(valueName, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                return 0;
            }
            catch (UnauthorizedAccessException ex)
            {
                ProjectData.SetProjectError(ex);
                UnauthorizedAccessException ua = ex;
                ProjectData.ClearProjectError();
                return -1;
            }
            catch (SecurityException ex)
            {
                ProjectData.SetProjectError(ex);
                SecurityException se = ex;
                ProjectData.ClearProjectError();
                return -1;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                ProjectData.ClearProjectError();
                return -1;
            }
        }

        /// <summary>
        /// Reads or sets whether the DefaultCredentialProvider policy names the id held in thecp.
        /// Both sides compare the stored text case-insensitively after trimming, and a missing key
        /// or value reads as false.
        /// </summary>
        public static bool MiteTiaIsDefault
        {
            get
            {
                string polkey = @"SOFTWARE\Policies\Microsoft\Windows\System\DefaultCredentialProvider";
                string thecp = "{00000000-bed3-44ed-b273-e7ac1850c663}";
                bool returnval = false;
                try
                {
                    RegistryKey checkPolKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(polkey);
                    if (checkPolKey != null)
                    {
                        var theval = Conversions.ToString(checkPolKey.GetValue("CredentialProvider"));
                        if (theval != null)
                        {
                            if (Operators.CompareString(theval, "", false) != 0)
                            {
                                if (Operators.CompareString(theval.ToLower().Trim(), thecp.ToLower().Trim(), false) == 0)
                                {
                                    returnval = true;
                                }
                            }
                        }

                        checkPolKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception e = ex;
                    ProjectData.ClearProjectError();
                }
                return returnval;
            }
            set
            {
                string polkey = @"SOFTWARE\Policies\Microsoft\Windows\System\DefaultCredentialProvider";
                string thecp = "{00000000-bed3-44ed-b273-e7ac1850c663}";
                try
                {
                    // CreateSubKey runs for both true and false, so the policy key exists after
                    // any assignment.
                    RegistryKey checkPolKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(polkey);
                    if (value == true)
                    {
                        if (checkPolKey != null)
                        {
                            checkPolKey.SetValue("CredentialProvider", thecp);
                            checkPolKey.Close();
                        }
                    }
                    else if (checkPolKey != null)
                    {
                        var theval = Conversions.ToString(checkPolKey.GetValue("CredentialProvider"));
                        if (theval != null)
                        {
                            if (Operators.CompareString(theval, "", false) != 0)
                            {
                                if (Operators.CompareString(theval.ToLower().Trim(), thecp.ToLower().Trim(), false) == 0)
                                {
                                    checkPolKey.SetValue("CredentialProvider", "");
                                    checkPolKey.DeleteValue("CredentialProvider");
                                }
                            }
                        }

                        checkPolKey.Close();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception e = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }
        /// <summary>
        /// Returns true when the cache holds "true" under "SmartLoginIsLicensedorg" with 600 as the
        /// second argument, and otherwise falls back to SmartLoginIsLicensedorg.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool SmartLoginIsLicensed()
        {
            bool returnvar = false;
            try
            {
                string returnval = "";
                returnval = Conversions.ToString(cacher.get_Second_Cacher("SmartLoginIsLicensedorg", 600L));
                if (returnval != null)
                {
                    if (Operators.CompareString(returnval, "true", false) == 0)
                    {
                        returnvar = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Only a positive result is written back to the cache, so while the check fails,
                // every call runs it again.
                if (returnvar == false)
                {
                    returnvar = SmartLoginIsLicensedorg();
                    if (returnvar == true)
                    {
                        try
                        {
                            cacher.set_Second_Cacher("SmartLoginIsLicensedorg", 600L, "true");
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception e = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                    else
                    {
                        // When the check fails, SendDNSPing runs on a background thread that is
                        // neither awaited nor joined, so the method returns false without waiting
                        // for it, and the thread does not keep the process alive.
                        Thread checkVer = new(() =>
                        {
                            try
                            {
                                codebdns.SendDNSPing();
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                Exception e = ex;
                                ProjectData.ClearProjectError();
                            }

                            return;
                        })
                        {
                            IsBackground = true,
                            Priority = ThreadPriority.AboveNormal
                        };
                        checkVer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                returnvar = false;
                ProjectData.ClearProjectError();
            }
            return returnvar;
        }


        /// <summary>
        /// Returns true only when the per-user registry value for User holds exactly "1". The name
        /// is trimmed and lowercased first, so " Admin " and "admin" share one entry; null or blank
        /// names return false.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public bool UsernamePasswordAllowed(string User)
        {
            bool returnval = false;
            if (User != null)
            {
                User = User.Trim().ToLower();
                if (Operators.CompareString(User, "", false) != 0)
                {
                    try
                    {
                        string val = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Filter\UserExceptions\" + User, true, false);
                        if (val == null)
                        {
                            val = "";
                        }
                        // A missing or unexpected value is reset to "0" and written back, so from
                        // then on the user has an entry that reads as not allowed.
                        if (Operators.CompareString(val, "0", false) != 0 & Operators.CompareString(val, "1", false) != 0)
                        {
                            val = "0";
                            PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Filter\UserExceptions\" + User, true, true, Conversions.ToString(0));
                        }
                        if (Operators.CompareString(val, "1", false) == 0)
                        {
                            returnval = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception e = ex;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            return returnval;
        }
    }
}
