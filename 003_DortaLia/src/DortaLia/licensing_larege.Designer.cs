using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace DortaLia
{
    internal partial class licensing_larege {
        private System.ComponentModel.IContainer components;
        [System.Diagnostics.DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try {
                if (disposing && components != null)
                    components.Dispose();
            }
            finally {
                base.Dispose(disposing);
            }
        }

        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SaveKey = new System.Windows.Forms.Button();
            this.newkey = new System.Windows.Forms.TextBox();
            this.Label1 = new System.Windows.Forms.Label();
            this.Label2 = new System.Windows.Forms.Label();
            this.Timer1 = new System.Windows.Forms.Timer(this.components);
            this.closewindow = new System.Windows.Forms.Button();
            this.Label3 = new System.Windows.Forms.Label();
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)this.PictureBox1).BeginInit();
            this.SuspendLayout();
            //SaveKey
            this.SaveKey.Location = new System.Drawing.Point(434, 185);
            this.SaveKey.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.SaveKey.Name = "SaveKey";
            this.SaveKey.Size = new System.Drawing.Size(330, 61);
            this.SaveKey.TabIndex = 5;
            this.SaveKey.Text = "Save Key";
            this.SaveKey.UseVisualStyleBackColor = true;
            //newkey
            this.newkey.Location = new System.Drawing.Point(168, 125);
            this.newkey.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.newkey.Name = "newkey";
            this.newkey.Size = new System.Drawing.Size(596, 35);
            this.newkey.TabIndex = 4;
            //Label1
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(7, 131);
            this.Label1.Margin = new System.Windows.Forms.Padding(5, 0, 5, 0);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(140, 29);
            this.Label1.TabIndex = 3;
            this.Label1.Text = "Licensekey:";
            //Label2
            this.Label2.AutoSize = true;
            this.Label2.Location = new System.Drawing.Point(105, 25);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(629, 29);
            this.Label2.TabIndex = 6;
            this.Label2.Text = "Your MiteTia Credential Provider License key has expired.";
            //closewindow
            this.closewindow.Location = new System.Drawing.Point(12, 185);
            this.closewindow.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.closewindow.Name = "closewindow";
            this.closewindow.Size = new System.Drawing.Size(330, 61);
            this.closewindow.TabIndex = 7;
            this.closewindow.Text = "Close Window";
            this.closewindow.UseVisualStyleBackColor = true;
            //Label3
            this.Label3.AutoSize = true;
            this.Label3.Location = new System.Drawing.Point(105, 76);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(563, 29);
            this.Label3.TabIndex = 8;
            this.Label3.Text = "Please contact info@mitetia.io for an evaluation key.";
            //PictureBox1
            this.PictureBox1.Image = global::DortaLia.My.Resources.Resources.t240;
            this.PictureBox1.InitialImage = global::DortaLia.My.Resources.Resources.t240;
            this.PictureBox1.Location = new System.Drawing.Point(12, 25);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new System.Drawing.Size(87, 80);
            this.PictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.PictureBox1.TabIndex = 9;
            this.PictureBox1.TabStop = false;
            //licensing_larege
            this.AutoScaleDimensions = new System.Drawing.SizeF(14.0F, 29.0F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(778, 270);
            this.Controls.Add(this.PictureBox1);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.closewindow);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.SaveKey);
            this.Controls.Add(this.newkey);
            this.Controls.Add(this.Label1);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(5, 4, 5, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "licensing_larege";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "licensing_larege";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)this.PictureBox1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        internal virtual Button SaveKey {
            get { return _SaveKey; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                EventHandler value1 = SaveKey_Click;
                var withEventsField = _SaveKey;
                if (withEventsField != null) {
                    withEventsField.Click -= value1;
                }
                _SaveKey = value;
                withEventsField = _SaveKey;
                if (withEventsField != null) {
                    withEventsField.Click += value1;
                }
            }
        }
        [AccessedThroughProperty("SaveKey")]
        private Button _SaveKey;
        internal virtual TextBox newkey {
            get { return _newkey; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _newkey = value; }
        }
        [AccessedThroughProperty("newkey")]
        private TextBox _newkey;
        internal virtual Label Label1 {
            get { return _Label1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _Label1 = value; }
        }
        [AccessedThroughProperty("Label1")]
        private Label _Label1;
        internal virtual Label Label2 {
            get { return _Label2; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _Label2 = value; }
        }
        [AccessedThroughProperty("Label2")]
        private Label _Label2;
        internal virtual Timer Timer1 {
            get { return _Timer1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                EventHandler value1 = Timer1_Tick;
                var withEventsField = _Timer1;
                if (withEventsField != null) {
                    withEventsField.Tick -= value1;
                }
                _Timer1 = value;
                withEventsField = _Timer1;
                if (withEventsField != null) {
                    withEventsField.Tick += value1;
                }
            }
        }
        [AccessedThroughProperty("Timer1")]
        private Timer _Timer1;
        internal virtual Button closewindow {
            get { return _closewindow; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set {
                EventHandler value1 = closewindow_Click;
                var withEventsField = _closewindow;
                if (withEventsField != null) {
                    withEventsField.Click -= value1;
                }
                _closewindow = value;
                withEventsField = _closewindow;
                if (withEventsField != null) {
                    withEventsField.Click += value1;
                }
            }
        }
        [AccessedThroughProperty("closewindow")]
        private Button _closewindow;
        internal virtual Label Label3 {
            get { return _Label3; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _Label3 = value; }
        }
        [AccessedThroughProperty("Label3")]
        private Label _Label3;
        internal virtual PictureBox PictureBox1 {
            get { return _PictureBox1; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { _PictureBox1 = value; }
        }
        [AccessedThroughProperty("PictureBox1")]
        private PictureBox _PictureBox1;
    }
}
