using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
	// Token: 0x020003B5 RID: 949
	[Serializable()]
	[global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
	internal sealed class Win32Functions
	{
		// Token: 0x06002514 RID: 9492
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "CreateHardLink", SetLastError = true)]
		public static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

		// Token: 0x06002515 RID: 9493
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "CopyFile", SetLastError = true)]
		public static extern bool CopyFile(string lpExistingFileName, string lpNewFileName, bool bFailIfExists);

		// Token: 0x06002516 RID: 9494
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetFileAttributes", SetLastError = true)]
		public static extern int GetFileAttributes(string lpFileName);
	}
}
