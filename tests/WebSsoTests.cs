using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OtpNet;
using WebSSOLib;
using Xunit;

namespace Tests
{
    public class WebSsoTests
    {
        const string Key = "JBSWY3DPEHPK3PXP";

        // The vault lives under the local application data folder, which Mono takes from XDG_DATA_HOME.
        static void UseFreshVaultFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "websso-vault");
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        }

        static void DescribeReader(string card)
        {
            string path = Path.Combine(Path.GetTempPath(), "websso-readers.json");
            File.WriteAllText(path + ".tmp", "{\"readers\":[{\"name\":\"Reader A\"" + (card == null ? "" : ",\"card\":{\"uid\":\"" + card + "\"}") + "}]}");
            File.Copy(path + ".tmp", path, true);
            Environment.SetEnvironmentVariable("MIFARE_READERS", path);
            // The program keeps the reader list for ten seconds; an earlier test may have left another.
            ScardCache.set_ReaderCache(10, new List<string> { "Reader A" });
        }

        static string[] Ask(safe vault, string url)
        {
            string user = "", password = "", totp = "";
            bool autoSubmit = false;
            vault.AskForCredentials("{\"action\":\"getCredentials\",\"rpId\":\"shop.example\",\"origin\":\"https://shop.example\",\"url\":\"" + url + "\"}", ref user, ref password, ref autoSubmit, ref totp);
            return new[] { user, password, totp };
        }
        // Adds a user with the dialog's button; its input box is answered from another thread.
        static void AddUser(dialog manager, string name)
        {
            new Thread(() =>
            {
                for (int i = 0; i < 100; i++, Thread.Sleep(50))
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "New user").ToList())
                    {
                        box.Invoke(new Action(() => { box.Controls.OfType<TextBox>().First().Text = name; box.AcceptButton.PerformClick(); }));
                        return;
                    }
            }) { IsBackground = true }.Start();
            LicenceTests.Call(manager, "adduserbutton_Click", manager, EventArgs.Empty);
        }

        [Fact]
        public void ADomainAddedInTheDialogWithTwoAccountsIsSavedAndLoadedBack()
        {
            UseFreshVaultFolder();
            DescribeReader(null);
            var manager = new dialog();
            LicenceTests.Call(manager, "dialog_Load", manager, EventArgs.Empty);
            var window = new NewDomainForm { domainname = "https://Shop.Example/login?next=1", domainnotes = "the shop" };
            manager.GetType().GetProperty("DomainWindows", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(manager, window);
            LicenceTests.Call(manager, "DomainWindows_FormClosing", window, new FormClosingEventArgs(CloseReason.UserClosing, false));
            AddUser(manager, "alice");
            manager.userpassword.Text = "pw-a";
            manager.isDefaultUser.Checked = true;
            AddUser(manager, "bob");
            manager.userpassword.Text = "pw-b";
            manager.nfccardserial.Text = "04A1B2C3";
            manager.userotp.Text = "otpauth://totp/shop:bob?secret=" + Key + "&issuer=shop";
            LicenceTests.Call(manager, "SaveData_Click", manager, EventArgs.Empty);

            var vault = new safe();
            Assert.DoesNotContain("alice", File.ReadAllText(vault.DataFilePath));
            Assert.True(vault.LoadDataFromFile(vault.DataFilePath));
            VaultDomain shop = vault.DataSafe.Single(x => x.DomainRule == "shop.example");
            Assert.Equal(new[] { "the shop", "/login" }, new[] { shop.Notes, shop.AllowedPaths.Single().Pattern });
            Assert.Equal(new[] { "alice pw-a True  ", "bob pw-b False 04A1B2C3 " + Key },
                shop.Accounts.Select(a => a.Username + " " + a.Password + " " + a.IsDefault + " " + a.AssignedNFCCard + " " + a.OTPKey));

            // Opened again, the chosen domain shows its first account.
            var again = new dialog();
            LicenceTests.Call(again, "dialog_Load", again, EventArgs.Empty);
            again.domainlist.SelectedIndex = -1;
            again.domainlist.SelectedIndex = again.domainlist.Items.IndexOf("shop.example");
            Assert.Equal("pw-a", again.userpassword.Text);
        }

        [Fact]
        public void LookupGivesTheCardAccountWhileItsCardLiesInTheReaderElseTheDefault()
        {
            UseFreshVaultFolder();
            DescribeReader("04A1B2C3");
            var domain = new VaultDomain { DomainRule = "shop.example" };
            domain.AllowedPaths.Add(new PathRule { Pattern = "/login" });
            domain.Accounts.Add(new VaultAccount { Username = "alice", Password = "pw-a", IsDefault = true });
            domain.Accounts.Add(new VaultAccount { Username = "bob", Password = "pw-b", OTPKey = Key, AssignedNFCCard = "04A1B2C3" });
            var writer = new safe { DataSafe = new List<VaultDomain> { domain } };
            Assert.True(writer.SaveDataToFile(writer.DataFilePath));

            var vault = new safe();
            string[] found = Ask(vault, "https://shop.example/login?next=1");
            Assert.Equal(new[] { "bob", "pw-b" }, new[] { found[0], found[1] });
            Assert.Contains(found[2], new[] { new Totp(Base32Encoding.ToBytes(Key)).ComputeTotp(DateTime.UtcNow.AddSeconds(-2)), new Totp(Base32Encoding.ToBytes(Key)).ComputeTotp() });

            DescribeReader(null);
            Thread.Sleep(1000);
            Assert.Equal(new[] { "alice", "pw-a", "" }, Ask(vault, "https://shop.example/login"));
            Assert.Equal(new[] { "", "", "" }, Ask(vault, "https://shop.example/admin"));
        }
    }
}
