// Stand-in for the Bluetooth radio and the devices around it (no 32feet type): they come from the JSON file named
// by the environment variable BLUETOOTH_DEVICES, read afresh on every call so a test can edit it:
//   {"devices":[{"address":"001122AABBCC","name":"Phone","paired":false,"pin":"1234",
//                "services":["00001101-0000-1000-8000-00805f9b34fb"],"inRange":true}]}
// "paired" defaults to false, "inRange" to true, a missing "pin" means the empty PIN. Pairing writes
// "paired": true back into the file. No variable or no file means no radio.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace InTheHand.Net
{
    internal static class Neighbourhood
    {
        private static readonly object Gate = new object();

        internal static string DescriptionFile()
        {
            string path = Environment.GetEnvironmentVariable("BLUETOOTH_DEVICES");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                throw new PlatformNotSupportedException("No Bluetooth radio: BLUETOOTH_DEVICES names no description file.");
            return path;
        }

        private static JObject Load()
        {
            return JObject.Parse(File.ReadAllText(DescriptionFile()));
        }

        private static List<JObject> Devices(JObject root)
        {
            return root["devices"] is JArray list ? list.OfType<JObject>().ToList() : new List<JObject>();
        }

        internal static List<JObject> Devices()
        {
            lock (Gate)
            {
                return Devices(Load());
            }
        }

        internal static string Address(JObject device)
        {
            return BluetoothAddress.Parse((string)device["address"]).ToString();
        }

        private static JObject Find(JObject root, BluetoothAddress address)
        {
            return Devices(root).FirstOrDefault(d => Address(d) == address.ToString());
        }

        internal static JObject Find(BluetoothAddress address)
        {
            lock (Gate)
            {
                return Find(Load(), address);
            }
        }

        internal static bool Paired(JObject device) => device is not null && ((bool?)device["paired"] ?? false);

        internal static bool InRange(JObject device) => device is not null && ((bool?)device["inRange"] ?? true);

        internal static List<Guid> Services(JObject device)
        {
            var services = new List<Guid>();
            if (device?["services"] is JArray list)
            {
                foreach (var s in list)
                    services.Add(Guid.Parse((string)s));
            }
            return services;
        }

        /// <summary>Pairs with a described device in range when the PIN is its PIN; marks it paired in the file.</summary>
        internal static bool Pair(BluetoothAddress address, string pin)
        {
            lock (Gate)
            {
                string path = DescriptionFile();
                JObject root = JObject.Parse(File.ReadAllText(path));
                JObject device = Find(root, address);
                if (device is null || !InRange(device))
                    return false;
                if (((string)device["pin"] ?? "") != (pin ?? ""))
                    return false;
                device["paired"] = true;
                File.WriteAllText(path, root.ToString(Formatting.Indented));
                return true;
            }
        }
    }
}
