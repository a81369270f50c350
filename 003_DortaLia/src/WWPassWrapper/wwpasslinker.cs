/*
 * Links a user's logon details to a WWPass identity and later checks them against that link. The
 * user enters a username, an optional domain and a password typed twice; checkFields enables the
 * two buttons only when the required fields are filled and the passwords match. Either button
 * locks the form, builds a fresh wwpass object and starts an authentication session, after which
 * the wwpass events drive the rest. On Credentials, the DoLink flag set by the clicked button
 * decides between two paths: the entered details are serialised to JSON, encrypted with the
 * event's key and written to a per-puid .bin file, or that file is read back, decrypted and
 * compared with the fields. QRCodeBMP shows the session image, Problem and Credentials both unlock
 * the form again, and the event pointer is kept in a shared field.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using DortaLia;
using NorriZo;

namespace WWPassWrapper
{
    internal partial class wwpasslinker : global::System.Windows.Forms.Form
    {
        /// <summary>
        /// Load is hooked before InitializeComponent runs. Assigning the controls there goes
        /// through the property setters below, and that is what attaches the TextChanged and Click
        /// handlers.
        /// </summary>
        public wwpasslinker()
        {
            this.Load += wwpasslinker_Load;
            UserData = new Dictionary<string, string>();
            wwfolder = "";
            session = new System.IntPtr();
            DoLink = false;
            ww = null;
            trans = null;
            InitializeComponent();
        }

        /// <summary>
        /// Setting this property moves the TextChanged handler from the old box to the new one, so
        /// a replacement box still triggers checkFields. Synchronized makes the setter lock on this
        /// form instance while it runs.
        /// </summary>
        internal virtual TextBox pass1
        {
            get
            {
                return _pass1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = pass1_TextChanged;
                TextBox pass1Temp = _pass1;
                if ((pass1Temp != null))
                {
                    pass1Temp.TextChanged -= eventHandler;
                }

                _pass1 = value;
                pass1Temp = _pass1;
                if ((pass1Temp != null))
                {
                    pass1Temp.TextChanged += eventHandler;
                }
            }
        }

        [AccessedThroughProperty("pass1")]
        private TextBox _pass1;

        [AccessedThroughProperty("Label5")]
        private Label _Label5;
        [AccessedThroughProperty("Label4")]
        private Label _Label4;
        [AccessedThroughProperty("Label3")]
        private Label _Label3;
        [AccessedThroughProperty("Label2")]
        private Label _Label2;

        [AccessedThroughProperty("username")]
        private TextBox _username;

        /// <summary>
        /// Same handler swap as pass1. It matters because the Load handler writes this property
        /// back after checkLocaluserdom, which may hand back a different box.
        /// </summary>
        internal virtual TextBox username
        {
            get
            {
                return _username;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = username_TextChanged;
                TextBox UsernameTemp = _username;
                if ((UsernameTemp != null))
                {
                    UsernameTemp.TextChanged -= eventHandler;
                }

                _username = value;
                UsernameTemp = _username;
                if ((UsernameTemp != null))
                {
                    UsernameTemp.TextChanged += eventHandler;
                }
            }
        }

        [AccessedThroughProperty("pass2")]
        private TextBox _pass2;

        /// <summary>
        /// Same handler swap as pass1, so edits to the confirmation box also re-run checkFields.
        /// </summary>
        internal virtual TextBox pass2
        {
            get
            {
                return _pass2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = pass2_TextChanged;
                TextBox pass2Temp = _pass2;
                if ((pass2Temp != null))
                {
                    pass2Temp.TextChanged -= eventHandler;
                }

                _pass2 = value;
                pass2Temp = _pass2;
                if ((pass2Temp != null))
                {
                    pass2Temp.TextChanged += eventHandler;
                }
            }
        }

        [AccessedThroughProperty("domain")]
        private TextBox _domain;

        /// <summary>
        /// No handler is wired for domain, so editing it never re-runs checkFields; the domain
        /// plays no part in enabling the buttons.
        /// </summary>
        internal virtual TextBox domain
        {
            get
            {
                return _domain;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _domain = value;
            }
        }

        [AccessedThroughProperty("PictureBox1")]
        private PictureBox _PictureBox1;

        internal virtual PictureBox PictureBox1
        {
            get
            {
                return _PictureBox1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PictureBox1 = value;
            }
        }

        [AccessedThroughProperty("LinkIT")]
        private Button _LinkIT;

        /// <summary>
        /// Same swap pattern for Click: whichever button is assigned here is the one that calls
        /// LinkIT_Click.
        /// </summary>
        internal virtual Button LinkIT
        {
            get
            {
                return _LinkIT;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = LinkIT_Click;
                Button LinkITTemp = _LinkIT;
                if ((LinkITTemp != null))
                {
                    LinkITTemp.Click -= eventHandler;
                }

                _LinkIT = value;
                LinkITTemp = _LinkIT;
                if ((LinkITTemp != null))
                {
                    LinkITTemp.Click += eventHandler;
                }
            }
        }

        [AccessedThroughProperty("testit")]
        private Button _testit;

        /// <summary>
        /// Same swap pattern for Click, routing this button to testit_Click.
        /// </summary>
        internal virtual Button testit
        {
            get
            {
                return _testit;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = testit_Click;
                Button testitTemp = _testit;
                if ((testitTemp != null))
                {
                    testitTemp.Click -= eventHandler;
                }

                _testit = value;
                testitTemp = _testit;
                if ((testitTemp != null))
                {
                    testitTemp.Click += eventHandler;
                }
            }
        }
        /// <summary>
        /// Holds the five entries written to, or read back from, the .bin file; it is replaced
        /// wholesale on each link or check, never merged.
        /// </summary>
        private Dictionary<string, string> UserData;
        /// <summary>
        /// Folder for the .bin files. It starts empty and is filled from wwpass.WWPFolder on the
        /// first Credentials event that needs it. File paths are built by plain concatenation, so
        /// the value needs a trailing separator for the file to land inside the folder.
        /// </summary>
        private string wwfolder;
        /// <summary>
        /// Last non-zero user pointer reported by QRCodeBMP or Credentials; a zero pointer never
        /// overwrites it.
        /// </summary>
        private System.IntPtr session;
        /// <summary>
        /// Chooses the Credentials branch: true after Link (store), false after Test (check). It is
        /// set before the session starts because the event reads it later.
        /// </summary>
        private bool DoLink;

        [AccessedThroughProperty("ww")]
        private wwpass _ww;

        /// <summary>
        /// Assigning a new wwpass detaches the three handlers from the previous instance and
        /// attaches them to the new one, so an instance from an earlier click stops reaching this
        /// form. Assigning null only detaches. Removal works because the freshly built delegates
        /// compare equal to the earlier ones (same target and method).
        /// </summary>
        private wwpass ww
        {
            get
            {
                return _ww;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var QRCodeBMPEventHandler = new wwpass.QRCodeBMPEventHandler(ww_QRCodeBMP);
                var CredentialsEventHandler = new wwpass.CredentialsEventHandler(ww_Credentials);
                var ProblemEventHandler = new wwpass.ProblemEventHandler(ww_Problem);
                wwpass wwTemp = _ww;
                if (wwTemp != null)
                {
                    wwTemp.QRCodeBMP -= QRCodeBMPEventHandler;
                    wwTemp.Credentials -= CredentialsEventHandler;
                    wwTemp.Problem -= ProblemEventHandler;
                }

                _ww = value;
                wwTemp = _ww;
                if (wwTemp != null)
                {
                    wwTemp.QRCodeBMP += QRCodeBMPEventHandler;
                    wwTemp.Credentials += CredentialsEventHandler;
                    wwTemp.Problem += ProblemEventHandler;
                }
            }
        }

        /// <summary>
        /// When called off the button's UI thread, Invoke re-enters this method on that thread and
        /// waits for it, so Enabled is only ever written there.
        /// </summary>
        private void UpdateButtonState(Button button, bool enabled)
        {
            if (button.InvokeRequired)
            {
                button.Invoke(new Action(() => UpdateButtonState(button, enabled)));
            }
            else
            {
                button.Enabled = enabled;
            }
        }
        /// <summary>
        /// Same thread hand-off as UpdateButtonState, for text boxes.
        /// </summary>
        private void UpdateTextBoxState(TextBox textBox, bool enabled)
        {
            if (textBox.InvokeRequired)
            {
                textBox.Invoke(new Action(() => UpdateTextBoxState(textBox, enabled)));
            }
            else
            {
                textBox.Enabled = enabled;
            }
        }
        /// <summary>
        /// Exceptions, such as Invoke on a disposed control, are recorded and cleared through
        /// ProjectData and otherwise discarded; the same catch pattern recurs through the file.
        /// </summary>
        private void EnableButtons()
        {
            try
            {
                UpdateButtonState(testit, true);
                UpdateButtonState(LinkIT, true);
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }
        private void DisableButtons()
        {
            try
            {
                UpdateButtonState(testit, false);
                UpdateButtonState(LinkIT, false);
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Locks all four inputs while a session runs, so the values read later in Credentials are
        /// the ones the user had when clicking.
        /// </summary>
        private void DisableFields()
        {
            try
            {
                UpdateTextBoxState(username, false);
                UpdateTextBoxState(domain, false);
                UpdateTextBoxState(pass1, false);
                UpdateTextBoxState(pass2, false);
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }
        private void EnableFields()
        {
            try
            {
                UpdateTextBoxState(username, true);
                UpdateTextBoxState(domain, true);
                UpdateTextBoxState(pass1, true);
                UpdateTextBoxState(pass2, true);
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Enables both buttons only when username, pass1 and pass2 are non-blank after trimming
        /// and the trimmed passwords are equal. The comparison is binary, so case matters. Example:
        /// "bob", " x ", "x" enables, because both passwords trim to "x"; "bob", "X", "x" disables.
        /// </summary>
        private void checkFields()
        {
            try
            {
                if (Operators.CompareString(username.Text.Trim(), "", false) != 0)
                {
                    if (Operators.CompareString(pass1.Text.Trim(), "", false) != 0)
                    {
                        if (Operators.CompareString(pass2.Text.Trim(), "", false) != 0)
                        {
                            if (Operators.CompareString(pass2.Text.Trim(), pass1.Text.Trim(), false) == 0)
                            {
                                EnableButtons();
                            }
                            else
                            {
                                DisableButtons();
                            }
                        }
                        else
                        {
                            DisableButtons();
                        }
                    }
                    else
                    {
                        DisableButtons();
                    }
                }
                else
                {
                    DisableButtons();
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Stops any running session, then drops the wwpass reference, which through the ww setter
        /// also unhooks its events. Each step has its own try, so a failing stop still clears the
        /// reference.
        /// </summary>
        private void unloadme()
        {
            try
            {
                if (ww != null)
                {
                    ww.StopAuthenticationSession(default);
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception e = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (ww != null)
                    ww = null;
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// DoLink is set first so the later Credentials event stores rather than checks. A zero
        /// return from StartAuthenticationSession is treated as no session, so the form is unlocked
        /// at once. Otherwise it stays locked until Credentials or Problem re-enables it.
        /// </summary>
        private void LinkIT_Click(object sender, global::System.EventArgs e)
        {
            try
            {
                DoLink = true;
                DisableFields();
                DisableButtons();
                // Each click builds a new wwpass; the ww setter moves the event handlers to it
                // from the previous instance.
                ww = new wwpass(true, "");
                if (ww.StartAuthenticationSession(true) == System.IntPtr.Zero)
                {
                    EnableFields();
                    EnableButtons();
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Keeps the pointer when it is non-zero, then shows the supplied bitmap. It falls back to
        /// the built-in placeholder image when the bitmap is null or the assignment throws; a
        /// failure in that fallback is also absorbed.
        /// </summary>
        private void ww_QRCodeBMP(global::System.Drawing.Bitmap QRCode, global::System.IntPtr userPtr)
        {
            try
            {
                if (userPtr != System.IntPtr.Zero)
                {
                    session = userPtr;
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (QRCode != null)
                {
                    PictureBox1.Image = QRCode;
                }
                else
                {
                    PictureBox1.Image = My.Resources.Resources._240t;
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex2 = ex;
                try
                {
                    PictureBox1.Image = My.Resources.Resources._240t;
                }
                catch (global::System.Exception ex1)
                {
                    ProjectData.SetProjectError(ex1);
                    global::System.Exception ex3 = ex1;
                    ProjectData.ClearProjectError();
                }

                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Acts only on a non-empty puid and a key longer than 10 bytes. For example, a 16-byte key
        /// passes, while an 8-byte key skips straight to re-enabling the form and resetting the
        /// picture, with no message.
        /// </summary>
        private void ww_Credentials(string puid, byte[] ManagedEncryptionKey, System.IntPtr userPtr)
        {
            try
            {
                if (!object.ReferenceEquals(puid, null) && Operators.CompareString(puid, "", false) != 0 && !object.ReferenceEquals(ManagedEncryptionKey, null) && ManagedEncryptionKey.Length > 10)
                {
                    if (userPtr != System.IntPtr.Zero)
                    {
                        session = userPtr;
                    }
                    // The folder is normalised. Null, or any value without a backslash, becomes
                    // empty, and empty is replaced by wwpass.WWPFolder. If the result still has no
                    // backslash, nothing is stored or checked.
                    if (wwfolder is null)
                        wwfolder = "";
                    if (!wwfolder.Contains(@"\"))
                    {
                        wwfolder = "";
                    }
                    if (Operators.CompareString(wwfolder, "", false) == 0)
                    {
                        wwfolder = wwpass.WWPFolder;
                    }
                    if (wwfolder.Contains(@"\"))
                    {
                        // wrapper says credentials are valid!  try to link or check the file

                        if (DoLink)                // 'store data
                        {
                            // The saved record holds the trimmed username, domain and first
                            // password, the puid from the event, and GUIDstr with spaces and
                            // hyphens stripped under rnd. pass2 is not stored because checkFields
                            // already required it to match. The five keys are fixed and distinct,
                            // so Add cannot hit a duplicate.
                            UserData = new Dictionary<string, string>();
                            UserData.Add("rnd", PlainHelper.GUIDstr.Replace(" ", "").Replace("-", ""));
                            UserData.Add("username", username.Text.Trim());
                            UserData.Add("domain", domain.Text.Trim());
                            UserData.Add("puid", puid);
                            UserData.Add("pass", pass1.Text.Trim());
                            var serialiseme = JsonConvert.SerializeObject(UserData);
                            if (serialiseme != null)
                            {
                                if (Operators.CompareString(serialiseme, "", false) != 0)
                                {
                                    // The JSON is encrypted with the key delivered by this event,
                                    // and the check branch later decrypts with the key from its
                                    // own event. A result of 10 bytes or less is treated as
                                    // failure and nothing is written.
                                    var encrypted = PlainHelper.AES_Encrypt(serialiseme, ManagedEncryptionKey);
                                    if (encrypted != null)
                                    {
                                        if (encrypted.Length > 10)
                                        {
                                            // wrapper successfully encrypted 
                                            // try to save it to a local file

                                            if (File.Exists(wwfolder + puid + ".bin"))
                                                File.Delete(wwfolder + puid + ".bin");

                                            // Any older file for this puid was deleted just above,
                                            // so a failed write leaves no file. CreateDirectory
                                            // does nothing when the folder exists. Write errors
                                            // are discarded, and the success box appears only if
                                            // the file is found afterwards.
                                            try
                                            {
                                                Directory.CreateDirectory(wwfolder);
                                                File.WriteAllBytes(wwfolder + puid + ".bin", encrypted);

                                                // check file was created
                                                if (File.Exists(wwfolder + puid + ".bin"))
                                                {
                                                    _ = Interaction.MsgBox("Stored credentials OK", MsgBoxStyle.Information, "Success");
                                                }
                                            }
                                            catch (global::System.Exception ex)
                                            {
                                                ProjectData.SetProjectError(ex);
                                                global::System.Exception ex1 = ex;
                                                ProjectData.ClearProjectError();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else     // 'check a file
                        {

                            // wrapper says credentials are valid!  
                            // try to read a local file

                            var encrypted = File.ReadAllBytes(wwfolder + puid + ".bin");
                            // When no file exists for this puid, ReadAllBytes throws; the outer
                            // catch absorbs it and no message box is shown before the form is
                            // unlocked. A file of 10 bytes or less gets the failure message.
                            if (encrypted != null)
                            {
                                if (encrypted.Length > 10)
                                {
                                    // Decrypts with the key from the current event. If AES_Decrypt
                                    // throws, the outcome matches a missing file: no message, and
                                    // the form is unlocked.
                                    var serialized = PlainHelper.AES_Decrypt(encrypted, ManagedEncryptionKey);
                                    if (serialized != null)
                                    {
                                        if (Operators.CompareString(serialized, "", false) != 0)
                                        {
                                            // The record must have more than one entry. If
                                            // username, pass or domain is missing, the indexer
                                            // below throws KeyNotFoundException and the outer
                                            // catch ends the check silently. A JSON null makes
                                            // DeserializeObject return null, and Count then throws
                                            // the same way.
                                            UserData = new Dictionary<string, string>();
                                            UserData = JsonConvert.DeserializeObject<Dictionary<string, string>>(serialized);
                                            if (UserData.Count > 1)
                                            {
                                                // These locals shadow the form's properties, so the
                                                // comparison below reaches the text boxes through
                                                // this.
                                                var username = UserData["username"];
                                                var pass1 = UserData["pass"];
                                                var domain = UserData["domain"];

                                                // we have usernames/passwords
                                                // so now we can validate against the current usernames
                                                if (Operators.CompareString(username, this.username.Text.Trim(), false) == 0 && Operators.CompareString(domain, this.domain.Text.Trim(), false) == 0 && Operators.CompareString(pass1, this.pass1.Text.Trim(), false) == 0)
                                                {
                                                    // Success needs exact, case-sensitive matches of
                                                    // username, domain and password against the trimmed
                                                    // fields. The stored puid and rnd are not compared,
                                                    // and pass2 plays no part.
                                                    _ = Interaction.MsgBox("Validated credentials OK", MsgBoxStyle.Information, "Success");
                                                }
                                                else
                                                {
                                                    _ = Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
                                                }
                                            }
                                            else
                                            {
                                                _ = Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
                                            }
                                        }
                                        else
                                        {
                                            _ = Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
                                        }
                                    }
                                    else
                                    {
                                        _ = Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
                                    }
                                }
                                else
                                {
                                    _ = Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
                                }
                            }
                            else
                            {
                                _ = Interaction.MsgBox("Could not validate credentials", MsgBoxStyle.Critical, "Problem");
                            }
                        }
                    }
                }
            }

            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }

            // Runs on every path through the branches above, so the form is unlocked after any
            // Credentials event and the placeholder image replaces the session image.
            try
            {
                EnableButtons();
                EnableFields();
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                PictureBox1.Image = My.Resources.Resources._240t;
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Clears the picture rather than restoring the placeholder, unlocks the form and stops the
        /// session. Each step is guarded separately so that one failure does not skip the rest.
        /// </summary>
        private void ww_Problem(string Description, int ErrorNo, System.IntPtr userPtr)
        {
            try
            {
                PictureBox1.Image = null;
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                EnableFields();
                EnableButtons();
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (ww != null)
                {
                    ww.StopAuthenticationSession(default);
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }
        private translatorlibrary.translator trans;
        /// <summary>
        /// Null or blank input is left untouched. The translator is created here if Load did not
        /// manage to; if creation fails, the Translate call throws and is caught, and exceptions
        /// from either step are discarded.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString != null)
            {
                if (Operators.CompareString(InputString.Trim(), "", false) != 0)
                {
                    try
                    {
                        if (trans is null)
                        {
                            trans = new translatorlibrary.translator();
                        }
                    }
                    catch (global::System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        global::System.Exception ex1 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        trans.Translate(ref InputString);
                    }
                    catch (global::System.Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        global::System.Exception ex1 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first walk: a control's own Text is translated first, then each child in turn, so
        /// the whole tree under the root passed by Load is covered. Controls with empty Text are
        /// skipped, and a failure on one child does not stop its siblings.
        /// </summary>
        public void EnumerateTranslatableComponents(global::System.Windows.Forms.Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text != null && Operators.CompareString(control.Text, "", false) != 0)
                {
                    string translateme = control.Text;
                    translate(ref translateme);
                    control.Text = translateme;
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }

            foreach (global::System.Windows.Forms.Control c in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(c);
                }
                catch (global::System.Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    global::System.Exception ex1 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }
        /// <summary>
        /// Order matters. The buttons start disabled until checkFields approves the input, then
        /// labels and button texts are translated, and then checkLocaluserdom may fill or replace
        /// the username and domain boxes. Writing them back through the properties re-hooks
        /// TextChanged on any new box. Filled-in username text fires checkFields, but the empty
        /// password boxes keep the buttons disabled.
        /// </summary>
        private void wwpasslinker_Load(object sender, global::System.EventArgs e)
        {
            try
            {
                DisableButtons();
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                trans = new translatorlibrary.translator();
                EnumerateTranslatableComponents(this);
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                TextBox username1 = username;
                TextBox domain1 = domain;
                UserDataProperties.checkLocaluserdom(ref username1, ref domain1);
                domain = domain1;
                username = username1;
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }
        /// <summary>
        /// Mirror of LinkIT_Click with DoLink false, so the Credentials event reads and checks the
        /// stored file instead of writing it.
        /// </summary>
        private void testit_Click(object sender, global::System.EventArgs e)
        {
            try
            {
                DoLink = false;
                DisableFields();
                DisableButtons();
                ww = new wwpass(true, "");
                if (ww.StartAuthenticationSession(true) == System.IntPtr.Zero)
                {
                    EnableFields();
                    EnableButtons();
                }
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Plain label properties with no event wiring; the setter only stores the control.
        /// </summary>
        internal virtual Label Label5
        {
            get
            {
                return _Label5;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label5 = value;
            }
        }

        internal virtual Label Label4
        {
            get
            {
                return _Label4;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label4 = value;
            }
        }

        internal virtual Label Label3
        {
            get
            {
                return _Label3;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label3 = value;
            }
        }

        internal virtual Label Label2
        {
            get
            {
                return _Label2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label2 = value;
            }
        }

        /// <summary>
        /// The three text handlers each just re-run checkFields, so the button state follows every
        /// keystroke in username, pass1 and pass2.
        /// </summary>
        private void username_TextChanged(object sender, global::System.EventArgs e)
        {
            try
            {
                checkFields();
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }
        private void pass1_TextChanged(object sender, global::System.EventArgs e)
        {
            try
            {
                checkFields();
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }
        private void pass2_TextChanged(object sender, global::System.EventArgs e)
        {
            try
            {
                checkFields();
            }
            catch (global::System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                global::System.Exception ex1 = ex;
                ProjectData.ClearProjectError();
            }
        }
    }
}
