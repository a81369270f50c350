using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DortaLia;
using NorriZo;
using Xunit;

namespace Tests
{
    public class X509Tests
    {
        /// <summary>
        /// A fresh data folder, the form loaded (it makes the machine's encryption certificate
        /// when missing) and that certificate selected in its list.
        /// </summary>
        internal static EncryptCredentials OpenForm()
        {
            string folder = Path.Combine(Path.GetTempPath(), "x509test-" + Guid.NewGuid().ToString("N")) + "\\data";
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\DataFolder", true, false, folder);
            var form = new EncryptCredentials();
            Assert.Null(Click(form, "EncryptCredentials_Load"));
            form.certlist.SelectedItem = form.certlist.Items.Cast<string>().First(i => i.Contains(") MiteTia_Encryption, "));
            Assert.True(form.store.Enabled);
            return form;
        }

        internal static void Fill(EncryptCredentials form, string user, string domain, string pass1, string pass2, string secret)
        {
            form.username.Text = user;
            form.domain.Text = domain;
            form.pass1.Text = pass1;
            form.pass2.Text = pass2;
            form.secret1.Text = secret;
            form.secret2.Text = secret;
        }

        /// <summary>
        /// Runs a handler of the form; a message box it opens is closed by a timer of the same
        /// thread, and its text is returned (null when none opened).
        /// </summary>
        internal static string Click(EncryptCredentials form, string handler)
        {
            string text = null;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                    if (box != null)
                    {
                        text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        box.Close();
                    }
                };
                timer.Start();
                typeof(EncryptCredentials).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
            }
            return text;
        }

        [Fact]
        public void AUserLinkedByStoreLogsOnThroughDecryptUserToken()
        {
            using (var form = OpenForm())
            {
                Fill(form, "bob", "corp", "Pa55word", "Pa55word", "4711");
                Assert.Equal("The credentials are linked to the certificate", Click(form, "store_Click"));
            }
            string token = "", user = "bob", domain = "corp", secret = "4711";
            Assert.Equal("Pa55word", certificates.DecryptUserToken(ref token, ref user, ref domain, ref secret));
            Assert.Equal("bob", user);
            Assert.Equal("corp", domain);
            Assert.True(certificates.ValidateSecret("4711", secret));
            Assert.False(certificates.ValidateSecret("4712", secret));
        }

        /// <summary>
        /// With the TOTP tool's certificate in the store as well, a user linked to each certificate
        /// keeps a token of its own: neither link overwrites the other.
        /// </summary>
        [Fact]
        public void UsersLinkedToTwoCertificatesBothLogOn()
        {
            byte[] pfx = null;
            Assert.NotNull(MiroFensario.MiteTia_totp.GetEncCertificate("MiteTia_TOTP", ref pfx, false));
            using (var form = OpenForm())
            {
                Fill(form, "alice", "corp", "Alice1", "Alice1", "");
                Assert.Equal("The credentials are linked to the certificate", Click(form, "store_Click"));
                form.certlist.SelectedItem = form.certlist.Items.Cast<string>().First(i => i.Contains(") MiteTia_TOTP, "));
                Fill(form, "bob", "corp", "Bob1", "Bob1", "");
                Assert.Equal("The credentials are linked to the certificate", Click(form, "store_Click"));
            }
            string token = "", user = "alice", domain = "corp", secret = "";
            Assert.Equal("Alice1", certificates.DecryptUserToken(ref token, ref user, ref domain, ref secret));
            token = "";
            user = "bob";
            Assert.Equal("Bob1", certificates.DecryptUserToken(ref token, ref user, ref domain, ref secret));
        }

        [Fact]
        public void ValidateReportsAWrongPassword()
        {
            using (var form = OpenForm())
            {
                Fill(form, "eve", "corp", "Right1", "Right1", "");
                Click(form, "store_Click");
                form.pass1.Text = "Wrong1";
                Assert.Equal("The password does not match the stored credentials", Click(form, "validatecredentials_Click"));
            }
        }

        [Fact]
        public void StoreRefusesPasswordsThatDiffer()
        {
            using (var form = OpenForm())
            {
                Fill(form, "bob", "corp", "Pa55word", "Pa55wort", "");
                Assert.Equal("The passwords do not match", Click(form, "store_Click"));
                string folder = PlainHelper.MiteTiaDataFolder + "\\CodeBX509Credentials";
                Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);
            }
        }

        [Fact]
        public void ATokenOfSeveralUsersNamesTheUserOfTheGivenDomain()
        {
            string token;
            using (var form = OpenForm())
            {
                Fill(form, "alice", ".", "Alice1", "Alice1", "");
                Click(form, "store_Click");
                Fill(form, "bob", "corp", "Bob1", "Bob1", "");
                Click(form, "store_Click");
                token = (string)typeof(EncryptCredentials).GetField("LastToken", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            }
            string user = "", domain = "corp", secret = "";
            Assert.Equal("Bob1", certificates.DecryptUserToken(ref token, ref user, ref domain, ref secret));
            Assert.Equal("bob", user);
        }
    }
}
