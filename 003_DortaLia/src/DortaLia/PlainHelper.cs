using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web.SessionState;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;

namespace DortaLia
{
    /// <summary>
    /// The shared helper module: registry access by path, AES of text and bytes, time stamps,
    /// random numbers, drives and the data folder.
    /// </summary>
    [StandardModule]
    internal sealed class PlainHelper
    {
        private static readonly Random rnd = new Random();

        /// <summary>
        /// HKLM\Software\MiteTia\DataFolder; "" when it is not set.
        /// </summary>
        public static string MiteTiaDataFolder
        {
            get { return get_RegistryRW_STR("HKLM\\Software\\MiteTia\\DataFolder", true, false); }
        }

        /// <summary>
        /// HKLM\Software\MiteTia\RemoteDataFolder; "" when it is not set.
        /// </summary>
        public static string RemoteMiteTiaDataFolder
        {
            get { return get_RegistryRW_STR("HKLM\\Software\\MiteTia\\RemoteDataFolder", true, false); }
        }

        public static bool IsDebugging
        {
            get { return Operators.CompareString(helpercache.isdebug, "Debug", false) == 0; }
        }

        public static bool StopSplash = false;

        /// <summary>
        /// Opens the key of a path "HIVE\key\...\ValueName" (hives HKLM, HKCU, HKU) and hands back
        /// the value name. The key is created when create is set.
        /// </summary>
        private static RegistryKey OpenRegistryPath(string path, bool is_64bit, bool create, ref string valueName)
        {
            int first = path.IndexOf('\\');
            int last = path.LastIndexOf('\\');
            if (first <= 0 || last <= first)
                return null;
            RegistryHive hive;
            switch (path.Substring(0, first).ToUpperInvariant())
            {
                case "HKLM":
                case "HKEY_LOCAL_MACHINE":
                    hive = RegistryHive.LocalMachine;
                    break;
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    hive = RegistryHive.CurrentUser;
                    break;
                case "HKU":
                case "HKEY_USERS":
                    hive = RegistryHive.Users;
                    break;
                default:
                    return null;
            }
            valueName = path.Substring(last + 1);
            string subKey = path.Substring(first + 1, last - first - 1);
            RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, is_64bit ? RegistryView.Registry64 : RegistryView.Registry32);
            return create ? baseKey.CreateSubKey(subKey) : baseKey.OpenSubKey(subKey, false);
        }

