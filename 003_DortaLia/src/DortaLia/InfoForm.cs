using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// The logon screen's QR popup: shows the QR code to scan and, below it, a user name and
    /// password that can be typed in instead. OK hands the pair on through NewCredentials.
    /// </summary>
    [DesignerGenerated()]
    internal class InfoForm : Form
    {
        public delegate void NewCredentialsEventHandler(string UName, string Pass);

        private NewCredentialsEventHandler NewCredentialsEvent;
        private ulong _MyupAdviseContext;

        public event NewCredentialsEventHandler NewCredentials
        {
            add
            {
                NewCredentialsEvent = (NewCredentialsEventHandler)Delegate.Combine(NewCredentialsEvent, value);
            }

            remove
            {
                NewCredentialsEvent = (NewCredentialsEventHandler)Delegate.Remove(NewCredentialsEvent, value);
            }
        }

        // Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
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

        // Required by the Windows Form Designer
        private System.ComponentModel.IContainer components;

        public InfoForm()
        {
            InitializeComponent();
        }

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.QRImage = new System.Windows.Forms.PictureBox();
            this.UserLabel = new System.Windows.Forms.Label();
            this.UserName = new System.Windows.Forms.TextBox();
            this.PassLabel = new System.Windows.Forms.Label();
            this.Password = new System.Windows.Forms.TextBox();
            this.OKButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.QRImage)).BeginInit();
            this.SuspendLayout();
            // 
            // QRImage
            // 
            this.QRImage.BackColor = System.Drawing.Color.White;
            this.QRImage.Location = new System.Drawing.Point(12, 12);
            this.QRImage.Name = "QRImage";
            this.QRImage.Size = new System.Drawing.Size(260, 260);
            this.QRImage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.QRImage.TabIndex = 0;
            this.QRImage.TabStop = false;
            // 
            // UserLabel
            // 
            this.UserLabel.Location = new System.Drawing.Point(12, 284);
            this.UserLabel.Name = "UserLabel";
            this.UserLabel.Size = new System.Drawing.Size(80, 20);
            this.UserLabel.TabIndex = 1;
            this.UserLabel.Text = "User";
            // 
            // UserName
            // 
            this.UserName.Location = new System.Drawing.Point(92, 281);
            this.UserName.Name = "UserName";
            this.UserName.Size = new System.Drawing.Size(180, 20);
            this.UserName.TabIndex = 2;
            // 
            // PassLabel
            // 
            this.PassLabel.Location = new System.Drawing.Point(12, 312);
            this.PassLabel.Name = "PassLabel";
            this.PassLabel.Size = new System.Drawing.Size(80, 20);
            this.PassLabel.TabIndex = 3;
            this.PassLabel.Text = "Password";
            // 
            // Password
            // 
            this.Password.Location = new System.Drawing.Point(92, 309);
            this.Password.Name = "Password";
            this.Password.PasswordChar = '*';
            this.Password.Size = new System.Drawing.Size(180, 20);
            this.Password.TabIndex = 4;
            // 
            // OKButton
            // 
            this.OKButton.Location = new System.Drawing.Point(197, 338);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(75, 26);
            this.OKButton.TabIndex = 5;
            this.OKButton.Text = "OK";
            this.OKButton.UseVisualStyleBackColor = true;
            // 
            // InfoForm
            // 
            this.AcceptButton = this.OKButton;
            this.ClientSize = new System.Drawing.Size(284, 376);
            this.Controls.Add(this.QRImage);
            this.Controls.Add(this.UserLabel);
            this.Controls.Add(this.UserName);
            this.Controls.Add(this.PassLabel);
            this.Controls.Add(this.Password);
            this.Controls.Add(this.OKButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "InfoForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sign in";
            ((System.ComponentModel.ISupportInitialize)(this.QRImage)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal virtual PictureBox QRImage { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual Label UserLabel { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual TextBox UserName { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual Label PassLabel { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual TextBox Password { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }

        internal virtual Button OKButton
        {
            get
            {
                return _OKButton;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = OKButton_Click;
                if (_OKButton != null)
                {
                    _OKButton.Click -= eventHandler;
                }

                _OKButton = value;
                if (_OKButton != null)
                {
                    _OKButton.Click += eventHandler;
                }
            }
        }

        private Button _OKButton;

        /// <summary>
        /// Fills in the user name field.
        /// </summary>
        public string Username
        {
            set
            {
                UserName.Text = value ?? "";
            }
        }

        /// <summary>
        /// The QR code to show. It may be set from the sign-in service's thread, so the change is
        /// made on the form's thread once the form has a handle.
        /// </summary>
        public Bitmap ShowImage
        {
            set
            {
                if (QRImage.InvokeRequired)
                {
                    QRImage.Invoke(new Action(() => QRImage.Image = value));
                }
                else
                {
                    QRImage.Image = value;
                }
            }
        }

        /// <summary>
        /// The logon screen's advise context of the tile that opened the popup; kept with it.
        /// </summary>
        public ulong MyupAdviseContext
        {
            get
            {
                return _MyupAdviseContext;
            }

            set
            {
                _MyupAdviseContext = value;
            }
        }

        /// <summary>
        /// Hands the typed pair on and clears the password field. The receiver ignores a pair of
        /// blanks.
        /// </summary>
        private void OKButton_Click(object sender, EventArgs e)
        {
            string uname = UserName.Text;
            string pass = Password.Text;
            Password.Text = "";
            try
            {
                NewCredentialsEventHandler evt = NewCredentialsEvent;
                if (evt != null)
                {
                    evt(uname, pass);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
    }
}
