using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
	// Token: 0x020003AD RID: 941
	[Serializable()]
	[global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
	internal sealed class SelravioSettings
	{
		// Token: 0x02000460 RID: 1120
		public enum aSetting
		{
			// Token: 0x04001216 RID: 4630
			TempPath
		}
	}
}
