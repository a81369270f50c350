using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security;

namespace DortaLia
{
    /// <summary>
    /// Same DPAPI-NG pattern as DpapiNgDomain, but the rule names only S-1-5-18, so only processes
    /// running as SYSTEM can decrypt.
    /// </summary>
    internal static class DpapiNgLocalSystemOnly
    {
        private const int ERROR_SUCCESS = 0;
        private const uint NCRYPT_SILENT_FLAG = 0x00000040;

        // Well-known strings
        private const string LOCAL_SYSTEM_SID = "S-1-5-18";

        // CNG DPAPI-NG prototypes
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptCreateProtectionDescriptor(
            string pwszDescriptorString,
            uint dwFlags,
            ref IntPtr phDescriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptCloseProtectionDescriptor(IntPtr hDescriptor);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptProtectSecret(
            IntPtr hDescriptor,
            uint dwFlags,
            byte[] pbData,
            uint cbData,
            IntPtr pMemPara,
            IntPtr hWnd,
            ref IntPtr ppbProtectedBlob,
            ref uint pcbProtectedBlob);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptUnprotectSecret(
            ref IntPtr phDescriptor,
            uint dwFlags,
            byte[] pbProtectedBlob,
            uint cbProtectedBlob,
            IntPtr pMemPara,
            IntPtr hWnd,
            ref IntPtr ppbData,
            ref uint pcbData);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Protects data for LocalSystem only (S-1-5-18).
        /// No user SID, no domain computers SID, no ACLs involved.
        /// </summary>
        /// <param name="plaintext">Bytes to protect.</param>
        /// <returns>Protected blob bytes.</returns>
        public static byte[] ProtectForLocalSystem(byte[] plaintext)
        {
            if (plaintext == null)
            {
                throw new ArgumentNullException(nameof(plaintext));
            }

            // Grant ONLY LocalSystem.
            // If you use SDDL directly, prefer the SID form for predictability:
            //   "SID=S-1-5-18"
            string sddl = string.Format("SID={0}", LOCAL_SYSTEM_SID);

            IntPtr hDescriptor = IntPtr.Zero;
            // Flags 0 means the descriptor is built from the SID rule string alone.
            int result = NCryptCreateProtectionDescriptor(sddl, 0, ref hDescriptor);
            if (result != ERROR_SUCCESS)
            {
                throw new InvalidOperationException(
                    string.Format("NCryptCreateProtectionDescriptor failed: 0x{0:X8}", result));
            }

            try
            {
                IntPtr pProtectedBlob = IntPtr.Zero;
                uint protectedLen = 0;

                // Do not use LOCAL_MACHINE scope; the protection is already constrained by SID rule.
                result = NCryptProtectSecret(
                    hDescriptor,
                    NCRYPT_SILENT_FLAG,
                    plaintext,
                    unchecked((uint)plaintext.Length),
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref pProtectedBlob,
                    ref protectedLen);

                // On failure nothing is allocated for the blob, and the outer finally still closes
                // the descriptor.
                if (result != ERROR_SUCCESS)
                {
                    throw new InvalidOperationException(
                        string.Format("NCryptProtectSecret failed: 0x{0:X8}", result));
                }

                try
                {
                    byte[] protectedBlob = new byte[protectedLen];
                    Marshal.Copy(pProtectedBlob, protectedBlob, 0, protectedBlob.Length);
                    return protectedBlob;
                }
                finally
                {
                    if (pProtectedBlob != IntPtr.Zero)
                    {
                        LocalFree(pProtectedBlob);
                    }
                }
            }
            finally
            {
                if (hDescriptor != IntPtr.Zero)
                {
                    NCryptCloseProtectionDescriptor(hDescriptor);
                }
            }
        }

        /// <summary>
        /// Unprotects a blob. This method assumes the caller is already LocalSystem.
        /// It does not check identity, because the blob itself already encodes SID rules.
        /// </summary>
        public static byte[] UnprotectForLocalSystem(byte[] protectedBlob)
        {
            if (protectedBlob == null)
            {
                throw new ArgumentNullException(nameof(protectedBlob));
            }

            // Optional diagnostic guard (NO SECURITY VALUE):
            // Give a clearer error than relying on NCRYPT failure when not SYSTEM.
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            // This check only fails early with a clear message; the blob's SID rule is what
            // actually limits who can decrypt.
            if (id == null || !id.IsSystem)
            {
                throw new SecurityException("UnprotectForLocalSystem must run under LocalSystem (SYSTEM).");
            }

            IntPtr hDescriptor = IntPtr.Zero;
            IntPtr pOutBlob = IntPtr.Zero;
            uint outLen = 0;

            int result = NCryptUnprotectSecret(
                ref hDescriptor,
                NCRYPT_SILENT_FLAG,
                protectedBlob,
                unchecked((uint)protectedBlob.Length),
                IntPtr.Zero,
                IntPtr.Zero,
                ref pOutBlob,
                ref outLen);

            if (result != ERROR_SUCCESS)
            {
                throw new InvalidOperationException(
                    string.Format("NCryptUnprotectSecret failed: 0x{0:X8}", result));
            }

            try
            {
                // outLen comes from the API; a zero-length secret gives back an empty array.
                byte[] plaintext = new byte[outLen];
                Marshal.Copy(pOutBlob, plaintext, 0, plaintext.Length);
                return plaintext;
            }
            finally
            {
                if (pOutBlob != IntPtr.Zero)
                {
                    LocalFree(pOutBlob);
                }

                if (hDescriptor != IntPtr.Zero)
                {
                    NCryptCloseProtectionDescriptor(hDescriptor);
                }
            }
        }
    }
}
