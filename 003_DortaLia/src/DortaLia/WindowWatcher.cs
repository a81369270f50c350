using System;
using System.Windows.Automation;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Reports each window that opens on the desktop, as the top-level window that holds it.
    /// </summary>
    internal class WindowWatcher
    {
        public delegate void NewWindowCreatedEventHandler(string title, AutomationElement element, IntPtr handle);

        private NewWindowCreatedEventHandler NewWindowCreatedEvent;
        // Typed Delegate so that the class loads where UI Automation is missing; StartWatching
        // then throws instead of the constructor.
        private Delegate _handler;

        public event NewWindowCreatedEventHandler NewWindowCreated
        {
            add
            {
                NewWindowCreatedEvent = (NewWindowCreatedEventHandler)Delegate.Combine(NewWindowCreatedEvent, value);
            }

            remove
            {
                NewWindowCreatedEvent = (NewWindowCreatedEventHandler)Delegate.Remove(NewWindowCreatedEvent, value);
            }
        }

        /// <summary>
        /// Calling it again while watching does nothing.
        /// </summary>
        public void StartWatching()
        {
            if (_handler == null)
            {
                AutomationEventHandler handler = OnWindowOpened;
                Automation.AddAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement.RootElement, TreeScope.Subtree, handler);
                _handler = handler;
            }
        }

        public void StopWatching()
        {
            if (_handler != null)
            {
                Automation.RemoveAutomationEventHandler(WindowPattern.WindowOpenedEvent, AutomationElement.RootElement, (AutomationEventHandler)_handler);
                _handler = null;
            }
        }

        /// <summary>
        /// Runs on a UI Automation thread. A window that closes before it is read is skipped.
        /// </summary>
        private void OnWindowOpened(object sender, AutomationEventArgs e)
        {
            try
            {
                AutomationElement window = UiAutomationHelpers.TopLevelWindow(sender as AutomationElement);
                if (window != null)
                {
                    string title = window.Current.Name ?? "";
                    IntPtr handle = new IntPtr(window.Current.NativeWindowHandle);
                    NewWindowCreatedEventHandler evt = NewWindowCreatedEvent;
                    if (evt != null)
                    {
                        evt(title, window, handle);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
    }
}
