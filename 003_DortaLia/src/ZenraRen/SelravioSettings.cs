using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace ZenraRen
{
	// Token: 0x020000C5 RID: 197
	[Serializable()]
	[global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
	internal sealed class SelravioSettings
	{
		// Token: 0x02000224 RID: 548
		public enum aSetting
		{
			// Token: 0x04001263 RID: 4707
			TempPath
		}
	}
}
