using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using DortaLia;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Provider jobs that go over the network: the OIDC logon through the phone on the broker, and the licence usage ping.
    /// </summary>
    public class ProviderOnlineTests
    {
        [Fact]
        public void OidcLogonRedeemsTheEnrolmentThroughThePhoneButNotWhenThePhoneSignsWithAnotherKey()
        {
            using (var oidc = new OidcTests())
            {
                oidc.phone.Enrol("Alice", "CORP", "Secret 1");
                object provider = ProviderTests.CreateProvider();
                object[] logon = { "alice", "", "", false };
                bool[] byRef = { true, true, true, true };
                NewLateBinding.LateCall(provider, null, "OIDCUser_Password", logon, null, null, byRef, true);
                Assert.Equal(new object[] { @"CORP\Alice", "Secret 1", "", true }, logon);

                byte[] x = null, y = null, d = null, f = null;
                JoseHelper.GenerateECCKeys(ref x, ref y, ref d, ref f);
                oidc.phone.D = d;
                logon = new object[] { "alice", "", "", false };
                NewLateBinding.LateCall(provider, null, "OIDCUser_Password", logon, null, null, byRef, true);
                Assert.Equal(new object[] { "alice", "", "", false }, logon);
                NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
            }
        }

        [Fact]
        public void UsagePingOfAMachineThatPingedLongAgoReachesTheLicenceServer()
        {
            string key = "AB12 " + Guid.NewGuid().ToString("N").Substring(0, 8);
            List<string> requests = Ping(key, 1, out int hour);
            Assert.Contains(requests, r => r.Contains("\"license\":\"" + key + "\"") && r.Contains("\"action\":\"ping\""));
            Assert.Equal(Hours(), hour);
        }

        // The first call of a key only records the hour + 168, so that the 72-hour window opens a week later.
        [Fact]
        public void FirstUsagePingOfAKeyOnlyRecordsTheHour()
        {
            List<string> requests = Ping("AB12 " + Guid.NewGuid().ToString("N").Substring(0, 8), null, out int hour);
            Assert.Empty(requests);
            Assert.Equal(Hours() + 168, hour);
        }

        // Start_WebPing through the provider, for a fresh key (no in-memory mark) whose last ping hour is stored as given
        // (null: none), with the licence server on this machine; returns its requests once the stored hour has changed.
        private static List<string> Ping(string key, int? last, out int hour)
        {
            int port = LicenceTests.FreePort();
            string mark = (string)typeof(WebSSOLib.LicenseCheckerHTTP).GetMethod("GetSHA256Hash", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "StartWebPing" + key.Replace(" ", "").ToLower() });
            const string Cache = @"HKEY_CURRENT_USER\Software\MiteTia\Cache";
            using (var server = new LicenceServer.LicenceServer(port))
            {
                PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\LicenseServer", true, false, "http://127.0.0.1:" + port + "/api.ashx");
                if (last == null) Registry.CurrentUser.CreateSubKey(@"Software\MiteTia\Cache").DeleteValue(mark, false); else Registry.SetValue(Cache, mark, last, RegistryValueKind.DWord);
                object provider = ProviderTests.CreateProvider();
                NewLateBinding.LateCall(provider, null, "Start_WebPing", new object[] { key }, null, null, null, true);
                // Mono's registry keeps what an open key read: each look opens the key anew.
                NfcTokenTests.Until(() => !Equals(Registry.GetValue(Cache, mark, null), last));
                NfcTokenTests.Until(() => last == null || server.Requests.Count > 0);
                hour = (int)Registry.GetValue(Cache, mark, null);
                NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
                return server.Requests;
            }
        }

        private static int Hours()
        {
            return (int)Math.Floor((DateTime.Now - new DateTime(2026, 1, 1)).TotalHours);
        }
    }
}
