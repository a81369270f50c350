using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace NorriZo
{
	// Token: 0x020000C0 RID: 192
	[Serializable()]
	[global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
	internal sealed class SelravioSettings
	{
		// Token: 0x0200021A RID: 538
		public enum aSetting
		{
			// Token: 0x04001214 RID: 4628
			TempPath
		}
	}
}
