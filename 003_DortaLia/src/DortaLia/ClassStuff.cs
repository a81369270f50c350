using System.Diagnostics;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DortaLia
{
    /// <summary>
    /// Holds one time zone choice. ToString returns DisplayName, so a list control that shows this
    /// object shows that text.
    /// </summary>
    internal class TimeZoneEntry
    {
        private string _DisplayName;

        private string _Id;

        private string _TzUtilName;
        public TimeZoneEntry()
        {
        }

        public string DisplayName
        {
            get
            {
                return _DisplayName;
            }

            set
            {
                _DisplayName = value;
            }
        }

        public string Id
        {
            get
            {
                return _Id;
            }

            set
            {
                _Id = value;
            }
        }

        public string TzUtilName
        {
            get
            {
                return _TzUtilName;
            }

            set
            {
                _TzUtilName = value;
            }
        }

        /// <summary>
        /// A null DisplayName makes the list item show as empty.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Applies a time zone from its registry record to the machine through the Win32
    /// SetTimeZoneInformation call.
    /// </summary>
    internal class TimeZoneHelper
    {
        /// <summary>
        /// SetLastError lets a caller read the Win32 error through Marshal.GetLastWin32Error when
        /// the call returns false.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetTimeZoneInformation", SetLastError = true)]
        public static extern bool SetTimeZoneInformation(ref TIME_ZONE_INFORMATION lpTimeZoneInformation);

        public TimeZoneHelper()
        {
        }

        /// <summary>
        /// Returns false when the key is missing, when TZI is absent or too short, or when the
        /// Win32 call fails. Exceptions are swallowed and never reach the caller.
        /// </summary>
        public static bool ApplyTimeZone(string tzId)
        {
            bool result;
            try
            {
                RegistryKey zoneKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\\\Microsoft\\\\Windows NT\\\\CurrentVersion\\\\Time Zones\\\\" + tzId);
                // A missing key returns false before any value is read.
                if (zoneKey == null)
                {
                    return false;
                }

                // A missing TZI value gives null. BitConverter then throws, and the catch turns
                // that into false.
                byte[] tzi = (byte[])zoneKey.GetValue("TZI");
                // Std and Dlt fall back to an empty name when absent.
                string standardName = Conversions.ToString(zoneKey.GetValue("Std", ""));
                string daylightName = Conversions.ToString(zoneKey.GetValue("Dlt", ""));

                // The registry TZI blob is in a different order from this struct: Bias,
                // StandardBias, DaylightBias, StandardDate, DaylightDate. For that reason each
                // field is read by offset rather than copied in one piece.
                TIME_ZONE_INFORMATION info = default(TIME_ZONE_INFORMATION);
                info.Bias = BitConverter.ToInt32(tzi, 0);
                info.StandardBias = BitConverter.ToInt32(tzi, 4);
                info.DaylightBias = BitConverter.ToInt32(tzi, 8);
                // Each SYSTEMTIME takes 16 bytes, so StandardDate spans 12 to 27 and DaylightDate
                // starts at 12 + 16 = 28. The whole blob is 44 bytes.
                info.StandardDate = BytesToSystemTime(tzi, 12);
                info.DaylightDate = BytesToSystemTime(tzi, 28);
                info.StandardName = standardName;
                info.DaylightName = daylightName;

                result = SetTimeZoneInformation(ref info);
            }
            catch (Exception ex)
            {
                // This is the Visual Basic runtime error pattern. The error is recorded and
                // cleared at once, so nothing outside sees it.
                ProjectData.SetProjectError(ex);
                result = false;
                ProjectData.ClearProjectError();
            }
            return result;
        }

        /// <summary>
        /// Reads eight consecutive little-endian UInt16 values, 16 bytes in all, in SYSTEMTIME
        /// field order. Needs offset + 16 &lt;= data.Length, or BitConverter throws.
        /// </summary>
        private static SYSTEMTIME BytesToSystemTime(byte[] data, int offset)
        {
            SYSTEMTIME time = new SYSTEMTIME();
            time.wYear = BitConverter.ToUInt16(data, offset);
            time.wMonth = BitConverter.ToUInt16(data, checked(offset + 2));
            time.wDayOfWeek = BitConverter.ToUInt16(data, checked(offset + 4));
            time.wDay = BitConverter.ToUInt16(data, checked(offset + 6));
            time.wHour = BitConverter.ToUInt16(data, checked(offset + 8));
            time.wMinute = BitConverter.ToUInt16(data, checked(offset + 10));
            time.wSecond = BitConverter.ToUInt16(data, checked(offset + 12));
            time.wMilliseconds = BitConverter.ToUInt16(data, checked(offset + 14));
            return time;
        }

        /// <summary>
        /// Field order and sizes must match the native SYSTEMTIME, because this struct is
        /// marshalled inside TIME_ZONE_INFORMATION.
        /// </summary>
        public struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }

        /// <summary>
        /// Field order must match the native TIME_ZONE_INFORMATION. Unicode makes the names marshal
        /// as UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct TIME_ZONE_INFORMATION
        {
            public int Bias;
            /// <summary>
            /// A fixed 32-character buffer. Longer names are cut to 31 characters plus the
            /// terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string StandardName;
            public SYSTEMTIME StandardDate;
            public int StandardBias;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string DaylightName;
            public SYSTEMTIME DaylightDate;
            public int DaylightBias;
        }
    }

    /// <summary>
    /// Opens the password-change form. An instance shows it modelessly on the calling thread until
    /// unload; Showme shows it modally on its own thread.
    /// </summary>
    internal class showchangepw
    {

        [System.Runtime.CompilerServices.AccessedThroughProperty("changepass")]
        private changepass _changepass;
        private string title;

        private changepass changepass
        {
            get
            {
                return _changepass;
            }

            // Synchronized locks the setter on the instance, so assignments from different threads
            // do not interleave.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _changepass = value;
            }
        }


        /// <summary>
        /// An empty or whitespace-only title leaves the form's title as an empty string. The
        /// untrimmed title is passed on.
        /// </summary>
        public showchangepw(string Titlestring = "")
        {
            changepass = null;
            title = "";
            // Each step has its own try, so a failure in one does not skip the steps after it.
            try
            {
                if (changepass == null)
                {
                    changepass = new changepass();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (Titlestring != null && Operators.CompareString(Titlestring.Trim(), "", false) != 0)
                {
                    title = Titlestring;
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (changepass != null)
                {
                    changepass.Visible = true;
                    changepass.TopMost = true;
                    // This handler always clears Cancel. The close is allowed even if an earlier
                    // handler tried to cancel it.
                    changepass.FormClosing += (object sender, FormClosingEventArgs e) =>
                    {
                        e.Cancel = false;
                    };
                    // Show is non-modal and returns at once, so the form needs a running message
                    // loop on this thread.
                    changepass.Show();
                    // The title is set after Show, once the form's handle exists.
                    changepass.SetTitle(title);
                    changepass.Visible = true;
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Each step has its own try, so a failed Close still clears the reference. Calling unload
        /// twice does nothing the second time.
        /// </summary>
        public void unload()
        {
            try
            {
                if (changepass != null)
                {
                    changepass.TopMost = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (changepass != null)
                {
                    changepass.Close();
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (changepass != null)
                {
                    changepass = null;
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Blocks the calling thread until the form closes. The form is not disposed here.
        /// </summary>
        public static void Showmeold()
        {
            changepass changepass = new changepass();
            changepass.FormClosing += (object sender, FormClosingEventArgs e) =>
            {
                e.Cancel = false;
            };
            changepass.ShowDialog();
        }

        /// <summary>
        /// Returns at once. The form runs its own modal loop on a new thread.
        /// </summary>
        public static void Showme(string TitleVal = "")
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    try
                    {
                        // These settings affect the whole application. When forms have already
                        // been created they can throw, and the catch ignores that, so the dialog
                        // still opens.
                        Application.EnableVisualStyles();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        Application.SetCompatibleTextRenderingDefault(false);
                    }
                    catch (Exception ex2)
                    {
                        ProjectData.SetProjectError(ex2);
                        ProjectData.ClearProjectError();
                    }
                    // Using disposes the form once ShowDialog returns.
                    using (changepass changepass = new changepass())
                    {
                        try
                        {
                            changepass.FormClosing += (object sender, FormClosingEventArgs e) =>
                            {
                                e.Cancel = false;
                            };
                        }
                        catch (Exception ex3)
                        {
                            ProjectData.SetProjectError(ex3);
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            // The title is applied trimmed, and only when it has visible text.
                            if (TitleVal != null && Operators.CompareString(TitleVal.Trim(), "", false) != 0)
                            {
                                changepass.SetTitle(TitleVal.Trim());
                            }
                        }
                        catch (Exception ex4)
                        {
                            ProjectData.SetProjectError(ex4);
                            ProjectData.ClearProjectError();
                        }
                        changepass.ShowDialog();
                    }
                }
                catch (Exception ex5)
                {
                    ProjectData.SetProjectError(ex5);
                    ProjectData.ClearProjectError();
                }
            });
            // Windows Forms needs a single-threaded apartment for dialogs and clipboard or COM
            // use.
            thread.SetApartmentState(ApartmentState.STA);
            // As a background thread it does not keep the process alive. An open dialog closes
            // when the main threads end.
            thread.IsBackground = true;
            thread.Start();
        }
    }

    /// <summary>
    /// Opens the message form, either modelessly through an instance or modally on its own thread
    /// through Showme.
    /// </summary>
    internal class showmessageform
    {
        [System.Runtime.CompilerServices.AccessedThroughProperty("msgform")]
        private messageform _msgform;
        private messageform msgform
        {
            get
            {
                return _msgform;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _msgform = value;
            }
        }


        public showmessageform()
        {
            msgform = null;
            try
            {
                if (msgform == null)
                {
                    msgform = new messageform();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (msgform != null)
                {
                    msgform.Visible = true;
                    msgform.TopMost = true;
                    msgform.FormClosing += (object sender, FormClosingEventArgs e) =>
                    {
                        e.Cancel = false;
                    };
                    msgform.Show();
                    msgform.Visible = true;
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
        }

        public void unload()
        {
            try
            {
                if (msgform != null)
                {
                    msgform.TopMost = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (msgform != null)
                {
                    msgform.Close();
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (msgform != null)
                {
                    msgform = null;
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// ButtonTimer is passed unchanged to OKTimer. Null texts become empty strings before the
        /// thread lambda captures them, so Trim cannot throw on null.
        /// </summary>
        public static void Showme(string Title, string firstline, int ButtonTimer = 0)
        {
            try
            {
                if (Title == null)
                {
                    Title = "";
                }
                if (firstline == null)
                {
                    firstline = "";
                }
                // The lambda captures Title and firstline after they are made non-null.
                Thread thread = new Thread(() =>
                {
                    try
                    {
                        try
                        {
                            Application.EnableVisualStyles();
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            Application.SetCompatibleTextRenderingDefault(false);
                        }
                        catch (Exception ex2)
                        {
                            ProjectData.SetProjectError(ex2);
                            ProjectData.ClearProjectError();
                        }
                        using (messageform messageform = new messageform())
                        {
                            try
                            {
                                messageform.FormClosing += (object sender, FormClosingEventArgs e) =>
                                {
                                    e.Cancel = false;
                                };
                            }
                            catch (Exception ex3)
                            {
                                ProjectData.SetProjectError(ex3);
                                ProjectData.ClearProjectError();
                            }
                            messageform.TheTitle = Title.Trim();
                            messageform.firstline = firstline.Trim();
                            messageform.OKTimer = ButtonTimer;
                            messageform.TopLevel = true;
                            messageform.ShowDialog();
                            messageform.TopLevel = true;
                            messageform.BringToFront();
                        }
                    }
                    catch (Exception ex4)
                    {
                        ProjectData.SetProjectError(ex4);
                        ProjectData.ClearProjectError();
                    }
                });
                thread.SetApartmentState(ApartmentState.STA);
                thread.IsBackground = true;
                thread.Start();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }
    }

    /// <summary>
    /// Opens the NFC token form. Every path constructs it with a boxed false passed by reference.
    /// </summary>
    internal class shownfcbox
    {
        [System.Runtime.CompilerServices.AccessedThroughProperty("nfcpopup")]
        private NFCToken _nfcpopup;
        private NFCToken nfcpopup
        {
            get
            {
                return _nfcpopup;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _nfcpopup = value;
            }
        }


        public shownfcbox()
        {
            nfcpopup = null;
            try
            {
                if (nfcpopup == null)
                {
                    // The constructor takes a ref object, so the option has to live in a variable.
                    object tokenOption = false;
                    nfcpopup = new NFCToken(ref tokenOption);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (nfcpopup != null)
                {
                    nfcpopup.Visible = true;
                    nfcpopup.TopMost = true;
                    nfcpopup.FormClosing += (object sender, FormClosingEventArgs e) =>
                    {
                        e.Cancel = false;
                    };
                    nfcpopup.Show();
                    nfcpopup.Visible = true;
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
        }

        public void unload()
        {
            try
            {
                if (nfcpopup != null)
                {
                    nfcpopup.TopMost = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (nfcpopup != null)
                {
                    nfcpopup.Close();
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (nfcpopup != null)
                {
                    nfcpopup = null;
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Modal on the calling thread, with the card serial field disabled and no fields filled
        /// in. The form is not disposed here.
        /// </summary>
        public static void Showmeold()
        {
            object tokenOption = false;
            NFCToken nfctoken = new NFCToken(ref tokenOption);
            nfctoken.DisableCardSerialField();
            nfctoken.DontFillFields();
            nfctoken.FormClosing += (object sender, FormClosingEventArgs e) =>
            {
                e.Cancel = false;
            };
            nfctoken.ShowDialog();
        }
        /// <summary>
        /// Same as Showmeold but on its own STA background thread, and it also shows the exit
        /// button.
        /// </summary>
        public static void Showme()
        {
            Thread thread = new Thread(delegate ()
            {
                try
                {
                    try
                    {
                        Application.EnableVisualStyles();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        Application.SetCompatibleTextRenderingDefault(false);
                    }
                    catch (Exception ex2)
                    {
                        ProjectData.SetProjectError(ex2);
                        ProjectData.ClearProjectError();
                    }
                    object tokenOption = false;
                    using (NFCToken nfctoken = new NFCToken(ref tokenOption))
                    {
                        try
                        {
                            nfctoken.FormClosing += (object sender, FormClosingEventArgs e) =>
                            {
                                e.Cancel = false;
                            };
                        }
                        catch (Exception ex3)
                        {
                            ProjectData.SetProjectError(ex3);
                            ProjectData.ClearProjectError();
                        }
                        // If any of these setup calls throws, the dialog still opens with whatever
                        // was set before the failure.
                        try
                        {
                            nfctoken.DisableCardSerialField();
                            nfctoken.DontFillFields();
                            nfctoken.ShowExitButton();
                        }
                        catch (Exception ex4)
                        {
                            ProjectData.SetProjectError(ex4);
                            ProjectData.ClearProjectError();
                        }
                        nfctoken.ShowDialog();
                    }
                }
                catch (Exception ex5)
                {
                    ProjectData.SetProjectError(ex5);
                    ProjectData.ClearProjectError();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }
    }

    /// <summary>
    /// Opens the time-setting form modelessly on the calling thread after trying to enable the
    /// privileges it needs.
    /// </summary>
    internal class showtimebox
    {
        [System.Runtime.CompilerServices.AccessedThroughProperty("infopopup")]
        private settime _infopopup;
        private settime infopopup
        {
            get
            {
                return _infopopup;
            }

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                _infopopup = value;
            }
        }


        public showtimebox()
        {
            infopopup = null;
            // Privilege failures are ignored. The form opens either way, and setting the time may
            // then fail inside it.
            try
            {
                PrivilegeEnabler.EnablePrivilege("SeSecurityPrivilege");
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Runs before the form is created, so the privilege is already in place when the
                // form first tries to use it.
                GrantTimePrivilege.GrantSystemSetTimePrivilege();
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (infopopup == null)
                {
                    infopopup = new settime();
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (infopopup != null)
                {
                    infopopup.Visible = true;
                    infopopup.TopMost = true;
                    infopopup.Show();
                    infopopup.Visible = true;
                }
            }
            catch (Exception ex4)
            {
                ProjectData.SetProjectError(ex4);
                ProjectData.ClearProjectError();
            }
        }

        public void unload()
        {
            try
            {
                if (infopopup != null)
                {
                    infopopup.TopMost = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (infopopup != null)
                {
                    infopopup.Close();
                }
            }
            catch (Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
            try
            {
                if (infopopup != null)
                {
                    infopopup = null;
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// The instance is not kept, so unload cannot be called for a form opened this way.
        /// </summary>
        public static void Showme()
        {
            new showtimebox();
        }
    }

    /// <summary>
    /// Timing helpers based on Stopwatch timestamps. Values are only comparable within one process.
    /// </summary>
    [StandardModule]
    internal sealed class SimpleTiming
    {
        public static long Mark()
        {
            return Stopwatch.GetTimestamp();
        }

        /// <summary>
        /// Converts the tick difference to milliseconds. With Frequency 10,000,000 and a difference
        /// of 25,000,000 ticks, the result is 25,000,000 * 1000 / 10,000,000 = 2500 ms. The
        /// subtraction is checked and throws OverflowException if it overflows.
        /// </summary>
        public static double ElapsedMsSince(long startTimestamp)
        {
            return checked(Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Only returns the elapsed time; it writes nothing.
        /// </summary>
        public static double LogElapsedMs(long startTimestamp)
        {
            return ElapsedMsSince(startTimestamp);
        }
    }
}
