/*
 * Lets a user pick a Bluetooth phone, pair it if needed, and store an encrypted record that ties a
 * Windows user and domain to that phone's address. Load fills the user and domain boxes,
 * translates every control's text, calls Paired_Devices on the BT helper and fills the action
 * list. The helper's GotDevices event is what fills the device list and the AllDevices map, both
 * keyed by the address string. Choosing an address enables Pair or Connect, depending on whether
 * the device is authenticated. Connect_Click connects, builds a dictionary, serializes it to JSON,
 * encrypts it and hands it to SaveToken, which writes a .b64 file named after the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using InTheHand.Net.Sockets;
using InTheHand.Net.Bluetooth;
using translatorlibrary;
using Newtonsoft.Json;
using DortaLia;
using static DortaLia.PlainHelper;
using NorriZo;

namespace ZenraRen
{
    internal partial class Bluetooth2FA : System.Windows.Forms.Form
    {
        /// <summary>
        /// Load is subscribed and the BT helper is created before InitializeComponent, so the
        /// BTClass setter wires GotDevices from the start. The designer-generated control
        /// properties wire each control's events as InitializeComponent assigns them.
        /// </summary>
        public Bluetooth2FA() : base()
        {
            this.Load += new System.EventHandler(this.Bluetooth2FA_Load);
            BTClass = new BT();
            InitializeComponent();
        }


        // Class instance/local variables
        private BluetoothDeviceInfo SelectedDevice = default;
        /// <summary>
        /// Maps the address string shown in btdevices to its device info. Entries are only ever
        /// added, never removed or replaced, so an address seen in an earlier scan stays selectable
        /// and keeps the first info object found for it.
        /// </summary>
        private Dictionary<string, BluetoothDeviceInfo> AllDevices = new Dictionary<string, BluetoothDeviceInfo>();
        /// <summary>
        /// Null until Load creates it, or until translate creates it on first use.
        /// </summary>
        private translatorlibrary.translator trans = null;
        /// <summary>
        /// Replaced by a new dictionary on every list selection and every connect attempt.
        /// Connect_Click then fills it, and it is serialized as the payload of the stored record.
        /// </summary>
        private Dictionary<string, object> Userdata = new Dictionary<string, object>();
        /// <summary>
        /// When true, Load enables Connect at once, and Connect_Click uses a fixed address and
        /// builds the record even when the connection fails.
        /// </summary>
        private bool debug = false;
        private BT _BTClass;
        /// <summary>
        /// The setter moves the GotDevices subscription from the old helper to the new one, so a
        /// replaced helper no longer calls this form. Like the designer setters, it is synchronized
        /// on the form instance.
        /// </summary>
        private BT BTClass
        {
            get
            {
                return _BTClass;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                if (_BTClass is not null)
                {
                    _BTClass.GotDevices -= BTClass_GotDevices;
                }

                _BTClass = value;
                if (_BTClass is not null)
                {
                    _BTClass.GotDevices += BTClass_GotDevices;
                }
            }
        }

        /// <summary>
        /// Translates the string in place and leaves null or blank input untouched. If the
        /// translator cannot be created, or Translate throws, the error is swallowed and the string
        /// keeps whatever value it had.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString is not null && InputString.Trim() != "")
            {
                try
                {
                    if (trans is null)
                    {
                        trans = new translatorlibrary.translator();
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex1 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    trans.Translate(ref InputString);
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
        /// Walks the control tree depth first: it translates the control's non-empty Text, then
        /// recurses into each child. A failure on one control is swallowed, so the rest of the tree
        /// is still processed. For example, the GroupBox caption Optional is translated first, then
        /// its labels Password: and PIN:.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text))
                {
                    if (control.Text is not null && control.Text != "")
                    {
                        {
                            var withBlock = control;
                            var tmp = withBlock.Text;
                            translate(ref tmp);
                            withBlock.Text = tmp;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex5 = ex;
                // just a general catch-all for controls that do not expose a specific property for their 'text'
                ProjectData.ClearProjectError();
            }

            foreach (Control childControl in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(childControl);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex7 = ex;
                    // nothing to do
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Each step has its own try block, so an exception in one step does not stop the later
        /// steps from running.
        /// </summary>
        private void Bluetooth2FA_Load(object sender, EventArgs e)
        {
            try
            {
                // checkLocaluserdom takes the text boxes by ref, so they are copied into locals
                // and written back through the properties afterwards.
                TextBox argusername = username;
                TextBox argdomain = domain;
                UserDataProperties.checkLocaluserdom(ref argusername, ref argdomain);
                domain = argdomain;
                username = argusername;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex9 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Puts the Pair button on the same row as the PIN box and gives it the same
                // height, whatever height the 12 point font gives the text box.
                pair.Height = PairingPin.Height;
                pair.Top = PairingPin.Top;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex11 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // A new translator is created here even if one already exists. The whole form is
                // translated, including its own caption, before the action items are added; those
                // items are translated one by one further down.
                trans = new translatorlibrary.translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex13 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                string datafolder = MiteTiaDataFolder;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex15 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // The device list is filled only in BTClass_GotDevices, never directly from this
                // call.
                BTClass.Paired_Devices();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex17 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Item order matters because Connect_Click stores SelectedIndex, not the text: 0
                // is Nothing, 1 is Disconnect Session and 2 is Logoff Session, whatever the
                // translated wording. Index 0 is preselected.
                string tmp = "";
                tmp = "Nothing";
                trans.Translate(ref tmp);
                ActionBox.Items.Add(tmp);
                tmp = "Disconnect Session";
                trans.Translate(ref tmp);
                ActionBox.Items.Add(tmp);
                tmp = "Logoff Session";
                trans.Translate(ref tmp);
                ActionBox.Items.Add(tmp);
                ActionBox.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex19 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (debug)
                {
                    Connect.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex21 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Rebuilds the device list from four passes in this order: the helper's paired devices,
        /// the detected devices, the paired devices again, then the helper's current devices. Each
        /// address is listed once, at the position where it is first seen. alllisteddevices removes
        /// duplicates only within this call, while AllDevices keeps the first info object per
        /// address across calls. A null or empty detection array leaves the list exactly as it was.
        /// </summary>
        private void BTClass_GotDevices(ref BluetoothDeviceInfo[] DetectedDevices)
        {
            try
            {
                if (DetectedDevices is not null && DetectedDevices.Count() > 0)
                {
                    // The list is cleared only after a non-empty detection has arrived.
                    btdevices.Items.Clear();
                    var alllisteddevices = new Dictionary<string, bool>();
                    {
                        var withBlock = BTClass;
                        try
                        {
                            if (withBlock.CurrentPairedDevices is not null && withBlock.CurrentPairedDevices.Count() > 0)
                            {
                                foreach (BluetoothDeviceInfo ScannedDevice in withBlock.CurrentPairedDevices)
                                {
                                    // The address string is both the list text and the AllDevices
                                    // key, so btdevices_SelectedIndexChanged and Connect_Click can
                                    // map a list entry back to its device.
                                    string content = ScannedDevice.DeviceAddress.ToString();
                                    if (content is null)
                                    {
                                        content = "";
                                    }

                                    if (content != "")
                                    {
                                        if (!alllisteddevices.ContainsKey(content))
                                        {
                                            btdevices.Items.Add(content);
                                            alllisteddevices.Add(content, true);
                                        }

                                        if (!AllDevices.ContainsKey(content))
                                        {
                                            AllDevices.Add(content, ScannedDevice);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex23 = ex;
                            ProjectData.ClearProjectError();
                        }

                        // This pass has no try block of its own. An exception here ends the
                        // handler through the outer catch, and the two later passes do not run.
                        foreach (InTheHand.Net.Sockets.BluetoothDeviceInfo ScannedDevice in DetectedDevices)
                        {
                            string content = ScannedDevice.DeviceAddress.ToString();
                            if (content is not null)
                            {
                                if (!alllisteddevices.ContainsKey(content))
                                {
                                    btdevices.Items.Add(content);
                                    alllisteddevices.Add(content, true);
                                }

                                if (!AllDevices.ContainsKey(content))
                                {
                                    AllDevices.Add(content, ScannedDevice);
                                }
                            }
                        }

                        try
                        {
                            if (withBlock.CurrentPairedDevices is not null && withBlock.CurrentPairedDevices.Count() > 0)
                            {
                                foreach (BluetoothDeviceInfo ScannedDevice in withBlock.CurrentPairedDevices)
                                {
                                    string content = ScannedDevice.DeviceAddress.ToString();
                                    if (content is null)
                                    {
                                        content = "";
                                    }

                                    if (content != "")
                                    {
                                        if (!alllisteddevices.ContainsKey(content))
                                        {
                                            btdevices.Items.Add(content);
                                            alllisteddevices.Add(content, true);
                                        }

                                        if (!AllDevices.ContainsKey(content))
                                        {
                                            AllDevices.Add(content, ScannedDevice);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex25 = ex;
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            // Devices the helper currently holds come last. For example, paired A,
                            // detected B and current A and C give the list A, B, C.
                            if (withBlock.CurrentDevices is not null && withBlock.CurrentDevices.Count() > 0)
                            {
                                foreach (BluetoothDeviceInfo ScannedDevice in withBlock.CurrentDevices)
                                {
                                    string content = ScannedDevice.DeviceAddress.ToString();
                                    if (content is null)
                                    {
                                        content = "";
                                    }

                                    if (content != "")
                                    {
                                        if (!alllisteddevices.ContainsKey(content))
                                        {
                                            btdevices.Items.Add(content);
                                            alllisteddevices.Add(content, true);
                                        }

                                        if (!AllDevices.ContainsKey(content))
                                        {
                                            AllDevices.Add(content, ScannedDevice);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex27 = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex29 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Locks the scan button and the list while a scan runs, and clears and disables the
        /// pairing PIN box. Pair stays disabled until a new selection enables it again.
        /// </summary>
        private void disableall()
        {
            try
            {
                DoEnum.Enabled = false;
                btdevices.Enabled = false;
                pair.Enabled = false;
                PairingPin.Text = "";
                PairingPin.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex31 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Restores only scanning and the list. Pair and PairingPin come back only through
        /// btdevices_SelectedIndexChanged.
        /// </summary>
        private void enableall()
        {
            try
            {
                DoEnum.Enabled = true;
                btdevices.Enabled = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex33 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// The Enabled check skips the scan if the button is already disabled. EnumDevs is called
        /// synchronously between disableall and enableall, and enableall also runs if EnumDevs
        /// throws.
        /// </summary>
        private void Button2_Click(object sender, EventArgs e)
        {
            try
            {
                if (DoEnum.Enabled)
                {
                    disableall();
                    BTClass.EnumDevs();
                    enableall();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex34 = ex;
                enableall();
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Resets the shown device name and the selected device before a new selection is resolved.
        /// </summary>
        private void cleardeviceproperties()
        {
            try
            {
                devicename.Text = "";
                try
                {
                    SelectedDevice = null;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex36 = ex;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex38 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Looks up the chosen address in AllDevices and sets the buttons from the device's
        /// Authenticated flag: an authenticated device enables Connect directly, otherwise Pair and
        /// an empty PIN box are enabled. With no selection the index is -1, so the Items lookup
        /// throws, and the catch leaves the cleared state in place.
        /// </summary>
        private void btdevices_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                string selecteditem = "";
                cleardeviceproperties();
                // Any record data from an earlier selection is dropped.
                Userdata = new Dictionary<string, object>();
                selecteditem = btdevices.Items[btdevices.SelectedIndex].ToString();
                if (selecteditem is not null && selecteditem != "")
                {
                    if (AllDevices.ContainsKey(selecteditem))
                    {
                        SelectedDevice = AllDevices[selecteditem];
                    }

                    string dn = SelectedDevice.DeviceName;
                    if (dn is not null && dn != "")
                    {
                        devicename.Text = dn;
                    }

                    if (SelectedDevice.Authenticated)
                    {
                        pair.Enabled = false;
                        PairingPin.Text = "";
                        PairingPin.Enabled = false;
                        Connect.Enabled = true;
                    }
                    else
                    {
                        pair.Enabled = true;
                        PairingPin.Text = "";
                        PairingPin.Enabled = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex40 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Connect is disabled first so a second click cannot start another attempt. It is enabled
        /// again when the user name is missing, when the connection fails outside debug mode, or
        /// when an exception reaches the outer catch. It stays disabled after a record has been
        /// built.
        /// </summary>
        private void Connect_Click(object sender, EventArgs e)
        {
            Connect.Enabled = false;
            try
            {
                // Starts as the empty Guid. localclient.Connect receives it by ref, and the value
                // it holds after that call is stored under the service key.
                var vServiceID = new System.Guid();
                // The same salt string is used in both keys below: once in the password key, and
                // twice over as the record key.
                string salt = "<TOKEN_KEY>";
                string RealUser = username.Text.Trim();
                string RealDomain = domain.Text.Trim();
                string encpass = "";
                {
                    // The trimmed text is written back into the boxes, so the password and PIN
                    // read further down have no leading or trailing spaces.
                    var withBlock = pass1;
                    withBlock.Text = withBlock.Text.Trim();
                }

                {
                    var withBlock1 = pin1;
                    withBlock1.Text = withBlock1.Text.Trim();
                }

                if (RealUser != "")
                {
                    string btaddress = "";
                    try
                    {
                        // The list text is the device address, so this reads the address of the
                        // current selection. With no selection the lookup throws and the address
                        // stays empty.
                        btaddress = btdevices.Items[btdevices.SelectedIndex].ToString();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex42 = ex;
                        btaddress = "";
                        ProjectData.ClearProjectError();
                    }

                    if (btaddress is null)
                    {
                        btaddress = "";
                    }

                    if (debug)
                    {
                        btaddress = "001122334455";
                    }

                    if (btaddress != "")
                    {
                        // A domain of . or an empty domain means the local machine, so the machine
                        // name is used instead and is stored under the domain key.
                        if (RealDomain == "." || string.IsNullOrEmpty(RealDomain))
                        {
                            RealDomain = Environment.MachineName.Trim();
                        }

                        var localclient = BTClass;
                        string argbtAddress1 = btaddress;
                        var argclient = null as BluetoothClient;
                        // Connect returns false when the link cannot be made. Outside debug mode
                        // that shows a message and enables Connect again. In debug mode the record
                        // is built anyway.
                        if (!localclient.Connect(argbtAddress1, ref vServiceID, ref argclient) && !debug)
                        {
                            vServiceID = new System.Guid();
                            Connect.Enabled = true;
                            Interaction.MsgBox("Is Bluetooth on your Mobile enabled?", MsgBoxStyle.Critical, "Problem");
                        }
                        else
                        {
                            string action = "0";
                            Userdata = new Dictionary<string, object>();
                            Userdata.Add("user", RealUser);
                            if (RealDomain != "")
                            {
                                Userdata.Add("domain", RealDomain);
                            }

                            Userdata.Add("deviceaddress", btaddress.Trim());
                            if (devicename.Text.Trim() != "")
                            {
                                Userdata.Add("devicename", devicename.Text.Trim());
                            }

                            try
                            {
                                // Json.NET writes the Guid into the JSON as its string form.
                                Userdata.Add("service", vServiceID);
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex44 = ex;
                                ProjectData.ClearProjectError();
                            }

                            // Only the untrimmed check is done here. The stored value is trimmed.
                            if (PairingPin.Text != "")
                            {
                                Userdata.Add("pairingpin", PairingPin.Text.Trim());
                            }

                            try
                            {
                                // An empty PIN becomes 0000, so the password is still encrypted
                                // when no PIN was typed. The key is the PIN, then the lowercased
                                // address, then the salt; for PIN 1234 it starts with 1234
                                // followed by the address in lower case.
                                string pin = pin1.Text;
                                if (pin is null)
                                    pin = "0000";
                                if (pin == "")
                                    pin = "0000";
                                // Without a password the record gets no encpass entry.
                                if (pin != "" & pass1.Text != "")
                                {
                                    encpass = PlainHelper.AES_Encrypt(pass1.Text, pin + btaddress.Trim().ToLower() + salt, false);
                                    if (encpass is not null && encpass != "")
                                    {
                                        Userdata.Add("encpass", encpass);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex46 = ex;
                                ProjectData.ClearProjectError();
                            }

                            // Only index 1 or 2 is stored as chosen. Every other index, including
                            // -1 when nothing is selected, is stored as 0.
                            action = "0";
                            string actionselected = Conversions.ToString(ActionBox.SelectedIndex);
                            if (actionselected == "1" | actionselected == "2")
                            {
                                action = actionselected;
                            }

                            Userdata.Add("action", action);
                            string strToken = "";
                            string strAuth1 = "";
                            Information.Err().Clear();
                            // The whole dictionary becomes one JSON object, holding user, domain,
                            // device address, optional device name, service, optional pairing PIN,
                            // optional encpass and action.
                            strAuth1 = JsonConvert.SerializeObject(Userdata);
                            if (strAuth1 != null)
                            {
                                if (strAuth1 != "")
                                {
                                    string VikEncAuth = "";
                                    // The record is encrypted with the salt written twice as the
                                    // key, so unlike encpass its key does not depend on the PIN or
                                    // the address.
                                    VikEncAuth = PlainHelper.AES_Encrypt(strAuth1, salt + salt, false);
                                    if (VikEncAuth is not null)
                                    {
                                        if (VikEncAuth != "")
                                        {
                                            // store username as displayname and domain
                                            strToken = RealUser;
                                            // Builds the file name as the user alone or as
                                            // user@domain. For example, user1 with domain PC1
                                            // gives user1@PC1.
                                            if (RealDomain == null)
                                                RealDomain = "";
                                            if (RealDomain.Trim() == ".")
                                                RealDomain = "";
                                            if (RealDomain.Trim() != "")
                                            {
                                                strToken = strToken + "@" + RealDomain;
                                            }

                                            // Exceptions from writing the file reach the outer
                                            // catch, which shows the error and enables Connect
                                            // again.
                                            SaveToken(VikEncAuth, strToken);
                                        }
                                        else
                                        {
                                            Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                                        }
                                    }
                                    else
                                    {
                                        Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                                    }
                                }
                                else
                                {
                                    Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                                }
                            }
                            else
                            {
                                Interaction.MsgBox("Nothing to store", MsgBoxStyle.Critical, "Problem");
                            }

                            Connect.Enabled = false;
                        }
                    }
                    else
                    {
                        Interaction.MsgBox("BT Address not set", MsgBoxStyle.Critical, "Problem");
                    }
                }
                else
                {
                    Interaction.MsgBox("Username not set", MsgBoxStyle.Critical, "Problem");
                    Connect.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex48 = ex;
                Connect.Enabled = true;
                Interaction.MsgBox("Error: " + ex48.Message, MsgBoxStyle.Critical, "Problem");
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Pairs the selected address with the typed PIN. Success enables Connect, while failure or
        /// an exception enables Pair and the PIN box again for another try. With no selection the
        /// Items lookup throws, and the failure path runs.
        /// </summary>
        private void pair_Click(object sender, EventArgs e)
        {
            try
            {
                pair.Enabled = false;
                PairingPin.Enabled = false;
                string PIN = PairingPin.Text;
                if (BTClass.PairDevice(btdevices.Items[btdevices.SelectedIndex].ToString(), PIN))
                {
                    Connect.Enabled = true;
                }
                else
                {
                    Connect.Enabled = false;
                    pair.Enabled = true;
                    PairingPin.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex50 = ex;
                Connect.Enabled = false;
                pair.Enabled = true;
                PairingPin.Enabled = true;
                ProjectData.ClearProjectError();
            }
        }

        private void PairingPin_TextChanged(object sender, EventArgs e)
        {
        }

        // the folder the provider reads: <data folder>\ZenraRen\<user@domain>.b64
        private void SaveToken(string encryptedToken, string name)
        {
            // Writes only when the data folder is non-blank and contains a backslash. The ZenraRen
            // subfolder is created when it is missing, and an existing file with the same name is
            // overwritten.
            string folder = MiteTiaDataFolder;
            if (folder is not null && folder.Trim() != "" && folder.Contains("\\"))
            {
                // The backslash is added only when it is missing, so C:\Data and C:\Data\ both
                // lead to C:\Data\ZenraRen\.
                if (!folder.EndsWith("\\"))
                    folder = folder + "\\";
                folder = folder + "ZenraRen\\";
                if (!System.IO.Directory.Exists(folder))
                    System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(folder + name + ".b64", encryptedToken);
            }
            else
            {
                Interaction.MsgBox("Data folder not set", MsgBoxStyle.Critical, "Problem");
            }
        }
    }
}
