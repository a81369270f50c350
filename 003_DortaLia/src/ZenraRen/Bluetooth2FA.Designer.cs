using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace ZenraRen
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    internal partial class Bluetooth2FA : System.Windows.Forms.Form
    {
        // Form overrides dispose to clean up the component list.
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && this.components is object)
                {
                    this.components.Dispose();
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
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(Bluetooth2FA));
            this.btdevices = new System.Windows.Forms.ListBox();
            this.DoEnum = new System.Windows.Forms.Button();
            this.Label1 = new System.Windows.Forms.Label();
            this.devicename = new System.Windows.Forms.TextBox();
            this.pair = new System.Windows.Forms.Button();
            this.PairingPin = new System.Windows.Forms.TextBox();
            this.Connect = new System.Windows.Forms.Button();
            this.Label9 = new System.Windows.Forms.Label();
            this.ActionBox = new System.Windows.Forms.ComboBox();
            this.Label3 = new System.Windows.Forms.Label();
            this.domain = new System.Windows.Forms.TextBox();
            this.Label2 = new System.Windows.Forms.Label();
            this.username = new System.Windows.Forms.TextBox();
            this.GroupBox1 = new System.Windows.Forms.GroupBox();
            this.pin1 = new System.Windows.Forms.TextBox();
            this.Label6 = new System.Windows.Forms.Label();
            this.pass1 = new System.Windows.Forms.TextBox();
            this.Label4 = new System.Windows.Forms.Label();
            this.GroupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btdevices
            // 
            this.btdevices.FormattingEnabled = true;
            this.btdevices.ItemHeight = 29;
            this.btdevices.Location = new System.Drawing.Point(12, 21);
            this.btdevices.Name = "btdevices";
            this.btdevices.Size = new System.Drawing.Size(213, 323);
            this.btdevices.TabIndex = 0;
            // 
            // DoEnum
            // 
            this.DoEnum.Location = new System.Drawing.Point(12, 353);
            this.DoEnum.Name = "DoEnum";
            this.DoEnum.Size = new System.Drawing.Size(213, 61);
            this.DoEnum.TabIndex = 1;
            this.DoEnum.Text = "Scan for devices";
            this.DoEnum.UseVisualStyleBackColor = true;
            // 
            // Label1
            // 
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(249, 24);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(164, 29);
            this.Label1.TabIndex = 3;
            this.Label1.Text = "Device Name:";
            // 
            // devicename
            // 
            this.devicename.Location = new System.Drawing.Point(420, 21);
            this.devicename.Name = "devicename";
            this.devicename.ReadOnly = true;
            this.devicename.Size = new System.Drawing.Size(202, 35);
            this.devicename.TabIndex = 2;
            // 
            // pair
            // 
            this.pair.Enabled = false;
            this.pair.Location = new System.Drawing.Point(254, 58);
            this.pair.Name = "pair";
            this.pair.Size = new System.Drawing.Size(127, 35);
            this.pair.TabIndex = 6;
            this.pair.Text = "Pair";
            this.pair.UseVisualStyleBackColor = true;
            // 
            // PairingPin
            // 
            this.PairingPin.Enabled = false;
            this.PairingPin.Location = new System.Drawing.Point(420, 58);
            this.PairingPin.Name = "PairingPin";
            this.PairingPin.Size = new System.Drawing.Size(202, 35);
            this.PairingPin.TabIndex = 3;
            this.PairingPin.UseSystemPasswordChar = true;
            // 
            // Connect
            // 
            this.Connect.Enabled = false;
            this.Connect.Location = new System.Drawing.Point(243, 353);
            this.Connect.Name = "Connect";
            this.Connect.Size = new System.Drawing.Size(379, 61);
            this.Connect.TabIndex = 10;
            this.Connect.Text = "Link Bluetooth";
            this.Connect.UseVisualStyleBackColor = true;
            // 
            // Label9
            // 
            this.Label9.AutoSize = true;
            this.Label9.Location = new System.Drawing.Point(249, 299);
            this.Label9.Name = "Label9";
            this.Label9.Size = new System.Drawing.Size(85, 29);
            this.Label9.TabIndex = 44;
            this.Label9.Text = "Action:";
            // 
            // ActionBox
            // 
            this.ActionBox.FormattingEnabled = true;
            this.ActionBox.ItemHeight = 29;
            this.ActionBox.Location = new System.Drawing.Point(420, 296);
            this.ActionBox.Name = "ActionBox";
            this.ActionBox.Size = new System.Drawing.Size(202, 37);
            this.ActionBox.TabIndex = 9;
            // 
            // Label3
            // 
            this.Label3.AutoSize = true;
            this.Label3.Location = new System.Drawing.Point(249, 137);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(199, 29);
            this.Label3.TabIndex = 39;
            this.Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            this.domain.Location = new System.Drawing.Point(420, 134);
            this.domain.Name = "domain";
            this.domain.Size = new System.Drawing.Size(202, 35);
            this.domain.TabIndex = 5;
            // 
            // Label2
            // 
            this.Label2.AutoSize = true;
            this.Label2.Location = new System.Drawing.Point(249, 102);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(130, 29);
            this.Label2.TabIndex = 38;
            this.Label2.Text = "Username:";
            // 
            // username
            // 
            this.username.Location = new System.Drawing.Point(420, 99);
            this.username.Name = "username";
            this.username.Size = new System.Drawing.Size(202, 35);
            this.username.TabIndex = 4;
            // 
            // GroupBox1
            // 
            this.GroupBox1.Controls.Add(this.pin1);
            this.GroupBox1.Controls.Add(this.Label6);
            this.GroupBox1.Controls.Add(this.pass1);
            this.GroupBox1.Controls.Add(this.Label4);
            this.GroupBox1.Location = new System.Drawing.Point(243, 175);
            this.GroupBox1.Name = "GroupBox1";
            this.GroupBox1.Size = new System.Drawing.Size(393, 108);
            this.GroupBox1.TabIndex = 6;
            this.GroupBox1.TabStop = false;
            this.GroupBox1.Text = "Optional";
            // 
            // pin1
            // 
            this.pin1.Location = new System.Drawing.Point(177, 60);
            this.pin1.Name = "pin1";
            this.pin1.PasswordChar = '*';
            this.pin1.Size = new System.Drawing.Size(202, 35);
            this.pin1.TabIndex = 8;
            // 
            // Label6
            // 
            this.Label6.AutoSize = true;
            this.Label6.Location = new System.Drawing.Point(6, 63);
            this.Label6.Name = "Label6";
            this.Label6.Size = new System.Drawing.Size(59, 29);
            this.Label6.TabIndex = 52;
            this.Label6.Text = "PIN:";
            // 
            // pass1
            // 
            this.pass1.Location = new System.Drawing.Point(177, 28);
            this.pass1.Name = "pass1";
            this.pass1.PasswordChar = '*';
            this.pass1.Size = new System.Drawing.Size(202, 35);
            this.pass1.TabIndex = 7;
            // 
            // Label4
            // 
            this.Label4.AutoSize = true;
            this.Label4.Location = new System.Drawing.Point(6, 31);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(126, 29);
            this.Label4.TabIndex = 51;
            this.Label4.Text = "Password:";
            // 
            // Bluetooth2FA
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(14F, 29F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(643, 432);
            this.Controls.Add(this.GroupBox1);
            this.Controls.Add(this.Label9);
            this.Controls.Add(this.ActionBox);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.domain);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.username);
            this.Controls.Add(this.Connect);
            this.Controls.Add(this.PairingPin);
            this.Controls.Add(this.pair);
            this.Controls.Add(this.devicename);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.DoEnum);
            this.Controls.Add(this.btdevices);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Convert.ToByte(0));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Bluetooth2FA";
            this.Text = "Bluetooth 2FA";
            this.TopMost = true;
            this.GroupBox1.ResumeLayout(false);
            this.GroupBox1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal virtual System.Windows.Forms.ListBox btdevices
        {
            get
            {
                return _btdevices;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_SelectedIndexChanged = btdevices_SelectedIndexChanged;
                var value_ = _btdevices;
                if (value_ is object)
                {
                    value_.SelectedIndexChanged -= value_SelectedIndexChanged;
                }

                _btdevices = value;
                value_ = _btdevices;
                if (value_ is object)
                {
                    value_.SelectedIndexChanged += value_SelectedIndexChanged;
                }
            }
        }

        private System.Windows.Forms.ListBox _btdevices;
        internal virtual System.Windows.Forms.Button DoEnum
        {
            get
            {
                return _DoEnum;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_Click = Button2_Click;
                var value_ = _DoEnum;
                if (value_ is object)
                {
                    value_.Click -= value_Click;
                }

                _DoEnum = value;
                value_ = _DoEnum;
                if (value_ is object)
                {
                    value_.Click += value_Click;
                }
            }
        }

        private System.Windows.Forms.Button _DoEnum;
        internal virtual System.Windows.Forms.Label Label1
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

        private System.Windows.Forms.Label _Label1;
        internal virtual System.Windows.Forms.TextBox devicename
        {
            get
            {
                return _devicename;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _devicename = value;
            }
        }

        private System.Windows.Forms.TextBox _devicename;
        internal virtual System.Windows.Forms.Button pair
        {
            get
            {
                return _pair;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_Click = pair_Click;
                var value_ = _pair;
                if (value_ is object)
                {
                    value_.Click -= value_Click;
                }

                _pair = value;
                value_ = _pair;
                if (value_ is object)
                {
                    value_.Click += value_Click;
                }
            }
        }

        private System.Windows.Forms.Button _pair;
        internal virtual System.Windows.Forms.TextBox PairingPin
        {
            get
            {
                return _PairingPin;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_TextChanged = PairingPin_TextChanged;
                var value_ = _PairingPin;
                if (value_ is object)
                {
                    value_.TextChanged -= value_TextChanged;
                }

                _PairingPin = value;
                value_ = _PairingPin;
                if (value_ is object)
                {
                    value_.TextChanged += value_TextChanged;
                }
            }
        }

        private System.Windows.Forms.TextBox _PairingPin;
        internal virtual System.Windows.Forms.Button Connect
        {
            get
            {
                return _Connect;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_Click = Connect_Click;
                var value_ = _Connect;
                if (value_ is object)
                {
                    value_.Click -= value_Click;
                }

                _Connect = value;
                value_ = _Connect;
                if (value_ is object)
                {
                    value_.Click += value_Click;
                }
            }
        }

        private System.Windows.Forms.Button _Connect;
        internal virtual System.Windows.Forms.Label Label9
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

        private System.Windows.Forms.Label _Label9;
        internal virtual System.Windows.Forms.ComboBox ActionBox
        {
            get
            {
                return _ActionBox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ActionBox = value;
            }
        }

        private System.Windows.Forms.ComboBox _ActionBox;
        internal virtual System.Windows.Forms.Label Label3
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

        private System.Windows.Forms.Label _Label3;
        internal virtual System.Windows.Forms.TextBox domain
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

        private System.Windows.Forms.TextBox _domain;
        internal virtual System.Windows.Forms.Label Label2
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

        private System.Windows.Forms.Label _Label2;
        internal virtual System.Windows.Forms.TextBox username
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

        private System.Windows.Forms.TextBox _username;
        internal virtual System.Windows.Forms.GroupBox GroupBox1
        {
            get
            {
                return _GroupBox1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _GroupBox1 = value;
            }
        }

        private System.Windows.Forms.GroupBox _GroupBox1;
        internal virtual System.Windows.Forms.TextBox pin1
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

        private System.Windows.Forms.TextBox _pin1;
        internal virtual System.Windows.Forms.Label Label6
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

        private System.Windows.Forms.Label _Label6;
        internal virtual System.Windows.Forms.TextBox pass1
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

        private System.Windows.Forms.TextBox _pass1;
        internal virtual System.Windows.Forms.Label Label4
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

        private System.Windows.Forms.Label _Label4;
    }
}
