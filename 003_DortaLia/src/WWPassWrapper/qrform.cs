/*
 * Shows a QR bitmap in a borderless, always-on-top window that has no taskbar entry and a single
 * stretched picture box. On Load it measures the screen, may shrink itself by an integer factor,
 * fits the picture box to the form and moves to the top-right corner. It measures the virtual
 * screen in an RDP session and the primary screen otherwise. QRCodeBMP replaces the image,
 * CloseAndUnload closes the form from any thread, and closing also disposes it.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using Label = System.Windows.Forms.Label;
using Point = System.Drawing.Point;
using System.Windows.Forms;
using System.Drawing;
using WWPassWrapper.My.Resources;

namespace WWPassWrapper
{
    /// <summary>
    /// Designer-built form whose sizing and placement are applied at run time from screen fields
    /// that Measure fills, so Measure must run before SizeMe and PositionMe.
    /// </summary>
    [DesignerGenerated]
    internal class qrform : Form
    {
        // Form overrides dispose to clean up the component list.
        [System.Diagnostics.DebuggerNonUserCode()]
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
        [System.Diagnostics.DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.PictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // PictureBox1
            // 
            this.PictureBox1.Image = global::WWPassWrapper.My.Resources.Resources.Screenshot_20240810_152544_WWPass_Key;
            this.PictureBox1.Location = new System.Drawing.Point(0, 0);
            this.PictureBox1.Margin = new System.Windows.Forms.Padding(0);
            this.PictureBox1.Name = "PictureBox1";
            this.PictureBox1.Size = new System.Drawing.Size(320, 320);
            this.PictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.PictureBox1.TabIndex = 3;
            this.PictureBox1.TabStop = false;
            // 
            // qrform
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(320, 320);
            this.ControlBox = false;
            this.Controls.Add(this.PictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "qrform";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "WWPass QR Code";
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)(this.PictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        internal virtual PictureBox PictureBox1 { get; set; }

        /// <summary>
        /// The handlers are attached before InitializeComponent, but Load fires only when the form
        /// is shown, so the layout code sees the designer's 320x320 size.
        /// </summary>
        public qrform()
        {
            Load += qrform_Load;
            ResizeEnd += qrform_ResizeEnd;
            InitializeComponent();
        }

        /// <summary>
        /// Screen size in pixels, set by Measure and read by SizeMe and PositionMe.
        /// </summary>
        int screenWidth;
        int screenHeight;
        Bitmap backuppic;

        private void PositionMe()
        {
            try
            {
                // The margin is 10% of screen height, applied both from the right edge and from
                // the top. Example: on a 1920x1080 screen with width 320, yoffs is 108 and the
                // location is (1492, 108).
                int yoffs = checked((int)Math.Round(screenHeight * 0.1));
                int mywidth = Width;
                Location = new Point(checked(screenWidth - mywidth - yoffs), yoffs);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }
        }


        private void SizeMe()
        {
            try
            {
                // Example: a screen height of 600 gives Divnumb 210, and 320/210 ≈ 1.52 rounds to
                // 2, so the form becomes 160x160. At 1080 the ratio rounds to 1 and the size is
                // kept. A ratio under 0.5 rounds to 0 and is skipped. A zero screen height makes
                // the ratio infinite, the checked cast throws, and the catch ignores it.
                long Divnumb = checked((long)Math.Round(screenHeight * 0.35));
                long MyKoeff = checked((long)Math.Round((double)Height / (double)Divnumb));
                if (MyKoeff != 0L)
                {
                    Width = checked((int)Math.Round(Width / (double)MyKoeff));
                    Height = checked((int)Math.Round(Height / (double)MyKoeff));
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }
        }
        private void Measure()
        {
            try
            {
                // In an RDP session the virtual screen spanning all monitors is measured, but if
                // either side is under 600 pixels the primary screen is used instead.
                if (Environment.GetEnvironmentVariable("SESSIONNAME") != null && Environment.GetEnvironmentVariable("SESSIONNAME").StartsWith("RDP-"))
                {
                    screenWidth = SystemInformation.VirtualScreen.Width;
                    screenHeight = SystemInformation.VirtualScreen.Height;

                    if (screenHeight < 600 | screenWidth < 600)
                    {
                        screenWidth = Screen.PrimaryScreen.Bounds.Width;
                        screenHeight = Screen.PrimaryScreen.Bounds.Height;
                    }
                }
                else
                {
                    screenWidth = Screen.PrimaryScreen.Bounds.Width;
                    screenHeight = Screen.PrimaryScreen.Bounds.Height;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                // If measuring throws, the primary screen bounds are used, so SizeMe and
                // PositionMe still get values.
                screenWidth = Screen.PrimaryScreen.Bounds.Width;
                screenHeight = Screen.PrimaryScreen.Bounds.Height;
                ProjectData.ClearProjectError();
            }
        }

        private void qrform_Load(object sender, EventArgs e)
        {

            try
            {
                TopMost = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }


            try
            {
                Measure();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }


            try
            {
                SizeMe();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }


            try
            {
                // The picture box is refitted after SizeMe so the stretched image fills the
                // resized form.
                PictureBox1.Top = 0;
                PictureBox1.Left = 0;
                PictureBox1.Width = Width;
                PictureBox1.Height = Height;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }


            try
            {
                PositionMe();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

        }

        public void QRCodeBMP(Bitmap QRCode, IntPtr userPtr)
        {
            try
            {
                // A null bitmap leaves the current image shown.
                if (QRCode != null)
                {
                    PictureBox1.Image = QRCode;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

        }

        public void CloseAndUnload()
        {
            // From a non-UI thread the method re-enters itself through Invoke, which waits until
            // Close has run on the UI thread.
            if (InvokeRequired)
            {
                var del = new MethodInvoker(CloseAndUnload);
                Invoke(del);
                return;
            }
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            try
            {
                base.OnClosed(e);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Disposing right after the closed handlers ties the form's lifetime to closing,
                // so a closed qrform cannot be shown again.
                base.Dispose();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

        }


        /// <summary>
        /// Also runs after a move ends; it refits the picture box and returns the form to its
        /// computed corner.
        /// </summary>
        private void qrform_ResizeEnd(object sender, EventArgs e)
        {
            try
            {
                PictureBox1.Top = 0;
                PictureBox1.Left = 0;
                PictureBox1.Width = Width;
                PictureBox1.Height = Height;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }


            try
            {
                PositionMe();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception exception = ex;
                ProjectData.ClearProjectError();
            }

        }
    }
}
