/*
 * Encrypts a byte array with DPAPI-NG under a rule naming only the LocalSystem SID, and decrypts
 * such blobs. Protection can be called from any account and just builds the fixed descriptor,
 * while decryption first checks that the current Windows identity is SYSTEM and throws
 * SecurityException otherwise. Both directions copy the native result into a managed array and
 * release native memory with LocalFree in finally blocks, in the same pattern as DpapiNgDomain but
 * without any account lookup.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;

namespace MiroFensario
{
    internal static class DpapiNgLocalSystemOnly
    {
        // NCRYPT flag: prevents UI (Windows Hello/PIN/etc.)
        private const uint NCRYPT_SILENT_FLAG = 0x00000040;

        // Success code
        private const int ERROR_SUCCESS = 0;

        // Kept constant and unmodified
        private const string LOCAL_SYSTEM_SID = "S-1-5-18";

        // --- P/Invoke ---
        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptCreateProtectionDescriptor(string pwszDescriptorString, uint dwFlags, ref IntPtr phDescriptor);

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

        // --- Protect for LocalSystem only ---
        public static byte[] ProtectForLocalSystem(byte[] plaintext)
        {
            // Null is rejected, but an empty array is passed on with length 0.
            if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));

            // Exclusive access: ONLY SYSTEM
            string descriptor = $"SID={LOCAL_SYSTEM_SID}";

            IntPtr hDescriptor = IntPtr.Zero;
            // The descriptor string is SID=S-1-5-18. A failed create throws before the try, so the
            // outer finally only closes a handle that was created.
            int status = NCryptCreateProtectionDescriptor(descriptor, 0, ref hDescriptor);
            if (status != ERROR_SUCCESS)
                throw new InvalidOperationException($"NCryptCreateProtectionDescriptor failed: 0x{status:X8}");

            try
            {
                IntPtr protectedBlobPtr = IntPtr.Zero;
                uint protectedBlobSize = 0;

                status = NCryptProtectSecret(
                    hDescriptor,
                    NCRYPT_SILENT_FLAG,
                    plaintext, (uint)plaintext.Length,
                    IntPtr.Zero, IntPtr.Zero,
                    ref protectedBlobPtr, ref protectedBlobSize);

                if (status != ERROR_SUCCESS)
                    throw new InvalidOperationException($"NCryptProtectSecret failed: 0x{status:X8}");

                try
                {
                    // The blob is copied into managed memory before the finally calls LocalFree,
                    // so the returned array does not depend on the native buffer.
                    var blob = new byte[protectedBlobSize];
                    Marshal.Copy(protectedBlobPtr, blob, 0, blob.Length);
                    return blob;
                }
                finally
                {
                    if (protectedBlobPtr != IntPtr.Zero)
                        LocalFree(protectedBlobPtr);
                }
            }
            finally
            {
                // Runs after the inner finally and closes the descriptor whether protection
                // succeeded or threw.
                if (hDescriptor != IntPtr.Zero)
                    NCryptCloseProtectionDescriptor(hDescriptor);
            }
        }

        // --- Unprotect (LocalSystem only) ---
        // IMPORTANT: pass IntPtr.Zero for the descriptor; the blob already encodes SID=S-1-5-18.
        // Also abort if NOT running as SYSTEM.
        public static byte[] UnprotectForLocalSystem(byte[] protectedBlob)
        {
            if (protectedBlob == null) throw new ArgumentNullException(nameof(protectedBlob));

            // The identity check comes before any native call, so a non-SYSTEM caller gets
            // SecurityException instead of an NCrypt status code.
            var id = WindowsIdentity.GetCurrent();
            if (id == null || !id.IsSystem)
                throw new SecurityException("UnprotectForLocalSystem must run under LocalSystem (SYSTEM).");

            IntPtr phDescriptor = IntPtr.Zero; // not creating a descriptor
            IntPtr pUnprotectedData = IntPtr.Zero;
            uint cbData = 0;

            int status = NCryptUnprotectSecret(
                ref phDescriptor,
                NCRYPT_SILENT_FLAG,
                protectedBlob, (uint)protectedBlob.Length,
                IntPtr.Zero, IntPtr.Zero,
                ref pUnprotectedData, ref cbData);

            // A failed unprotect throws before the try, so the finally only runs once the call has
            // succeeded.
            if (status != ERROR_SUCCESS)
                throw new InvalidOperationException($"NCryptUnprotectSecret failed: 0x{status:X8}");

            try
            {
                // cbData from the native call sizes the copy; a zero-length secret gives an empty
                // array.
                var plaintext = new byte[cbData];
                Marshal.Copy(pUnprotectedData, plaintext, 0, plaintext.Length);
                return plaintext;
            }
            finally
            {
                if (pUnprotectedData != IntPtr.Zero)
                    LocalFree(pUnprotectedData);

                // Best-effort cleanup if internal descriptor handle is populated (usually it is not).
                if (phDescriptor != IntPtr.Zero)
                    NCryptCloseProtectionDescriptor(phDescriptor);
            }
        }
    }
}
