/*
 * Appends timestamped debug lines to the console and to a per-process log file, doing nothing
 * unless IsDebugging is true. WriteLog builds each line, then takes the shared signal lock and
 * asks GetFilePath for the target file. GetFilePath caches its result in dpath, so every later
 * line goes to the same file. Every failure is caught and dropped, so logging never throws into
 * its callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web;
using Microsoft.VisualBasic.CompilerServices;
using static DortaLia.PlainHelper;

namespace NorriZo
{
    [StandardModule]
    [Serializable]
    internal sealed partial class MiteTiaHelper
    {
        /// <summary>
        /// Shared lock object for WriteLog, so lines from different threads are not interleaved and
        /// the first path computation runs only once.
        /// </summary>
        public static object signal = RuntimeHelpers.GetObjectValue(new object());
        private static string isdebug = "";
        private static string dpath = "";

        /// <summary>
        /// Returns the log file path, fixing it on first use: one file per process, named by the
        /// Ticks value at that moment, e.g. Logs\MiteTiaProvider\aLog-638000000000000000.txt under
        /// the Windows folder. Returns "" on failure.
        /// </summary>
        public static string GetFilePath()
        {
            try
            {
                // Treats a null path the same as an unset one, so the path is rebuilt instead of
                // returning null.
                if (dpath == null)
                {
                    dpath = "";
                }
                if (Operators.CompareString(dpath, "", false) == 0)
                {
                    string text = string.Format("{0}\\Logs\\MiteTiaProvider", Environment.GetFolderPath(System.Environment.SpecialFolder.Windows));
                    try
                    {
                        if (!Directory.Exists(text))
                        {
                            // A failure to create the folder is swallowed and the path is still
                            // cached, so later appends fail quietly in WriteLog's inner catch.
                            Directory.CreateDirectory(text);
                        }
                    }

                    catch (System.Exception ex2)
                    {
                        ProjectData.SetProjectError(ex2);
                        ProjectData.ClearProjectError();
                    }
                    // The path is fixed here and reused for the rest of the process, because the
                    // non-empty check above skips this block on later calls.
                    dpath = string.Format("{0}\\aLog-{1}.txt", text, DateTime.Now.Ticks);
                }
                return dpath;
            }

            catch (System.Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return string.Empty;
        }

        /// <summary>
        /// With no caller given, the name of the calling method's type and method is found from the
        /// stack, e.g. "Worker.Run".
        /// </summary>
        public static void WriteLog(string line = null, string caller = null)
        {
            try
            {
                if (IsDebugging)
                {
                    if (string.IsNullOrWhiteSpace(caller))
                    {
                        // Frame 0 is WriteLog itself, so frame 1 is the method that called it.
                        MethodBase method = new StackTrace().GetFrame(1).GetMethod();
                        caller = $"{method.DeclaringType?.Name}.{method.Name}";
                    }

                    var content = $"{DateTimeOffset.UtcNow} [{caller}]";
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        // A blank line is left off, so the log entry holds only the UTC time and
                        // the caller.
                        content = $"{content} {line}";
                    }

                    object obj = signal;
                    ObjectFlowControl.CheckForSyncLockOnValueType(obj);
                    lock (obj)
                    {
                        // The path is read inside the lock so two threads logging first cannot
                        // build different file names.
                        string logPath = GetFilePath();
                        Console.WriteLine(content);
                        try
                        {
                            // The content goes to the console before the file write, so it is
                            // still shown when the append fails.
                            File.AppendAllText(logPath, content + Environment.NewLine);
                        }
                        catch (System.Exception ex4)
                        {
                            ProjectData.SetProjectError(ex4);
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (System.Exception ex2)
            {
                ProjectData.SetProjectError(ex2);
                ProjectData.ClearProjectError();
            }
        }
    }
}
