using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        [Fact]
        public void StartDeletesTheUsersCardTokenKeysAndStopsTheProductsProcesses()
        {
            const string path = "SOFTWARE\\WOW6432Node\\MiteTia\\CP\\CardToken";
            // DoAction names a user's key "user@domain"; a longer name that holds this one stays.
            string mine = Environment.UserName + "@" + Environment.UserDomainName, other = "token_someoneelse_1", longer = Environment.UserName + "2@" + Environment.UserDomainName;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey key = baseKey.CreateSubKey(path))
            {
                key.CreateSubKey(mine).Close();
                key.CreateSubKey(other).Close();
                key.CreateSubKey(longer).Close();
            }
            string dir = Path.Combine(Path.GetTempPath(), "installertest");
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "codebtray.exe");
            File.Copy("/bin/sleep", exe, true);
            Process process = Process.Start(new ProcessStartInfo(exe, "120") { UseShellExecute = false });

            CredentialProviderInstaller.Program.Main(new string[0]);

            Assert.True(NfcTokenTests.Until(() => process.HasExited));
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(path))
            {
                Assert.DoesNotContain(mine, key.GetSubKeyNames());
                Assert.Contains(other, key.GetSubKeyNames());
                Assert.Contains(longer, key.GetSubKeyNames());
            }
        }
    }
}
