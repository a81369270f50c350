using Microsoft.VisualBasic.CompilerServices;

namespace WebSSOLib
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    internal partial class dialog : global::System.Windows.Forms.Form
    {

        // Form overrides dispose to clean up the component list.
        [global::System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components is not null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        public dialog()
        {
            Load += dialog_Load;
            MySafe = new safe();
            MyData = new global::System.Collections.Generic.List<VaultDomain>();
            SelectedDomainIndex = -1;
            SelectedUserIndex = -1;
            SelectedPathRuleIndex = -1;
            DataFilePath = "";
            DomainWindows = null;
            lockCheckboxes = false;
            SafePassword = false;
            FormLoading = false;
            userlistlock = false;
            InitializeComponent();
        }

        // Required by the Windows Form Designer
        private global::System.ComponentModel.IContainer components;

        private global::System.Windows.Forms.ToolStrip _ToolStrip1;
        private global::System.Windows.Forms.ListBox _domainlist;
        private global::System.Windows.Forms.StatusStrip _StatusStrip1;
        private global::System.Windows.Forms.ToolStripButton _ToolStripButton1;
        private global::System.Windows.Forms.ToolStripButton _adddomain;
        private global::System.Windows.Forms.TextBox _domainnotesbox;
        private global::System.Windows.Forms.CheckBox _exacthost;
        private global::System.Windows.Forms.Label _Label1;
        private global::System.Windows.Forms.ListBox _userlist;
        private global::System.Windows.Forms.ToolStripButton _SaveData;
        private global::System.Windows.Forms.ToolStripButton _adduserbutton;
        private global::System.Windows.Forms.Label _Label3;
        private global::System.Windows.Forms.TextBox _userlabel;
        private global::System.Windows.Forms.Label _Label4;
        private global::System.Windows.Forms.Label _Label5;
        private global::System.Windows.Forms.TextBox _userpassword;
        private global::System.Windows.Forms.TextBox _userotp;
        private global::System.Windows.Forms.Button _DeleteUser;
        private global::System.Windows.Forms.Button _deletedomain;
        private global::System.Windows.Forms.Label _Label6;
        private global::System.Windows.Forms.CheckBox _AllowAutoSubmitBox;
        private global::System.Windows.Forms.CheckBox _isDefaultUser;
        private global::System.Windows.Forms.Label _Label7;
        private global::System.Windows.Forms.TextBox _nfccardserial;
        private global::System.Windows.Forms.CheckBox _unmask;
        private global::System.Windows.Forms.Label _Label8;
        private global::System.Windows.Forms.ComboBox _Algo;
        private global::System.Windows.Forms.Label _Label9;
        private global::System.Windows.Forms.ComboBox _digits;
        private global::System.Windows.Forms.TextBox _TOTPCode;
        private global::System.Windows.Forms.Label _Label10;
        private global::System.Windows.Forms.Timer _Timer1;
        private global::System.Windows.Forms.Button _Button1;
        private global::System.Windows.Forms.ListBox _pathrules;
        private global::System.Windows.Forms.Button _DeletePath;
        private global::System.Windows.Forms.TextBox _pathedit;
        private global::System.Windows.Forms.Button _UpdatePath;
        private global::System.Windows.Forms.Button _AddPath;
        private global::System.Windows.Forms.CheckBox _startswith;
        private global::System.Windows.Forms.CheckBox _containscheckbox;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [global::System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            components = new global::System.ComponentModel.Container();
            var resources = new global::System.ComponentModel.ComponentResourceManager(typeof(dialog));
            ToolStrip1 = new global::System.Windows.Forms.ToolStrip();
            SaveData = new global::System.Windows.Forms.ToolStripButton();
            adddomain = new global::System.Windows.Forms.ToolStripButton();
            adduserbutton = new global::System.Windows.Forms.ToolStripButton();
            domainlist = new global::System.Windows.Forms.ListBox();
            StatusStrip1 = new global::System.Windows.Forms.StatusStrip();
            ToolStripButton1 = new global::System.Windows.Forms.ToolStripButton();
            domainnotesbox = new global::System.Windows.Forms.TextBox();
            exacthost = new global::System.Windows.Forms.CheckBox();
            Label1 = new global::System.Windows.Forms.Label();
            userlist = new global::System.Windows.Forms.ListBox();
            Label3 = new global::System.Windows.Forms.Label();
            userlabel = new global::System.Windows.Forms.TextBox();
            Label4 = new global::System.Windows.Forms.Label();
            Label5 = new global::System.Windows.Forms.Label();
            userpassword = new global::System.Windows.Forms.TextBox();
            userotp = new global::System.Windows.Forms.TextBox();
            DeleteUser = new global::System.Windows.Forms.Button();
            deletedomain = new global::System.Windows.Forms.Button();
            Label6 = new global::System.Windows.Forms.Label();
            AllowAutoSubmitBox = new global::System.Windows.Forms.CheckBox();
            isDefaultUser = new global::System.Windows.Forms.CheckBox();
            Label7 = new global::System.Windows.Forms.Label();
            nfccardserial = new global::System.Windows.Forms.TextBox();
            unmask = new global::System.Windows.Forms.CheckBox();
            Label8 = new global::System.Windows.Forms.Label();
            Algo = new global::System.Windows.Forms.ComboBox();
            Label9 = new global::System.Windows.Forms.Label();
            digits = new global::System.Windows.Forms.ComboBox();
            TOTPCode = new global::System.Windows.Forms.TextBox();
            Label10 = new global::System.Windows.Forms.Label();
            Timer1 = new global::System.Windows.Forms.Timer(components);
            Button1 = new global::System.Windows.Forms.Button();
            pathrules = new global::System.Windows.Forms.ListBox();
            DeletePath = new global::System.Windows.Forms.Button();
            pathedit = new global::System.Windows.Forms.TextBox();
            UpdatePath = new global::System.Windows.Forms.Button();
            AddPath = new global::System.Windows.Forms.Button();
            startswith = new global::System.Windows.Forms.CheckBox();
            containscheckbox = new global::System.Windows.Forms.CheckBox();
            ToolStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // ToolStrip1
            // 
            ToolStrip1.Font = new System.Drawing.Font("Segoe UI", 12f);
            ToolStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            ToolStrip1.Items.AddRange(new global::System.Windows.Forms.ToolStripItem[] { SaveData, adddomain, adduserbutton });
            ToolStrip1.Location = new System.Drawing.Point(0, 0);
            ToolStrip1.Name = "ToolStrip1";
            ToolStrip1.Padding = new global::System.Windows.Forms.Padding(0, 0, 2, 0);
            ToolStrip1.Size = new global::System.Drawing.Size(1044, 35);
            ToolStrip1.TabIndex = 0;
            ToolStrip1.Text = "ToolStrip1";
            // 
            // SaveData
            // 
            SaveData.DisplayStyle = global::System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            SaveData.Image = (global::System.Drawing.Image)resources.GetObject("SaveData.Image");
            SaveData.ImageTransparentColor = global::System.Drawing.Color.Magenta;
            SaveData.Name = "SaveData";
            SaveData.Size = new global::System.Drawing.Size(103, 32);
            SaveData.Text = "Save Data";
            // 
            // adddomain
            // 
            adddomain.DisplayStyle = global::System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            adddomain.Image = (global::System.Drawing.Image)resources.GetObject("adddomain.Image");
            adddomain.ImageTransparentColor = global::System.Drawing.Color.Magenta;
            adddomain.Name = "adddomain";
            adddomain.Size = new global::System.Drawing.Size(127, 32);
            adddomain.Text = "Add Domain";
            // 
            // adduserbutton
            // 
            adduserbutton.DisplayStyle = global::System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            adduserbutton.Enabled = false;
            adduserbutton.Image = (global::System.Drawing.Image)resources.GetObject("adduserbutton.Image");
            adduserbutton.ImageTransparentColor = global::System.Drawing.Color.Magenta;
            adduserbutton.Name = "adduserbutton";
            adduserbutton.Size = new global::System.Drawing.Size(97, 32);
            adduserbutton.Text = "Add User";
            // 
            // domainlist
            // 
            domainlist.FormattingEnabled = true;
            domainlist.ItemHeight = 25;
            domainlist.Location = new System.Drawing.Point(12, 75);
            domainlist.Name = "domainlist";
            domainlist.ScrollAlwaysVisible = true;
            domainlist.Size = new global::System.Drawing.Size(246, 554);
            domainlist.Sorted = true;
            domainlist.TabIndex = 1;
            // 
            // StatusStrip1
            // 
            StatusStrip1.Font = new System.Drawing.Font("Segoe UI", 12f);
            StatusStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
            StatusStrip1.Location = new System.Drawing.Point(0, 681);
            StatusStrip1.Name = "StatusStrip1";
            StatusStrip1.Size = new global::System.Drawing.Size(1044, 22);
            StatusStrip1.TabIndex = 2;
            StatusStrip1.Text = "StatusStrip1";
            // 
            // ToolStripButton1
            // 
            ToolStripButton1.DisplayStyle = global::System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            ToolStripButton1.Image = (global::System.Drawing.Image)resources.GetObject("ToolStripButton1.Image");
            ToolStripButton1.ImageTransparentColor = global::System.Drawing.Color.Magenta;
            ToolStripButton1.Name = "ToolStripButton1";
            ToolStripButton1.Size = new global::System.Drawing.Size(24, 24);
            ToolStripButton1.Text = "ToolStripButton1";
            // 
            // domainnotesbox
            // 
            domainnotesbox.Location = new System.Drawing.Point(288, 186);
            domainnotesbox.Multiline = true;
            domainnotesbox.Name = "domainnotesbox";
            domainnotesbox.ScrollBars = global::System.Windows.Forms.ScrollBars.Both;
            domainnotesbox.Size = new global::System.Drawing.Size(128, 155);
            domainnotesbox.TabIndex = 57;
            domainnotesbox.Visible = false;
            // 
            // exacthost
            // 
            exacthost.AutoSize = true;
            exacthost.Location = new System.Drawing.Point(288, 123);
            exacthost.Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            exacthost.Name = "exacthost";
            exacthost.Size = new global::System.Drawing.Size(128, 29);
            exacthost.TabIndex = 56;
            exacthost.Text = "Exact Host";
            exacthost.UseVisualStyleBackColor = true;
            exacthost.Visible = false;
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new System.Drawing.Point(431, 46);
            Label1.Name = "Label1";
            Label1.Size = new global::System.Drawing.Size(53, 25);
            Label1.TabIndex = 59;
            Label1.Text = "User";
            // 
            // userlist
            // 
            userlist.FormattingEnabled = true;
            userlist.ItemHeight = 25;
            userlist.Location = new System.Drawing.Point(436, 77);
            userlist.Name = "userlist";
            userlist.ScrollAlwaysVisible = true;
            userlist.Size = new global::System.Drawing.Size(204, 229);
            userlist.Sorted = true;
            userlist.TabIndex = 60;
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new System.Drawing.Point(676, 46);
            Label3.Name = "Label3";
            Label3.Size = new global::System.Drawing.Size(94, 25);
            Label3.TabIndex = 61;
            Label3.Text = "Userlabel";
            // 
            // userlabel
            // 
            userlabel.Location = new System.Drawing.Point(681, 77);
            userlabel.Name = "userlabel";
            userlabel.Size = new global::System.Drawing.Size(345, 30);
            userlabel.TabIndex = 62;
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Location = new System.Drawing.Point(676, 118);
            Label4.Name = "Label4";
            Label4.Size = new global::System.Drawing.Size(98, 25);
            Label4.TabIndex = 63;
            Label4.Text = "Password";
            // 
            // Label5
            // 
            Label5.AutoSize = true;
            Label5.Location = new System.Drawing.Point(676, 190);
            Label5.Name = "Label5";
            Label5.Size = new global::System.Drawing.Size(94, 25);
            Label5.TabIndex = 64;
            Label5.Text = "OTP Key";
            // 
            // userpassword
            // 
            userpassword.Location = new System.Drawing.Point(681, 146);
            userpassword.Name = "userpassword";
            userpassword.Size = new global::System.Drawing.Size(220, 30);
            userpassword.TabIndex = 65;
            userpassword.UseSystemPasswordChar = true;
            // 
            // userotp
            // 
            userotp.Location = new System.Drawing.Point(681, 218);
            userotp.Name = "userotp";
            userotp.Size = new global::System.Drawing.Size(345, 30);
            userotp.TabIndex = 66;
            // 
            // DeleteUser
            // 
            DeleteUser.Enabled = false;
            DeleteUser.Location = new System.Drawing.Point(436, 362);
            DeleteUser.Name = "DeleteUser";
            DeleteUser.Size = new global::System.Drawing.Size(204, 42);
            DeleteUser.TabIndex = 67;
            DeleteUser.Text = "DeleteUser";
            DeleteUser.UseVisualStyleBackColor = true;
            // 
            // deletedomain
            // 
            deletedomain.Enabled = false;
            deletedomain.Location = new System.Drawing.Point(12, 636);
            deletedomain.Name = "deletedomain";
            deletedomain.Size = new global::System.Drawing.Size(246, 42);
            deletedomain.TabIndex = 68;
            deletedomain.Text = "Delete Domain";
            deletedomain.UseVisualStyleBackColor = true;
            // 
            // Label6
            // 
            Label6.AutoSize = true;
            Label6.Location = new System.Drawing.Point(7, 46);
            Label6.Name = "Label6";
            Label6.Size = new global::System.Drawing.Size(102, 25);
            Label6.TabIndex = 69;
            Label6.Text = "Domainlist";
            // 
            // AllowAutoSubmitBox
            // 
            AllowAutoSubmitBox.AutoSize = true;
            AllowAutoSubmitBox.Location = new System.Drawing.Point(288, 77);
            AllowAutoSubmitBox.Name = "AllowAutoSubmitBox";
            AllowAutoSubmitBox.Size = new global::System.Drawing.Size(129, 29);
            AllowAutoSubmitBox.TabIndex = 70;
            AllowAutoSubmitBox.Text = "Try Submit";
            AllowAutoSubmitBox.UseVisualStyleBackColor = true;
            // 
            // isDefaultUser
            // 
            isDefaultUser.AutoSize = true;
            isDefaultUser.Enabled = false;
            isDefaultUser.Location = new System.Drawing.Point(436, 312);
            isDefaultUser.Name = "isDefaultUser";
            isDefaultUser.Size = new global::System.Drawing.Size(115, 29);
            isDefaultUser.TabIndex = 71;
            isDefaultUser.Text = "Is Default";
            isDefaultUser.UseVisualStyleBackColor = true;
            // 
            // Label7
            // 
            Label7.AutoSize = true;
            Label7.Location = new System.Drawing.Point(676, 346);
            Label7.Name = "Label7";
            Label7.Size = new global::System.Drawing.Size(212, 25);
            Label7.TabIndex = 72;
            Label7.Text = "Assigned NFC Card(s)";
            // 
            // nfccardserial
            // 
            nfccardserial.Location = new System.Drawing.Point(681, 374);
            nfccardserial.Name = "nfccardserial";
            nfccardserial.Size = new global::System.Drawing.Size(345, 30);
            nfccardserial.TabIndex = 73;
            // 
            // unmask
            // 
            unmask.AutoSize = true;
            unmask.Location = new System.Drawing.Point(920, 148);
            unmask.Name = "unmask";
            unmask.Size = new global::System.Drawing.Size(106, 29);
            unmask.TabIndex = 74;
            unmask.Text = "Unmask";
            unmask.UseVisualStyleBackColor = true;
            // 
            // Label8
            // 
            Label8.AutoSize = true;
            Label8.Location = new System.Drawing.Point(676, 267);
            Label8.Name = "Label8";
            Label8.Size = new global::System.Drawing.Size(52, 25);
            Label8.TabIndex = 75;
            Label8.Text = "Algo";
            // 
            // Algo
            // 
            Algo.FormattingEnabled = true;
            Algo.Items.AddRange(new object[] { "SHA1", "SHA256", "SHA512" });
            Algo.Location = new System.Drawing.Point(681, 295);
            Algo.Name = "Algo";
            Algo.Size = new global::System.Drawing.Size(89, 33);
            Algo.TabIndex = 76;
            // 
            // Label9
            // 
            Label9.AutoSize = true;
            Label9.Location = new System.Drawing.Point(782, 267);
            Label9.Name = "Label9";
            Label9.Size = new global::System.Drawing.Size(60, 25);
            Label9.TabIndex = 77;
            Label9.Text = "Digits";
            // 
            // digits
            // 
            digits.FormattingEnabled = true;
            digits.Items.AddRange(new object[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" });
            digits.Location = new System.Drawing.Point(787, 295);
            digits.Name = "digits";
            digits.Size = new global::System.Drawing.Size(89, 33);
            digits.TabIndex = 78;
            // 
            // TOTPCode
            // 
            TOTPCode.Location = new System.Drawing.Point(896, 295);
            TOTPCode.Name = "TOTPCode";
            TOTPCode.Size = new global::System.Drawing.Size(130, 30);
            TOTPCode.TabIndex = 79;
            // 
            // Label10
            // 
            Label10.AutoSize = true;
            Label10.Location = new System.Drawing.Point(891, 267);
            Label10.Name = "Label10";
            Label10.Size = new global::System.Drawing.Size(120, 25);
            Label10.TabIndex = 80;
            Label10.Text = "TOTP Code";
            // 
            // Button1
            // 
            Button1.Location = new System.Drawing.Point(288, 362);
            Button1.Name = "Button1";
            Button1.Size = new global::System.Drawing.Size(129, 42);
            Button1.TabIndex = 81;
            Button1.Text = "Browse";
            Button1.UseVisualStyleBackColor = true;
            // 
            // pathrules
            // 
            pathrules.FormattingEnabled = true;
            pathrules.HorizontalScrollbar = true;
            pathrules.ItemHeight = 25;
            pathrules.Location = new System.Drawing.Point(288, 423);
            pathrules.Name = "pathrules";
            pathrules.Size = new global::System.Drawing.Size(738, 129);
            pathrules.Sorted = true;
            pathrules.TabIndex = 82;
            // 
            // DeletePath
            // 
            DeletePath.Enabled = false;
            DeletePath.Location = new System.Drawing.Point(288, 636);
            DeletePath.Name = "DeletePath";
            DeletePath.Size = new global::System.Drawing.Size(223, 42);
            DeletePath.TabIndex = 83;
            DeletePath.Text = "Delete Path";
            DeletePath.UseVisualStyleBackColor = true;
            // 
            // pathedit
            // 
            pathedit.Location = new System.Drawing.Point(288, 595);
            pathedit.Name = "pathedit";
            pathedit.Size = new global::System.Drawing.Size(738, 30);
            pathedit.TabIndex = 84;
            // 
            // UpdatePath
            // 
            UpdatePath.Enabled = false;
            UpdatePath.Location = new System.Drawing.Point(547, 636);
            UpdatePath.Name = "UpdatePath";
            UpdatePath.Size = new global::System.Drawing.Size(223, 42);
            UpdatePath.TabIndex = 85;
            UpdatePath.Text = "Update Path";
            UpdatePath.UseVisualStyleBackColor = true;
            // 
            // AddPath
            // 
            AddPath.Enabled = false;
            AddPath.Location = new System.Drawing.Point(803, 636);
            AddPath.Name = "AddPath";
            AddPath.Size = new global::System.Drawing.Size(223, 42);
            AddPath.TabIndex = 86;
            AddPath.Text = "Add Path";
            AddPath.UseVisualStyleBackColor = true;
            // 
            // startswith
            // 
            startswith.AutoSize = true;
            startswith.Enabled = false;
            startswith.Location = new System.Drawing.Point(288, 558);
            startswith.Name = "startswith";
            startswith.Size = new global::System.Drawing.Size(124, 29);
            startswith.TabIndex = 87;
            startswith.Text = "Starts with";
            startswith.UseVisualStyleBackColor = true;
            // 
            // containscheckbox
            // 
            containscheckbox.AutoSize = true;
            containscheckbox.Enabled = false;
            containscheckbox.Location = new System.Drawing.Point(547, 558);
            containscheckbox.Name = "containscheckbox";
            containscheckbox.Size = new global::System.Drawing.Size(112, 29);
            containscheckbox.TabIndex = 88;
            containscheckbox.Text = "Contains";
            containscheckbox.UseVisualStyleBackColor = true;
            // 
            // dialog
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(12f, 25f);
            AutoScaleMode = global::System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1044, 703);
            Controls.Add(containscheckbox);
            Controls.Add(startswith);
            Controls.Add(AddPath);
            Controls.Add(UpdatePath);
            Controls.Add(pathedit);
            Controls.Add(DeletePath);
            Controls.Add(pathrules);
            Controls.Add(Button1);
            Controls.Add(Label10);
            Controls.Add(TOTPCode);
            Controls.Add(digits);
            Controls.Add(Label9);
            Controls.Add(Algo);
            Controls.Add(Label8);
            Controls.Add(unmask);
            Controls.Add(nfccardserial);
            Controls.Add(Label7);
            Controls.Add(isDefaultUser);
            Controls.Add(AllowAutoSubmitBox);
            Controls.Add(Label6);
            Controls.Add(deletedomain);
            Controls.Add(DeleteUser);
            Controls.Add(userotp);
            Controls.Add(userpassword);
            Controls.Add(Label5);
            Controls.Add(Label4);
            Controls.Add(userlabel);
            Controls.Add(Label3);
            Controls.Add(userlist);
            Controls.Add(Label1);
            Controls.Add(domainnotesbox);
            Controls.Add(exacthost);
            Controls.Add(StatusStrip1);
            Controls.Add(domainlist);
            Controls.Add(ToolStrip1);
            Font = new System.Drawing.Font("Microsoft Sans Serif", 12f);
            FormBorderStyle = global::System.Windows.Forms.FormBorderStyle.FixedSingle;
            Icon = (global::System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new global::System.Windows.Forms.Padding(4, 5, 4, 5);
            MaximizeBox = false;
            Name = "dialog";
            Text = "Web SSO User Manager";
            ToolStrip1.ResumeLayout(false);
            ToolStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        internal virtual global::System.Windows.Forms.ToolStrip ToolStrip1
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _ToolStrip1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _ToolStrip1 = value;
            }
        }

        internal virtual global::System.Windows.Forms.ListBox domainlist
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _domainlist;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(domainlist_SelectedIndexChanged);
                var eventHandler1 = new global::System.EventHandler(domainlist_DoubleClick);
                if (_domainlist is not null)
                {
                    _domainlist.SelectedIndexChanged -= eventHandler;
                    _domainlist.DoubleClick -= eventHandler1;
                }

                _domainlist = value;
                if (_domainlist is not null)
                {
                    _domainlist.SelectedIndexChanged += eventHandler;
                    _domainlist.DoubleClick += eventHandler1;
                }
            }
        }

        internal virtual global::System.Windows.Forms.StatusStrip StatusStrip1
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _StatusStrip1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _StatusStrip1 = value;
            }
        }

        internal virtual global::System.Windows.Forms.ToolStripButton ToolStripButton1
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _ToolStripButton1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _ToolStripButton1 = value;
            }
        }

        internal virtual global::System.Windows.Forms.ToolStripButton adddomain
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _adddomain;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(adddomain_Click);
                if (_adddomain is not null)
                {
                    _adddomain.Click -= eventHandler;
                }

                _adddomain = value;
                if (_adddomain is not null)
                {
                    _adddomain.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.TextBox domainnotesbox
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _domainnotesbox;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(domainnotesbox_TextChanged);
                if (_domainnotesbox is not null)
                {
                    _domainnotesbox.TextChanged -= eventHandler;
                }

                _domainnotesbox = value;
                if (_domainnotesbox is not null)
                {
                    _domainnotesbox.TextChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.CheckBox exacthost
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _exacthost;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(exacthost_CheckedChanged);
                if (_exacthost is not null)
                {
                    _exacthost.CheckedChanged -= eventHandler;
                }

                _exacthost = value;
                if (_exacthost is not null)
                {
                    _exacthost.CheckedChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label1
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label1 = value;
            }
        }

        internal virtual global::System.Windows.Forms.ListBox userlist
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _userlist;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(userlist_SelectedIndexChanged);
                if (_userlist is not null)
                {
                    _userlist.SelectedIndexChanged -= eventHandler;
                }

                _userlist = value;
                if (_userlist is not null)
                {
                    _userlist.SelectedIndexChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.ToolStripButton SaveData
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _SaveData;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(SaveData_Click);
                if (_SaveData is not null)
                {
                    _SaveData.Click -= eventHandler;
                }

                _SaveData = value;
                if (_SaveData is not null)
                {
                    _SaveData.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.ToolStripButton adduserbutton
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _adduserbutton;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(adduserbutton_Click);
                if (_adduserbutton is not null)
                {
                    _adduserbutton.Click -= eventHandler;
                }

                _adduserbutton = value;
                if (_adduserbutton is not null)
                {
                    _adduserbutton.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label3
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label3;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label3 = value;
            }
        }

        internal virtual global::System.Windows.Forms.TextBox userlabel
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _userlabel;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(userlabel_TextChanged);
                if (_userlabel is not null)
                {
                    _userlabel.TextChanged -= eventHandler;
                }

                _userlabel = value;
                if (_userlabel is not null)
                {
                    _userlabel.TextChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label4
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label4;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label4 = value;
            }
        }

        internal virtual global::System.Windows.Forms.Label Label5
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label5;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label5 = value;
            }
        }

        internal virtual global::System.Windows.Forms.TextBox userpassword
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _userpassword;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(userpassword_TextChanged);
                if (_userpassword is not null)
                {
                    _userpassword.TextChanged -= eventHandler;
                }

                _userpassword = value;
                if (_userpassword is not null)
                {
                    _userpassword.TextChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.TextBox userotp
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _userotp;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(userotp_TextChanged);
                if (_userotp is not null)
                {
                    _userotp.TextChanged -= eventHandler;
                }

                _userotp = value;
                if (_userotp is not null)
                {
                    _userotp.TextChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Button DeleteUser
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _DeleteUser;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(DeleteUser_Click);
                if (_DeleteUser is not null)
                {
                    _DeleteUser.Click -= eventHandler;
                }

                _DeleteUser = value;
                if (_DeleteUser is not null)
                {
                    _DeleteUser.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Button deletedomain
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _deletedomain;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(deletedomain_Click);
                if (_deletedomain is not null)
                {
                    _deletedomain.Click -= eventHandler;
                }

                _deletedomain = value;
                if (_deletedomain is not null)
                {
                    _deletedomain.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label6
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label6;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label6 = value;
            }
        }

        internal virtual global::System.Windows.Forms.CheckBox AllowAutoSubmitBox
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _AllowAutoSubmitBox;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(AllowAutoSubmitBox_CheckedChanged);
                if (_AllowAutoSubmitBox is not null)
                {
                    _AllowAutoSubmitBox.CheckedChanged -= eventHandler;
                }

                _AllowAutoSubmitBox = value;
                if (_AllowAutoSubmitBox is not null)
                {
                    _AllowAutoSubmitBox.CheckedChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.CheckBox isDefaultUser
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _isDefaultUser;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(isDefaultUser_CheckedChanged);
                if (_isDefaultUser is not null)
                {
                    _isDefaultUser.CheckedChanged -= eventHandler;
                }

                _isDefaultUser = value;
                if (_isDefaultUser is not null)
                {
                    _isDefaultUser.CheckedChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label7
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label7;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label7 = value;
            }
        }

        internal virtual global::System.Windows.Forms.TextBox nfccardserial
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _nfccardserial;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(nfccardserial_TextChanged);
                if (_nfccardserial is not null)
                {
                    _nfccardserial.TextChanged -= eventHandler;
                }

                _nfccardserial = value;
                if (_nfccardserial is not null)
                {
                    _nfccardserial.TextChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.CheckBox unmask
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _unmask;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(unmask_CheckedChanged);
                if (_unmask is not null)
                {
                    _unmask.CheckedChanged -= eventHandler;
                }

                _unmask = value;
                if (_unmask is not null)
                {
                    _unmask.CheckedChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label8
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label8;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label8 = value;
            }
        }

        internal virtual global::System.Windows.Forms.ComboBox Algo
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Algo;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(Algo_SelectedIndexChanged);
                if (_Algo is not null)
                {
                    _Algo.SelectedIndexChanged -= eventHandler;
                }

                _Algo = value;
                if (_Algo is not null)
                {
                    _Algo.SelectedIndexChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label9
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label9;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label9 = value;
            }
        }

        internal virtual global::System.Windows.Forms.ComboBox digits
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _digits;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(digits_SelectedIndexChanged);
                if (_digits is not null)
                {
                    _digits.SelectedIndexChanged -= eventHandler;
                }

                _digits = value;
                if (_digits is not null)
                {
                    _digits.SelectedIndexChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.TextBox TOTPCode
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _TOTPCode;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(TOTPCode_DoubleClick);
                if (_TOTPCode is not null)
                {
                    _TOTPCode.DoubleClick -= eventHandler;
                }

                _TOTPCode = value;
                if (_TOTPCode is not null)
                {
                    _TOTPCode.DoubleClick += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Label Label10
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Label10;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _Label10 = value;
            }
        }

        internal virtual global::System.Windows.Forms.Timer Timer1
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Timer1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(Timer1_Tick);
                if (_Timer1 is not null)
                {
                    _Timer1.Tick -= eventHandler;
                }

                _Timer1 = value;
                if (_Timer1 is not null)
                {
                    _Timer1.Tick += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Button Button1
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _Button1;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(Button1_Click);
                if (_Button1 is not null)
                {
                    _Button1.Click -= eventHandler;
                }

                _Button1 = value;
                if (_Button1 is not null)
                {
                    _Button1.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.ListBox pathrules
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _pathrules;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(pathrules_SelectedIndexChanged);
                if (_pathrules is not null)
                {
                    _pathrules.SelectedIndexChanged -= eventHandler;
                }

                _pathrules = value;
                if (_pathrules is not null)
                {
                    _pathrules.SelectedIndexChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Button DeletePath
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _DeletePath;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(DeletePath_Click);
                if (_DeletePath is not null)
                {
                    _DeletePath.Click -= eventHandler;
                }

                _DeletePath = value;
                if (_DeletePath is not null)
                {
                    _DeletePath.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.TextBox pathedit
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _pathedit;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(pathedit_TextChanged);
                if (_pathedit is not null)
                {
                    _pathedit.TextChanged -= eventHandler;
                }

                _pathedit = value;
                if (_pathedit is not null)
                {
                    _pathedit.TextChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Button UpdatePath
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _UpdatePath;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(UpdatePath_Click);
                if (_UpdatePath is not null)
                {
                    _UpdatePath.Click -= eventHandler;
                }

                _UpdatePath = value;
                if (_UpdatePath is not null)
                {
                    _UpdatePath.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.Button AddPath
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _AddPath;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(AddPath_Click);
                if (_AddPath is not null)
                {
                    _AddPath.Click -= eventHandler;
                }

                _AddPath = value;
                if (_AddPath is not null)
                {
                    _AddPath.Click += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.CheckBox startswith
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _startswith;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(startswith_CheckedChanged);
                if (_startswith is not null)
                {
                    _startswith.CheckedChanged -= eventHandler;
                }

                _startswith = value;
                if (_startswith is not null)
                {
                    _startswith.CheckedChanged += eventHandler;
                }
            }
        }

        internal virtual global::System.Windows.Forms.CheckBox containscheckbox
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _containscheckbox;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var eventHandler = new global::System.EventHandler(contains_CheckedChanged);
                if (_containscheckbox is not null)
                {
                    _containscheckbox.CheckedChanged -= eventHandler;
                }

                _containscheckbox = value;
                if (_containscheckbox is not null)
                {
                    _containscheckbox.CheckedChanged += eventHandler;
                }
            }
        }


        // data file management.
        private safe _MySafe;

        private safe MySafe
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _MySafe;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var CardReaderEventHandler = new safe.NewCardSerialEventHandler(MySafe_NewCardSerial);
                if (_MySafe is not null)
                {
                    _MySafe.NewCardSerial -= CardReaderEventHandler;
                }

                _MySafe = value;
                if (_MySafe is not null)
                {
                    _MySafe.NewCardSerial += CardReaderEventHandler;
                }
            }
        }

        private global::System.Collections.Generic.List<VaultDomain> MyData;
        private int SelectedDomainIndex;

        private int SelectedUserIndex;
        private int SelectedPathRuleIndex;
        private string DataFilePath;

        private NewDomainForm _DomainWindows;

        private NewDomainForm DomainWindows
        {
            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return _DomainWindows;
            }

            [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                var CancelEventHandler = new global::System.ComponentModel.CancelEventHandler(DomainWindows_Closing);
                var FormClosingEventHandler1 = new global::System.Windows.Forms.FormClosingEventHandler(DomainWindows_FormClosing);
                if (_DomainWindows is not null)
                {
                    _DomainWindows.Closing -= CancelEventHandler;
                    _DomainWindows.FormClosing -= FormClosingEventHandler1;
                }

                _DomainWindows = value;
                if (_DomainWindows is not null)
                {
                    _DomainWindows.Closing += CancelEventHandler;
                    _DomainWindows.FormClosing += FormClosingEventHandler1;
                }
            }
        }

        private bool lockCheckboxes;
        private bool SafePassword;
        private bool FormLoading;
        private bool userlistlock;


    }
}
