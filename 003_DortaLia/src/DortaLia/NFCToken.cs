/*
 * Links a contactless card's serial to a Windows account so that the card and a PIN can later
 * stand in for the password. On load, the form sets its AD and Bluetooth options from the
 * machine's state, translates its captions and prefills the user and domain. It then starts one
 * MiteTia_Mifare watcher per reader, whose insert, remove and serial events fill ReaderNames and
 * ReaderSerial and keep the serial box and the input fields in step. Link Card checks the input,
 * encrypts the password under serial plus PIN, and stores the entry in AD or in an encrypted
 * per-serial JSON file. That file is hardened and copied to a remote folder on a separate thread.
 * Nearly every step swallows its exceptions, so a failure shows either as one of the two buttons'
 * message boxes or not at all.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using DortaLia.My.Resources;
using stickcredentials;
using NorriZo;
using MiroFensario;

namespace DortaLia
{
    [global::Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    internal partial class NFCToken : Form
    {
        // Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            // The finally block makes base.Dispose run even when disposing the component container
            // throws.
            try
            {
                // InitializeComponent never assigns components, so it stays null and this branch
                // is skipped unless other code fills it.
                if (disposing && components != null)
                    components.Dispose();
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
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(NFCToken));
            CardReaders = new ComboBox();
            CardSerial = new TextBox();
            pin2 = new TextBox();
            pin1 = new TextBox();
            Label7 = new Label();
            Label6 = new Label();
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
            Label1 = new Label();
            Label8 = new Label();
            Label9 = new Label();
            ActionBox = new ComboBox();
            bttrigger = new CheckBox();
            usebt = new CheckBox();
            Label10 = new Label();
            comment = new TextBox();
            Button1 = new Button();
            storeinAD = new CheckBox();
            linkad = new CheckBox();
            SuspendLayout();
            // 
            // CardReaders
            // 
            CardReaders.FormattingEnabled = true;
            CardReaders.Location = new Point(152, 28);
            CardReaders.Margin = new Padding(5, 4, 5, 4);
            CardReaders.Name = "CardReaders";
            CardReaders.Size = new Size(703, 33);
            CardReaders.TabIndex = 0;
            // 
            // CardSerial
            // 
            CardSerial.Location = new Point(152, 61);
            CardSerial.Name = "CardSerial";
            CardSerial.Size = new Size(246, 30);
            CardSerial.TabIndex = 1;
            // 
            // pin2
            // 
            pin2.Location = new Point(606, 159);
            pin2.Name = "pin2";
            pin2.PasswordChar = '*';
            pin2.Size = new Size(246, 30);
            pin2.TabIndex = 7;
            // 
            // pin1
            // 
            pin1.Location = new Point(154, 159);
            pin1.Name = "pin1";
            pin1.PasswordChar = '*';
            pin1.Size = new Size(246, 30);
            pin1.TabIndex = 6;
            // 
            // Label7
            // 
            Label7.AutoSize = true;
            Label7.Location = new Point(416, 162);
            Label7.Name = "Label7";
            Label7.Size = new Size(183, 25);
            Label7.TabIndex = 25;
            Label7.Text = "Confirm Logon PIN:";
            // 
            // Label6
            // 
            Label6.AutoSize = true;
            Label6.Location = new Point(16, 162);
            Label6.Name = "Label6";
            Label6.Size = new Size(110, 25);
            Label6.TabIndex = 23;
            Label6.Text = "Logon PIN:";
            // 
            // store
            // 
            store.Location = new Point(421, 371);
            store.Name = "store";
            store.Size = new Size(431, 67);
            store.TabIndex = 13;
            store.Text = "Link Card";
            store.UseVisualStyleBackColor = true;
            // 
            // validatecredentials
            // 
            validatecredentials.Location = new Point(21, 371);
            validatecredentials.Name = "validatecredentials";
            validatecredentials.Size = new Size(377, 67);
            validatecredentials.TabIndex = 12;
            validatecredentials.Text = "Validate";
            validatecredentials.UseVisualStyleBackColor = true;
            // 
            // pass2
            // 
            pass2.Location = new Point(606, 127);
            pass2.Name = "pass2";
            pass2.PasswordChar = '*';
            pass2.Size = new Size(246, 30);
            pass2.TabIndex = 5;
            // 
            // pass1
            // 
            pass1.Location = new Point(152, 127);
            pass1.Name = "pass1";
            pass1.PasswordChar = '*';
            pass1.Size = new Size(246, 30);
            pass1.TabIndex = 4;
            // 
            // Label5
            // 
            Label5.AutoSize = true;
            Label5.Location = new Point(416, 130);
            Label5.Name = "Label5";
            Label5.Size = new Size(177, 25);
            Label5.TabIndex = 22;
            Label5.Text = "Confirm Password:";
            // 
            // Label4
            // 
            Label4.AutoSize = true;
            Label4.Location = new Point(16, 130);
            Label4.Name = "Label4";
            Label4.Size = new Size(104, 25);
            Label4.TabIndex = 20;
            Label4.Text = "Password:";
            // 
            // Label3
            // 
            Label3.AutoSize = true;
            Label3.Location = new Point(416, 97);
            Label3.Name = "Label3";
            Label3.Size = new Size(163, 25);
            Label3.TabIndex = 18;
            Label3.Text = "Optional Domain:";
            // 
            // domain
            // 
            domain.Location = new Point(606, 94);
            domain.Name = "domain";
            domain.Size = new Size(246, 30);
            domain.TabIndex = 3;
            // 
            // Label2
            // 
            Label2.AutoSize = true;
            Label2.Location = new Point(16, 97);
            Label2.Name = "Label2";
            Label2.Size = new Size(108, 25);
            Label2.TabIndex = 15;
            Label2.Text = "Username:";
            // 
            // username
            // 
            username.Location = new Point(152, 94);
            username.Name = "username";
            username.Size = new Size(246, 30);
            username.TabIndex = 2;
            // 
            // Label1
            // 
            Label1.AutoSize = true;
            Label1.Location = new Point(16, 31);
            Label1.Name = "Label1";
            Label1.Size = new Size(129, 25);
            Label1.TabIndex = 26;
            Label1.Text = "Card Reader:";
            // 
            // Label8
            // 
            Label8.AutoSize = true;
            Label8.Location = new Point(16, 64);
            Label8.Name = "Label8";
            Label8.Size = new Size(116, 25);
            Label8.TabIndex = 27;
            Label8.Text = "Card Serial:";
            // 
            // Label9
            // 
            Label9.AutoSize = true;
            Label9.Location = new Point(16, 203);
            Label9.Name = "Label9";
            Label9.Size = new Size(73, 25);
            Label9.TabIndex = 30;
            Label9.Text = "Action:";
            // 
            // ActionBox
            // 
            ActionBox.FormattingEnabled = true;
            ActionBox.Location = new Point(152, 200);
            ActionBox.Name = "ActionBox";
            ActionBox.Size = new Size(246, 33);
            ActionBox.TabIndex = 8;
            // 
            // bttrigger
            // 
            bttrigger.AutoSize = true;
            bttrigger.Location = new Point(21, 321);
            bttrigger.Name = "bttrigger";
            bttrigger.Size = new Size(309, 29);
            bttrigger.TabIndex = 11;
            bttrigger.Text = "Use Bluetooth as Action Trigger";
            bttrigger.UseVisualStyleBackColor = true;
            // 
            // usebt
            // 
            usebt.AutoSize = true;
            usebt.Location = new Point(21, 282);
            usebt.Name = "usebt";
            usebt.Size = new Size(379, 29);
            usebt.TabIndex = 10;
            usebt.Text = "Use configured Bluetooth as extra factor";
            usebt.UseVisualStyleBackColor = true;
            // 
            // Label10
            // 
            Label10.AutoSize = true;
            Label10.Location = new Point(416, 203);
            Label10.Name = "Label10";
            Label10.Size = new Size(103, 25);
            Label10.TabIndex = 34;
            Label10.Text = "Comment:";
            // 
            // comment
            // 
            comment.Location = new Point(606, 200);
            comment.Name = "comment";
            comment.Size = new Size(246, 30);
            comment.TabIndex = 9;
            // 
            // Button1
            // 
            Button1.Location = new Point(421, 283);
            Button1.Name = "Button1";
            Button1.Size = new Size(431, 67);
            Button1.TabIndex = 35;
            Button1.Text = "Exit";
            Button1.UseVisualStyleBackColor = true;
            Button1.Visible = false;
            // 
            // storeinAD
            // 
            storeinAD.AutoSize = true;
            storeinAD.Location = new Point(21, 244);
            storeinAD.Name = "storeinAD";
            storeinAD.Size = new Size(180, 29);
            storeinAD.TabIndex = 36;
            storeinAD.Text = "Store Data in AD";
            storeinAD.UseVisualStyleBackColor = true;
            // 
            // linkad
            // 
            linkad.AutoSize = true;
            linkad.Location = new Point(309, 244);
            linkad.Name = "linkad";
            linkad.Size = new Size(295, 29);
            linkad.TabIndex = 37;
            linkad.Text = "Link Card as 2nd Factor in AD";
            linkad.UseVisualStyleBackColor = true;
            // 
            // NFCToken
            // 
            AutoScaleDimensions = new SizeF(12F, 25F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(869, 450);
            Controls.Add(linkad);
            Controls.Add(storeinAD);
            Controls.Add(Button1);
            Controls.Add(Label10);
            Controls.Add(comment);
            Controls.Add(usebt);
            Controls.Add(bttrigger);
            Controls.Add(Label9);
            Controls.Add(ActionBox);
            Controls.Add(Label8);
            Controls.Add(Label1);
            Controls.Add(pin2);
            Controls.Add(pin1);
            Controls.Add(Label7);
            Controls.Add(Label6);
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
            Controls.Add(CardSerial);
            Controls.Add(CardReaders);
            DoubleBuffered = true;
            Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(5, 4, 5, 4);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "NFCToken";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "NFC Token";
            TopMost = true;
            ResumeLayout(false);
            PerformLayout();
        }
        /// <summary>
        /// Backing field for CardReaders. The attribute ties the field to its property so that
        /// event wiring goes through the property's setter.
        /// </summary>
        [AccessedThroughProperty("CardReaders")]
        private ComboBox _CardReaders;

        /// <summary>
        /// Every control with a handler follows this pattern. The setter unhooks the handler from
        /// the old control, stores the new one and hooks the handler onto it. InitializeComponent's
        /// first assignment is therefore what wires SelectedIndexChanged, and any later
        /// reassignment moves the handler rather than doubling it.
        /// </summary>
        internal virtual ComboBox CardReaders
        {
            get
            {
                return _CardReaders;
            }

            // Synchronized locks the form instance for the whole setter, so two assignments cannot
            // interleave their unhook and hook steps.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_1 = CardReaders_SelectedIndexChanged;
                var value_2 = _CardReaders;
                // On the first assignment from InitializeComponent the old value is null, so only
                // the hook step below runs.
                if (!ReferenceEquals(value_2, null))
                    value_2.SelectedIndexChanged -= value_1;
                _CardReaders = value;
                value_2 = _CardReaders;
                if (!ReferenceEquals(value_2, null))
                    value_2.SelectedIndexChanged += value_1;
            }
        }

        [AccessedThroughProperty("CardSerial")]
        private TextBox _CardSerial;

        /// <summary>
        /// Wires TextChanged, which matters only when IgnoreCard is set; CardSerial_TextChanged
        /// then opens or closes the fields as the user types a serial.
        /// </summary>
        internal virtual TextBox CardSerial
        {
            get
            {
                return _CardSerial;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_1 = CardSerial_TextChanged;
                var value_2 = _CardSerial;
                if (!ReferenceEquals(value_2, null))
                    value_2.TextChanged -= value_1;
                _CardSerial = value;
                value_2 = _CardSerial;
                if (!ReferenceEquals(value_2, null))
                    value_2.TextChanged += value_1;
            }
        }

        [AccessedThroughProperty("pin2")]
        private TextBox _pin2;

        /// <summary>
        /// Wires the digit-only key filter for the PIN confirmation box.
        /// </summary>
        internal virtual TextBox pin2
        {
            get
            {
                return _pin2;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                KeyPressEventHandler value_1 = pin2_KeyPress;
                var value_2 = _pin2;
                if (!ReferenceEquals(value_2, null))
                    value_2.KeyPress -= value_1;
                _pin2 = value;
                value_2 = _pin2;
                if (!ReferenceEquals(value_2, null))
                    value_2.KeyPress += value_1;
            }
        }

        [AccessedThroughProperty("pin1")]
        private TextBox _pin1;

        /// <summary>
        /// Wires the digit-only key filter for the PIN box; its text becomes part of the key that
        /// encrypts the password.
        /// </summary>
        internal virtual TextBox pin1
        {
            get
            {
                return _pin1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                KeyPressEventHandler value_1 = pin1_KeyPress;
                var value_2 = _pin1;
                if (!ReferenceEquals(value_2, null))
                    value_2.KeyPress -= value_1;
                _pin1 = value;
                value_2 = _pin1;
                if (!ReferenceEquals(value_2, null))
                    value_2.KeyPress += value_1;
            }
        }

        [AccessedThroughProperty("Label7")]
        private Label _Label7;

        /// <summary>
        /// Labels and other controls without handlers use a plain setter because there is nothing
        /// to rewire.
        /// </summary>
        internal virtual Label Label7
        {
            get
            {
                return _Label7;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label7 = value;
            }
        }

        [AccessedThroughProperty("Label6")]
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

        [AccessedThroughProperty("store")]
        private Button _store;

        /// <summary>
        /// Wires store_Click, which does the actual linking of the card.
        /// </summary>
        internal virtual Button store
        {
            get
            {
                return _store;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_1 = store_Click;
                var value_2 = _store;
                if (!ReferenceEquals(value_2, null))
                    value_2.Click -= value_1;
                _store = value;
                value_2 = _store;
                if (!ReferenceEquals(value_2, null))
                    value_2.Click += value_1;
            }
        }

        [AccessedThroughProperty("validatecredentials")]
        private Button _validatecredentials;

        /// <summary>
        /// Wires validatecredentials_Click, which only checks the password and stores nothing.
        /// </summary>
        internal virtual Button validatecredentials
        {
            get
            {
                return _validatecredentials;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_1 = validatecredentials_Click;
                var value_2 = _validatecredentials;
                if (!ReferenceEquals(value_2, null))
                    value_2.Click -= value_1;
                _validatecredentials = value;
                value_2 = _validatecredentials;
                if (!ReferenceEquals(value_2, null))
                    value_2.Click += value_1;
            }
        }

        [AccessedThroughProperty("pass2")]
        private TextBox _pass2;

        /// <summary>
        /// The confirmation password is read only to compare it with pass1 in dovalidate and
        /// store_Click.
        /// </summary>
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

        [AccessedThroughProperty("pass1")]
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

        [AccessedThroughProperty("Label5")]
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

        [AccessedThroughProperty("Label4")]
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

        [AccessedThroughProperty("Label3")]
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

        [AccessedThroughProperty("domain")]
        private TextBox _domain;

        /// <summary>
        /// Wires domain_TextChanged, which enables or disables the two AD check boxes on every
        /// keystroke. NFCToken_Load reassigns this property after prefilling, which re-runs the
        /// setter.
        /// </summary>
        internal virtual TextBox domain
        {
            get
            {
                return _domain;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_1 = domain_TextChanged;
                var value_2 = _domain;
                if (!ReferenceEquals(value_2, null))
                    value_2.TextChanged -= value_1;
                _domain = value;
                value_2 = _domain;
                if (!ReferenceEquals(value_2, null))
                    value_2.TextChanged += value_1;
            }
        }

        [AccessedThroughProperty("Label2")]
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

        [AccessedThroughProperty("username")]
        private TextBox _username;

        /// <summary>
        /// NFCToken_Load reassigns this box after checkLocaluserdom fills it by reference.
        /// </summary>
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

        [AccessedThroughProperty("Label1")]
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

        [AccessedThroughProperty("Label8")]
        private Label _Label8;

        internal virtual Label Label8
        {
            get
            {
                return _Label8;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _Label8 = value;
            }
        }

        [AccessedThroughProperty("Label9")]
        private Label _Label9;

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

        [AccessedThroughProperty("ActionBox")]
        private ComboBox _ActionBox;

        /// <summary>
        /// NFCToken_Load fills the items in a fixed order (index 0, 1, 2). store_Click stores only
        /// index 1 or 2 as the action, and any other index is stored as "0".
        /// </summary>
        internal virtual ComboBox ActionBox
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

        [AccessedThroughProperty("bttrigger")]
        private CheckBox _bttrigger;

        /// <summary>
        /// Enabled only when provider.UseBluetooth is true and AD storage is off. Stored as "1" or
        /// "0" in StickUser.BluetoothTrigger.
        /// </summary>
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

        [AccessedThroughProperty("usebt")]
        private CheckBox _usebt;

        /// <summary>
        /// Same enabling rules as bttrigger. Stored as "1" or "0" in StickUser.BluetoothFactor.
        /// </summary>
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

        [AccessedThroughProperty("Label10")]
        private Label _Label10;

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

        [AccessedThroughProperty("comment")]
        private TextBox _comment;

        /// <summary>
        /// Stored untrimmed in StickUser.Comment.
        /// </summary>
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

        [AccessedThroughProperty("Button1")]
        private Button _Button1;

        /// <summary>
        /// Hidden by the designer; ShowExitButton reveals it, and its Click closes the form.
        /// </summary>
        internal virtual Button Button1
        {
            get
            {
                return _Button1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_1 = Button1_Click;
                var value_2 = _Button1;
                if (!ReferenceEquals(value_2, null))
                    value_2.Click -= value_1;
                _Button1 = value;
                value_2 = _Button1;
                if (!ReferenceEquals(value_2, null))
                    value_2.Click += value_1;
            }
        }

        [AccessedThroughProperty("storeinAD")]
        private CheckBox _storeinAD;

        /// <summary>
        /// Wires storeinAD_CheckedChanged, which couples this box to linkad and the Bluetooth
        /// boxes.
        /// </summary>
        internal virtual CheckBox storeinAD
        {
            get
            {
                return _storeinAD;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler value_1 = storeinAD_CheckedChanged;
                var value_2 = _storeinAD;
                if (!ReferenceEquals(value_2, null))
                    value_2.CheckedChanged -= value_1;
                _storeinAD = value;
                value_2 = _storeinAD;
                if (!ReferenceEquals(value_2, null))
                    value_2.CheckedChanged += value_1;
            }
        }

        [AccessedThroughProperty("linkad")]
        private CheckBox _linkad;

        internal virtual CheckBox linkad
        {
            get
            {
                return _linkad;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _linkad = value;
            }
        }
        /// <summary>
        /// Set together with disabling the serial box by DisableCardSerialField.
        /// </summary>
        public bool AlwaysDisableCardSerial = false;
        /// <summary>
        /// Read once in NFCToken_Load, so it takes effect only if DontFillFields is called before
        /// the form loads.
        /// </summary>
        public bool DontPrefillUsernamePassword = false;
        /// <summary>
        /// ReaderNames, ReaderSerial and ConnectedReaders are parallel arrays. Index i is the same
        /// reader as CardReaders item i, and ReaderSerial[i] is "" while no card is known on that
        /// reader.
        /// </summary>
        private string[] ReaderNames = new string[] { };
        private string[] ReaderSerial = new string[] { };

        /// <summary>
        /// Backing field for the single-watcher property below.
        /// </summary>
        [AccessedThroughProperty("mifare")]
        private MiteTia_Mifare _mifare;

        /// <summary>
        /// The setter wires the same three card handlers that FillReader attaches directly to each
        /// watcher in ConnectedReaders.
        /// </summary>
        private MiteTia_Mifare mifare
        {
            get
            {
                return _mifare;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                MiteTia_Mifare.CardWasInsertedEventHandler value_1 = mifare_CardWasInserted;
                MiteTia_Mifare.CardWasRemovedEventHandler value_2 = mifare_CardWasRemoved;
                MiteTia_Mifare.NewSerialNumberEventHandler value_3 = mifare_NewSerialNumber;
                var value_4 = _mifare;
                if (!ReferenceEquals(value_4, null))
                {
                    value_4.CardWasInserted -= value_1;
                    value_4.CardWasRemoved -= value_2;
                    value_4.NewSerialNumber -= value_3;
                }

                _mifare = value;
                value_4 = _mifare;
                if (!ReferenceEquals(value_4, null))
                {
                    value_4.CardWasInserted += value_1;
                    value_4.CardWasRemoved += value_2;
                    value_4.NewSerialNumber += value_3;
                }
            }
        }

        /// <summary>
        /// One watcher per reader from FillReader, at the same index as ReaderNames.
        /// </summary>
        private MiteTia_Mifare[] ConnectedReaders = new MiteTia_Mifare[] { };
        private bool FormLoading = false;
        /// <summary>
        /// Name of the reader whose card is shown. mifare_CardWasRemoved clears the fields only
        /// when the removal happened on this reader.
        /// </summary>
        private string LastUsedReader = "";
        private Dictionary<string, StickUser> CredentialList = new Dictionary<string, StickUser>();
        /// <summary>
        /// Set from the constructor. When true, reader events and reader selection are ignored, and
        /// the fields follow what is typed into CardSerial instead.
        /// </summary>
        private bool IgnoreCard = false;
        /// <summary>
        /// Created lazily by translate and again in NFCToken_Load; translation needs it non-null.
        /// </summary>
        private translatorlibrary.translator trans = null;
        private string sCmdLine = "";
        /// <summary>
        /// True when the process command line contains "nochecks" in any letter case. store_Click
        /// then skips the Windows password check.
        /// </summary>
        private bool nochecks = false;

        /// <summary>
        /// Reads "&lt;data folder&gt;\CodeBSerialCredentials\&lt;serial&gt;.b64", decrypts it with
        /// the serial and deserializes the user map into CredentialList. A missing file, empty
        /// text, failed decryption, bad JSON or an empty map all leave CredentialList unchanged, so
        /// a caller wanting a fresh view must reset it first.
        /// </summary>
        private void LoadTokenFile(string SerialNumber)
        {
            try
            {
                // A null or empty serial reads nothing.
                if (SerialNumber != null && Operators.CompareString(SerialNumber, "", false) != 0)
                {
                    string TokenFolder = PlainHelper.MiteTiaDataFolder;
                    if (TokenFolder == null)
                        TokenFolder = "";
                    // With no data folder the path stays relative, for example
                    // "CodeBSerialCredentials\04A1.b64", resolved against the current directory.
                    if (Operators.CompareString(TokenFolder, "", false) != 0 && !TokenFolder.EndsWith(@"\"))
                        TokenFolder += @"\";
                    TokenFolder += @"CodeBSerialCredentials\";
                    TokenFolder = TokenFolder + SerialNumber + ".b64";
                    if (File.Exists(TokenFolder) == true)
                    {
                        string TokenContents = File.ReadAllText(TokenFolder);
                        if (TokenContents != null && Operators.CompareString(TokenContents, "", false) != 0)
                        {
                            string iv = stickcredentials.paddingstring;
                            string Serial = "";
                            // The key is the upper-cased, trimmed serial followed by
                            // paddingstring. store_Click encrypts the file with the same form
                            // because its serial is already upper-cased and trimmed.
                            Serial = PlainHelper.AES_Decrypt(TokenContents, SerialNumber.ToUpper().Trim() + iv, false);
                            if (Serial != null && Operators.CompareString(Serial, "", false) != 0)
                            {
                                try
                                {
                                    var obj = new Dictionary<string, StickUser>();
                                    obj = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, StickUser>>(Serial);
                                    // Only a non-empty map replaces the list; a null result or
                                    // "{}" keeps whatever was there.
                                    if (obj != null && obj.Count > 0)
                                    {
                                        CredentialList = obj;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Malformed JSON is swallowed here, leaving CredentialList as
                                    // it was.
                                    ProjectData.SetProjectError(ex);
                                    var ex2 = ex;
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex3 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// EnableALL never touches CardSerial, so the box stays disabled for the life of the form
        /// once this runs.
        /// </summary>
        public void DisableCardSerialField()
        {
            AlwaysDisableCardSerial = true;
            CardSerial.Enabled = false;
        }

        /// <summary>
        /// Only raises the flag; NFCToken_Load reads it, so it must be called before the form is
        /// shown.
        /// </summary>
        public void DontFillFields()
        {
            DontPrefillUsernamePassword = true;
        }

        /// <summary>
        /// Signature used with Control.Invoke to run UpdateTextBox and UpdateReaderBox on the UI
        /// thread when card events arrive from another thread.
        /// </summary>
        public delegate void SetStatusbarTextCallback(string text);

        /// <summary>
        /// Button1 is created hidden; this makes it visible and clickable.
        /// </summary>
        public void ShowExitButton()
        {
            Button1.Visible = true;
            Button1.Enabled = true;
        }

        /// <summary>
        /// Translates the string in place. A null, empty or whitespace-only string is left alone.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString != null && Operators.CompareString(InputString.Trim(), "", false) != 0)
            {
                try
                {
                    // The translator is created only on first use; if creation throws, trans stays
                    // null.
                    if (trans == null)
                        trans = new translatorlibrary.translator();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex3 = ex;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    // With trans null this throws, and the catch leaves InputString untranslated.
                    trans.Translate(ref InputString);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex5 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth first and translates each non-empty Text in place.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text != null && Operators.CompareString(control.Text, "", false) != 0)
                {
                    string txt = control.Text;
                    translate(ref txt);
                    control.Text = txt;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
            // Each child gets its own try, so a failure in one subtree does not stop its siblings.
            foreach (Control ctrl in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(ctrl);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex4 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// _IgnoreCard is an optional boxed argument. Only a value that equals true under Visual
        /// Basic's object comparison sets IgnoreCard; anything else, including the default false,
        /// leaves card tracking on.
        /// </summary>
        public NFCToken([Optional, DefaultParameterValue(false)] ref object _IgnoreCard)
        {
            // Load and FormClosing are hooked by hand because the designer code does not wire
            // them.
            Load += new EventHandler(NFCToken_Load);
            FormClosing += new FormClosingEventHandler(NFCToken_FormClosing);
            try
            {
                sCmdLine = Environment.CommandLine;
                // A substring test, so "/NOCHECKS" or any argument containing that text sets the
                // flag. A failure here leaves nochecks false.
                nochecks = sCmdLine.ToLower().Contains("nochecks");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
            // Runs after the handlers are hooked. Its property assignments wire the control
            // handlers through the setters above.
            InitializeComponent();
            if (Operators.ConditionalCompareObjectEqual(_IgnoreCard, true, false))
                IgnoreCard = true;
        }

        /// <summary>
        /// Runs in a fixed order: AD options, Bluetooth options, caption translation, prefill,
        /// DisableAll, reader setup, first-reader selection and action items. Each step has its own
        /// try, so one failure does not skip the rest.
        /// </summary>
        private void NFCToken_Load(object sender, EventArgs e)
        {
            try
            {
                // Both AD boxes are unchecked and disabled when the machine is not a domain
                // member; domain_TextChanged may change their enabled state later.
                if (TokenSerialManager.IsDomainMember() == false)
                {
                    storeinAD.Checked = false;
                    storeinAD.Enabled = false;
                    linkad.Checked = false;
                    linkad.Enabled = false;
                }
                else
                {
                    storeinAD.Enabled = true;
                    linkad.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // The Bluetooth boxes follow provider.UseBluetooth; storeinAD_CheckedChanged
                // applies the same rule again when AD storage is switched off.
                var prov = new provider(false);
                if (prov.UseBluetooth)
                {
                    usebt.Enabled = true;
                    bttrigger.Enabled = true;
                }
                else
                {
                    usebt.Enabled = false;
                    bttrigger.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Captions are translated before the action items are added below, so those items
                // are translated one by one instead.
                trans = new translatorlibrary.translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (DontPrefillUsernamePassword == false)
                {
                    // Properties cannot be passed by reference, so the boxes go through locals.
                    // Assigning them back re-runs the property setters, which rewire domain's
                    // TextChanged handler.
                    TextBox usertxt = username;
                    TextBox domtxt = domain;
                    UserDataProperties.checkLocaluserdom(ref usertxt, ref domtxt);
                    domain = domtxt;
                    username = usertxt;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Fields start closed; they open only once a serial arrives through UpdateTextBox
                // or, in IgnoreCard mode, through typing.
                DisableAll();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex3 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Must run before readSerialOfFirstReader, which needs ReaderNames filled.
                FillReader();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex5 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                readSerialOfFirstReader();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex7 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // The insertion order fixes the indices that store_Click turns into the stored
                // action: 0 is nothing, 1 is disconnect and 2 is logoff.
                string txtaction = "";
                txtaction = "Nothing";
                trans.Translate(ref txtaction);
                ActionBox.Items.Add(txtaction);
                txtaction = "Disconnect Session";
                trans.Translate(ref txtaction);
                ActionBox.Items.Add(txtaction);
                txtaction = "Logoff Session";
                trans.Translate(ref txtaction);
                ActionBox.Items.Add(txtaction);
                ActionBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex9 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Shows a non-empty serial and opens the fields. A null or empty serial only closes the
        /// fields and leaves the old text in the box.
        /// </summary>
        private void UpdateTextBox(string SerialNumber)
        {
            try
            {
                if (SerialNumber == null)
                    SerialNumber = "";
                if (Operators.CompareString(SerialNumber, "", false) != 0)
                {
                    EnableALL();
                    CardSerial.Text = SerialNumber;
                }
                else
                {
                    DisableAll();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex3 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Same rule as UpdateTextBox, but it sets the combo's Text to the reader name.
        /// </summary>
        private void UpdateReaderBox(string ReaderName)
        {
            try
            {
                if (ReaderName == null)
                    ReaderName = "";
                if (Operators.CompareString(ReaderName, "", false) != 0)
                {
                    EnableALL();
                    CardReaders.Text = ReaderName;
                }
                else
                {
                    DisableAll();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex3 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Validation only; nothing is stored.
        /// </summary>
        private void validatecredentials_Click(object sender, EventArgs e)
        {
            dovalidate();
        }

        /// <summary>
        /// Checks in order: username, password match, then the Windows logon check. The message
        /// starts as the failure text, so a false result or an exception both show "Could not
        /// validate credentials".
        /// </summary>
        private void dovalidate()
        {
            string message = "Could not validate credentials";
            string caption = "Problem";
            MsgBoxStyle style = MsgBoxStyle.Critical;
            try
            {
                // Only the first failing check sets the message. The username, password and domain
                // are trimmed before being passed to ValidateUser.
                if (Operators.CompareString(username.Text.Trim(), "", false) == 0)
                    message = "Username not set";
                else if (Operators.CompareString(pass1.Text, pass2.Text, false) != 0)
                    message = "Passwords do not match";
                else if (AuthHelper.ValidateUser(username.Text.Trim(), pass1.Text.Trim(), domain.Text.Trim()))
                {
                    message = "Validated credentials OK";
                    caption = "Success";
                    style = MsgBoxStyle.Information;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            // Message and caption go through the translator just before display, so the English
            // texts above act as lookup keys.
            translate(ref message);
            translate(ref caption);
            Interaction.MsgBox(message, style, caption);
        }

        /// <summary>
        /// Checks the fields and the Windows password, then links the user to the card: into the
        /// card's token file "&lt;data folder&gt;\CodeBSerialCredentials\&lt;SERIAL&gt;.b64" (as NFCAdmin
        /// writes it), or into the user's AD record when "Store Data in AD" is set; "Link Card as
        /// 2nd Factor in AD" also stores the serial (with the action) on the AD account.
        /// </summary>
        private void store_Click(object sender, EventArgs e)
        {
            // Same reporting scheme as dovalidate: the message stays a failure unless a storage
            // path sets stored to true.
            string message = "Could not store credentials";
            string caption = "Problem";
            MsgBoxStyle style = MsgBoxStyle.Critical;
            try
            {
                // Upper-cased and trimmed once here; this form of the serial is used for the key,
                // the file name and the AD value.
                string serial = CardSerial.Text.ToUpper().Trim();
                // The first failing check sets the message. PINs must be non-empty and equal after
                // trimming. The password check runs last and is skipped when nochecks is set.
                if (Operators.CompareString(username.Text.Trim(), "", false) == 0)
                    message = "Username not set";
                else if (Operators.CompareString(pass1.Text.Trim(), "", false) == 0)
                    message = "You need to specify your password";
                else if (Operators.CompareString(pass1.Text, pass2.Text, false) != 0)
                    message = "Passwords do not match";
                else if (Operators.CompareString(pin1.Text.Trim(), "", false) == 0 || Operators.CompareString(pin1.Text.Trim(), pin2.Text.Trim(), false) != 0)
                    message = "PINs do not match";
                else if (Operators.CompareString(serial, "", false) == 0)
                    message = "No card serial";
                else if (nochecks == false && !AuthHelper.ValidateUser(username.Text.Trim(), pass1.Text.Trim(), domain.Text.Trim()))
                    message = "Password wrong";
                else
                {
                    var user = default(StickUser);
                    user.Username = username.Text.Trim();
                    user.Domainname = domain.Text.Trim();
                    // An empty domain becomes ".", so a local user "Alice" is keyed ".\alice" in
                    // the token file.
                    if (Operators.CompareString(user.Domainname, "", false) == 0)
                        user.Domainname = ".";
                    // The password plus paddingstring is encrypted under serial plus PIN plus
                    // paddingstring. For serial "04A1" and PIN "1234", the key starts "04A11234",
                    // so the token can only be opened with both the card and the PIN.
                    user.Token = PlainHelper.AES_Encrypt(pass1.Text.Trim() + stickcredentials.paddingstring, serial + pin1.Text.Trim() + stickcredentials.paddingstring, false);
                    // Only indices 1 and 2 are stored; for example, "Logoff Session" at index 2
                    // gives Action "2", and "Nothing" or no selection gives "0".
                    user.Action = "0";
                    if (ActionBox.SelectedIndex == 1 || ActionBox.SelectedIndex == 2)
                        user.Action = Conversions.ToString(ActionBox.SelectedIndex);
                    if (usebt.Checked == true)
                        user.BluetoothFactor = "1";
                    else
                        user.BluetoothFactor = "0";
                    if (bttrigger.Checked == true)
                        user.BluetoothTrigger = "1";
                    else
                        user.BluetoothTrigger = "0";
                    user.Comment = comment.Text;
                    bool stored = false;
                    // Runs first when linkad is checked. The AD value is the serial with
                    // "_<action>" appended for non-zero actions, for example "04A1_2", or "04A1"
                    // alone. A failed AD write ends here; a success or an unchecked box falls
                    // through to the AD-record or file branch.
                    if (linkad.Checked && !TokenSerialManager.StoreSerialForUser(user.Username, serial + (Operators.CompareString(user.Action, "0", false) == 0 ? "" : "_" + user.Action), user.Username, domain.Text.Trim(), pass1.Text.Trim()))
                    {
                        message = "Could not store in AD";
                    }
                    else if (storeinAD.Checked)
                    {
                        // The AD record keeps the serials already allowed for the user.
                        var adcred = default(ADCredentials);
                        adcred.Username = user.Username;
                        adcred.Password = pass1.Text.Trim();
                        adcred.Domainname = user.Domainname;
                        var serials = new List<CardSerialAndPIN>();
                        // Merges the user's current AD serial list with the new serial, dropping
                        // blanks and duplicates. For example, "AA, BB" plus ",BB" gives AA and BB,
                        // and an empty list plus ",CC" gives CC alone.
                        foreach (string item in (TokenEdit.List2adSerialsByUser(user.Username) + "," + serial).Split(','))
                        {
                            if (Operators.CompareString(item.Trim(), "", false) != 0 && !serials.Any(s => Operators.CompareString(s.Serial, item.Trim(), false) == 0))
                                serials.Add(new CardSerialAndPIN() { Serial = item.Trim() });
                        }
                        adcred.AllowedSerials = serials.ToArray();
                        // Only on a successful AD write is the local token file for this card
                        // deleted, so the card's entry lives in AD rather than in both places.
                        if (TokenSerialManager.StoreDataForUser(user.Username, Newtonsoft.Json.JsonConvert.SerializeObject(adcred), user.Username, domain.Text.Trim(), pass1.Text.Trim()))
                        {
                            deleteLocalFile();
                            stored = true;
                        }
                        else
                            message = "Could not store in AD";
                    }
                    else
                    {
                        // File path: without a data folder nothing is written, stored stays false
                        // and the default failure message is shown.
                        string TokenFolder = PlainHelper.MiteTiaDataFolder;
                        if (TokenFolder == null)
                            TokenFolder = "";
                        if (Operators.CompareString(TokenFolder, "", false) != 0)
                        {
                            if (!TokenFolder.EndsWith(@"\"))
                                TokenFolder += @"\";
                            TokenFolder += @"CodeBSerialCredentials\";
                            // Creating an existing directory is a no-op, so this is safe to
                            // repeat.
                            Directory.CreateDirectory(TokenFolder);
                            // The other users of the card stay in its file.
                            CredentialList = new Dictionary<string, StickUser>();
                            // Resetting the list first keeps entries from an earlier card out of
                            // this card's file; LoadTokenFile then adds back this card's other
                            // users.
                            LoadTokenFile(serial);
                            // Keys are lower-cased, so "CORP" and "Alice" give "corp\alice".
                            // Remove then Add replaces an existing entry for the same account
                            // instead of throwing on a duplicate key.
                            string keyid = user.Domainname.ToLower() + @"\" + user.Username.ToLower();
                            CredentialList.Remove(keyid);
                            CredentialList.Add(keyid, user);
                            // The whole map is encrypted with serial plus paddingstring and no
                            // PIN, which is the key LoadTokenFile uses to read it back.
                            string encdata = PlainHelper.AES_Encrypt(Newtonsoft.Json.JsonConvert.SerializeObject(CredentialList), serial + stickcredentials.paddingstring, false);
                            if (encdata != null && Operators.CompareString(encdata, "", false) != 0)
                            {
                                // Overwrites any earlier file for this serial.
                                File.WriteAllText(TokenFolder + serial + ".b64", encdata);
                                // Hardening runs on its own thread, so the success message can
                                // appear before permissions and the remote copy are done.
                                HardenFile(TokenFolder + serial + ".b64");
                                stored = true;
                            }
                        }
                    }

                    if (stored)
                    {
                        // The card logon asks for the PIN in the TOTP field.
                        CheckHideTOTPField();
                        message = "Stored credentials OK";
                        caption = "Success";
                        style = MsgBoxStyle.Information;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            translate(ref message);
            translate(ref caption);
            Interaction.MsgBox(message, style, caption);
        }

        /// <summary>
        /// The logon PIN is a number: only digits and control keys reach the box.
        /// </summary>
        private void pin1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        /// <summary>
        /// The confirmation box uses the same digit-only filter.
        /// </summary>
        private void pin2_KeyPress(object sender, KeyPressEventArgs e)
        {
            pin1_KeyPress(sender, e);
        }

        /// <summary>
        /// Opens the fields once a card serial is known (DisableAll closes them); the serial box
        /// keeps its own state.
        /// </summary>
        private void EnableALL()
        {
            try
            {
                username.Enabled = true;
                domain.Enabled = true;
                pass1.Enabled = true;
                pass2.Enabled = true;
                pin1.Enabled = true;
                pin2.Enabled = true;
                ActionBox.Enabled = true;
                comment.Enabled = true;
                validatecredentials.Enabled = true;
                store.Enabled = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void DisableAll()
        {
            try
            {
                username.Enabled = false;
                domain.Enabled = false;
                pass1.Enabled = false;
                pass2.Enabled = false;
                pin1.Enabled = false;
                pin2.Enabled = false;
                ActionBox.Enabled = false;
                comment.Enabled = false;
                validatecredentials.Enabled = false;
                store.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// A watcher for each reader; their cards' serials are kept in ReaderSerial.
        /// </summary>
        private void FillReader()
        {
            // Sizes the three parallel arrays to the reader count and gives each reader a watcher
            // whose events feed the handlers below. With no readers the arrays stay empty and the
            // combo keeps its items.
            try
            {
                IReadOnlyList<string> AllReaders = MiteTia_Mifare.Allreaders();
                if (AllReaders != null && AllReaders.Count > 0)
                {
                    Array.Resize(ref ReaderNames, AllReaders.Count);
                    Array.Resize(ref ReaderSerial, AllReaders.Count);
                    Array.Resize(ref ConnectedReaders, AllReaders.Count);
                    CardReaders.Items.Clear();
                    for (int i = 0; i < AllReaders.Count; i++)
                    {
                        ReaderNames[i] = AllReaders[i];
                        ReaderSerial[i] = "";
                        CardReaders.Items.Add(AllReaders[i]);
                        ConnectedReaders[i] = new MiteTia_Mifare();
                        ConnectedReaders[i].CardWasInserted += mifare_CardWasInserted;
                        ConnectedReaders[i].CardWasRemoved += mifare_CardWasRemoved;
                        ConnectedReaders[i].NewSerialNumber += mifare_NewSerialNumber;
                        // The watcher is started for the named reader only after its handlers are
                        // attached.
                        ConnectedReaders[i].GetDevices(AllReaders[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Setting SelectedIndex fires CardReaders_SelectedIndexChanged, which shows
        /// ReaderSerial[0]. That value is "" until a serial event arrives, so the fields stay
        /// closed.
        /// </summary>
        private void readSerialOfFirstReader()
        {
            try
            {
                if (ReaderNames.Length > 0)
                    CardReaders.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Shows the serial of the card in the chosen reader (none: the fields close).
        /// </summary>
        private void CardReaders_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // SelectedIndex is -1 when nothing is selected. The bounds check also guards
                // against combo items that ReaderNames does not cover.
                int i = CardReaders.SelectedIndex;
                if (IgnoreCard == false && i > -1 && i < ReaderNames.Length)
                {
                    LastUsedReader = ReaderNames[i];
                    // Switching readers shows that reader's cached serial; an empty cache closes
                    // the fields.
                    UpdateTextBox(ReaderSerial[i]);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// The form turns to the reader a card was laid on; the card's serial follows.
        /// </summary>
        private void mifare_CardWasInserted(MiFare.Devices.SmartCard NewSmartCard, MiFare.Devices.SmartCardReader Reader)
        {
            try
            {
                if (IgnoreCard == false && Reader != null)
                {
                    // Card events can arrive on a thread other than the UI thread. Invoke runs the
                    // update on the UI thread and waits for it.
                    if (CardReaders.InvokeRequired)
                        CardReaders.Invoke(new SetStatusbarTextCallback(UpdateReaderBox), Reader.Name);
                    else
                        UpdateReaderBox(Reader.Name);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void mifare_CardWasRemoved(MiFare.Devices.SmartCard NewSmartCard, MiFare.Devices.SmartCardReader Reader)
        {
            try
            {
                if (IgnoreCard == false && Reader != null)
                {
                    // The reader is matched by exact name against ReaderNames. An unknown name
                    // gives -1, and no cached serial is cleared.
                    int i = Array.IndexOf(ReaderNames, Reader.Name);
                    if (i > -1)
                        ReaderSerial[i] = "";
                    // The UI is cleared only for the reader being shown. With two readers,
                    // removing a card from B while A is shown clears ReaderSerial for B and leaves
                    // the form as it is.
                    if (Operators.CompareString(Reader.Name, LastUsedReader, false) == 0)
                    {
                        // The card shown is gone: no serial, closed fields.
                        MethodInvoker nocard = () =>
                        {
                            CardSerial.Text = "";
                            DisableAll();
                        };
                        if (CardSerial.InvokeRequired)
                            CardSerial.Invoke(nocard);
                        else
                            nocard();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// The serial of a card laid on a reader: the form shows it and that reader.
        /// </summary>
        private void mifare_NewSerialNumber(string SerialNumber, MiFare.Classic.MiFareCard NewSmartCard, MiFare.Devices.SmartCardReader Reader)
        {
            try
            {
                // Blank serials are ignored, and serials are trimmed before being cached or shown.
                if (IgnoreCard == false && Reader != null && SerialNumber != null && Operators.CompareString(SerialNumber.Trim(), "", false) != 0)
                {
                    int i = Array.IndexOf(ReaderNames, Reader.Name);
                    if (i > -1)
                        ReaderSerial[i] = SerialNumber.Trim();
                    // Only CardSerial's thread is tested; both controls belong to the same form
                    // and therefore the same UI thread. The serial is shown first, then the reader
                    // name.
                    if (CardSerial.InvokeRequired)
                    {
                        CardSerial.Invoke(new SetStatusbarTextCallback(UpdateTextBox), SerialNumber.Trim());
                        CardReaders.Invoke(new SetStatusbarTextCallback(UpdateReaderBox), Reader.Name);
                    }
                    else
                    {
                        UpdateTextBox(SerialNumber.Trim());
                        UpdateReaderBox(Reader.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// After a card is linked, a registry value of exactly "1" (after trimming) is rewritten as
        /// "0". A missing value or any other value is left untouched.
        /// </summary>
        private void CheckHideTOTPField()
        {
            try
            {
                string HideTOTP = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideTOTPField", true, false);
                if (HideTOTP == null)
                    HideTOTP = "";
                if (Operators.CompareString(HideTOTP.Trim(), "1", false) == 0)
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideTOTPField", true, true, Conversions.ToString(0));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Removes this card's local token file after the data has gone to AD. The file name comes
        /// from CardSerial.Text trimmed, and the folder is created if missing.
        /// </summary>
        private void deleteLocalFile()
        {
            try
            {
                string TokenFolder = PlainHelper.MiteTiaDataFolder;
                if (Operators.CompareString(TokenFolder, "", false) != 0)
                {
                    if (!TokenFolder.EndsWith(@"\"))
                        TokenFolder += @"\";
                    // No trailing backslash here; it is added below before the file name.
                    TokenFolder += @"CodeBSerialCredentials";
                    if (Directory.Exists(TokenFolder) == false)
                        Directory.CreateDirectory(TokenFolder);
                    if (Operators.CompareString(TokenFolder, "", false) != 0)
                    {
                        if (!TokenFolder.EndsWith(@"\"))
                            TokenFolder += @"\";
                        TokenFolder = TokenFolder + CardSerial.Text.Trim() + ".b64";
                        if (File.Exists(TokenFolder) == true)
                            File.Delete(TokenFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex3 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// The thread is a foreground thread, so the process is kept alive until hardening and the
        /// remote copy finish even if the form closes first.
        /// </summary>
        public void HardenFile(string TokenPath)
        {
            try
            {
                var thr = new Thread(new ThreadStart(() => HardenTheFileThread(TokenPath)));
                thr.Priority = ThreadPriority.Highest;
                thr.IsBackground = false;
                thr.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void HardenTheFileThread(string TokenPath)
        {
            // Acts only on an existing file whose path contains a backslash; anything else returns
            // silently.
            if (TokenPath != null && TokenPath.Contains(@"\") && File.Exists(TokenPath))
            {
                try
                {
                    provider.HardenFile(TokenPath);
                    // CredentialList is read when the thread runs. Each account in the card's file
                    // is given access to it after provider.HardenFile.
                    if (CredentialList != null && CredentialList.Count > 0)
                    {
                        foreach (var kv in CredentialList)
                            provider.AddUserPermission(TokenPath, kv.Value.Username, kv.Value.Domainname);
                    }

                    // The remote copy happens after the local permissions are set, so
                    // CopyPermissions copies the hardened rules.
                    CopyFile2Remote(TokenPath);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Copies the source file's access rules onto the destination.
        /// SetAccessRuleProtection(true, false) marks the rules as protected from inheritance and
        /// drops the inherited ones before they are applied. If that call fails, the rules are
        /// still applied unchanged.
        /// </summary>
        private void CopyPermissions(string sourceFile, string destinationFile)
        {
            try
            {
                var sourceSecurity = File.GetAccessControl(sourceFile);
                try
                {
                    sourceSecurity.SetAccessRuleProtection(true, false);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                File.SetAccessControl(destinationFile, sourceSecurity);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex3 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Mirrors the token file to the folder named in the registry value RemoteDataFolder. The
        /// value must contain a backslash and name an existing directory; otherwise nothing
        /// happens.
        /// </summary>
        private void CopyFile2Remote(string Tokenpath)
        {
            try
            {
                string RemoteFolder = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\RemoteDataFolder", true, false);
                if (RemoteFolder == null)
                    RemoteFolder = "";
                if (RemoteFolder.Contains(@"\") && Directory.Exists(RemoteFolder))
                {
                    if (!RemoteFolder.Trim().EndsWith(@"\"))
                        RemoteFolder = RemoteFolder.Trim() + @"\";
                    // The file goes into a CodeBSerialCredentials subfolder, which is created on
                    // first use. A creation failure is swallowed and caught by the existence check
                    // below.
                    RemoteFolder += @"CodeBSerialCredentials\";
                    if (Directory.Exists(RemoteFolder) == false)
                    {
                        try
                        {
                            Directory.CreateDirectory(RemoteFolder);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            ProjectData.ClearProjectError();
                        }
                    }

                    if (Directory.Exists(RemoteFolder) == true)
                    {
                        if (!RemoteFolder.Trim().EndsWith(@"\"))
                            RemoteFolder = RemoteFolder.Trim() + @"\";
                        var fi = new FileInfo(Tokenpath);
                        string filename = fi.Name;
                        string filepath = RemoteFolder + filename;
                        // A missing remote file is always copied. An existing one is replaced only
                        // when it is older; for example, a remote 10:00 and a local 10:05 leads to
                        // a copy, and the reverse leaves it alone.
                        if (File.Exists(filepath) == false)
                        {
                            File.Copy(Tokenpath, filepath, true);
                        }
                        else
                        {
                            var rfi = new FileInfo(filepath);
                            if (rfi.Exists && fi.Exists && DateTime.Compare(rfi.LastWriteTime, fi.LastWriteTime) < 0)
                            {
                                File.Copy(Tokenpath, filepath, true);
                            }
                        }

                        try
                        {
                            // Rules are copied even when no copy was made, so the remote file's
                            // permissions track the local file.
                            CopyPermissions(Tokenpath, filepath);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex3 = ex;
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            // Then adds the rights granted by
                            // FileAclHelper.AddReadWriteForDomainComputers; its failure is
                            // swallowed separately.
                            FileAclHelper.AddReadWriteForDomainComputers(filepath);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex5 = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex7 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Without a card reader (IgnoreCard), typing a serial opens the fields and clearing it
        /// closes them; in card mode typing has no effect here.
        /// </summary>
        private void CardSerial_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if (IgnoreCard == true)
                {
                    if (Operators.CompareString(CardSerial.Text, "", false) != 0)
                        EnableALL();
                    else
                        DisableAll();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void NFCToken_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Closing is never blocked.
                e.Cancel = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// When message 274 arrives and its WParam, with the low four bits cleared by the 65520
        /// mask, equals 61536, Close is called before the default handling runs.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 274)
            {
                if ((m.WParam.ToInt32() & 65520) == 61536)
                {
                    Close();
                }
            }

            base.WndProc(ref m);
        }

        /// <summary>
        /// Hides and disables itself and closes the fields before closing, so nothing can be
        /// clicked while the form shuts.
        /// </summary>
        private void Button1_Click(object sender, EventArgs e)
        {
            try
            {
                Button1.Visible = false;
                Button1.Enabled = false;
                DisableAll();
                Close();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Checked and enabled (the == binds before &amp;) turns the Bluetooth boxes off and forces
        /// linkad on. Any other state unchecks linkad and sets the Bluetooth boxes from
        /// provider.UseBluetooth again.
        /// </summary>
        private void storeinAD_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (storeinAD.Checked & storeinAD.Enabled == true)
                {
                    usebt.Enabled = false;
                    bttrigger.Enabled = false;
                    if (linkad.Checked == false)
                        linkad.Checked = true;
                }
                else
                {
                    // Read fresh on each change, so a changed provider setting is seen without
                    // reopening the form.
                    var prov = new provider(false);
                    if (linkad.Checked == true)
                        linkad.Checked = false;
                    if (prov.UseBluetooth)
                    {
                        usebt.Enabled = true;
                        bttrigger.Enabled = true;
                    }
                    else
                    {
                        usebt.Enabled = false;
                        bttrigger.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Re-evaluates the AD boxes on every keystroke. It changes only their Enabled state and
        /// never unchecks them.
        /// </summary>
        private void domain_TextChanged(object sender, EventArgs e)
        {
            // A null domain name counts as "", which no typed domain of two or more characters can
            // be part of.
            string localdom = TokenSerialManager.DomainName();
            if (localdom == null)
                localdom = "";
            // One-character input: "" and "." (local account) always disable; any other single
            // character goes through the same membership and substring tests below.
            if (domain.Text.Length < 2)
            {
                if (Operators.CompareString(domain.Text.Trim(), "", false) == 0 | Operators.CompareString(domain.Text.Trim(), ".", false) == 0)
                {
                    storeinAD.Enabled = false;
                    linkad.Enabled = false;
                }
                else if (TokenSerialManager.IsDomainMember() == false)
                {
                    storeinAD.Enabled = false;
                    linkad.Enabled = false;
                }
                else if (localdom.ToLower().Trim().Contains(domain.Text.ToLower().Trim()))
                {
                    storeinAD.Enabled = true;
                    linkad.Enabled = true;
                }
                else
                {
                    storeinAD.Enabled = false;
                    linkad.Enabled = false;
                }
            }
            else if (TokenSerialManager.IsDomainMember() == false)
            {
                storeinAD.Enabled = false;
                linkad.Enabled = false;
            }
            else if (localdom.ToLower().Trim().Contains(domain.Text.ToLower().Trim()))
            {
                storeinAD.Enabled = true;
                linkad.Enabled = true;
            }
            else
            {
                storeinAD.Enabled = false;
                linkad.Enabled = false;
            }
        }

    }
}
