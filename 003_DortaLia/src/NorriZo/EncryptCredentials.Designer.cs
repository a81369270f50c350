using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;

namespace NorriZo
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    internal partial class EncryptCredentials : Form
    {

        // Das Formular überschreibt den Löschvorgang, um die Komponentenliste zu bereinigen.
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

        // Wird vom Windows Form-Designer benötigt.
        private System.ComponentModel.IContainer components;

        // Das Windows Form-Designer benötigt die folgende Prozedur
        // Sie kann mit dem Windows Form-Designer modifiziert werden.
        // Verwenden Sie nicht den Code-Editor zur Bearbeitung.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(EncryptCredentials));
            store = new Button();
            validatecredentials = new Button();
            pass2 = new TextBox();
            pass1 = new TextBox();
            Label5 = new Label();
            Label4 = new Label();
            Label3 = new Label();
            domain = new TextBox();
            Label2 = new Label();
            username = new TextBox();
            certlist = new ListBox();
            hardwaretoken = new CheckBox();
            timevalid = new CheckBox();
            Label1 = new Label();
            secret1 = new TextBox();
            Label6 = new Label();
            secret2 = new TextBox();
            machinestore = new CheckBox();
            SuspendLayout();
            // 
            // store
            // 
            store.Enabled = false;
            store.Location = new Point(393, 439);
            store.Margin = new Padding(5, 4, 5, 4);
            store.Name = "store";
            store.Size = new Size(378, 47);
            store.TabIndex = 11;
            store.Text = "Link Certificate";
            store.UseVisualStyleBackColor = true;
            // 
            // validatecredentials
            // 
            validatecredentials.Enabled = false;
            validatecredentials.Location = new Point(12, 439);
            validatecredentials.Margin = new Padding(5, 4, 5, 4);
            validatecredentials.Name = "validatecredentials";
            validatecredentials.Size = new Size(351, 47);
            validatecredentials.TabIndex = 12;
            validatecredentials.Text = "Validate";
            validatecredentials.UseVisualStyleBackColor = true;
            // 
            // pass2
            // 
            pass2.Location = new Point(591, 353);
            pass2.Margin = new Padding(5, 4, 5, 4);
            pass2.Name = "pass2";
            pass2.Size = new Size(180, 35);
            pass2.TabIndex = 8;
            pass2.UseSystemPasswordChar = true;
            // 
            // pass1
            // 
            pass1.Location = new Point(183, 353);
            pass1.Margin = new Padding(5, 4, 5, 4);
            pass1.Name = "pass1";
            pass1.Size = new Size(180, 35);
            pass1.TabIndex = 7;
            pass1.UseSystemPasswordChar = true;
            // 
            // Label5
            // 
            Label5.AutoSize = true;
            Label5.Location = new Point(388, 356);
            Label5.Margin = new Padding(5, 0, 5, 0);
            Label5.Name = "Label5";
            Label5.Size = new Size(216, 29);
            Label5.TabIndex = 40;
            Label5.Text = "Confirm Password:";
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Location = new Point(8, 356);
            Label4.Margin = new Padding(5, 0, 5, 0);
            Label4.Name = "Label4";
            Label4.Size = new Size(126, 29);
            Label4.TabIndex = 38;
            Label4.Text = "Password:";
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new Point(388, 309);
            Label3.Margin = new Padding(5, 0, 5, 0);
            Label3.Name = "Label3";
            Label3.Size = new Size(199, 29);
            Label3.TabIndex = 36;
            Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            domain.Location = new Point(591, 306);
            domain.Margin = new Padding(5, 4, 5, 4);
            domain.Name = "domain";
            domain.Size = new Size(180, 35);
            domain.TabIndex = 6;
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new Point(8, 309);
            Label2.Margin = new Padding(5, 0, 5, 0);
            Label2.Name = "Label2";
            Label2.Size = new Size(130, 29);
            Label2.TabIndex = 33;
            Label2.Text = "Username:";
            // 
            // username
            // 
            username.Location = new Point(183, 306);
            username.Margin = new Padding(5, 4, 5, 4);
            username.Name = "username";
            username.Size = new Size(180, 35);
            username.TabIndex = 5;
            // 
            // certlist
            // 
            certlist.FormattingEnabled = true;
            certlist.ItemHeight = 29;
            certlist.Location = new Point(12, 12);
            certlist.Name = "certlist";
            certlist.Size = new Size(759, 265);
            certlist.TabIndex = 4;
            // 
            // hardwaretoken
            // 
            hardwaretoken.AutoSize = true;
            hardwaretoken.Location = new Point(12, 25);
            hardwaretoken.Name = "hardwaretoken";
            hardwaretoken.Size = new Size(260, 33);
            hardwaretoken.TabIndex = 1;
            hardwaretoken.Text = "Only hardware token";
            hardwaretoken.UseVisualStyleBackColor = true;
            hardwaretoken.Visible = false;
            // 
            // timevalid
            // 
            timevalid.AutoSize = true;
            timevalid.Checked = true;
            timevalid.CheckState = CheckState.Checked;
            timevalid.Location = new Point(203, 25);
            timevalid.Name = "timevalid";
            timevalid.Size = new Size(201, 33);
            timevalid.TabIndex = 2;
            timevalid.Text = "Time valid only";
            timevalid.UseVisualStyleBackColor = true;
            timevalid.Visible = false;
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new Point(8, 402);
            Label1.Name = "Label1";
            Label1.Size = new Size(181, 29);
            Label1.TabIndex = 46;
            Label1.Text = "optional Secret:";
            // 
            // secret1
            // 
            secret1.Location = new Point(183, 399);
            secret1.Name = "secret1";
            secret1.Size = new Size(180, 35);
            secret1.TabIndex = 9;
            secret1.UseSystemPasswordChar = true;
            // 
            // Label6
            // 
            Label6.AutoSize = true;
            Label6.Location = new Point(388, 402);
            Label6.Name = "Label6";
            Label6.Size = new Size(265, 29);
            Label6.TabIndex = 48;
            Label6.Text = "Repeat optional Secret:";
            // 
            // secret2
            // 
            secret2.Location = new Point(591, 399);
            secret2.Name = "secret2";
            secret2.Size = new Size(180, 35);
            secret2.TabIndex = 10;
            secret2.UseSystemPasswordChar = true;
            // 
            // machinestore
            // 
            machinestore.AutoSize = true;
            machinestore.Location = new Point(393, 25);
            machinestore.Name = "machinestore";
            machinestore.Size = new Size(314, 33);
            machinestore.TabIndex = 3;
            machinestore.Text = "Show local machine store";
            machinestore.UseVisualStyleBackColor = true;
            machinestore.Visible = false;
            // 
            // EncryptCredentials
            // 
            AutoScaleDimensions = new SizeF(14F, 29F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(784, 498);
            Controls.Add(certlist);
            Controls.Add(machinestore);
            Controls.Add(secret2);
            Controls.Add(Label6);
            Controls.Add(secret1);
            Controls.Add(Label1);
            Controls.Add(timevalid);
            Controls.Add(hardwaretoken);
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
            Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(5, 4, 5, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "EncryptCredentials";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "X509 Certificate Token";
            ResumeLayout(false);
            PerformLayout();
        }

        private Button _store;

        internal virtual Button store
        {
            get
            {
                return _store;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = store_Click;
                if (_store != null)
                {
                    _store.Click -= handler;
                }

                _store = value;
                if (_store != null)
                {
                    _store.Click += handler;
                }
            }
        }

        private Button _validatecredentials;

        internal virtual Button validatecredentials
        {
            get
            {
                return _validatecredentials;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = validatecredentials_Click;
                if (_validatecredentials != null)
                {
                    _validatecredentials.Click -= handler;
                }

                _validatecredentials = value;
                if (_validatecredentials != null)
                {
                    _validatecredentials.Click += handler;
                }
            }
        }

        private TextBox _pass2;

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

        private TextBox _pass1;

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

        private Label _Label5;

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

        private Label _Label4;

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

        private Label _Label3;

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

        private TextBox _domain;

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

        private Label _Label2;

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

        private TextBox _username;

        internal virtual TextBox username
        {
            get
            {
                return _username;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _username = value;
            }
        }

        private ListBox _certlist;

        internal virtual ListBox certlist
        {
            get
            {
                return _certlist;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = certlist_SelectedValueChanged;
                if (_certlist != null)
                {
                    _certlist.SelectedValueChanged -= handler;
                }

                _certlist = value;
                if (_certlist != null)
                {
                    _certlist.SelectedValueChanged += handler;
                }
            }
        }

        private CheckBox _hardwaretoken;

        internal virtual CheckBox hardwaretoken
        {
            get
            {
                return _hardwaretoken;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = hardwaretoken_CheckedChanged;
                if (_hardwaretoken != null)
                {
                    _hardwaretoken.CheckedChanged -= handler;
                }

                _hardwaretoken = value;
                if (_hardwaretoken != null)
                {
                    _hardwaretoken.CheckedChanged += handler;
                }
            }
        }

        private CheckBox _timevalid;

        internal virtual CheckBox timevalid
        {
            get
            {
                return _timevalid;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = timevalid_CheckedChanged;
                if (_timevalid != null)
                {
                    _timevalid.CheckedChanged -= handler;
                }

                _timevalid = value;
                if (_timevalid != null)
                {
                    _timevalid.CheckedChanged += handler;
                }
            }
        }

        private Label _Label1;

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

        private TextBox _secret1;

        internal virtual TextBox secret1
        {
            get
            {
                return _secret1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _secret1 = value;
            }
        }

        private Label _Label6;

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

        private TextBox _secret2;

        internal virtual TextBox secret2
        {
            get
            {
                return _secret2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _secret2 = value;
            }
        }

        private CheckBox _machinestore;

        internal virtual CheckBox machinestore
        {
            get
            {
                return _machinestore;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = machinestore_CheckedChanged;
                if (_machinestore != null)
                {
                    _machinestore.CheckedChanged -= handler;
                }

                _machinestore = value;
                if (_machinestore != null)
                {
                    _machinestore.CheckedChanged += handler;
                }
            }
        }
    }
}
