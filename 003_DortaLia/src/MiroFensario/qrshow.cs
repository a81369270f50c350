/*
 * Shows a QR bitmap in a topmost window centered on the screen, with the picture stretched to fill
 * it. The client area is kept square at thesize pixels. The constructor or SetPicture sets this
 * size, and the Load handler applies it again when the window opens. InitializeComponent first
 * gives the form a 373×338 client area, so the square size always has to be applied after it runs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MiroFensario
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    class qrshow : Form
    {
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
        private IContainer components;

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(qrshow));
            this.qrimage = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)this.qrimage).BeginInit();
            this.SuspendLayout();
            // 
            // qrimage
            // 
            this.qrimage.Dock = System.Windows.Forms.DockStyle.Fill;
            this.qrimage.Location = new System.Drawing.Point(0, 0);
            this.qrimage.Name = "qrimage";
            this.qrimage.Size = new System.Drawing.Size(373, 338);
            this.qrimage.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.qrimage.TabIndex = 0;
            this.qrimage.TabStop = false;
            // 
            // qrshow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(373, 338);
            this.Controls.Add(this.qrimage);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "qrshow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.TopMost = true;
            ((System.ComponentModel.ISupportInitialize)this.qrimage).EndInit();
            this.ResumeLayout(false);
        }

        internal virtual PictureBox qrimage
        {
            get
            {
                return _qrimage;
            }

            // The synchronized setter locks on the form instance while it replaces the picture box
            // reference.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _qrimage = value;
            }
        }

        [System.Runtime.CompilerServices.AccessedThroughProperty("qrimage")]
        private PictureBox _qrimage;

        /// <summary>
        /// Side length in pixels of the square client area; it starts at 320, and only positive
        /// values replace it.
        /// </summary>
        private int thesize;
        public qrshow() : base()
        {
            this.Load += qrshow_Load;
            thesize = 320;
            // This must run before anything touches qrimage, because the picture box is only
            // created here.
            this.InitializeComponent();
            try
            {
                this.qrimage.SizeMode = PictureBoxSizeMode.StretchImage;
            }
            catch (Exception ex)
            {
            }
        }

        public qrshow(ref System.Drawing.Bitmap qrbmp, int NewSize = 320) : base()
        {
            this.Load += qrshow_Load;
            thesize = 320;
            this.InitializeComponent();
            try
            {
                // With NewSize 0 or below, thesize stays 320, and SetPicture then leaves it at 320
                // as well.
                if (NewSize > 0)
                {
                    thesize = NewSize;
                }
                // With a null bitmap the picture box stays empty, but the Load handler still
                // applies the square size.
                if (qrbmp != null)
                {
                    this.SetPicture( ref qrbmp, NewSize);
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void SetPicture( ref Bitmap qrbmp, int NewSize = 320)
        {
            try
            {
                this.qrimage.SizeMode = PictureBoxSizeMode.StretchImage;
                // With StretchImage, a large bitmap is scaled into the client area, so a 660-pixel
                // image fits a 320×320 window.
                this.qrimage.Image = qrbmp;
                if (NewSize > 0)
                {
                    thesize = NewSize;
                }
                int Sizer = thesize;
                // Both sides get the same value, so the window stays square whatever size the
                // bitmap has.
                this.ClientSize = new Size(Sizer, Sizer);
            }
            catch (Exception ex)
            {
            }
        }

        private void qrshow_Load(object sender, EventArgs e)
        {
            try
            {
                int Sizer = thesize;
                // Applies the size again when the window loads, so it opens at thesize even if
                // SetPicture was never called.
                this.ClientSize = new Size(Sizer, Sizer);
            }
            catch (Exception ex)
            {
            }
        }
    }
}
