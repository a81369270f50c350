using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DortaLia;
using Newtonsoft.Json;
using WWPassWrapper;
using Xunit;

namespace Tests
{
    public class WwpassTests
    {
        internal const string Key = "00112233445566778899aabbccddeeff0123456789abcdef0123456789abcdef";

        // The presented WWPass key (or error) for the wwpcpapi stand-in; a fresh data folder with no wwp folder yet.
        internal static string Present(string description)
        {
            string home = Path.Combine(Path.GetTempPath(), "wwpass-test");
            if (Directory.Exists(home)) Directory.Delete(home, true);
            Directory.CreateDirectory(home);
            File.WriteAllText(Path.Combine(home, "key.txt"), description);
            Environment.SetEnvironmentVariable("WWPASS_KEY", Path.Combine(home, "key.txt"));
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\DataFolder", true, false, home + "\\data");
            return Path.Combine(home, "data", "wwp");
        }

        internal static wwpasslinker Linker(string pass)
        {
            var form = new wwpasslinker();
            form.username.Text = "alice";
            form.domain.Text = "CORP";
            form.pass1.Text = pass;
            form.pass2.Text = pass;
            return form;
        }

        internal static void Click(wwpasslinker form, string handler)
        {
            typeof(wwpasslinker).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        // The form reports on the stand-in's thread with a message box: its caption, once closed.
        internal static string CloseMessageBox()
        {
            Form box = null;
            if (!NfcTokenTests.Until(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm")) != null))
                return null;
            string caption = box.Text;
            box.Invoke(new Action(box.Close));
            return caption;
        }

        [Fact]
        public void LinkedCredentialsAreAcceptedByTestOnlyWithTheirPassword()
        {
            string wwp = Present("puid=user-77\nkey=" + Key + "\n");
            var form = Linker("S3cret!");
            Click(form, "LinkIT_Click");
            Assert.Equal("Success", CloseMessageBox());

            // The file as the logon tile (infobox) reads it: puid.bin in the wwp folder, AES with the key, JSON.
            byte[] key = Enumerable.Range(0, 32).Select(i => Convert.ToByte(Key.Substring(2 * i, 2), 16)).ToArray();
            var stored = JsonConvert.DeserializeObject<Dictionary<string, string>>(PlainHelper.AES_Decrypt(File.ReadAllBytes(Path.Combine(wwp, "user-77.bin")), key));
            Assert.Equal(new[] { "alice", "CORP", "S3cret!" }, new[] { stored["username"], stored["domain"], stored["pass"] });

            Click(form, "testit_Click");
            Assert.Equal("Success", CloseMessageBox());
            form.pass1.Text = form.pass2.Text = "other";
            Click(form, "testit_Click");
            Assert.Equal("Problem", CloseMessageBox());
        }

        [Fact]
        public void AnErrorOfTheServiceRaisesProblemAndFreesTheForm()
        {
            Present("error=42 the key was refused\n");
            var form = Linker("S3cret!");
            Click(form, "LinkIT_Click");
            Assert.False(form.LinkIT.Enabled || form.pass1.Enabled);
            var ww = (wwpass)typeof(wwpasslinker).GetProperty("ww", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            string problem = null;
            ww.Problem += (description, error, user) => problem = error + " " + description;
            NfcTokenTests.Until(() => problem != null);
            Assert.Equal("42 the key was refused", problem);
            Assert.True(form.LinkIT.Enabled && form.testit.Enabled && form.pass1.Enabled && form.username.Enabled);
        }
    }
}
