using System;
using System.Runtime.InteropServices;

namespace DortaLia
{
    /// <summary>
    /// Asks Netapi32 whether this machine is joined, and to what, for the local computer (server
    /// null).
    /// </summary>
    internal static class DomainHelper
    {
        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetGetJoinInformation(
            [MarshalAs(UnmanagedType.LPWStr)] string lpServer,
            ref IntPtr lpNameBuffer,
            ref NETSETUP_JOIN_STATUS BufferType);

        [DllImport("Netapi32.dll", SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        public enum NETSETUP_JOIN_STATUS
        {
            // The status is not known...
            NetSetupUnknownStatus = 0,
            // The computer is not joined...
            NetSetupUnjoined,
            // The computer belongs to a workgroup
            NetSetupWorkgroupName,
            // The computer belongs to a domain
            NetSetupDomainName
        };

        /// <summary>
        /// Mirrors NETSETUP_JOIN_STATUS, and the numeric values must match it for the second
        /// NetGetJoinInformation overload to marshal correctly.
        /// </summary>
        private enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetGetJoinInformation(string server, ref IntPtr domain, ref NetJoinStatus status);

        /// <summary>
        /// Returns the domain name only when the machine is domain-joined. It returns null on API
        /// failure, and null for workgroup or unjoined machines.
        /// </summary>
        public static string GetJoinedDomain()
        {
            IntPtr ptrName = IntPtr.Zero;
            NetJoinStatus status = NetJoinStatus.NetSetupUnknownStatus;

            try
            {
                if (NetGetJoinInformation(null, ref ptrName, ref status) != 0)
                    return null;

                if (status != NetJoinStatus.NetSetupDomainName)
                    return null;

                return Marshal.PtrToStringUni(ptrName);
            }
            finally
            {
                // The name buffer is allocated by the API and must be freed with NetApiBufferFree
                // on every path, including early returns.
                if (ptrName != IntPtr.Zero)
                    NetApiBufferFree(ptrName);
            }
        }

        /// <summary>
        /// Sets domainName whenever a name comes back, including a workgroup name, but returns true
        /// only for a domain join.
        /// </summary>
        public static bool IsMachineDomainJoined(ref string domainName)
        {
            domainName = null;
            IntPtr ptrName = IntPtr.Zero;
            NETSETUP_JOIN_STATUS status = NETSETUP_JOIN_STATUS.NetSetupUnknownStatus;

            try
            {
                if (NetGetJoinInformation(null, ref ptrName, ref status) != 0)
                    return false;

                if (ptrName != IntPtr.Zero)
                    domainName = Marshal.PtrToStringUni(ptrName);

                return status == NETSETUP_JOIN_STATUS.NetSetupDomainName;
            }
            finally
            {
                if (ptrName != IntPtr.Zero)
                    NetApiBufferFree(ptrName);
            }
        }
    }
}
