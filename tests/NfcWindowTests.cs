using System;
using System.IO;
using System.Linq;
using DortaLia;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using Xunit;
using static Tests.NfcTokenTests;
using static Tests.LicenceTests;

namespace Tests
{
    /// <summary>
    /// The NFC token admin (tray part nfcadmin) on cards enrolled through NFCToken; the card logon follows its changes.
    /// </summary>
    public class NfcWindowTests : IDisposable
    {
        const string Serial = "04A1B2C3D4";
        const string OtherCard = "0455AA66";
        private readonly string home = Path.Combine(Path.GetTempPath(), "nfcwindow-" + Guid.NewGuid().ToString("N"));

        public NfcWindowTests()
        {
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\DataFolder", true, false, home + "\\data");
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\RemoteDataFolder", true, false, "");
            Directory.CreateDirectory(home);
            File.WriteAllText(home + "/accounts", ".\\alice:Secret1\nCORP\\jdoe:Pw-2024\n");
            Environment.SetEnvironmentVariable("SIGNIN_ACCOUNTS", home + "/accounts");
            File.WriteAllText(home + "/readers.json", "{\"readers\":[{\"name\":\"Reader A\",\"card\":{\"uid\":\"" + Serial + "\"}}]}");
            Environment.SetEnvironmentVariable("MIFARE_READERS", home + "/readers.json");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Wow6432Node\\Selravio"))
                key.SetValue("language", "en");
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        private static void Enrol(string serial, string user, string domain, string password, string pin)
        {
            object ignoreCard = true;
            using (NFCToken form = new NFCToken(ref ignoreCard))
            {
                form.CardSerial.Text = serial;
                form.username.Text = user;
                form.domain.Text = domain;
                form.pass1.Text = form.pass2.Text = password;
                form.pin1.Text = form.pin2.Text = pin;
                Assert.Equal("Stored credentials OK", Answer(form, "store_Click"));
            }
        }

        [Fact]
        public void AdminChangesAndDeletionsReachTheCardLogon()
        {
            Enrol(Serial, "alice", "", "Secret1", "2580");
            Enrol(Serial, "jdoe", "CORP", "Pw-2024", "1111");
            Enrol(OtherCard, "jdoe", "CORP", "Pw-2024", "1111");
            object provider = ProviderWithCard(Serial);
            string alice = Environment.MachineName + "\\alice";
            using (NFCAdmin admin = new NFCAdmin())
            {
                Call(admin, "NFCAdmin_Load", null, EventArgs.Empty);
                Assert.Equal(new[] { OtherCard, Serial }, admin.tokenlist.Items.Cast<string>().OrderBy(s => s));
                admin.tokenlist.SelectedIndex = admin.tokenlist.Items.IndexOf(Serial);
                Assert.Equal(new[] { ".\\alice", "corp\\jdoe" }, admin.userlistbox.Items.Cast<string>().OrderBy(s => s));

                // A new PIN needs the password typed with it: alone it changes nothing.
                admin.userlistbox.SelectedIndex = admin.userlistbox.Items.IndexOf(".\\alice");
                admin.spin1.Text = admin.spin2.Text = "3690";
                Call(admin, "updatetoken_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { alice, "Secret1" }, CardLogon(provider, "2580"));
                admin.spass1.Text = admin.spass2.Text = "NewPw-9";
                Call(admin, "updatetoken_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { "", "" }, CardLogon(provider, "2580"));
                Assert.Equal(new[] { alice, "NewPw-9" }, CardLogon(provider, "3690"));

                // A user shown with an action after another user keeps its own comment.
                admin.userlistbox.SelectedIndex = admin.userlistbox.Items.IndexOf("corp\\jdoe");
                admin.ActionBox.SelectedIndex = 1;
                admin.userlistbox.SelectedIndex = admin.userlistbox.Items.IndexOf(".\\alice");
                admin.comment.Text = "front desk";
                Call(admin, "updatetoken_Click", null, EventArgs.Empty);
                admin.userlistbox.SelectedIndex = admin.userlistbox.Items.IndexOf("corp\\jdoe");
                Assert.Equal("", admin.comment.Text);

                // A renamed user is stored under the new name only.
                admin.uname.Text = "jdoe2";
                Call(admin, "updatetoken_Click", null, EventArgs.Empty);
                admin.tokenlist.SelectedIndex = -1;
                admin.tokenlist.SelectedIndex = admin.tokenlist.Items.IndexOf(Serial);
                Assert.Equal(new[] { ".\\alice", "corp\\jdoe2" }, admin.userlistbox.Items.Cast<string>().OrderBy(s => s));

                admin.userlistbox.SelectedIndex = admin.userlistbox.Items.IndexOf("corp\\jdoe2");
                Call(admin, "deleteuser_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { "", "" }, CardLogon(provider, "1111"));
                Assert.Equal(new[] { alice, "NewPw-9" }, CardLogon(provider, "3690"));

                Call(admin, "deletetoken_Click", null, EventArgs.Empty);
                Assert.Equal(new[] { OtherCard }, admin.tokenlist.Items.Cast<string>());
                Assert.Equal(new[] { "", "" }, CardLogon(provider, "3690"));
            }
            NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
        }
    }
}
