using System;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Gives the LocalSystem account the SeSystemtimePrivilege right in local LSA policy; this
    /// needs administrator rights.
    /// </summary>
    internal static class GrantTimePrivilege
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(
            ref LSA_UNICODE_STRING systemName,
            ref LSA_OBJECT_ATTRIBUTES objectAttributes,
            uint desiredAccess,
            ref IntPtr policyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(
            IntPtr policyHandle,
            IntPtr accountSid,
            [MarshalAs(UnmanagedType.LPArray)] LSA_UNICODE_STRING[] userRights,
            uint countOfRights);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern long LsaClose(IntPtr handle);

        [DllImport("advapi32.dll")]
        private static extern long LsaNtStatusToWinError(long status);


        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WTSGetActiveConsoleSessionId();




        public static void GrantSystemSetTimePrivilege()
        {
            IntPtr policyHandle = IntPtr.Zero;

            LSA_OBJECT_ATTRIBUTES objAttrs = new LSA_OBJECT_ATTRIBUTES();
            LSA_UNICODE_STRING systemName = new LSA_UNICODE_STRING();

            // Access mask 3 is passed to LsaOpenPolicy as given.
            uint access = 3;

            // A zeroed LSA_UNICODE_STRING targets the local machine, and LSA expects the zeroed
            // object attributes.
            uint status = LsaOpenPolicy(ref systemName, ref objAttrs, access, ref policyHandle);

            if (status != 0)
                throw new Exception("LsaOpenPolicy failed with error: " + Conversions.ToString(LsaNtStatusToWinError((long)status)));

            System.Security.Principal.SecurityIdentifier sid =
                new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.LocalSystemSid,
                    null
                );

            byte[] sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);

            IntPtr sidPtr = Marshal.AllocHGlobal(sidBytes.Length);
            Marshal.Copy(sidBytes, 0, sidPtr, sidBytes.Length);

            LSA_UNICODE_STRING privilegeName = InitLsaString("SeSystemtimePrivilege");
            LSA_UNICODE_STRING[] rights = new[] { privilegeName };

            // The status of LsaAddAccountRights is not checked, so a failure to grant the right
            // passes silently.
            status = LsaAddAccountRights(policyHandle, sidPtr, rights, 1);

            // The policy handle, the SID buffer and the string buffer are freed only on this path.
            // An exception after LsaOpenPolicy would leak them.
            LsaClose(policyHandle);
            Marshal.FreeHGlobal(sidPtr);
            Marshal.FreeHGlobal(privilegeName.Buffer);
        }

        /// <summary>
        /// Length counts bytes without the terminator and MaximumLength includes it. For
        /// "SeSystemtimePrivilege" (21 chars) that gives 42 and 44. The caller frees Buffer with
        /// FreeHGlobal. A null string gives a zeroed struct with no buffer.
        /// </summary>
        public static LSA_UNICODE_STRING InitLsaString(string value)
        {
            LSA_UNICODE_STRING result = new LSA_UNICODE_STRING();
            if (value == null)
            {
                return result;
            }
            result.Buffer = Marshal.StringToHGlobalUni(value);
            // checked throws OverflowException for strings longer than 32766 chars, because the
            // byte count must fit a ushort.
            result.Length = checked((ushort)(value.Length * 2));
            result.MaximumLength = checked((ushort)(value.Length * 2 + 2));
            return result;
        }
    }


}
