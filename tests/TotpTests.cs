using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DortaLia;
using MiroFensario;
using OtpNet;
using Xunit;

namespace Tests
{
    public class TotpTests
    {
        public TotpTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), "totptest-" + Guid.NewGuid().ToString("N")) + "\\data";
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\DataFolder", true, false, folder);
            string accounts = Path.Combine(Path.GetTempPath(), "totptest-accounts");
            File.WriteAllText(accounts, "CORP\\alice:Secret1\nbob:Secret2\n");
            Environment.SetEnvironmentVariable("SIGNIN_ACCOUNTS", accounts);
        }

        /// <summary>
        /// Fills the form and runs its "Link TOTP" handler; returns the text of the message box it
        /// showed (closed at once), or null when none opened.
        /// </summary>
        internal static string Link(linkotpform form, string user, string domain, string password, string key = "", string secret = "", string repeat = "")
        {
            form.GetType().GetMethod("linkotpform_Load", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
            form.username.Text = user;
            form.domain.Text = domain;
            form.pass1.Text = form.pass2.Text = password;
            form.totp_key.Text = key;
            form.pin1.Text = secret;
            form.pin2.Text = repeat;
            return NfcTokenTests.Answer(form, "store_Click");
        }

        [Fact]
        public void ALinkedSecretLogsOnWithTheCurrentCodeOnly()
        {
            string secret;
            using (var form = new linkotpform())
            {
                Assert.Null(Link(form, "alice", "CORP", "Secret1"));
                secret = form.totp_key.Text;
            }
            var totp = new Totp(Base32Encoding.ToBytes(secret));
            string user = "", domain = "", password = "";
            Assert.True(MiteTia_totp.GetUserDomainPass(ref user, ref domain, ref password, "corp\\alice", totp.ComputeTotp()));
            Assert.Equal(new[] { "alice", "CORP", "Secret1" }, new[] { user, domain, password });
            Assert.False(MiteTia_totp.GetUserDomainPass(ref user, ref domain, ref password, "corp\\alice", totp.ComputeTotp(DateTime.UtcNow.AddHours(1))));
            Assert.Equal("", password);
        }

        [Fact]
        public void AWrongWindowsPasswordIsRefusedAtLinking()
        {
            using (var form = new linkotpform())
            {
                Assert.Equal("Password wrong", Link(form, "alice", "CORP", "Secret2"));
                Assert.Equal("", form.totp_key.Text);
            }
            Assert.False(File.Exists(MiteTia_totp.GetUserFile("corp\\alice")));
        }

        [Fact]
        public void ALocalUserLinkedInOneCaseIsFoundTypedInAnother()
        {
            string secret;
            using (var form = new linkotpform())
            {
                Assert.Null(Link(form, "Bob", "", "Secret2"));
                secret = form.totp_key.Text;
            }
            var data = MiteTia_totp.LoadAndDecryptData("BOB");
            Assert.Equal(secret, data["totpkey"]);
            Assert.Equal(Environment.MachineName, data["domain"]);
        }

        // A key the user typed is linked as typed, also with the domain left empty; a repeated secret that differs is refused.
        [Fact]
        public void WhatTheUserTypesIsLinkedOrRefused()
        {
            using (var form = new linkotpform())
                Assert.Equal("Secrets do not match", Link(form, "bob", "", "Secret2", "", "1234", "4321"));
            Assert.False(File.Exists(MiteTia_totp.GetUserFile("bob")));
            using (var form = new linkotpform())
                Assert.Null(Link(form, "bob", "", "Secret2", "JBSWY3DPEHPK3PXP"));
            Assert.Equal("JBSWY3DPEHPK3PXP", MiteTia_totp.LoadAndDecryptData("bob")["totpkey"]);
        }
    }
}
