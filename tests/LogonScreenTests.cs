using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DortaLia;
using Xunit;

namespace Tests
{
    public class LogonScreenTests
    {
        static object Field(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }

        // The popup as the native side opens it; the credentials it raises, with the message loop running meanwhile.
        static NewCredentialsEventArgs Credentials(infobox box, Action meanwhile)
        {
            NewCredentialsEventArgs raised = null;
            box.NewCredentials += (sender, e) => raised = e;
            box.unhide();
            meanwhile();
            NfcTokenTests.Until(() => raised != null);
            box.unload();
            return raised;
        }

        [Fact]
        public void TheQrPopupRaisesTheLinkedUserForTheWwpassKey()
        {
            WwpassTests.Present("puid=user-77\nkey=" + WwpassTests.Key + "\n");
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\RemoteDataFolder", true, false, "");
            var linker = WwpassTests.Linker("S3cret!");
            WwpassTests.Click(linker, "LinkIT_Click");
            Assert.Equal("Success", WwpassTests.CloseMessageBox());

            NewCredentialsEventArgs raised = Credentials(new infobox(1UL), () => { });

            Assert.Equal(new[] { "CORP\\alice", "S3cret!" }, new[] { raised.Username, raised.Password });
        }

        // The phone scans the popup's QR code; its key names and opens the user's enrolment.
        [Fact]
        public void TheQrPopupRaisesTheEnrolledUserForThePhoneThatScansIt()
        {
            using (var net = new OidcTests())
            {
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\RemoteDataFolder", true, false, "");
                net.phone.Enrol("Alice", "CORP", "Secret 1");
                var box = new infobox(1UL);

                NewCredentialsEventArgs raised = Credentials(box, () =>
                {
                    net.WaitSubscribed((string)Field(box, "answertopic"));
                    Assert.True(net.phone.Scan((Bitmap)((InfoForm)Field(box, "_infopopup")).QRImage.Image));
                });

                Assert.Equal(new[] { "CORP\\Alice", "Secret 1" }, new[] { raised.Username, raised.Password });
            }
        }

        [Fact]
        public void WithoutAKeyTheMonitorShowsTheLicenceDialogAndWatchesNothing()
        {
            LicKey.set_Registry_LicenseCSV(LicKey.Products.SmartLogin, "", false, "");
            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\Licensing\\LastDisplay", true, false, "");
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\LicenseServer", true, false, "http://127.0.0.1:" + LicenceTests.FreePort() + "/api.ashx");
            var monitor = new WindowMonitor();
            bool shown = false;
            EventHandler close = (s, e) =>
            {
                foreach (Form dialog in new ArrayList(Application.OpenForms))
                {
                    if (dialog is licensing_larege && dialog.Visible)
                    {
                        shown = true;
                        dialog.Close();
                    }
                }
            };
            Application.Idle += close;
            try
            {
                LicenceTests.Call(monitor, "WindowMonitor_Load", monitor, EventArgs.Empty);
            }
            finally
            {
                Application.Idle -= close;
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\LicenseServer", true, false, "");
            }

            Assert.True(shown);
            Assert.Null(Field(monitor, "__watcher"));
            Assert.Null(Field(monitor, "__focus"));
            Assert.False(monitor.Timer1.Enabled);
        }
    }
}
