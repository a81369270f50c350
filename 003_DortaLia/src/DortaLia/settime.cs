using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Sets the machine's date, time and time zone from the logon screen. The zone is applied
    /// first, so the time entered is read as local time in the new zone.
    /// </summary>
    [DesignerGenerated()]
    internal class settime : Form
    {
        /// <summary>
        /// Windows enables the system-time privilege itself for this call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetLocalTime", SetLastError = true)]
        private static extern bool SetLocalTime(ref TimeZoneHelper.SYSTEMTIME lpSystemTime);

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

        public settime()
        {
            Load += settime_Load;
            InitializeComponent();
        }

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            this.DateLabel = new System.Windows.Forms.Label();
            this.DatePicker = new System.Windows.Forms.DateTimePicker();
            this.TimeLabel = new System.Windows.Forms.Label();
            this.TimePicker = new System.Windows.Forms.DateTimePicker();
            this.ZoneLabel = new System.Windows.Forms.Label();
            this.TimeZones = new System.Windows.Forms.ComboBox();
            this.StatusLabel = new System.Windows.Forms.Label();
            this.SetButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // DateLabel
            // 
            this.DateLabel.Location = new System.Drawing.Point(12, 15);
            this.DateLabel.Name = "DateLabel";
            this.DateLabel.Size = new System.Drawing.Size(80, 20);
            this.DateLabel.TabIndex = 0;
            this.DateLabel.Text = "Date";
            // 
            // DatePicker
            // 
            this.DatePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.DatePicker.Location = new System.Drawing.Point(100, 12);
            this.DatePicker.Name = "DatePicker";
            this.DatePicker.Size = new System.Drawing.Size(160, 20);
            this.DatePicker.TabIndex = 1;
            // 
            // TimeLabel
            // 
            this.TimeLabel.Location = new System.Drawing.Point(12, 45);
            this.TimeLabel.Name = "TimeLabel";
            this.TimeLabel.Size = new System.Drawing.Size(80, 20);
            this.TimeLabel.TabIndex = 2;
            this.TimeLabel.Text = "Time";
            // 
            // TimePicker
            // 
            this.TimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.TimePicker.Location = new System.Drawing.Point(100, 42);
            this.TimePicker.Name = "TimePicker";
            this.TimePicker.ShowUpDown = true;
            this.TimePicker.Size = new System.Drawing.Size(160, 20);
            this.TimePicker.TabIndex = 3;
            // 
            // ZoneLabel
            // 
            this.ZoneLabel.Location = new System.Drawing.Point(12, 75);
            this.ZoneLabel.Name = "ZoneLabel";
            this.ZoneLabel.Size = new System.Drawing.Size(80, 20);
            this.ZoneLabel.TabIndex = 4;
            this.ZoneLabel.Text = "Time zone";
            // 
            // TimeZones
            // 
            this.TimeZones.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.TimeZones.Location = new System.Drawing.Point(100, 72);
            this.TimeZones.Name = "TimeZones";
            this.TimeZones.Size = new System.Drawing.Size(360, 21);
            this.TimeZones.TabIndex = 5;
            // 
            // StatusLabel
            // 
            this.StatusLabel.Location = new System.Drawing.Point(12, 108);
            this.StatusLabel.Name = "StatusLabel";
            this.StatusLabel.Size = new System.Drawing.Size(448, 20);
            this.StatusLabel.TabIndex = 6;
            // 
            // SetButton
            // 
            this.SetButton.Location = new System.Drawing.Point(304, 136);
            this.SetButton.Name = "SetButton";
            this.SetButton.Size = new System.Drawing.Size(75, 26);
            this.SetButton.TabIndex = 7;
            this.SetButton.Text = "Set";
            this.SetButton.UseVisualStyleBackColor = true;
            // 
            // CloseButton
            // 
            this.CloseButton.Location = new System.Drawing.Point(385, 136);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(75, 26);
            this.CloseButton.TabIndex = 8;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            // 
            // settime
            // 
            this.AcceptButton = this.SetButton;
            this.CancelButton = this.CloseButton;
            this.ClientSize = new System.Drawing.Size(472, 174);
            this.Controls.Add(this.DateLabel);
            this.Controls.Add(this.DatePicker);
            this.Controls.Add(this.TimeLabel);
            this.Controls.Add(this.TimePicker);
            this.Controls.Add(this.ZoneLabel);
            this.Controls.Add(this.TimeZones);
            this.Controls.Add(this.StatusLabel);
            this.Controls.Add(this.SetButton);
            this.Controls.Add(this.CloseButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "settime";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Date and time";
            this.ResumeLayout(false);
        }

        internal virtual Label DateLabel { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual DateTimePicker DatePicker { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual Label TimeLabel { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual DateTimePicker TimePicker { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual Label ZoneLabel { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual ComboBox TimeZones { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }
        internal virtual Label StatusLabel { get; [MethodImpl(MethodImplOptions.Synchronized)] set; }

        internal virtual Button SetButton
        {
            get
            {
                return _SetButton;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = SetButton_Click;
                if (_SetButton != null)
                {
                    _SetButton.Click -= eventHandler;
                }

                _SetButton = value;
                if (_SetButton != null)
                {
                    _SetButton.Click += eventHandler;
                }
            }
        }

        private Button _SetButton;

        internal virtual Button CloseButton
        {
            get
            {
                return _CloseButton;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                EventHandler eventHandler = CloseButton_Click;
                if (_CloseButton != null)
                {
                    _CloseButton.Click -= eventHandler;
                }

                _CloseButton = value;
                if (_CloseButton != null)
                {
                    _CloseButton.Click += eventHandler;
                }
            }
        }

        private Button _CloseButton;

        /// <summary>
        /// Shows the current date and time and lists the machine's time zones with the current one
        /// selected. The registry key name of a zone is also the name tzutil takes.
        /// </summary>
        private void settime_Load(object sender, EventArgs e)
        {
            DatePicker.Value = DateTime.Now;
            TimePicker.Value = DateTime.Now;
            TimeZones.Items.Clear();
            try
            {
                string localId = TimeZoneInfo.Local.Id;
                foreach (TimeZoneInfo zone in TimeZoneInfo.GetSystemTimeZones())
                {
                    TimeZoneEntry entry = new TimeZoneEntry();
                    entry.DisplayName = zone.DisplayName;
                    entry.Id = zone.Id;
                    entry.TzUtilName = zone.Id;
                    int index = TimeZones.Items.Add(entry);
                    if (Operators.CompareString(zone.Id, localId, false) == 0)
                    {
                        TimeZones.SelectedIndex = index;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Applies a zone other than the current one, falling back to tzutil when the registry
        /// record cannot be applied, then sets the clock. Each failure is caught and only shown in
        /// the status line.
        /// </summary>
        private void SetButton_Click(object sender, EventArgs e)
        {
            bool zoneSet = true;
            bool timeSet = false;
            TimeZoneEntry entry = TimeZones.SelectedItem as TimeZoneEntry;
            if (entry != null && Operators.CompareString(entry.Id, TimeZoneInfo.Local.Id, false) != 0)
            {
                try
                {
                    PrivilegeEnabler.EnablePrivilege("SeTimeZonePrivilege");
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                zoneSet = TimeZoneHelper.ApplyTimeZone(entry.Id);
                if (!zoneSet)
                {
                    zoneSet = RunTzUtil(entry.TzUtilName);
                }
                TimeZoneInfo.ClearCachedData();
            }

            try
            {
                DateTime when = DatePicker.Value.Date + TimePicker.Value.TimeOfDay;
                TimeZoneHelper.SYSTEMTIME st = new TimeZoneHelper.SYSTEMTIME();
                st.wYear = checked((ushort)when.Year);
                st.wMonth = checked((ushort)when.Month);
                st.wDayOfWeek = checked((ushort)when.DayOfWeek);
                st.wDay = checked((ushort)when.Day);
                st.wHour = checked((ushort)when.Hour);
                st.wMinute = checked((ushort)when.Minute);
                st.wSecond = checked((ushort)when.Second);
                timeSet = SetLocalTime(ref st);
            }
            catch (Exception ex2)
            {
                // Where kernel32 is missing the call throws; the clock stays as it is.
                ProjectData.SetProjectError(ex2);
                timeSet = false;
                ProjectData.ClearProjectError();
            }

            if (!zoneSet)
            {
                StatusLabel.Text = "The time zone could not be set.";
            }
            else if (!timeSet)
            {
                StatusLabel.Text = "The date and time could not be set.";
            }
            else
            {
                StatusLabel.Text = "Date, time and time zone set.";
            }
        }

        /// <summary>
        /// Runs "tzutil /s name" and waits up to ten seconds; true when it exits with 0. Where
        /// tzutil does not exist the start throws and the result is false.
        /// </summary>
        private static bool RunTzUtil(string name)
        {
            bool result = false;
            try
            {
                if (name != null && Operators.CompareString(name.Trim(), "", false) != 0)
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo("tzutil.exe", "/s \"" + name + "\"");
                    startInfo.UseShellExecute = false;
                    startInfo.CreateNoWindow = true;
                    using (Process process = Process.Start(startInfo))
                    {
                        result = process.WaitForExit(10000) && process.ExitCode == 0;
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
