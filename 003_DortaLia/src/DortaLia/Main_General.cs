using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualBasic;


namespace DortaLia
{
    internal static class WindowsMonitorHelper
    {
        const int SW_RESTORE = 9;
        public const int MOUSEEVENTF_LEFTDOWN = 0x2;
        public const int MOUSEEVENTF_LEFTUP = 0x4;
        [DllImport("user32.dll")]
        public static extern void mouse_event(int dwFlags, int dx, int dy, int dwData, int dwExtraInfo);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Returns an empty string when serialization throws, so callers cannot tell a failure from
        /// an object that serialized to nothing.
        /// </summary>
        public static string SerializeElementIdentity(ref ElementIdentity TheProfile)
        {
            string serialized_profile = "";
            try
            {
                serialized_profile = JsonConvert.SerializeObject(TheProfile, Newtonsoft.Json.Formatting.None);
                return serialized_profile;
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        /// <summary>
        /// Same contract as SerializeElementIdentity: an empty string on any serialization error.
        /// </summary>
        public static string SerializeProfile(ref LoginProfile TheProfile)
        {
            string serialized_profile = "";
            try
            {
                serialized_profile = JsonConvert.SerializeObject(TheProfile, Newtonsoft.Json.Formatting.None);
                return serialized_profile;
            }
            catch (Exception ex)
            {
                return "";
            }
        }
        /// <summary>
        /// Returns null when the JSON is malformed or of the wrong shape, and also when the text is
        /// the JSON literal null.
        /// </summary>
        public static ElementIdentity DeserializeElementIdentity(ref string JSONProfile)
        {

            ElementIdentity deserialized_profile = null;
            try
            {
                deserialized_profile = JsonConvert.DeserializeObject<ElementIdentity>(JSONProfile);
                return deserialized_profile;
            }
            catch (Exception ex)
            {
                return null;
            }

        }
        /// <summary>
        /// Returns null on any parse error, so a null result covers both bad input and an absent
        /// profile.
        /// </summary>
        public static LoginProfile DeserializeProfile(ref string JSONProfile)
        {

            LoginProfile deserialized_profile = null;
            try
            {
                deserialized_profile = JsonConvert.DeserializeObject<LoginProfile>(JSONProfile);
                return deserialized_profile;
            }
            catch (Exception ex)
            {
                return null;
            }

        }
        /// <summary>
        /// Builds the zero-based raw-view child index of each step from root down to target. For
        /// example, if the target is child 1 of an element that is child 3 of root, the result is
        /// "3/1".
        /// </summary>
        public static string GetElementIndexPath(AutomationElement target, AutomationElement root)
        {
            string path = "";
            AutomationElement current = target;
            TreeWalker walker = TreeWalker.RawViewWalker;

            // If root is not an ancestor, the walk climbs until GetParent returns null, and the
            // path is then relative to the top of the tree.
            while (!current.Equals(root) && current != null)
            {
                AutomationElement parent = walker.GetParent(current);
                if (parent == null)
                    break;

                int index = 0;
                // Siblings are counted in raw view order, so the index matches what
                // FindElementByPath walks.
                AutomationElement sibling = walker.GetFirstChild(parent);
                while (sibling != null && !sibling.Equals(current))
                {
                    index++;
                    sibling = walker.GetNextSibling(sibling);
                }

                // Segments are prepended because the walk goes upward. This leaves one trailing
                // slash, such as "3/1/", which is trimmed below.
                path = $"{index}/{path}";
                current = parent;
            }

            // Returns an empty string when target equals root.
            return path.TrimEnd('/');
        }
        /// <summary>
        /// Follows a path such as "3/1" from root: the fourth raw-view child, then that element's
        /// second child. Returns null as soon as an index runs past the available children.
        /// </summary>
        public static AutomationElement FindElementByPath(AutomationElement root, string path)
        {
            string[] indices = path.Split('/');
            AutomationElement current = root;
            // Must stay the raw view walker, because GetElementIndexPath and FindPathByOccurrence
            // count children in that view. Other views hide elements and would shift the indexes.
            TreeWalker walker = TreeWalker.RawViewWalker;


            foreach (string indexStr in indices)
            {
                // Each segment must be a plain integer. Other text makes int.Parse throw, and
                // FindAndValidateElement catches that and treats it as not found.
                int targetIndex = int.Parse(indexStr);
                AutomationElement child = walker.GetFirstChild(current);

                for (int i = 0; i < targetIndex; i++)
                {
                    if (child == null)
                        return null;
                    child = walker.GetNextSibling(child);
                }

                current = child;
                if (current == null)
                    return null;
            }

            return current;
        }
        /// <summary>
        /// Depth-first, pre-order search that returns the first element whose Name equals
        /// targetName exactly and case-sensitively. The root itself is checked first.
        /// </summary>
        public static AutomationElement FindElementByName(AutomationElement root, string targetName)
        {
            try
            {
                var root_info = root.Current;

                if (root_info.Name == targetName)
                {
                    return root;
                }
            }
            catch (Exception ex)
            {
                // If an element's properties cannot be read, for example because it has vanished,
                // its whole subtree is skipped.
                return null;
            }

            TreeWalker walker = TreeWalker.RawViewWalker;
            AutomationElement child = walker.GetFirstChild(root);
            while (child != null)
            {
                AutomationElement result = FindElementByName(child, targetName);
                if (result != null)
                {
                    return result;
                }

                child = walker.GetNextSibling(child);
            }

            return null;
        }

        /// <summary>
        /// Returns the index path, relative to myRoot, of the nth element of the given control type
        /// in pre-order, with n counted from 1. The root counts too. An empty string means no
        /// match.
        /// </summary>
        public static string FindPathByOccurrence(AutomationElement myRoot, string targetType, int occurrence = 1)
        {


            string path = "";
            int currentCount = 0;
            // currentCount is shared by ref so the count carries across sibling subtrees instead
            // of restarting in each branch.
            string result = FindPathByOccurrence(myRoot, targetType, occurrence, ref currentCount);
            if (result != null)
            {
                path = result;
            }
            else
            {
                path = "";
            }
            return path;
        }
        private static string FindPathByOccurrence(AutomationElement root,
                                                   string targetType,
                                                    int targetOccurrence,
                                                    ref int currentCount,
                                                    string currentPath = "")
        {
            try
            {
                var root_info = root.Current;

                // Compared trimmed and case-insensitively against ProgrammaticName, which has the
                // form "ControlType.Button". The prefix must be part of targetType.
                if (root_info.ControlType.ProgrammaticName.Trim().ToLower() == targetType.Trim().ToLower())
                {
                    currentCount++;
                    // With an occurrence of 0 or less this never matches, because the count is at
                    // least 1 after the increment.
                    if (currentCount == targetOccurrence)
                    {
                        return currentPath;
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }



            TreeWalker walker = TreeWalker.RawViewWalker;
            AutomationElement child = walker.GetFirstChild(root);
            int index = 0;

            while (child != null)
            {
                // Uses the same "a/b/c" format that FindElementByPath reads. The root itself has
                // the empty path.
                string childPath = (currentPath == "" ? index.ToString() : currentPath + "/" + index.ToString());
                string result = FindPathByOccurrence(child, targetType, targetOccurrence, ref currentCount, childPath);
                if (result != null)
                {
                    return result;
                }

                child = walker.GetNextSibling(child);
                index++;
            }

            return null;
        }
        /// <summary>
        /// Tries each comma-separated index path in identity.Path in order and returns the first
        /// element that passes every identity check. Returns null if none do.
        /// </summary>
        public static AutomationElement FindAndValidateElement(AutomationElement root, ElementIdentity identity)
        {
            AutomationElement target = null;
            string JSONString = "";
            string[] Paths = new string[0];

            if (root != null && identity != null)
            {
                try
                {
                    JSONString = identity.Path;
                    if (JSONString == null)
                        JSONString = "";

                    if (JSONString.Trim() != "")
                    {
                        if (JSONString.Contains(","))
                        {
                            // Split pieces are trimmed when used, so "0/1, 0/2" works.
                            Paths = JSONString.Split(',');
                        }
                        else
                        {
                            Array.Resize(ref Paths, 1);
                            Paths[0] = JSONString.Trim();
                        }
                    }
                }
                catch (Exception ex)
                {

                }
                int Elements_Count = 0;
                try
                {
                    Elements_Count = Paths.Count(); // the number of Indexes holders
                }
                catch (Exception ex)
                {
                    Elements_Count = 0;
                }

                /* UI Automation Index path uses zero-based indexing (starting at 0).
                   However, if you're counting actual elements (element-wise index - Serial No), 
                   indexing starts at 1.        */

                if (Elements_Count > 0)
                {
                    for (int i = 0; i <= Elements_Count - 1; i++)
                    {
                        string pati = Paths[i].Trim();
                        if (pati != null && identity.ControlTypeName != null)
                        {
                            if (pati.Trim() != "" && identity.ControlTypeName.Trim() != "")
                            {
                                AutomationElement tempTarget = null;
                                try
                                {
                                    // Any exception while walking a stale path counts as not
                                    // found.
                                    tempTarget = FindElementByPath(root, pati);

                                }
                                catch (Exception ex)
                                {
                                    tempTarget = null;
                                }
                                // A name search is the first fallback, used when the path leads
                                // nowhere.
                                if (tempTarget == null && identity.ControlName != null && identity.ControlName.Trim() != "")
                                {
                                    try
                                    {
                                        tempTarget = FindElementByName(root, identity.ControlName.Trim());

                                    }
                                    catch (Exception ex)
                                    {
                                        tempTarget = null;
                                    }
                                }
                                if (tempTarget == null)
                                {
                                    target = null;
                                }
                                else
                                {
                                    try
                                    {
                                        string tempControlTypeName = "";
                                        string tempControlName = "";
                                        string tempHelpText = "";
                                        string tempAutomaitonId = "";
                                        try
                                        {
                                            tempControlTypeName = tempTarget.Current.ControlType.ProgrammaticName;
                                        }
                                        catch (Exception ex)
                                        {
                                            tempControlTypeName = "";
                                        }

                                        try
                                        {
                                            tempHelpText = tempTarget.Current.HelpText;
                                        }
                                        catch (Exception ex)
                                        {
                                            tempHelpText = "";
                                        }
                                        try
                                        {
                                            tempAutomaitonId = tempTarget.Current.AutomationId;
                                        }
                                        catch (Exception ex)
                                        {
                                            tempAutomaitonId = "";
                                        }
                                        try
                                        {
                                            tempControlName = tempTarget.Current.Name;
                                        }
                                        catch (Exception ex)
                                        {
                                            tempControlName = "";
                                        }




                                        // The control type must match exactly. AutomationId,
                                        // HelpText and Name only need to contain the stored value
                                        // after trimming, and an empty stored value skips that
                                        // check.
                                        if (tempControlTypeName == identity.ControlTypeName)
                                        {
                                            if (identity.AutomationId.Trim() == "" || tempAutomaitonId.Contains(identity.AutomationId.Trim()))
                                            {
                                                if (identity.HelpText.Trim() == "" || tempHelpText.Contains(identity.HelpText.Trim()))
                                                {
                                                    if (identity.ControlName.Trim() == "" || tempControlName.Contains(identity.ControlName.Trim()))
                                                    {
                                                        target = tempTarget;
                                                    }
                                                    else
                                                    {
                                                        target = null;
                                                    }
                                                }
                                                else
                                                {
                                                    target = null;
                                                }
                                            }
                                            else
                                            {
                                                target = null;
                                            }
                                        }
                                        else
                                        {
                                            target = null;
                                        }

                                        // A second name search runs when the path did find an
                                        // element but that element failed validation. The found
                                        // element then goes through the same checks.
                                        if (target == null && identity.ControlName != null && identity.ControlName.Trim() != "")
                                        {

                                            try
                                            {
                                                // FindElementByName matches Name exactly, so the
                                                // Contains check on the name below always passes for
                                                // this candidate.
                                                tempTarget = FindElementByName(root, identity.ControlName.Trim());
                                                if (tempTarget != null)
                                                {
                                                    try
                                                    {
                                                        tempControlTypeName = tempTarget.Current.ControlType.ProgrammaticName;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        tempControlTypeName = "";
                                                    }

                                                    try
                                                    {
                                                        tempHelpText = tempTarget.Current.HelpText;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        tempHelpText = "";
                                                    }
                                                    try
                                                    {
                                                        tempAutomaitonId = tempTarget.Current.AutomationId;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        tempAutomaitonId = "";
                                                    }
                                                    try
                                                    {
                                                        tempControlName = tempTarget.Current.Name;
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        tempControlName = "";
                                                    }
                                                    if (tempControlTypeName == identity.ControlTypeName)
                                                    {
                                                        if (identity.AutomationId.Trim() == "" || tempAutomaitonId.Contains(identity.AutomationId.Trim()))
                                                        {
                                                            if (identity.HelpText.Trim() == "" || tempHelpText.Contains(identity.HelpText.Trim()))
                                                            {
                                                                if (identity.ControlName.Trim() == "" || tempControlName.Contains(identity.ControlName.Trim()))
                                                                {
                                                                    target = tempTarget;
                                                                }
                                                                else
                                                                {
                                                                    target = null;
                                                                }
                                                            }
                                                            else
                                                            {
                                                                target = null;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            target = null;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        target = null;
                                                    }

                                                }

                                            }
                                            catch (Exception ex)
                                            {
                                                tempTarget = null;
                                            }


                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        target = null;
                                    }
                                }
                            }
                            else
                            {
                                target = null;
                            }
                        }
                        else
                        {
                            target = null;
                        }
                        // Stops at the first path that yields a validated element. Later paths are
                        // only tried when earlier ones fail.
                        if (target != null)
                        {
                            break;
                        }
                    }


                }
                else
                {
                    target = null;
                }
            }
            else
            {
                target = null;
            }
            return target;
        }
        public static void BringToForeground(AutomationElement windowElement)
        {
            if (windowElement != null)
            {
                // Elements without a native window report a handle of 0, and nothing is done for
                // them.
                IntPtr hwnd = new IntPtr(windowElement.Current.NativeWindowHandle);
                if (hwnd != IntPtr.Zero)
                {
                    // A minimized window is restored first.
                    if (IsIconic(hwnd))
                    {
                        ShowWindow(hwnd, SW_RESTORE);
                    }
                    try
                    {
                        // Sends a lone Alt keystroke so that this process counts as having sent
                        // the last input. Windows may refuse SetForegroundWindow otherwise.
                        SendKeys.SendWait("%");

                    }
                    catch (Exception ex)
                    {

                    }
                    SetForegroundWindow(hwnd);
                    // Gives the window time to activate before the caller sends further input.
                    System.Threading.Thread.Sleep(200);
                }
            }
        }
        /// <summary>
        /// Lists only top-level windows, the direct children of the desktop, that have a non-empty
        /// title. Keys run densely from 0 in enumeration order, and duplicate titles get separate
        /// keys.
        /// </summary>
        public static Dictionary<int, string> WindowsTitles()
        {
            Dictionary<int, string> titlesList = new Dictionary<int, string>();

            var condition = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Window);

            var windows = AutomationElement.RootElement.FindAll(TreeScope.Children, condition);
            int added_index = 0;
            foreach (AutomationElement window in windows)
            {
                AutomationElement.AutomationElementInformation info = window.Current;
                string title = info.Name;
                if (!string.IsNullOrEmpty(title))
                {
                    titlesList.Add(added_index, title);
                    added_index++;
                }
            }

            return titlesList;
        }

    }
    /// <summary>
    /// A borderless, topmost, see-through window that draws a red frame over the given screen
    /// rectangle.
    /// </summary>
    internal class HighlightingFrame : Form
    {
        public HighlightingFrame(Rect rect)
        {
            // Set up the form to have a custom border and appear on top of other windows
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            // Screen coordinates are rounded to whole pixels. For example, a Left of 10.6 becomes
            // 11.
            this.Left = (int)Math.Round(rect.Left);
            this.Top = (int)Math.Round(rect.Top);
            this.Width = (int)Math.Round(rect.Width);
            this.Height = (int)Math.Round(rect.Height);

            // Set up the form to have a transparent background and a red border
            this.BackColor = System.Drawing.Color.Lime;
            // The form's background color is made transparent, so only the red border drawn in
            // Paint is visible.
            this.TransparencyKey = System.Drawing.Color.Lime;
            this.Paint += (sender, e) =>
            {
                using (var pen = new System.Drawing.Pen(System.Drawing.Color.Red, 5))
                {
                    // Width - 1 and Height - 1 keep the right and bottom edges inside the client
                    // area. The 5-pixel pen is centered on these lines, so part of each stroke
                    // falls outside and is clipped.
                    e.Graphics.DrawRectangle(pen, 0, 0, this.Width - 1, this.Height - 1);
                }
            };
        }
    }
    internal static class WinStationHelper
    {



        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetProcessWindowStation();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetThreadDesktop(uint dwThreadId);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex,
               IntPtr pvInfo, uint nLength, out uint lpnLengthNeeded);

        /// <summary>
        /// Index that asks GetUserObjectInformation for the object's name.
        /// </summary>
        private const int UOI_NAME = 2;

        private static string GetObjectName(IntPtr hObj)
        {
            if (hObj == IntPtr.Zero)
                return null;

            uint neededLength = 0;
            // Calling with zero length to get required length in neededLength
            GetUserObjectInformation(hObj, UOI_NAME, IntPtr.Zero, 0, out neededLength);
            if (neededLength == 0)
                return null;

            IntPtr ptr = Marshal.AllocHGlobal((int)neededLength);
            try
            {
                uint lengthMarshalled;
                if (GetUserObjectInformation(hObj, UOI_NAME, ptr, neededLength, out lengthMarshalled))
                {
                    // The buffer holds a null-terminated UTF-16 name.
                    return Marshal.PtrToStringUni(ptr);
                }
                else
                    return null;
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }



        /// <summary>
        /// True only when the process window station is WinSta0 and the calling thread's desktop is
        /// Winlogon, compared case-insensitively. Any failure, or a name that cannot be read, gives
        /// false.
        /// </summary>
        public static bool IsRunningInLogonScreen()
        {
            try
            {
                string currentWinStation = GetObjectName(GetProcessWindowStation());
                // The desktop is looked up for the calling thread, so the result can differ
                // between threads.
                string currentDesktop = GetObjectName(GetThreadDesktop(GetCurrentThreadId()));
                bool isCorrectWinStation = string.Equals(currentWinStation, "WinSta0", StringComparison.OrdinalIgnoreCase);
                bool isLogonDesktop = string.Equals(currentDesktop, "Winlogon", StringComparison.OrdinalIgnoreCase);
                return isCorrectWinStation && isLogonDesktop;
            }
            catch (Exception ex)
            {

                return false;

            }

        }
    }

}
