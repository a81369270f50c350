using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using OtpNet;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using translatorlibrary;
using DortaLia;
using NorriZo;

namespace MiroFensario
{
    /// <summary>
    /// Dialog form whose control properties follow the VB WithEvents pattern: assigning a control
    /// through its property also moves the event handler onto it. Form state lives in the private
    /// fields below, not in the controls alone.
    /// </summary>
    [DesignerGenerated()]
    internal class linkotpform : Form
    {

        // Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            // base.Dispose sits in finally so the form is still torn down if disposing the
            // component container throws.
            try
            {
                // components is only non-null when the designer created non-visual components, so
                // the null check avoids a NullReferenceException for a form without any.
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

        // Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(linkotpform));
            pin2 = new TextBox();
            pin1 = new TextBox();
            Label7 = new Label();
            Label6 = new Label();
            store = new Button();
            pass2 = new TextBox();
            pass1 = new TextBox();
            Label5 = new Label();
            Label4 = new Label();
            Label3 = new Label();
            domain = new TextBox();
            Label2 = new Label();
            username = new TextBox();
            totp_key = new TextBox();
            Label1 = new Label();
            qrpic = new PictureBox();
            PictureBox1 = new PictureBox();
            TextBox1 = new TextBox();
            Label8 = new Label();
            digits = new ComboBox();
            Label9 = new Label();
            algo = new ComboBox();
            TextBox2 = new TextBox();
            storeinAD = new CheckBox();
            ((System.ComponentModel.ISupportInitialize)qrpic).BeginInit();
            ((System.ComponentModel.ISupportInitialize)PictureBox1).BeginInit();
            SuspendLayout();
            // 
            // pin2
            // 
            pin2.Location = new Point(527, 83);
            pin2.Margin = new Padding(5, 4, 5, 4);
            pin2.Name = "pin2";
            pin2.PasswordChar = '*';
            pin2.Size = new Size(156, 30);
            pin2.TabIndex = 5;
            // 
            // pin1
            // 
            pin1.Location = new Point(181, 83);
            pin1.Margin = new Padding(5, 4, 5, 4);
            pin1.Name = "pin1";
            pin1.PasswordChar = '*';
            pin1.Size = new Size(156, 30);
            pin1.TabIndex = 4;
            // 
            // Label7
            // 
            Label7.AutoSize = true;
            Label7.Location = new Point(347, 86);
            Label7.Margin = new Padding(5, 0, 5, 0);
            Label7.Name = "Label7";
            Label7.Size = new Size(215, 25);
            Label7.TabIndex = 43;
            Label7.Text = "Repeat optional Secret:";
            // 
            // Label6
            // 
            Label6.AutoSize = true;
            Label6.Location = new Point(14, 86);
            Label6.Margin = new Padding(5, 0, 5, 0);
            Label6.Name = "Label6";
            Label6.Size = new Size(153, 25);
            Label6.TabIndex = 41;
            Label6.Text = "Optional Secret:";
            // 
            // store
            // 
            store.Location = new Point(352, 211);
            store.Margin = new Padding(5, 4, 5, 4);
            store.Name = "store";
            store.Size = new Size(328, 51);
            store.TabIndex = 8;
            store.Text = "Link TOTP";
            store.UseVisualStyleBackColor = true;
            // 
            // pass2
            // 
            pass2.Location = new Point(527, 50);
            pass2.Margin = new Padding(5, 4, 5, 4);
            pass2.Name = "pass2";
            pass2.PasswordChar = '*';
            pass2.Size = new Size(156, 30);
            pass2.TabIndex = 3;
            // 
            // pass1
            // 
            pass1.Location = new Point(181, 50);
            pass1.Margin = new Padding(5, 4, 5, 4);
            pass1.Name = "pass1";
            pass1.PasswordChar = '*';
            pass1.Size = new Size(156, 30);
            pass1.TabIndex = 2;
            // 
            // Label5
            // 
            Label5.AutoSize = true;
            Label5.Location = new Point(347, 53);
            Label5.Margin = new Padding(5, 0, 5, 0);
            Label5.Name = "Label5";
            Label5.Size = new Size(177, 25);
            Label5.TabIndex = 40;
            Label5.Text = "Confirm Password:";
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Location = new Point(14, 53);
            Label4.Margin = new Padding(5, 0, 5, 0);
            Label4.Name = "Label4";
            Label4.Size = new Size(104, 25);
            Label4.TabIndex = 38;
            Label4.Text = "Password:";
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new Point(347, 20);
            Label3.Margin = new Padding(5, 0, 5, 0);
            Label3.Name = "Label3";
            Label3.Size = new Size(163, 25);
            Label3.TabIndex = 36;
            Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            domain.Location = new Point(527, 17);
            domain.Margin = new Padding(5, 4, 5, 4);
            domain.Name = "domain";
            domain.Size = new Size(156, 30);
            domain.TabIndex = 1;
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new Point(14, 20);
            Label2.Margin = new Padding(5, 0, 5, 0);
            Label2.Name = "Label2";
            Label2.Size = new Size(108, 25);
            Label2.TabIndex = 33;
            Label2.Text = "Username:";
            // 
            // username
            // 
            username.Location = new Point(181, 17);
            username.Margin = new Padding(5, 4, 5, 4);
            username.Name = "username";
            username.Size = new Size(156, 30);
            username.TabIndex = 0;
            // 
            // totp_key
            // 
            totp_key.Location = new Point(18, 178);
            totp_key.Margin = new Padding(5, 4, 5, 4);
            totp_key.Name = "totp_key";
            totp_key.Size = new Size(319, 30);
            totp_key.TabIndex = 9;
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new Point(14, 151);
            Label1.Margin = new Padding(5, 0, 5, 0);
            Label1.Name = "Label1";
            Label1.Size = new Size(113, 25);
            Label1.TabIndex = 45;
            Label1.Text = "TOTP Key:";
            // 
            // qrpic
            // 
            qrpic.BackColor = SystemColors.Control;
            qrpic.Location = new Point(18, 215);
            qrpic.Name = "qrpic";
            qrpic.Size = new Size(318, 318);
            qrpic.SizeMode = PictureBoxSizeMode.StretchImage;
            qrpic.TabIndex = 46;
            qrpic.TabStop = false;
            // 
            // PictureBox1
            // 
            PictureBox1.BackgroundImageLayout = ImageLayout.None;
            PictureBox1.ErrorImage = null;
            PictureBox1.Image = (Image)resources.GetObject("PictureBox1.Image");
            PictureBox1.InitialImage = null;
            PictureBox1.Location = new Point(352, 407);
            PictureBox1.Name = "PictureBox1";
            PictureBox1.Size = new Size(331, 114);
            PictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            PictureBox1.TabIndex = 51;
            PictureBox1.TabStop = false;
            // 
            // TextBox1
            // 
            TextBox1.BorderStyle = BorderStyle.None;
            TextBox1.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Regular, GraphicsUnit.Point, Conversions.ToByte(0));
            TextBox1.Location = new Point(352, 279);
            TextBox1.Multiline = true;
            TextBox1.Name = "TextBox1";
            TextBox1.ReadOnly = true;
            TextBox1.Size = new Size(328, 122);
            TextBox1.TabIndex = 52;
            TextBox1.Text = resources.GetString("TextBox1.Text");
            // 
            // Label8
            // 
            Label8.AutoSize = true;
            Label8.Location = new Point(14, 120);
            Label8.Margin = new Padding(5, 0, 5, 0);
            Label8.Name = "Label8";
            Label8.Size = new Size(126, 25);
            Label8.TabIndex = 53;
            Label8.Text = "TOTP Digits:";
            // 
            // digits
            // 
            digits.FormattingEnabled = true;
            digits.Items.AddRange(new object[] { "2", "3", "4", "5", "6", "7", "8", "9", "10" });
            digits.Location = new Point(181, 117);
            digits.Name = "digits";
            digits.Size = new Size(47, 33);
            digits.TabIndex = 6;
            // 
            // Label9
            // 
            Label9.AutoSize = true;
            Label9.Location = new Point(347, 120);
            Label9.Name = "Label9";
            Label9.Size = new Size(160, 25);
            Label9.TabIndex = 55;
            Label9.Text = "TOTP Algorithm:";
            // 
            // algo
            // 
            algo.FormattingEnabled = true;
            algo.Items.AddRange(new object[] { "SHA1", "SHA256", "SHA512" });
            algo.Location = new Point(527, 117);
            algo.Name = "algo";
            algo.Size = new Size(156, 33);
            algo.TabIndex = 7;
            // 
            // TextBox2
            // 
            TextBox2.BorderStyle = BorderStyle.None;
            TextBox2.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, Conversions.ToByte(0));
            TextBox2.Location = new Point(14, 536);
            TextBox2.Multiline = true;
            TextBox2.Name = "TextBox2";
            TextBox2.ReadOnly = true;
            TextBox2.Size = new Size(665, 34);
            TextBox2.TabIndex = 57;
            TextBox2.Text = "Not all free authenticator apps support variable digits or algorithms. Some generate only 6-digit codes using SHA1. Consider using our \"MiteTia Authenticator App\" from Google Play.";
            // 
            // storeinAD
            // 
            storeinAD.AutoSize = true;
            storeinAD.Enabled = false;
            storeinAD.Location = new Point(352, 180);
            storeinAD.Name = "storeinAD";
            storeinAD.Size = new Size(180, 29);
            storeinAD.TabIndex = 90;
            storeinAD.Text = "Store Data in AD";
            storeinAD.UseVisualStyleBackColor = true;
            // 
            // linkotpform
            // 
            AutoScaleDimensions = new SizeF(12F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(703, 582);
            Controls.Add(storeinAD);
            Controls.Add(TextBox2);
            Controls.Add(algo);
            Controls.Add(Label9);
            Controls.Add(digits);
            Controls.Add(Label8);
            Controls.Add(TextBox1);
            Controls.Add(PictureBox1);
            Controls.Add(qrpic);
            Controls.Add(totp_key);
            Controls.Add(Label1);
            Controls.Add(pin2);
            Controls.Add(pin1);
            Controls.Add(Label7);
            Controls.Add(Label6);
            Controls.Add(store);
            Controls.Add(pass2);
            Controls.Add(pass1);
            Controls.Add(Label5);
            Controls.Add(Label4);
            Controls.Add(Label3);
            Controls.Add(domain);
            Controls.Add(Label2);
            Controls.Add(username);
            Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, Conversions.ToByte(0));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(5, 4, 5, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "linkotpform";
            Text = "Link TOTP to User";
            ((System.ComponentModel.ISupportInitialize)qrpic).EndInit();
            ((System.ComponentModel.ISupportInitialize)PictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Like the other plain control properties here, this only stores the control; the
        /// Synchronized setter locks on the form instance while assigning.
        /// </summary>
        internal virtual TextBox pin2
        {
            get
            {
                return _pin2;
            }

            // MethodImplOptions.Synchronized makes the setter take a lock on this form instance,
            // so concurrent assignments are serialized.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pin2 = value;
            }
        }

        private TextBox _pin2;
        internal virtual TextBox pin1
        {
            get
            {
                return _pin1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pin1 = value;
            }
        }

        private TextBox _pin1;
        internal virtual Label Label7
        {
            get
            {
                return _Label7;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label7 = value;
            }
        }

        private Label _Label7;
        internal virtual Label Label6
        {
            get
            {
                return _Label6;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label6 = value;
            }
        }

        private Label _Label6;
        /// <summary>
        /// Assigning this property wires store_Click to the new button, so InitializeComponent's
        /// assignment is what connects the click.
        /// </summary>
        internal virtual Button store
        {
            get
            {
                return _store;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // The handler is unhooked from the old button before the field changes and hooked
                // to the new one after, so reassigning never leaves two buttons raising
                // store_Click or leaves the handler attached twice.
                EventHandler handler = store_Click;
                if (_store is object)
                {
                    _store.Click -= handler;
                }

                _store = value;
                if (_store is object)
                {
                    _store.Click += handler;
                }
            }
        }

        private Button _store;
        internal virtual TextBox pass2
        {
            get
            {
                return _pass2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pass2 = value;
            }
        }

        private TextBox _pass2;
        internal virtual TextBox pass1
        {
            get
            {
                return _pass1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _pass1 = value;
            }
        }

        private TextBox _pass1;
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

        private Label _Label5;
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

        private Label _Label4;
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

        private Label _Label3;
        /// <summary>
        /// Assigning a text box here attaches domain_TextChanged, so every edit of the domain
        /// re-derives CurrentUser and clears pending key data.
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
                // Same unhook-then-hook order as the store button, applied to TextChanged.
                EventHandler handler = domain_TextChanged;
                if (_domain is object)
                {
                    _domain.TextChanged -= handler;
                }

                _domain = value;
                if (_domain is object)
                {
                    _domain.TextChanged += handler;
                }
            }
        }

        private TextBox _domain;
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

        private Label _Label2;
        /// <summary>
        /// The username box carries username_TextChanged, the twin of the domain handler.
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
                // Moving the handler on reassignment matters because linkotpform_Load writes this
                // property back after checkLocaluserdom.
                EventHandler handler = username_TextChanged;
                if (_username is object)
                {
                    _username.TextChanged -= handler;
                }

                _username = value;
                if (_username is object)
                {
                    _username.TextChanged += handler;
                }
            }
        }

        private TextBox _username;
        /// <summary>
        /// totp_key carries totp_key_TextChanged, so any text written to it, whether typed or set
        /// in code, redraws the QR code.
        /// </summary>
        internal virtual TextBox totp_key
        {
            get
            {
                return _totp_key;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Because the handler stays attached, store_Click and resetdata trigger it
                // whenever they change totp_key.Text.
                EventHandler handler = totp_key_TextChanged;
                if (_totp_key is object)
                {
                    _totp_key.TextChanged -= handler;
                }

                _totp_key = value;
                if (_totp_key is object)
                {
                    _totp_key.TextChanged += handler;
                }
            }
        }

        private TextBox _totp_key;
        internal virtual Label Label1
        {
            get
            {
                return _Label1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label1 = value;
            }
        }

        private Label _Label1;
        internal virtual PictureBox qrpic
        {
            get
            {
                return _qrpic;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _qrpic = value;
            }
        }

        private PictureBox _qrpic;
        /// <summary>
        /// Clicking the picture box runs PictureBox1_Click, which opens the authenticator app's
        /// store page.
        /// </summary>
        internal virtual PictureBox PictureBox1
        {
            get
            {
                return _PictureBox1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Wires PictureBox1_Click the same way the other WithEvents-style setters wire
                // their handlers.
                EventHandler handler = PictureBox1_Click;
                if (_PictureBox1 is object)
                {
                    _PictureBox1.Click -= handler;
                }

                _PictureBox1 = value;
                if (_PictureBox1 is object)
                {
                    _PictureBox1.Click += handler;
                }
            }
        }

        private PictureBox _PictureBox1;
        internal virtual TextBox TextBox1
        {
            get
            {
                return _TextBox1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TextBox1 = value;
            }
        }

        private TextBox _TextBox1;
        internal virtual Label Label8
        {
            get
            {
                return _Label8;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label8 = value;
            }
        }

        private Label _Label8;
        internal virtual ComboBox digits
        {
            get
            {
                return _digits;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _digits = value;
            }
        }

        private ComboBox _digits;
        internal virtual Label Label9
        {
            get
            {
                return _Label9;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label9 = value;
            }
        }

        private Label _Label9;
        internal virtual ComboBox algo
        {
            get
            {
                return _algo;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _algo = value;
            }
        }

        private ComboBox _algo;
        internal virtual TextBox TextBox2
        {
            get
            {
                return _TextBox2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TextBox2 = value;
            }
        }

        private TextBox _TextBox2;
        internal virtual CheckBox storeinAD
        {
            get
            {
                return _storeinAD;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _storeinAD = value;
            }
        }

        private CheckBox _storeinAD;
        /// <summary>
        /// Certificate whose RSA public key protects the random key in EncryptAndStoreData; it is
        /// filled in during Load, and while it is null the local file path cannot succeed.
        /// </summary>
        private X509Certificate2 EncCert;

        /// <summary>
        /// Backing field of TOTP; the constructor assigns a fresh instance, while the calls in this
        /// form go through static members of the class.
        /// </summary>
        private MiteTia_totp _TOTP;

        private MiteTia_totp TOTP
        {
            get
            {
                return _TOTP;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _TOTP = value;
            }
        }

        private string CurrentUser;
        /// <summary>
        /// Key/value record of the pending link (password, domain, digits, algo, user, totpkey,
        /// opin); it is replaced by resetdata and by store_Click, and serialized for storage.
        /// </summary>
        private Dictionary<string, string> userdata;
        /// <summary>
        /// TOTP key currently shown; an empty value tells store_Click to generate a new one.
        /// </summary>
        private string totpkey;
        /// <summary>
        /// Secret chosen in store_Click; EncryptAndStoreData declares its own local of the same
        /// name and reads the value from userdata instead.
        /// </summary>
        private string opin;
        /// <summary>
        /// Cached result of MiteTia_totp.GetOTPFOlder; an empty string means "not fetched yet".
        /// </summary>
        private string GetOTPFOlderCAche;
        /// <summary>
        /// Translator used for UI strings; it is created on Load or lazily by translate and may
        /// stay null if construction fails.
        /// </summary>
        private translator trans;

        public linkotpform() : base()
        {
            // Load is subscribed before InitializeComponent so the handler is in place before the
            // form can be shown.
            Load += linkotpform_Load;
            EncCert = null;
            TOTP = new MiteTia_totp();
            CurrentUser = "";
            totpkey = "";
            opin = "";
            GetOTPFOlderCAche = "";
            trans = null;
            // InitializeComponent runs after the fields are set, because its property assignments
            // attach handlers that read those fields.
            InitializeComponent();
        }

        /// <summary>
        /// Validates input in a fixed order (identity, password present, passwords equal, password
        /// accepted, secrets equal) and returns at the first failure. Only then does it prepare the
        /// key, QR code and data record and store them.
        /// </summary>
        private void store_Click(object sender, EventArgs e)
        {
            // With no identity typed yet the click is silently ignored; CompareString treats null
            // and "" as equal.
            if (CurrentUser is object && Operators.CompareString(CurrentUser, "", false) != 0)
            {
                if (Operators.CompareString(pass1.Text, "", false) != 0)
                {
                    if (Operators.CompareString(pass1.Text, pass2.Text, false) == 0)
                    {
                        bool valid = false;
                        try
                        {
                            // Any exception from the credential check leaves valid false, so it is
                            // reported as "Password wrong" rather than surfacing the error.
                            valid = AuthHelper.ValidateUser(username.Text.Trim(), pass1.Text.Trim(), domain.Text.Trim());
                        }
                        catch (Exception ex)
                        {
                            // This SetProjectError/ClearProjectError pair is the VB Err
                            // bookkeeping around a swallowed exception; the same pattern repeats
                            // throughout the form.
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            ProjectData.ClearProjectError();
                        }

                        if (valid)
                        {
                            // A fresh dictionary each time means the Remove-before-Add guards
                            // below never find an old entry from a previous click.
                            userdata = new Dictionary<string, string>();
                            int digitsC = 6;
                            OtpHashMode algoM = OtpHashMode.Sha1;
                            string machinename = Environment.MachineName;
                            // The combo order SHA1, SHA256, SHA512 maps index 0, 1, 2 to the hash
                            // mode; with nothing selected (index -1) the Sha1 default stays.
                            if (algo.SelectedIndex == 0)
                                algoM = OtpHashMode.Sha1;
                            if (algo.SelectedIndex == 1)
                                algoM = OtpHashMode.Sha256;
                            if (algo.SelectedIndex == 2)
                                algoM = OtpHashMode.Sha512;
                            try
                            {
                                if (digits.SelectedText is object)
                                {
                                    // The selected item is trimmed and converted late-bound, so
                                    // selecting "8" yields 8; a null item or non-numeric text
                                    // throws, the catch swallows it and 6 is kept.
                                    digitsC = Conversions.ToInteger(NewLateBinding.LateGet(digits.SelectedItem, null, "Trim", new object[] { }, null, null, null));
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex2 = ex;
                                ProjectData.ClearProjectError();
                            }

                            // The secrets are compared untrimmed but stored trimmed, so "1234 "
                            // and "1234" count as different.
                            if (Operators.CompareString(pin1.Text, pin2.Text, false) == 0)
                            {
                                if (Operators.CompareString(pin2.Text.Trim(), "", false) != 0)
                                {
                                    opin = pin2.Text.Trim();
                                }
                                else
                                {
                                    // With both secret boxes empty, a fixed default string becomes
                                    // the secret, so opin is never empty after this block.
                                    opin = "23084711";
                                }
                            }
                            else
                            {
                                Interaction.MsgBox("Secrets do not match", MsgBoxStyle.Information, "Information");
                                return;
                            }

                            if (Operators.CompareString(domain.Text.Trim(), "", false) == 0 | Operators.CompareString(domain.Text.Trim(), ".", false) == 0)
                            {
                                // Setting domain.Text fires domain_TextChanged, whose resetdata
                                // call clears totpkey; saving and restoring the key keeps one the
                                // user typed.
                                string keepKey = totpkey;
                                domain.Text = Environment.MachineName;
                                totpkey = keepKey;
                                CurrentUser = (domain.Text.Trim().ToLower() + "\\" + username.Text.Trim().ToLower());
                            }

                            if (totpkey is null)
                            {
                                totpkey = "";
                            }

                            if (Operators.CompareString(totpkey, "", false) == 0)
                            {
                                // A new key is generated only when none was typed or kept.
                                totpkey = MiteTia_totp.GenerateKeyB32();
                            }

                            // Writing the key raises totp_key_TextChanged when the text changes,
                            // which draws its own QR code and records totpkey in userdata; the
                            // QRBitmap call below then replaces that image with one labelled by
                            // the host name.
                            totp_key.Text = totpkey;
                            qrpic.Size = new Size(234, 234);
                            qrpic.Size = new Size(314, 314);
                            // Values below 2 fall back to 6 digits; the combo list itself runs
                            // from 2 to 10.
                            if (digitsC < 2)
                                digitsC = 6;
                            string hostLabel = "Host " + machinename;
                            qrpic.Image = (Image)(MiteTia_totp.QRBitmap(ref totpkey, ref CurrentUser, ref hostLabel, algoM, digitsC, 30, true));
                            // Dictionary.Add throws on an existing key, so each entry is removed
                            // first to make the Add an overwrite.
                            if (userdata.ContainsKey("password"))
                            {
                                userdata.Remove("password");
                            }

                            userdata.Add("password", pass1.Text.Trim());
                            if (userdata.ContainsKey("domain"))
                            {
                                userdata.Remove("domain");
                            }

                            userdata.Add("domain", domain.Text.Trim());
                            if (userdata.ContainsKey("digits"))
                            {
                                userdata.Remove("digits");
                            }

                            userdata.Add("digits", Conversions.ToString(digitsC));
                            if (userdata.ContainsKey("algo"))
                            {
                                userdata.Remove("algo");
                            }

                            // The algorithm is stored as the enum's integer value, not its name.
                            userdata.Add("algo", Conversions.ToString((int)algoM));
                            if (userdata.ContainsKey("user"))
                            {
                                userdata.Remove("user");
                            }

                            userdata.Add("user", username.Text.Trim());
                            if (userdata.ContainsKey("totpkey"))
                            {
                                userdata.Remove("totpkey");
                            }

                            userdata.Add("totpkey", totpkey);
                            // opin is never empty at this point, so the "opin" entry is always
                            // written.
                            if (Operators.CompareString(opin, "", false) != 0)
                            {
                                if (userdata.ContainsKey("opin"))
                                {
                                    userdata.Remove("opin");
                                }

                                userdata.Add("opin", opin);
                            }

                            if (storeinAD.Checked)
                            {
                                var json = JsonConvert.SerializeObject(userdata);
                                // Directory storage receives the whole record as JSON, together
                                // with the username, domain and password; a false result is
                                // reported and the method stops.
                                if (!TokenSerialManager.StoreTOTPForUser(username.Text.Trim(), json, username.Text.Trim(), domain.Text.Trim(), pass1.Text.Trim()))
                                {
                                    Interaction.MsgBox("Could not store in AD", MsgBoxStyle.Critical, "Problem");
                                    return;
                                }
                            }
                            else
                            {
                                // Local storage is keyed by CurrentUser; a failure shows a
                                // message, and the method returns in both cases.
                                if (!EncryptAndStoreData(CurrentUser))
                                {
                                    Interaction.MsgBox("Could not store data", MsgBoxStyle.Critical, "Problem");
                                }
                                return;
                            }
                        }
                        else
                        {
                            Interaction.MsgBox("Password wrong", MsgBoxStyle.Critical, "Problem");
                            return;
                        }
                    }
                    else
                    {
                        Interaction.MsgBox("Passwords do not match", MsgBoxStyle.Information, "Information");
                        return;
                    }
                }
                else
                {
                    Interaction.MsgBox("You need to specify your password", MsgBoxStyle.Information, "Information");
                }
            }
        }

        /// <summary>
        /// Translates the string in place through the shared translator, creating it lazily; blank
        /// or null input is left alone.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString is object && Operators.CompareString(InputString.Trim(), "", false) != 0)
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
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // If the translator could not be created, trans is still null; the resulting
                    // exception is caught and the text keeps its original value.
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth-first, translating each control's non-empty Text in place
        /// and then recursing into its children.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text is object && Operators.CompareString(control.Text, "", false) != 0)
                {
                    {
                        var withBlock = control;
                        var InputString = withBlock.Text;
                        translate(ref InputString);
                        withBlock.Text = InputString;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            // Each child is wrapped separately, so a failure in one subtree does not stop its
            // siblings from being translated.
            foreach (Control cont in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(cont);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Runs setup steps in order, each in its own try block so one failing step does not skip
        /// the rest: translate the UI, prefill the user and domain, load the encryption
        /// certificate, set the combo defaults, and enable the directory option only on domain
        /// members.
        /// </summary>
        private void linkotpform_Load(object sender, EventArgs e)
        {
            try
            {
                trans = new translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Properties cannot be passed by ref, so the controls go through locals and are
                // written back; the writes pass through the setters, which rehook TextChanged.
                TextBox usernameZ = username;
                TextBox domainZ = domain;
                UserDataProperties.checkLocaluserdom(ref usernameZ, ref domainZ);
                domain = domainZ;
                username = usernameZ;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                string ztitle = "MiteTia_TOTP";
                byte[] passwd = null;
                // A null certificate means local storage will fail later; the user is told here,
                // in the translated language, to run the tool once with elevated rights.
                EncCert = MiteTia_totp.GetEncCertificate(ztitle, ref passwd, false);
                if (EncCert is null)
                {
                    string InputString = "Problem";
                    translate(ref InputString);
                    string InputString1 = "Something went wrong. Please call this tool once with elevated rights to create required encryption certificate";
                    translate(ref InputString1);
                    Interaction.MsgBox(InputString1, MsgBoxStyle.Critical, InputString);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Index 4 of the list "2".."10" is "6", and SelectedItem confirms the same
                // default.
                digits.SelectedIndex = 4;
                digits.SelectedItem = "6";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Index 0 is SHA1, matching the fallback in the click handlers.
                algo.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // The directory checkbox stays unchecked and disabled off a domain; if the
                // membership check throws, it keeps its designer state, which is disabled.
                if (!TokenSerialManager.IsDomainMember())
                {
                    storeinAD.Checked = false;
                    storeinAD.Enabled = false;
                }
                else
                {
                    storeinAD.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Rebuilds CurrentUser from both boxes, lowercase and trimmed; for example, domain "CORP"
        /// and user "Svc" give "corp\svc". It then clears pending data so a key is never carried
        /// over to another account.
        /// </summary>
        private void username_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (Operators.CompareString(domain.Text.Trim(), "", false) == 0)
                {
                    CurrentUser = username.Text.Trim().ToLower();
                }
                else
                {
                    CurrentUser = (domain.Text.Trim().ToLower() + "\\" + username.Text.Trim().ToLower());
                }

                resetdata();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Same logic as username_TextChanged, so editing either box gives the same identity.
        /// </summary>
        private void domain_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (Operators.CompareString(domain.Text.Trim(), "", false) == 0)
                {
                    CurrentUser = username.Text.Trim().ToLower();
                }
                else
                {
                    CurrentUser = (domain.Text.Trim().ToLower() + "\\" + username.Text.Trim().ToLower());
                }

                resetdata();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Serializes userdata to JSON, then calls PlainHelper.AES_Encrypt with the secret
        /// (upper-cased and trimmed) as the key. That result is encrypted again under a random key
        /// from PlainHelper.GUIDstr, and the random key is encrypted with the certificate's RSA
        /// public key using PKCS#1 padding. The file ends up holding a JSON envelope with encdata,
        /// the Base64 key, and the certificate thumbprint and serial. Returns true only when that
        /// file exists afterwards.
        /// </summary>
        private bool EncryptAndStoreData(string useUser = "")
        {
            bool retval = false;
            try
            {
                string opin = "";
                // A null or blank user falls back to CurrentUser.
                if (useUser is null)
                {
                    useUser = CurrentUser;
                }

                if (Operators.CompareString(useUser.Trim(), "", false) == 0)
                {
                    useUser = CurrentUser;
                }

                string filename = GetUserFile(useUser);
                // Nothing is written unless the path contains a backslash and the record has
                // entries; otherwise the method returns false.
                if (filename is object && filename.Contains("\\") && userdata is object && userdata.Count > 0)
                {
                    try
                    {
                        // The indexer throws KeyNotFoundException when "opin" is missing; the
                        // catch turns that into "", which then gets the same fixed default as
                        // store_Click.
                        opin = userdata["opin"];
                        if (opin is null)
                        {
                            opin = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        opin = "";
                        ProjectData.ClearProjectError();
                    }

                    if (opin is null)
                    {
                        opin = "23084711";
                    }

                    if (Operators.CompareString(opin, "", false) == 0)
                    {
                        opin = "23084711";
                    }

                    string json = JsonConvert.SerializeObject(userdata);
                    if (json is object && Operators.CompareString(json, "", false) != 0)
                    {
                        string InputString = PlainHelper.AES_Encrypt(json, opin.ToUpper().Trim(), false);
                        // Without a certificate nothing is written and false is returned.
                        if (EncCert is object)
                        {
                            // The file is deleted before each write so WriteAllText always starts
                            // from nothing; the second write below replaces this content with the
                            // envelope.
                            if (File.Exists(filename))
                            {
                                File.Delete(filename);
                            }

                            if (!File.Exists(filename))
                            {
                                File.WriteAllText(filename, InputString);
                            }

                            string randomKey = PlainHelper.GUIDstr;
                            string encData = PlainHelper.AES_Encrypt(InputString, randomKey, false);
                            if (encData is object)
                            {
                                var pbkey = EncCert.PublicKey.Key;
                                var xbkey = (RSA)pbkey;
                                byte[] rawData = System.Text.Encoding.UTF8.GetBytes(randomKey);
                                var encryptedBytes = xbkey.Encrypt(rawData, RSAEncryptionPadding.Pkcs1);
                                // RSA output is as long as the key modulus, so any real ciphertext
                                // passes this length check; a shorter array means no envelope is
                                // written.
                                if (encryptedBytes is object && encryptedBytes.Length > 10)
                                {
                                    string j = JsonConvert.SerializeObject(new Dictionary<string, string> { { "encdata", encData }, { "key", Convert.ToBase64String(encryptedBytes) }, { "hash", EncCert.Thumbprint }, { "serial", EncCert.SerialNumber } });
                                    if (j is null)
                                    {
                                        j = "";
                                    }

                                    if (Operators.CompareString(j, "", false) != 0)
                                    {
                                        if (File.Exists(filename))
                                        {
                                            File.Delete(filename);
                                        }

                                        if (!File.Exists(filename))
                                        {
                                            File.WriteAllText(filename, j);
                                        }

                                        // Success is judged by the file existing after the write;
                                        // exceptions anywhere in the method leave the result
                                        // false.
                                        if (File.Exists(filename))
                                        {
                                            retval = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return retval;
        }

        /// <summary>
        /// Defaults the user to CurrentUser and delegates to MiteTia_totp.LoadAndDecryptData with
        /// the given secret; any exception yields an empty dictionary, never null from this
        /// wrapper.
        /// </summary>
        private Dictionary<string, string> LoadAndDecryptData(string useUser = "", string opin = "")
        {
            Dictionary<string, string> retval = new Dictionary<string, string>();
            if (useUser is null)
            {
                useUser = CurrentUser;
            }

            if (Operators.CompareString(useUser.Trim(), "", false) == 0)
            {
                useUser = CurrentUser;
            }

            try
            {
                retval = MiteTia_totp.LoadAndDecryptData(useUser, opin, "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                retval = new Dictionary<string, string>();
                ProjectData.ClearProjectError();
            }

            return retval;
        }

        /// <summary>
        /// Returns "" unless the OTP folder path contains a backslash; otherwise it asks
        /// MiteTia_totp.GetUserFile for the user's file path.
        /// </summary>
        private string GetUserFile(string useUser = "")
        {
            string filename = "";
            if (useUser is null)
            {
                useUser = CurrentUser;
            }

            if (Operators.CompareString(useUser.Trim(), "", false) == 0)
            {
                useUser = CurrentUser;
            }

            try
            {
                string otpfolder = GetOTPFOlder();
                if (otpfolder.Contains("\\"))
                {
                    if (!otpfolder.EndsWith("\\"))
                    {
                        otpfolder += "\\";
                    }

                    filename = MiteTia_totp.GetUserFile(useUser, "");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return filename;
        }

        /// <summary>
        /// Memoizes the OTP folder. An empty cache triggers a fetch, and a failed or empty fetch
        /// leaves the cache empty, so the next call tries again.
        /// </summary>
        private string GetOTPFOlder()
        {
            string folder = GetOTPFOlderCAche;
            if (Operators.CompareString(folder, "", false) == 0)
            {
                try
                {
                    folder = MiteTia_totp.GetOTPFOlder();
                    GetOTPFOlderCAche = folder;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }

            return folder;
        }

        /// <summary>
        /// Replaces userdata and clears the key, key box and QR image. Clearing totp_key.Text fires
        /// totp_key_TextChanged, which does nothing for empty text.
        /// </summary>
        private void resetdata()
        {
            try
            {
                userdata = new Dictionary<string, string>();
                totpkey = "";
                totp_key.Text = "";
                qrpic.Image = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Runs whenever the key text changes: with a non-empty key and identity it redraws the QR
        /// code using the current digits and algorithm, then records the key in totpkey and
        /// userdata.
        /// </summary>
        private void totp_key_TextChanged(object sender, EventArgs e)
        {
            try
            {
                // userdata is non-null here in practice, because CurrentUser only becomes
                // non-empty through handlers that call resetdata or through store_Click.
                if (totp_key.Text is object & CurrentUser is object && Operators.CompareString(totp_key.Text.Trim(), "", false) != 0 & Operators.CompareString(CurrentUser, "", false) != 0)
                {
                    Bitmap qrcode = null;
                    int digitsC = 6;
                    OtpHashMode algoM = OtpHashMode.Sha1;
                    if (algo.SelectedIndex == 0)
                        algoM = OtpHashMode.Sha1;
                    if (algo.SelectedIndex == 1)
                        algoM = OtpHashMode.Sha256;
                    if (algo.SelectedIndex == 2)
                        algoM = OtpHashMode.Sha512;
                    try
                    {
                        // Same digit parsing as store_Click: no selection or bad text keeps 6.
                        if (digits.SelectedText is object)
                        {
                            digitsC = Conversions.ToInteger(NewLateBinding.LateGet(digits.SelectedItem, null, "Trim", new object[] { }, null, null, null));
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    if (digitsC < 2)
                        digitsC = 6;
                    string sharedSecret = totp_key.Text.Trim();
                    string issuer = "MiteTia Smartlogin";
                    // This image carries the fixed issuer string; store_Click overwrites it with a
                    // host-labelled image after setting the key.
                    qrcode = MiteTia_totp.QRBitmap(ref sharedSecret, ref CurrentUser, ref issuer, algoM, digitsC, 30, true);
                    // The key is only accepted into totpkey and userdata when QRBitmap returns an
                    // image; otherwise the previous state stays.
                    if (qrcode is object)
                    {
                        qrpic.Image = (Image)qrcode;
                        totpkey = totp_key.Text.Trim();
                        if (userdata.ContainsKey("totpkey"))
                        {
                            userdata.Remove("totpkey");
                        }

                        userdata.Add("totpkey", totpkey);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Opens the authenticator app's store page in the default handler; a failure to launch is
        /// swallowed silently.
        /// </summary>
        private void PictureBox1_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start("https://play.google.com/store/apps/details?id=com.mitetia.authenticator");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }
    }
}
