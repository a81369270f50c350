using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace ZenraRen
{
	// Token: 0x020000CC RID: 204
	[Serializable()]
	[global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
	internal sealed class Win32Functions
	{
		// Token: 0x060003F1 RID: 1009
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "CreateHardLink", SetLastError = true)]
		public static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

		// Token: 0x060003F2 RID: 1010
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CopyFile", SetLastError = true)]
		public static extern bool CopyFile(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);

		// Token: 0x060003F3 RID: 1011
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributes", SetLastError = true)]
		public static extern int GetFileAttributes(string lpFileName);
	}
}
