using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace InTheHand.Net.Bluetooth
{
	// Token: 0x020001F8 RID: 504
	internal enum BluetoothAuthenticationRequirements
	{
		// Token: 0x04001B50 RID: 6992
		MITMProtectionNotRequired = 0,
		// Token: 0x04001B51 RID: 6993
		MITMProtectionRequired = 1,
		// Token: 0x04001B52 RID: 6994
		MITMProtectionNotRequiredBonding,
		// Token: 0x04001B53 RID: 6995
		MITMProtectionRequiredBonding,
		// Token: 0x04001B54 RID: 6996
		MITMProtectionNotRequiredGeneralBonding,
		// Token: 0x04001B55 RID: 6997
		MITMProtectionRequiredGeneralBonding,
		// Token: 0x04001B56 RID: 6998
		MITMProtectionNotDefined = 255
	}
}
