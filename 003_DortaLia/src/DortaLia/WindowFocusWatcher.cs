using System;
using System.Windows.Automation;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Reports each focus change on the desktop as the top-level window that holds the focused
    /// element, so moving between the controls of one window reports the same handle again.
    /// </summary>
    internal class WindowFocusWatcher
    {
        public delegate void WindowFocusedEventHandler(string title, AutomationElement element, IntPtr handle);

        private WindowFocusedEventHandler WindowFocusedEvent;
        // Typed Delegate so that the class loads where UI Automation is missing; StartWatching
        // then throws instead of the constructor.
        private Delegate _handler;

        public event WindowFocusedEventHandler WindowFocused
        {
            add
            {
                WindowFocusedEvent = (WindowFocusedEventHandler)Delegate.Combine(WindowFocusedEvent, value);
            }

            remove
            {
                WindowFocusedEvent = (WindowFocusedEventHandler)Delegate.Remove(WindowFocusedEvent, value);
            }
        }

        /// <summary>
        /// Calling it again while watching does nothing.
        /// </summary>
        public void StartWatching()
        {
            if (_handler == null)
            {
                AutomationFocusChangedEventHandler handler = OnFocusChanged;
                Automation.AddAutomationFocusChangedEventHandler(handler);
                _handler = handler;
            }
        }

        public void StopWatching()
        {
            if (_handler != null)
            {
                Automation.RemoveAutomationFocusChangedEventHandler((AutomationFocusChangedEventHandler)_handler);
                _handler = null;
            }
        }

        /// <summary>
        /// Runs on a UI Automation thread. Focus on the desktop itself, or on an element that is
        /// gone before it is read, is not reported.
        /// </summary>
        private void OnFocusChanged(object sender, AutomationFocusChangedEventArgs e)
        {
            try
            {
                AutomationElement window = UiAutomationHelpers.TopLevelWindow(sender as AutomationElement);
                if (window != null)
                {
                    string title = window.Current.Name ?? "";
                    IntPtr handle = new IntPtr(window.Current.NativeWindowHandle);
                    WindowFocusedEventHandler evt = WindowFocusedEvent;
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
