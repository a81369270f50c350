// Stand-in for 32feet's InTheHand.Net.Bluetooth.BluetoothSecurity: pairing with a device of the description
// (see Neighbourhood.cs).
namespace InTheHand.Net.Bluetooth
{
    public static class BluetoothSecurity
    {
        /// <summary>True when the device is described, in range and the PIN is its PIN (null counts as "");
        /// the device is then marked paired in the description file.</summary>
        public static bool PairRequest(BluetoothAddress device, string pin = null)
        {
            return device is not null && Neighbourhood.Pair(device, pin);
        }
    }
}
