using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DortaLia;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using stickcredentials;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The stick is a folder bind-mounted onto itself: Mono on Linux reports no mount as Removable,
    /// so the tool lists the fixed drives, and the bind mount is one of them.
    /// </summary>
    public class StickTests : IDisposable
    {
        private readonly string stick = Path.Combine(Path.GetTempPath(), "sticktest-" + Guid.NewGuid().ToString("N"));
        private readonly string accounts = Path.Combine(Path.GetTempPath(), "sticktest-accounts");

        public StickTests()
        {
            Directory.CreateDirectory(stick);
            Run("mount", "--bind " + stick + " " + stick);
            File.WriteAllText(accounts, "CORP\\jdoe:Secret1\n");
            Environment.SetEnvironmentVariable("SIGNIN_ACCOUNTS", accounts);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\Wow6432Node\\Selravio"))
                key.SetValue("language", "en");
        }

        public void Dispose()
        {
            Run("umount", stick);
            Directory.Delete(stick, true);
        }

        private static void Run(string file, string args)
        {
            Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, file + " " + args + " failed (needs root)");
        }
        private static object Field(object form, string name)
        {
            return form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private sticktoken OpenOnStick()
        {
            sticktoken form = new sticktoken();
            LicenceTests.Call(form, "sticktoken_Load", null, EventArgs.Empty);
            form.drivebox.SelectedIndex = Array.IndexOf((string[])Field(form, "usb_drives"), stick);
            return form;
        }

        [Fact]
        public void StoredUserIsReturnedAtLogonWithItsPinOnly()
        {
            using (sticktoken form = OpenOnStick())
            {
                form.username.Text = "jdoe";
                form.domain.Text = "CORP";
                form.pass1.Text = form.pass2.Text = "Secret1";
                form.pin1.Text = form.pin2.Text = "4711";
                Assert.Equal("Stored credentials OK", NfcTokenTests.Answer(form, "store_Click"));
            }

            // The logon screen reaches the stick token through the provider, created by its ProgId.
            object provider = ProviderTests.CreateProvider();
            object[] logon = { "JDOE", "4711" };
            NewLateBinding.LateCall(provider, null, "User_Password", logon, null, null, new[] { true, true }, true);
            Assert.Equal(new object[] { "CORP\\jdoe", "Secret1" }, logon);
            logon = new object[] { "JDOE", "4712" };
            NewLateBinding.LateCall(provider, null, "User_Password", logon, null, null, new[] { true, true }, true);
            Assert.NotEqual("Secret1", logon[1]);
            NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        [Fact]
        public void ValidateReportsAWrongPassword()
        {
            using (sticktoken form = new sticktoken())
            {
                form.username.Text = "jdoe";
                form.domain.Text = "CORP";
                form.pass1.Text = form.pass2.Text = "Secret1";
                Assert.Equal("Validated credentials OK", NfcTokenTests.Answer(form, "validatecredentials_Click"));
                form.pass1.Text = form.pass2.Text = "Secret2";
                Assert.Equal("Could not validate credentials", NfcTokenTests.Answer(form, "validatecredentials_Click"));
            }
        }

        [Fact]
        public void ReadTokenListsTheUsersOnTheStick()
        {
            Dictionary<string, StickUser> users = new Dictionary<string, StickUser>
            {
                { "corp\\jdoe", new StickUser { Username = "jdoe", Domainname = "CORP" } },
                { ".\\anna", new StickUser { Username = "anna", Domainname = "." } },
            };
            Directory.CreateDirectory(stick + "/CodeBSerialCredentials");
            File.WriteAllText(stick + "/CodeBSerialCredentials/AB12CD.b64", PlainHelper.AES_Encrypt(JsonConvert.SerializeObject(users), "AB12CDSelravioCodeB123", false));

            using (sticktoken form = OpenOnStick())
                Assert.Equal(users.Keys, ((Dictionary<string, StickUser>)Field(form, "CredentialList")).Keys);
        }
    }
}
