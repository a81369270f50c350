using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using stickcredentials;

namespace DortaLia
{
    /// <summary>
    /// The USB memory-stick token. A stick holds one token file, "&lt;drive&gt;\CodeBSerialCredentials\&lt;serial&gt;.b64",
    /// in the NFC token's form: the JSON map of StickUser keyed "domain\user", AES-encrypted under
    /// the serial in upper case and the padding. Each user's Token is the password with the padding
    /// appended, encrypted under the serial, the logon PIN and the padding.
    /// </summary>
    [StandardModule]
    internal sealed class stickcredentials
    {
        internal const string paddingstring = "SelravioCodeB123";

        /// <summary>
        /// The removable drives, or the fixed ones when there are none (as the sticktoken tool lists them).
        /// </summary>
        internal static string[] Drives()
        {
            string[] drives = PlainHelper.USBDrives();
            if (drives == null || drives.Length == 0)
            {
                drives = PlainHelper.FixedDrives();
            }
            return drives ?? new string[0];
        }

        internal static string TokenFolder(string drive)
        {
            if (!drive.EndsWith("\\"))
            {
                drive += "\\";
            }
            return drive + "CodeBSerialCredentials\\";
        }

        /// <summary>
        /// The token file on the drive: the first one there, else a new name under a new serial.
        /// </summary>
        internal static string TokenFile(string drive)
        {
            string folder = TokenFolder(drive);
            if (Directory.Exists(folder))
            {
                FileInfo[] files = new DirectoryInfo(folder).GetFiles("*.b64");
                if (files.Length > 0)
                {
                    return folder + files[0].Name;
                }
            }
            return folder + PlainHelper.GUIDstr.Replace("-", "").ToUpper() + ".b64";
        }

        /// <summary>
        /// The serial of a token file: its name without ".b64".
        /// </summary>
        internal static string TokenSerial(string tokenfile)
        {
            string name = tokenfile.Substring(tokenfile.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            if (name.ToLower().EndsWith(".b64"))
            {
                name = name.Substring(0, name.Length - 4);
            }
            return name.ToUpper().Trim();
        }

        /// <summary>
        /// The users of a token file; an empty map when the file is missing or does not decrypt.
        /// </summary>
        internal static Dictionary<string, StickUser> LoadTokenFile(string tokenfile)
        {
            Dictionary<string, StickUser> list = null;
            try
            {
                if (File.Exists(tokenfile))
                {
                    string json = PlainHelper.AES_Decrypt(File.ReadAllText(tokenfile), TokenSerial(tokenfile) + paddingstring, false);
                    if (json != null && Operators.CompareString(json, "", false) != 0)
                    {
                        list = JsonConvert.DeserializeObject<Dictionary<string, StickUser>>(json);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return list ?? new Dictionary<string, StickUser>();
        }

        /// <summary>
        /// Looks for the user on the sticks' token files and returns the password that the PIN
        /// opens, or "". Token names the serial to use ("" tries every token file); User and Domain
        /// are matched without case, and an empty Domain matches the user under any domain. On a
        /// hit Token, User and Domain are set to the token's serial and the stored account.
        /// </summary>
        internal static string GetUserToken(ref string Token, ref string User, ref string PIN, ref string Domain)
        {
            Token = (Token ?? "").ToUpper().Trim();
            User = (User ?? "").Trim();
            PIN = (PIN ?? "").Trim();
            Domain = (Domain ?? "").Trim();
            if (Operators.CompareString(User, "", false) == 0)
            {
                return "";
            }
            foreach (string drive in Drives())
            {
                try
                {
                    string folder = TokenFolder(drive);
                    if (!Directory.Exists(folder))
                    {
                        continue;
                    }
                    foreach (FileInfo file in new DirectoryInfo(folder).GetFiles("*.b64"))
                    {
                        string serial = TokenSerial(file.Name);
                        if (Operators.CompareString(Token, "", false) != 0 && Operators.CompareString(Token, serial, false) != 0)
                        {
                            continue;
                        }
                        foreach (KeyValuePair<string, StickUser> kv in LoadTokenFile(folder + file.Name))
                        {
                            StickUser user = kv.Value;
                            string domain = user.Domainname ?? "";
                            if (user.Username == null || Operators.CompareString(user.Username.ToLower().Trim(), User.ToLower(), false) != 0)
                            {
                                continue;
                            }
                            if (Operators.CompareString(Domain, "", false) != 0 && Operators.CompareString(domain.ToLower().Trim(), Domain.ToLower(), false) != 0)
                            {
                                continue;
                            }
                            string password = PlainHelper.AES_Decrypt(user.Token ?? "", serial + PIN + paddingstring, false);
                            if (password != null && password.EndsWith(paddingstring))
                            {
                                Token = serial;
                                User = user.Username;
                                Domain = domain;
                                return password.Substring(0, password.Length - paddingstring.Length);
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
            return "";
        }
    }
}
