using System;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal static class UiAutomationHelpers
    {
        /// <summary>
        /// Fills the element through its ValuePattern, then presses Enter and/or TAB. Returns false,
        /// having sent no key, when the element has no writable ValuePattern or setting the value
        /// throws; the caller then falls back to typing.
        /// </summary>
        public static bool TrySetValueAndAdvance(AutomationElement element, string text, bool autoEnter, bool autoTab)
        {
            try
            {
                object patternObj = null;
                if (element == null || !element.TryGetCurrentPattern(ValuePattern.Pattern, out patternObj))
                {
                    return false;
                }

                ValuePattern valuePattern = (ValuePattern)patternObj;
                if (valuePattern.Current.IsReadOnly)
                {
                    return false;
                }

                element.SetFocus();
                valuePattern.SetValue(text ?? "");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
                return false;
            }

            // The keys go to the focused element, which SetFocus made the filled one.
            if (autoEnter)
            {
                Thread.Sleep(100);
                SendKeys.SendWait("{ENTER}");
            }
            if (autoTab)
            {
                Thread.Sleep(100);
                SendKeys.SendWait("{TAB}");
            }
            return true;
        }

        /// <summary>
        /// Climbs the control view from the element to the child of the desktop that holds it. The
        /// element itself is returned when it is already top-level, null when it is null or is the
        /// desktop.
        /// </summary>
        internal static AutomationElement TopLevelWindow(AutomationElement element)
        {
            AutomationElement root = AutomationElement.RootElement;
            if (element == null || element.Equals(root))
            {
                return null;
            }

            TreeWalker walker = TreeWalker.ControlViewWalker;
            AutomationElement current = element;
            AutomationElement parent = walker.GetParent(current);
            while (parent != null && !parent.Equals(root))
            {
                current = parent;
                parent = walker.GetParent(current);
            }
            return current;
        }
    }
}
