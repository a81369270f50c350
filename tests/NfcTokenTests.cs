using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DortaLia;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using MiroFensario;
using stickcredentials;
using Xunit;

namespace Tests
{
    public class NfcTokenTests : IDisposable
    {
        const string Serial = "04A1B2C3D4";
        private readonly string home = Path.Combine(Path.GetTempPath(), "nfctest-" + Guid.NewGuid().ToString("N"));

        public NfcTokenTests()
        {
            Directory.CreateDirectory(home + "/remote");
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\DataFolder", true, false, home + "\\data");
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\RemoteDataFolder", true, false, home + "\\remote");
            File.WriteAllText(home + "/accounts", "CORP\\jdoe:Secret1\n");
            Environment.SetEnvironmentVariable("SIGNIN_ACCOUNTS", home + "/accounts");
            // The reader name the other card tests use: the reader list is cached for a while.
            File.WriteAllText(home + "/readers.json", "{\"readers\":[{\"name\":\"Reader A\",\"card\":{\"uid\":\"" + Serial + "\"}}]}");
            Environment.SetEnvironmentVariable("MIFARE_READERS", home + "/readers.json");
            WebSSOLib.ScardCache.set_ReaderCache(10, new List<string> { "Reader A" });
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Wow6432Node\\Selravio"))
                key.SetValue("language", "en");
        }

        public void Dispose()
        {
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\RemoteDataFolder", true, false, "");
            Directory.Delete(home, true);
        }
        /// <summary>
        /// Runs a handler and returns the text of the message box it shows, closing the box.
        /// </summary>
        internal static string Answer(object form, string handler)
        {
            string text = null;
            Type boxType = typeof(MessageBox).Assembly.GetType("System.Windows.Forms.MessageBox+MessageBoxForm");
            EventHandler close = (s, e) =>
            {
                foreach (Form box in new ArrayList(Application.OpenForms))
                {
                    if (box.GetType() == boxType)
                    {
                        text = (string)boxType.GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        box.Close();
                    }
                }
            };
            Application.Idle += close;
            try
            {
                LicenceTests.Call(form, handler, null, EventArgs.Empty);
            }
            finally
            {
                Application.Idle -= close;
            }
            return text;
        }

        /// <summary>
        /// The tests' one wait: until done holds, with the test thread's messages pumped meanwhile,
        /// for up to a minute (a new machine's first run is slow).
        /// </summary>
        internal static bool Until(Func<bool> done)
        {
            bool held;
            for (DateTime end = DateTime.Now.AddMinutes(1); !(held = done()) && DateTime.Now < end; Thread.Sleep(50))
                Application.DoEvents();
            return held;
        }

        /// <summary>
        /// The provider as LogonUI creates it (examples/LogonHost: by its ProgId), once it has seen the card.
        /// </summary>
        internal static object ProviderWithCard(string serial)
        {
            // The program keeps the reader list for ten seconds; an earlier test may have left another.
            WebSSOLib.ScardCache.set_ReaderCache(10, new List<string> { "Reader A" });
            helpercache.CardSerials.Clear();
            object provider = Interaction.CreateObject("DortaLia.provider");
            Assert.True(Until(() => helpercache.CardSerials.Values.Contains(serial)));
            return provider;
        }

        /// <summary>
        /// The card logon with a PIN, late-bound as LogonHost calls it: the user and password it gives, or two blanks.
        /// </summary>
        internal static string[] CardLogon(object provider, string pin)
        {
            object[] logon = { "", pin, "", false, "", pin };
            NewLateBinding.LateCall(provider, null, "SerialUser_Password", logon, null, null, new[] { true, true, true, true, true, false }, true);
            return (bool)logon[3] ? new[] { (string)logon[0], (string)logon[1] } : new[] { "", "" };
        }

        /// <summary>
        /// Enrolment through NFCToken, then the card logon of the enrolled user with its PIN.
        /// </summary>
        [Fact]
        public void CardInTheReaderIsLinkedAndLogsOnItsUser()
        {
            object ignoreCard = false;
            using (NFCToken form = new NFCToken(ref ignoreCard))
            {
                LicenceTests.Call(form, "NFCToken_Load", null, EventArgs.Empty);
                Assert.True(Until(() => form.CardSerial.Text == Serial && form.store.Enabled));
                form.username.Text = "jdoe";
                form.domain.Text = "CORP";
                form.pass1.Text = form.pass2.Text = "Secret1";
                form.pin1.Text = form.pin2.Text = "4711";
                Assert.Equal("Validated credentials OK", Answer(form, "validatecredentials_Click"));
                Assert.Equal("Stored credentials OK", Answer(form, "store_Click"));
                foreach (MiteTia_Mifare reader in (MiteTia_Mifare[])typeof(NFCToken).GetField("ConnectedReaders", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form))
                    reader.Cleanup();
            }

            Assert.True(File.Exists(home + "/data/CodeBSerialCredentials/" + Serial + ".b64"));
            Assert.True(Until(() => File.Exists(home + "/remote/CodeBSerialCredentials/" + Serial + ".b64")));

            // TokenEdit and NFCAdmin open the file under the same key; the card and PIN open the password.
            var users = new Dictionary<string, StickUser>();
            TokenEdit.LoadTokenFile(Serial, ref users);
            Assert.Equal("Secret1" + DortaLia.stickcredentials.paddingstring, PlainHelper.AES_Decrypt(users["corp\\jdoe"].Token, Serial + "4711" + DortaLia.stickcredentials.paddingstring, false));
            using (NFCAdmin admin = new NFCAdmin())
            {
                LicenceTests.Call(admin, "NFCAdmin_Load", null, EventArgs.Empty);
                admin.tokenlist.SelectedIndex = admin.tokenlist.Items.IndexOf(Serial);
                Assert.Equal(new[] { "corp\\jdoe" }, admin.userlistbox.Items.Cast<string>());
            }

            object provider = ProviderWithCard(Serial);
            Assert.Equal(new[] { "CORP\\jdoe", "Secret1" }, CardLogon(provider, "4711"));
            NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        [Fact]
        public void DifferentPinsOrNoUserAreRefused()
        {
            object ignoreCard = true;
            using (NFCToken form = new NFCToken(ref ignoreCard))
            {
                form.CardSerial.Text = Serial;
                form.username.Text = "jdoe";
                form.domain.Text = "CORP";
                form.pass1.Text = form.pass2.Text = "Secret1";
                form.pin1.Text = "4711";
                form.pin2.Text = "4712";
                Assert.Equal("PINs do not match", Answer(form, "store_Click"));
                form.pin2.Text = "4711";
                form.username.Text = "";
                Assert.Equal("Username not set", Answer(form, "store_Click"));
            }
            Assert.False(Directory.Exists(home + "/data/CodeBSerialCredentials"));
        }
    }
}
