using System;
using System.Windows.Automation;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// What identifies one control of a login window: its index path from the window and the
    /// properties read from it, plus the keys sent after its text is filled in. Stored as JSON.
    /// </summary>
    internal class ElementIdentity
    {
        private string _Path;
        private string _ControlTypeName;
        private string _HelpText;
        private string _AutomationId;
        private string _ControlName;
        private bool _AutoEnter;
        private bool _AutoTAB;

        /// <summary>
        /// Used by the JSON reader; every text starts empty.
        /// </summary>
        public ElementIdentity()
        {
            _Path = "";
            _ControlTypeName = "";
            _HelpText = "";
            _AutomationId = "";
            _ControlName = "";
        }

        /// <summary>
        /// Reads the element's path relative to root and its properties. A property that cannot be
        /// read stays empty.
        /// </summary>
        public ElementIdentity(AutomationElement element, AutomationElement root) : this()
        {
            try
            {
                Path = WindowsMonitorHelper.GetElementIndexPath(element, root);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                ControlTypeName = element.Current.ControlType.ProgrammaticName;
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            try
            {
                HelpText = element.Current.HelpText;
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
            try
            {
                AutomationId = element.Current.AutomationId;
            }
            catch (Exception ex4)
            {
                ProjectData.SetProjectError(ex4);
                ProjectData.ClearProjectError();
            }
            try
            {
                ControlName = element.Current.Name;
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Comma-separated index paths such as "1/0/3/0/0,1/0/3/0/1/0"; each is tried in turn.
        /// </summary>
        public string Path
        {
            get
            {
                return _Path;
            }

            set
            {
                _Path = value;
            }
        }

        /// <summary>
        /// The ProgrammaticName, for example "ControlType.Edit".
        /// </summary>
        public string ControlTypeName
        {
            get
            {
                return _ControlTypeName;
            }

            set
            {
                _ControlTypeName = value;
            }
        }

        public string HelpText
        {
            get
            {
                return _HelpText;
            }

            set
            {
                _HelpText = value;
            }
        }

        public string AutomationId
        {
            get
            {
                return _AutomationId;
            }

            set
            {
                _AutomationId = value;
            }
        }

        public string ControlName
        {
            get
            {
                return _ControlName;
            }

            set
            {
                _ControlName = value;
            }
        }

        public bool AutoEnter
        {
            get
            {
                return _AutoEnter;
            }

            set
            {
                _AutoEnter = value;
            }
        }

        public bool AutoTAB
        {
            get
            {
                return _AutoTAB;
            }

            set
            {
                _AutoTAB = value;
            }
        }
    }
}
