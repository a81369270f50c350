/*
 * Works out Windows logon credentials from second-factor sources and keeps track of smart-card
 * serial numbers. TOTPUser_Password looks for a per-user TOTP value or for files in the local
 * token and 2FA folders, copying remote files in first, then picks a cached card serial and passes
 * everything to MiteTia_totp.GetUserDomainPass to get back a domain, user name and token.
 * User_Password does the same job through stickcredentials.GetUserToken, with UserPassword as a
 * fallback. The two MiFare handlers keep helpercache.CardSerials keyed by reader name, and
 * TOTPUser_Password reads that cache. Exceptions are swallowed throughout, so callers get default
 * or unchanged values instead of errors.
 */
using NorriZo;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using MiFare.Classic;
using MiFare.Classic.Common;
using MiFare.Devices;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using static DortaLia.PlainHelper;
using MiteTia_totp = MiroFensario.MiteTia_totp;
using SerialNumberEventArgs = MiroFensario.SerialNumberEventArgs;

namespace DortaLia
{
    internal partial class provider 
        : provider._provider
        , iprovider
        , ISerializable
    {
        /// <summary>
        /// Orders files by a three-level key: 0 when the lower-cased extension equals the requested
        /// one, 1 for other files, and 2 for ".token". OrderBy is stable, so files with the same
        /// key keep their input order. For example, with ".key" the input [a.txt, b.token, c.key]
        /// becomes [c.key, a.txt, b.token]. With the default "" nothing gets key 0, so only the
        /// ".token" files move to the end. The extension must not be null, because ToLowerInvariant
        /// runs on it before anything else.
        /// </summary>
        public FileInfo[] SortFileInfos(FileInfo[] files, string extension = "")
        {
            // Trimming and lower-casing here, and lower-casing each file extension in the
            // delegate, make the ordinal CompareString calls case-insensitive in effect: " .KEY "
            // matches "x.key".
            extension = extension.ToLowerInvariant().Trim();
            return files.OrderBy(delegate (FileInfo file)
            {
                string text = file.Extension.ToLowerInvariant();
                if (!string.IsNullOrEmpty(extension) && Operators.CompareString(text, extension, false) == 0)
                {
                    return 0;
                }
                if (Operators.CompareString(text, ".token", false) == 0)
                {
                    return 2;
                }
                return 1;
            }).ToArray();
        }

        /// <summary>
        /// Does the same ordering as SortFileInfos on plain path strings. Path.GetExtension keeps
        /// the leading dot, so callers must pass ".token", not "token". Without the dot no file
        /// ever gets key 0.
        /// </summary>
        public string[] SortFilenames(string[] files, string extension = "")
        {
            extension = extension.ToLowerInvariant().Trim();
            return files.OrderBy(delegate (string file)
            {
                string text = Path.GetExtension(file).ToLowerInvariant();
                if (!string.IsNullOrEmpty(extension) && Operators.CompareString(text, extension, false) == 0)
                {
                    return 0;
                }
                if (Operators.CompareString(text, ".token", false) == 0)
                {
                    return 2;
                }
                return 1;
            }).ToArray();
        }

        /// <summary>
        /// Tries to turn the typed user name and token into a real domain account and token. On
        /// success it overwrites Username, Token and additionalData, sets outCardSerialUsed and
        /// sets validated to true. On every other path, including exceptions, the first three get
        /// their original values back and validated stays false.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public void TOTPUser_Password(ref string Username, ref string Token, ref string additionalData, [Optional] [DefaultParameterValue(false)] ref bool validated, [Optional] [DefaultParameterValue("")] ref string outCardSerialUsed)
        {
            // These copies of the caller's values are what the restore steps at the end write back
            // when validation does not succeed.
            string Username2 = Username;
            string Token2 = Token;
            string additionalData2 = additionalData;
            string OTPFOlder = MiteTia_totp.GetOTPFOlder();
            string Get2FAFolder = MiteTia_totp.Get2FAFolder();
            string text = Token;
            // flag becomes true when no usable ".token" files were found, and flag2 becomes true
            // when no usable 2FA files were found. Both start false, so if the per-user lookup
            // succeeds and the token scan is skipped, flag stays false.
            bool flag = false;
            bool flag2 = false;
            if (text == null)
            {
                text = "";
            }
            string text2 = "";
            // The local data folder is the destination for the remote copies below.
            string text3 = MiteTiaDataFolder;
            string text4 = "";
            // Reset at the start so that every early or exceptional exit reports "not validated".
            validated = false;
            try
            {
                // The remote folder is used only if it looks like a path, meaning it contains a
                // backslash. A failure while reading it counts the same as having no remote
                // folder.
                text2 = RemoteMiteTiaDataFolder;
                if (!text2.Contains("\\"))
                {
                    text2 = "";
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                text2 = "";
                ProjectData.ClearProjectError();
            }
            try
            {
                NorriZo.MiteTiaHelper.WriteLog("Going to search for TOTP TOKEN", null);
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Keeps only the part after the first backslash: "CORP\\alice" becomes "alice",
                // and "a\\b\\c" becomes "b". "CORP\\" gives "", which the next check skips, so no
                // lookup is made.
                if (Operators.CompareString(Username.Trim(), "", false) != 0)
                {
                    string text5 = Username.Trim();
                    if (text5.Contains("\\"))
                    {
                        text5 = text5.Split(new char[]
                        {
                            '\\'
                        })[1];
                    }
                    if (Operators.CompareString(text5.Trim(), "", false) != 0)
                    {
                        // A null result becomes "". If the lookup throws, text4 stays "", and the
                        // folder scan below takes over.
                        text4 = TokenSerialManager.ReadTOTPForUser(text5);
                        if (text4 == null)
                        {
                            text4 = "";
                        }
                        text4 = text4.Trim();
                    }
                }
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ProjectData.ClearProjectError();
            }
            try
            {
                // The token folder is scanned only when no per-user value was found. A non-empty
                // text4 is enough on its own to continue past the check at 270.
                if (Operators.CompareString(text4.Trim(), "", false) == 0)
                {
                    // The folder is used only if it contains a backslash. It gets a trailing
                    // backslash and is created if missing, so GetFiles below has a folder to read.
                    if (OTPFOlder != null && OTPFOlder.Contains("\\"))
                    {
                        if (!OTPFOlder.EndsWith("\\"))
                        {
                            OTPFOlder += "\\";
                        }
                        if (!Directory.Exists(OTPFOlder))
                        {
                            Directory.CreateDirectory(OTPFOlder);
                        }
                        try
                        {
                            // Copies remote "totp" and "2FA" files before the local scan. Each
                            // copy has its own try, so a failed token copy does not stop the 2FA
                            // copy.
                            if (text2 != null && text2.Contains("\\"))
                            {
                                if (!text2.EndsWith("\\"))
                                {
                                    text2 += "\\";
                                }
                                try
                                {
                                    CopyRemoteFiles("totp", "*.token", text3, text2);
                                }
                                catch (Exception ex7)
                                {
                                    ProjectData.SetProjectError(ex7);
                                    Exception ex8 = ex7;
                                    ProjectData.ClearProjectError();
                                }
                                try
                                {
                                    CopyRemoteFiles("2FA", "*.*", text3, text2);
                                }
                                catch (Exception ex9)
                                {
                                    ProjectData.SetProjectError(ex9);
                                    Exception ex10 = ex9;
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                        catch (Exception ex11)
                        {
                            ProjectData.SetProjectError(ex11);
                            Exception ex12 = ex11;
                            ProjectData.ClearProjectError();
                        }
                        DirectoryInfo directoryInfo = new DirectoryInfo(OTPFOlder);
                        if (directoryInfo != null)
                        {
                            FileInfo[] files = directoryInfo.GetFiles("*.token");
                            if (files != null)
                            {
                                // An existing but empty token folder marks token files as
                                // unavailable and writes a log line.
                                if (files.Count<FileInfo>() < 1)
                                {
                                    flag = true;
                                    NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + OTPFOlder, null);
                                }
                            }
                            else
                            {
                                flag = true;
                                NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + OTPFOlder, null);
                            }
                        }
                        else
                        {
                            flag = true;
                            NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + OTPFOlder, null);
                        }
                    }
                    else
                    {
                        flag = true;
                        NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + OTPFOlder, null);
                    }
                }
                // Unlike the token folder, the 2FA folder is always checked, whatever the per-user
                // lookup returned. It is normalised the same way, and any file counts, not just
                // ".token" files.
                if (Get2FAFolder != null)
                {
                    if (Get2FAFolder.Contains("\\"))
                    {
                        if (!Get2FAFolder.EndsWith("\\"))
                        {
                            Get2FAFolder += "\\";
                        }
                        if (!Directory.Exists(Get2FAFolder))
                        {
                            Directory.CreateDirectory(Get2FAFolder);
                        }
                        DirectoryInfo directoryInfo2 = new DirectoryInfo(Get2FAFolder);
                        if (directoryInfo2 != null)
                        {
                            FileInfo[] files2 = directoryInfo2.GetFiles("*.*");
                            if (files2 != null)
                            {
                                if (files2.Count<FileInfo>() < 1)
                                {
                                    flag2 = true;
                                    NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + Get2FAFolder, null);
                                }
                            }
                            else
                            {
                                flag2 = true;
                                NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + Get2FAFolder, null);
                            }
                        }
                        else
                        {
                            flag2 = true;
                            NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + Get2FAFolder, null);
                        }
                    }
                    else
                    {
                        flag2 = true;
                        NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + Get2FAFolder, null);
                    }
                }
                else
                {
                    flag2 = true;
                    NorriZo.MiteTiaHelper.WriteLog("Nothing found in: " + Get2FAFolder, null);
                }
                // Goes on if token files exist, 2FA files exist, or a per-user value was found.
                // The non-short-circuit | evaluates all three. Example: no per-user value and an
                // empty token folder (flag true), but a 2FA folder with one file (flag2 false), so
                // the method continues.
                if (!flag | !flag2 | Operators.CompareString(text4, "", false) != 0)
                {
                    string text6 = "";
                    string text9 = "";
                    string text10 = "";
                    string text11 = "";
                    // A card serial is picked only when 2FA files exist; otherwise text6 stays "".
                    if (!flag2)
                    {
                        // Takes a snapshot of the keys so that the card insert and remove handlers
                        // can change the cache while this loop runs. TryGetValue skips a reader
                        // that was removed in the meantime. Each non-empty serial overwrites
                        // text6, so the serial from the last key in the snapshot wins.
                        string[] array = helpercache.CardSerials.Keys.ToArray<string>();
                        if (array != null && array.Length > 0)
                        {
                            string[] array2 = array;
                            for (int i = 0; i < array2.Length; i++)
                            {
                                string text12 = array2[i];
                                string text13 = "";
                                if (helpercache.CardSerials.TryGetValue(text12, out text13) && text13 != null && Operators.CompareString(text13, "", false) != 0)
                                {
                                    text6 = text13;
                                }
                            }
                        }
                    }
                    // Gets the original Username (domain included), the token with null turned
                    // into "", additionalData, the chosen card serial and the per-user value.
                    // Based on how the results are used below, text9 holds the user name, text10
                    // the domain and text11 the token.
                    if (MiteTia_totp.GetUserDomainPass(ref text9, ref text10, ref text11, Username, text, additionalData,  text6, text4))
                    {
                        if (text9 == null)
                        {
                            text9 = "";
                        }
                        if (text10 == null)
                        {
                            text10 = "";
                        }
                        if (text11 == null)
                        {
                            text11 = "";
                        }
                        if (text6 == null)
                        {
                            text6 = "";
                        }
                        // Accepts the result only if the user name and token are non-empty and the
                        // token is not the fixed value compared here. With &, all three
                        // comparisons are evaluated.
                        if (Operators.CompareString(text9, "", false) != 0 & Operators.CompareString(text11, "", false) != 0 & Operators.CompareString(text11, "23084711", false) != 0)
                        {
                            // An empty or "." domain becomes the local machine name, so ".\\bob"
                            // comes back as "<machine>\\bob".
                            if (Operators.CompareString(text10, ".", false) == 0 | Operators.CompareString(text10, "", false) == 0)
                            {
                                text10 = Environment.MachineName;
                            }
                            // These success outputs replace the caller's values. additionalData is
                            // cleared, and the return skips the restore below.
                            Username = text10 + "\\" + text9;
                            SanitizeAccount(ref Username);
                            Token = text11;
                            additionalData = "";
                            outCardSerialUsed = text6;
                            validated = true;
                            return;
                        }
                    }
                }
                // Reached when nothing was found or GetUserDomainPass declined. The caller's
                // values are put back, validated is still false, and outCardSerialUsed is left as
                // the caller passed it.
                additionalData = additionalData2;
                Username = Username2;
                Token = Token2;
            }
            catch (Exception ex13)
            {
                // Any exception in the main block also restores the caller's values, so a partial
                // change is never returned.
                ProjectData.SetProjectError(ex13);
                Exception ex14 = ex13;
                additionalData = additionalData2;
                Username = Username2;
                Token = Token2;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Returns the stored default PIN, after trimming it. If the registry value is missing or
        /// blank, "0000" is written back and returned. If reading fails, "0000" is returned and
        /// nothing is written. The final check means the result is never empty.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public string DefaultSerialPIN()
        {
            string text = "";
            try
            {
                string text2 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\CSP\\DefaultSerialPIN", true, false);
                if (text2 == null)
                {
                    text2 = "";
                }
                text2 = text2.Trim();
                if (Operators.CompareString(text2, "", false) == 0)
                {
                    text2 = "0000";
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\CSP\\DefaultSerialPIN", true, false, text2);
                }
                text = text2;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                text = "0000";
                ProjectData.ClearProjectError();
            }
            if (Operators.CompareString(text, "", false) == 0)
            {
                text = "0000";
            }
            return text;
        }

        /// <summary>
        /// Tries a PIN-based lookup through stickcredentials.GetUserToken first. If that does not
        /// produce a token, it falls back to UserPassword, whose "user|token" reply replaces both
        /// values. If both fail, Username and Token keep their values, with null turned into "".
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public static void User_Password(ref string Username, ref string Token)
        {
            bool flag = false;
            try
            {
                if (Username == null)
                {
                    Username = "";
                }
                if (Token == null)
                {
                    Token = "";
                }
                string text = "";
                try
                {
                    string text2 = "";
                    string Username2;
                    // Splits "CORP\\bob" into the domain "CORP" and the user "bob". A name without
                    // a backslash leaves the domain "". Only the first two segments are used.
                    if (!Username.Contains("\\"))
                    {
                        Username2 = Username;
                    }
                    else
                    {
                        Username2 = Username.Split(new char[]
                        {
                            '\\'
                        })[1];
                        text2 = Username.Split(new char[]
                        {
                            '\\'
                        })[0];
                    }
                    // A null or blank token is replaced by "0000" for the PIN lookup only; the
                    // caller's Token is not changed here.
                    string text3 = Token;
                    if (text3 == null)
                    {
                        text3 = "0000";
                    }
                    if (Operators.CompareString(text3.Trim(), "", false) == 0)
                    {
                        text3 = "0000";
                    }
                    bool flag2 = false;
                    try
                    {
                        // Conversions.ToLong throws on text that is not numeric, and the catch
                        // leaves flag2 false. "1234" passes, "abc" throws, and "-5" fails the
                        // check, so only non-negative numbers go to the PIN lookup.
                        if (Conversions.ToLong(text3.Trim()) > -1L)
                        {
                            flag2 = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    if (flag2)
                    {
                        string text4 = "";
                        // Gets the user name, PIN and domain by reference. The first by-reference
                        // output is not used afterwards. A non-empty result becomes the token, and
                        // flag is set so the fallback is skipped.
                        string userToken = stickcredentials.GetUserToken(ref text4, ref Username2, ref text3, ref text2);
                        if (userToken != null && Operators.CompareString(userToken, "", false) != 0)
                        {
                            Token = userToken;
                            if (text2 == null)
                            {
                                text2 = "";
                            }
                            // An empty domain becomes ".", so "bob" with no domain is returned as
                            // ".\\bob" before SanitizeAccount runs.
                            if (Operators.CompareString(text2, "", false) == 0)
                            {
                                text2 = ".";
                            }
                            Username = text2 + "\\" + Username2;
                            SanitizeAccount(ref Username);
                            flag = true;
                        }
                    }
                }
                catch (Exception ex3)
                {
                    ProjectData.SetProjectError(ex3);
                    Exception ex4 = ex3;
                    ProjectData.ClearProjectError();
                }
                // UserPassword gets Username and Token after null normalisation; they have not
                // been rewritten, because the PIN path did not succeed.
                if (!flag)
                {
                    try
                    {
                        text = UserPassword(Username, Token);
                    }
                    catch (Exception ex5)
                    {
                        ProjectData.SetProjectError(ex5);
                        Exception ex6 = ex5;
                        ProjectData.ClearProjectError();
                    }
                    if (text == null)
                    {
                        text = "";
                    }
                    // The reply must contain "|". "CORP\\bob|secret" gives Username "CORP\\bob"
                    // and Token "secret". Only the first two segments are kept, so "a|b|c" gives
                    // Token "b". A reply without "|" leaves both values unchanged.
                    if (Operators.CompareString(text, "", false) != 0 && text.Contains("|"))
                    {
                        Username = text.Split(new char[]
                        {
                            '|'
                        })[0];
                        Token = text.Split(new char[]
                        {
                            '|'
                        })[1];
                    }
                }
            }
            catch (Exception ex7)
            {
                ProjectData.SetProjectError(ex7);
                Exception ex8 = ex7;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Handles a card being removed only when DelayCardRemovalEvent() returns less than 61000.
        /// Otherwise the cached serial stays and no CardRemovedEvent is raised.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private void mifare_CardWasRemoved(SmartCard NewSmartCard, SmartCardReader Reader)
        {
            if (DelayCardRemovalEvent() < 61000)
            {
                try
                {
                    string text = "";
                    if (helpercache.CardSerials.ContainsKey(Reader.Name))
                    {
                        helpercache.CardSerials.TryRemove(Reader.Name, out text);
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                try
                {
                    if (CardRemovedEvent != null)
                    {
                        CardRemovedEvent();
                    }
                }
                catch (Exception ex3)
                {
                    ProjectData.SetProjectError(ex3);
                    Exception ex4 = ex3;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Replaces the cached serial for this reader: the old entry is removed, then the new
        /// serial is added, and only after that is NewCardSerialNumberEvent raised. Handlers
        /// therefore see the new serial in the cache. Each step has its own try, so a failing step
        /// does not stop the rest.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        private void mifare_NewSerialNumber(string SerialNumber, MiFareCard NewSmartCard, SmartCardReader Reader)
        {
            string text = "";
            SerialNumberEventArgs args = new SerialNumberEventArgs(SerialNumber);
            try
            {
                if (helpercache.CardSerials.ContainsKey(Reader.Name))
                {
                    helpercache.CardSerials.TryRemove(Reader.Name, out text);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
            try
            {
                // Adds the serial only if the key is absent, which it normally is after the
                // removal above.
                if (!helpercache.CardSerials.ContainsKey(Reader.Name))
                {
                    helpercache.CardSerials.TryAdd(Reader.Name, SerialNumber);
                }
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                ProjectData.ClearProjectError();
            }
            try
            {
                if (NewCardSerialNumberEvent != null)
                {
                    NewCardSerialNumberEvent(this, args);
                }
            }
            catch (Exception ex5)
            {
                ProjectData.SetProjectError(ex5);
                Exception ex6 = ex5;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Reads the flag from the registry. Any value other than exactly "1" or "0", including a
        /// missing value or " 1" with a space, is rewritten as "1" and treated as true. If reading
        /// or writing throws, the result is false.
        /// </summary>
        public bool Use_AD_altSecurityIdentities
        {
            get
            {
                bool result = false;
                try
                {
                    string text = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\Use_AD_altSecurityIdentities", true, false);
                    if (text == null)
                    {
                        text = "";
                    }
                    if (Operators.CompareString(text, "1", false) != 0 & Operators.CompareString(text, "0", false) != 0)
                    {
                        text = "1";
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\Use_AD_altSecurityIdentities", true, true, Conversions.ToString(1));
                    }
                    result = (Operators.CompareString(text, "1", false) == 0);

                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    result = false;
                    ProjectData.ClearProjectError();
                }
                return result;
            }
        }

        /// <summary>
        /// Static version with the same logic, for callers that have no provider instance.
        /// </summary>
        public static bool Use_ADaltSecurityIdentities
        {
            get
            {
                bool result = false;
                try
                {
                    string text = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\Use_AD_altSecurityIdentities", true, false);
                    if (text == null)
                    {
                        text = "";
                    }
                    if (Operators.CompareString(text, "1", false) != 0 & Operators.CompareString(text, "0", false) != 0)
                    {
                        text = "1";
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\Use_AD_altSecurityIdentities", true, true, Conversions.ToString(1));
                    }
                    result = (Operators.CompareString(text, "1", false) == 0);

                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    result = false;
                    ProjectData.ClearProjectError();
                }
                return result;
            }
        }

        /// <summary>
        /// Reports TOTP as in use if any file, of any extension, is found in the OTP folder, then
        /// the 2FA folder, then the remote "2FA" subfolder, and then the remote "totp" subfolder,
        /// checked in that order. The first hit stops the search.
        /// </summary>
        public bool UseTOTP
        {
            get
            {
                string text = "";
                bool flag = false;
                string miteTiaDataFolder = PlainHelper.MiteTiaDataFolder;
                try
                {
                    text = MiteTia_totp.GetOTPFOlder();
                    if (text != null && text.Contains("\\"))
                    {
                        FileInfo[] files = new DirectoryInfo(text).GetFiles();
                        if (files != null && files.Count<FileInfo>() > 0)
                        {
                            flag = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    bool result = flag;
                    ProjectData.ClearProjectError();
                    return result;
                }
                if (!flag)
                {
                    try
                    {
                        text = MiteTia_totp.Get2FAFolder();
                        if (text != null && text.Contains("\\"))
                        {
                            FileInfo[] files = new DirectoryInfo(text).GetFiles();
                            if (files != null && files.Count<FileInfo>() > 0)
                            {
                                flag = true;
                            }
                        }
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        bool result = flag;
                        ProjectData.ClearProjectError();
                        return result;
                    }
                }
                // The remote checks run only when neither local folder has files. The remote path
                // must contain a backslash and exist.
                if (!flag)
                {
                    string text2 = "";
                    try
                    {
                        text2 = RemoteMiteTiaDataFolder;
                        if (!text2.Contains("\\"))
                        {
                            text2 = "";
                        }
                    }
                    catch (Exception ex5)
                    {
                        ProjectData.SetProjectError(ex5);
                        Exception ex6 = ex5;
                        text2 = "";
                        ProjectData.ClearProjectError();
                    }
                    if (text2.Contains("\\"))
                    {
                        try
                        {
                            if (Directory.Exists(text2) && Directory.Exists(text2))
                            {
                                if (!text2.EndsWith("\\"))
                                {
                                    text2 += "\\";
                                }
                                try
                                {
                                    // flag is set before the copy, so the result is true even if
                                    // copying the remote files fails.
                                    FileInfo[] files2 = new DirectoryInfo(text2 + "2FA").GetFiles();
                                    if (files2 != null && files2.Count<FileInfo>() > 0)
                                    {
                                        flag = true;
                                        try
                                        {
                                            CopyRemoteFiles("2fa", "*.*", miteTiaDataFolder, text2);
                                        }
                                        catch (Exception ex7)
                                        {
                                            ProjectData.SetProjectError(ex7);
                                            Exception ex8 = ex7;
                                            ProjectData.ClearProjectError();
                                        }
                                    }
                                }
                                catch (Exception ex9)
                                {
                                    ProjectData.SetProjectError(ex9);
                                    Exception ex10 = ex9;
                                    ProjectData.ClearProjectError();
                                }
                                // The remote "totp" folder is checked only when the remote "2FA"
                                // folder had no files or could not be read. In that case only its
                                // ".token" files are copied.
                                if (!flag)
                                {
                                    try
                                    {
                                        FileInfo[] files3 = new DirectoryInfo(text2 + "totp").GetFiles();
                                        if (files3 != null && files3.Count<FileInfo>() > 0)
                                        {
                                            flag = true;
                                            try
                                            {
                                                CopyRemoteFiles("totp", "*.token", miteTiaDataFolder, text2);
                                            }
                                            catch (Exception ex11)
                                            {
                                                ProjectData.SetProjectError(ex11);
                                                Exception ex12 = ex11;
                                                ProjectData.ClearProjectError();
                                            }
                                        }
                                    }
                                    catch (Exception ex13)
                                    {
                                        ProjectData.SetProjectError(ex13);
                                        Exception ex14 = ex13;
                                        ProjectData.ClearProjectError();
                                    }
                                }
                            }
                        }
                        catch (Exception ex15)
                        {
                            ProjectData.SetProjectError(ex15);
                            Exception ex16 = ex15;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                return flag;
            }
        }

        /// <summary>
        /// True only when the OIDC folder path contains a backslash and the folder holds at least
        /// one file. A missing folder makes GetFiles throw, and the catch returns false.
        /// </summary>
        public bool UseOIDC
        {
            get
            {
                string text = "";
                bool flag = false;
                try
                {
                    text = GetOIDCFolder();
                    if (text != null && text.Contains("\\"))
                    {
                        FileInfo[] files = new DirectoryInfo(text).GetFiles();
                        if (files != null && files.Count<FileInfo>() > 0)
                        {
                            flag = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    bool result = flag;
                    ProjectData.ClearProjectError();
                    return result;
                }
                return flag;
            }
        }
        /// <summary>
        /// Uses the same test as UseOIDC on the Bluetooth folder: true only when the path contains
        /// a backslash and the folder holds at least one file, and false when the folder is missing
        /// or unreadable.
        /// </summary>
        public bool UseBluetooth
        {
            get
            {
                string text = "";
                bool flag = false;
                try
                {
                    text = GetBluetoothFolder();
                    if (text != null && text.Contains("\\"))
                    {
                        FileInfo[] files = new DirectoryInfo(text).GetFiles();
                        if (files != null && files.Count<FileInfo>() > 0)
                        {
                            flag = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    bool result = flag;
                    ProjectData.ClearProjectError();
                    return result;
                }
                return flag;
            }
        }
    }
}
