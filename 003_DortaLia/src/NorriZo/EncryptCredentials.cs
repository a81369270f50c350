/*
 * Lists encryption certificates, lets the user pick one, and then either links a typed user,
 * domain, password and optional secret to that certificate's key container as an encrypted token,
 * or checks a typed password against the stored token. Load translates the control texts, checks
 * that the encryption certificate can be found, prefills user and domain from the environment,
 * raises the shared registry flag and fills the list. Picking an entry resolves the certificate by
 * thumbprint, derives a container name, loads any stored token, and only then enables the two
 * buttons. The button handlers read SelectedCert, SelectedRSA_Provider,
 * SelectedUniqueContainerName and LastToken, so they depend on a successful selection first.
 * Nearly every step swallows its exceptions through the VB ProjectData calls, so a failure leaves
 * fields at their reset values instead of surfacing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using translatorlibrary;
using DortaLia;

namespace NorriZo
{
    internal partial class EncryptCredentials : Form
    {
        /// <summary>
        /// Result of the latest enumeration in FillList; if that call throws, the collection from
        /// the previous call stays here.
        /// </summary>
        private X509Certificate2Collection Certs;
        /// <summary>
        /// Maps each displayed list text to its certificate thumbprint; the selection handler looks
        /// the clicked text up here, so keys must match the list entries exactly.
        /// </summary>
        private Dictionary<string, string> CertHashes;
        /// <summary>
        /// Certificate resolved from the selected entry; null until a selection succeeds, and reset
        /// at the start of every selection change.
        /// </summary>
        private X509Certificate2 SelectedCert;
        /// <summary>
        /// Key container name of the selected certificate; an empty value keeps both buttons
        /// disabled and tells the button handlers that no usable selection exists.
        /// </summary>
        private string SelectedUniqueContainerName;
        private RSACryptoServiceProvider SelectedRSA_Provider;
        /// <summary>
        /// Token already stored for the selected container, or empty if none was found; store_Click
        /// passes it along when building a new token, and validatecredentials_Click decrypts it.
        /// </summary>
        private string LastToken;
        /// <summary>
        /// Reentrancy guard for FillList; while true, a nested call returns without touching the
        /// list.
        /// </summary>
        private bool FillListLock;
        private certificates _certhelper;

        /// <summary>
        /// Event handlers are hooked before InitializeComponent; the control events themselves are
        /// hooked by the designer's property setters as each control is assigned.
        /// </summary>
        public EncryptCredentials()
        {
            Load += EncryptCredentials_Load;
            Closing += EncryptCredentials_Closing;
            Closed += EncryptCredentials_Closed;
            FormClosing += EncryptCredentials_FormClosing;
            FormClosed += EncryptCredentials_FormClosed;
            certhelper = new certificates();
            Certs = null;
            CertHashes = new Dictionary<string, string>();
            SelectedCert = null;
            SelectedUniqueContainerName = "";
            SelectedRSA_Provider = null;
            LastToken = "";
            FillListLock = false;
            // Must run after the field setup above, because the property setters it calls hook
            // handlers that read those fields.
            InitializeComponent();
        }

        /// <summary>
        /// Setter locks on the form instance (MethodImplOptions.Synchronized), like the designer's
        /// control properties.
        /// </summary>
        private certificates certhelper
        {
            get
            {
                return _certhelper;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _certhelper = value;
            }
        }

        // X509 wants singular access, because else the underlying COM interop gets a mess. So manage it by registry
        // --------------------------------------------------------------------------------------------------------
        public static bool CertificateDialogIsOpen
        {
            // Returns true if the value under either HKCU or HKLM, trimmed, equals "1"; HKLM is
            // read only when HKCU did not give true, and a read error counts as not set. Example:
            // HKCU "0" and HKLM " 1 " give true.
            get
            {
                bool result = false;
                try
                {
                    string ret = PlainHelper.get_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, false);
                    if (ret is object && ret.Trim() == "1")
                        result = true;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var e = ex;
                    ProjectData.ClearProjectError();
                }

                if (!result)
                {
                    try
                    {
                        string ret = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, false);
                        if (ret is object && ret.Trim() == "1")
                            result = true;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var e = ex;
                        ProjectData.ClearProjectError();
                    }
                }

                return result;
            }

            // Writes the value to both hives independently, so a failing write to one, such as
            // HKLM without write rights, still lets the other be written. Because the getter ORs
            // both hives, a "1" that could not be cleared in one hive keeps the getter returning
            // true.
            set
            {
                if (value)
                {
                    try
                    {
                        // Conversions.ToString(1) yields "1", the exact text the getter compares
                        // against after trimming.
                        PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, true, Conversions.ToString(1));
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var e = ex;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, true, Conversions.ToString(1));
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var e = ex;
                        ProjectData.ClearProjectError();
                    }
                }
                else
                {
                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKCU\Software\MiteTia\CertificateDialogIsOpen", false, true, Conversions.ToString(0));
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var e = ex;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\CertificateDialogIsOpen", false, true, Conversions.ToString(0));
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var e = ex;
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }

        // Translator
        // --------------------------------------------------------------------------------------------------------
        private translator trans = null;     // Translator-Posibilities

        /// <summary>
        /// Translates InputString in place through the ref parameter; null or blank input is left
        /// alone. The translator is created lazily on first use, and errors from creating it or
        /// from Translate are swallowed, so the caller shows whatever InputString then holds.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString is object && InputString.Trim() != "")
            {
                try
                {
                    if (trans is null)
                    {
                        trans = new translator();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var e = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var e = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        // rekursive Übersetzung der Forms
        public void EnumerateTranslatableComponents(Control control)
        {
            // Translates this control's own text first, then recurses depth-first through its
            // children; starting at the form also translates its title bar text.
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text is object && control.Text != "")
                {
                    var argcontrol = control;
                    string input = control.Text;
                    translate(ref input);
                    // Writes the translated text back, which changes the visible caption of the
                    // control.
                    argcontrol.Text = input;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                ProjectData.ClearProjectError();
            }

            foreach (Control subcontrol in control.Controls)
            {
                // Each child is wrapped separately, so a failure in one subtree does not stop
                // translation of its siblings.
                try
                {
                    EnumerateTranslatableComponents(subcontrol);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var e = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Fills the given boxes with Environment.UserName and Environment.UserDomainName. A box is
        /// left unchanged when its value comes back empty or the box is null, and userdomain may be
        /// omitted. The boxes are only written to and never reassigned, so the ref arguments come
        /// back unchanged.
        /// </summary>
        public void checkLocaluserdom(ref TextBox userbox, [Optional, DefaultParameterValue(null)] ref TextBox userdomain)
        {
            string user = "";
            string dom = "";
            try
            {
                // A null result is turned into "", as is any exception, so the checks below need
                // only compare against "".
                user = Environment.UserName;
                if (user is null)
                    user = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                user = "";
                ProjectData.ClearProjectError();
            }

            try
            {
                dom = Environment.UserDomainName;
                if (dom is null)
                    dom = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                dom = "";
                ProjectData.ClearProjectError();
            }

            try
            {
                if (user != "" && userbox is object)
                    userbox.Text = user;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (dom != "" && userdomain is object)
                    userdomain.Text = dom;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_Load(object sender, EventArgs e)
        {
            // All three checkboxes are hidden by the designer, so these are fixed settings and not
            // user choices; FillList below is called with literal values that match them.
            machinestore.Checked = true;
            timevalid.Checked = false;
            hardwaretoken.Checked = false;

            try
            {
                // A fresh translator is created before the recursive pass so that labels, buttons
                // and the title are translated before the form is shown.
                trans = new translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Only checks that a certificate with this name can be found; if it cannot, a
                // translated critical message asks for one run with elevated rights, and loading
                // goes on anyway.
                string CERTNAME = "MiteTia_Encryption";
                byte[] unused = null;
                if (certificates.Get_EncCertificate(CERTNAME, ref unused) is null)
                {
                    string caption = "Problem";
                    translate(ref caption);
                    string s = "Something went wrong. Please call this tool once with elevated rights to create required encryption certificate";
                    translate(ref s);
                    Interaction.MsgBox(s, MsgBoxStyle.Critical, caption);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Properties cannot be passed by ref in C#, so the boxes go through locals;
                // assigning them back runs the property setters, which for these text boxes only
                // store the reference.
                var argbox1 = username;
                var arguserdomain = domain;
                checkLocaluserdom(ref argbox1, ref arguserdomain);
                domain = arguserdomain;
                username = argbox1;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Both buttons stay disabled until a selection yields a container name, and the
                // shared flag is raised here and lowered again by the close handlers.
                store.Enabled = false;
                validatecredentials.Enabled = false;
                CertificateDialogIsOpen = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                timevalid.Checked = false;
                hardwaretoken.Checked = false;
                // Fills the list with the time-valid filter off, the hardware-only filter off and
                // the machine store included.
                FillList(timevalid.Checked, hardwaretoken.Checked, true);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Builds the visible list and CertHashes from the certificates that
        /// certhelper.EnumerateEncCerts returns, one entry per certificate, numbered from 1.
        /// </summary>
        private void FillList(bool TimeValidOnly = true, bool HardWareOnly = false, bool ShowMachineStore = false)
        {
            if (!FillListLock)
            {
                // Each step below catches its own errors, so the release of the lock after them is
                // always reached.
                FillListLock = true;
                try
                {
                    certlist.Items.Clear();
                    CertHashes.Clear();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var e = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // If this throws, Certs still holds the previous result, and the loop below
                    // lists those certificates again.
                    Certs = certhelper.EnumerateEncCerts(TimeValidOnly, HardWareOnly, ShowMachineStore);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var e = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    if (Certs is object && Certs.Count > 0)
                    {
                        int i = 0;
                        foreach (var CURRENT_CERT in Certs)
                        {
                            // Running number used in the entry text; checked makes an overflow
                            // throw, which the surrounding catch ends.
                            i = checked(i + 1);
                            string ListItem = "";
                            string SIMPLE_NAME = CURRENT_CERT.GetNameInfo(X509NameType.SimpleName, false);
                            // Passing true to GetNameInfo returns the issuer's simple name instead
                            // of the subject's.
                            string ISSUER_NAME = CURRENT_CERT.GetNameInfo(X509NameType.SimpleName, true);
                            string THUMBPRINT = CURRENT_CERT.Thumbprint;
                            string SERIAL = CURRENT_CERT.SerialNumber;
                            // ToShortDateString follows the current culture, so the entry text
                            // depends on regional settings.
                            string EXPIRY_DATE = CURRENT_CERT.NotAfter.ToShortDateString();
                            // For the third certificate this yields "3) <subject>, <issuer>,
                            // <serial>, <expiry>"; the number prefix keeps the text unique within
                            // one fill even when two certificates share all other fields.
                            ListItem = Conversions.ToString(i) + ") " + SIMPLE_NAME + ", " + ISSUER_NAME + ", " + SERIAL + ", " + EXPIRY_DATE;
                            certlist.Items.Add(ListItem);
                            // Dictionary.Add throws on a duplicate key; the number prefix is what
                            // prevents that here.
                            CertHashes.Add(ListItem, THUMBPRINT);
                            ListItem = "";
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var e = ex;
                    ProjectData.ClearProjectError();
                }

                FillListLock = false;
            }
        }

        /// <summary>
        /// Resets all selection state, disables the list while the selected certificate is
        /// resolved, fills the selection fields and enables the buttons only when a container name
        /// is found, then enables the list again.
        /// </summary>
        private void certlist_SelectedValueChanged(object sender, EventArgs e)
        {
            try
            {
                SelectedUniqueContainerName = "";
                LastToken = "";
                SelectedCert = null;
                SelectedRSA_Provider = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Blocks further selections while the certificate lookup and token load below run.
                certlist.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                store.Enabled = false;
                validatecredentials.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Reads SelectedItem from the sending list through VB late binding, which matches
                // member names without regard to case; the result is the entry text used as the
                // CertHashes key.
                string selecteditem = Conversions.ToString(NewLateBinding.LateGet(sender, null, "selecteditem", new object[] { }, null, null, null));
                string CertHash = "";
                if (selecteditem != "")
                {
                    if (CertHashes.ContainsKey(selecteditem))
                    {
                        CertHash = CertHashes[selecteditem];
                        if (CertHash is object)
                        {
                            if (CertHash != "")
                            {
                                string xpin = "";
                                RSACryptoServiceProvider xprov = null;
                                string xprovname = "";
                                // Resolves the certificate from its thumbprint; the PIN, provider
                                // and provider name it hands back through ref are not used
                                // afterwards.
                                SelectedCert = certificates.CertByHash(ref CertHash, ref xpin, ref xprov, ref xprovname);
                                if (SelectedCert is object)
                                {
                                    SelectedRSA_Provider = null;
                                    // The provider is cleared first and passed by ref, so anything
                                    // the helper hands back there ends up in SelectedRSA_Provider
                                    // for store_Click.
                                    SelectedUniqueContainerName = UniqeContainerName(ref SelectedCert, ref SelectedRSA_Provider);
                                    if (SelectedUniqueContainerName is object && SelectedUniqueContainerName != "")
                                    {
                                        string tstToken = MiteTiaHelper.LoadToken(SelectedUniqueContainerName);
                                        // LastToken is set only when a stored token exists;
                                        // otherwise it stays empty from the reset above.
                                        if (tstToken is object && tstToken != "")
                                        {
                                            LastToken = tstToken;
                                        }
                                        // The buttons are enabled even when no token was found;
                                        // Validate then works with an empty token.
                                        store.Enabled = true;
                                        validatecredentials.Enabled = true;
                                    }
                                }
                            }
                            else
                            {
                                SelectedCert = null;
                                SelectedUniqueContainerName = "";
                            }
                        }
                        else
                        {
                            SelectedCert = null;
                            SelectedUniqueContainerName = "";
                        }
                    }
                    else
                    {
                        SelectedCert = null;
                        SelectedUniqueContainerName = "";
                    }
                }
                else
                {
                    SelectedCert = null;
                    SelectedUniqueContainerName = "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                try
                {
                    // Any failure above leaves no certificate selected; the provider and token
                    // were already cleared at the start of the handler.
                    SelectedCert = null;
                    SelectedUniqueContainerName = "";
                }
                catch (Exception ex1)
                {
                    ProjectData.SetProjectError(ex1);
                    var e2 = ex1;
                    ProjectData.ClearProjectError();
                }

                ProjectData.ClearProjectError();
            }

            try
            {
                // Runs on every path, so the list never stays disabled after a selection.
                certlist.Enabled = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        // Combination of RSA_Provider (or computed key provider name) and Certificate-Thumbprint
        private string UniqeContainerName(ref X509Certificate2 cert, [Optional, DefaultParameterValue(null)] ref RSACryptoServiceProvider RSA_Provider)
        {
            // Returns "" for a null certificate or any error, which the selection handler treats
            // as no usable selection.
            string ret = "";
            try
            {
                // RSA_Provider is passed through by ref, so anything the helper hands back reaches
                // the caller.
                if (cert is object)
                    ret = certificates.UniqueContainerName(ref cert, ref RSA_Provider);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                ProjectData.ClearProjectError();
            }

            return ret;
        }

        // #####################################
        // # cert, PIN --> bool Success        #
        // #####################################
        private bool SetPIN(ref X509Certificate2 cert, string PIN)
        {
            // Returns false if the native helper throws; the error text and provider it fills are
            // discarded.
            bool ret = false;
            try
            {
                string err = "";
                RSACryptoServiceProvider win_rsa = null;
                ret = NativeCrypto.SetPinForPrivateKey(ref cert, PIN, ref win_rsa, ref err);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e = ex;
                ProjectData.ClearProjectError();
            }

            return ret;
        }

        /// <summary>
        /// Links the typed user and password (and the optional secret) to the selected
        /// certificate: the token, merged with the one stored for the certificate's key container,
        /// is written to that container's token file.
        /// </summary>
        private void store_Click(object sender, EventArgs e)
        {
            // The caption is translated once up front and shared by every error message below.
            string caption = "Problem";
            translate(ref caption);
            try
            {
                string s = "";
                // Checks run in this order and only the first failure is reported: for example, an
                // empty username together with mismatched passwords shows only the username
                // message. Only the username is trimmed, so a password of spaces counts as
                // entered.
                if (username.Text.Trim() == "" || pass1.Text == "")
                    s = "Please enter username and password";
                else if (pass1.Text != pass2.Text)
                    s = "The passwords do not match";
                else if (secret1.Text != secret2.Text)
                    s = "The secrets do not match";
                if (s != "")
                {
                    translate(ref s);
                    Interaction.MsgBox(s, MsgBoxStyle.Critical, caption);
                    return;
                }

                string user = username.Text;
                string pass = pass1.Text;
                // LastToken, the token found for this container at selection time, is passed in
                // together with the domain and secret texts as typed.
                string token = certificates.EncryptUserToken(ref user, ref pass, ref SelectedRSA_Provider, ref SelectedCert, domain.Text, secret1.Text, LastToken);
                // Success needs both a non-empty token and a successful save under the selected
                // container name.
                if (token != "" && MiteTiaHelper.SaveToken(SelectedUniqueContainerName, token))
                {
                    // Updating LastToken lets a later Validate or another Store on the same
                    // selection work with the token just saved.
                    LastToken = token;
                    s = "The credentials are linked to the certificate";
                    translate(ref s);
                    // Text is the form's title, translated in Load, and serves as the caption for
                    // the success message.
                    Interaction.MsgBox(s, MsgBoxStyle.Information, Text);
                }
                else
                {
                    s = "The credentials could not be stored";
                    translate(ref s);
                    Interaction.MsgBox(s, MsgBoxStyle.Critical, caption);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Decrypts the stored credentials of the typed user with the selected certificate's key
        /// and tells whether they hold the typed password.
        /// </summary>
        private void validatecredentials_Click(object sender, EventArgs e)
        {
            string caption = "Problem";
            translate(ref caption);
            try
            {
                // Works on the token loaded or saved for the current selection, the typed user and
                // domain, and an empty secret.
                string token = LastToken;
                string user = username.Text;
                string dom = domain.Text;
                string secret = "";
                // An empty return is read as no credentials decrypted for this user.
                string password = certificates.DecryptUserToken(ref token, ref user, ref dom, ref secret);
                string s;
                if (password == "")
                    s = "No stored credentials could be decrypted for this user";
                else if (password != pass1.Text)
                    s = "The password does not match the stored credentials";
                else
                    s = "The credentials are valid";
                translate(ref s);
                // Shows an information box only when the decrypted password equals pass1; every
                // other case shows a critical box. pass2 plays no part here.
                if (password != "" && password == pass1.Text)
                    Interaction.MsgBox(s, MsgBoxStyle.Information, Text);
                else
                    Interaction.MsgBox(s, MsgBoxStyle.Critical, caption);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Left empty; the box is hidden, and changing it does not refill the list.
        /// </summary>
        private void hardwaretoken_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Left empty; the filter is applied only by the call in Load.
        /// </summary>
        private void timevalid_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Left empty; the machine store setting is applied only by the call in Load.
        /// </summary>
        private void machinestore_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Each of the four close handlers lowers the shared flag; setting it again just rewrites
        /// "0" to both hives.
        /// </summary>
        private void EncryptCredentials_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_Closed(object sender, EventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void EncryptCredentials_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                CertificateDialogIsOpen = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var e1 = ex;
                ProjectData.ClearProjectError();
            }
        }
    }
}
