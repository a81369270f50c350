/*
 * Checks whether a domain controller can be found for a given domain by calling the Windows
 * DsGetDcName function and freeing the result buffer it returns.
 */
using System;
using System.Net.NetworkInformation;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal class DcLocator
    {
        public DcLocator()
        {
        }

        private const uint DS_FORCE_REDISCOVERY = 0x00000001;
        private const uint DS_DIRECTORY_SERVICE_REQUIRED = 0x00000010;
        private const uint DS_RETURN_DNS_NAME = 0x40000000;
        [System.Runtime.InteropServices.DllImport("Netapi32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        private static extern int DsGetDcName(string ComputerName, string DomainName, IntPtr DomainGuid, string SiteName, uint Flags, ref IntPtr pDOMAIN_CONTROLLER_INFO);
        [System.Runtime.InteropServices.DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr Buffer);

        public static bool IsDcReachable(string domain)
        {
            IntPtr dcInfoPtr = IntPtr.Zero;
            try
            {
                // The flags ask for a controller that runs the directory service and for its name
                // in DNS form.
                uint flags = DS_DIRECTORY_SERVICE_REQUIRED | DS_RETURN_DNS_NAME;

                // Only a return code of 0 counts as reachable; any other code counts as
                // unreachable.
                return DsGetDcName(null, domain, IntPtr.Zero, null, flags, ref dcInfoPtr) == 0;
            }
            finally
            {
                // DsGetDcName allocates the result buffer, so it has to be released with
                // NetApiBufferFree. On failure the pointer stays zero and nothing is freed.
                if (dcInfoPtr != IntPtr.Zero)
                    NetApiBufferFree(dcInfoPtr);
            }
        }
    }
}
