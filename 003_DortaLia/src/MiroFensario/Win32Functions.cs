using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace MiroFensario
{
    // Token: 0x020000B3 RID: 179
    [Serializable()]
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
    internal sealed class Win32Functions
    {
        // Token: 0x06000360 RID: 864
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "CreateHardLink", SetLastError = true)]
        public static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        // Token: 0x06000361 RID: 865
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CopyFile", SetLastError = true)]
        public static extern bool CopyFile(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);

        // Token: 0x06000362 RID: 866
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributes", SetLastError = true)]
        public static extern int GetFileAttributes(string lpFileName);
	}
}