        /// <summary>
        /// Reads a registry value as text; a missing key or value, or an error, reads as "".
        /// </summary>
        public static string get_RegistryRW_STR(string path, bool is_64bit = true, bool setit = false)
        {
            try
            {
                string valueName = "";
                using (RegistryKey key = OpenRegistryPath(path, is_64bit, false, ref valueName))
                {
                    if (key == null)
                        return "";
                    object value = key.GetValue(valueName);
                    return value == null ? "" : Conversions.ToString(value);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return "";
        }

        /// <summary>
        /// Writes a registry value, creating missing keys; with setit the value is a number written
        /// as REG_DWORD ("" as 0), else text.
        /// </summary>
        public static void set_RegistryRW_STR(string path, bool is_64bit, bool setit, string value)
        {
            try
            {
                string valueName = "";
                using (RegistryKey key = OpenRegistryPath(path, is_64bit, true, ref valueName))
                {
                    if (key == null)
                        return;
                    if (setit)
                        key.SetValue(valueName, unchecked((int)Conversions.ToLong(string.IsNullOrEmpty(value) ? "0" : value)), RegistryValueKind.DWord);
                    else
                        key.SetValue(valueName, value ?? "", RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        public static void CreateSelravioKeys()
        {
            Registry.LocalMachine.CreateSubKey("SOFTWARE\\Selravio\\logs").Close();
            Registry.CurrentUser.CreateSubKey("Software\\Selravio").Close();
        }

        private static byte[] AESKey(byte[] key)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(key);
        }

        /// <summary>
        /// AES-256-CBC under the SHA-256 of the key; the result is the random IV followed by the
        /// cipher text.
        /// </summary>
        private static byte[] AESCrypt(byte[] data, byte[] key, bool encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = AESKey(key);
                if (encrypt)
                {
                    aes.GenerateIV();
                    using (ICryptoTransform transform = aes.CreateEncryptor())
                    {
                        byte[] cipher = transform.TransformFinalBlock(data, 0, data.Length);
                        byte[] result = new byte[aes.IV.Length + cipher.Length];
                        Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                        Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                        return result;
                    }
                }
                byte[] iv = new byte[16];
                Buffer.BlockCopy(data, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform transform = aes.CreateDecryptor())
                    return transform.TransformFinalBlock(data, 16, data.Length - 16);
            }
        }

        private static readonly UTF8Encoding StrictUTF8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Encrypts text under a text key; the result is Base64. "" on failure.
        /// </summary>
        public static string AES_Encrypt(string plain, string key, bool legacy = false)
        {
            try
            {
                return Convert.ToBase64String(AESCrypt(Encoding.UTF8.GetBytes(plain ?? ""), Encoding.UTF8.GetBytes(key ?? ""), true));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return "";
        }

        /// <summary>
        /// Decrypts what AES_Encrypt made; a wrong key or input that is no cipher text gives "".
        /// </summary>
        public static string AES_Decrypt(string cipher, string key, bool legacy = false)
        {
            try
            {
                return StrictUTF8.GetString(AESCrypt(Convert.FromBase64String(cipher), Encoding.UTF8.GetBytes(key ?? ""), false));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return "";
        }

        public static byte[] AES_Encrypt(string plain, byte[] key)
        {
            return AESCrypt(Encoding.UTF8.GetBytes(plain ?? ""), key, true);
        }

        /// <summary>
        /// Decrypts what AES_Encrypt(string, byte[]) made; "" on a wrong key.
        /// </summary>
        public static string AES_Decrypt(byte[] cipher, byte[] key)
        {
            try
            {
                return StrictUTF8.GetString(AESCrypt(cipher, key, false));
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return "";
        }

        public static byte[] AES_EncryptBA(byte[] data, string key)
        {
            return AESCrypt(data, Encoding.UTF8.GetBytes(key ?? ""), true);
        }

        /// <summary>
        /// Throws on a wrong key; the callers fall back to the bytes they had.
        /// </summary>
        public static byte[] AES_DecryptBA(byte[] data, string key)
        {
            return AESCrypt(data, Encoding.UTF8.GetBytes(key ?? ""), false);
        }

        /// <summary>
        /// A new GUID's text on each read.
        /// </summary>
        public static string GUIDstr
        {
            get { return Guid.NewGuid().ToString(); }
        }

        public static long SecondsFromMidnight
        {
            get { return checked((long)DateTime.Now.TimeOfDay.TotalSeconds); }
        }

        /// <summary>
        /// Unix seconds of a local date.
        /// </summary>
        public static ulong Get_Seconds(DateTime date)
        {
            return checked((ulong)(date.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
        }

        /// <summary>
        /// Unix seconds of now, plus offset seconds.
        /// </summary>
        public static double Unix_Timestamp(long offset)
        {
            return Math.Floor((DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds) + offset;
        }

        /// <summary>
        /// Parses a number in either decimal notation; 0 when it is none.
        /// </summary>
        public static double Str2Double(string text, ref bool parsed)
        {
            double value = 0.0;
            parsed = double.TryParse((text ?? "").Trim().Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
            return parsed ? value : 0.0;
        }

        public static int get_RandomNumberFromTo(int max)
        {
            return GetRandomNumber(0, max);
        }

        /// <summary>
        /// A random number from min to max, both included.
        /// </summary>
        public static int GetRandomNumber(int min, int max)
        {
            lock (rnd)
                return rnd.Next(min, checked(max + 1));
        }

        /// <summary>
        /// Lower-case hex of the MD5 of the text's UTF-8 bytes.
        /// </summary>
        public static string GenerateMD5_HEX(string text)
        {
            StringBuilder sb = new StringBuilder();
            using (MD5 md5 = MD5.Create())
            {
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
                    sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        private static string[] DrivesOfType(DriveType type)
        {
            List<string> drives = new List<string>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType == type && drive.IsReady)
                        drives.Add(drive.RootDirectory.FullName);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
            }
            return drives.ToArray();
        }

        public static string[] USBDrives()
        {
            return DrivesOfType(DriveType.Removable);
        }

        public static string[] FixedDrives()
        {
            return DrivesOfType(DriveType.Fixed);
        }

        /// <summary>
        /// The current user's name, or defaultName when it can't be read.
        /// </summary>
        public static string get_Username(string defaultName)
        {
            try
            {
                return WindowsIdentity.GetCurrent().Name;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return defaultName;
        }

        /// <summary>
        /// The session's id as a hidden field of the page.
        /// </summary>
        public static string SessionIDHTML(ref HttpSessionState Session)
        {
            return "<input type=\"hidden\" id=\"sessionid\" name=\"sessionid\" value=\"" + System.Web.HttpUtility.HtmlAttributeEncode(Session.SessionID) + "\" />";
        }

        /// <summary>
        /// This machine's fully qualified name.
        /// </summary>
        public static string GetFQDN()
        {
            IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
            string domain = props.DomainName ?? "";
            if (Operators.CompareString(domain, "", false) == 0 || props.HostName.EndsWith("." + domain))
                return props.HostName;
            return props.HostName + "." + domain;
        }
    }

    /// <summary>
    /// The registry access of PlainHelper, one call at a time across threads.
    /// </summary>
    [StandardModule]
    internal sealed class PlainHelperThreadSafe
    {
        private static readonly object RegistryLock = new object();

        public static string get_RegistryRW_STR(string path, bool is_64bit = true, bool setit = false)
        {
            lock (RegistryLock)
                return PlainHelper.get_RegistryRW_STR(path, is_64bit, setit);
        }

        public static void set_RegistryRW_STR(string path, bool is_64bit, bool setit, string value)
        {
            lock (RegistryLock)
                PlainHelper.set_RegistryRW_STR(path, is_64bit, setit, value);
        }
    }
}
