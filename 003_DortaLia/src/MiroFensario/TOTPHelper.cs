/*
 * Writes timestamped debug lines to the console and to a log file under the Windows Logs folder,
 * but only while PlainHelper.IsDebugging is true. GetFilePath builds the file path once and caches
 * it in dpath, so every later line goes to the same file. WriteLog formats the line, then holds
 * the lock on MiteTiaHelper.signal while it gets the path and appends to the file. Any exception
 * is cleared and ignored, so logging never stops the caller.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.VisualBasic.CompilerServices;
using System.Web;
using DortaLia;
using NorriZo;

namespace MiroFensario
{
    static class TOTPHelper
    {
        private static string isdebug = "";
        /// <summary>
        /// Cached log file path; empty means it has not been built yet, and once set it stays for
        /// the lifetime of the class.
        /// </summary>
        private static string dpath = "";
        public static string GetFilePath()
        {
            string getFilePath;
            try
            {
                // Turns null into empty so the comparison below treats both as "not built yet".
                if (dpath == null)
                {
                    dpath = "";
                }
                // A case-sensitive compare equal to zero means dpath is empty, so the folder and
                // file name are created now.
                if (Operators.CompareString(dpath, "", false) == 0)
                {
                    string aSE = string.Format("{0}\\Logs\\MiteTiaProvider", Environment.GetFolderPath(System.Environment.SpecialFolder.Windows));
                    try
                    {
                        if (!Directory.Exists(aSE))
                        {
                            Directory.CreateDirectory(aSE);
                        }
                    }
                    catch (Exception ex1)
                    {
                        ProjectData.SetProjectError(ex1);
                        ProjectData.ClearProjectError();
                    }
                    // The tick count in the name keeps files from separate runs apart, giving a
                    // name such as aLog-<ticks>.txt.
                    dpath = string.Format("{0}\\aLog-{1}.txt", aSE, DateTime.Now.Ticks);
                }
                getFilePath = dpath;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                // Returns an empty path on failure, so the append in WriteLog throws and that
                // exception is swallowed there.
                getFilePath = string.Empty;
                ProjectData.ClearProjectError();
            }
            return getFilePath;
        }

        public static void WriteLog(string line = null, string caller = null)
        {
            try
            {
                if (PlainHelper.IsDebugging)
                {
                    if (string.IsNullOrWhiteSpace(caller))
                    {
                        // Frame 1 is the method that called WriteLog, so a call from SetPicture
                        // gives "qrshow.SetPicture"; a null DeclaringType leaves the part before
                        // the dot empty.
                        MethodBase method = (new System.Diagnostics.StackTrace()).GetFrame(1).GetMethod();
                        caller = string.Format("{0}.{1}", method.DeclaringType?.Name, method.Name);
                    }
                    // Each line has the form "<UTC timestamp> [caller] line", and the text part is
                    // left out when line is blank.
                    string aSE = string.Format("{0} [{1}]", System.DateTimeOffset.UtcNow, caller);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        aSE = aSE + " " + line;
                    }

                    // The lock stops concurrent callers from racing to build dpath and from mixing
                    // their appends.
                    lock (MiteTiaHelper.signal)
                    {
                        string filePath = GetFilePath();
                        Console.WriteLine(aSE);
                        try
                        {
                            File.AppendAllText(filePath, aSE + System.Environment.NewLine);
                        }
                        catch (Exception ex1)
                        {
                            ProjectData.SetProjectError(ex1);
                            ProjectData.ClearProjectError();
                        }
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
