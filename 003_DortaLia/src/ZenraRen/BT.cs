using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using InTheHand.Net;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;

namespace ZenraRen
{
    /// <summary>
    /// Bluetooth helper on the 32feet API: lists paired and nearby devices (reported through GotDevices),
    /// pairs with a PIN and connects to a device's RFCOMM service. Used by the Bluetooth2FA form and by the
    /// provider's Bluetooth logon.
    /// </summary>
    internal class BT
    {
        public delegate void GotDevicesEventHandler(ref BluetoothDeviceInfo[] DetectedDevices);

        public event GotDevicesEventHandler GotDevices;

        // Last lists read; the GotDevices handler reads both while it runs.
        public BluetoothDeviceInfo[] CurrentPairedDevices = null;
        public BluetoothDeviceInfo[] CurrentDevices = null;

        public BT() : base()
        {
        }

        /// <summary>Reads the paired devices into CurrentPairedDevices and reports them through GotDevices.</summary>
        public void Paired_Devices()
        {
            try
            {
                var client = new BluetoothClient();
                CurrentPairedDevices = client.PairedDevices.ToArray();
                client.Close();
                var DetectedDevices = CurrentPairedDevices;
                GotDevices?.Invoke(ref DetectedDevices);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>Discovers the devices in range into CurrentDevices, re-reads the paired ones, and reports the
        /// discovered ones through GotDevices.</summary>
        public void EnumDevs()
        {
            try
            {
                var client = new BluetoothClient();
                CurrentDevices = client.DiscoverDevices().ToArray();
                try
                {
                    CurrentPairedDevices = client.PairedDevices.ToArray();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                client.Close();
                var DetectedDevices = CurrentDevices;
                GotDevices?.Invoke(ref DetectedDevices);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex3 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Connects to the device at btAddress. With ServiceID set, only that service is tried; with an empty
        /// ServiceID, each service installed for the device is tried in turn and ServiceID is set to the one that
        /// answered. On success client holds the open connection (the caller closes it); else client is Nothing.
        /// </summary>
        public bool Connect(string btAddress, ref Guid ServiceID, ref BluetoothClient client)
        {
            bool Connected = false;
            client = null;
            try
            {
                if (btAddress is null)
                {
                    btAddress = "";
                }

                if (Operators.CompareString(btAddress.Trim(), "", false) != 0)
                {
                    var address = BluetoothAddress.Parse(btAddress.Trim());
                    var services = new List<Guid>();
                    if (ServiceID != Guid.Empty)
                    {
                        services.Add(ServiceID);
                    }
                    else
                    {
                        services.AddRange(new BluetoothDeviceInfo(address).InstalledServices);
                    }

                    foreach (Guid service in services)
                    {
                        var localclient = new BluetoothClient();
                        try
                        {
                            localclient.Connect(address, service);
                            if (localclient.Connected)
                            {
                                client = localclient;
                                ServiceID = service;
                                Connected = true;
                                break;
                            }

                            localclient.Close();
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex4 = ex;
                            try
                            {
                                localclient.Close();
                            }
                            catch (Exception ex5)
                            {
                                ProjectData.SetProjectError(ex5);
                                ProjectData.ClearProjectError();
                            }

                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex6 = ex;
                Connected = false;
                ProjectData.ClearProjectError();
            }

            return Connected;
        }

        /// <summary>
        /// Connects to the device at btAddress on the service given as GUID text (empty or not a GUID: any service
        /// installed for the device), sets service to the GUID that answered and closes the connection again.
        /// </summary>
        public bool DoConnect(string btAddress, ref string service)
        {
            bool Connected = false;
            try
            {
                var ServiceID = Guid.Empty;
                if (service is not null && Operators.CompareString(service.Trim(), "", false) != 0)
                {
                    if (!Guid.TryParse(service.Trim(), out ServiceID))
                    {
                        ServiceID = Guid.Empty;
                    }
                }

                BluetoothClient client = null;
                if (Connect(btAddress, ref ServiceID, ref client))
                {
                    Connected = true;
                    service = ServiceID.ToString();
                    try
                    {
                        client.Close();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex7 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex8 = ex;
                Connected = false;
                ProjectData.ClearProjectError();
            }

            return Connected;
        }

        /// <summary>Pairs with the device at btAddress using PIN (an empty PIN is passed as Nothing).</summary>
        public bool PairDevice(string btAddress, string PIN)
        {
            bool Paired = false;
            try
            {
                if (PIN is not null && Operators.CompareString(PIN.Trim(), "", false) == 0)
                {
                    PIN = null;
                }

                if (PIN is not null)
                {
                    PIN = PIN.Trim();
                }

                Paired = BluetoothSecurity.PairRequest(BluetoothAddress.Parse(btAddress.Trim()), PIN);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex9 = ex;
                Paired = false;
                ProjectData.ClearProjectError();
            }

            return Paired;
        }
    }
}
