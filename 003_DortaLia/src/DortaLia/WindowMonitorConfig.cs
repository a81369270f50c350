/*
 * Lets a user pick a top-level desktop window, browse its UI Automation element tree, and assign
 * elements to four login roles: username, password, login button and pre-click. On load the form
 * lists window titles, and choosing one resets the profile and fills the tree from that window's
 * raw automation view. Selecting a node flashes the element, records the owning executable and
 * shows the element's identity fields. The Set button copies those fields into the matching role
 * of CurrentProfile. Each Set serializes the whole profile, writes it to a per-title registry
 * value, and merges it into the store file loaded through MySafe. Two test buttons send text to
 * the selected node or click it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;
using System.Windows.Forms;
using DortaLia;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using WebSSOLib;
using CheckBox = System.Windows.Forms.CheckBox;
using TextBox = System.Windows.Forms.TextBox;

namespace DortaLia
{
    /// <summary>
    /// Control fields are wrapped in properties whose setters attach event handlers, so handler
    /// wiring happens when InitializeComponent assigns the controls.
    /// </summary>
    [DesignerGenerated()]
    public class WindowMonitorConfig : Form
    {
        // Form overrides dispose to clean up the component list.
        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            // base.Dispose runs in the finally block, so the form itself is released even if
            // disposing the component list throws.
            try
            {
                if (disposing && this.components != null)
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
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(WindowMonitorConfig));
            this.WindowTitles = new System.Windows.Forms.ComboBox();
            this.TreeView1 = new System.Windows.Forms.TreeView();
            this.Button1 = new System.Windows.Forms.Button();
            this.txtInput = new System.Windows.Forms.TextBox();
            this.btnClickElement = new System.Windows.Forms.Button();
            this.Label1 = new System.Windows.Forms.Label();
            this.ControlType = new System.Windows.Forms.TextBox();
            this.Label2 = new System.Windows.Forms.Label();
            this.ControlPath = new System.Windows.Forms.TextBox();
            this.Label3 = new System.Windows.Forms.Label();
            this.ControlHelpText = new System.Windows.Forms.TextBox();
            this.Label4 = new System.Windows.Forms.Label();
            this.ComponentType = new System.Windows.Forms.ComboBox();
            this.setbutton = new System.Windows.Forms.Button();
            this.Label5 = new System.Windows.Forms.Label();
            this.windowname = new System.Windows.Forms.TextBox();
            this.Label7 = new System.Windows.Forms.Label();
            this.aid = new System.Windows.Forms.TextBox();
            this.Label6 = new System.Windows.Forms.Label();
            this.ControlName = new System.Windows.Forms.TextBox();
            this.autoenter = new System.Windows.Forms.CheckBox();
            this.autotab = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            this.WindowTitles.FormattingEnabled = true;
            this.WindowTitles.Location = new System.Drawing.Point(13, 14);
            this.WindowTitles.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.WindowTitles.Name = "WindowTitles";
            this.WindowTitles.Size = new System.Drawing.Size(484, 33);
            this.WindowTitles.TabIndex = 0;
            this.TreeView1.Location = new System.Drawing.Point(13, 55);
            this.TreeView1.Name = "TreeView1";
            this.TreeView1.Size = new System.Drawing.Size(484, 642);
            this.TreeView1.TabIndex = 1;
            this.Button1.Location = new System.Drawing.Point(676, 595);
            this.Button1.Name = "Button1";
            this.Button1.Size = new System.Drawing.Size(185, 45);
            this.Button1.TabIndex = 3;
            this.Button1.Text = "Send Test Data";
            this.Button1.UseVisualStyleBackColor = true;
            this.txtInput.Location = new System.Drawing.Point(519, 559);
            this.txtInput.Name = "txtInput";
            this.txtInput.Size = new System.Drawing.Size(342, 30);
            this.txtInput.TabIndex = 4;
            this.btnClickElement.Location = new System.Drawing.Point(519, 595);
            this.btnClickElement.Name = "btnClickElement";
            this.btnClickElement.Size = new System.Drawing.Size(151, 45);
            this.btnClickElement.TabIndex = 5;
            this.btnClickElement.Text = "Click";
            this.btnClickElement.UseVisualStyleBackColor = true;
            this.Label1.AutoSize = true;
            this.Label1.Location = new System.Drawing.Point(514, 84);
            this.Label1.Name = "Label1";
            this.Label1.Size = new System.Drawing.Size(125, 25);
            this.Label1.TabIndex = 6;
            this.Label1.Text = "Control Type";
            this.ControlType.Location = new System.Drawing.Point(519, 112);
            this.ControlType.Name = "ControlType";
            this.ControlType.Size = new System.Drawing.Size(342, 30);
            this.ControlType.TabIndex = 7;
            this.Label2.AutoSize = true;
            this.Label2.Location = new System.Drawing.Point(514, 155);
            this.Label2.Name = "Label2";
            this.Label2.Size = new System.Drawing.Size(120, 25);
            this.Label2.TabIndex = 8;
            this.Label2.Text = "Control Path";
            this.ControlPath.Location = new System.Drawing.Point(519, 183);
            this.ControlPath.Name = "ControlPath";
            this.ControlPath.Size = new System.Drawing.Size(342, 30);
            this.ControlPath.TabIndex = 9;
            this.Label3.AutoSize = true;
            this.Label3.Location = new System.Drawing.Point(514, 373);
            this.Label3.Name = "Label3";
            this.Label3.Size = new System.Drawing.Size(101, 25);
            this.Label3.TabIndex = 10;
            this.Label3.Text = "Help Text ";
            this.ControlHelpText.Location = new System.Drawing.Point(519, 401);
            this.ControlHelpText.Name = "ControlHelpText";
            this.ControlHelpText.Size = new System.Drawing.Size(342, 30);
            this.ControlHelpText.TabIndex = 11;
            this.Label4.AutoSize = true;
            this.Label4.Location = new System.Drawing.Point(514, 531);
            this.Label4.Name = "Label4";
            this.Label4.Size = new System.Drawing.Size(97, 25);
            this.Label4.TabIndex = 12;
            this.Label4.Text = "Test Data";
            this.ComponentType.FormattingEnabled = true;
            this.ComponentType.Location = new System.Drawing.Point(517, 664);
            this.ComponentType.Name = "ComponentType";
            this.ComponentType.Size = new System.Drawing.Size(151, 33);
            this.ComponentType.TabIndex = 13;
            this.setbutton.Location = new System.Drawing.Point(676, 664);
            this.setbutton.Name = "setbutton";
            this.setbutton.Size = new System.Drawing.Size(185, 33);
            this.setbutton.TabIndex = 14;
            this.setbutton.Text = "Set";
            this.setbutton.UseVisualStyleBackColor = true;
            this.Label5.AutoSize = true;
            this.Label5.Location = new System.Drawing.Point(514, 14);
            this.Label5.Name = "Label5";
            this.Label5.Size = new System.Drawing.Size(140, 25);
            this.Label5.TabIndex = 15;
            this.Label5.Text = "Window Name";
            this.windowname.Location = new System.Drawing.Point(519, 42);
            this.windowname.Name = "windowname";
            this.windowname.Size = new System.Drawing.Size(342, 30);
            this.windowname.TabIndex = 16;
            this.Label7.AutoSize = true;
            this.Label7.Location = new System.Drawing.Point(514, 227);
            this.Label7.Name = "Label7";
            this.Label7.Size = new System.Drawing.Size(130, 25);
            this.Label7.TabIndex = 19;
            this.Label7.Text = "AutomationID";
            this.aid.Location = new System.Drawing.Point(519, 255);
            this.aid.Name = "aid";
            this.aid.Size = new System.Drawing.Size(342, 30);
            this.aid.TabIndex = 20;
            this.Label6.AutoSize = true;
            this.Label6.Location = new System.Drawing.Point(514, 300);
            this.Label6.Name = "Label6";
            this.Label6.Size = new System.Drawing.Size(132, 25);
            this.Label6.TabIndex = 21;
            this.Label6.Text = "Control Name";
            this.ControlName.Location = new System.Drawing.Point(519, 328);
            this.ControlName.Name = "ControlName";
            this.ControlName.Size = new System.Drawing.Size(342, 30);
            this.ControlName.TabIndex = 22;
            this.autoenter.AutoSize = true;
            this.autoenter.Location = new System.Drawing.Point(519, 446);
            this.autoenter.Name = "autoenter";
            this.autoenter.Size = new System.Drawing.Size(274, 29);
            this.autoenter.TabIndex = 23;
            this.autoenter.Text = "Automatically press ENTER";
            this.autoenter.UseVisualStyleBackColor = true;
            this.autotab.AutoSize = true;
            this.autotab.Location = new System.Drawing.Point(519, 481);
            this.autotab.Name = "autotab";
            this.autotab.Size = new System.Drawing.Size(248, 29);
            this.autotab.TabIndex = 24;
            this.autotab.Text = "Automatically press TAB";
            this.autotab.UseVisualStyleBackColor = true;
            this.AutoScaleDimensions = new System.Drawing.SizeF(12f, 25f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(883, 713);
            this.Controls.Add(this.autotab);
            this.Controls.Add(this.autoenter);
            this.Controls.Add(this.ControlName);
            this.Controls.Add(this.Label6);
            this.Controls.Add(this.aid);
            this.Controls.Add(this.Label7);
            this.Controls.Add(this.windowname);
            this.Controls.Add(this.Label5);
            this.Controls.Add(this.setbutton);
            this.Controls.Add(this.ComponentType);
            this.Controls.Add(this.Label4);
            this.Controls.Add(this.ControlHelpText);
            this.Controls.Add(this.Label3);
            this.Controls.Add(this.ControlPath);
            this.Controls.Add(this.Label2);
            this.Controls.Add(this.ControlType);
            this.Controls.Add(this.Label1);
            this.Controls.Add(this.btnClickElement);
            this.Controls.Add(this.txtInput);
            this.Controls.Add(this.Button1);
            this.Controls.Add(this.TreeView1);
            this.Controls.Add(this.WindowTitles);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, Conversions.ToByte(0));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WindowMonitorConfig";
            this.Text = "WindowMonitorConfig";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Assigning a new ComboBox moves the SelectedIndexChanged handler. It is removed from the
        /// old control before the field changes and added to the new one, so a replaced control
        /// never keeps the handler and the handler is never attached twice.
        /// </summary>
        internal virtual ComboBox WindowTitles
        {
            get
            {
                return _WindowTitles;
            }

            // Synchronized locks on the form instance for the duration of the setter, so two
            // threads cannot swap the control at the same time.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = WindowTitles_SelectedIndexChanged;
                if (_WindowTitles != null)
                {
                    _WindowTitles.SelectedIndexChanged -= handler;
                }

                _WindowTitles = value;
                if (_WindowTitles != null)
                {
                    _WindowTitles.SelectedIndexChanged += handler;
                }
            }
        }

        private ComboBox _WindowTitles;
        /// <summary>
        /// AfterSelect is rewired the same way as WindowTitles; every inspection of a node starts
        /// from that event.
        /// </summary>
        internal virtual TreeView TreeView1
        {
            get
            {
                return _TreeView1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                TreeViewEventHandler handler = TreeView1_AfterSelect;
                if (_TreeView1 != null)
                {
                    _TreeView1.AfterSelect -= handler;
                }

                _TreeView1 = value;
                if (_TreeView1 != null)
                {
                    _TreeView1.AfterSelect += handler;
                }
            }
        }

        private TreeView _TreeView1;
        internal virtual System.Windows.Forms.Button Button1
        {
            get
            {
                return _Button1;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = Button1_Click;
                if (_Button1 != null)
                {
                    _Button1.Click -= handler;
                }

                _Button1 = value;
                if (_Button1 != null)
                {
                    _Button1.Click += handler;
                }
            }
        }

        private System.Windows.Forms.Button _Button1;
        /// <summary>
        /// No handler; its text is read only when Button1 is clicked.
        /// </summary>
        internal virtual TextBox txtInput
        {
            get
            {
                return _txtInput;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _txtInput = value;
            }
        }

        private TextBox _txtInput;
        internal virtual System.Windows.Forms.Button btnClickElement
        {
            get
            {
                return _btnClickElement;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = btnClickElement_Click;
                if (_btnClickElement != null)
                {
                    _btnClickElement.Click -= handler;
                }

                _btnClickElement = value;
                if (_btnClickElement != null)
                {
                    _btnClickElement.Click += handler;
                }
            }
        }

        private System.Windows.Forms.Button _btnClickElement;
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

        private Label _Label1;
        /// <summary>
        /// Filled from the selected element in TreeView1_AfterSelect and editable by the user;
        /// setbutton_Click copies whatever text it holds, so an edit here overrides the element's
        /// own value.
        /// </summary>
        internal virtual TextBox ControlType
        {
            get
            {
                return _ControlType;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ControlType = value;
            }
        }

        private TextBox _ControlType;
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

        private Label _Label2;
        internal virtual TextBox ControlPath
        {
            get
            {
                return _ControlPath;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ControlPath = value;
            }
        }

        private TextBox _ControlPath;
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

        private Label _Label3;
        internal virtual TextBox ControlHelpText
        {
            get
            {
                return _ControlHelpText;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ControlHelpText = value;
            }
        }

        private TextBox _ControlHelpText;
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

        private Label _Label4;
        /// <summary>
        /// Choosing a role enables Set; the combo is disabled while a tree node is being read.
        /// </summary>
        internal virtual ComboBox ComponentType
        {
            get
            {
                return _ComponentType;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = ComponentType_SelectedIndexChanged;
                if (_ComponentType != null)
                {
                    _ComponentType.SelectedIndexChanged -= handler;
                }

                _ComponentType = value;
                if (_ComponentType != null)
                {
                    _ComponentType.SelectedIndexChanged += handler;
                }
            }
        }

        private ComboBox _ComponentType;
        internal virtual System.Windows.Forms.Button setbutton
        {
            get
            {
                return _setbutton;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = setbutton_Click;
                if (_setbutton != null)
                {
                    _setbutton.Click -= handler;
                }

                _setbutton = value;
                if (_setbutton != null)
                {
                    _setbutton.Click += handler;
                }
            }
        }

        private System.Windows.Forms.Button _setbutton;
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

        private Label _Label5;
        /// <summary>
        /// TextChanged keeps CurrentProfile.WindowTitle in step with this box, so a typed title
        /// becomes the registry value name and the store rule on the next Set.
        /// </summary>
        internal virtual TextBox windowname
        {
            get
            {
                return _windowname;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler handler = windowname_TextChanged;
                if (_windowname != null)
                {
                    _windowname.TextChanged -= handler;
                }

                _windowname = value;
                if (_windowname != null)
                {
                    _windowname.TextChanged += handler;
                }
            }
        }

        private TextBox _windowname;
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

        private Label _Label7;
        internal virtual TextBox aid
        {
            get
            {
                return _aid;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _aid = value;
            }
        }

        private TextBox _aid;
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

        private Label _Label6;
        /// <summary>
        /// Shown for reference only; setbutton_Click does not copy it into the profile.
        /// </summary>
        internal virtual TextBox ControlName
        {
            get
            {
                return _ControlName;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _ControlName = value;
            }
        }

        private TextBox _ControlName;
        /// <summary>
        /// Read by setbutton_Click into AutoEnter of the chosen role; reset to unchecked whenever a
        /// tree node is selected.
        /// </summary>
        internal virtual CheckBox autoenter
        {
            get
            {
                return _autoenter;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _autoenter = value;
            }
        }

        private CheckBox _autoenter;
        internal virtual CheckBox autotab
        {
            get
            {
                return _autotab;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _autotab = value;
            }
        }

        private CheckBox _autotab;
        // Typed object so that the form loads where UI Automation is missing; cast where used.
        private object javaWindow;
        /// <summary>
        /// Identity built for the node last selected in the tree. setbutton_Click hands this same
        /// object to whichever role is chosen, then overwrites its fields from the text boxes.
        /// </summary>
        private ElementIdentity SelectedComponent;
        /// <summary>
        /// Profile being assembled. Its roles are reset when another window is chosen, and it is
        /// serialized in full on each successful Set.
        /// </summary>
        private LoginProfile CurrentProfile;
        /// <summary>
        /// Loads and saves the store file. DataSafe holds the list it read, which
        /// AddDomainData2List edits and writes back.
        /// </summary>
        private safe MySafe
        {
            get
            {
                return _MySafe;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _MySafe = value;
            }
        }

        private safe _MySafe;
        /// <summary>
        /// Working copy of MySafe.DataSafe after a successful load; starts empty.
        /// </summary>
        private List<VaultDomain> MyData;
        /// <summary>
        /// Store file path, filled by SetDefaultDatafilePath on the first Set that reaches the
        /// store.
        /// </summary>
        private string DataFilePath;
        /// <summary>
        /// Executable path of the process owning the last inspected element. It is cleared on
        /// window change and saved as ExeFile when it still names an existing file.
        /// </summary>
        private string CurrentFile;
        /// <summary>
        /// Fields get their start values before InitializeComponent runs, and InitializeComponent's
        /// property setters then attach the remaining control handlers.
        /// </summary>
        public WindowMonitorConfig()
        {
            Load += WindowMonitorConfig_Load;
            javaWindow = null;
            SelectedComponent = null;
            CurrentProfile = new LoginProfile();
            MySafe = new safe();
            MyData = new List<VaultDomain>();
            DataFilePath = "";
            CurrentFile = "";
            InitializeComponent();
        }

        /// <summary>
        /// Fills the role list and the window list. The window combo stays disabled while it fills,
        /// and Set stays disabled until a role is chosen.
        /// </summary>
        private void WindowMonitorConfig_Load(object sender, EventArgs e)
        {
            WindowTitles.Enabled = false;
            WindowTitles.Items.Clear();
            WindowTitles.Sorted = true;
            var titles = new Dictionary<int, string>();
            setbutton.Enabled = false;
            try
            {
                ComponentType.Items.Clear();
                // These four entries, lowercased, are the cases setbutton_Click switches on.
                ComponentType.Items.Add("Username");
                ComponentType.Items.Add("Password");
                ComponentType.Items.Add("Login");
                ComponentType.Items.Add("PreClick");
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Only the values of the returned dictionary are used. Blank or whitespace-only
                // titles are skipped and the rest are trimmed. Nothing removes repeats, so two
                // windows with one title give two identical entries.
                titles = WindowsMonitorHelper.WindowsTitles();
                if (titles.Count > 0)
                {
                    foreach (var item in titles)
                    {
                        // Each title is guarded on its own, so one bad entry does not stop the
                        // rest.
                        try
                        {
                            if (item.Value != null && Operators.CompareString(item.Value.Trim(), "", false) != 0)
                            {
                                WindowTitles.Items.Add(item.Value.Trim());
                            }
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            // Re-enabled even when listing failed, in which case the list is empty.
            WindowTitles.Enabled = true;
        }

        /// <summary>
        /// Searches the desktop's direct children for the first window whose Name equals the title
        /// exactly, stores it in javaWindow and builds the tree from it. If none matches, the tree
        /// stays empty and javaWindow is null, and the test buttons then skip bringing a window
        /// forward.
        /// </summary>
        public void LoadWindowToTree(string windowTitle)
        {
            TreeView1.Nodes.Clear();
            var conWindow = new PropertyCondition(AutomationElement.NameProperty, windowTitle);
            javaWindow = AutomationElement.RootElement.FindFirst(TreeScope.Children, conWindow);
            if (javaWindow != null)
            {
                // Root text looks like "[ControlType.Window] Sign in"; child nodes drop the
                // "ControlType." prefix.
                string name = string.Format("[{0}] {1}", ((AutomationElement)javaWindow).Current.ControlType.ProgrammaticName, ((AutomationElement)javaWindow).Current.Name);
                var root = new TreeNode(name);
                root.Tag = javaWindow;
                TreeView1.Nodes.Add(root);
                PopulateTree((AutomationElement)javaWindow, root);
                root.Expand();
            }
        }

        /// <summary>
        /// Depth-first walk over the raw view, so it shows elements that the control and content
        /// views would hide. Each child is fully recursed before its next sibling is fetched. Name
        /// and type are read in separate try blocks, so an element that refuses one still gets a
        /// node, for example "[Edit]" with no name or "[Button] OK". An exception from the walker
        /// itself ends the loop for this level and keeps the nodes added so far.
        /// </summary>
        private void PopulateTree(AutomationElement parentElement, TreeNode parentNode)
        {
            try
            {
                var walker = TreeWalker.RawViewWalker;
                AutomationElement child = walker.GetFirstChild(parentElement);
                while (child != null)
                {
                    string cname = "";
                    string cptype = "";
                    try
                    {
                        cname = child.Current.Name;
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        cptype = child.Current.ControlType.ProgrammaticName.Replace("ControlType.", "");
                    }
                    catch (Exception ex)
                    {
                    }

                    string nodeText = string.IsNullOrEmpty(cname) ? string.Format("[{0}]", cptype) : string.Format("[{0}] {1}", cptype, cname);
                    var node = new TreeNode(nodeText);
                    // The element is kept in Tag, and every later handler reads it back from
                    // there.
                    node.Tag = child;
                    parentNode.Nodes.Add(node);
                    PopulateTree(child, node);
                    child = walker.GetNextSibling(child);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Returns the executable path of the process that owns the element and also stores it in
        /// CurrentFile. The path is kept only if it contains a backslash and the file exists. Any
        /// failure, such as a process that has exited or whose main module cannot be read, returns
        /// an empty string and leaves CurrentFile unchanged.
        /// </summary>
        private string GetElementOwnerInfo(AutomationElement element)
        {
            string FullPath = "";
            try
            {
                if (element != null)
                {
                    if (element.Current.ProcessId > 0)
                    {
                        var proc = Process.GetProcessById(element.Current.ProcessId);
                        string processName = proc.ProcessName;
                        string filePathToDefineTarget = proc.MainModule.FileName;
                        if (filePathToDefineTarget != null && filePathToDefineTarget.Contains("\\") && File.Exists(filePathToDefineTarget))
                        {
                            FullPath = filePathToDefineTarget;
                            CurrentFile = filePathToDefineTarget;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return FullPath;
        }

        /// <summary>
        /// Choosing another window discards every role picked so far, along with the owner file, so
        /// a profile never mixes controls from two windows. PreClick is cleared here too, so an
        /// earlier PreClick choice does not carry over.
        /// </summary>
        private void WindowTitles_SelectedIndexChanged(object sender, EventArgs e)
        {
            string SelWindowTitle = "";
            try
            {
                CurrentFile = "";
                CurrentProfile.WindowTitle = "";
                CurrentProfile.ProfileName = "";
                CurrentProfile.PassField = null;
                CurrentProfile.LoginButton = null;
                CurrentProfile.UserField = null;
                CurrentProfile.PreClick = null;
                SelectedComponent = null;
            }
            catch (Exception ex)
            {
            }

            try
            {
                // SelectedIndex is -1 when the selection is cleared. Indexing then throws, the
                // catch leaves the title empty, and nothing is loaded.
                SelWindowTitle = Conversions.ToString(WindowTitles.Items[WindowTitles.SelectedIndex]);
            }
            catch (Exception ex)
            {
            }

            try
            {
                if (SelWindowTitle != null && Operators.CompareString(SelWindowTitle, "", false) != 0)
                {
                    // Setting windowname raises its TextChanged event, which puts the title back
                    // into CurrentProfile.WindowTitle after the reset above.
                    windowname.Text = SelWindowTitle;
                    LoadWindowToTree(SelWindowTitle);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Clears every detail field and both checkboxes before reading the new node, so nothing
        /// shown belongs to an earlier node. The role list is disabled during the update and
        /// enabled again at the end.
        /// </summary>
        private void TreeView1_AfterSelect(object sender, TreeViewEventArgs e)
        {
            ComponentType.Enabled = false;
            var element = e.Node.Tag as AutomationElement;
            ControlHelpText.Text = "";
            ControlType.Text = "";
            ControlPath.Text = "";
            ControlName.Text = "";
            autoenter.Checked = false;
            autotab.Checked = false;
            aid.Text = "";
            if (element != null)
            {
                try
                {
                    // Called for its side effect on CurrentFile; the returned path is not used
                    // here.
                    GetElementOwnerInfo(element);
                }
                catch (Exception ex)
                {
                }

                // View properties
                try
                {
                    var flashElement = e.Node.Tag as AutomationElement;
                    if (flashElement != null)
                    {
                        FlashElement(flashElement);
                        // SelectedComponent is replaced even when the identity comes back without
                        // a Path. The fields then stay empty, and a later Set copies those empty
                        // values.
                        SelectedComponent = new ElementIdentity(element, (AutomationElement)javaWindow);
                        if (SelectedComponent != null && SelectedComponent.Path != null && Operators.CompareString(SelectedComponent.Path, "", false) != 0)
                        {
                            ControlHelpText.Text = SelectedComponent.HelpText;
                            ControlType.Text = SelectedComponent.ControlTypeName;
                            ControlPath.Text = SelectedComponent.Path;
                            // The name comes from the live element, not from the identity.
                            ControlName.Text = element.Current.Name;
                            aid.Text = SelectedComponent.AutomationId;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }

            ComponentType.Enabled = true;
        }

        /// <summary>
        /// Sends the text in txtInput to the selected element. ValuePattern sets the value
        /// directly; an element without it receives the text as keystrokes after the target window
        /// is brought forward and the element is focused. If anything in the first attempt throws,
        /// including SetValue on an element that refuses it, the keystroke route is tried once
        /// more.
        /// </summary>
        private void Button1_Click(object sender, EventArgs e)
        {
            if (TreeView1.SelectedNode != null)
            {
                var element = TreeView1.SelectedNode.Tag as AutomationElement;
                string textToSend = txtInput.Text;
                if (element != null)
                {
                    try
                    {
                        ValuePattern valuePattern = null;
                        try
                        {
                            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out object valuePatternObj))
                            {
                                valuePattern = (ValuePattern)valuePatternObj;
                                // Set focus and text
                                element.SetFocus();
                                valuePattern.SetValue(textToSend);
                            }
                            else
                            {
                                // Focus on element first
                                if (javaWindow != null)
                                    WindowsMonitorHelper.BringToForeground((AutomationElement)javaWindow);
                                element.SetFocus();
                                Thread.Sleep(100);
                                // SendWait types into whichever window has focus and reads
                                // characters such as +, ^, %, ~ and braces as key codes, so such
                                // text is not typed literally.
                                SendKeys.SendWait(textToSend);
                            }
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                if (javaWindow != null)
                                    WindowsMonitorHelper.BringToForeground((AutomationElement)javaWindow);

                                element.SetFocus();
                                Thread.Sleep(100);
                                SendKeys.SendWait(textToSend);
                            }
                            catch (Exception exInner)
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Clicks the selected element, using InvokePattern when the element supports it and
        /// otherwise a real left click at its clickable point.
        /// </summary>
        private void btnClickElement_Click(object sender, EventArgs e)
        {
            if (TreeView1.SelectedNode != null)
            {
                var element = TreeView1.SelectedNode.Tag as AutomationElement;
                if (element != null)
                {
                    try
                    {
                        object patternObj;
                        if (element.TryGetCurrentPattern(InvokePattern.Pattern, out patternObj))
                        {
                            var invokePattern = (InvokePattern)patternObj;
                            element.SetFocus();
                            invokePattern.Invoke();
                        }
                        else
                        {
                            if (javaWindow != null)
                                WindowsMonitorHelper.BringToForeground((AutomationElement)javaWindow);
                            // GetClickablePoint throws when the element has no clickable point,
                            // and the catch then repeats the physical click route.
                            var pt = element.GetClickablePoint();
                            // Screen coordinates are rounded to whole pixels. For example, (412.5,
                            // 300.7) becomes (412, 301), because Math.Round rounds halves to even.
                            Cursor.Position = new Point((int)Math.Round(pt.X), (int)Math.Round(pt.Y));
                            Thread.Sleep(100);
                            // No coordinates are passed, so the press and release rely on the
                            // cursor having been moved onto the element first.
                            WindowsMonitorHelper.mouse_event(WindowsMonitorHelper.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
                            WindowsMonitorHelper.mouse_event(WindowsMonitorHelper.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (javaWindow != null)
                                WindowsMonitorHelper.BringToForeground((AutomationElement)javaWindow);

                            var pt = element.GetClickablePoint();
                            Cursor.Position = new Point((int)Math.Round(pt.X), (int)Math.Round(pt.Y));
                            Thread.Sleep(50);
                            WindowsMonitorHelper.mouse_event(WindowsMonitorHelper.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, 0);
                            WindowsMonitorHelper.mouse_event(WindowsMonitorHelper.MOUSEEVENTF_LEFTUP, 0, 0, 0, 0);
                        }
                        catch (Exception inner)
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows a HighlightingFrame over the element's bounding rectangle for half a second. As an
        /// async void method it returns to its caller at the await, so TreeView1_AfterSelect fills
        /// the fields without waiting. The frame is disposed after hiding or on any failure, and a
        /// rectangle without positive width and height is skipped.
        /// </summary>
        private async void FlashElement(AutomationElement el)
        {
            try
            {
                var rect = el.Current.BoundingRectangle;
                if (rect.Width > 0d & rect.Height > 0d)
                {
                    var frame = new HighlightingFrame(rect);
                    try
                    {
                        frame.Show();
                        // The await resumes on the UI thread, so the form keeps handling messages
                        // during the delay.
                        await Task.Delay(500);
                        frame.Hide();
                    }
                    finally
                    {
                        if (frame != null)
                            frame.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Set becomes available only after a role is chosen. Set itself does nothing when no tree
        /// node is selected.
        /// </summary>
        private void ComponentType_SelectedIndexChanged(object sender, EventArgs e)
        {
            setbutton.Enabled = true;
        }

        /// <summary>
        /// Marks the selected tree node as one of four login roles, copies the shown fields into
        /// the profile, and saves the profile to the registry and the local store. Only one node
        /// per role carries its tag, because ClearMarkings strips that tag from the whole tree
        /// first. If no node is selected, the method returns at once and nothing is changed or
        /// saved.
        /// </summary>
        private void setbutton_Click(object sender, EventArgs e)
        {
            if (TreeView1.SelectedNode == null)
                return;
            bool EditFinished = false;
            // The role comes from the combo text, lowercased and trimmed, so "PreClick" matches
            // "preclick". Text typed into the combo that matches no case leaves EditFinished
            // false, and nothing is saved.
            string CompType = ComponentType.Text.ToLower().Trim();
            switch (CompType ?? "")
            {
                case "username":
                    {
                        // Marking example: a node "[USER] [Edit] Name" chosen again as Username is
                        // first stripped by ClearMarkings to "[Edit] Name" and then gets "[USER] "
                        // back. The Replace calls drop any other role tag from this node, so it
                        // carries one tag at a time.
                        ClearMarkings(TreeView1.Nodes, "[USER]");
                        TreeView1.SelectedNode.BackColor = Color.LightBlue;
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[PASSWORD] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[LOGIN] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[PreClick] ", "");
                        TreeView1.SelectedNode.Text = "[USER] " + TreeView1.SelectedNode.Text;

                        // The profile holds the same ElementIdentity object, so the copies below
                        // also write into SelectedComponent. If it is null, the first assignment
                        // throws and the catch skips the rest, including the window title, while
                        // EditFinished still becomes true.
                        CurrentProfile.UserField = SelectedComponent;
                        try
                        {
                            CurrentProfile.UserField.HelpText = ControlHelpText.Text;
                            CurrentProfile.UserField.ControlTypeName = ControlType.Text;
                            CurrentProfile.UserField.Path = ControlPath.Text;
                            CurrentProfile.UserField.AutomationId = aid.Text;
                            CurrentProfile.UserField.AutoEnter = autoenter.Checked;
                            CurrentProfile.UserField.AutoTAB = autotab.Checked;
                            CurrentProfile.WindowTitle = windowname.Text.Trim();
                        }
                        catch (Exception ex)
                        {
                        }

                        EditFinished = true;
                        break;
                    }

                case "password":
                    {
                        ClearMarkings(TreeView1.Nodes, "[PASSWORD]");
                        TreeView1.SelectedNode.BackColor = Color.LightGreen;
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[USER] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[LOGIN] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[PreClick] ", "");
                        TreeView1.SelectedNode.Text = "[PASSWORD] " + TreeView1.SelectedNode.Text;
                        CurrentProfile.PassField = SelectedComponent;
                        try
                        {
                            CurrentProfile.PassField.HelpText = ControlHelpText.Text;
                            CurrentProfile.PassField.ControlTypeName = ControlType.Text;
                            CurrentProfile.PassField.Path = ControlPath.Text;
                            CurrentProfile.PassField.AutomationId = aid.Text;
                            CurrentProfile.PassField.AutoEnter = autoenter.Checked;
                            CurrentProfile.PassField.AutoTAB = autotab.Checked;
                            CurrentProfile.WindowTitle = windowname.Text.Trim();
                        }
                        catch (Exception ex)
                        {
                        }

                        EditFinished = true;
                        break;
                    }

                case "login":
                    {
                        ClearMarkings(TreeView1.Nodes, "[LOGIN]");
                        TreeView1.SelectedNode.BackColor = Color.LightYellow;
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[USER] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[PASSWORD] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[PreClick] ", "");
                        TreeView1.SelectedNode.Text = "[LOGIN] " + TreeView1.SelectedNode.Text;
                        CurrentProfile.LoginButton = SelectedComponent;
                        try
                        {
                            CurrentProfile.LoginButton.HelpText = ControlHelpText.Text;
                            CurrentProfile.LoginButton.ControlTypeName = ControlType.Text;
                            CurrentProfile.LoginButton.Path = ControlPath.Text;
                            CurrentProfile.LoginButton.AutomationId = aid.Text;
                            CurrentProfile.LoginButton.AutoEnter = autoenter.Checked;
                            CurrentProfile.LoginButton.AutoTAB = autotab.Checked;
                            CurrentProfile.WindowTitle = windowname.Text.Trim();
                        }
                        catch (Exception ex)
                        {
                        }

                        EditFinished = true;
                        break;
                    }

                case "preclick":
                    {
                        // The PreClick tag keeps its mixed case, and ClearMarkings and the Replace
                        // calls must match it exactly.
                        ClearMarkings(TreeView1.Nodes, "[PreClick]");
                        TreeView1.SelectedNode.BackColor = Color.LightGray;
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[USER] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[PASSWORD] ", "");
                        TreeView1.SelectedNode.Text = TreeView1.SelectedNode.Text.Replace("[LOGIN] ", "");
                        TreeView1.SelectedNode.Text = "[PreClick] " + TreeView1.SelectedNode.Text;
                        CurrentProfile.PreClick = SelectedComponent;
                        try
                        {
                            CurrentProfile.PreClick.HelpText = ControlHelpText.Text;
                            CurrentProfile.PreClick.ControlTypeName = ControlType.Text;
                            CurrentProfile.PreClick.Path = ControlPath.Text;
                            CurrentProfile.PreClick.AutoEnter = autoenter.Checked;
                            CurrentProfile.PreClick.AutoTAB = autotab.Checked;
                            CurrentProfile.PreClick.AutomationId = aid.Text;
                            CurrentProfile.WindowTitle = windowname.Text.Trim();
                        }
                        catch (Exception ex)
                        {
                        }

                        EditFinished = true;
                        break;
                    }
            }

            try
            {
                // Saving needs a recognized role and a non-empty window title; CompareString
                // treats a null title like an empty one.
                if (EditFinished & Operators.CompareString(CurrentProfile.WindowTitle, "", false) != 0)
                {
                    string profileJSON = "";
                    try
                    {
                        // The whole profile is serialized, so each Set saves every role assigned
                        // so far, not only the one just chosen.
                        profileJSON = WindowsMonitorHelper.SerializeProfile(ref CurrentProfile);
                        if (profileJSON != null && Operators.CompareString(profileJSON.Trim(), "", false) != 0)
                        {
                            try
                            {
                                // There is one registry value per window title, so a later Set for
                                // the same title replaces it. A registry failure is ignored, and
                                // the store update below still runs.
                                PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\LegacyProfile\\" + CurrentProfile.WindowTitle, true, false, profileJSON);
                            }
                            catch (Exception ex)
                            {
                            }

                            try
                            {
                                SetDefaultDatafilePath();
                                // The store changes only after LoadDataFromFile succeeds, so the
                                // list written back starts from the file's current content.
                                if (MySafe.LoadDataFromFile(DataFilePath))
                                {
                                    MyData = MySafe.DataSafe;
                                    if (MyData != null)
                                    {
                                        AddDomainData(CurrentProfile.WindowTitle, profileJSON);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Falls back to a default store path when no usable path is set. A path with no backslash
        /// is treated as unusable. The default is the MiteTia folder under LocalApplicationData,
        /// plus WebSSOStore.json. If the folder cannot be created, DataFilePath stays empty.
        /// </summary>
        private void SetDefaultDatafilePath()
        {
            // Once set, the path contains a backslash, so later calls keep it and skip the folder
            // steps.
            if (DataFilePath == null)
                DataFilePath = "";
            if (!DataFilePath.Contains("\\"))
                DataFilePath = "";
            try
            {
                if (Operators.CompareString(DataFilePath.Trim(), "", false) == 0)
                {
                    string fpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiteTia");
                    if (!Directory.Exists(fpath))
                    {
                        Directory.CreateDirectory(fpath);
                    }

                    if (Directory.Exists(fpath))
                    {
                        // A separator is added before the file name when the folder path lacks
                        // one.
                        if (!fpath.EndsWith("\\"))
                            fpath += "\\";
                        fpath += "WebSSOStore.json";
                        DataFilePath = fpath;
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Recursively visits every node in the collection and its descendants. A node counts as
        /// marked only if its text starts with the tag. Every occurrence of the tag plus one space
        /// is then removed, and the node's colors are reset. For example, "[LOGIN] [Button] OK"
        /// with tag "[LOGIN]" becomes "[Button] OK".
        /// </summary>
        private void ClearMarkings(TreeNodeCollection nodes, string tagToRemove)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Text.StartsWith(tagToRemove))
                {
                    node.Text = node.Text.Replace(tagToRemove + " ", "");
                    node.BackColor = Color.Empty;
                    node.ForeColor = Color.Black;
                }

                if (node.Nodes.Count > 0)
                {
                    ClearMarkings(node.Nodes, tagToRemove);
                }
            }
        }

        private void windowname_TextChanged(object sender, EventArgs e)
        {
            // Stored untrimmed here; setbutton_Click stores the trimmed text when a role is
            // copied.
            CurrentProfile.WindowTitle = windowname.Text;
        }

        /// <summary>
        /// Builds a store entry for the window title and hands it to AddDomainData2List. The
        /// serialized profile must be non-empty and contain both "{" and "}", or nothing is added.
        /// The entry's DomainRule and its single Contains path rule both use the trimmed title, and
        /// the profile text goes into LegacyFormSelector.
        /// </summary>
        private void AddDomainData(string DomainName, string LegacyFormSelector)
        {
            try
            {
                bool MatchExactHost = true;
                string NOTES = "";
                if (DomainName == null)
                    DomainName = "";
                if (NOTES == null)
                    NOTES = "";
                DomainName = DomainName.Trim();
                if (Operators.CompareString(DomainName, "", false) != 0 & Operators.CompareString(LegacyFormSelector, "", false) != 0)
                {
                    var B = new VaultDomain();
                    if (LegacyFormSelector.Contains("{") && LegacyFormSelector.Contains("}"))
                    {
                        var path = new PathRule();
                        path.MatchType = "Contains";
                        path.Pattern = DomainName;
                        B.AllowedPaths.Add(path);
                        B.DomainRule = DomainName.Trim();
                        B.Notes = NOTES.Trim();
                        B.LegacyFormSelector = LegacyFormSelector;
                        // MatchExactHost is set to true above, so the entry gets ExactHost mode.
                        if (MatchExactHost == true)
                        {
                            B.MatchMode = "ExactHost";
                        }
                        else
                        {
                            B.MatchMode = "Wildcard";
                        }

                        try
                        {
                            // ExeFile is set only when CurrentFile still names an existing file;
                            // otherwise the entry has no executable.
                            if (CurrentFile != null && CurrentFile.Contains("\\") && File.Exists(CurrentFile))
                            {
                                B.ExeFile = CurrentFile;
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        AddDomainData2List(B);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Inserts or replaces an entry by DomainRule, compared trimmed and case-insensitively. For
        /// example, an existing "Sign in" entry is replaced at the same index by a new "sign in "
        /// entry; otherwise the entry is appended. Only the first match is replaced, entries with
        /// an empty rule are ignored, and the list is written to DataFilePath right after each
        /// change.
        /// </summary>
        private void AddDomainData2List(VaultDomain tdom)
        {
            try
            {
                if (tdom != null && tdom.DomainRule != null && Operators.CompareString(tdom.DomainRule.Trim(), "", false) != 0)
                {
                    int cnt = MyData.Count;
                    if (cnt > 0)
                    {
                        bool FoundRule = false;
                        for (int i = 0, loopTo = cnt - 1; i <= loopTo; i++)
                        {
                            if (Operators.CompareString(MyData[i].DomainRule.Trim().ToLower(), tdom.DomainRule.Trim().ToLower(), false) == 0)
                            {
                                MyData[i] = tdom;
                                FoundRule = true;
                                if (MyData.Count > 0)
                                {
                                    MySafe.DataSafe = MyData;
                                    MySafe.SaveDataToFile(DataFilePath, true);
                                }

                                break;
                            }
                        }

                        if (FoundRule == false)
                        {
                            MyData.Add(tdom);
                            if (MyData.Count > 0)
                            {
                                MySafe.DataSafe = MyData;
                                MySafe.SaveDataToFile(DataFilePath, true);
                            }
                        }
                    }
                    else
                    {
                        MyData.Add(tdom);
                        if (MyData.Count > 0)
                        {
                            MySafe.DataSafe = MyData;
                            MySafe.SaveDataToFile(DataFilePath, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
