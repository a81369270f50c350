using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using DortaLia;
using Microsoft.VisualBasic.CompilerServices;
using WebSSOLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The provider's tile texts, switches, users and files, as LogonUI reads them late-bound.
    /// </summary>
    public class ProviderSettingsTests
    {
        private const string Config = @"HKLM\Software\MiteTia\Config\";

        private static object Get(object provider, string member, params object[] args)
        {
            return NewLateBinding.LateGet(provider, null, member, args, null, null, null);
        }

        private static void Set(string path, string value)
        {
            PlainHelper.set_RegistryRW_STR(path, true, false, value);
        }

        private static void Unload(object provider)
        {
            NewLateBinding.LateCall(provider, null, "UnloadMifare", new object[0], null, null, null, true);
        }

        private static string NewDataFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "settingstest-" + Guid.NewGuid().ToString("N")) + @"\data";
            Set(@"HKLM\Software\MiteTia\DataFolder", folder);
            return folder;
        }

        private static void AddFile(string path, string text = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path.Replace('\\', '/')));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// A tile text left blank in the registry is seeded with its built-in text; with a language
        /// set, the translator returns the texts as they are (its word lists are empty) and only
        /// replaces the old brand name.
        /// </summary>
        [Fact]
        public void TileTextsAreSeededAndTranslatedForTheRegistryLanguage()
        {
            TranslatorTests.SetLanguage("de");
            var texts = new Dictionary<string, string>
            {
                ["UsernameString"] = "Username",
                ["FailedCredentials"] = "Please make sure that you present your token.",
                ["OptionalSecretOrPassword"] = "Optional Secret or Password",
                ["TOTPorPIN"] = "TOTP or PIN",
                ["ConfirmPassword"] = "Confirm Password",
                ["CodeBLogon"] = "MiteTia Logon",
                ["EnterYourCredentials"] = "Enter your credentials",
                ["UnmaskFields"] = "Unmask Fields",
            };
            object provider = ProviderTests.CreateProvider();
            foreach (var text in texts)
            {
                string value = @"HKLM\SOFTWARE\MiteTia\Strings\" + (text.Key == "UsernameString" ? "Username" : text.Key);
                Set(value, " ");
                Assert.Equal(text.Value, Get(provider, text.Key));
                Assert.Equal(text.Value, PlainHelper.get_RegistryRW_STR(value));
                Assert.Equal(text.Value, Get(provider, "TranslateIt", text.Value));
            }

            Set(@"HKLM\SOFTWARE\MiteTia\Strings\CodeBLogon", "Selravio Logon");
            object[] args = { Get(provider, "CodeBLogon") };
            NewLateBinding.LateCall(provider, null, "translate", args, null, null, new[] { true }, true);
            Assert.Equal("MiteTia Logon", args[0]);
            Assert.Equal("MiteTia Logon", Get(provider, "TranslateIt", "Selravio Logon"));
            Set(@"HKLM\SOFTWARE\MiteTia\Strings\CodeBLogon", "");
            Unload(provider);
        }

        /// <summary>
        /// Switches turned on in the registry, and enrolment files in the data folder, reach the tile.
        /// </summary>
        [Fact]
        public void SwitchesSetInTheRegistryReachTheTile()
        {
            string data = NewDataFolder();
            foreach (string folder in new[] { "ZenraRen", "totp", "OIDCCredentials", "CodeBSerialCredentials" })
                AddFile(data + @"\" + folder + @"\x.token");
            foreach (string flag in new[] { "HideShowCharacters", "HideUsernameField", "RestartSmartCardServiceIfNoReaderDetected", "AlwaysShowOptionalSecretField", "HideTOTPField", "DoNotAllowMagicWords", "Use_AD_altSecurityIdentities" })
                Set(Config + flag, "1");
            Set(Config + "HideOptionalSecretField", "0");
            Set(Config + "ActiveField", "2");
            Set(@"HKLM\SOFTWARE\MiteTia\Filter\UserExceptions\bob", "1");
            Set(@"HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN", "4321");

            object provider = ProviderTests.CreateProvider();
            foreach (string member in new[] { "HideShowCharacters", "HideUsernameField", "RestartSmartCardServiceIfNoReaderDetected", "Always_ShowOptionalSecretField", "Hide_TOTPField", "DoNotAllowMagicWords", "Is_OptionalSecretFieldRequired", "Use_AD_altSecurityIdentities", "UseTOTP", "UseOIDC", "UseBluetooth", "UseCardsOrCertificates" })
                Assert.True((bool)Get(provider, member), member);
            Assert.False((bool)Get(provider, "Hide_OptionalSecretField"));
            Assert.Equal(2, Get(provider, "ActiveField"));
            Assert.True((bool)Get(provider, "UsernamePasswordAllowed", " Bob "));
            Assert.Equal("4321", Get(provider, "DefaultSerialPIN"));
            Assert.Equal("00000000-bed3-44ed-b273-e7ac1850c663", Get(provider, "GetRegSTR", iprovider.CredentialProviderTypes.StandardCredentialsProvider));
            Assert.Equal("", Get(provider, "GetRegSTR", iprovider.CredentialProviderTypes.StandardCredentialsProviderFilter));
            Unload(provider);
        }

        /// <summary>
        /// A switch that is not exactly "0" or "1" is rewritten as "0"; the directory mapping switch
        /// defaults to "1" instead, and then always shows the optional secret field. A focus field
        /// that is no number becomes 0, a blank card PIN 0000, and a user's unreadable exception "0".
        /// </summary>
        [Fact]
        public void UnreadableSwitchesAreRewrittenWithTheirDefaults()
        {
            NewDataFolder();
            string[] flags = { "HideShowCharacters", "HideUsernameField", "RestartSmartCardServiceIfNoReaderDetected", "HideTOTPField", "DoNotAllowMagicWords", "AlwaysShowOptionalSecretField" };
            foreach (string flag in flags)
                Set(Config + flag, " 1");
            Set(Config + "Use_AD_altSecurityIdentities", "");
            Set(Config + "ActiveField", "second");
            Set(@"HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN", " ");
            Set(@"HKLM\SOFTWARE\MiteTia\Filter\UserExceptions\carol", "yes");

            object provider = ProviderTests.CreateProvider();
            foreach (string member in new[] { "HideShowCharacters", "HideUsernameField", "RestartSmartCardServiceIfNoReaderDetected", "Hide_TOTPField", "DoNotAllowMagicWords", "Hide_OptionalSecretField" })
                Assert.False((bool)Get(provider, member), member);
            Assert.False((bool)Get(provider, "UsernamePasswordAllowed", "carol"));
            Assert.True((bool)Get(provider, "Always_ShowOptionalSecretField"));
            Assert.Equal(0, Get(provider, "ActiveField"));
            Assert.Equal("0000", Get(provider, "DefaultSerialPIN"));
            Assert.All(flags, flag => Assert.Equal("0", PlainHelper.get_RegistryRW_STR(Config + flag)));
            Assert.Equal("1", PlainHelper.get_RegistryRW_STR(Config + "Use_AD_altSecurityIdentities"));
            Assert.Equal("0", PlainHelper.get_RegistryRW_STR(Config + "ActiveField"));
            Assert.Equal("0000", PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\CSP\DefaultSerialPIN"));
            Assert.Equal("0", PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Filter\UserExceptions\carol"));
            Unload(provider);
        }

        /// <summary>
        /// Without the always-show switches the optional secret field stays hidden while no
        /// enrolment folder holds files, and shows once one does.
        /// </summary>
        [Fact]
        public void OptionalSecretFieldShowsOnlyWhenAnEnrolmentNeedsIt()
        {
            string data = NewDataFolder();
            Set(Config + "Use_AD_altSecurityIdentities", "0");
            Set(Config + "AlwaysShowOptionalSecretField", "0");
            Set(Config + "HideOptionalSecretField", "0");
            object provider = ProviderTests.CreateProvider();
            foreach (string member in new[] { "Is_OptionalSecretFieldRequired", "UseTOTP", "UseOIDC", "UseBluetooth", "UseCardsOrCertificates" })
                Assert.False((bool)Get(provider, member), member);
            Assert.True((bool)Get(provider, "Hide_OptionalSecretField"));

            AddFile(data + @"\CodeBX509Credentials\bob.cer");
            Assert.True((bool)Get(provider, "Is_OptionalSecretFieldRequired"));
            Assert.False((bool)Get(provider, "Hide_OptionalSecretField"));
            Unload(provider);
        }

        /// <summary>
        /// A data folder setting without a backslash gives no OIDC or WWPass folder and no card
        /// files, and shows the optional secret field.
        /// </summary>
        [Fact]
        public void ADataFolderWithoutBackslashGivesNoFolders()
        {
            Set(@"HKLM\Software\MiteTia\DataFolder", "data");
            object provider = ProviderTests.CreateProvider();
            Assert.Equal("", Get(provider, "GetOIDCFolder"));
            Assert.Equal("", Get(provider, "GetWWPFolder"));
            Assert.False((bool)Get(provider, "UseCardsOrCertificates"));
            Assert.True((bool)Get(provider, "Is_OptionalSecretFieldRequired"));
            Unload(provider);
        }

        /// <summary>
        /// A user's principal name comes from the identity cache; the card tokens of the remote data
        /// folder are copied into the data folder, where FolderHasFiles and SortFilenames see them;
        /// the OIDC and WWPass folders are made under the data folder, and UseWWP turns WWPass
        /// Kerberos on.
        /// </summary>
        [Fact]
        public void UsersAndFilesComeFromTheIdentityCacheAndTheDataFolders()
        {
            string sid = "S-1-5-21-17-" + Guid.NewGuid().GetHashCode().ToString("X");
            string cache = @"HKLM\SOFTWARE\Microsoft\IdentityStore\Cache\" + sid + @"\IdentityCache\" + sid + @"\";
            PlainHelper.set_RegistryRW_STR(cache + "UserName", false, false, "bob@example.test");
            string data = NewDataFolder();
            string remote = data.Replace(@"\data", @"\remote");
            AddFile(remote + @"\CodeBSerialCredentials\04A1B2C3.b64");
            AddFile(remote + @"\CodeBSerialCredentials\notes.txt");
            AddFile(data + @"\CodeBSerialCredentials\bob.token");
            AddFile(data + @"\CodeBSerialCredentials\bob.cer");
            Set(Config + "UseWWP", "1");

            object provider = ProviderTests.CreateProvider();
            Assert.Equal("bob@example.test", Get(provider, "Get_UPN_From_SID", sid));
            CopyFromRemote(provider, remote, "CodeBSerialCredentials", "*.b64");
            string folder = data + @"\CodeBSerialCredentials";
            Assert.True((bool)Get(provider, "FolderHasFiles", folder));
            string[] files = Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();
            Assert.Equal(new[] { "bob.cer", "04A1B2C3.b64", "bob.token" }, Get(provider, "SortFilenames", files, ".cer"));
            Assert.Equal(data + @"\OIDCCredentials\", Get(provider, "GetOIDCFolder"));
            Assert.Equal(data + @"\wwp\", Get(provider, "GetWWPFolder"));
            Assert.True(Directory.Exists(data + @"\OIDCCredentials") && Directory.Exists(data + @"\wwp"));
            Assert.True((bool)Get(provider, "UseWWPassKerberos"));
            Set(Config + "UseWWP", "0");
            Unload(provider);
        }

        /// <summary>
        /// CopyRemoteFiles with the remote data folder set; the copies already made in this process
        /// and a remote folder found missing earlier are forgotten first.
        /// </summary>
        private static void CopyFromRemote(object provider, string remote, string folder, string extension)
        {
            helpercache.RemoteDataFolderNotAvailable = false;
            helpercache.CopiedAlready.Clear();
            Set(@"HKLM\Software\MiteTia\RemoteDataFolder", remote);
            try
            {
                NewLateBinding.LateCall(provider, null, "CopyRemoteFiles", new object[] { folder, extension }, null, null, null, true);
            }
            finally
            {
                Set(@"HKLM\Software\MiteTia\RemoteDataFolder", "");
            }
        }

        /// <summary>
        /// Only a remote file newer than the local one replaces it; an extension given without
        /// "*." still selects its files.
        /// </summary>
        [Fact]
        public void OnlyNewerRemoteFilesReplaceLocalOnes()
        {
            string data = NewDataFolder();
            string remote = data.Replace(@"\data", @"\remote");
            foreach (string name in new[] { "old", "new" })
            {
                AddFile(data + @"\totp\" + name + ".b64");
                AddFile(remote + @"\totp\" + name + ".b64", "remote");
                File.SetLastWriteTime(remote + @"\totp\" + name + ".b64", DateTime.Now.AddDays(name == "old" ? -1 : 1));
            }

            object provider = ProviderTests.CreateProvider();
            CopyFromRemote(provider, remote, "totp", "b64");
            Assert.Equal("x", File.ReadAllText(data + @"\totp\old.b64"));
            Assert.Equal("remote", File.ReadAllText(data + @"\totp\new.b64"));
            Unload(provider);
        }

        /// <summary>
        /// A remote data folder that does not exist is noted, and later copies are not tried.
        /// </summary>
        [Fact]
        public void AMissingRemoteFolderStopsFurtherCopies()
        {
            string data = NewDataFolder();
            string remote = data.Replace(@"\data", @"\remote");
            object provider = ProviderTests.CreateProvider();
            CopyFromRemote(provider, remote, "totp", "*.token");
            Assert.True(helpercache.RemoteDataFolderNotAvailable);

            AddFile(remote + @"\totp\bob.token");
            Directory.CreateDirectory(data + @"\totp");
            Set(@"HKLM\Software\MiteTia\RemoteDataFolder", remote);
            NewLateBinding.LateCall(provider, null, "CopyRemoteFiles", new object[] { "totp", "*.*" }, null, null, null, true);
            Set(@"HKLM\Software\MiteTia\RemoteDataFolder", "");
            Assert.False(File.Exists(data + @"\totp\bob.token"));
            helpercache.RemoteDataFolderNotAvailable = false;
            Unload(provider);
        }

        /// <summary>
        /// Without an extension to rank first, token files go last and the others keep their order.
        /// A user whose identity cache entry is gone is found from the copy stored at an earlier
        /// lookup; a name without "@" is no principal name.
        /// </summary>
        [Fact]
        public void TokenFilesSortLastAndStoredPrincipalNamesAnswerWithoutTheCache()
        {
            object provider = ProviderTests.CreateProvider();
            FileInfo[] files = { new FileInfo("b.token"), new FileInfo("c.pfx"), new FileInfo("a.b64") };
            var sorted = (FileInfo[])Get(provider, "SortFileInfos", files, "");
            Assert.Equal(new[] { "c.pfx", "a.b64", "b.token" }, sorted.Select(f => f.Name));

            string sid = "S-1-5-21-17-" + Guid.NewGuid().GetHashCode().ToString("X");
            Set(@"HKLM\Software\MiteTia\User\" + sid, "carol@example.test");
            Assert.Equal("carol@example.test", Get(provider, "Get_UPN_From_SID", sid));
            Set(@"HKLM\Software\MiteTia\User\" + sid, "carol");
            Assert.Equal("", Get(provider, "Get_UPN_From_SID", sid));
            Unload(provider);
        }

        /// <summary>
        /// GetObjectData hands over the readers the provider watches and the serial of the card now
        /// in each: a card put in while watching is listed, a card taken out is not.
        /// </summary>
        [Fact]
        public void GetObjectDataSerialisesTheWatchedReadersAndTheirCards()
        {
            string readers = Path.Combine(Path.GetTempPath(), "settingstest-" + Guid.NewGuid().ToString("N") + "-readers.json");
            // Readers A, B and C with the cards of the given serials (null: empty).
            Action<string[]> describe = cards => File.WriteAllText(readers, "{\"readers\":[" + string.Join(",", cards.Select((uid, i) =>
                "{\"name\":\"Reader " + "ABC"[i] + "\"" + (uid == null ? "" : ",\"card\":{\"uid\":\"" + uid + "\"}") + "}")) + "]}");
            describe(new[] { "04A1B2C3", "04D5E6F7", null });
            Environment.SetEnvironmentVariable("MIFARE_READERS", readers);
            ScardCache.set_ReaderCache(10, new List<string> { "Reader A", "Reader B", "Reader C" });
            helpercache.CardSerials.Clear();
            object provider = ProviderTests.CreateProvider();
            Func<object> serials = () =>
            {
                var info = new SerializationInfo(provider.GetType(), new FormatterConverter());
                NewLateBinding.LateCall(provider, null, "GetObjectData", new object[] { info, new StreamingContext(StreamingContextStates.All) }, null, null, null, true);
                Assert.Equal(new[] { "Reader A", "Reader B", "Reader C" }, info.GetValue("ReaderNames", typeof(string[])));
                return info.GetValue("ReaderSerial", typeof(string[]));
            };
            NfcTokenTests.Until(() => helpercache.CardSerials.Count == 2);
            Assert.Equal(new[] { "04A1B2C3", "04D5E6F7", "" }, serials());

            describe(new[] { null, "04D5E6F7", "0499AABB" });
            NfcTokenTests.Until(() => helpercache.CardSerials.ContainsKey("Reader C") && !helpercache.CardSerials.ContainsKey("Reader A"));
            Assert.Equal(new[] { "", "04D5E6F7", "0499AABB" }, serials());
            Unload(provider);
        }
    }
}
