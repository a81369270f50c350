/*
 * Manages encrypted per-card credential files in a data folder, where each file holds the users
 * bound to one card serial. On load it builds the folder path, translates control captions and
 * lists every *.b64 file by name. Choosing a file decrypts it with a key made from that name,
 * deserializes a JSON dictionary of StickUser entries into userlist and lists its keys. Choosing a
 * user fills the edit fields. Update and delete handlers change userlist, then StoreToken2File
 * re-encrypts the whole dictionary, rewrites the file, sets its permissions and mirrors it to a
 * remote folder read from the registry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using stickcredentials;
using translatorlibrary;
using Newtonsoft.Json;
using System.Linq;
using System.Diagnostics;

namespace DortaLia
{
    internal partial class NFCAdmin : System.Windows.Forms.Form
    {
        /// <summary>
        /// Folder that holds the token files. Once built on load it ends with a backslash, so the
        /// handlers can append a serial and ".b64" directly; it stays "" when no data folder is
        /// configured.
        /// </summary>
        private string TokenPath = "";
        /// <summary>
        /// Files found by the last EnumTokens scan; it is emptied after a token file is deleted.
        /// </summary>
        private FileInfo[] Tokens = new FileInfo[0];
        /// <summary>
        /// Suffix appended to every key passed to AES_Encrypt and AES_Decrypt, so the same value
        /// must be used for both reading and writing a token file.
        /// </summary>
        private string paddingstring = stickcredentials.paddingstring;
        /// <summary>
        /// Decrypted contents of the token currently selected in tokenlist, keyed by the strings
        /// shown in userlistbox; every edit handler works on this dictionary and writes all of it
        /// back.
        /// </summary>
        private Dictionary<string, StickUser> userlist = new Dictionary<string, StickUser>();
        /// <summary>
        /// User entry last loaded or edited; ActionBox_SelectedIndexChanged and update_token both
        /// write into it.
        /// </summary>
        private StickUser currentuser = default(StickUser);
        private translator trans = null;
        /// <summary>
        /// Index to reselect in tokenlist after the list is rebuilt; it starts at 0 so the first
        /// token is selected on load.
        /// </summary>
        private int LastSelectedToken = 0;

        public NFCAdmin()
        {
            // Load is subscribed before InitializeComponent, so NFCAdmin_Load runs only after the
            // designer has created the controls it touches.
            Load += NFCAdmin_Load;
            InitializeComponent();
        }

        /// <summary>
        /// Replaces InputString in place with its translation. Null or whitespace-only input is
        /// left unchanged, and any failure to create the translator or to translate is ignored, so
        /// the caller keeps the original text.
        /// </summary>
        private void translate(ref string InputString)
        {
            if (InputString is not null && !string.Equals(InputString.Trim(), "", StringComparison.Ordinal))
            {
                try
                {
                    // The translator is created lazily on first use, so this helper also works
                    // before NFCAdmin_Load has set trans.
                    if (trans is null)
                    {
                        trans = new translator();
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
        /// Walks the control tree depth-first, translating each non-empty Text and then recursing
        /// into child controls. An exception on one control is logged and does not stop the walk of
        /// its siblings.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text) && control.Text is not null && !string.Equals(control.Text, "", StringComparison.Ordinal))
                {
                    string temp = control.Text;
                    translate(ref temp);
                    control.Text = temp;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            // Check the nested controls 
            foreach (Control ctrl in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(ctrl);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// The steps below run in their own try blocks, so a failure in one (Bluetooth check,
        /// translation, clearing, path setup) does not skip the later ones, except that the path
        /// setup, action list and token listing share the outer block.
        /// </summary>
        private void NFCAdmin_Load(object sender, EventArgs e)
        {
            try
            {
                // The Bluetooth checkboxes are usable only when the provider reports Bluetooth in
                // use; when it does not, both stay disabled, and update_token then saves them as
                // "0" unless they were already ticked.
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
                Debug.WriteLine(ex.Message);
            }

            try
            {
                trans = new translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            try
            {
                ClearAll();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
            try
            {
                // Builds the token folder from the configured data folder, e.g. "D:\Data" becomes
                // "D:\Data\CodeBSerialCredentials\". The folder is created if missing. When no
                // data folder is configured, TokenPath stays "" and no tokens are listed.
                TokenPath = PlainHelper.MiteTiaDataFolder;
                if (TokenPath is null)
                    TokenPath = "";
                if (!string.Equals(TokenPath, "", StringComparison.Ordinal))
                {
                    if (!string.Equals(TokenPath, "", StringComparison.Ordinal) && !TokenPath.EndsWith(@"\")) // we have a returnstring
                    {
                        TokenPath = TokenPath + @"\";
                    }

                    TokenPath = TokenPath + @"CodeBSerialCredentials";
                    if (!Directory.Exists(TokenPath))
                    {
                        Directory.CreateDirectory(TokenPath);
                    }

                    // The trailing backslash is added here as well as before the folder name,
                    // because the handlers build file paths by plain concatenation.
                    if (!string.Equals(TokenPath, "", StringComparison.Ordinal) && !TokenPath.EndsWith(@"\")) // we have a returnstring
                    {
                        TokenPath = TokenPath + @"\";
                    }
                }

                try
                {
                    string temp = "";
                    temp = "Nothing";

                    trans.Translate(ref temp);
                    // Item order is significant: the selected index is stored as the user's
                    // Action, so index 0 is "0" for nothing, 1 is "1" for disconnect and 2 is "2"
                    // for logoff. Only the captions are translated.
                    ActionBox.Items.Add(temp);
                    temp = "Disconnect Session";
                    trans.Translate(ref temp);
                    ActionBox.Items.Add(temp);
                    temp = "Logoff Session";
                    trans.Translate(ref temp);
                    ActionBox.Items.Add(temp);
                    ActionBox.SelectedIndex = 0;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }

                if (!string.Equals(TokenPath, "", StringComparison.Ordinal))
                    EnumTokens();
                try
                {
                    // Selecting index 0 raises tokenlist_SelectedIndexChanged and loads the first
                    // token. With no tokens listed this throws, and the exception is only logged.
                    tokenlist.SelectedIndex = LastSelectedToken;
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Resets the form to a state with no token selected: the token list is emptied, all three
        /// action buttons are disabled and the user fields are cleared.
        /// </summary>
        private void ClearAll()
        {
            try
            {
                tokenlist.Items.Clear();
                deleteuser.Enabled = false;
                deletetoken.Enabled = false;
                updatetoken.Enabled = false;
                ClearUserData();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }



        /// <summary>
        /// Clears the user fields but keeps the lists. cardserial and uname are cleared before
        /// ActionBox is reset, so uname_TextChanged has already disabled updatetoken.
        /// ActionBox_SelectedIndexChanged therefore does not save anything when the index is set to
        /// 0.
        /// </summary>
        private void ClearUserData()
        {
            try
            {
                deleteuser.Enabled = false;

                cardserial.Text = "";
                uname.Text = "";
                domain.Text = "";
                spin1.Text = "";
                spin2.Text = "";
                spass1.Text = "";
                spass2.Text = "";
                ActionBox.SelectedIndex = 0;

                updatetoken.Enabled = false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds tokenlist from the *.b64 files in TokenPath. ClearAll runs first, so a missing
        /// folder or an empty scan leaves an empty list.
        /// </summary>
        private void EnumTokens()
        {
            try
            {
                ClearAll();
                if (!string.Equals(TokenPath, "", StringComparison.Ordinal) && Directory.Exists(TokenPath))
                {
                    var dir = new DirectoryInfo(TokenPath);
                    Tokens = dir.GetFiles("*.b64");
                    if (Tokens is not null && Tokens.Count() > 0)
                    {
                        foreach (var item in Tokens)
                        {
                            string temp = item.Name;
                            string ext = item.Extension;
                            // Strips the extension to get the card serial shown in the list, e.g.
                            // "04A1B2.b64" has length 10 and extension ".b64" has length 4, so
                            // Left keeps the first 6 characters, "04A1B2".
                            temp = Strings.Left(temp, Strings.Len(temp) - Strings.Len(ext));
                            tokenlist.Items.Add(temp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Deletes the file of the selected token and refreshes the list. With nothing selected,
        /// Items[-1] throws and the exception is only logged. deleteuser_Click also calls this when
        /// the last user of a token is removed.
        /// </summary>
        private void deletetoken_Click(object sender, EventArgs e)
        {
            try
            {
                deletetoken.Enabled = false;
                deleteuser.Enabled = false;
                string tempstr = Conversions.ToString(tokenlist.Items[tokenlist.SelectedIndex]);

                if (tempstr is not null && !string.Equals(tempstr, "", StringComparison.Ordinal))
                {
                    // Remembered before the list is rebuilt so the selection can move to a
                    // neighbouring entry afterwards.
                    LastSelectedToken = tokenlist.SelectedIndex;
                    if (!TokenPath.EndsWith(@"\")) // we have a returnstring
                    {
                        TokenPath = TokenPath + @"\";
                    }

                    if (File.Exists(TokenPath + tempstr + ".b64"))
                    {
                        File.Delete(TokenPath + tempstr + ".b64");
                        try
                        {
                            // The in-memory state of the deleted token is dropped, so no later
                            // store can write its users back to disk.
                            Array.Resize(ref Tokens, 0);
                            userlist = new Dictionary<string, StickUser>();
                            currentuser = default(StickUser);
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }

                        ClearAll();
                        if (!string.Equals(TokenPath, "", StringComparison.Ordinal))
                            EnumTokens();

                        try
                        {
                            // Moves the selection one entry up, e.g. deleting index 3 reselects 2.
                            // Deleting index 0 keeps 0, which selects the entry that moved into
                            // first place. When the list is now empty, setting the index throws
                            // and the exception is only logged.
                            if (LastSelectedToken > 0)
                            {
                                LastSelectedToken -= 1;
                            }

                            tokenlist.SelectedIndex = LastSelectedToken;
                        }
                        catch (Exception ex)
                        {
                            Debug.WriteLine(ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Reloads userlist from the selected token file. Lists and fields are cleared first, so a
        /// file that is missing, empty or decrypts to "" leaves no users shown, with only
        /// deletetoken enabled when the file exists.
        /// </summary>
        private void tokenlist_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                userlistbox.Items.Clear();
                ClearUserData();
                deleteuser.Enabled = false;
                deletetoken.Enabled = false;
                updatetoken.Enabled = false;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }

            try
            {
                string tempstr = Conversions.ToString(tokenlist.Items[tokenlist.SelectedIndex]);

                if (tempstr is not null && !string.Equals(tempstr, "", StringComparison.Ordinal))
                {
                    if (!TokenPath.EndsWith(@"\")) // we have a returnstring
                    {
                        TokenPath = TokenPath + @"\";
                    }

                    if (File.Exists(TokenPath + tempstr + ".b64"))
                    {
                        deletetoken.Enabled = true;
                        string data = File.ReadAllText(TokenPath + tempstr + ".b64");
                        if (data is not null && !string.Equals(data, "", StringComparison.Ordinal))
                        {
                            string decdata = "";
                            // The decryption key is the upper-cased, trimmed serial plus
                            // paddingstring. StoreToken2File and update_token encrypt with the
                            // same key, so a file renamed to another serial cannot be read here.
                            decdata = PlainHelper.AES_Decrypt(data, tempstr.ToUpper().Trim() + paddingstring, false);
                            if (decdata is not null && !string.Equals(decdata, "", StringComparison.Ordinal))
                            {
                                // ReadOnly is lifted only while the serial is written and is
                                // restored straight after.
                                cardserial.ReadOnly = false;
                                cardserial.Text = tempstr;
                                cardserial.ReadOnly = true;
                                // This replaces userlist with the selected token's users, so edits
                                // are made against this token until another one is selected.
                                userlist = JsonConvert.DeserializeObject<Dictionary<string, StickUser>>(decdata);
                                if (userlist is not null && userlist.Count > 0)
                                {
                                    foreach (var kv in userlist)
                                    {
                                        userlistbox.Items.Add(kv.Key);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        deletetoken.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Removes the selected user from the current token. If users remain, the file is rewritten
        /// and the list rebuilt. If none remain, the whole token file is deleted through
        /// deletetoken_Click, because no file is written for a token without users.
        /// </summary>
        private void deleteuser_Click(object sender, EventArgs e)
        {
            try
            {
                deleteuser.Enabled = false;
                int ai = tokenlist.SelectedIndex;
                int bi = userlistbox.SelectedIndex;
                string auname = Conversions.ToString(userlistbox.Items[bi]);
                string btoken = Conversions.ToString(tokenlist.Items[ai]);
                // Both the user key and the token serial must be non-empty. A missing selection
                // throws on the Items lookup above and is only logged.
                if (auname is not null & btoken is not null && !string.Equals(auname, "", StringComparison.Ordinal) & !string.Equals(btoken, "", StringComparison.Ordinal))
                {

                    if (userlist.ContainsKey(auname))
                    {
                        userlist.Remove(auname);
                        ClearUserData();
                        if (userlist.Count > 0)
                        {
                            StoreToken2File(btoken);
                            userlistbox.Items.Clear();
                            if (userlist is not null && userlist.Count > 0)
                            {
                                foreach (var kv in userlist)
                                {
                                    userlistbox.Items.Add(kv.Key);
                                }
                            }

                            // After Items.Clear the selection is -1, so this normally takes the
                            // else branch. Selecting index 0 raises
                            // userlistbox_SelectedIndexChanged, which loads the first remaining
                            // user.
                            if (userlistbox.SelectedIndex > 0)
                            {
                                userlistbox.SelectedIndex = userlistbox.SelectedIndex - 1;
                            }
                            else
                            {
                                userlistbox.SelectedIndex = 0;
                            }
                        }
                        else
                        {
                            deletetoken_Click(sender, e);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Serializes all of userlist to JSON, encrypts it with the serial plus paddingstring, and
        /// replaces the file named after the serial. Permissions are then set and the file is
        /// mirrored remotely. When encryption returns null or "", the existing file is left
        /// untouched.
        /// </summary>
        private void StoreToken2File(string serialselected)
        {
            try
            {
                if (serialselected is not null && !string.Equals(serialselected, "", StringComparison.Ordinal))
                {
                    if (!TokenPath.EndsWith(@"\")) // we have a returnstring
                    {
                        TokenPath = TokenPath + @"\";
                    }

                    string sFullPath = TokenPath + serialselected + ".b64";
                    string jsontext = "";
                    jsontext = JsonConvert.SerializeObject(userlist);

                    if (jsontext is not null && !string.Equals(jsontext, "", StringComparison.Ordinal))
                    {
                        string encdata = "";
                        encdata = PlainHelper.AES_Encrypt(jsontext, serialselected.ToUpper().Trim() + paddingstring, false);
                        if (encdata is not null && !string.Equals(encdata, "", StringComparison.Ordinal))
                        {
                            // The old file is deleted before writing. A write that fails after the
                            // delete leaves no file, and the exception is only logged.
                            if (File.Exists(sFullPath))
                            {
                                File.Delete(sFullPath);
                            }

                            if (!File.Exists(sFullPath))
                            {
                                File.WriteAllText(sFullPath, encdata);
                            }

                            if (File.Exists(sFullPath))
                            {
                                HardenFile(sFullPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Here TokenPath is the full file path passed in, and it hides the folder field of the
        /// same name. Only a path containing a backslash to an existing file is processed.
        /// </summary>
        private void HardenFile(string TokenPath)
        {
            if (TokenPath is not null && TokenPath.Contains(@"\") && File.Exists(TokenPath))
            {
                try
                {
                    provider.HardenFile(TokenPath);
                    if (userlist is not null && userlist.Count > 0)
                    {
                        foreach (var kv in userlist)
                        {
                            // Each user stored in the token is given access to the file by
                            // username and domain, so the file's permissions follow the current
                            // contents of userlist.
                            provider.AddUserPermission(TokenPath, kv.Value.Username, kv.Value.Domainname);
                        }
                    }

                    // The remote copy is made only after permissions are set. Any failure in this
                    // chain is logged, and the local file stays as written.
                    CopyFile2Remote(TokenPath);
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Mirrors a token file into a CodeBSerialCredentials subfolder of the remote folder named
        /// in the registry. The remote folder must contain a backslash and already exist, while the
        /// subfolder is created on demand. A missing registry value ends the method without
        /// copying.
        /// </summary>
        private void CopyFile2Remote(string Tokenpath)
        {
            try
            {
                string remote = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\RemoteDataFolder", true, false);
                if (remote is null) remote = "";
                if (remote.Contains(@"\") && Directory.Exists(remote))
                {
                    // Both branches produce a path ending in "CodeBSerialCredentials\", e.g.
                    // "\\srv\share" and "\\srv\share\" both become
                    // "\\srv\share\CodeBSerialCredentials\".
                    if (!remote.Trim().EndsWith(@"\")) // we have a returnstring
                        remote = remote.Trim() + @"\CodeBSerialCredentials\";
                    else
                        remote = remote + @"CodeBSerialCredentials\";
                    try
                    {
                        if (!Directory.Exists(remote))
                            Directory.CreateDirectory(remote);
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    if (Directory.Exists(remote))
                    {
                        if (!remote.Trim().EndsWith(@"\")) // we have a returnstring
                            remote = remote.Trim() + @"\";
                        var fileToCopy = new FileInfo(Tokenpath);
                        string strfilename = fileToCopy.Name;
                        string file2copy = remote + strfilename;
                        // A remote file that does not exist is copied. An existing one is
                        // overwritten only when its last write time is earlier than the local
                        // file's, so a remote copy with the same or a later time is kept.
                        if (!File.Exists(file2copy))
                        {
                            File.Copy(Tokenpath, file2copy, true);
                        }
                        else
                        {
                            var fileInfo1 = new FileInfo(file2copy);
                            if (fileInfo1.Exists && fileToCopy.Exists && DateTime.Compare(fileInfo1.LastWriteTime, fileToCopy.LastWriteTime) < 0)
                            {
                                File.Copy(Tokenpath, file2copy, true);
                                try
                                {
                                    FileAclHelper.AddReadWriteForDomainComputers(file2copy);
                                }
                                catch (Exception ex)
                                {
                                    Debug.WriteLine(ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Saves the edit fields into the entry Userselected of userlist and rewrites the token
        /// file for serialselected. The entry may be re-keyed from the entered domain and username.
        /// The stored Token is replaced only when both passwords and both PINs are filled in and
        /// match.
        /// </summary>
        private void update_token(string serialselected, string Userselected)
        {

            try
            {
                string pin1 = spass1.Text.Trim();
                string pin2 = spass2.Text.Trim();
                string pinc1 = spin1.Text.Trim();
                string pinc2 = spin2.Text.Trim();
                string keyid = "";
                string tempstr = "";
                bool upd = false;
                if (pin1 is null)
                    pin1 = "";
                if (pin2 is null)
                    pin2 = "";
                if (pinc1 is null)
                    pinc1 = "";
                if (pinc2 is null)
                    pinc2 = "";
                // upd is false only when the password boxes are non-empty and equal and the PIN
                // boxes are non-empty and equal. In every other case, including all four empty,
                // the existing Token is kept.
                if (!string.Equals(pin1, "", StringComparison.Ordinal) & string.Equals(pin1, pin2, StringComparison.Ordinal)
                     & !string.Equals(pinc1, "", StringComparison.Ordinal) & string.Equals(pinc1, pinc2, StringComparison.Ordinal))
                {
                    upd = false;
                }
                else
                {
                    upd = true;
                }

                if (userlist.ContainsKey(Userselected))
                {
                    currentuser = userlist[Userselected];
                    currentuser.Username = uname.Text.Trim();
                    currentuser.Domainname = domain.Text.Trim();

                    if (!upd)
                    {
                        // The password, with paddingstring appended, is encrypted under a key made
                        // of the serial, the PIN and paddingstring. For serial "04A1B2" and PIN
                        // "1234" the key is "04A1B21234" followed by paddingstring, so the Token
                        // can only be decrypted with the same serial and PIN.
                        currentuser.Token = PlainHelper.AES_Encrypt(pin1 + paddingstring, serialselected.ToUpper().Trim() + pinc1.Trim() + paddingstring, false);
                    }

                    string tempaction = Conversions.ToString(ActionBox.SelectedIndex);
                    // Only the indices 1 and 2 are stored as they are; index 0, or -1 when nothing
                    // is selected, is stored as "0".
                    if (string.Equals(tempaction, "1", StringComparison.Ordinal) || string.Equals(tempaction, "2", StringComparison.Ordinal))
                    {
                        currentuser.Action = tempaction;
                    }
                    else
                    {
                        currentuser.Action = "0";
                    }

                    if (usebt.Checked == true)
                        currentuser.BluetoothFactor = "1";
                    else
                        currentuser.BluetoothFactor = "0";
                    if (bttrigger.Checked == true)
                        currentuser.BluetoothTrigger = "1";
                    else
                        currentuser.BluetoothTrigger = "0";
                    currentuser.Comment = comment.Text;
                    // An empty domain is stored as ".", so entries without a domain all use the
                    // key prefix ".\".
                    if (string.Equals(currentuser.Domainname.ToLower().Trim(), "", StringComparison.Ordinal))
                    {
                        currentuser.Domainname = ".";
                    }

                    // The dictionary key is the lower-cased domain and username, e.g. domain
                    // "Corp" and user "Alice" give "corp\alice". Because the domain is never empty
                    // at this point, the key always contains a backslash.
                    keyid = currentuser.Domainname.ToLower().Trim() + @"\" + currentuser.Username.ToLower().Trim();
                    if (keyid is null)
                        keyid = "";
                    if (!string.Equals(keyid.Trim(), "", StringComparison.Ordinal))
                    {
                        // The old key is removed first, so renaming a user does not leave the
                        // previous entry behind. An existing entry under the new key is then
                        // replaced by the edited one, so two entries with the same key are merged
                        // into one.
                        userlist.Remove(Userselected);

                        if (userlist.ContainsKey(keyid))
                        {
                            userlist.Remove(keyid);
                        }

                        if (!userlist.ContainsKey(keyid))
                        {
                            userlist.Add(keyid, currentuser);
                            tempstr = JsonConvert.SerializeObject(userlist);
                            if (tempstr is not null && !string.Equals(tempstr, "", StringComparison.Ordinal))
                            {
                                string encdata = "";
                                encdata = PlainHelper.AES_Encrypt(tempstr, serialselected.ToUpper().Trim() + paddingstring, false);
                                if (encdata is not null && !string.Equals(encdata, "", StringComparison.Ordinal))
                                {
                                    // StoreToken2File serializes and encrypts userlist again with
                                    // the upper-cased, trimmed serial, which is also the file name
                                    // it writes.
                                    StoreToken2File(serialselected.ToUpper().Trim());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Saves the selected user of the selected token. The serial comes from the cardserial box,
        /// which holds the token's list text. With no user selected, Items[-1] throws and nothing
        /// is saved.
        /// </summary>
        private void updatetoken_Click(object sender, EventArgs e)
        {
            try
            {
                int ai = tokenlist.SelectedIndex;
                int bi = userlistbox.SelectedIndex;
                string auname = Conversions.ToString(userlistbox.Items[bi]);
                string atoken = Conversions.ToString(tokenlist.Items[ai]);
                update_token(cardserial.Text, auname);
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Loads the selected user into the edit fields after ClearUserData. Fields are filled only
        /// when the entry has a non-empty Username. Null or empty Bluetooth flags and Action are
        /// normalised to "0" in currentuser.
        /// </summary>
        private void userlistbox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                deleteuser.Enabled = false;
                ClearUserData();
                string tempstr = Conversions.ToString(userlistbox.Items[userlistbox.SelectedIndex]);

                if (tempstr is not null && !string.Equals(tempstr, "", StringComparison.Ordinal))
                {
                    if (userlist.ContainsKey(tempstr))
                    {
                        currentuser = userlist[tempstr];
                        if (currentuser.Username is not null)
                        {
                            deleteuser.Enabled = true;

                            if (!string.Equals(currentuser.Username, "", StringComparison.Ordinal))
                            {
                                // Setting uname.Text below raises uname_TextChanged, which enables
                                // updatetoken because the username is non-empty. This happens
                                // before ActionBox is set further down.
                                cardserial.ReadOnly = false;
                                cardserial.Text = Conversions.ToString(tokenlist.Items[tokenlist.SelectedIndex]);
                                cardserial.ReadOnly = true;
                                if (currentuser.Username is null)
                                {
                                    currentuser.Username = "";
                                }

                                if (!string.Equals(currentuser.Username, "", StringComparison.Ordinal))
                                {
                                    uname.Text = currentuser.Username;
                                }
                                else
                                {
                                    uname.Text = "";
                                }

                                if (currentuser.Domainname is null)
                                {
                                    currentuser.Domainname = "";
                                }

                                if (!string.Equals(currentuser.Domainname, "", StringComparison.Ordinal))
                                {
                                    domain.Text = currentuser.Domainname;
                                }
                                else
                                {
                                    domain.Text = "";
                                }

                                if (currentuser.BluetoothFactor is null)
                                {
                                    currentuser.BluetoothFactor = "0";
                                }

                                if (string.Equals(currentuser.BluetoothFactor, "", StringComparison.Ordinal))
                                {
                                    currentuser.BluetoothFactor = "0";
                                }

                                if (currentuser.BluetoothTrigger is null)
                                {
                                    currentuser.BluetoothTrigger = "0";
                                }

                                if (string.Equals(currentuser.BluetoothTrigger, "", StringComparison.Ordinal))
                                {
                                    currentuser.BluetoothTrigger = "0";
                                }

                                if (string.Equals(currentuser.BluetoothFactor, "1", StringComparison.Ordinal))
                                    usebt.Checked = true;
                                else
                                    usebt.Checked = false;
                                if (string.Equals(currentuser.BluetoothTrigger, "1", StringComparison.Ordinal))
                                    bttrigger.Checked = true;
                                else
                                    bttrigger.Checked = false;

                                if (currentuser.Action is null)
                                {
                                    currentuser.Action = "0";
                                }

                                if (string.Equals(currentuser.Action, "", StringComparison.Ordinal))
                                {
                                    currentuser.Action = "0";
                                }

                                comment.Text = currentuser.Comment ?? "";
                                // Setting index 1 or 2 raises ActionBox_SelectedIndexChanged.
                                // uname and cardserial are already filled and updatetoken is
                                // enabled at that point, so this calls updatetoken_Click with the
                                // values shown in the fields.
                                if (string.Equals(currentuser.Action, "1", StringComparison.Ordinal) | string.Equals(currentuser.Action, "2", StringComparison.Ordinal))
                                {
                                    switch (currentuser.Action ?? "")
                                    {
                                        case "1":
                                            {
                                                ActionBox.SelectedIndex = 1;
                                                break;
                                            }
                                        case "2":
                                            {
                                                ActionBox.SelectedIndex = 2;
                                                break;
                                            }
                                    }
                                }
                                else
                                {
                                    currentuser.Action = "0";
                                    ActionBox.SelectedIndex = 0;
                                }

                                if (currentuser.Comment is not null)
                                    if (!string.Equals(currentuser.Comment, "", StringComparison.Ordinal))
                                    {
                                        comment.Text = currentuser.Comment;
                                    }
                                    else
                                    {
                                        comment.Text = "";
                                    }
                                else
                                    comment.Text = "";

                            }
                        }
                        else
                        {
                            deleteuser.Enabled = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Enables updatetoken whenever the username box is non-empty; the PIN and password boxes
        /// do not affect it. Writing the trimmed text back raises TextChanged again, but the second
        /// call finds the text already trimmed, so it does not loop.
        /// </summary>
        private void CheckUpdateToken()
        {
            try
            {
                if (!string.Equals(spin1.Text, spin1.Text.Trim(), StringComparison.Ordinal))
                {
                    spin1.Text = spin1.Text.Trim();
                }

                if (!string.Equals(spin2.Text, spin2.Text.Trim(), StringComparison.Ordinal))
                {
                    spin2.Text = spin2.Text.Trim();
                }

                if (!string.Equals(uname.Text.Trim(), "", StringComparison.Ordinal))
                {
                    updatetoken.Enabled = true;
                }
                else
                {
                    updatetoken.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Each TextChanged handler here only re-evaluates whether updatetoken can be used.
        /// </summary>
        private void spin1_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        private void spass1_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        private void spass2_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        private void spin2_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        private void uname_TextChanged(object sender, EventArgs e)
        {
            try
            {
                CheckUpdateToken();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Changing the action saves at once by calling updatetoken_Click, but only when
        /// updatetoken is enabled and both a serial and a username are shown. This keeps the resets
        /// in ClearUserData from writing anything.
        /// </summary>
        private void ActionBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (updatetoken.Enabled && !string.Equals(cardserial.Text.Trim(), "", StringComparison.Ordinal) && !string.Equals(uname.Text.Trim(), "", StringComparison.Ordinal))
                {
                    string ActionStr = "";
                    try
                    {
                        ActionStr = ActionBox.SelectedIndex.ToString();
                        // The new index is stored on currentuser as well. update_token reads
                        // ActionBox again and overwrites this value with "1", "2" or "0".
                        currentuser.Action = ActionStr;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine(ex.Message);
                    }

                    updatetoken_Click(sender, e);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }
    }
}
