/*
 * A modal dialog that collects a username, an optional domain, the current password and a
 * twice-typed new password, then changes the password through one of several helper classes. The
 * helper is chosen by what the domain box holds. On load the form translates every control's text
 * through a lazily created translator and fills the domain box with the joined domain or the
 * machine name. SetTitle may be called before the form is shown, because the load handler
 * re-applies the stored title. Each outcome is reported in a translated message box, and success
 * ends in SafeClose, which picks its close strategy from the host executable's file name.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace DortaLia
{
    /// <summary>
    /// Nearly every member wraps its work in try/catch with empty handlers, so failures are
    /// swallowed and the form keeps running in whatever state it reached.
    /// </summary>
    internal class changepass : Form
    {
        private IContainer components;

        internal Button okbutton;
        internal Button cancel_button;
        internal Label Label1;
        internal TextBox username;
        internal Label domainlabel;
        internal TextBox domain;
        internal Label Label2;
        internal TextBox passwd;
        internal Label Label3;
        internal TextBox newpass1;
        internal Label Label4;
        internal TextBox newpass2;

        /// <summary>
        /// Set during load to true only when the machine is domain-joined with a non-blank domain
        /// name; the shown methods do not read it.
        /// </summary>
        private bool isdomain;
        private string memberdomain;
        /// <summary>
        /// Translator shared by SetTitle, the load handler and translate; it is created on first
        /// need, so it may still be null if construction threw.
        /// </summary>
        private translatorlibrary.translator trans;
        /// <summary>
        /// Title passed to SetTitle after translation; the load handler re-applies it trimmed, so a
        /// title set before Show survives form loading.
        /// </summary>
        private string titlestring;

        public changepass()
        {
            // The Load handler is attached before InitializeComponent, so the designer code cannot
            // start translation or domain detection.
            Load += changepass_Load;
            isdomain = false;
            memberdomain = "";
            trans = null;
            titlestring = "";
            InitializeComponent();
        }

        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(changepass));
            okbutton = new Button();
            cancel_button = new Button();
            Label1 = new Label();
            username = new TextBox();
            domainlabel = new Label();
            domain = new TextBox();
            Label2 = new Label();
            passwd = new TextBox();
            Label3 = new Label();
            newpass1 = new TextBox();
            Label4 = new Label();
            newpass2 = new TextBox();
            SuspendLayout();

            okbutton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            okbutton.Enabled = false;
            okbutton.Location = new Point(323, 269);
            okbutton.Name = "okbutton";
            okbutton.Size = new Size(225, 59);
            okbutton.TabIndex = 6;
            okbutton.Text = "Change Password";
            okbutton.UseVisualStyleBackColor = true;
            okbutton.Click += okbutton_Click;

            cancel_button.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            cancel_button.Location = new Point(51, 269);
            cancel_button.Name = "cancel_button";
            cancel_button.Size = new Size(225, 59);
            cancel_button.TabIndex = 5;
            cancel_button.Text = "Cancel";
            cancel_button.UseVisualStyleBackColor = true;
            cancel_button.Click += cancelbutton_Click;

            Label1.AutoSize = true;
            Label1.Location = new Point(46, 28);
            Label1.Name = "Label1";
            Label1.Size = new Size(102, 25);
            Label1.TabIndex = 2;
            Label1.Text = "Username";

            username.Location = new Point(51, 57);
            username.Name = "username";
            username.Size = new Size(225, 30);
            username.TabIndex = 0;

            domainlabel.AutoSize = true;
            domainlabel.Location = new Point(318, 29);
            domainlabel.Name = "domainlabel";
            domainlabel.Size = new Size(166, 25);
            domainlabel.TabIndex = 4;
            domainlabel.Text = "Domain (optional)";

            domain.Location = new Point(323, 57);
            domain.Name = "domain";
            domain.Size = new Size(225, 30);
            domain.TabIndex = 1;

            Label2.AutoSize = true;
            Label2.Location = new Point(46, 109);
            Label2.Name = "Label2";
            Label2.Size = new Size(168, 25);
            Label2.TabIndex = 6;
            Label2.Text = "Current Password";

            passwd.Location = new Point(51, 137);
            passwd.Name = "passwd";
            passwd.Size = new Size(225, 30);
            passwd.TabIndex = 2;
            passwd.UseSystemPasswordChar = true;
            passwd.TextChanged += passwd_TextChanged;

            Label3.AutoSize = true;
            Label3.Location = new Point(46, 190);
            Label3.Name = "Label3";
            Label3.Size = new Size(142, 25);
            Label3.TabIndex = 8;
            Label3.Text = "New Password";

            newpass1.Location = new Point(51, 218);
            newpass1.Name = "newpass1";
            newpass1.Size = new Size(225, 30);
            newpass1.TabIndex = 3;
            newpass1.UseSystemPasswordChar = true;
            newpass1.TextChanged += newpass1_TextChanged;

            Label4.AutoSize = true;
            Label4.Location = new Point(318, 190);
            Label4.Name = "Label4";
            Label4.Size = new Size(215, 25);
            Label4.TabIndex = 10;
            Label4.Text = "Confirm New Password";

            newpass2.Location = new Point(323, 218);
            newpass2.Name = "newpass2";
            newpass2.Size = new Size(225, 30);
            newpass2.TabIndex = 4;
            newpass2.UseSystemPasswordChar = true;
            newpass2.TextChanged += newpass2_TextChanged;

            AutoScaleDimensions = new SizeF(12f, 25f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(571, 353);
            ControlBox = false;
            Controls.Add(newpass2);
            Controls.Add(Label4);
            Controls.Add(newpass1);
            Controls.Add(Label3);
            Controls.Add(passwd);
            Controls.Add(Label2);
            Controls.Add(domain);
            Controls.Add(domainlabel);
            Controls.Add(username);
            Controls.Add(Label1);
            Controls.Add(cancel_button);
            Controls.Add(okbutton);
            Font = new Font("Microsoft Sans Serif", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(4, 5, 4, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "changepass";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Change Password";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Null or whitespace-only titles are ignored and leave the current caption and titlestring
        /// untouched.
        /// </summary>
        public void SetTitle(string Title)
        {
            try
            {
                if (Title != null && Title.Trim() != "")
                {
                    try
                    {
                        if (trans == null)
                        {
                            trans = new translatorlibrary.translator();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    titlestring = Title;

                    try
                    {
                        // The translated text goes to titlestring, not only to Text, so the load
                        // handler can apply the translated title again later.
                        translate(ref titlestring);
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        Text = titlestring;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs three steps in order, each shielded separately: re-apply the stored title,
        /// translate all control texts, then prefill the domain box. A failure in one step does not
        /// stop the next.
        /// </summary>
        private void changepass_Load(object sender, EventArgs e)
        {
            try
            {
                if (titlestring != null && titlestring.Trim() != "")
                {
                    Text = titlestring.Trim();
                }
            }
            catch (Exception)
            {
            }

            try
            {
                // A new translator replaces any instance SetTitle created. The recursive pass
                // starts at the form, so the caption is translated again along with every label
                // and button.
                trans = new translatorlibrary.translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception)
            {
            }

            try
            {
                string domainname = "";
                // The helper fills domainname through the ref argument; a null result is
                // normalised to empty so the Trim calls below cannot throw.
                if (DomainHelper.IsMachineDomainJoined(ref domainname))
                {
                    if (domainname == null)
                    {
                        domainname = "";
                    }
                    if (domainname.Trim() != "")
                    {
                        domain.Text = domainname.Trim();
                        memberdomain = domainname.Trim();
                        isdomain = true;
                    }
                }
                else
                {
                    // On a machine that is not joined, the machine name is prefilled. In
                    // okbutton_Click that value routes to the local-account path, because it
                    // matches Environment.MachineName.
                    domainname = Environment.MachineName;
                    if (domainname != null && domainname.Trim() != "")
                    {
                        domain.Text = domainname.Trim();
                        isdomain = false;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Null or blank input is returned unchanged. If the translator cannot be created or
        /// Translate throws, the string keeps its original text, so callers always get something to
        /// display.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString != null && InputString.Trim() != "")
            {
                try
                {
                    if (trans == null)
                    {
                        trans = new translatorlibrary.translator();
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    trans.Translate(ref InputString);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth-first, parent before children. Only non-empty Text is sent
        /// for translation, and a failure on one child does not stop its siblings.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text))
                {
                    string text = control.Text;
                    translate(ref text);
                    control.Text = text;
                }
            }
            catch (Exception)
            {
            }

            foreach (Control child in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(child);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// A process whose main module path contains "tray" in any letter case only closes and
        /// disposes this form. Otherwise, when a message loop is running, ExitThread ends the loop
        /// on this thread; with no loop, it falls back to disposing.
        /// </summary>
        private void SafeClose()
        {
            bool isTray = false;

            try
            {
                Process process = Process.GetCurrentProcess();
                if (process != null)
                {
                    string fileName = process.MainModule.FileName;
                    if (fileName != null && fileName.Trim().ToLower().Contains("tray"))
                    {
                        isTray = true;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                Close();
                if (isTray)
                {
                    // DoEvents lets pending close messages run before the IsDisposed check, so
                    // Dispose is skipped if closing already disposed the form.
                    Application.DoEvents();
                    if (!IsDisposed)
                    {
                        Dispose();
                    }
                }
                else if (Application.MessageLoop)
                {
                    Application.ExitThread();
                }
                else
                {
                    Application.DoEvents();
                    if (!IsDisposed)
                    {
                        Dispose();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void cancelbutton_Click(object sender, EventArgs e)
        {
            try
            {
                SafeClose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both buttons are disabled while the change runs, and both are enabled again on every
        /// path through the method. An empty username or current password returns silently with no
        /// message.
        /// </summary>
        private void okbutton_Click(object sender, EventArgs e)
        {
            try
            {
                bool success = false;
                uint errorcode = 1u;
                string message = "";

                okbutton.Enabled = false;
                cancel_button.Enabled = false;

                if (username.Text.Trim() != "" && passwd.Text.Trim() != "")
                {
                    // All comparisons use trimmed text, and trimmed values are sent to the
                    // helpers, so "abc " and "abc" count as matching and leading or trailing
                    // spaces never reach a password.
                    if (newpass1.Text.Trim() != "" & newpass2.Text.Trim() != "")
                    {
                        if (newpass1.Text.Trim() == newpass2.Text.Trim())
                        {
                            // An untrimmed empty domain box selects the local change with an empty
                            // domain; a domain of only spaces falls through to the branches below.
                            if (domain.Text == "")
                            {
                                success = Impersonator.ChangePasswordAsUser("", username.Text.Trim(), passwd.Text.Trim(), newpass1.Text.Trim(), ref errorcode, true);
                                if (!success)
                                {
                                    // The four recognised codes map to fixed messages. Any other
                                    // failure code is shown as "Error: " followed by the number,
                                    // for example "Error: 5".
                                    if (errorcode == 2148074302u)
                                    {
                                        message = "Smartcard Login required";
                                    }
                                    if (errorcode == 86u)
                                    {
                                        message = "Invalid Password";
                                    }
                                    if (errorcode == 2221u)
                                    {
                                        message = "User not found";
                                    }
                                    if (errorcode == 2245u)
                                    {
                                        message = "Password does not meet length, complexity, or history requirements";
                                    }
                                    if (message.Trim() == "")
                                    {
                                        message = "Error: " + errorcode.ToString();
                                    }
                                    translate(ref message);
                                    MessageBox.Show(message, "OK", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    okbutton.Enabled = true;
                                }
                                else
                                {
                                    message = "Password change OK";
                                    translate(ref message);
                                    MessageBox.Show(message, "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    SafeClose();
                                }
                            }
                            else
                            {
                                // Routing by domain text, compared trimmed and case-insensitively:
                                // the machine's own name uses the same local call as an empty box,
                                // "." uses PasswordChanger, and anything else is treated as a
                                // domain.
                                if (Environment.MachineName.Trim().ToLower() == domain.Text.ToLower().Trim())
                                {
                                    success = Impersonator.ChangePasswordAsUser("", username.Text.Trim(), passwd.Text.Trim(), newpass1.Text.Trim(), ref errorcode, true);
                                }
                                else if (domain.Text.ToLower().Trim() == ".")
                                {
                                    success = PasswordChanger.ChangeUserPassword("", username.Text.Trim(), passwd.Text.Trim(), newpass1.Text.Trim(), ref errorcode, true);
                                }
                                else
                                {
                                    try
                                    {
                                        // ChangeDomainPassword may also fill message through its
                                        // ref argument. That text survives to the error display
                                        // unless a later recognised code overwrites it.
                                        success = DomainPasswordChanger.ChangeDomainPassword(domain.Text.Trim(), username.Text.Trim(), passwd.Text.Trim(), newpass1.Text.Trim(), ref errorcode, ref message);
                                        // The non-short-circuit | evaluates both sides; either the
                                        // 9999 code or a plain failure triggers the fallback.
                                        // errorcode is reset to 0 first, so a stale code from the
                                        // first attempt is not reported.
                                        if (errorcode == 9999u | !success)
                                        {
                                            errorcode = 0u;
                                            // The fallback passes the real domain and false as the
                                            // last flag, unlike the local calls, which pass an
                                            // empty domain and true.
                                            success = Impersonator.ChangePasswordAsUser(domain.Text.Trim(), username.Text.Trim(), passwd.Text.Trim(), newpass1.Text.Trim(), ref errorcode, false);
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }

                                    // The soft token update is reached only on the domain path,
                                    // after either domain attempt succeeds. If an exception was
                                    // swallowed above, success keeps the value it had before the
                                    // throw.
                                    if (success)
                                    {
                                        TokenEdit.UpdatePasswordInADSofttoken(username.Text.Trim(), newpass1.Text.Trim());
                                    }
                                }

                                // Unlike the empty-domain branch above, this failure path
                                // re-enables the Cancel button right away.
                                if (!success)
                                {
                                    if (errorcode == 2148074302u)
                                    {
                                        message = "Smartcard Login required";
                                    }
                                    if (errorcode == 86u)
                                    {
                                        message = "Invalid Password";
                                    }
                                    if (errorcode == 2221u)
                                    {
                                        message = "User not found";
                                    }
                                    if (errorcode == 2245u)
                                    {
                                        message = "Password does not meet length, complexity, or history requirements";
                                    }
                                    if (message.Trim() == "")
                                    {
                                        message = "Error: " + errorcode.ToString();
                                    }
                                    translate(ref message);
                                    MessageBox.Show(message, "OK", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                    okbutton.Enabled = true;
                                    cancel_button.Enabled = true;
                                }
                                else
                                {
                                    message = "Password change OK";
                                    translate(ref message);
                                    MessageBox.Show(message, "OK", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    SafeClose();
                                }
                            }
                        }
                        else
                        {
                            message = "The new passwords do not match";
                            translate(ref message);
                            MessageBox.Show(message, "OK", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            okbutton.Enabled = true;
                            cancel_button.Enabled = true;
                        }
                    }
                    else
                    {
                        message = "Please enter new password";
                        translate(ref message);
                        MessageBox.Show(message, "OK", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        okbutton.Enabled = true;
                        cancel_button.Enabled = true;
                    }
                }

                okbutton.Enabled = true;
                cancel_button.Enabled = true;
            }
            catch (Exception)
            {
            }

            cancel_button.Enabled = true;
            okbutton.Enabled = true;
        }

        /// <summary>
        /// Enables OK when the current password is non-blank and the two new passwords match after
        /// trimming. Two empty new boxes match, so OK can be enabled then, and okbutton_Click
        /// answers with "Please enter new password". The username box is not checked here.
        /// </summary>
        private void UpdateOkButton()
        {
            try
            {
                if (passwd.Text.Trim() == "")
                {
                    okbutton.Enabled = false;
                }
                else if (newpass1.Text.Trim() == newpass2.Text.Trim())
                {
                    okbutton.Enabled = true;
                }
                else
                {
                    okbutton.Enabled = false;
                }
            }
            catch (Exception)
            {
            }
        }

        private void newpass1_TextChanged(object sender, EventArgs e)
        {
            UpdateOkButton();
        }

        private void newpass2_TextChanged(object sender, EventArgs e)
        {
            UpdateOkButton();
        }

        private void passwd_TextChanged(object sender, EventArgs e)
        {
            UpdateOkButton();
        }
    }
}
