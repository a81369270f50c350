/*
 * Opens the Windows Date and Time control panel in the interactive console session. LaunchTimeCPL
 * first tries to enable a security privilege and to grant the set-time privilege. It then has
 * WMI's Win32_Process.Create start control.exe with timedate.cpl. Each step has its own try block,
 * so a failure neither stops the next step nor reaches the caller, and the true or false result of
 * the launch is ignored.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Management;
using System.Security.Principal;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal static class ProcessLauncher
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WTSGetActiveConsoleSessionId();

        public static void LaunchTimeCPL()
        {
            // The privilege calls come before the launch, and each is isolated, so a failed grant
            // still lets the control panel open.
            try
            {
                PrivilegeEnabler.EnablePrivilege("SeSecurityPrivilege");
            }
            catch (Exception ex)
            {
                // SetProjectError followed by ClearProjectError sets and then resets the Visual
                // Basic Err state, so the exception is dropped.
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                GrantTimePrivilege.GrantSystemSetTimePrivilege();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exc = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                LaunchProcessInActiveSession("control.exe", "timedate.cpl");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exe = ex;
                ProjectData.ClearProjectError();
            }
        }

        private static bool LaunchProcessInActiveSession(string exe, string args)
        {
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();
                // With args "timedate.cpl" the command line is "control.exe timedate.cpl"; null or
                // empty args leave just the executable.
                string commandLine = string.IsNullOrEmpty(args) ? exe : exe + " " + args;
                string workingDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
                var wmiClass = new ManagementClass("Win32_Process");
                var inParams = wmiClass.GetMethodParameters("Create");
                inParams["CommandLine"] = commandLine;
                var startupClass = new ManagementClass("Win32_ProcessStartup");
                var startupInstance = startupClass.CreateInstance();
                // ShowWindow 1 shows the window normally, and winsta0\default is the interactive
                // default desktop, where the console user can see the panel.
                startupInstance["ShowWindow"] = 1;
                startupInstance["WinstationDesktop"] = @"winsta0\default";
                inParams["ProcessStartupInformation"] = startupInstance;
                inParams["CurrentDirectory"] = workingDir;
                var outParams = wmiClass.InvokeMethod("Create", inParams, null);
                // Win32_Process.Create returns 0 on success and a nonzero code otherwise;
                // ProcessId is read only on success.
                uint retValue = System.Convert.ToUInt32(outParams["ReturnValue"]);
                if (retValue == 0u)
                {
                    uint processID = System.Convert.ToUInt32(outParams["ProcessId"]);
                    return true; // started
                }
                else
                {
                    return false; // failed (retValue = 0 means success)
                }
            }
            catch (Exception ex)
            {
                // Any WMI error, such as missing rights or a failed call, is reported as false.
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                ProjectData.ClearProjectError();
                return false;
            }
        }
    }
}
