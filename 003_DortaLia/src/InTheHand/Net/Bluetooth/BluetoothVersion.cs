using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace InTheHand.Net.Bluetooth
{
	// Token: 0x020001FB RID: 507
	internal enum BluetoothVersion
	{
		// Token: 0x04001B63 RID: 7011
		Version10 = 0,
		// Token: 0x04001B64 RID: 7012
		Version11 = 1,
		// Token: 0x04001B65 RID: 7013
		Version12 = 2,
		// Token: 0x04001B66 RID: 7014
		Version20 = 3,
		// Token: 0x04001B67 RID: 7015
		Version21 = 4,
		// Token: 0x04001B68 RID: 7016
		Version30 = 5,
		// Token: 0x04001B69 RID: 7017
		Version40 = 6,
		// Token: 0x04001B6A RID: 7018
		Version41 = 7,
		// Token: 0x04001B6B RID: 7019
		Version42 = 8,
		// Token: 0x04001B6C RID: 7020
		Version50 = 9,
		// Token: 0x04001B6D RID: 7021
		Version51 = 10,
		// Token: 0x04001B6E RID: 7022
		Version52 = 11,
		// Token: 0x04001B6F RID: 7023
		Version53 = 12
	}
}
