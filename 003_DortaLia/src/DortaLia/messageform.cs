/*
 * Shows a borderless, topmost, centered message dialog with a title label, one text line and an OK
 * button. Text given through TheTitle and firstline is trimmed and passed through a translator
 * before it is displayed. The first time a translator is created through the form's load or those
 * setters, every control's existing text in the form is translated as well. OKTimer can lock the
 * OK button for a number of seconds. Timer1 counts that lock down once per second in the button
 * caption, and clicking OK closes the form only after the countdown has ended.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    [DesignerGenerated()]
    internal class messageform : Form
    {
        public delegate void OKPressedEventHandler();
        public event OKPressedEventHandler OKPressed;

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
        /// <summary>
        /// Only builds the controls; translation is left to Load or to the first text setter.
        /// </summary>
        public messageform()
        {

            // This call is required by the designer.
            InitializeComponent();
        }

        // NOTE: The following procedure is required by the Windows Form Designer
        // It can be modified using the Windows Form Designer.  
        // Do not modify it using the code editor.
        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.OKButton = new System.Windows.Forms.Button();
            this.header = new System.Windows.Forms.Label();
            this.line0 = new System.Windows.Forms.Label();
            this.Timer1 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // OKButton
            // 
            this.OKButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.OKButton.Location = new System.Drawing.Point(489, 169);
            this.OKButton.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.OKButton.Name = "OKButton";
            this.OKButton.Size = new System.Drawing.Size(214, 70);
            this.OKButton.TabIndex = 0;
            this.OKButton.Text = "OK";
            this.OKButton.UseVisualStyleBackColor = true;
            // 
            // header
            // 
            this.header.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.header.Font = new System.Drawing.Font("Microsoft Sans Serif", 13.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.header.Location = new System.Drawing.Point(18, 34);
            this.header.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.header.Name = "header";
            this.header.Size = new System.Drawing.Size(685, 48);
            this.header.TabIndex = 1;
            // 
            // line0
            // 
            this.line0.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.line0.Location = new System.Drawing.Point(18, 113);
            this.line0.Name = "line0";
            this.line0.Size = new System.Drawing.Size(685, 43);
            this.line0.TabIndex = 2;
            // 
            // messageform
            // 
            this.AcceptButton = this.OKButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(12.0f, 25.0f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(729, 274);
            this.ControlBox = false;
            this.Controls.Add(this.line0);
            this.Controls.Add(this.header);
            this.Controls.Add(this.OKButton);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12.0F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.Name = "messageform";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "messageform";
            this.TopMost = true;
            this.Load += new System.EventHandler(messageform_Load);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// The setter moves the Click handler from the old button to the new one, so the assignment
        /// in InitializeComponent is what connects OKButton_Click.
        /// </summary>
        internal virtual Button OKButton
        {
            get
            {
                return _OKButton;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler EventHandler = OKButton_Click;
                if (_OKButton != null)
                {
                    _OKButton.Click -= EventHandler;
                }

                _OKButton = value;
                if (_OKButton != null)
                {
                    _OKButton.Click += EventHandler;
                }
            }
        }

        private Button _OKButton;
        internal virtual Label header
        {
            get
            {
                return _header;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _header = value;
            }
        }

        private Label _header;
        internal virtual Label line0
        {
            get
            {
                return _line0;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _line0 = value;
            }
        }

        private Label _line0;
        /// <summary>
        /// Stays null until a translator is first needed. Load and the text setters walk the
        /// control tree only while it is still null.
        /// </summary>
        private translatorlibrary.translator trans = null;
        public bool ShowMsgbox = false;
        /// <summary>
        /// Seconds left before OK may be used; any value below 1 means the button is free.
        /// </summary>
        int ButtonTimer = 0;
        /// <summary>
        /// Holds the translated button caption without the countdown suffix, so each tick can
        /// rebuild the caption from it.
        /// </summary>
        string buttonbackup = "";
        /// <summary>
        /// Like OKButton, the setter moves the Tick handler to whichever timer is assigned.
        /// </summary>
        internal virtual Timer Timer1
        {
            get
            {
                return _Timer1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler EventHandler = Timer1_Tick;
                if (_Timer1 != null)
                {
                    _Timer1.Tick -= EventHandler;
                }

                _Timer1 = value;
                if (_Timer1 != null)
                {
                    _Timer1.Tick += EventHandler;
                }
            }
        }

        private Timer _Timer1;
        public string TheTitle
        {
            set
            {
                try
                {
                    if (trans == null)
                    {
                        trans = new translatorlibrary.translator();
                        // The tree walk runs before the new title is assigned, so the title is
                        // translated once here and not a second time by the walk.
                        EnumerateTranslatableComponents(this);
                    }
                }
                catch (Exception ex)
                {
                }

                header.TextAlign = ContentAlignment.MiddleCenter;
                // value must not be null, because Trim is called on it outside any try block.
                value = value.Trim();
                translate(ref value);

                header.Text = value.Trim();
            }
        }

        public int OKTimer
        {
            set
            {
                // Only values from 1 to 999 start a countdown; any other value leaves the button
                // enabled and unchanged.
                if (value > 0 & value < 1000)
                {
                    OKButton.Enabled = false;
                    buttonbackup = OKButton.Text;
                    translate(ref buttonbackup);

                    ButtonTimer = value;
                    Timer1.Interval = 1000;
                    Timer1.Enabled = true;
                    Timer1.Interval = 1000;
                    // Example: a value of 3 shows "OK (3)" on a disabled button until the timer
                    // starts ticking.
                    OKButton.Text = buttonbackup + " (" + Conversions.ToString(ButtonTimer) + ")";
                }
            }
        }

        /// <summary>
        /// Continuing the example of 3: the ticks show "OK (2)", then "OK (1)", then restore "OK"
        /// and stop the timer. The final check enables the button whenever the counter is below 1.
        /// </summary>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            if (ButtonTimer > 0)
            {
                ButtonTimer -= 1;
                if (ButtonTimer > 0)
                {
                    OKButton.Text = buttonbackup + " (" + Conversions.ToString(ButtonTimer) + ")";
                }
                else
                {
                    OKButton.Text = buttonbackup;
                    Timer1.Enabled = false;
                }
            }

            if (ButtonTimer < 1)
            {
                OKButton.Enabled = true;
            }
        }

        public string firstline
        {
            set
            {
                try
                {
                    if (trans == null)
                    {
                        trans = new translatorlibrary.translator();
                        EnumerateTranslatableComponents(this);
                    }
                }
                catch (Exception ex)
                {
                }

                line0.TextAlign = ContentAlignment.MiddleLeft;
                value = value.Trim();
                // Same order as TheTitle: the tree walk happens first, then the new line is
                // trimmed, translated and centered vertically at the left.
                translate(ref value);

                line0.Text = value.Trim();
            }
        }

        /// <summary>
        /// Null or whitespace-only strings are left as they are. Any failure while creating the
        /// translator or translating is swallowed, and the caller shows whatever the string holds
        /// afterwards.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString != null && Operators.CompareString(InputString.Trim(), "", false) != 0)
            {
                try
                {
                    if (trans == null)
                    {
                        trans = new translatorlibrary.translator();
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth first and replaces each non-empty Text with its
        /// translation. A failure on one control does not stop its siblings or children from being
        /// processed.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text != null && Operators.CompareString(control.Text, "", false) != 0)
                {
                    string InputString = control.Text;
                    translate(ref InputString);

                    control.Text = InputString;
                }
            }
            catch (Exception ex)
            {
            }

            foreach (Control subsequentControl in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(subsequentControl);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Translates the designer texts, such as the OK caption, unless a text setter already did
        /// so before the form was shown.
        /// </summary>
        private void messageform_Load(object sender, EventArgs e)
        {
            try
            {
                if (trans == null)
                {
                    trans = new translatorlibrary.translator();
                    EnumerateTranslatableComponents(this);
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void OKButton_Click(object sender, EventArgs e)
        {
            try
            {
                // While the countdown is still running, clicks are ignored and the form stays
                // open.
                if (ButtonTimer < 1)
                {
                    Timer1.Enabled = false;
                    Close();
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
