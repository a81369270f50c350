using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DortaLia;
using Xunit;

namespace Tests
{
    public class LicenceTests
    {
        internal static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        internal static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
        }

        [Fact]
        public void KeyTypedIntoTheDialogIsCheckedOnlineAndTheRefusalClearsTheStoredProduct()
        {
            int port = FreePort();
            using (var server = new LicenceServer.LicenceServer(port))
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\LicenseServer", true, false, "http://127.0.0.1:" + port + "/api.ashx");
                // A product value stored earlier, and a recorded licence block.
                LicKey.set_Registry_LicenseCSV(LicKey.Products.unknown, "", false, "OLDKEY");
                LicKey.set_Registry_LicenseCSV(LicKey.Products.unknown, "", true, "OLDKEY");
                LicKey.set_Registry_LicenseCSV(LicKey.Products.SmartLogin, "", false, "");
                PlainHelper.set_RegistryRW_STR("HKCU\\Software\\Selravio\\127.0.0.2", true, true, "1");

                var dialog = new licensing_larege();
                ((TextBox)dialog.Controls.Find("newkey", true)[0]).Text = "ab12 cd34";
                Call(dialog, "SaveKey_Click", dialog, EventArgs.Empty);

                // The check resumes on the dialog's thread, as under the message loop.
                NfcTokenTests.Until(() => LicKey.get_Registry_LicenseCSV(LicKey.Products.unknown, "", true) == "");
                Assert.Contains(server.Requests, r => r.Contains("\"license\":\"ab12 cd34\"") && r.Contains("\"action\":\"register\""));
                Assert.Equal("", LicKey.get_Registry_LicenseCSV(LicKey.Products.unknown, "", false));
                Assert.Equal("", LicKey.get_Registry_LicenseCSV(LicKey.Products.unknown, "", true));
                Assert.Equal("0", PlainHelper.get_RegistryRW_STR("HKCU\\Software\\Selravio\\127.0.0.2", true, false));
                // No key is accepted, so none is stored and the dialog stays open.
                Assert.Equal("", LicKey.get_Registry_LicenseCSV(LicKey.Products.SmartLogin, "", false));
                Assert.False(dialog.IsDisposed);
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\LicenseServer", true, false, "");
            }
        }

        [Fact]
        public void TheDialogClosesItselfAfterThreeMinutes()
        {
            var dialog = new licensing_larege();
            dialog.Show();
            var timer = (System.Windows.Forms.Timer)dialog.GetType().GetField("_Timer1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
            Assert.True(timer.Enabled);
            Assert.Equal(180000, timer.Interval);
            Call(dialog, "Timer1_Tick", timer, EventArgs.Empty);
            Assert.False(dialog.Visible);
            Assert.False(timer.Enabled);
        }
    }
}
