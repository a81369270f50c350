using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace InTheHand.Net.Bluetooth
{
	// Token: 0x020001F9 RID: 505
	internal enum BluetoothIoCapability
	{
		// Token: 0x04001B58 RID: 6999
		DisplayOnly,
		// Token: 0x04001B59 RID: 7001
		DisplayYesNo,
		// Token: 0x04001B5A RID: 7002
		KeyboardOnly,
		// Token: 0x04001B5B RID: 7003
		NoInputNoOutput = 3,
		// Token: 0x04001B5C RID: 7004
		Undefined = 255
	}
}
