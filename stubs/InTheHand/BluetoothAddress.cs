// Stand-in for 32feet's InTheHand.Net.BluetoothAddress: a 48-bit device address.
using System;
using System.Globalization;

namespace InTheHand.Net
{
    public sealed class BluetoothAddress
    {
        private readonly ulong _value;

        private BluetoothAddress(ulong value)
        {
            _value = value;
        }

        /// <summary>Accepts 12 hex digits, optionally split by ':' or '.' into six pairs.</summary>
        public static BluetoothAddress Parse(string bluetoothString)
        {
            if (bluetoothString is null)
                throw new ArgumentNullException(nameof(bluetoothString));
            string s = bluetoothString.Trim();
            if (s.Length == 17 && (s[2] == ':' || s[2] == '.'))
            {
                char sep = s[2];
                for (int i = 2; i < 17; i += 3)
                {
                    if (s[i] != sep)
                        throw new FormatException("Not a Bluetooth address: " + bluetoothString);
                }
                s = s.Replace(sep.ToString(), "");
            }
            if (s.Length != 12 || !ulong.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out ulong value))
                throw new FormatException("Not a Bluetooth address: " + bluetoothString);
            return new BluetoothAddress(value);
        }

        /// <summary>12 upper-case hex digits, no separators.</summary>
        public override string ToString()
        {
            return _value.ToString("X12", CultureInfo.InvariantCulture);
        }
    }
}
