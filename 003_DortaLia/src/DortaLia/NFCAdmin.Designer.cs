using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace DortaLia
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    internal partial class NFCAdmin : Form
    {
        private System.ComponentModel.IContainer components;

        [AccessedThroughProperty("tokenlist")]
        private ListBox _tokenlist;
        [AccessedThroughProperty("userlistbox")]
        private ListBox _userlistbox;
        [AccessedThroughProperty("Label1")]
        private Label _Label1;
        [AccessedThroughProperty("cardserial")]
        private TextBox _cardserial;
        [AccessedThroughProperty("Label2")]
        private Label _Label2;
        [AccessedThroughProperty("uname")]
        private TextBox _uname;
        [AccessedThroughProperty("Label3")]
        private Label _Label3;
        [AccessedThroughProperty("domain")]
        private TextBox _domain;
        [AccessedThroughProperty("Label9")]
        private Label _Label9;
        [AccessedThroughProperty("ActionBox")]
        private ComboBox _ActionBox;
        [AccessedThroughProperty("cardpin1")]
        private Label _cardpin1;
        [AccessedThroughProperty("PIN2")]
        private Label _PIN2;
        [AccessedThroughProperty("spin1")]
        private TextBox _spin1;
        [AccessedThroughProperty("spin2")]
        private TextBox _spin2;
        [AccessedThroughProperty("Label4")]
        private Label _Label4;
        [AccessedThroughProperty("Label5")]
        private Label _Label5;
        [AccessedThroughProperty("spass1")]
        private TextBox _spass1;
        [AccessedThroughProperty("spass2")]
        private TextBox _spass2;
        [AccessedThroughProperty("updatetoken")]
        private Button _updatetoken;
        [AccessedThroughProperty("deletetoken")]
        private Button _deletetoken;
        [AccessedThroughProperty("deleteuser")]
        private Button _deleteuser;
        [AccessedThroughProperty("usebt")]
        private CheckBox _usebt;
        [AccessedThroughProperty("bttrigger")]
        private CheckBox _bttrigger;
        [AccessedThroughProperty("Label10")]
        private Label _Label10;
        [AccessedThroughProperty("comment")]
        private TextBox _comment;

        [System.Diagnostics.DebuggerNonUserCode()]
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

        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(NFCAdmin));
            tokenlist = new ListBox();
            userlistbox = new ListBox();
            Label1 = new Label();
            cardserial = new TextBox();
            Label2 = new Label();
            uname = new TextBox();
            Label3 = new Label();
            domain = new TextBox();
            Label9 = new Label();
            ActionBox = new ComboBox();
            cardpin1 = new Label();
            PIN2 = new Label();
            spin1 = new TextBox();
            spin2 = new TextBox();
            Label4 = new Label();
            Label5 = new Label();
            spass1 = new TextBox();
            spass2 = new TextBox();
            updatetoken = new Button();
            deletetoken = new Button();
            deleteuser = new Button();
            usebt = new CheckBox();
            bttrigger = new CheckBox();
            Label10 = new Label();
            comment = new TextBox();
            SuspendLayout();
            // 
            // tokenlist
            // 
            tokenlist.FormattingEnabled = true;
            tokenlist.ItemHeight = 29;
            tokenlist.Location = new Point(15, 16);
            tokenlist.Margin = new Padding(4, 5, 4, 5);
            tokenlist.Name = "tokenlist";
            tokenlist.Size = new Size(180, 352);
            tokenlist.TabIndex = 0;
            // 
            // userlistbox
            // 
            userlistbox.FormattingEnabled = true;
            userlistbox.ItemHeight = 29;
            userlistbox.Location = new Point(203, 16);
            userlistbox.Margin = new Padding(4, 5, 4, 5);
            userlistbox.Name = "userlistbox";
            userlistbox.Size = new Size(180, 352);
            userlistbox.TabIndex = 1;
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new Point(391, 16);
            Label1.Margin = new Padding(4, 0, 4, 0);
            Label1.Name = "Label1";
            Label1.Size = new Size(140, 29);
            Label1.TabIndex = 2;
            Label1.Text = "Card Serial:";
            // 
            // cardserial
            // 
            cardserial.Enabled = false;
            cardserial.Location = new Point(595, 12);
            cardserial.Margin = new Padding(4, 5, 4, 5);
            cardserial.Name = "cardserial";
            cardserial.Size = new Size(181, 35);
            cardserial.TabIndex = 2;
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new Point(391, 51);
            Label2.Margin = new Padding(4, 0, 4, 0);
            Label2.Name = "Label2";
            Label2.Size = new Size(130, 29);
            Label2.TabIndex = 4;
            Label2.Text = "Username:";
            // 
            // uname
            // 
            uname.Enabled = false;
            uname.Location = new Point(595, 48);
            uname.Margin = new Padding(4, 5, 4, 5);
            uname.Name = "uname";
            uname.Size = new Size(181, 35);
            uname.TabIndex = 3;
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new Point(391, 85);
            Label3.Margin = new Padding(4, 0, 4, 0);
            Label3.Name = "Label3";
            Label3.Size = new Size(199, 29);
            Label3.TabIndex = 6;
            Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            domain.Enabled = false;
            domain.Location = new Point(595, 82);
            domain.Margin = new Padding(4, 5, 4, 5);
            domain.Name = "domain";
            domain.Size = new Size(181, 35);
            domain.TabIndex = 4;
            // 
            // Label9
            // 
            Label9.AutoSize = true;
            Label9.Location = new Point(391, 123);
            Label9.Margin = new Padding(4, 0, 4, 0);
            Label9.Name = "Label9";
            Label9.Size = new Size(85, 29);
            Label9.TabIndex = 32;
            Label9.Text = "Action:";
            // 
            // ActionBox
            // 
            ActionBox.FormattingEnabled = true;
            ActionBox.Location = new Point(595, 120);
            ActionBox.Margin = new Padding(4, 5, 4, 5);
            ActionBox.Name = "ActionBox";
            ActionBox.Size = new Size(181, 37);
            ActionBox.TabIndex = 5;
            // 
            // cardpin1
            // 
            cardpin1.AutoSize = true;
            cardpin1.Location = new Point(391, 235);
            cardpin1.Name = "cardpin1";
            cardpin1.Size = new Size(133, 29);
            cardpin1.TabIndex = 33;
            cardpin1.Text = "Logon PIN:";
            // 
            // PIN2
            // 
            PIN2.AutoSize = true;
            PIN2.Location = new Point(391, 272);
            PIN2.Name = "PIN2";
            PIN2.Size = new Size(223, 29);
            PIN2.TabIndex = 34;
            PIN2.Text = "Confirm Logon PIN:";
            // 
            // spin1
            // 
            spin1.Location = new Point(595, 232);
            spin1.Margin = new Padding(3, 4, 3, 4);
            spin1.Name = "spin1";
            spin1.Size = new Size(181, 35);
            spin1.TabIndex = 8;
            spin1.UseSystemPasswordChar = true;
            // 
            // spin2
            // 
            spin2.Location = new Point(595, 269);
            spin2.Margin = new Padding(3, 4, 3, 4);
            spin2.Name = "spin2";
            spin2.Size = new Size(181, 35);
            spin2.TabIndex = 9;
            spin2.UseSystemPasswordChar = true;
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Location = new Point(391, 162);
            Label4.Name = "Label4";
            Label4.Size = new Size(126, 29);
            Label4.TabIndex = 37;
            Label4.Text = "Password:";
            // 
            // Label5
            // 
            Label5.AutoSize = true;
            Label5.Location = new Point(391, 198);
            Label5.Name = "Label5";
            Label5.Size = new Size(216, 29);
            Label5.TabIndex = 38;
            Label5.Text = "Confirm Password:";
            // 
            // spass1
            // 
            spass1.Location = new Point(595, 159);
            spass1.Margin = new Padding(3, 4, 3, 4);
            spass1.Name = "spass1";
            spass1.Size = new Size(181, 35);
            spass1.TabIndex = 6;
            spass1.UseSystemPasswordChar = true;
            // 
            // spass2
            // 
            spass2.Location = new Point(595, 195);
            spass2.Margin = new Padding(3, 4, 3, 4);
            spass2.Name = "spass2";
            spass2.Size = new Size(181, 35);
            spass2.TabIndex = 7;
            spass2.UseSystemPasswordChar = true;
            // 
            // updatetoken
            // 
            updatetoken.Enabled = false;
            updatetoken.Location = new Point(395, 455);
            updatetoken.Margin = new Padding(3, 4, 3, 4);
            updatetoken.Name = "updatetoken";
            updatetoken.Size = new Size(381, 51);
            updatetoken.TabIndex = 15;
            updatetoken.Text = "Update Token";
            updatetoken.UseVisualStyleBackColor = true;
            // 
            // deletetoken
            // 
            deletetoken.Enabled = false;
            deletetoken.Location = new Point(15, 455);
            deletetoken.Margin = new Padding(3, 4, 3, 4);
            deletetoken.Name = "deletetoken";
            deletetoken.Size = new Size(180, 51);
            deletetoken.TabIndex = 13;
            deletetoken.Text = "Delete Token";
            deletetoken.UseVisualStyleBackColor = true;
            // 
            // deleteuser
            // 
            deleteuser.Enabled = false;
            deleteuser.Location = new Point(203, 455);
            deleteuser.Margin = new Padding(3, 4, 3, 4);
            deleteuser.Name = "deleteuser";
            deleteuser.Size = new Size(180, 51);
            deleteuser.TabIndex = 14;
            deleteuser.Text = "Delete User";
            deleteuser.UseVisualStyleBackColor = true;
            // 
            // usebt
            // 
            usebt.AutoSize = true;
            usebt.Location = new Point(15, 376);
            usebt.Name = "usebt";
            usebt.Size = new Size(464, 33);
            usebt.TabIndex = 11;
            usebt.Text = "Use configured Bluetooth as extra factor";
            usebt.UseVisualStyleBackColor = true;
            // 
            // bttrigger
            // 
            bttrigger.AutoSize = true;
            bttrigger.Location = new Point(15, 415);
            bttrigger.Name = "bttrigger";
            bttrigger.Size = new Size(379, 33);
            bttrigger.TabIndex = 12;
            bttrigger.Text = "Use Bluetooth as Action Trigger";
            bttrigger.UseVisualStyleBackColor = true;
            // 
            // Label10
            // 
            Label10.AutoSize = true;
            Label10.Location = new Point(390, 336);
            Label10.Name = "Label10";
            Label10.Size = new Size(123, 29);
            Label10.TabIndex = 103;
            Label10.Text = "Comment:";
            // 
            // comment
            // 
            comment.Location = new Point(595, 333);
            comment.Name = "comment";
            comment.Size = new Size(181, 35);
            comment.TabIndex = 10;
            // 
            // NFCAdmin
            // 
            AutoScaleDimensions = new SizeF(14.0f, 29.0f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(788, 523);
            Controls.Add(Label10);
            Controls.Add(comment);
            Controls.Add(usebt);
            Controls.Add(bttrigger);
            Controls.Add(deleteuser);
            Controls.Add(deletetoken);
            Controls.Add(updatetoken);
            Controls.Add(spass2);
            Controls.Add(spass1);
            Controls.Add(Label5);
            Controls.Add(Label4);
            Controls.Add(spin2);
            Controls.Add(spin1);
            Controls.Add(PIN2);
            Controls.Add(cardpin1);
            Controls.Add(Label9);
            Controls.Add(ActionBox);
            Controls.Add(domain);
            Controls.Add(Label3);
            Controls.Add(uname);
            Controls.Add(Label2);
            Controls.Add(cardserial);
            Controls.Add(Label1);
            Controls.Add(userlistbox);
            Controls.Add(tokenlist);
            Font = new Font("Microsoft Sans Serif", 12.0f, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(4, 5, 4, 5);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NFCAdmin";
            Text = "NFC Admin";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }

        internal virtual ListBox tokenlist
        {
            get
            {
                return _tokenlist;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_SelectedIndexChanged = new EventHandler(tokenlist_SelectedIndexChanged);
                if (_tokenlist is not null)
                {
                    _tokenlist.SelectedIndexChanged -= value_SelectedIndexChanged;
                }

                _tokenlist = value;
                if (_tokenlist is not null)
                {
                    _tokenlist.SelectedIndexChanged += value_SelectedIndexChanged;
                }
            }
        }

        internal virtual ListBox userlistbox
        {
            get
            {
                return _userlistbox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_SelectedIndexChanged = new EventHandler(userlistbox_SelectedIndexChanged);
                if (_userlistbox is not null)
                {
                    _userlistbox.SelectedIndexChanged -= value_SelectedIndexChanged;
                }

                _userlistbox = value;
                if (_userlistbox is not null)
                {
                    _userlistbox.SelectedIndexChanged += value_SelectedIndexChanged;
                }
            }
        }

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

        internal virtual TextBox cardserial
        {
            get
            {
                return _cardserial;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _cardserial = value;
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

        internal virtual TextBox uname
        {
            get
            {
                return _uname;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_TextChanged = new EventHandler(uname_TextChanged);
                if (_uname is not null)
                {
                    _uname.TextChanged -= value_TextChanged;
                }

                _uname = value;
                if (_uname is not null)
                {
                    _uname.TextChanged += value_TextChanged;
                }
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

        internal virtual ComboBox ActionBox
        {
            get
            {
                return _ActionBox;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_SelectedIndexChanged = new EventHandler(ActionBox_SelectedIndexChanged);
                if (_ActionBox is not null)
                {
                    _ActionBox.SelectedIndexChanged -= value_SelectedIndexChanged;
                }

                _ActionBox = value;
                if (_ActionBox is not null)
                {
                    _ActionBox.SelectedIndexChanged += value_SelectedIndexChanged;
                }
            }
        }

        internal virtual Label cardpin1
        {
            get
            {
                return _cardpin1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _cardpin1 = value;
            }
        }

        internal virtual Label PIN2
        {
            get
            {
                return _PIN2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _PIN2 = value;
            }
        }

        internal virtual TextBox spin1
        {
            get
            {
                return _spin1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_TextChanged = new EventHandler(spin1_TextChanged);
                if (_spin1 is not null)
                {
                    _spin1.TextChanged -= value_TextChanged;
                }

                _spin1 = value;
                if (_spin1 is not null)
                {
                    _spin1.TextChanged += value_TextChanged;
                }
            }
        }

        internal virtual TextBox spin2
        {
            get
            {
                return _spin2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_TextChanged = new EventHandler(spin2_TextChanged);
                if (_spin2 is not null)
                {
                    _spin2.TextChanged -= value_TextChanged;
                }

                _spin2 = value;
                if (_spin2 is not null)
                {
                    _spin2.TextChanged += value_TextChanged;
                }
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

        internal virtual TextBox spass1
        {
            get
            {
                return _spass1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_TextChanged = new EventHandler(spass1_TextChanged);
                if (_spass1 is not null)
                {
                    _spass1.TextChanged -= value_TextChanged;
                }

                _spass1 = value;
                if (_spass1 is not null)
                {
                    _spass1.TextChanged += value_TextChanged;
                }
            }
        }

        internal virtual TextBox spass2
        {
            get
            {
                return _spass2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_TextChanged = new EventHandler(spass2_TextChanged);
                if (_spass2 is not null)
                {
                    _spass2.TextChanged -= value_TextChanged;
                }

                _spass2 = value;
                if (_spass2 is not null)
                {
                    _spass2.TextChanged += value_TextChanged;
                }
            }
        }

        internal virtual Button updatetoken
        {
            get
            {
                return _updatetoken;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_Click = new EventHandler(updatetoken_Click);
                if (_updatetoken is not null)
                {
                    _updatetoken.Click -= value_Click;
                }

                _updatetoken = value;
                if (_updatetoken is not null)
                {
                    _updatetoken.Click += value_Click;
                }
            }
        }

        internal virtual Button deletetoken
        {
            get
            {
                return _deletetoken;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_Click = new EventHandler(deletetoken_Click);
                if (_deletetoken is not null)
                {
                    _deletetoken.Click -= value_Click;
                }

                _deletetoken = value;
                if (_deletetoken is not null)
                {
                    _deletetoken.Click += value_Click;
                }
            }
        }

        internal virtual Button deleteuser
        {
            get
            {
                return _deleteuser;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                var value_Click = new EventHandler(deleteuser_Click);
                if (_deleteuser is not null)
                {
                    _deleteuser.Click -= value_Click;
                }

                _deleteuser = value;
                if (_deleteuser is not null)
                {
                    _deleteuser.Click += value_Click;
                }
            }
        }

        internal virtual CheckBox usebt
        {
            get
            {
                return _usebt;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _usebt = value;
            }
        }

        internal virtual CheckBox bttrigger
        {
            get
            {
                return _bttrigger;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _bttrigger = value;
            }
        }

        internal virtual Label Label10
        {
            get
            {
                return _Label10;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label10 = value;
            }
        }

        internal virtual TextBox comment
        {
            get
            {
                return _comment;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _comment = value;
            }
        }
    }
}
