/*
 * Checks whether the smart-card login software is licensed and starts its background setup, and
 * provides helpers that create and run a scheduled task that opens the date/time control panel,
 * start a program in session 1, record which card a user logged in with, and read on/off switches
 * from the registry. The licensing check stores a positive answer in
 * helpercache.SoftwareIsLicensed, so later calls return at once without repeating the work.
 * CreateTimeSettingTask and StartScheduledTask use the same default task name, SetTimeTask, so the
 * task has to be created before it can be run. The registry switches write a default of "1" or "0"
 * the first time they find no valid value, so later reads return the stored choice. Nearly every
 * step catches and discards its own exceptions, so a failure shows up only as a false result or a
 * skipped write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal partial class provider
    {
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static bool SmartLoginIsLicensedorg()
        {
            // Starts false and becomes true only through a licensed-user count above zero or a
            // grace check. Each of these paths also sets the shared cache flag.
            bool licensed = false;
            // The timing mark runs before the cache check, so it is recorded on every call,
            // including calls that return early.
            SimpleTiming.Mark();
            // Once any earlier call has set this flag, the method returns here and skips all the
            // thread starts and registry reads below.
            if (helpercache.SoftwareIsLicensed)
            {
                return true;
            }

            // Each setup task runs on its own background thread with its own empty catch. A
            // failing task cannot stop the license check, and because the threads are background
            // threads they do not keep the process alive. These threads are not joined, so the
            // method may return before they finish.
            new Thread(() =>
            {
                try
                {
                    PlainHelper.CreateSelravioKeys();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();

            new Thread(() =>
            {
                try
                {
                    EnableFastUserSwitching();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();

            new Thread(() =>
            {
                try
                {
                    DisableSelectiveUSBSuspend();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();

            new Thread(() =>
            {
                try
                {
                    ReaderWaitTime();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();

            new Thread(() =>
            {
                try
                {
                    Disable_SmartcardPlugAndPlay();
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();

            try
            {
                // The new instance is not kept. Only its construction runs before the static
                // license lookups below.
                new LicKey("LICENSE_KEY_SEED");
                LicKey.Products product = LicKey.Products.SmartLogin;
                string licenseCsv = LicKey.get_Registry_LicenseCSV(product, "", false);
                if (!string.IsNullOrEmpty(licenseCsv))
                {
                    try
                    {
                        string[] licenses;
                        // A value with no comma becomes a one-element array. For example, "K1,K2"
                        // gives two entries, and each gets its own Start_Web_Ping call.
                        if (!licenseCsv.Contains(","))
                        {
                            licenses = new string[] { licenseCsv };
                        }
                        else
                        {
                            licenses = Strings.Split(licenseCsv, ",", -1, CompareMethod.Binary);
                        }
                        foreach (string license in licenses)
                        {
                            Start_Web_Ping(license);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // The lambda captures the whole comma-separated string, not the single
                    // entries, and sends it in the background while the licensed-user check
                    // continues.
                    new Thread(() =>
                    {
                        try
                        {
                            codebdns.SendPing(licenseCsv);
                        }
                        catch (Exception)
                        {
                        }
                    }) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();

                    // Any count above zero is enough. A zero or negative count leaves licensed
                    // false and passes control to the grace check.
                    if (LicKey.get_Licensed_User(licenseCsv, product) > 0)
                    {
                        licensed = true;
                        helpercache.SoftwareIsLicensed = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // The grace check is consulted only after the registry licenses fail. It sets the
                // same cache flag, so later calls also skip the work while it holds.
                if (!licensed && IsGrace())
                {
                    licensed = true;
                    helpercache.SoftwareIsLicensed = true;
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (!licensed)
                {
                    // The dialog is shown first, and then the registry is read again, so a license
                    // entered in the dialog is picked up in this same call. DisplayLicenseDialog
                    // rate-limits itself, so the dialog may not appear.
                    DisplayLicenseDialog();
                    try
                    {
                        new LicKey("LICENSE_KEY_SEED");
                        LicKey.Products product = LicKey.Products.SmartLogin;
                        string licenseCsv = LicKey.get_Registry_LicenseCSV(product, "", false);
                        if (!string.IsNullOrEmpty(licenseCsv))
                        {
                            try
                            {
                                codebdns.SendPing(licenseCsv);
                            }
                            catch (Exception)
                            {
                            }
                            if (LicKey.get_Licensed_User(licenseCsv, product) > 0)
                            {
                                licensed = true;
                                helpercache.SoftwareIsLicensed = true;
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (!licensed)
                {
                    try
                    {
                        // When every path has failed, a ping with an empty license string is still
                        // sent before false is returned.
                        Start_Web_Ping("");
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return licensed;
        }

        /// <summary>
        /// Shows the licensing form at most once every 300 units of
        /// PlainHelper.SecondsFromMidnight. The time of the last showing is kept in the LastDisplay
        /// registry value.
        /// </summary>
        public static void DisplayLicenseDialog()
        {
            try
            {
                bool showDialog = false;
                string readBack = "";
                long now = PlainHelper.SecondsFromMidnight;
                // A null or empty value means the dialog has never been recorded as shown. That
                // case writes the current time and shows the dialog.
                string lastDisplay = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\Licensing\\LastDisplay", true, false);
                if (lastDisplay == null)
                {
                    lastDisplay = "";
                }
                if (lastDisplay == "")
                {
                    lastDisplay = Conversions.ToString(now);
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\Licensing\\LastDisplay", true, false, lastDisplay);
                    readBack = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\Licensing\\LastDisplay", true, false);
                    if (readBack == null)
                    {
                        readBack = "";
                    }
                    // The dialog is shown only if reading the value back returns exactly what was
                    // written. If the registry cannot be written, the dialog never appears, which
                    // avoids showing it on every call.
                    if (readBack == lastDisplay)
                    {
                        showDialog = true;
                    }
                }
                else
                {
                    // A value that is not numeric makes Conversions.ToLong throw. The outer catch
                    // absorbs that, and no dialog is shown.
                    long previous = Conversions.ToLong(lastDisplay);
                    // Math.Abs treats the gap the same in either direction. For example, previous
                    // 1000 and now 1400 give 400, which is over 300, so the dialog shows. Previous
                    // 1000 and now 1200 give 200, which is too soon. A stored value of zero or
                    // below never passes this test.
                    if (previous > 0L && Math.Abs(checked(now - previous)) > 300L)
                    {
                        lastDisplay = Conversions.ToString(now);
                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\Licensing\\LastDisplay", true, false, lastDisplay);
                        readBack = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\Licensing\\LastDisplay", true, false);
                        if (readBack == null)
                        {
                            readBack = "";
                        }
                        if (readBack == lastDisplay)
                        {
                            showDialog = true;
                        }
                    }
                }
                if (showDialog)
                {
                    new licensing_larege
                    {
                        TopMost = true,
                        StartPosition = FormStartPosition.CenterScreen
                    }.ShowDialog();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Wraps a value in double quotes so that a program parsing it by the usual Windows
        /// command-line rules receives the original text. Null becomes an empty pair of quotes.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
            {
                value = "";
            }
            var quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value)
            {
                // Backslashes are only counted at this point. How many to write depends on the
                // next character.
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes before a quote are doubled, and one more backslash escapes the quote
                // itself. Other backslashes are kept as they are. For example, a\"b gives 1*2+1 =
                // 3 backslashes before the quote, producing "a\\\"b".
                quoted.Append('\\', ch == '"' ? backslashes * 2 + 1 : backslashes);
                quoted.Append(ch);
                backslashes = 0;
            }
            // Trailing backslashes are doubled so that they do not escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Creates or replaces a task that opens timedate.cpl through control.exe and runs with the
        /// highest run level as the given account. Errors from schtasks are read and discarded, so
        /// the caller gets no signal of success or failure.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void CreateTimeSettingTask(string adminUsername, string adminPassword = "", string taskName = "SetTimeTask")
        {
            try
            {
                string program = "control.exe";
                string applet = "timedate.cpl";
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "schtasks.exe";
                if (adminPassword == null)
                {
                    adminPassword = "";
                }
                if (adminPassword.Trim() == "")
                {
                    // With no password, /RP is left out and schtasks receives only /RU. /F
                    // replaces an existing task with the same name, and /SC ONCE /ST 00:00 gives
                    // the task a schedule; StartScheduledTask is what actually triggers it.
                    startInfo.Arguments = "/Create /TN " + QuoteArgument(taskName) + " /TR \"" + program + " " + applet + "\" /SC ONCE /ST 00:00 /RL HIGHEST /F /RU " + QuoteArgument(adminUsername) + " ";
                }
                else
                {
                    // Every user-supplied value passes through QuoteArgument, so spaces or quotes
                    // in the name, account or password stay inside their own argument.
                    startInfo.Arguments = "/Create /TN " + QuoteArgument(taskName) + " /TR \"" + program + " " + applet + "\" /SC ONCE /ST 00:00 /RL HIGHEST /F /RU " + QuoteArgument(adminUsername) + " /RP " + QuoteArgument(adminPassword);
                }
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                // Both redirected streams are read to the end and then the process is waited on.
                // The call returns only after schtasks exits, so a following StartScheduledTask
                // finds the task already in place.
                using (Process process = Process.Start(startInfo))
                {
                    process.StandardOutput.ReadToEnd();
                    process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts a program in session 1 through SessionLauncher, after some basic checks on the
        /// path. Null arguments become empty.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void LaunchToSession1WithSystemtimePrivilege(string apppath, string arguments)
        {
            try
            {
                if (apppath == null)
                {
                    apppath = "";
                }
                if (arguments == null)
                {
                    arguments = "";
                }
                // A path containing a backslash must point to an existing file, or nothing is
                // started. A bare name such as "notepad.exe" is passed through without a file
                // check.
                if (apppath != "" && apppath.Contains("\\") && !File.Exists(apppath))
                {
                    apppath = "";
                }
                if (apppath != "")
                {
                    SessionLauncher.LaunchIntoSession1WithSystemtimePrivilege(apppath, arguments);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs the named task through schtasks /Run. Unlike CreateTimeSettingTask, it does not
        /// read the output or wait for exit, so it returns as soon as schtasks has started.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void StartScheduledTask(string TaskName = "SetTimeTask")
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "schtasks.exe",
                    Arguments = "/Run /TN " + QuoteArgument(TaskName),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records which card a user logged in with. It writes the user and card mappings to a
        /// cache in the registry and, when auto-update is on, appends the card serial to the user's
        /// Office name and to the Author value in each Office version found. With no card serial,
        /// nothing is written.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void UpdateOfficeKeys(string SID, string User, string CardSerial)
        {
            if (CardSerial == null)
            {
                CardSerial = "";
            }
            if (CardSerial.Trim() == "")
            {
                return;
            }

            if (SID == null)
            {
                SID = "";
            }
            if (User == null)
            {
                User = "";
            }

            try
            {
                // The SID is looked up from the user name only when no SID was given. If the
                // lookup fails, the SID becomes empty, and the empty check below ends the method.
                if (SID.Trim() == "" && User.Trim() != "")
                {
                    SID = SidHelper.GetSidFromUsername(User);
                }
            }
            catch (Exception)
            {
                SID = "";
            }

            try
            {
                if (string.IsNullOrEmpty(SID))
                {
                    return;
                }
                // Braces are removed so that a SID written as {S-1-...} can be used as a registry
                // path under HKU. A value with no hyphen is rejected.
                SID = SID.Replace("{", "");
                SID = SID.Replace("}", "");
                if (!SID.Contains("-"))
                {
                    return;
                }

                PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\LastCardUsed", false, false, CardSerial);

                string autoUpdate = "";
                try
                {
                    autoUpdate = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\AutoUpdateOfficeUser", true, false);
                    if (autoUpdate == null)
                    {
                        autoUpdate = "";
                    }
                    // A missing or invalid switch defaults to "1" and is stored, so auto-update is
                    // on until someone sets it to "0". If reading or writing throws, autoUpdate
                    // stays empty, and the method later returns before the Office changes.
                    if (autoUpdate != "1" && autoUpdate != "0")
                    {
                        autoUpdate = "1";
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\AutoUpdateOfficeUser", true, true, "1");
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    if (CardSerial != "" && User != "")
                    {
                        // A backslash would split the registry path, so it is replaced. For
                        // example, CORP\bob becomes CORP@bob in every cache key and value below.
                        string userKey = User.Replace("\\", "@");
                        // The five writes store the mapping in both directions: under the SID,
                        // card to user, user to card and the current user; under the user, the
                        // last card and the SID. Either side can be found from the other.
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\" + SID + "\\" + CardSerial, true, false, userKey);
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\" + SID + "\\" + userKey, true, false, CardSerial);
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\" + SID + "\\user", true, false, userKey);
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\" + userKey + "\\lastcard", true, false, CardSerial);
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\" + userKey + "\\sid", true, false, SID);
                    }
                }
                catch (Exception)
                {
                }

                if (autoUpdate != "1")
                {
                    return;
                }

                string userName = "";
                string backupUserName = "";
                string stampedName = "";

                try
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\AutoStart\\Systray", true, true, "1");
                }
                catch (Exception)
                {
                }

                try
                {
                    backupUserName = PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\Microsoft\\Office\\Common\\UserInfo\\BackupUserName", false, false);
                    if (backupUserName == null)
                    {
                        backupUserName = "";
                    }
                }
                catch (Exception)
                {
                    backupUserName = "";
                }

                try
                {
                    userName = PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\Microsoft\\Office\\Common\\UserInfo\\UserName", false, false);
                    if (userName == null)
                    {
                        userName = "";
                    }
                    // An empty Office user name falls back to the login name after its first
                    // backslash. For example, CORP\bob gives bob.
                    if (userName.Trim() == "")
                    {
                        userName = User;
                        if (userName.Contains("\\"))
                        {
                            userName = userName.Split('\\')[1];
                        }
                    }
                    // BackupUserName is written only while it is empty. The first real name is
                    // kept, and later calls start from it instead of from a name that already
                    // carries a serial.
                    if (userName.Trim() != "" && backupUserName.Trim() == "")
                    {
                        backupUserName = userName.Trim();
                        PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\Microsoft\\Office\\Common\\UserInfo\\BackupUserName", false, false, backupUserName);
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    // The card serial is appended to the backup name. For example, bob with serial
                    // 1234 gives "bob (1234)". If no backup name was found, the result is "
                    // (1234)".
                    stampedName = backupUserName + " (" + CardSerial + ")";
                    PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\Microsoft\\Office\\Common\\UserInfo\\UserName", false, false, stampedName);
                    PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\Microsoft\\Office\\Common\\UserInfo\\UseLocal", false, true, "1");
                }
                catch (Exception)
                {
                }

                // Versions 10.0 through 18.0 are tried one after another. Author is written only
                // where that version's MyDocuments value is set, and each version has its own
                // catch, so one failure does not stop the others.
                string[] officeVersions = { "10.0", "11.0", "12.0", "13.0", "14.0", "15.0", "16.0", "17.0", "18.0" };
                foreach (string officeVersion in officeVersions)
                {
                    try
                    {
                        string myDocuments = PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\Microsoft\\Office\\" + officeVersion + "\\Common\\General\\MyDocuments", false, false);
                        if (myDocuments == null)
                        {
                            myDocuments = "";
                        }
                        if (myDocuments.Trim() != "")
                        {
                            PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\Microsoft\\Office\\" + officeVersion + "\\Common\\General\\Author", false, false, stampedName);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Looks up a per-process exception switch stored in the registry under the lower-cased
        /// process name. Returns true only when the switch is "1". Null, blank or unreadable names
        /// return false.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool DontFilterThisProcess(string processname)
        {
            bool dontFilter = false;
            if (processname == null)
            {
                processname = "";
            }
            if (processname.Trim() != "")
            {
                try
                {
                    processname = processname.ToLower();
                    string setting = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Filter\\ProcessExceptions\\" + processname, true, false);
                    if (setting == null)
                    {
                        setting = "";
                    }
                    // When no valid value is stored, names starting with credentialuibroker,
                    // systempropertiesadvanced or consent default to "1" and every other name
                    // defaults to "0". The default is saved, so the next lookup reads the stored
                    // choice instead of working it out again.
                    if (setting.Trim() != "1" && setting.Trim() != "0")
                    {
                        if (processname.StartsWith("credentialuibroker"))
                        {
                            setting = "1";
                            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Filter\\ProcessExceptions\\" + processname, true, true, "1");
                        }
                        else if (processname.StartsWith("systempropertiesadvanced"))
                        {
                            setting = "1";
                            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Filter\\ProcessExceptions\\" + processname, true, true, "1");
                        }
                        else if (processname.StartsWith("consent"))
                        {
                            setting = "1";
                            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Filter\\ProcessExceptions\\" + processname, true, true, "1");
                        }
                        else
                        {
                            setting = "0";
                            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Filter\\ProcessExceptions\\" + processname, true, true, "0");
                        }
                    }
                    if (setting == "1")
                    {
                        dontFilter = true;
                    }
                }
                catch (Exception)
                {
                }
            }
            return dontFilter;
        }

        /// <summary>
        /// Reads the AllowPasswordChange switch. A missing or invalid value is stored as "1" and
        /// returned as true, so the feature is on until someone sets it to "0".
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool AllowPasswordChange()
        {
            bool allowed = false;
            string setting = "";
            string valueName = "AllowPasswordChange";
            try
            {
                setting = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\CP\\" + valueName, false, false);
                if (setting == null)
                {
                    setting = "";
                }
            }
            catch (Exception)
            {
                setting = "";
            }
            try
            {
                // The default is applied even if the read above threw. If saving it fails, the
                // method still returns true for this call.
                if (setting != "1" && setting != "0")
                {
                    setting = "1";
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\CP\\" + valueName, false, true, "1");
                }
            }
            catch (Exception)
            {
            }
            allowed = setting == "1";
            return allowed;
        }

        /// <summary>
        /// Follows the same read, default and store pattern as AllowPasswordChange, using the
        /// AllowPreLogonAccessProvider value. It returns false only when the stored value is
        /// exactly "0".
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool AllowPreLogonAccessProvider()
        {
            bool allowed = false;
            string setting = "";
            string valueName = "AllowPreLogonAccessProvider";
            try
            {
                setting = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\CP\\" + valueName, false, false);
                if (setting == null)
                {
                    setting = "";
                }
            }
            catch (Exception)
            {
                setting = "";
            }
            try
            {
                if (setting != "1" && setting != "0")
                {
                    setting = "1";
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\CP\\" + valueName, false, true, "1");
                }
            }
            catch (Exception)
            {
            }
            allowed = setting == "1";
            return allowed;
        }
    }
}
