using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace InTheHand.Net.Bluetooth
{
    // Token: 0x020001F7 RID: 503
    internal enum BluetoothAuthenticationMethod
    {
        // Token: 0x04001B4A RID: 6986
        Legacy = 1,
        // Token: 0x04001B4B RID: 6987
        OutOfBand,
        // Token: 0x04001B4C RID: 6988
        NumericComparison,
        // Token: 0x04001B4D RID: 6989
        PasskeyNotification,
        // Token: 0x04001B4E RID: 6990
        Passkey
    }
}
