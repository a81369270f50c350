using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DortaLia;
using Microsoft.VisualBasic.CompilerServices;
using MiroFensario;
using OtpNet;
using WebSSOLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The provider's X509, TOTP and Bluetooth logons, called late-bound as LogonUI calls them,
    /// for users linked by the admin forms.
    /// </summary>
    public class ProviderFactorTests
    {
        /// <summary>Calls a member of a new provider; the by-ref values come back in args.</summary>
        private static object Run(string member, object[] args)
        {
            object provider = ProviderTests.CreateProvider();
            try
            {
                return NewLateBinding.LateGet(provider, null, member, args, null, null, args.Select(a => true).ToArray());
            }
            finally
            {
                NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
            }
        }

        [Fact]
        public void X509LogonGivesTheLinkedPasswordForTheRightSecretOnly()
        {
            using (var form = X509Tests.OpenForm())
            {
                X509Tests.Fill(form, "bob", "corp", "Pa55word", "Pa55word", "4711");
                Assert.Equal("The credentials are linked to the certificate", X509Tests.Click(form, "store_Click"));
            }
            object[] logon = { @"corp\bob", "", "4711", "" };
            Run("X509_Password", logon);
            Assert.Equal(new object[] { @"corp\bob", "Pa55word", "4711", "" }, logon);

            logon = new object[] { @"corp\bob", "", "4712", "" };
            Run("X509_Password", logon);
            Assert.Equal(new object[] { "", "", "", "" }, logon);
        }

        [Fact]
        public void X509LogonFindsALocalUserGivenWithTheMachineName()
        {
            using (var form = X509Tests.OpenForm())
            {
                X509Tests.Fill(form, "carol", ".", "Carol1", "Carol1", "");
                X509Tests.Click(form, "store_Click");
            }
            object[] logon = { Environment.MachineName.ToLower() + @"\carol", "", "", "" };
            Run("X509_Password", logon);
            Assert.Equal(new object[] { @".\carol", "Carol1", "", "" }, logon);
        }

        private static string LinkTotp()
        {
            new TotpTests(); // a fresh data folder and the Windows accounts
            using (var form = new linkotpform())
            {
                Assert.Null(TotpTests.Link(form, "alice", "CORP", "Secret1"));
                return form.totp_key.Text;
            }
        }

        [Fact]
        public void TotpLogonTakesTheCurrentCodeAndRefusesAWrongOne()
        {
            var totp = new Totp(Base32Encoding.ToBytes(LinkTotp()));
            object[] logon = { @"CORP\alice", totp.ComputeTotp(), "", false, "" };
            Run("TOTPUser_Password", logon);
            Assert.Equal(new object[] { @"CORP\alice", "Secret1", "", true, "" }, logon);

            string wrong = totp.ComputeTotp(DateTime.UtcNow.AddHours(1));
            logon = new object[] { @"CORP\alice", wrong, "", false, "" };
            Run("TOTPUser_Password", logon);
            Assert.Equal(new object[] { @"CORP\alice", wrong, "", false, "" }, logon);
        }

        /// <summary>
        /// A second-factor file names the card it belongs to; with that card in the reader the
        /// provider finds its user. The form that writes such files is not in the tree: this one
        /// is linkotpform's token of the user with the card's serial added, in the 2FA folder.
        /// </summary>
        [Fact]
        public void Find2FaUserNamesTheUserOfTheCardInTheReader()
        {
            new TotpTests();
            using (var form = new linkotpform())
            {
                Assert.Null(TotpTests.Link(form, "alice", "CORP", "Secret1"));
                var userdata = (Dictionary<string, string>)typeof(linkotpform).GetField("userdata", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                userdata["cardserial"] = "04A1B2C3";
                typeof(linkotpform).GetMethod("EncryptAndStoreData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { @"corp\alice" });
            }
            File.Move(MiteTia_totp.GetUserFile(@"corp\alice"), MiteTia_totp.Get2FAFolder() + "corp@alice.04A1B2C3");

            string readers = Path.Combine(Path.GetTempPath(), "factortest-readers.json");
            File.WriteAllText(readers, "{\"readers\":[{\"name\":\"Reader A\",\"card\":{\"uid\":\"04A1B2C3\"}}]}");
            Environment.SetEnvironmentVariable("MIFARE_READERS", readers);
            ScardCache.set_ReaderCache(10, new List<string> { "Reader A" });
            helpercache.CardSerials.Clear();
            object provider = ProviderTests.CreateProvider();
            NfcTokenTests.Until(() => helpercache.CardSerials.Values.Contains("04A1B2C3"));

            object[] found = { "", "", "" };
            Assert.True((bool)NewLateBinding.LateGet(provider, null, "Find2FaUser", found, null, null, new[] { true, true, true }));
            Assert.Equal(new object[] { @"CORP\alice", "alice", "04A1B2C3" }, found);
            NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        /// <summary>Links a phone described in range (see BluetoothTests) to the user with Bluetooth2FA.</summary>
        private static string LinkPhone(string user, string domain)
        {
            string devices = BluetoothTests.Describe();
            string folder = Path.Combine(Path.GetTempPath(), "factortest-" + Guid.NewGuid().ToString("N"));
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\DataFolder", true, false, folder + @"\data");
            PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN", true, false, "0000");
            var form = BluetoothTests.ScanAndPair("1234");
            form.username.Text = user;
            form.domain.Text = domain;
            form.pass1.Text = "Secret1";
            form.pin1.Text = "";
            BluetoothTests.Call(form, "Connect_Click");
            return devices;
        }

        [Fact]
        public void APhoneInRangeLogsOnItsUserAndOneOutOfRangeDoesNot()
        {
            string devices = LinkPhone("alice", ".");
            object[] logon = { "alice", "", "", false, false, "0" };
            Run("Validate_Bluetooth", logon);
            Assert.Equal(new object[] { Environment.MachineName + @"\alice", "Secret1", "", true, false, "0" }, logon);

            File.WriteAllText(devices, File.ReadAllText(devices).Replace("\"pin\"", "\"inRange\": false, \"pin\""));
            logon = new object[] { "alice", "", "", false, false, "0" };
            Run("Validate_Bluetooth", logon);
            Assert.Equal(new object[] { "alice", "", "", false, false, "0" }, logon);
        }

        /// <summary>The tile names a domain user by the UPN (Get_UPN_From_SID); the phone was linked to the domain's short name.</summary>
        [Fact]
        public void APhoneLinkedToADomainUserLogsOnByTheUpn()
        {
            LinkPhone("alice", "CORP");
            object[] logon = { "alice@corp.example", "", "", false, false, "0" };
            Run("Validate_Bluetooth", logon);
            Assert.Equal(new object[] { @"CORP\alice", "Secret1", "", true, false, "0" }, logon);
        }
    }
}
