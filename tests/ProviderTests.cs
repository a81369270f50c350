using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DortaLia;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using stickcredentials;
using WebSSOLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The provider as LogonUI reaches it: created by its ProgId, called late-bound.
    /// </summary>
    public class ProviderTests
    {
        internal static object CreateProvider()
        {
            Assert.NotNull(typeof(PlainHelper).Assembly); // DortaLia is loaded, as COM would load it
            return Interaction.CreateObject("DortaLia.provider");
        }

        [Fact]
        public void TileStringComesFromItsRegistryOverride()
        {
            PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\Username", true, false, "Account");
            object provider = CreateProvider();
            Assert.Equal("Account", NewLateBinding.LateGet(provider, null, "UsernameString", new object[0], null, null, null));
            NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        /// <summary>
        /// The admin form enrols the card (its user's password under card serial + PIN); the card
        /// in the reader then logs that user on with the PIN, and not with another PIN.
        /// </summary>
        [Fact]
        public void CardInTheReaderLogsOnItsUserWithThePin()
        {
            string home = Path.Combine(Path.GetTempPath(), "providertest-" + Guid.NewGuid().ToString("N"));
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\DataFolder", true, false, home + @"\data");
            var admin = new NFCAdmin();
            Invoke(admin, "NFCAdmin_Load", admin, EventArgs.Empty);
            typeof(NFCAdmin).GetField("userlist", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(admin, new Dictionary<string, StickUser> { [@".\bob"] = new StickUser { Username = "bob", Domainname = "." } });
            admin.uname.Text = "bob";
            admin.domain.Text = ".";
            admin.spass1.Text = admin.spass2.Text = "Secret1";
            admin.spin1.Text = admin.spin2.Text = "1234";
            Invoke(admin, "update_token", "04A1B2C3", @".\bob");
            Assert.True(File.Exists(home + @"\data\CodeBSerialCredentials\04A1B2C3.b64"));

            string readers = home + "-readers.json";
            File.WriteAllText(readers, "{\"readers\":[{\"name\":\"Reader A\",\"card\":{\"uid\":\"04A1B2C3\"}}]}");
            Environment.SetEnvironmentVariable("MIFARE_READERS", readers);
            // The program keeps the reader list for ten seconds; an earlier test may have left another.
            ScardCache.set_ReaderCache(10, new List<string> { "Reader A" });
            helpercache.CardSerials.Clear();
            object provider = CreateProvider();
            NfcTokenTests.Until(() => helpercache.CardSerials.Values.Contains("04A1B2C3"));

            object[] logon = { "", "1234", "", false, "", "1234" };
            bool[] byRef = { true, true, true, true, true, false };
            NewLateBinding.LateCall(provider, null, "SerialUser_Password", logon, null, null, byRef, true);
            Assert.Equal(new object[] { Environment.MachineName + @"\bob", "Secret1", "", true, "04A1B2C3", "1234" }, logon);

            logon = new object[] { "", "9999", "", false, "", "9999" };
            NewLateBinding.LateCall(provider, null, "SerialUser_Password", logon, null, null, byRef, true);
            Assert.Equal(new object[] { "", "9999", "", false, "", "9999" }, logon);
            NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        private static void Invoke(object target, string name, params object[] args)
        {
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }
    }
}
