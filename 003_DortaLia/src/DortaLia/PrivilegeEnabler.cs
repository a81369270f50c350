using System;
using System.Runtime.InteropServices;

namespace DortaLia
{
    /// <summary>
    /// Enables a single named privilege on the current process token; throws Win32Exception on
    /// failure.
    /// </summary>
    internal static class PrivilegeEnabler
    {
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint TOKEN_QUERY = 0x0008;

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(
            IntPtr ProcessHandle,
            uint DesiredAccess,
            ref IntPtr TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool LookupPrivilegeValue(
            string lpSystemName,
            string lpName,
            ref LUID lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(
            IntPtr TokenHandle,
            bool DisableAllPrivileges,
            ref TOKEN_PRIVILEGES NewState,
            int BufferLength,
            IntPtr PreviousState,
            IntPtr ReturnLength);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Field order and types follow the native LUID layout; reordering them breaks marshalling.
        /// </summary>
        public struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        public struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Holds exactly one LUID_AND_ATTRIBUTES entry, so PrivilegeCount must stay 1.
        /// </summary>
        public struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        public static void EnablePrivilege(string privilegeName)
        {
            IntPtr hProcessToken = IntPtr.Zero;

            // Adjust is needed to change privileges and query to read them; a privilege can only
            // be enabled if the token already holds it.
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref hProcessToken))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Failed to open process token");
            }

            LUID privilegeLuid = new LUID();
            // A null system name looks the privilege up on the local machine.
            if (!LookupPrivilegeValue(null, privilegeName, ref privilegeLuid))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), $"Failed to look up privilege: {privilegeName}");
            }

            TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES();
            tp.PrivilegeCount = 1;
            tp.Privileges.Luid = privilegeLuid;
            tp.Privileges.Attributes = SE_PRIVILEGE_ENABLED;

            // Buffer length 0 with null previous-state pointers means the prior state is not
            // returned. A true result can still mean the privilege was not assigned, because the
            // API reports that through the last error rather than the return value.
            if (!AdjustTokenPrivileges(hProcessToken, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Failed to adjust token privileges");
            }
        }
    }
}
