using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DortaLia;
using Newtonsoft.Json;
using Xunit;
using ZenraRen;

namespace Tests
{
    public class BluetoothTests
    {
        const string Service = "00001101-0000-1000-8000-00805f9b34fb";

        internal static string Describe()
        {
            string path = Path.Combine(Path.GetTempPath(), "bluetooth-devices.json");
            File.WriteAllText(path, "{\"devices\":[{\"address\":\"001122AABBCC\",\"name\":\"Phone\",\"pin\":\"1234\",\"services\":[\"" + Service + "\"]}]}");
            Environment.SetEnvironmentVariable("BLUETOOTH_DEVICES", path);
            return path;
        }

        internal static void Call(Bluetooth2FA form, string handler)
        {
            typeof(Bluetooth2FA).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        // Lists the described phone (scan), selects it and pairs with the given PIN.
        internal static Bluetooth2FA ScanAndPair(string pin)
        {
            var form = new Bluetooth2FA();
            Call(form, "Bluetooth2FA_Load");
            Call(form, "Button2_Click");
            form.btdevices.SelectedIndex = form.btdevices.Items.IndexOf("001122AABBCC");
            form.PairingPin.Text = pin;
            Call(form, "pair_Click");
            return form;
        }

        [Fact]
        public void LinkingAPairedPhoneWritesTheTokenTheProviderReads()
        {
            Describe();
            string data = Path.Combine(Path.GetTempPath(), "bt-data");
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\DataFolder", true, false, data + @"\data");
            string token = Path.Combine(data, "data", "ZenraRen", "alice@" + Environment.MachineName + ".b64");
            File.Delete(token);

            var form = ScanAndPair("1234");
            Assert.True(form.Connect.Enabled);
            form.username.Text = "alice";
            form.domain.Text = ".";
            form.pass1.Text = "Secret1";
            form.pin1.Text = "";
            Call(form, "Connect_Click");

            // read back as provider.BluetoothLogon.cs Validate_Bluetooth does
            string key = "<TOKEN_KEY>";
            var fields = JsonConvert.DeserializeObject<Dictionary<string, string>>(PlainHelper.AES_Decrypt(File.ReadAllText(token), key + key));
            Assert.Equal("alice", fields["user"]);
            Assert.Equal("001122AABBCC", fields["deviceaddress"]);
            Assert.Equal(Service, fields["service"]);
            Assert.Equal("Secret1", PlainHelper.AES_Decrypt(fields["encpass"], "0000" + "001122aabbcc" + key));
        }

        [Fact]
        public void AWrongPinDoesNotPair()
        {
            string path = Describe();
            var form = ScanAndPair("9999");
            Assert.False(form.Connect.Enabled);
            Assert.True(form.pair.Enabled);
            Assert.DoesNotContain("\"paired\": true", File.ReadAllText(path));
        }
    }
}
