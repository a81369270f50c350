using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DortaLia;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using MiroFensario;
using WebSSOLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The provider's card jobs as LogonUI runs them: the card events, the card count and the
    /// lookups through the smart-card CSP proxy (its stand-in lies in the tests' folder).
    /// </summary>
    public class ProviderCardTests
    {
        private const string Cards = "{\"cards\":[{\"serial\":\"04A1B2C3\",\"reader\":\"Reader A\",\"containers\":[{\"name\":\"bob-key\",\"upn\":\"bob@example.test\",\"thumbprint\":\"3F2A9C\"}]},"
            + "{\"serial\":\"04DDEEFF\",\"containers\":[{\"name\":\"eve-key\",\"upn\":\"eve@example.test\",\"thumbprint\":\"77AA\"}]}]}";

        /// <summary>
        /// A card put in the reader reaches the host's handler and is counted; an enrolled card's
        /// logon is ProviderTests' test, a card nobody enrolled logs no one on; its removal is
        /// reported, and after UnloadMifare the reader is no longer watched.
        /// </summary>
        [Fact]
        public void CardEventsReachTheHostUntilTheReadersAreUnloaded()
        {
            string home = NewHome();
            string readers = home + "-readers.json";
            File.WriteAllText(readers, "{\"readers\":[{\"name\":\"Reader A\"}]}");
            Environment.SetEnvironmentVariable("MIFARE_READERS", readers);
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\DelayCardRemovalEventSEC", true, true, "10");
            ScardCache.set_ReaderCache(10, new List<string> { "Reader A" });
            helpercache.CardSerials.Clear();
            object tile = ProviderTests.CreateProvider();
            var serials = new List<string>();
            int removals = 0;
            tile.GetType().GetEvent("NewCardSerialNumber").AddEventHandler(tile, new EventHandler<SerialNumberEventArgs>((sender, e) => serials.Add(e.SerialNumber)));
            tile.GetType().GetEvent("CardRemoved").AddEventHandler(tile, new provider.CardRemovedEventHandler(() => removals++));

            string inserted = "{\"readers\":[{\"name\":\"Reader A\",\"card\":{\"uid\":\"04DDEEFF\"}}]}";
            File.WriteAllText(readers, inserted);
            NfcTokenTests.Until(() => serials.Count == 1);
            Assert.Equal("04DDEEFF", serials[0]);
            Assert.Equal(1, NewLateBinding.LateGet(tile, null, "Cards", new object[0], null, null, null));
            object[] logon = { "", "1234", "", false, "", "1234" };
            NewLateBinding.LateCall(tile, null, "SerialUser_Password", logon, null, null, new[] { true, true, true, true, true, false }, true);
            Assert.Equal(new object[] { "", "1234", "", false, "", "1234" }, logon);

            File.WriteAllText(readers, "{\"readers\":[{\"name\":\"Reader A\"}]}");
            NfcTokenTests.Until(() => removals == 1);
            Assert.Equal(0, NewLateBinding.LateGet(tile, null, "Cards", new object[0], null, null, null));

            File.WriteAllText(readers, inserted);
            NfcTokenTests.Until(() => serials.Count == 2);
            NewLateBinding.LateCall(tile, null, "UnloadMifare", new object[0], null, null, null, true);
            File.WriteAllText(readers, "{\"readers\":[{\"name\":\"Reader A\"}]}");
            Thread.Sleep(1000);
            Assert.Equal(1, removals);
        }

        /// <summary>
        /// The proxy knows the card by its serial and finds the user's key container on the card
        /// in Reader A; the provider keeps what it found in the user's cache. The Kerberos data is
        /// the data folder's kerberos\store.json.
        /// </summary>
        [Fact]
        public void CardLookupsGoThroughTheCspProxy()
        {
            string home = NewHome();
            UseProxyCards();
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\CryptoProvider", true, false, "MiteTia Credential Provider");
            object tile = ProviderTests.CreateProvider();

            Assert.Equal(true, NewLateBinding.LateGet(tile, null, "DoesNFCCardExist", new object[] { "04a1b2c3" }, null, null, null));
            Assert.Equal(false, NewLateBinding.LateGet(tile, null, "DoesNFCCardExist", new object[] { "04000001" }, null, null, null));
            Assert.Equal("MiteTia Credential Provider", NewLateBinding.LateGet(tile, null, "KerberosCSP", new object[0], null, null, null));
            Assert.Equal(new object[] { true, "Reader A", "bob-key", "Found: Reader A / bob-key\r\n" }, Lookup(tile, "bob@example.test"));
            using (RegistryKey cache = Registry.CurrentUser.OpenSubKey(@"Software\MiteTia\Cache"))
                Assert.Equal(new object[] { "bob-key", "3F2A9C", "bob@example.test" }, new[] { cache.GetValue("LoginContainer"), cache.GetValue("LoginFinger"), cache.GetValue("LoginUPN") });

            Assert.Equal(home + @"\data\kerberos\", NewLateBinding.LateGet(tile, null, "CodeBKerberosFolder", new object[0], null, null, null));
            Assert.Equal(false, NewLateBinding.LateGet(tile, null, "HasKerberosData", new object[0], null, null, null));
            File.WriteAllText(home + "/data/kerberos/store.json", "{}");
            Assert.Equal(true, NewLateBinding.LateGet(tile, null, "HasKerberosData", new object[0], null, null, null));
            NewLateBinding.LateCall(tile, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        /// <summary>
        /// No lookup without an "@" in the UPN; a container on a card in no reader, or none for the
        /// UPN, is not found; a configured CSP whose image file exists turns the lookup off.
        /// </summary>
        [Fact]
        public void KerberosLookupNeedsAUpnACardInAReaderAndTheDefaultCsp()
        {
            string home = NewHome();
            UseProxyCards();
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\CryptoProvider", true, false, "MiteTia Credential Provider");
            object tile = ProviderTests.CreateProvider();

            Assert.Equal(new object[] { false, "", "", "UPN should contain @\r\n" }, Lookup(tile, "bob"));
            Assert.Equal(new object[] { false, "", "", "Did not find reader\r\n" }, Lookup(tile, "eve@example.test"));
            Assert.Equal(new object[] { false, "", "", "Did not find container\r\n" }, Lookup(tile, "carol@example.test"));

            File.WriteAllText(home + "-csp.dll", "");
            PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\Cryptography\Defaults\Provider\Other CSP\Image Path", false, false, home + "-csp.dll");
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\CryptoProvider", true, false, "Other CSP");
            Assert.Equal("Other CSP", NewLateBinding.LateGet(tile, null, "KerberosCSP", new object[0], null, null, null));
            Assert.Equal(new object[] { false, "", "", "wrong csp\r\n" }, Lookup(tile, "bob@example.test"));
            NewLateBinding.LateCall(tile, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        /// <summary>A fresh data folder; returns its parent (the data folder is home\data).</summary>
        private static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "providercard-" + Guid.NewGuid().ToString("N"));
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\DataFolder", true, false, home + @"\data");
            return home;
        }

        private static void UseProxyCards()
        {
            string file = Path.Combine(Path.GetTempPath(), "providercard-" + Guid.NewGuid().ToString("N") + "-cards.json");
            File.WriteAllText(file, Cards);
            Environment.SetEnvironmentVariable("CSPPROXY_CARDS", file);
        }

        /// <summary>KerberosContainerName as the tile calls it: the result, ReaderName, ContainerName, LoggingData.</summary>
        private static object[] Lookup(object tile, string upn)
        {
            object[] args = { upn, "", "", "1234", "", provider.NFCMatchingWhenEmpty.ReturnAny, "" };
            object found = NewLateBinding.LateGet(tile, null, "KerberosContainerName", args, null, null, new[] { false, true, true, false, false, false, true });
            return new[] { found, args[1], args[2], args[6] };
        }
    }
}
