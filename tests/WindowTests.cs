using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DortaLia;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The tray's changepw, message and time windows, built as their Showme starts build them.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void LocalPasswordChangesOnlyWithTheRightOldPassword()
        {
            string accounts = Path.Combine(Path.GetTempPath(), "changepw-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(accounts, "alice:OldPass1\n");
            Environment.SetEnvironmentVariable("SIGNIN_ACCOUNTS", accounts);
            try
            {
                using (changepass form = new changepass())
                {
                    LicenceTests.Call(form, "changepass_Load", null, EventArgs.Empty);
                    form.username.Text = "alice";
                    form.domain.Text = ".";
                    form.passwd.Text = "Wrong";
                    form.newpass1.Text = form.newpass2.Text = "NewPass2";
                    Assert.Equal("Invalid Password", NfcTokenTests.Answer(form, "okbutton_Click"));
                    Assert.Equal("alice:OldPass1\n", File.ReadAllText(accounts));
                    form.passwd.Text = "OldPass1";
                    Assert.Equal("Password change OK", NfcTokenTests.Answer(form, "okbutton_Click"));
                }
                Assert.Equal("alice:NewPass2\n", File.ReadAllText(accounts));
            }
            finally
            {
                File.Delete(accounts);
            }
        }

        [Fact]
        public void MessageIsTranslatedAndOkClosesOnlyAfterTheCountdown()
        {
            using (messageform form = new messageform())
            {
                bool closed = false;
                form.FormClosed += (s, e) => closed = true;
                form.TheTitle = " Selravio notice ";
                form.firstline = "Please restart Selravio";
                form.OKTimer = 2;
                form.Show();
                Assert.Equal("MiteTia notice", form.header.Text);
                Assert.Equal("Please restart MiteTia", form.line0.Text);
                Assert.Equal("OK (2)", form.OKButton.Text);

                LicenceTests.Call(form, "OKButton_Click", null, EventArgs.Empty);
                LicenceTests.Call(form, "Timer1_Tick", null, EventArgs.Empty);
                Assert.False(closed || form.OKButton.Enabled);
                Assert.Equal("OK (1)", form.OKButton.Text);
                LicenceTests.Call(form, "Timer1_Tick", null, EventArgs.Empty);
                Assert.True(form.OKButton.Enabled);
                Assert.Equal("OK", form.OKButton.Text);
                LicenceTests.Call(form, "OKButton_Click", null, EventArgs.Empty);
                Assert.True(closed);
            }
        }

        [Fact]
        public void ChosenZoneReachesTheWindowsCallWhoseFailureIsShown()
        {
            string localId = TimeZoneInfo.Local.Id;
            showtimebox box = new showtimebox();
            settime form = (settime)typeof(showtimebox).GetField("_infopopup", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            TimeZoneEntry zone = form.TimeZones.Items.Cast<TimeZoneEntry>().First(z => z.Id != localId);
            // The zone's record as Windows keeps it, so that ApplyTimeZone gets as far as SetTimeZoneInformation.
            string record = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones\\" + zone.Id;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(record))
            {
                key.SetValue("TZI", new byte[44]);
                key.SetValue("Std", "Test Standard Time");
                key.SetValue("Dlt", "Test Daylight Time");
            }
            try
            {
                form.TimeZones.SelectedItem = zone;
                LicenceTests.Call(form, "SetButton_Click", null, EventArgs.Empty);
                Assert.Equal("The time zone could not be set.", form.StatusLabel.Text);
                Assert.Equal(localId, TimeZoneInfo.Local.Id);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(record, false);
                box.unload();
            }
        }
    }
}
