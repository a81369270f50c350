// Stand-in for 32feet's InTheHand.Net.Sockets.BluetoothDeviceInfo: a device of the description
// (see Neighbourhood.cs), its properties read from the description when asked.
using System;
using System.Collections.Generic;

namespace InTheHand.Net.Sockets
{
    public sealed class BluetoothDeviceInfo
    {
        public BluetoothDeviceInfo(BluetoothAddress address)
        {
            DeviceAddress = address ?? throw new ArgumentNullException(nameof(address));
        }

        public BluetoothAddress DeviceAddress { get; }

        public string DeviceName => (string)Neighbourhood.Find(DeviceAddress)?["name"] ?? "";

        /// <summary>Paired (bonded) with this machine.</summary>
        public bool Authenticated => Neighbourhood.Paired(Neighbourhood.Find(DeviceAddress));

        /// <summary>Services set up on this machine for the device: its described services once it is paired.</summary>
        public IReadOnlyCollection<Guid> InstalledServices
        {
            get
            {
                var device = Neighbourhood.Find(DeviceAddress);
                return Neighbourhood.Paired(device) ? Neighbourhood.Services(device) : new List<Guid>();
            }
        }
    }
}
