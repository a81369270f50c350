namespace WWPassWrapper
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated]
    internal partial class wwpasslinker : global::System.Windows.Forms.Form
    {

        // Form overrides dispose to clean up the component list.
        [global::System.Diagnostics.DebuggerNonUserCode()]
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

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [global::System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(wwpasslinker));
            this.pass1 = new System.Windows.Forms.TextBox();
            this.Label5 = new System.Windows.Forms.Label();
            this.Label4 = new System.Windows.Forms.Label();
            this.Label3 = new System.Windows.Forms.Label();
            this.Label2 = new System.Windows.Forms.Label();
            this.username = new System.Windows.Forms.TextBox();
            this.pass2 = new System.Windows.Forms.TextBox();
            this.domain = new System.Windows.Forms.TextBox();
            this.LinkIT = new System.Windows.Forms.Button();
            this.testit = new System.Windows.Forms.Button();
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)this.PictureBox1).BeginInit();
            this.SuspendLayout();
            // 
            // pass1
            // 
            this.pass1.Location = new System.Drawing.Point(217, 102);
            this.pass1.Name = "pass1";
            this.pass1.PasswordChar = '*';
            this.pass1.Size = new System.Drawing.Size(246, 30);
            this.pass1.TabIndex = 2;
            // 
            // Label5
            // 
            this.Label5.AutoSize = true;
            this.Label5.Location = new System.Drawing.Point(34, 149);
            this.Label5.Name = "Label5";
            this.Label5.Size = new System.Drawing.Size(177, 25);
            this.Label5.TabIndex = 28;
            this.Label5.Text = "Confirm Password:";
            // 
            // Label4
            // 
            this.Label4.AutoSize = true;
            this.Label4.Location = new System.Drawing.Point(34, 105);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(104, 25);
            this.Label4.TabIndex = 27;
            this.Label4.Text = "Password:";
            // 
            // Label3
            // 
            this.Label3.AutoSize = true;
            this.Label3.Location = new System.Drawing.Point(34, 64);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(163, 25);
            this.Label3.TabIndex = 26;
            this.Label3.Text = "Optional Domain:";
            // 
            // Label2
            // 
            this.Label2.AutoSize = true;
            this.Label2.Location = new System.Drawing.Point(34, 22);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(108, 25);
            this.Label2.TabIndex = 25;
            this.Label2.Text = "Username:";
            // 
            // username
            // 
            this.username.Location = new System.Drawing.Point(217, 19);
            this.username.Name = "username";
            this.username.Size = new System.Drawing.Size(246, 30);
            this.username.TabIndex = 0;
            // 
            // pass2
            // 
            this.pass2.Location = new System.Drawing.Point(217, 146);
            this.pass2.Name = "pass2";
            this.pass2.PasswordChar = '*';
            this.pass2.Size = new System.Drawing.Size(246, 30);
            this.pass2.TabIndex = 3;
            // 
            // domain
            // 
            this.domain.Location = new System.Drawing.Point(217, 61);
            this.domain.Name = "domain";
            this.domain.Size = new System.Drawing.Size(246, 30);
            this.domain.TabIndex = 1;
            // 
            // LinkIT
            // 
            this.LinkIT.Location = new System.Drawing.Point(217, 229);
            this.LinkIT.Name = "LinkIT";
            this.LinkIT.Size = new System.Drawing.Size(246, 45);
            this.LinkIT.TabIndex = 4;
            this.LinkIT.Text = "Link Credentials";
            this.LinkIT.UseVisualStyleBackColor = true;
            // 
            // testit
            // 
            this.testit.Location = new System.Drawing.Point(34, 229);
            this.testit.Name = "testit";
            this.testit.Size = new System.Drawing.Size(158, 45);
            this.testit.TabIndex = 5;
            this.testit.Text = "Test";
            this.testit.UseVisualStyleBackColor = true;
            // 
            // PictureBox1
            // 
            this.PictureBox1.ErrorImage = WWPassWrapper.My.Resources.Resources._240t;
            this.PictureBox1.Image = WWPassWrapper.My.Resources.Resources._240t;
            this.PictureBox1.InitialImage = WWPassWrapper.My.Resources.Resources._240t;
            this.PictureBox1.Location = new System.Drawing.Point(490, 19);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new System.Drawing.Size(255, 255);
            this.PictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.PictureBox1.TabIndex = 31;
            this.PictureBox1.TabStop = false;
            // 
            // wwpasslinker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12.0f, 25.0f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(761, 287);
            this.Controls.Add(this.testit);
            this.Controls.Add(this.LinkIT);
            this.Controls.Add(this.PictureBox1);
            this.Controls.Add(this.pass2);
            this.Controls.Add(this.domain);
            this.Controls.Add(this.pass1);
            this.Controls.Add(this.Label5);
            this.Controls.Add(this.Label4);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.username);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12.0f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "wwpasslinker";
            this.Text = "WWPass Linker";
            ((System.ComponentModel.ISupportInitialize)this.PictureBox1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
