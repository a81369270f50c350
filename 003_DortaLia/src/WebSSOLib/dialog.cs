/*
 * Edits a stored list of web domains, each holding login accounts, one-time-password settings and
 * allowed path rules. Data is loaded from a JSON file into MyData through the safe object, shown
 * in three sorted list boxes, changed in place by the control handlers, and written back through
 * SaveData_Click, which most edits call at once. Because the lists are sorted, selection handlers
 * look records up by their text and keep the real positions in SelectedDomainIndex,
 * SelectedUserIndex and SelectedPathRuleIndex, which later handlers index with. The flags
 * userlistlock, lockCheckboxes, SafePassword and FormLoading stop handlers from writing back while
 * the form fills its own controls, or defer a save. Most steps catch and discard their exceptions,
 * so a failure leaves the form in whatever state it had reached.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using DortaLia;

namespace WebSSOLib
{
    internal partial class dialog : global::System.Windows.Forms.Form
    {

        /// <summary>
        /// Treats a null path, or any path without a backslash, as unset. For an unset path it
        /// builds one in a fixed subfolder of the user's local application data folder, creating
        /// the subfolder first. For example, with local data at C:\Data the result is C:\Data, the
        /// subfolder, then \WebSSOStore.json. If the folder still does not exist after
        /// CreateDirectory, DataFilePath stays empty, and SaveData_Click then refuses to write.
        /// </summary>
        private void SetDefaultDatafilePath()
        {
            if (DataFilePath is null)
            {
                DataFilePath = "";
            }

            // A bare file name with no backslash is discarded here, so a file is only ever read or
            // written through a full path.
            if (!DataFilePath.Contains("\\"))
            {
                DataFilePath = "";
            }

            try
            {
                if ((DataFilePath.Trim() ?? "") == (""))
                {
                    string homedir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteTia");
                    if (!System.IO.Directory.Exists(homedir))
                    {
                        System.IO.Directory.CreateDirectory(homedir);
                    }

                    if (System.IO.Directory.Exists(homedir))
                    {
                        // Path.Combine does not add a trailing separator, and this check keeps the
                        // concatenation below correct either way.
                        if (!homedir.EndsWith(@"\"))
                        {
                            homedir = homedir + @"\";
                        }

                        homedir = homedir + @"WebSSOStore.json";
                        DataFilePath = homedir;
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch records the exception in the Visual Basic Err state and clears it
                // again straight away, so the exception is simply discarded. The same three-line
                // pattern recurs throughout the file.
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Hands the key to LicenseCheckerHTTP.StartWebPing on a thread-pool task and returns at
        /// once, so the call does not hold up the form's load. A null key becomes empty. Exceptions
        /// thrown inside the task are swallowed there, because the outer catch only covers
        /// scheduling the task, not running it.
        /// </summary>
        private void Start_WebPing(string licenseKey = "")
        {
            string InLicenseKey = licenseKey;
            try
            {
                if (InLicenseKey is null)
                {
                    InLicenseKey = "";
                }

                // The lambda captures InLicenseKey after the null check, so the task always
                // receives a non-null string.
                Task.Run(() =>
                {
                    try
                    {
                        LicenseCheckerHTTP.StartWebPing(InLicenseKey);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                });
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
                // do nothing silently.
            }
        }

        /// <summary>
        /// Runs once when the form loads. It disables every action that needs a selection, sets the
        /// code-refresh timer to 10,000 ms without starting it, resolves the data file path, loads
        /// and lists the data, and starts the background call. Each of the three steps has its own
        /// catch, so a failure in one does not skip the next. FormLoading is true throughout, which
        /// makes MySafe_NewCardSerial ignore card serials until loading ends.
        /// </summary>
        private void dialog_Load(object sender, EventArgs e)
        {
            FormLoading = true;
            deletedomain.Enabled = false;
            adduserbutton.Enabled = false;
            DeleteUser.Enabled = false;
            isDefaultUser.Enabled = false;
            userlabel.Clear();
            userotp.Clear();
            userpassword.Clear();
            DeleteUser.Enabled = false;
            // With a 30-second code period, a 10-second tick means a displayed code is replaced at
            // most about 10 seconds after it rolls over.
            Timer1.Interval = 10000;
            Timer1.Enabled = false;
            Button1.Enabled = false;
            try
            {
                SetDefaultDatafilePath();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                LoadMyData();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                Start_WebPing("websso");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            FormLoading = false;
        }

        /// <summary>
        /// Writes MyData through the safe object only when DataFilePath is non-empty, contains a
        /// backslash and at least one domain exists. With zero domains nothing is written, so the
        /// file keeps its previous contents. Most edit handlers call this directly, which makes it
        /// the autosave routine. The button is disabled during the write and re-enabled afterwards,
        /// even when the write throws.
        /// </summary>
        private void SaveData_Click(object sender, EventArgs e)
        {
            SaveData.Enabled = false;
            try
            {
                if ((DataFilePath ?? "") != ("") && DataFilePath.Contains(@"\") && MyData is not null && MyData.Count > 0)
                {
                    // DataSafe is set to the MyData list just before the call, so the save always
                    // uses what the form currently holds.
                    MySafe.DataSafe = MyData;
                    MySafe.SaveDataToFile(DataFilePath, true);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            SaveData.Enabled = true;
        }

        /// <summary>
        /// Optionally switches DataFilePath to NewDataFilePath, which is accepted only if it
        /// contains a backslash, then asks the safe object to load the file. On success MyData
        /// becomes the loaded DataSafe. On failure MyData is replaced by a single sample domain
        /// with two accounts, the first marked as default, and that sample exists only in memory
        /// until a save. In both cases FillDomainList rebuilds the visible list.
        /// </summary>
        private void LoadMyData(string NewDataFilePath = "")
        {
            try
            {
                // The default argument is an empty string without a backslash, so a plain
                // LoadMyData() keeps the path that SetDefaultDatafilePath chose.
                if (NewDataFilePath is not null && NewDataFilePath.Contains(@"\"))
                {
                    DataFilePath = NewDataFilePath;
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
                adduserbutton.Enabled = false;
                // Adding users stays disabled until a domain is selected; FillUserList and
                // FillPathList enable it again.
                if (MySafe.LoadDataFromFile(DataFilePath) == true)
                {
                    MyData = MySafe.DataSafe;
                }
                else
                {
                    // A failed load includes a missing file, so a first start shows the sample
                    // instead of an empty list.
                    MyData = new global::System.Collections.Generic.List<VaultDomain>();
                    try
                    {
                        var owdom = new VaultDomain();
                        owdom.AllowAutoSubmit = true;
                        owdom.AllowIframes = true;
                        owdom.DomainRule = @"www.saucedemo.com";
                        owdom.Notes = @"https://www.saucedemo.com/";
                        owdom.Accounts = new List<VaultAccount>();
                        var nentry = new VaultAccount();
                        nentry.IsDefault = true;
                        nentry.Username = @"standard_user";
                        nentry.Password = @"secret_sauce";
                        owdom.Accounts.Add(nentry);
                        nentry = new VaultAccount();
                        nentry.IsDefault = false;
                        nentry.Username = @"visual_user";
                        nentry.Password = @"secret_sauce";
                        owdom.Accounts.Add(nentry);
                        MyData.Add(owdom);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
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
                FillDomainList();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Resets all selection indexes and detail controls first, so no stale index survives into
        /// the new list, then adds each domain's DomainRule to domainlist. Because domainlist is
        /// sorted, an item's list position need not match its MyData position. With exactly one
        /// domain it selects it, which fires domainlist_SelectedIndexChanged and loads its users
        /// and paths. With several domains nothing is selected.
        /// </summary>
        private void FillDomainList()
        {
            try
            {
                deletedomain.Enabled = false;
                isDefaultUser.Enabled = false;
                SelectedDomainIndex = -1;
                SelectedUserIndex = -1;
                domainlist.Items.Clear();
                userlist.Items.Clear();
                domainnotesbox.Text = "";
                exacthost.Checked = false;
                DeleteUser.Enabled = false;
                adduserbutton.Enabled = false;
                userlabel.Clear();
                userotp.Clear();
                userpassword.Clear();
                DeleteUser.Enabled = false;
                digits.Enabled = false;
                Algo.Enabled = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (MyData is not null && MyData.Count > 0)
                {
                    {
                        var withBlock = MyData;
                        foreach (VaultDomain tdom in withBlock)
                        {
                            try
                            {
                                // ListBox rejects a null item, so a domain with a null DomainRule
                                // is skipped here without stopping the loop.
                                domainlist.Items.Add(tdom.DomainRule);
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex2 = ex;
                                ProjectData.ClearProjectError();
                            }
                        }

                        // Selecting index 0 is safe here because the list has exactly the one item
                        // just added.
                        if (MyData.Count == 1)
                        {
                            domainlist.SelectedIndex = 0;
                        }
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

        private void AddDomainData(string DomainName, bool UseExactName, string DomainNotes)
        {
            try
            {
                if (DomainName is null)
                {
                    DomainName = "";
                }

                if (DomainNotes is null)
                {
                    DomainNotes = "";
                }

                DomainName = DomainName.Trim();
                if ((DomainName ?? "") != ("") && DomainName is object)
                {
                    string path = "";
                    if (DomainName.Contains("//"))
                    {
                        // Only the segment between the first and second // is kept, so any scheme
                        // in front of it is discarded.
                        DomainName = Strings.Split(DomainName, "//")[1];
                    }

                    if (DomainName.Contains("/"))
                    {
                        string domain = Strings.Split(DomainName, "/")[0];
                        if (domain is null)
                        {
                            domain = "";
                        }

                        // For example.com/ the remainder is just /, which still becomes a Contains
                        // rule below.
                        if ((domain ?? "") != ("") && domain is object && DomainName.Length > domain.Length)
                        {
                            path = Strings.Right(DomainName, DomainName.Length - domain.Length);
                            DomainName = domain;
                            if (path.Contains("?"))
                            {
                                path = Strings.Split(path, "?")[0];
                            }
                        }
                    }

                    // Everything after the first colon, such as a port number, is removed from the
                    // host.
                    if (DomainName.Contains(":"))
                    {
                        DomainName = Strings.Split(DomainName, ":")[0];
                    }

                    {
                        var newdom = new VaultDomain();
                        // A path that is blank after trimming creates no rule, and the domain then
                        // has an empty AllowedPaths list.
                        if (path is object && (path.Trim() ?? "") != (""))
                        {
                            var TPath = new PathRule();
                            TPath.MatchType = "Contains";
                            TPath.Pattern = path;
                            newdom.AllowedPaths.Add(TPath);
                        }

                        newdom.DomainRule = DomainName.Trim();
                        newdom.Notes = DomainNotes.Trim();
                        // MatchMode is stored as the exact string ExactHost or Wildcard.
                        // findEntryIndex and exacthost_CheckedChanged use the same two spellings.
                        if (UseExactName)
                        {
                            newdom.MatchMode = "ExactHost";
                        }
                        else
                        {
                            newdom.MatchMode = "Wildcard";
                        }

                        {
                            // One specific lower-cased keyword triggers a preset. A settings value
                            // containing both braces is stored as LegacyFormSelector, auto-submit
                            // is switched on, a default account is added, and a program folder is
                            // looked up in the registry. Any other name skips all of this.
                            string InDomainName = DomainName.ToLower().Trim();
                            if ((InDomainName ?? "") == ("t2med"))
                            {
                                try
                                {
                                    // Reload rereads the settings store, so a value changed since
                                    // start-up is seen.
                                    My.MySettingsProperty.Settings.Reload();
                                    string t2medvalue = My.MySettingsProperty.Settings.t2med;
                                    if (t2medvalue is object && (t2medvalue.Trim() ?? "") != ("") & t2medvalue.Contains("{") & t2medvalue.Contains("}"))
                                    {
                                        newdom.LegacyFormSelector = t2medvalue;
                                        newdom.AllowAutoSubmit = true;
                                        try
                                        {
                                            var NewVaultAccount = new VaultAccount();
                                            NewVaultAccount.Username = @"t2user";
                                            NewVaultAccount.IsDefault = true;
                                            newdom.Accounts.Add(NewVaultAccount);
                                        }
                                        catch (Exception ex)
                                        {
                                            ProjectData.SetProjectError(ex);
                                            var ex2 = ex;
                                            ProjectData.ClearProjectError();
                                        }

                                        // The registry value is read with the second argument
                                        // false and, if that result is empty or has no backslash,
                                        // once more with true. Only a result that names an
                                        // existing folder is used.
                                        string PathToT2MedProgram = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\T2med\Client\InstallDir", false);
                                        if (PathToT2MedProgram is null)
                                        {
                                            PathToT2MedProgram = "";
                                        }

                                        if (!PathToT2MedProgram.Contains(@"\"))
                                        {
                                            PathToT2MedProgram = "";
                                        }

                                        if ((PathToT2MedProgram.Trim() ?? "") == (""))
                                        {
                                            PathToT2MedProgram = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\T2med\Client\InstallDir", true);
                                            if (PathToT2MedProgram is null)
                                            {
                                                PathToT2MedProgram = "";
                                            }

                                            if (!PathToT2MedProgram.Contains(@"\"))
                                            {
                                                PathToT2MedProgram = "";
                                            }
                                        }

                                        if (PathToT2MedProgram.Contains(@"\") && System.IO.Directory.Exists(PathToT2MedProgram))
                                        {
                                            if (!PathToT2MedProgram.EndsWith(@"\"))
                                            {
                                                PathToT2MedProgram = PathToT2MedProgram + @"\";
                                            }

                                            // ExeFile is set only when the composed executable
                                            // path exists. Otherwise Button1_Click falls back to
                                            // opening the host as a web address.
                                            PathToT2MedProgram = PathToT2MedProgram + @"T2medClient.exe";
                                            if (System.IO.File.Exists(PathToT2MedProgram))
                                            {
                                                newdom.ExeFile = PathToT2MedProgram;
                                            }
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
                        }

                        AddDomainData2List(newdom);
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
        /// Inserts or replaces a domain by comparing DomainRule trimmed and ignoring case. A match
        /// at position i overwrites MyData[i] entirely, including its accounts and paths; otherwise
        /// the domain is appended. Either way the list is rebuilt and the new entry selected.
        /// Example: with Example.com stored, adding example.com replaces it instead of creating a
        /// second entry. A null or blank DomainRule is ignored.
        /// </summary>
        private void AddDomainData2List(VaultDomain tdom)
        {
            try
            {
                if (tdom is not null && tdom.DomainRule is not null && (tdom.DomainRule.Trim() ?? "") != (""))
                {
                    int counter = MyData.Count;
                    if (counter > 0)
                    {
                        bool added = false;
                        for (int i = 0, loopTo = counter - 1; i <= loopTo; i++)
                        {
                            // The loop stops at the first match, so only one stored entry is
                            // replaced even if several share the name.
                            if ((MyData[i].DomainRule.Trim().ToLower() ?? "") == (tdom.DomainRule.Trim().ToLower() ?? ""))
                            {
                                MyData[i] = tdom;
                                added = true;
                                FillDomainList();
                                int ind = findDomainlistIndex(tdom.DomainRule.Trim().ToLower());
                                if (ind > -1)
                                {
                                    domainlist.SelectedIndex = ind;
                                }

                                break;
                            }
                        }

                        if (!added)
                        {
                            MyData.Add(tdom);
                            FillDomainList();
                            int ind = findDomainlistIndex(tdom.DomainRule.Trim().ToLower());
                            if (ind > -1)
                            {
                                domainlist.SelectedIndex = ind;
                            }
                        }
                    }
                    else
                    {
                        MyData.Add(tdom);
                        FillDomainList();
                        int ind = findDomainlistIndex(tdom.DomainRule.Trim().ToLower());
                        if (ind > -1)
                        {
                            domainlist.SelectedIndex = ind;
                        }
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
        /// Reads the name, notes and exact-host flag from the closed NewDomainForm and, if a name
        /// was entered, adds the domain and saves. The window's name and notes are blanked before
        /// adding, so a later pass over the same window finds an empty name and adds nothing.
        /// DomainWindows is then set to null, which also detaches both closing handlers through the
        /// property setter, so adddomain_Click creates a fresh window next time.
        /// </summary>
        private void DomainWindows_Closing(object sender, global::System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                string TDomain = DomainWindows.domainname;
                string TNotes = DomainWindows.domainnotes;
                bool TExact = DomainWindows.doexacthost;
                if (TDomain is null)
                {
                    TDomain = "";
                }

                if (TNotes is null)
                {
                    TNotes = "";
                }

                // A blank name means the window was closed without input, and nothing is added.
                if ((TDomain.Trim() ?? "") != (""))
                {
                    DomainWindows.domainname = "";
                    DomainWindows.domainnotes = "";
                    AddDomainData(TDomain, TExact, TNotes);
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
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
                DomainWindows = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Repeats the DomainWindows_Closing steps for the FormClosing event. Whichever of the two
        /// handlers runs first does the work, because it blanks the name and drops the
        /// DomainWindows reference.
        /// </summary>
        private void DomainWindows_FormClosing(object sender, global::System.Windows.Forms.FormClosingEventArgs e)
        {
            try
            {
                string TDomain = DomainWindows.domainname;
                string TNotes = DomainWindows.domainnotes;
                bool TExact = DomainWindows.doexacthost;
                if (TDomain is null)
                {
                    TDomain = "";
                }

                if (TNotes is null)
                {
                    TNotes = "";
                }

                if ((TDomain.Trim() ?? "") != (""))
                {
                    DomainWindows.domainname = "";
                    DomainWindows.domainnotes = "";
                    AddDomainData(TDomain, TExact, TNotes);
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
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
                DomainWindows = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Creates the NewDomainForm on demand and shows it modally. The domain itself is added by
        /// the closing handlers that the DomainWindows setter wires up, and these run before
        /// ShowDialog returns.
        /// </summary>
        private void adddomain_Click(object sender, EventArgs e)
        {
            try
            {
                if (DomainWindows is null)
                {
                    DomainWindows = new NewDomainForm();
                }

                if (DomainWindows is not null)
                {
                    DomainWindows.ShowDialog();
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
        /// First saves a password edit that SafePassword only marked, so changing domain does not
        /// lose it from the file. It then maps the selected text to a MyData position with
        /// findEntryIndex, which also sets SelectedDomainIndex and fills the notes and exact-host
        /// controls, and loads auto-submit, users and paths. With no selection SelectedIndex is -1,
        /// the Items lookup throws, and the catch leaves the previous domain state in place.
        /// </summary>
        private void domainlist_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (SafePassword)
                {
                    SafePassword = false;
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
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
                string InDomain = "";
                // The list shows DomainRule text only, so the record is found again by that text,
                // not by list position.
                InDomain = Conversions.ToString(domainlist.Items[domainlist.SelectedIndex]);
                int EntryIndex = findEntryIndex(InDomain);
                AllowAutoSubmitBox.Checked = MyData[EntryIndex].AllowAutoSubmit;
                // FillUserList runs before FillPathList. FillPathList clears the user boxes and
                // SelectedUserIndex and then reloads the user still selected, so the user fields
                // end up filled after both calls.
                FillUserList();
                FillPathList();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Loads the selected account into the detail boxes. userlistlock is raised for the whole
        /// method, so userlabel_TextChanged and userpassword_TextChanged do not copy the values
        /// being loaded back into the data or mark the password dirty. findUserEntryIndex sets
        /// SelectedUserIndex to the account's real position, which every MyData access below uses,
        /// because the sorted list's index can differ from it.
        /// </summary>
        private void userlist_SelectedIndexChanged(object sender, EventArgs e)
        {
            string InUser = "";
            userlistlock = true;
            InUser = Conversions.ToString(userlist.Items[userlist.SelectedIndex]);
            int UserIndex = findUserEntryIndex(InUser);
            DeleteUser.Enabled = false;
            unmask.Checked = false;
            try
            {
                if (SafePassword)
                {
                    SafePassword = false;
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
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
                if (UserIndex > -1)
                {
                    // UserIndex and SelectedUserIndex hold the same position after a successful
                    // lookup; the accesses below use the field.
                    if (MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Label is null)
                    {
                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Label = "";
                    }

                    // An account without a label takes its username as its label, both on screen
                    // and in the data.
                    if ((MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Label ?? "") == (""))
                    {
                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Label = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Username;
                    }

                    userlabel.Text = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Label.Trim();
                    userpassword.Text = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Password.Trim();
                    // Assigning userotp.Text fires userotp_TextChanged, which does not check
                    // userlistlock. For a non-empty key it recomputes the code and starts Timer1.
                    userotp.Text = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPKey.Trim();
                    try
                    {
                        // A stored card value that fails the IsHexString check is erased in the
                        // data as well as in the box.
                        if (MySafe.IsHexString(MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].AssignedNFCCard))
                        {
                            nfccardserial.Text = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].AssignedNFCCard;
                        }
                        else
                        {
                            nfccardserial.Text = "";
                            MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].AssignedNFCCard = "";
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    if ((userotp.Text.Trim() ?? "") != (""))
                    {
                        string OTPCodeText = "";
                        try
                        {
                            // OTPAlgo is used directly as the combo index: 0 SHA1, 1 SHA256, 2
                            // SHA512. An out-of-range value throws here, and the combo keeps its
                            // previous selection.
                            Algo.SelectedIndex = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo;
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            // The digits combo lists 1 to 9, so the index is the digit count minus
                            // one: 6 digits selects index 5.
                            digits.SelectedIndex = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits - 1;
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            OTPCodeText = calctotp(userotp.Text.Trim(), MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod);
                            if (OTPCodeText is null)
                            {
                                OTPCodeText = "";
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            OTPCodeText = "";
                            ProjectData.ClearProjectError();
                        }

                        // Both branches disable the digits and algorithm combos, which overrides
                        // the enabling that userotp_TextChanged did when userotp.Text was assigned
                        // above.
                        if ((OTPCodeText.Trim() ?? "") != (""))
                        {
                            TOTPCode.Text = OTPCodeText.Trim();
                            digits.Enabled = false;
                            Algo.Enabled = false;
                        }
                        else
                        {
                            TOTPCode.Enabled = false;
                            digits.Enabled = false;
                            Algo.Enabled = false;
                        }
                    }
                    else
                    {
                        // Without a key the timer stops, so Timer1_Tick does not keep recomputing
                        // for this account.
                        TOTPCode.Text = "";
                        TOTPCode.Enabled = false;
                        digits.Enabled = false;
                        Algo.Enabled = false;
                        Timer1.Enabled = false;
                    }

                    // Setting Checked raises isDefaultUser_CheckedChanged only when the value
                    // changes, and that handler then writes the same value back and saves.
                    isDefaultUser.Checked = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].IsDefault;
                    DeleteUser.Enabled = true;
                    isDefaultUser.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            userlistlock = false;
        }

        /// <summary>
        /// Wraps safe.CalcultatTOTPString and turns a null result or any exception into an empty
        /// string, which callers treat as an unusable key. The argument order differs: this method
        /// takes algorithm, digit count and period, but passes period, algorithm and digits. The
        /// defaults are algorithm 0 (SHA1), 6 digits and a 30-second period.
        /// </summary>
        private string calctotp(string secret, int Algo = 0, int numbers = 6, int period = 30)
        {
            string ret = "";
            try
            {
                ret = safe.CalcultatTOTPString(secret.Trim(), period, Algo, numbers);
                if (ret is null)
                {
                    ret = "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ret = "";
                ProjectData.ClearProjectError();
            }

            return ret;
        }

        /// <summary>
        /// Returns the position in the selected domain's Accounts of the first username equal to
        /// EntryName, ignoring case and outer spaces, and stores it in SelectedUserIndex as a side
        /// effect. When nothing matches, SelectedUserIndex keeps its old value. With no domain
        /// selected, MyData[-1] throws, the exception is caught, and -1 is returned.
        /// </summary>
        private int findUserEntryIndex(string EntryName)
        {
            int ret = -1;
            try
            {
                if (MyData[SelectedDomainIndex].Accounts is object)
                {
                    int counter = MyData[SelectedDomainIndex].Accounts.Count;
                    if (counter > 0)
                    {
                        for (int i = 0, loopTo = counter - 1; i <= loopTo; i++)
                        {
                            if ((MyData[SelectedDomainIndex].Accounts[i].Username.ToLower().Trim() ?? "") == (EntryName.ToLower().Trim() ?? ""))
                            {
                                ret = i;
                                SelectedUserIndex = i;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds pathrules for the selected domain and resets every user and path control,
        /// including SelectedUserIndex and SelectedPathRuleIndex, so no handler acts on a stale
        /// index. Adding a path is enabled whenever a domain is selected. Updating and deleting
        /// wait until pathrules_SelectedIndexChanged sees a path picked.
        /// </summary>
        private void FillPathList()
        {
            adduserbutton.Enabled = true;
            DeleteUser.Enabled = false;
            SelectedUserIndex = -1;
            userlabel.Text = "";
            userpassword.Text = "";
            userotp.Text = "";
            Algo.Enabled = false;
            digits.Enabled = false;
            TOTPCode.Text = "";
            DeleteUser.Enabled = false;
            pathedit.Text = "";
            DeletePath.Enabled = false;
            UpdatePath.Enabled = false;
            AddPath.Enabled = false;
            SelectedPathRuleIndex = -1;
            containscheckbox.Enabled = false;
            startswith.Enabled = false;
            try
            {
                pathrules.Items.Clear();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (SelectedDomainIndex > -1)
                {
                    deletedomain.Enabled = true;
                    Button1.Enabled = true;
                    AddPath.Enabled = true;
                    {
                        // MyData is indexed by SelectedDomainIndex, which findEntryIndex set to
                        // the domain's real position.
                        var withBlock = MyData[SelectedDomainIndex];
                        if (withBlock.AllowedPaths is object && withBlock.AllowedPaths.Count > 0)
                        {
                            foreach (PathRule tp in withBlock.AllowedPaths)
                            {
                                try
                                {
                                    pathrules.Items.Add(tp.Pattern);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    var ex2 = ex;
                                    ProjectData.ClearProjectError();
                                }
                            }

                            // When the domain has at least one path rule, the first user in the
                            // list is selected, which fires userlist_SelectedIndexChanged. The
                            // block below then reloads whichever user is selected.
                            userlist.SelectedIndex = 0;
                        }
                    }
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
                // The user still selected in the list is loaded again, which restores
                // SelectedUserIndex and the user boxes.
                if (userlist.SelectedIndex > -1)
                {
                    userlist_SelectedIndexChanged(userlist, EventArgs.Empty);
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
        /// Lists the selected domain's usernames and selects one, which fires
        /// userlist_SelectedIndexChanged and loads that account. A null or empty SelectUser picks
        /// the first entry; otherwise the entry equal to SelectUser, ignoring case, is chosen. With
        /// no accounts nothing is selected and the detail boxes stay blank.
        /// </summary>
        private void FillUserList(string SelectUser = "")
        {
            adduserbutton.Enabled = true;
            DeleteUser.Enabled = false;
            SelectedUserIndex = -1;
            userlabel.Text = "";
            userpassword.Text = "";
            userotp.Text = "";
            Algo.Enabled = false;
            digits.Enabled = false;
            TOTPCode.Text = "";
            DeleteUser.Enabled = false;
            try
            {
                userlist.Items.Clear();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (SelectedDomainIndex > -1)
                {
                    deletedomain.Enabled = true;
                    Button1.Enabled = true;
                    {
                        var withBlock = MyData[SelectedDomainIndex];
                        if (withBlock.Accounts is object && withBlock.Accounts.Count > 0)
                        {
                            foreach (VaultAccount tv in withBlock.Accounts)
                            {
                                try
                                {
                                    userlist.Items.Add(tv.Username);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    var ex2 = ex;
                                    ProjectData.ClearProjectError();
                                }
                            }

                            if (SelectUser is object)
                            {
                                if ((SelectUser ?? "") != (""))
                                {
                                    bool somefound = true;
                                    // The list is sorted, so the match is searched by text. A name
                                    // freshly added by adduserbutton_Click is found wherever the
                                    // sort placed it.
                                    for (int i = 0, loopTo = userlist.Items.Count - 1; i <= loopTo; i++)
                                    {
                                        if ((Conversions.ToString(userlist.Items[i]).ToLower() ?? "") == (SelectUser.ToLower() ?? ""))
                                        {
                                            somefound = true;
                                            userlist.SelectedIndex = i;
                                            break;
                                        }
                                    }

                                    if (!somefound)
                                    {
                                        userlist.SelectedIndex = 0;
                                    }
                                }
                                else
                                {
                                    userlist.SelectedIndex = 0;
                                }
                            }
                            else
                            {
                                userlist.SelectedIndex = 0;
                            }
                        }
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
        /// Returns the domainlist position whose item equals EntryName after lower-casing and
        /// trimming, or -1. The third argument false selects a binary comparison, so an item only
        /// matches when its own text is already lower case and trimmed.
        /// </summary>
        private int findDomainlistIndex(string EntryName)
        {
            int ret = -1;
            try
            {
                if (domainlist is not null)
                {
                    int counter = domainlist.Items.Count;
                    if (counter > 0)
                    {
                        for (int i = 0, loopTo = counter - 1; i <= loopTo; i++)
                        {
                            if (Operators.ConditionalCompareObjectEqual(domainlist.Items[i], EntryName.ToLower().Trim(), false))
                            {
                                ret = i;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return ret;
        }

        /// <summary>
        /// Maps a domain name from the sorted list back to its MyData position, comparing trimmed
        /// and ignoring case, and sets SelectedDomainIndex as a side effect. When the name is
        /// found, it also shows the domain's notes and checks exacthost for MatchMode ExactHost.
        /// Setting the notes text fires domainnotesbox_TextChanged, which writes the trimmed notes
        /// back. Setting exacthost.Checked to a new value fires exacthost_CheckedChanged, which
        /// rewrites MatchMode as ExactHost or Wildcard and saves.
        /// </summary>
        private int findEntryIndex(string EntryName)
        {
            int ret = -1;
            try
            {
                if (MyData is object)
                {
                    int counter = MyData.Count;
                    if (counter > 0)
                    {
                        for (int i = 0, loopTo = counter - 1; i <= loopTo; i++)
                        {
                            if ((MyData[i].DomainRule.ToLower().Trim() ?? "") == (EntryName.ToLower().Trim() ?? ""))
                            {
                                ret = i;
                                SelectedDomainIndex = i;
                                break;
                            }
                        }
                    }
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
                if (ret > -1)
                {
                    // SelectedDomainIndex is already set at this point, so the TextChanged handler
                    // fired by this assignment writes into the right domain.
                    domainnotesbox.Text = MyData[ret].Notes;
                    if ((MyData[ret].MatchMode ?? "") == ("ExactHost"))
                    {
                        exacthost.Checked = true;
                    }
                    else
                    {
                        exacthost.Checked = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return ret;
        }

        /// <summary>
        /// Copies the trimmed notes into the selected domain on every keystroke without saving; the
        /// next save anywhere picks them up. With no domain selected, MyData[-1] throws and the
        /// exception is swallowed.
        /// </summary>
        private void domainnotesbox_TextChanged(object sender, EventArgs e)
        {
            try
            {
                MyData[SelectedDomainIndex].Notes = domainnotesbox.Text.Trim();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Stores the checkbox as MatchMode and saves at once. The handler also fires when code
        /// sets the box. In FillDomainList SelectedDomainIndex is already -1 at that point, so the
        /// write throws there and the exception is swallowed.
        /// </summary>
        private void exacthost_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (exacthost.Checked)
                {
                    MyData[SelectedDomainIndex].MatchMode = "ExactHost";
                }
                else
                {
                    MyData[SelectedDomainIndex].MatchMode = "Wildcard";
                }

                SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Removes the domain at SelectedDomainIndex, which is its MyData position and not its list
        /// position, saves, and rebuilds all lists with nothing selected. Because SaveData_Click
        /// skips an empty MyData, removing the last domain is not written to the file.
        /// </summary>
        private void deletedomain_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelectedDomainIndex > -1)
                {
                    deletedomain.Enabled = false;
                    // The selection indexes are reset after the removal, since every index above
                    // the removed one now refers to a different domain.
                    MyData.RemoveAt(SelectedDomainIndex);
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                    SelectedUserIndex = -1;
                    SelectedDomainIndex = -1;
                    userlabel.Clear();
                    userotp.Clear();
                    userpassword.Clear();
                    FillDomainList();
                    FillUserList();
                    FillPathList();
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
        /// Removes the account at SelectedUserIndex, its Accounts position as set by
        /// findUserEntryIndex, then saves and refills users and paths. FillUserList then selects
        /// the first remaining user, if there is one.
        /// </summary>
        private void DeleteUser_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelectedDomainIndex > -1 && SelectedUserIndex > -1)
                {
                    MyData[SelectedDomainIndex].Accounts.RemoveAt(SelectedUserIndex);
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                    DeleteUser.Enabled = false;
                    isDefaultUser.Enabled = false;
                    SelectedUserIndex = -1;
                    userlabel.Clear();
                    userotp.Clear();
                    userpassword.Clear();
                    FillUserList();
                    FillPathList();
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
        /// Prompts for a username and appends a new VaultAccount to the selected domain unless one
        /// with the same trimmed name exists. This duplicate check is case-sensitive, while
        /// findUserEntryIndex matches ignoring case. After saving, FillPathList clears the user
        /// state and FillUserList selects the new name.
        /// </summary>
        private void adduserbutton_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelectedDomainIndex > -1)
                {
                    // InputBox returns an empty string when the prompt is cancelled, and the blank
                    // check below rejects that.
                    string newuser = Interaction.InputBox("Enter username:", "New user");
                    if (!string.IsNullOrWhiteSpace(newuser) && (newuser.Trim() ?? "") != (""))
                    {
                        if (MyData[SelectedDomainIndex].Accounts.Count > 0)
                        {
                            bool userfound = false;
                            {
                                var withBlock = MyData[SelectedDomainIndex].Accounts;
                                foreach (VaultAccount tv in withBlock)
                                {
                                    if ((tv.Username.Trim() ?? "") == (newuser.Trim() ?? ""))
                                    {
                                        userfound = true;
                                        break;
                                    }
                                }
                            }

                            if (!userfound)
                            {
                                var somenewuser = new VaultAccount();
                                somenewuser.Username = newuser.Trim();
                                MyData[SelectedDomainIndex].Accounts.Add(somenewuser);
                                SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                                FillPathList();
                                FillUserList(newuser.Trim());
                            }
                        }
                        else
                        {
                            var somenewuser = new VaultAccount();
                            somenewuser.Username = newuser.Trim();
                            MyData[SelectedDomainIndex].Accounts.Add(somenewuser);
                            SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                            FillPathList();
                            FillUserList(newuser.Trim());
                        }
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
        /// Writes the trimmed label into the selected account while it is typed, but not while
        /// userlistlock is set by userlist_SelectedIndexChanged. It does not save, so the label
        /// reaches the file with the next save started elsewhere.
        /// </summary>
        private void userlabel_TextChanged(object sender, EventArgs e)
        {
            if (SelectedUserIndex > -1 && userlistlock == false)
            {
                MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Label = userlabel.Text.Trim();
            }
        }

        /// <summary>
        /// Accepts either a raw secret or a pasted key URI. Trace for text ending in
        /// ?secret=ABC&amp;digits=8&amp;period=60&amp;algorithm=SHA256: the part after ? is split
        /// on &amp; and =, the values are URL-decoded, the account gets OTPDigits 8, OTPPeriod 60
        /// and OTPAlgo 1, and the secret becomes ABC. If a code can be computed, the key is stored,
        /// the code shown, the timer started and userotp.Text replaced by the bare secret;
        /// otherwise the stored key is cleared.
        /// </summary>
        private void userotp_TextChanged(object sender, EventArgs e)
        {
            if (SelectedUserIndex > -1 & SelectedDomainIndex > -1)
            {
                string Secret = userotp.Text.Trim();
                if ((Secret.Trim() ?? "") == (""))
                {
                    Timer1.Enabled = false;
                    TOTPCode.Text = "";
                    Algo.Enabled = false;
                    digits.Enabled = false;
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPKey = "";
                    return;
                }

                string OTPCodeText = "";
                try
                {
                    // A stored algorithm outside the three combo entries falls back to 0, which is
                    // SHA1.
                    if (MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo < 0 | MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo > 2)
                    {
                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo = 0;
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
                    // Digit counts outside 0 to 9 fall back to 6 before the code is computed.
                    if (MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits < 0 | MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits > 9)
                    {
                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits = 6;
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
                    if (Secret.Contains("?"))
                    {
                        // Only the text after the first ? is kept, so any label in front of it is
                        // dropped.
                        Secret = Secret.Split('?')[1];
                    }

                    if (Secret.Contains("="))
                    {
                        try
                        {
                            // Keys are matched ignoring case, so secret= and SECRET= are both
                            // found. If a key appears twice, its last value wins.
                            var queryParams = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                            // Split by '&'
                            string[] pairs = Secret.Split('&');

                            // Loop through each pair and split by '='
                            for (int i = 0; i < pairs.Length; i++)
                            {
                                // Splitting into at most two parts keeps any = inside the value,
                                // such as base32 padding, in that value.
                                string[] keyValue = pairs[i].Split(new[] { '=' }, 2); // Only split into 2 parts
                                if (keyValue.Length == 2)
                                {
                                    string key = HttpUtility.UrlDecode(keyValue[0]);
                                    string val = HttpUtility.UrlDecode(keyValue[1]);
                                    queryParams[key] = val;
                                }
                            }

                            // Check for and get 'secret' value
                            try
                            {
                                if (queryParams.ContainsKey("secret"))
                                {
                                    Secret = queryParams["secret"];
                                    if (Secret is null)
                                    {
                                        Secret = "";
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex2 = ex;
                                ProjectData.ClearProjectError();
                            }

                            // Check for and get 'digits' value
                            try
                            {
                                if (queryParams.ContainsKey("digits"))
                                {
                                    string InDigits = queryParams["digits"];
                                    if (InDigits is null)
                                    {
                                        InDigits = "";
                                    }

                                    if ((InDigits.Trim() ?? "") != (""))
                                    {
                                        // Conversions.ToInteger throws on text that is not a
                                        // number, and the catch then leaves OTPDigits unchanged.
                                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits = Conversions.ToInteger(InDigits);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex2 = ex;
                                ProjectData.ClearProjectError();
                            }

                            // Check for and get 'issuer' value
                            try
                            {
                                if (queryParams.ContainsKey("issuer"))
                                {
                                    string InIssuer = queryParams["issuer"];
                                    if (InIssuer is null)
                                    {
                                        InIssuer = "";
                                    }

                                    if ((InIssuer.Trim() ?? "") != (""))
                                    {
                                        // The issuer is stored as OTPHost and plays no part in
                                        // computing the code.
                                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPHost = InIssuer;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex2 = ex;
                                ProjectData.ClearProjectError();
                            }

                            // Check for and get 'period' value
                            try
                            {
                                if (queryParams.ContainsKey("period"))
                                {
                                    string InPeriod = queryParams["period"];
                                    if (InPeriod is null)
                                    {
                                        InPeriod = "";
                                    }

                                    if ((InPeriod.Trim() ?? "") != (""))
                                    {
                                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod = Conversions.ToInteger(InPeriod);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex2 = ex;
                                ProjectData.ClearProjectError();
                            }

                            // Check for and get 'algorithm' value
                            try
                            {
                                if (queryParams.ContainsKey("algorithm"))
                                {
                                    string InAlgo = queryParams["algorithm"];
                                    if (InAlgo is null)
                                    {
                                        InAlgo = "";
                                    }

                                    if ((InAlgo.Trim() ?? "") != (""))
                                    {
                                        // Algorithm names other than these three leave OTPAlgo as
                                        // it was.
                                        switch (InAlgo.Trim().ToLower() ?? "")
                                        {
                                            case var @case when "sha1".Equals(@case):
                                                {
                                                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo = 0;
                                                    break;
                                                }

                                            case var case1 when "sha256".Equals(case1):
                                                {
                                                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo = 1;
                                                    break;
                                                }

                                            case var case2 when "sha512".Equals(case2):
                                                {
                                                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo = 2;
                                                    break;
                                                }
                                        }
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
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            ProjectData.ClearProjectError();
                        }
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
                    // A negative period is reset to 30 seconds before use.
                    if (MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod < 0)
                    {
                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod = 30;
                    }

                    // The code uses the stored account settings, which the URI may just have
                    // updated.
                    OTPCodeText = calctotp(Secret.Trim(), MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod);
                    if (OTPCodeText is null)
                    {
                        OTPCodeText = "";
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    OTPCodeText = "";
                    ProjectData.ClearProjectError();
                }

                // A non-empty code is taken as the sign that the secret is usable.
                if ((OTPCodeText.Trim() ?? "") != (""))
                {
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPKey = Secret.Trim();
                    if (MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod < 0)
                    {
                        MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod = 30;
                    }

                    TOTPCode.Text = OTPCodeText.Trim();
                    // The timer is started only once a valid code exists; Timer1_Tick keeps the
                    // display current from then on.
                    Timer1.Enabled = true;
                    try
                    {
                        Algo.SelectedIndex = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        digits.SelectedIndex = MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits - 1;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    digits.Enabled = true;
                    Algo.Enabled = true;
                    // Writing userotp.Text runs this handler again. The bare secret has no ? or =,
                    // so the second pass only recomputes with the settings now stored and ends in
                    // the same state.
                    userotp.Text = Secret;
                }

                // A secret that cannot produce a code is not kept: OTPKey is blanked even though
                // the box still shows the text.
                if ((OTPCodeText.Trim() ?? "") == (""))
                {
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPKey = "";
                    digits.Enabled = false;
                    Algo.Enabled = false;
                    TOTPCode.Text = "";
                }
            }
        }

        /// <summary>
        /// Copies the trimmed password into the selected account as it is typed and sets
        /// SafePassword instead of saving on every keystroke. The pending save runs on the next
        /// domain or user selection, or when unmask is toggled. While userlist_SelectedIndexChanged
        /// loads an account, userlistlock makes this handler ignore the change.
        /// </summary>
        private void userpassword_TextChanged(object sender, EventArgs e)
        {
            if (userlistlock == false && SelectedUserIndex > -1 & SelectedDomainIndex > -1)
            {
                try
                {
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].Password = userpassword.Text.Trim();
                    SafePassword = true;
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
        /// Stores the auto-submit flag on the selected domain and saves. The handler also fires
        /// when domainlist_SelectedIndexChanged loads a different flag value, and then writes back
        /// the value just loaded.
        /// </summary>
        private void AllowAutoSubmitBox_CheckedChanged(object sender, EventArgs e)
        {
            if (SelectedDomainIndex > -1)
            {
                try
                {
                    MyData[SelectedDomainIndex].AllowAutoSubmit = AllowAutoSubmitBox.Checked;
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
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
        /// Keeps at most one default account per domain. Checking the box clears IsDefault on every
        /// other account of the domain, while unchecking clears only the current one, which leaves
        /// the domain with no default. It saves in both cases.
        /// </summary>
        private void isDefaultUser_CheckedChanged(object sender, EventArgs e)
        {
            if (SelectedUserIndex > -1 & SelectedDomainIndex > -1)
            {
                // The flag is written before the loop, so the selected account is the one that
                // ends up marked.
                MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].IsDefault = isDefaultUser.Checked;
                if (isDefaultUser.Checked)
                {
                    for (int i = 0, loopTo = MyData[SelectedDomainIndex].Accounts.Count - 1; i <= loopTo; i++)
                    {
                        if (i != SelectedUserIndex)
                        {
                            try
                            {
                                MyData[SelectedDomainIndex].Accounts[i].IsDefault = false;
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                var ex2 = ex;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                }

                SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
            }
        }

        /// <summary>
        /// Toggles whether the password box shows its characters, and runs any pending password
        /// save at the same time.
        /// </summary>
        private void unmask_CheckedChanged(object sender, EventArgs e)
        {
            try
            {
                if (unmask.Checked)
                {
                    userpassword.UseSystemPasswordChar = false;
                }
                else
                {
                    userpassword.UseSystemPasswordChar = true;
                }

                if (SafePassword)
                {
                    SafePassword = false;
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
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
        /// Stores the combo index as OTPAlgo and recomputes the shown code from the stored key. If
        /// the computation gives nothing, the old code stays on screen. The event also fires when
        /// userlist_SelectedIndexChanged sets the index in code, so loading can write the same
        /// value back. Nothing is saved here.
        /// </summary>
        private void Algo_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (SelectedUserIndex > -1 & SelectedDomainIndex > -1)
                {
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo = Algo.SelectedIndex;
                    try
                    {
                        string OTPCodeText = "";
                        // The code is computed from OTPKey, not from the text box, so an
                        // unaccepted secret in the box produces no new code.
                        OTPCodeText = calctotp(MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPKey, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod);
                        if (OTPCodeText is not null && (OTPCodeText ?? "") != (""))
                        {
                            TOTPCode.Text = OTPCodeText;
                            TOTPCode.Enabled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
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
        /// Stores the index plus one as OTPDigits, so index 7 gives 8 digits, and recomputes the
        /// shown code. Like Algo_SelectedIndexChanged, it does not save.
        /// </summary>
        private void digits_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (SelectedUserIndex > -1 & SelectedDomainIndex > -1)
                {
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits = digits.SelectedIndex + 1;
                    try
                    {
                        string OTPCodeText = "";
                        OTPCodeText = calctotp(MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPKey, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod);
                        if (OTPCodeText is not null && (OTPCodeText ?? "") != (""))
                        {
                            TOTPCode.Text = OTPCodeText;
                            TOTPCode.Enabled = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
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
        /// Copies the shown code to the clipboard on a double-click. An empty box is skipped,
        /// because Clipboard.SetText throws on an empty string.
        /// </summary>
        private void TOTPCode_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                var txt = (TextBox)sender;
                if (!string.IsNullOrEmpty(txt.Text))
                {
                    Clipboard.SetText(txt.Text, TextDataFormat.Text); // Copy to clipboard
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
        /// Every 10 seconds recomputes the code for the selected account from its stored settings
        /// and assigns the text only when it differs. The timer runs once userotp_TextChanged has
        /// produced a valid code, and stops when the key is cleared or an account without a key is
        /// loaded.
        /// </summary>
        private void Timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                if (SelectedUserIndex > -1 & SelectedDomainIndex > -1)
                {
                    string OTPCodeText = "";
                    OTPCodeText = calctotp(MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPKey, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPAlgo, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPDigits, MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].OTPPeriod);
                    if (OTPCodeText is not null && (OTPCodeText ?? "") != (""))
                    {
                        if ((TOTPCode.Text.Trim() ?? "") != (OTPCodeText.Trim() ?? ""))
                        {
                            TOTPCode.Text = OTPCodeText;
                        }

                        TOTPCode.Enabled = true;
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
        /// Launches the selected domain. An ExeFile containing a backslash is started directly as a
        /// program; otherwise the DomainRule is opened as a web address through the helpers below.
        /// The button is disabled during the launch and re-enabled at the end, which also undoes
        /// the disabling done in LaunchWithDefaultBrowser.
        /// </summary>
        private void Button1_Click(object sender, EventArgs e)
        {
            Button1.Enabled = false;
            if (SelectedDomainIndex > -1)
            {
                if (MyData[SelectedDomainIndex].ExeFile is null)
                {
                    MyData[SelectedDomainIndex].ExeFile = "";
                }

                if (MyData[SelectedDomainIndex].ExeFile.Contains(@"\"))
                {
                    try
                    {
                        // UseShellExecute false requires ExeFile to be a real executable path; a
                        // document or URL here throws, and the catch swallows it.
                        Process.Start(new ProcessStartInfo() { FileName = MyData[SelectedDomainIndex].ExeFile, UseShellExecute = false });
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
                else if ((MyData[SelectedDomainIndex].DomainRule ?? "") != (""))
                {
                    try
                    {
                        LaunchWithEdge();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
            }

            Button1.Enabled = true;
        }

        private void LaunchWithEdge()
        {
            if (SelectedDomainIndex > -1 && (MyData[SelectedDomainIndex].DomainRule ?? "") != (""))
            {
                try
                {
                    string url = MyData[SelectedDomainIndex].DomainRule;
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        // Add https:// if no scheme is present
                        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            url = "https://" + url;
                        }

                        string path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe");
                        if (!System.IO.File.Exists(path))
                        {
                            path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe");
                            if (!System.IO.File.Exists(path))
                            {
                                LaunchWithDefaultBrowser();
                                return;
                            }

                            Process.Start(new ProcessStartInfo() { FileName = path, Arguments = url, UseShellExecute = false });
                            return;
                        }

                        Process.Start(new ProcessStartInfo() { FileName = path, Arguments = url, UseShellExecute = false });
                    }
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
        /// Opens the URL through the shell, which hands it to whatever is registered for https
        /// links. UseShellExecute must be true for a URL to be started this way.
        /// </summary>
        private void LaunchWithDefaultBrowser()
        {
            if (SelectedDomainIndex > -1 && (MyData[SelectedDomainIndex].DomainRule ?? "") != (""))
            {
                try
                {
                    string url = MyData[SelectedDomainIndex].DomainRule;
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        // Add https:// if no scheme is present
                        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        {
                            url = "https://" + url;
                        }

                        Process.Start(new ProcessStartInfo() { FileName = url, UseShellExecute = true });
                        Button1.Enabled = false;
                    }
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
        /// Double-clicking a domain launches it exactly as Button1 does; the first click of the
        /// double-click has already selected it.
        /// </summary>
        private void domainlist_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                Button1_Click(RuntimeHelpers.GetObjectValue(sender), e);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Sets SelectedPathRuleIndex to the first AllowedPaths entry whose pattern equals
        /// searcher, ignoring case and outer spaces. When nothing matches, the previous value is
        /// left in place; FillPathList resets it to -1 whenever the list is rebuilt.
        /// </summary>
        private void FindSelectedPathRuleIndex(string searcher)
        {
            try
            {
                if (searcher is null)
                {
                    searcher = "";
                }

                if ((searcher ?? "") != ("") && SelectedDomainIndex > -1 && MyData[SelectedDomainIndex].AllowedPaths is object && MyData[SelectedDomainIndex].AllowedPaths.Count > 0)
                {
                    for (int i = 0, loopTo = MyData[SelectedDomainIndex].AllowedPaths.Count - 1; i <= loopTo; i++)
                    {
                        if ((MyData[SelectedDomainIndex].AllowedPaths[i].Pattern.Trim().ToLower() ?? "") == (searcher.Trim().ToLower() ?? ""))
                        {
                            SelectedPathRuleIndex = i;
                            break;
                        }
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
        /// Puts the selected pattern in the edit box, maps it to its AllowedPaths position and
        /// shows its match type in the two checkboxes. lockCheckboxes is raised while the boxes are
        /// set, so their own handlers do not save back. A missing or unknown match type is set to
        /// Contains and saved at once.
        /// </summary>
        private void pathrules_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (pathrules.SelectedIndex > -1)
            {
                // Filling pathedit fires pathedit_TextChanged, which enables the match-type boxes
                // for a non-blank pattern.
                pathedit.Text = Conversions.ToString(pathrules.Items[pathrules.SelectedIndex]);
                FindSelectedPathRuleIndex(Conversions.ToString(pathrules.Items[pathrules.SelectedIndex]));
                if (SelectedPathRuleIndex > -1)
                {
                    string matchtype = MyData[SelectedDomainIndex].AllowedPaths[SelectedPathRuleIndex].MatchType;
                    if (matchtype is null)
                    {
                        matchtype = "";
                    }

                    containscheckbox.Enabled = true;
                    startswith.Enabled = true;
                    // If a checkbox handler is already running, it holds the lock and the boxes
                    // are left as they are.
                    if (!lockCheckboxes)
                    {
                        lockCheckboxes = true;
                        try
                        {
                            string localStr = matchtype.Trim().ToLower();
                            if ((localStr ?? "") == ("StartsWith".ToLower() ?? ""))
                            {
                                startswith.Checked = true;
                                containscheckbox.Checked = false;
                            }
                            else if ((localStr ?? "") == ("Contains".ToLower() ?? ""))
                            {
                                startswith.Checked = false;
                                containscheckbox.Checked = true;
                            }
                            else
                            {
                                startswith.Checked = false;
                                containscheckbox.Checked = true;
                                // Any stored type other than the two known spellings is replaced,
                                // so each rule ends up with StartsWith or Contains.
                                MyData[SelectedDomainIndex].AllowedPaths[SelectedPathRuleIndex].MatchType = "Contains";
                                SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            ProjectData.ClearProjectError();
                        }

                        lockCheckboxes = false;
                    }
                }

                UpdatePath.Enabled = true;
                DeletePath.Enabled = true;
            }
        }

        /// <summary>
        /// Removes the rule at SelectedPathRuleIndex by reference, then saves and rebuilds the path
        /// list, which clears the selection and disables Update and Delete again.
        /// </summary>
        private void DeletePath_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelectedDomainIndex > -1 & SelectedPathRuleIndex > -1)
                {
                    if (SelectedDomainIndex < MyData.Count && MyData[SelectedDomainIndex].AllowedPaths is object && MyData[SelectedDomainIndex].AllowedPaths.Count > 0)
                    {
                        var TP = MyData[SelectedDomainIndex].AllowedPaths[SelectedPathRuleIndex];
                        string somestr = TP.Pattern;
                        if (somestr is object && (somestr ?? "") != (""))
                        {
                            MyData[SelectedDomainIndex].AllowedPaths.Remove(TP);
                            SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                            FillPathList();
                        }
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
        /// Replaces the selected rule by removing it and appending a new one built from the edit
        /// box, with any query cut off at ?, so /login?next=1 becomes /login. The match type comes
        /// from the checkboxes and is Contains unless StartsWith is checked. If the edited text is
        /// empty after the cut, the old rule is removed and nothing replaces it.
        /// </summary>
        private void UpdatePath_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelectedDomainIndex > -1)
                {
                    if (SelectedDomainIndex < MyData.Count && MyData[SelectedDomainIndex].AllowedPaths is object && MyData[SelectedDomainIndex].AllowedPaths.Count > 0)
                    {
                        var TP = MyData[SelectedDomainIndex].AllowedPaths[SelectedPathRuleIndex];
                        string somestr = TP.Pattern;
                        if (somestr is object && (somestr ?? "") != (""))
                        {
                            MyData[SelectedDomainIndex].AllowedPaths.Remove(TP);
                            var TP2 = new PathRule();
                            TP2.Pattern = pathedit.Text.Trim();
                            if (TP2.Pattern.Contains("?"))
                            {
                                TP2.Pattern = TP2.Pattern.Split('?')[0];
                            }

                            if ((TP2.Pattern ?? "") != (""))
                            {
                                TP2.MatchType = TP.MatchType;
                                if (startswith.Checked)
                                {
                                    TP2.MatchType = "StartsWith";
                                }
                                else if (containscheckbox.Checked)
                                {
                                    TP2.MatchType = "Contains";
                                }
                                else
                                {
                                    TP2.MatchType = "Contains";
                                }

                                // The new rule goes to the end of AllowedPaths; the visible list
                                // is sorted, so its on-screen position depends only on its text.
                                MyData[SelectedDomainIndex].AllowedPaths.Add(TP2);
                            }

                            SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                            FillPathList();
                        }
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
        /// Typing any non-blank pattern enables the match-type boxes, so a type can be chosen
        /// before a rule is added.
        /// </summary>
        private void pathedit_TextChanged(object sender, EventArgs e)
        {
            try
            {
                if ((pathedit.Text.Trim() ?? "") != (""))
                {
                    containscheckbox.Enabled = true;
                    startswith.Enabled = true;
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
        /// Appends a new rule from the edit box with any query cut at ?. It is typed StartsWith
        /// only when that box is checked, and Contains otherwise. It then saves and refreshes the
        /// list. A pattern that is only a query, such as ?x=1, becomes empty and is not added,
        /// although the save and refresh still run.
        /// </summary>
        private void AddPath_Click(object sender, EventArgs e)
        {
            try
            {
                if (SelectedDomainIndex > -1)
                {
                    if ((pathedit.Text.Trim() ?? "") != (""))
                    {
                        var TP2 = new PathRule();
                        TP2.Pattern = pathedit.Text.Trim();
                        if (TP2.Pattern.Contains("?"))
                        {
                            TP2.Pattern = TP2.Pattern.Split('?')[0];
                        }

                        if ((TP2.Pattern ?? "") != (""))
                        {
                            if (startswith.Checked)
                            {
                                TP2.MatchType = "StartsWith";
                            }
                            else if (containscheckbox.Checked)
                            {
                                TP2.MatchType = "Contains";
                            }
                            else
                            {
                                TP2.MatchType = "Contains";
                            }

                            MyData[SelectedDomainIndex].AllowedPaths.Add(TP2);
                        }

                        SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                        FillPathList();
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
        /// Writes the checkbox state into the selected rule's MatchType. With neither box checked
        /// it still stores Contains, so the stored value is always one of the two spellings that
        /// pathrules_SelectedIndexChanged recognises. With no rule selected, index -1 throws and
        /// the exception is swallowed.
        /// </summary>
        private void saveCheckboxes()
        {
            try
            {
                if (startswith.Checked)
                {
                    MyData[SelectedDomainIndex].AllowedPaths[SelectedPathRuleIndex].MatchType = "StartsWith";
                }
                else if (containscheckbox.Checked)
                {
                    MyData[SelectedDomainIndex].AllowedPaths[SelectedPathRuleIndex].MatchType = "Contains";
                }
                else
                {
                    MyData[SelectedDomainIndex].AllowedPaths[SelectedPathRuleIndex].MatchType = "Contains";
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
        /// Keeps exactly one of the two boxes checked: checking StartsWith unchecks Contains, and
        /// unchecking it checks Contains. lockCheckboxes stops contains_CheckedChanged, which that
        /// change fires, from acting, so the new type is stored and saved once.
        /// </summary>
        private void startswith_CheckedChanged(object sender, EventArgs e)
        {
            if (!lockCheckboxes)
            {
                lockCheckboxes = true;
                try
                {
                    if (startswith.Checked)
                    {
                        containscheckbox.Checked = false;
                    }
                    else
                    {
                        containscheckbox.Checked = true;
                    }

                    saveCheckboxes();
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                lockCheckboxes = false;
            }
        }

        /// <summary>
        /// Mirror of startswith_CheckedChanged for the Contains box, with the same lock so each
        /// change is stored and saved once.
        /// </summary>
        private void contains_CheckedChanged(object sender, EventArgs e)
        {
            if (!lockCheckboxes)
            {
                lockCheckboxes = true;
                try
                {
                    if (containscheckbox.Checked)
                    {
                        startswith.Checked = false;
                    }
                    else
                    {
                        startswith.Checked = true;
                    }

                    saveCheckboxes();
                    SaveData_Click(RuntimeHelpers.GetObjectValue(sender), e);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                lockCheckboxes = false;
            }
        }

        /// <summary>
        /// A hex value is stored on the account as it is typed, and an empty box clears the stored
        /// card. Any other text leaves the stored value unchanged until it becomes valid hex.
        /// Nothing is saved here.
        /// </summary>
        private void nfccardserial_TextChanged(object sender, EventArgs e)
        {
            if (SelectedUserIndex > -1 & SelectedDomainIndex > -1)
            {
                string testerstr = nfccardserial.Text.Trim();
                if (MySafe.IsHexString(testerstr))
                {
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].AssignedNFCCard = testerstr;
                }
                else if ((testerstr.Trim() ?? "") == (""))
                {
                    MyData[SelectedDomainIndex].Accounts[SelectedUserIndex].AssignedNFCCard = "";
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through Invoke from MySafe_NewCardSerial. It repeats the blank and
        /// IsHexString checks and writes the trimmed serial, which fires nfccardserial_TextChanged
        /// to store it on the selected account.
        /// </summary>
        private void UpdateTextBox(string SerialNumber)
        {
            try
            {
                if (SerialNumber is null)
                {
                    SerialNumber = "";
                }

                if ((SerialNumber.Trim() ?? "") != ("") && MySafe.IsHexString(SerialNumber))
                {
                    nfccardserial.Text = SerialNumber.Trim();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
                // do nothing
            }
        }

        /// <summary>
        /// Handles NewCardSerial from the safe object, which the MySafe setter subscribes. A serial
        /// is ignored while the form is loading, when blank, when equal to the box's current text,
        /// or when not hex. When InvokeRequired is true, the box is updated through Invoke on the
        /// UI thread; otherwise it is set directly. In both cases nfccardserial_TextChanged stores
        /// the value only if a user is selected.
        /// </summary>
        private void MySafe_NewCardSerial(string CardSerial)
        {
            try
            {
                // The & between the last two tests is a non-short-circuit AND, so IsHexString runs
                // even when the text already matches; it only runs after CardSerial was checked
                // for null.
                if ((FormLoading == false) && CardSerial is not null && (CardSerial.Trim() ?? "") != ("") && (nfccardserial.Text.Trim() ?? "") != (CardSerial.Trim() ?? "") & MySafe.IsHexString(CardSerial))
                {
                    if (nfccardserial.InvokeRequired)
                    {
                        nfccardserial.Invoke(new global::System.Action<string>(UpdateTextBox), CardSerial);
                    }
                    else
                    {
                        nfccardserial.Text = CardSerial;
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
    }
}
