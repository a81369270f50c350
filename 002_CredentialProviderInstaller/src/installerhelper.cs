/*
 * Stops a fixed set of running programs and removes the current user's entries under a card-token
 * registry key, catching errors along the way. KillCredentialProviderProcesses first calls
 * DeleteCardTokenKeysForCurrentUser, then makes three passes over a list of executable names. Each
 * name goes to KillProcessByExeName, which queues KillProcessByExeName_org on the thread pool and
 * returns at once. Kills therefore run asynchronously, and the caller gets no signal when they
 * finish. Caught exceptions are set and then cleared through ProjectData, so none reaches the
 * caller.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.VisualBasic.Devices;

namespace CredentialProviderInstaller
{
    [StandardModule]
    internal sealed class installerhelper
    {
        public static void KillCredentialProviderProcesses()
        {
            checked
            {
                // Registry cleanup runs before any kill request, and its failure (for example, no
                // access to the machine hive) is swallowed so the kills still happen.
                try
                {
                    installerhelper.DeleteCardTokenKeysForCurrentUser();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                
                // The counter runs from 1 to 3, so the body runs three times; with seven names per
                // pass that queues 21 work items.
                int num = 1;
                do
                {
                    try
                    {
                        installerhelper.KillProcessByExeName("SelravioCSPProxy.exe");
                    }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }

                    try { installerhelper.KillProcessByExeName("MiteTiaScheduledTask.exe"); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    try { installerhelper.KillProcessByExeName("MiteTia_ScheduledTask.exe"); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    try { installerhelper.KillProcessByExeName("MiteTiaService.exe"); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    try { installerhelper.KillProcessByExeName("MiteTia_Service.exe"); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    try { installerhelper.KillProcessByExeName("mitetia_tray.exe"); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    try { installerhelper.KillProcessByExeName("codebtray.exe"); } catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    num++;
                }
                while (num <= 3);
            }   
        }

        /// <summary>
        /// Returns how many matching subkeys were deleted, or 0 when the card-token key does not
        /// exist.
        /// </summary>
        public static int DeleteCardTokenKeysForCurrentUser()
        {
            checked
            {
                int deleted = 0;
                string fullName = WindowsIdentity.GetCurrent().Name;
                string userName = fullName;
                // Strips a domain prefix: "DOMAIN\alice" gives "alice", while "DOMAIN\" keeps the
                // full name because the backslash is its last character.
                int backslash = fullName.IndexOf('\\');
                if (backslash >= 0 && backslash < fullName.Length - 1)
                {
                    userName = fullName.Substring(backslash + 1);
                }
                RegistryKey baseKey = null;
                RegistryKey cardTokenKey = null;
                try
                {
                    // The 64-bit view combined with the explicit WOW6432Node path reaches the
                    // 32-bit registry area whatever the bitness of this process.
                    baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                    // Opened writable because DeleteSubKeyTree needs write access.
                    cardTokenKey = baseKey.OpenSubKey("SOFTWARE\\WOW6432Node\\MiteTia\\CP\\CardToken", true);
                    if (cardTokenKey == null)
                    {
                        return 0;
                    }
                    string[] subKeyNames = cardTokenKey.GetSubKeyNames();
                    int checkedKeys = 0;
                    foreach (string subKeyName in subKeyNames)
                    {
                        checkedKeys++;
                        // Only the first 1000 subkey names are examined; the 1001st ends the loop.
                        if (checkedKeys > 1000)
                        {
                            break;
                        }
                        // For user "alice", the names "alice", "Alice@corp" and "DOMAIN\alice"
                        // match, but "alicex" does not.
                        if (string.Equals(subKeyName, userName, StringComparison.OrdinalIgnoreCase) || subKeyName.StartsWith(userName + "@", StringComparison.OrdinalIgnoreCase) || string.Equals(subKeyName, fullName, StringComparison.OrdinalIgnoreCase))
                        {
                            try
                            {
                                // Passing false means a subkey that is already gone does not
                                // throw; any other failure skips only this subkey and leaves the
                                // count unchanged.
                                cardTokenKey.DeleteSubKeyTree(subKeyName, false);
                                deleted++;
                            }
                            catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                        }
                    }
                }
                finally
                {
                    // The handles are closed even on the early return when the key is missing.
                    if (cardTokenKey != null) cardTokenKey.Close();
                    if (baseKey != null) baseKey.Close();
                }
                return deleted;
            }
        }

        public static void KillProcessByExeName(string exeFileName)
        {
            checked
            {
                // The name travels as the work-item state, and this method returns before any
                // process is examined.
                System.Threading.ThreadPool.QueueUserWorkItem(delegate (object state)
                {
                    try { KillProcessByExeName_org(Conversions.ToString(state)); }
                    catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    return;
                }, exeFileName);
            }
        }

        public static void KillProcessByExeName_org(string exeFileName)
        {
            checked
            {
                try
                {
                    // A bare name is completed, so "tray" becomes "tray.exe" before comparison.
                    if (!exeFileName.EndsWith(".exe"))
                    {
                        exeFileName += ".exe";
                    }
                    System.Diagnostics.Process[] array = System.Diagnostics.Process.GetProcesses();
                    for (int i = 0; i < array.Length; i++)
                    {
                        System.Diagnostics.Process process = array[i];
                        try
                        {
                            // Reading MainModule can throw for some processes, such as protected
                            // ones; the per-process catch keeps the scan going over the rest. The
                            // name comparison ignores case.
                            if (string.Equals(process.MainModule.ModuleName, exeFileName, StringComparison.OrdinalIgnoreCase))
                            {
                                process.Kill();
                            }
                        }
                        catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
                    }
                }
                catch (Exception ex) { ProjectData.SetProjectError(ex); ProjectData.ClearProjectError(); }
            }
        }
    }
}
