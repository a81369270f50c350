using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using DortaLia;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using stickcredentials;
using translatorlibrary;
using NorriZo;

namespace DortaLia
{
    [DesignerGenerated()]
    internal partial class sticktoken : Form
    {
        /// <summary>
        /// The fields are set before InitializeComponent, so the state exists before the controls
        /// are created and their handlers are attached through the property setters.
        /// </summary>
        public sticktoken()
        {
            // sticktoken_Load does drive discovery and the first token read, so these happen only
            // once the form loads.
            Load += new EventHandler(sticktoken_Load);
            usb_drives = new string[0];
            CurrentDriveIndex = 0L;
            TokenPath = "";
            CredentialList = new Dictionary<string, StickUser>();
            trans = default;
            InitializeComponent();
        }

        #region "friend:Form Overrides"

        private System.ComponentModel.IContainer components;

        // Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components is object)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
        #endregion

        #region "friend:Windows Form Designer"
        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(sticktoken));
            drivebox = new ComboBox();
            Label1 = new Label();
            username = new TextBox();
            Label2 = new Label();
            domain = new TextBox();
            Label3 = new Label();
            Label4 = new Label();
            Label5 = new Label();
            pass1 = new TextBox();
            pass2 = new TextBox();
            validatecredentials = new Button();
            store = new Button();
            Label6 = new Label();
            Label7 = new Label();
            pin1 = new TextBox();
            pin2 = new TextBox();
            ActionBox = new ComboBox();
            Label8 = new Label();
            SuspendLayout();
            // 
            // drivebox
            // 
            drivebox.FormattingEnabled = true;
            drivebox.Location = new System.Drawing.Point(171, 31);
            drivebox.Name = "drivebox";
            drivebox.Size = new System.Drawing.Size(76, 37);
            drivebox.TabIndex = 0;
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new System.Drawing.Point(23, 34);
            Label1.Name = "Label1";
            Label1.Size = new System.Drawing.Size(142, 29);
            Label1.TabIndex = 1;
            Label1.Text = "USB Drives:";
            // 
            // username
            // 
            username.Location = new System.Drawing.Point(171, 73);
            username.Name = "username";
            username.Size = new System.Drawing.Size(246, 35);
            username.TabIndex = 1;
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new System.Drawing.Point(23, 76);
            Label2.Name = "Label2";
            Label2.Size = new System.Drawing.Size(130, 29);
            Label2.TabIndex = 3;
            Label2.Text = "Username:";
            // 
            // domain
            // 
            domain.Location = new System.Drawing.Point(606, 73);
            domain.Name = "domain";
            domain.Size = new System.Drawing.Size(246, 35);
            domain.TabIndex = 2;
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new System.Drawing.Point(423, 76);
            Label3.Name = "Label3";
            Label3.Size = new System.Drawing.Size(199, 29);
            Label3.TabIndex = 5;
            Label3.Text = "Optional Domain:";
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Location = new System.Drawing.Point(23, 116);
            Label4.Name = "Label4";
            Label4.Size = new System.Drawing.Size(126, 29);
            Label4.TabIndex = 6;
            Label4.Text = "Password:";
            // 
            // Label5
            // 
            Label5.AutoSize = true;
            Label5.Location = new System.Drawing.Point(423, 116);
            Label5.Name = "Label5";
            Label5.Size = new System.Drawing.Size(216, 29);
            Label5.TabIndex = 7;
            Label5.Text = "Confirm Password:";
            // 
            // pass1
            // 
            pass1.Location = new System.Drawing.Point(171, 113);
            pass1.Name = "pass1";
            pass1.PasswordChar = '*';
            pass1.Size = new System.Drawing.Size(246, 35);
            pass1.TabIndex = 3;
            // 
            // pass2
            // 
            pass2.Location = new System.Drawing.Point(606, 113);
            pass2.Name = "pass2";
            pass2.PasswordChar = '*';
            pass2.Size = new System.Drawing.Size(246, 35);
            pass2.TabIndex = 4;
            // 
            // validatecredentials
            // 
            validatecredentials.Location = new System.Drawing.Point(171, 246);
            validatecredentials.Name = "validatecredentials";
            validatecredentials.Size = new System.Drawing.Size(246, 67);
            validatecredentials.TabIndex = 9;
            validatecredentials.Text = "Validate";
            validatecredentials.UseVisualStyleBackColor = true;
            // 
            // store
            // 
            store.Location = new System.Drawing.Point(606, 246);
            store.Name = "store";
            store.Size = new System.Drawing.Size(246, 67);
            store.TabIndex = 8;
            store.Text = "Store";
            store.UseVisualStyleBackColor = true;
            // 
            // Label6
            // 
            Label6.AutoSize = true;
            Label6.Location = new System.Drawing.Point(23, 157);
            Label6.Name = "Label6";
            Label6.Size = new System.Drawing.Size(133, 29);
            Label6.TabIndex = 8;
            Label6.Text = "Logon PIN:";
            // 
            // Label7
            // 
            Label7.AutoSize = true;
            Label7.Location = new System.Drawing.Point(423, 157);
            Label7.Name = "Label7";
            Label7.Size = new System.Drawing.Size(217, 29);
            Label7.TabIndex = 9;
            Label7.Text = "Repeat Logon PIN:";
            // 
            // pin1
            // 
            pin1.Location = new System.Drawing.Point(171, 154);
            pin1.Name = "pin1";
            pin1.PasswordChar = '*';
            pin1.Size = new System.Drawing.Size(246, 35);
            pin1.TabIndex = 5;
            // 
            // pin2
            // 
            pin2.Location = new System.Drawing.Point(606, 154);
            pin2.Name = "pin2";
            pin2.PasswordChar = '*';
            pin2.Size = new System.Drawing.Size(246, 35);
            pin2.TabIndex = 6;
            // 
            // ActionBox
            // 
            ActionBox.FormattingEnabled = true;
            ActionBox.Location = new System.Drawing.Point(171, 192);
            ActionBox.Name = "ActionBox";
            ActionBox.Size = new System.Drawing.Size(681, 37);
            ActionBox.TabIndex = 7;
            // 
            // Label8
            // 
            Label8.AutoSize = true;
            Label8.Location = new System.Drawing.Point(23, 195);
            Label8.Name = "Label8";
            Label8.Size = new System.Drawing.Size(85, 29);
            Label8.TabIndex = 11;
            Label8.Text = "Action:";
            // 
            // sticktoken
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(14.0f, 29.0f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(877, 325);
            Controls.Add(Label8);
            Controls.Add(ActionBox);
            Controls.Add(pin2);
            Controls.Add(pin1);
            Controls.Add(Label7);
            Controls.Add(Label6);
            Controls.Add(store);
            Controls.Add(validatecredentials);
            Controls.Add(pass2);
            Controls.Add(pass1);
            Controls.Add(Label5);
            Controls.Add(Label4);
            Controls.Add(Label3);
            Controls.Add(domain);
            Controls.Add(Label2);
            Controls.Add(username);
            Controls.Add(Label1);
            Controls.Add(drivebox);
            Font = new System.Drawing.Font("Microsoft Sans Serif", 12.0f, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(5, 4, 5, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "sticktoken";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "MiteTia USB Memory Token";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
        /// <summary>
        /// The setter moves drivebox_SelectedIndexChanged from the old combo box to the new one, so
        /// the handler stays attached only to the current control, and assigning null just detaches
        /// it. validatecredentials, store, pin1 and pin2 use the same pattern.
        /// </summary>
        internal virtual ComboBox drivebox
        {
            get
            {
                return _drivebox;
            }

            // Synchronized locks the form instance for the setter, so two assignments cannot
            // interleave their unhook and hook steps.
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = drivebox_SelectedIndexChanged;
                if (_drivebox is object)
                {
                    _drivebox.SelectedIndexChanged -= eventHandler;
                }

                _drivebox = value;
                if (_drivebox is object)
                {
                    _drivebox.SelectedIndexChanged += eventHandler;
                }
            }
        }

        private ComboBox _drivebox;
        internal virtual Label Label1
        {
            get
            {
                return _Label1;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label1 = value;
            }
        }

        private Label _Label1;
        internal virtual TextBox username
        {
            get
            {
                return _username;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _username = value;
            }
        }

        private TextBox _username;
        internal virtual Label Label2
        {
            get
            {
                return _Label2;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label2 = value;
            }
        }

        private Label _Label2;
        internal virtual TextBox domain
        {
            get
            {
                return _domain;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _domain = value;
            }
        }

        private TextBox _domain;
        internal virtual Label Label3
        {
            get
            {
                return _Label3;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label3 = value;
            }
        }

        private Label _Label3;
        internal virtual Label Label4
        {
            get
            {
                return _Label4;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label4 = value;
            }
        }

        private Label _Label4;
        internal virtual Label Label5
        {
            get
            {
                return _Label5;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label5 = value;
            }
        }

        private Label _Label5;
        internal virtual TextBox pass1
        {
            get
            {
                return _pass1;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pass1 = value;
            }
        }

        private TextBox _pass1;
        internal virtual TextBox pass2
        {
            get
            {
                return _pass2;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pass2 = value;
            }
        }

        private TextBox _pass2;
        internal virtual Button validatecredentials
        {
            get
            {
                return _validatecredentials;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = validatecredentials_Click;
                if (_validatecredentials is object)
                {
                    _validatecredentials.Click -= eventHandler;
                }

                _validatecredentials = value;
                if (_validatecredentials is object)
                {
                    _validatecredentials.Click += eventHandler;
                }
            }
        }

        private Button _validatecredentials;
        internal virtual Button store
        {
            get
            {
                return _store;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = store_Click;
                if (_store is object)
                {
                    _store.Click -= eventHandler;
                }

                _store = value;
                if (_store is object)
                {
                    _store.Click += eventHandler;
                }
            }
        }

        private Button _store;
        internal virtual Label Label6
        {
            get
            {
                return _Label6;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label6 = value;
            }
        }

        private Label _Label6;
        internal virtual Label Label7
        {
            get
            {
                return _Label7;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label7 = value;
            }
        }

        private Label _Label7;
        internal virtual TextBox pin1
        {
            get
            {
                return _pin1;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Attaches the digit-only filter to the first PIN box.
                KeyPressEventHandler eventHandler = pin1_KeyPress;
                if (_pin1 is object)
                {
                    _pin1.KeyPress -= eventHandler;
                }

                _pin1 = value;
                if (_pin1 is object)
                {
                    _pin1.KeyPress += eventHandler;
                }
            }
        }

        private TextBox _pin1;
        internal virtual TextBox pin2
        {
            get
            {
                return _pin2;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                KeyPressEventHandler eventHandler = pin2_KeyPress;
                if (_pin2 is object)
                {
                    _pin2.KeyPress -= eventHandler;
                }

                _pin2 = value;
                if (_pin2 is object)
                {
                    _pin2.KeyPress += eventHandler;
                }
            }
        }

        private TextBox _pin2;

        internal virtual ComboBox ActionBox
        {
            get
            {
                return _ActionBox;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ActionBox = value;
            }
        }

        private ComboBox _ActionBox;
        internal virtual Label Label8
        {
            get
            {
                return _Label8;
            }

            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label8 = value;
            }
        }

        private Label _Label8;
        #endregion
        /// <summary>
        /// Drive roots bound to drivebox; the fallbacks in sticktoken_Load replace a null result
        /// with an empty array.
        /// </summary>
        private string[] usb_drives;
        /// <summary>
        /// Index of the chosen drive in usb_drives. It is converted to int with checked casts where
        /// it is used, so an out-of-range long throws instead of wrapping.
        /// </summary>
        private long CurrentDriveIndex;
        /// <summary>
        /// Token file of the selected drive, or empty when no valid drive is selected; store_Click
        /// refuses to save while it is empty.
        /// </summary>
        private string TokenPath;
        private Dictionary<string, StickUser> CredentialList;
        /// <summary>
        /// Created in sticktoken_Load, or lazily by translate if it is still null.
        /// </summary>
        private translator trans;
        /// <summary>
        /// Replaces InputString in place with its translation. Null or whitespace-only strings are
        /// skipped, and if the translator cannot be built or fails, the text stays as it was.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString is object && Operators.CompareString(InputString.Trim(), "", false) != 0)
            {
                try
                {
                    // Lazy creation covers calls made before sticktoken_Load has set trans.
                    if (trans is null)
                    {
                        trans = new translator();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception exception = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var derp = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth first, translating each control's Text and then its
        /// children. A failure on one control is swallowed, so its siblings are still translated.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text is object && Operators.CompareString(control.Text, "", false) != 0)
                {
                    string source = control.Text;
                    translate(ref source);
                    control.Text = source;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception nothingness = ex;
                ProjectData.ClearProjectError();
            }

            // Recursion reaches nested containers; sticktoken_Load passes the form itself as the
            // root.
            foreach (Control uwot in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(uwot);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception totalbobs = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        private void sticktoken_Load(object sender, EventArgs e)
        {
            // Empty fallback, so usb_drives is not left null when a helper returns null.
            var blank = new string[] { };
            try
            {
                var argUsername = username;
                var argdomain = domain;
                // Both text boxes are passed by reference so checkLocaluserdom can work on them,
                // and the results are written back through the properties.
                UserDataProperties.checkLocaluserdom(ref argUsername, ref argdomain);
                domain = argdomain;
                username = argUsername;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exce = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                trans = new translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception1 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // USB drives are tried first; each fallback below runs in its own try block, so
                // one failure does not skip the rest.
                usb_drives = PlainHelper.USBDrives() ;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (usb_drives is null)
                {
                    usb_drives = PlainHelper.FixedDrives();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception malarkey = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (usb_drives is null)
                {
                    usb_drives = blank;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception grava = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Example: with no stick plugged in, an empty array from USBDrives makes this
                // block list the fixed drives instead; if that returns null, the next block
                // restores the empty array.
                if (usb_drives.Length == 0)
                {
                    usb_drives = PlainHelper.FixedDrives();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception hmm = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (usb_drives is null)
                {
                    usb_drives = blank;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception dudx = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                string addar = "";
                addar = "Nothing";
                trans.Translate(ref addar);
                // Items are added as Nothing, Disconnect Session, Logoff Session, so indexes 0, 1
                // and 2 are the action codes store_Click writes; reordering them changes the
                // stored code.
                ActionBox.Items.Add(addar);
                addar = "Disconnect Session";
                trans.Translate(ref addar);
                ActionBox.Items.Add(addar);
                addar = "Logoff Session";
                trans.Translate(ref addar);
                ActionBox.Items.Add(addar);
                ActionBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception muchastuff = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                drivebox.DataSource = usb_drives;
                // A single drive is selected directly; otherwise CurrentDriveIndex, which is 0 at
                // load, chooses the drive.
                if (usb_drives.Length == 1)
                {
                    drivebox.SelectedIndex = 0;
                }
                else
                {
                    drivebox.SelectedIndex = checked((int)CurrentDriveIndex);
                }

                // Called explicitly, so TokenPath and CredentialList match the drive shown even if
                // no selection event ran.
                ReadToken();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception whut = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void drivebox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // SelectedIndex is -1 when nothing is selected, and ReadToken then leaves
                // TokenPath empty.
                CurrentDriveIndex = drivebox.SelectedIndex;
                ReadToken();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Points TokenPath at the token file of the selected drive and loads its users into
        /// CredentialList (empty when the stick has no token yet).
        /// </summary>
        private void ReadToken()
        {
            try
            {
                // Resetting first means that a failed read or an out-of-range index leaves an
                // empty list and path instead of the previous drive's data.
                CredentialList = new Dictionary<string, StickUser>();
                TokenPath = "";
                // The range check keeps -1 and stale indexes out of the array.
                if (CurrentDriveIndex > -1L && CurrentDriveIndex < usb_drives.Length)
                {
                    TokenPath = stickcredentials.TokenFile(usb_drives[checked((int)CurrentDriveIndex)]);
                    CredentialList = stickcredentials.LoadTokenFile(TokenPath);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void validatecredentials_Click(object sender, EventArgs e)
        {
            // Starts with the failure text and each branch overwrites it, so a false ValidateUser
            // or a thrown exception shows "Could not validate credentials".
            string message = "Could not validate credentials";
            string caption = "Problem";
            MsgBoxStyle style = MsgBoxStyle.Critical;
            try
            {
                // The checks run in order, and the first one that fails picks the message. The
                // passwords are compared as typed but sent trimmed, so "abc " typed twice is
                // checked as "abc". Unlike Store, an empty password still reaches ValidateUser.
                if (Operators.CompareString(username.Text.Trim(), "", false) == 0)
                {
                    message = "Username not set";
                }
                else if (Operators.CompareString(pass1.Text, pass2.Text, false) != 0)
                {
                    message = "Passwords do not match";
                }
                else if (AuthHelper.ValidateUser(username.Text.Trim(), pass1.Text.Trim(), domain.Text.Trim()))
                {
                    message = "Validated credentials OK";
                    caption = "Success";
                    style = MsgBoxStyle.Information;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

            // Message and caption are chosen in English and translated only once, just before
            // display.
            translate(ref message);
            translate(ref caption);
            Interaction.MsgBox(message, style, caption);
        }

        /// <summary>
        /// Checks the fields and the Windows password, then adds the user to the stick's token
        /// under "domain\user" (replacing an entry of the same name) and writes the token file.
        /// </summary>
        private void store_Click(object sender, EventArgs e)
        {
            // Same pattern as Validate: the failure text stays unless the final write succeeds,
            // including when an exception is thrown.
            string message = "Could not store credentials";
            string caption = "Problem";
            MsgBoxStyle style = MsgBoxStyle.Critical;
            try
            {
                if (Operators.CompareString(username.Text.Trim(), "", false) == 0)
                {
                    message = "Username not set";
                }
                else if (Operators.CompareString(pass1.Text.Trim(), "", false) == 0)
                {
                    message = "You need to specify your password";
                }
                else if (Operators.CompareString(pass1.Text, pass2.Text, false) != 0)
                {
                    message = "Passwords do not match";
                }
                else if (Operators.CompareString(pin1.Text.Trim(), "", false) == 0 || Operators.CompareString(pin1.Text.Trim(), pin2.Text.Trim(), false) != 0)
                {
                    message = "PINs do not match";
                }
                else if (Operators.CompareString(TokenPath, "", false) == 0)
                {
                    // TokenPath is empty when ReadToken found no valid drive index.
                    message = "No USB drive selected";
                }
                else if (!AuthHelper.ValidateUser(username.Text.Trim(), pass1.Text.Trim(), domain.Text.Trim()))
                {
                    // Windows validation runs last, after all local checks have passed.
                    message = "Password wrong";
                }
                else
                {
                    // The serial read for this token file is part of both encryption keys below.
                    string serial = stickcredentials.TokenSerial(TokenPath);
                    var user = default(StickUser);
                    user.Username = username.Text.Trim();
                    user.Domainname = domain.Text.Trim();
                    if (Operators.CompareString(user.Domainname, "", false) == 0)
                    {
                        // An empty domain is stored as ".", which makes the key ".\name".
                        user.Domainname = ".";
                    }

                    // The password is encrypted with serial + PIN + padding, so decrypting it
                    // needs the same PIN and serial; the PIN itself is not a stored field.
                    user.Token = PlainHelper.AES_Encrypt(pass1.Text.Trim() + stickcredentials.paddingstring, serial + pin1.Text.Trim() + stickcredentials.paddingstring, false);
                    user.Action = "0";
                    // Index 0 (Nothing) or no selection (-1) keeps "0"; index 1 stores "1" and
                    // index 2 stores "2".
                    if (ActionBox.SelectedIndex == 1 || ActionBox.SelectedIndex == 2)
                    {
                        user.Action = Conversions.ToString(ActionBox.SelectedIndex);
                    }

                    user.BluetoothFactor = "0";
                    user.BluetoothTrigger = "0";
                    user.Comment = "";
                    // Example: domain "CORP" and user "Admin" give the key "corp\admin", so
                    // different casings of the same account share one entry.
                    string keyid = user.Domainname.ToLower() + "\\" + user.Username.ToLower();
                    // Remove does nothing when the key is absent. Followed by Add, it replaces an
                    // existing entry instead of throwing on a duplicate key.
                    CredentialList.Remove(keyid);
                    CredentialList.Add(keyid, user);
                    // The whole list is serialized to JSON and encrypted with serial + padding and
                    // no PIN, so every other entry on the stick is rewritten as well.
                    string encdata = PlainHelper.AES_Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(CredentialList), serial + stickcredentials.paddingstring, false);
                    // An empty result is treated as failed encryption: nothing is written and the
                    // failure message stays.
                    if (Operators.CompareString(encdata, "", false) != 0)
                    {
                        // The folder is created first because WriteAllText needs it to exist;
                        // CreateDirectory does nothing if it already exists.
                        System.IO.Directory.CreateDirectory(stickcredentials.TokenFolder(usb_drives[checked((int)CurrentDriveIndex)]));
                        // Overwrites the whole token file with the newly encrypted list.
                        System.IO.File.WriteAllText(TokenPath, encdata);
                        message = "Stored credentials OK";
                        caption = "Success";
                        style = MsgBoxStyle.Information;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

            translate(ref message);
            translate(ref caption);
            Interaction.MsgBox(message, style, caption);
        }

        /// <summary>
        /// The logon PIN is a number (the logon looks a PIN up only when it converts to one): only
        /// digits and control keys reach the box.
        /// </summary>
        private void pin1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
            {
                e.Handled = true;
            }
        }

        private void pin2_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Applies the same digit filter to the confirmation box.
            pin1_KeyPress(sender, e);
        }
    }
}
