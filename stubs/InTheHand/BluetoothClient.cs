// Stand-in for 32feet's InTheHand.Net.Sockets.BluetoothClient: discovery, paired devices and RFCOMM connections
// to the devices of the description (see Neighbourhood.cs). A connection is a state only; no data flows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace InTheHand.Net.Sockets
{
    public sealed class BluetoothClient
    {
        private bool _connected;

        /// <summary>Throws PlatformNotSupportedException when there is no radio (no description file).</summary>
        public BluetoothClient()
        {
            Neighbourhood.DescriptionFile();
        }

        /// <summary>An inquiry: the described devices that are in range.</summary>
        public IReadOnlyCollection<BluetoothDeviceInfo> DiscoverDevices()
        {
            return Neighbourhood.Devices()
                .Where(Neighbourhood.InRange)
                .Select(d => new BluetoothDeviceInfo(BluetoothAddress.Parse(Neighbourhood.Address(d))))
                .ToList();
        }

        /// <summary>The described devices marked paired, in range or not.</summary>
        public IEnumerable<BluetoothDeviceInfo> PairedDevices =>
            Neighbourhood.Devices()
                .Where(Neighbourhood.Paired)
                .Select(d => new BluetoothDeviceInfo(BluetoothAddress.Parse(Neighbourhood.Address(d))))
                .ToList();

        /// <summary>Succeeds when the device is in range and offers the service; else throws SocketException
        /// (10060 timed out: no such device in range; 10061 refused: service not offered).</summary>
        public void Connect(BluetoothAddress address, Guid service)
        {
            if (address is null)
                throw new ArgumentNullException(nameof(address));
            var device = Neighbourhood.Find(address);
            if (device is null || !Neighbourhood.InRange(device))
                throw new SocketException(10060);
            if (!Neighbourhood.Services(device).Contains(service))
                throw new SocketException(10061);
            _connected = true;
        }

        public bool Connected => _connected;

        public void Close()
        {
            _connected = false;
        }
    }
}
