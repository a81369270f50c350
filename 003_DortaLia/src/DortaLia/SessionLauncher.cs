using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Starts a program as LocalSystem on the desktop of the console session, with the right to
    /// set the clock, so that it can be used from the logon screen.
    /// </summary>
    internal static class SessionLauncher
    {
        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int TokenSessionId = 12;
        private const uint CREATE_NEW_CONSOLE = 0x10;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, ref IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess, IntPtr lpTokenAttributes, int ImpersonationLevel, int TokenType, ref IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetTokenInformation(IntPtr TokenHandle, int TokenInformationClass, ref uint TokenInformation, int TokenInformationLength);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, ref PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// The own token (LocalSystem in the credential provider) is copied, moved to the active
        /// console session and used to start the program on winsta0\default. The time privilege is
        /// granted to LocalSystem and enabled on the own token first, so the copy carries it
        /// enabled; failures there are ignored. Throws Win32Exception when the start fails, and
        /// DllNotFoundException where Windows is missing.
        /// </summary>
        public static void LaunchIntoSession1WithSystemtimePrivilege(string apppath, string arguments)
        {
            try
            {
                GrantTimePrivilege.GrantSystemSetTimePrivilege();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                PrivilegeEnabler.EnablePrivilege("SeSystemtimePrivilege");
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }

            IntPtr ownToken = IntPtr.Zero;
            IntPtr newToken = IntPtr.Zero;
            PROCESS_INFORMATION pi = new PROCESS_INFORMATION();
            try
            {
                if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ALL_ACCESS, ref ownToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "OpenProcessToken failed");
                }
                if (!DuplicateTokenEx(ownToken, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, ref newToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                }
                uint sessionId = WTSGetActiveConsoleSessionId();
                if (!SetTokenInformation(newToken, TokenSessionId, ref sessionId, 4))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "SetTokenInformation failed");
                }

                STARTUPINFO si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                si.lpDesktop = "winsta0\\default";
                // The program path is quoted, so a path with spaces stays one argument.
                string commandLine = "\"" + apppath + "\"" + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments);
                if (!CreateProcessAsUser(newToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_NEW_CONSOLE, IntPtr.Zero, null, ref si, ref pi))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
                }
            }
            finally
            {
                if (pi.hThread != IntPtr.Zero)
                    CloseHandle(pi.hThread);
                if (pi.hProcess != IntPtr.Zero)
                    CloseHandle(pi.hProcess);
                if (newToken != IntPtr.Zero)
                    CloseHandle(newToken);
                if (ownToken != IntPtr.Zero)
                    CloseHandle(ownToken);
            }
        }
    }
}
