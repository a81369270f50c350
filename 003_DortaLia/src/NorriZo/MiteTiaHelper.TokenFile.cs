using System;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using DortaLia;

namespace NorriZo
{
    internal sealed partial class MiteTiaHelper
    {
        /// <summary>
        /// The token file of a key container, &lt;data folder&gt;\CodeBX509Credentials\&lt;MD5 hex
        /// of the lower-cased, trimmed container name&gt;.json (the name findUserbyCard looks for);
        /// the folder is returned through Folder. "" without a data folder or a container name.
        /// </summary>
        private static string TokenFile(string Container, ref string Folder)
        {
            Folder = PlainHelper.MiteTiaDataFolder;
            if (Container == null || Operators.CompareString(Container.Trim(), "", false) == 0 || Operators.CompareString(Folder, "", false) == 0)
                return "";
            if (!Folder.EndsWith("\\"))
                Folder += "\\";
            Folder += "CodeBX509Credentials";
            return Folder + "\\" + PlainHelper.GenerateMD5_HEX(Container.ToLower().Trim()) + ".json";
        }

        /// <summary>
        /// The stored token of a key container, or "" when there is none.
        /// </summary>
        public static string LoadToken(string Container)
        {
            try
            {
                string folder = "";
                string file = TokenFile(Container, ref folder);
                if (Operators.CompareString(file, "", false) != 0 && File.Exists(file))
                    return File.ReadAllText(file);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                WriteLog("Could not load token: " + ex.Message);
                ProjectData.ClearProjectError();
            }
            return "";
        }

        /// <summary>
        /// Stores a key container's token, replacing an earlier one; false when it can't.
        /// </summary>
        public static bool SaveToken(string Container, string Token)
        {
            try
            {
                string folder = "";
                string file = TokenFile(Container, ref folder);
                if (Operators.CompareString(file, "", false) != 0)
                {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(file, Token);
                    return true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                WriteLog("Could not save token: " + ex.Message);
                ProjectData.ClearProjectError();
            }
            return false;
        }
    }
}
