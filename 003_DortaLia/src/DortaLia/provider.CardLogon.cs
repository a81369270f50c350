using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.VisualBasic.CompilerServices;
using MiFare.Devices;
using Newtonsoft.Json;
using stickcredentials;
using static DortaLia.PlainHelper;
using MiteTia_Mifare = MiroFensario.MiteTia_Mifare;

namespace DortaLia
{
    internal partial class provider : provider._provider, iprovider, ISerializable
    {
        /// <summary>
        /// COM creates the provider without arguments; the logon tile's provider watches the card
        /// readers.
        /// </summary>
        public provider() : this(true)
        {
        }

        /// <summary>
        /// StartReaders starts the card readers; the tools that only need the provider's settings
        /// pass false.
        /// </summary>
        public provider(bool StartReaders)
        {
            ReaderNames = new string[0];
            ReaderSerial = new string[0];
            ConnectedReaders = new MiteTia_Mifare[0];
            if (StartReaders)
            {
                try
                {
                    mifare = new MiteTia_Mifare();
                    FillReader();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// One watcher per connected reader; their serials reach helpercache.CardSerials through
        /// mifare_NewSerialNumber.
        /// </summary>
        private void FillReader()
        {
            try
            {
                IReadOnlyList<string> AllReaders = MiteTia_Mifare.Allreaders();
                if (AllReaders != null && AllReaders.Count > 0)
                {
                    Array.Resize(ref ReaderNames, AllReaders.Count);
                    Array.Resize(ref ReaderSerial, AllReaders.Count);
                    Array.Resize(ref ConnectedReaders, AllReaders.Count);
                    for (int i = 0; i < AllReaders.Count; i++)
                    {
                        ReaderNames[i] = AllReaders[i];
                        ReaderSerial[i] = "";
                        ConnectedReaders[i] = new MiteTia_Mifare();
                        ConnectedReaders[i].CardWasInserted += mifare_CardWasInserted;
                        ConnectedReaders[i].CardWasRemoved += mifare_CardWasRemoved;
                        ConnectedReaders[i].NewSerialNumber += mifare_NewSerialNumber;
                        ConnectedReaders[i].GetDevices(AllReaders[i]);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Hooked to each watcher; the card's serial arrives with NewSerialNumber.
        /// </summary>
        private void mifare_CardWasInserted(SmartCard NewSmartCard, SmartCardReader Reader)
        {
        }

        public static string WinDir
        {
            get
            {
                string result = "";
                try
                {
                    result = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                return result ?? "";
            }
        }

        /// <summary>
        /// Restricts a token file to the system and the administrators: inherited rules are dropped
        /// and both get full control, as CopyPermissions does. Rules for the token's users are
        /// added afterwards by AddUserPermission.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void HardenFile(string TokenPath)
        {
            if (TokenPath != null && TokenPath.Contains("\\") && File.Exists(TokenPath))
            {
                try
                {
                    FileSecurity fileSecurity = File.GetAccessControl(TokenPath);
                    fileSecurity.SetAccessRuleProtection(true, false);
                    foreach (WellKnownSidType sidType in new WellKnownSidType[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    {
                        fileSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sidType, null), FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.None, AccessControlType.Allow));
                    }
                    File.SetAccessControl(TokenPath, fileSecurity);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// The trial period: no grace length is in the tree, so no grace is granted and the licence
        /// check stays in force.
        /// </summary>
        private static bool IsGrace()
        {
            return false;
        }

        /// <summary>
        /// The usage ping for one licence key (throttled by the licence checker).
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public void Start_Web_Ping_(string licenseKey = "")
        {
            try
            {
                if (licenseKey == null)
                {
                    licenseKey = "";
                }
                WebSSOLib.LicenseCheckerHTTP.StartWebPing(licenseKey);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        internal sealed partial class cv
        {
            /// <summary>
            /// The extension that SortFilenames ranks first.
            /// </summary>
            public string auc;
        }

        /// <summary>
        /// The GUID of the product's own credential provider, in the form Guid.ToString gives
        /// (GUIDAllowed compares with it). No filter or experimental provider is in the tree.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static string GetRegSTR(iprovider.CredentialProviderTypes WhichCredentialsProvider)
        {
            if (WhichCredentialsProvider == iprovider.CredentialProviderTypes.StandardCredentialsProvider)
            {
                return "00000000-bed3-44ed-b273-e7ac1850c663";
            }
            return "";
        }

        string _provider.GetRegSTR(iprovider.CredentialProviderTypes WhichCredentialsProvider)
        {
            return GetRegSTR(WhichCredentialsProvider);
        }

        string iprovider.GetRegSTR(iprovider.CredentialProviderTypes WhichCredentialsProvider)
        {
            return GetRegSTR(WhichCredentialsProvider);
        }

        void _provider.User_Password(ref string Username, ref string Token)
        {
            User_Password(ref Username, ref Token);
        }

        /// <summary>
        /// The readers the provider watches and the serial of the card now in each ("" for none);
        /// the watchers themselves are live devices and are not serialised.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public void GetObjectData(SerializationInfo Info, StreamingContext Context)
        {
            for (int i = 0; i < ReaderNames.Length; i++)
            {
                string serial;
                ReaderSerial[i] = helpercache.CardSerials.TryGetValue(ReaderNames[i], out serial) && serial != null ? serial : "";
            }
            Info.AddValue("ReaderNames", ReaderNames);
            Info.AddValue("ReaderSerial", ReaderSerial);
        }

        /// <summary>
        /// Same read-or-seed pattern as UsernameString.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public string TOTPorPIN()
        {
            var r = "TOTP or PIN"; // default!

            try
            {
                var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\TOTPorPIN", true);
                if (data == null) { data = ""; }
                if (string.Compare(data.Trim(), "") == 0)
                {
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\TOTPorPIN", true, false, r);
                }
                else { r = data; }
            }
            catch (Exception ex)
            {
            }
            return r;
        }

        /// <summary>
        /// Same read-or-seed pattern as UsernameString.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public string ConfirmPassword()
        {
            var r = "Confirm Password"; // default!

            try
            {
                var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\ConfirmPassword", true);
                if (data == null) { data = ""; }
                if (string.Compare(data.Trim(), "") == 0)
                {
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\ConfirmPassword", true, false, r);
                }
                else { r = data; }
            }
            catch (Exception ex)
            {
            }
            return r;
        }

        /// <summary>
        /// Same read-or-seed pattern as UsernameString.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public string CodeBLogon()
        {
            var r = "MiteTia Logon"; // default!

            try
            {
                var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\CodeBLogon", true);
                if (data == null) { data = ""; }
                if (string.Compare(data.Trim(), "") == 0)
                {
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\CodeBLogon", true, false, r);
                }
                else { r = data; }
            }
            catch (Exception ex)
            {
            }
            return r;
        }

        /// <summary>
        /// Same read-or-seed pattern as UsernameString.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public string EnterYourCredentials()
        {
            var r = "Enter your credentials"; // default!

            try
            {
                var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\EnterYourCredentials", true);
                if (data == null) { data = ""; }
                if (string.Compare(data.Trim(), "") == 0)
                {
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\EnterYourCredentials", true, false, r);
                }
                else { r = data; }
            }
            catch (Exception ex)
            {
            }
            return r;
        }

        /// <summary>
        /// Same read-or-seed pattern as UsernameString.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public string UnmaskFields()
        {
            var r = "Unmask Fields"; // default!

            try
            {
                var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\UnmaskFields", true);
                if (data == null) { data = ""; }
                if (string.Compare(data.Trim(), "") == 0)
                {
                    set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\UnmaskFields", true, false, r);
                }
                else { r = data; }
            }
            catch (Exception ex)
            {
            }
            return r;
        }

        /// <summary>
        /// The tile field that gets the focus. A value that is not a number is reset to 0.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public int ActiveField()
        {
            var r = 0;
            var register = "";
            try
            {
                register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\ActiveField", true);
                if (register == null)
                {
                    register = "";
                }
                if (!int.TryParse(register.Trim(), out r))
                {
                    set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\ActiveField", true, true, Conversions.ToString(0));
                    r = 0;
                }
            }
            catch (Exception ex)
            {
                r = 0;
            }
            return r;
        }

        /// <summary>
        /// The number of cards lying in the readers now.
        /// </summary>
        public int Cards
        {
            get
            {
                int result = 0;
                try
                {
                    result = helpercache.CardSerials.Values.Count(serial => serial != null && Operators.CompareString(serial.Trim(), "", false) != 0);
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                return result;
            }
        }

        /// <summary>
        /// Same rule as UseOIDC, applied to the card token folder and the certificate folder.
        /// </summary>
        public bool UseCardsOrCertificates
        {
            get
            {
                bool result = false;
                try
                {
                    string text = MiteTiaDataFolder;
                    if (text != null && text.Contains("\\"))
                    {
                        if (!text.EndsWith("\\"))
                        {
                            text += "\\";
                        }
                        result = FolderHasFiles(text + "CodeBSerialCredentials") || FolderHasFiles(text + "CodeBX509Credentials");
                    }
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
        /// The card logon: the credentials of the card now in a reader, from the card's token file
        /// "&lt;data folder&gt;\CodeBSerialCredentials\&lt;serial&gt;.b64" (a user's Token opens under serial + PIN;
        /// a blank PIN is DefaultSerialPIN) or, on a domain member, from the user's directory
        /// record that lists the serial. A Username narrows the search to that user. On success
        /// Username, Token and additionalData are rewritten as TOTPUser_Password does, the card is
        /// recorded for the user, and ValidatedCredentials is true; otherwise the inputs are put
        /// back.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public void SerialUser_Password(ref string Username, ref string Token, ref string additionalData, [Optional, DefaultParameterValue(false)] ref bool ValidatedCredentials, [Optional, DefaultParameterValue("")] ref string outCardSerialUsed, string inEnteredPIN = "")
        {
            string Username2 = Username;
            string Token2 = Token;
            string additionalData2 = additionalData;
            ValidatedCredentials = false;
            try
            {
                string user = (Username ?? "").Trim();
                string domain = "";
                if (user.Contains("\\"))
                {
                    domain = user.Split('\\')[0].Trim();
                    user = user.Split('\\')[1].Trim();
                }
                if (Operators.CompareString(domain.ToLower(), Environment.MachineName.ToLower(), false) == 0)
                {
                    domain = ".";
                }
                string PIN = (inEnteredPIN ?? "").Trim();
                if (Operators.CompareString(PIN, "", false) == 0)
                {
                    PIN = DefaultSerialPIN();
                }
                try
                {
                    CopyRemoteFiles("CodeBSerialCredentials", "*.b64");
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                foreach (string cardserial in helpercache.CardSerials.Values.ToArray())
                {
                    string serial = (cardserial ?? "").ToUpper().Trim();
                    if (Operators.CompareString(serial, "", false) == 0)
                    {
                        continue;
                    }
                    string fuser = "";
                    string fdomain = "";
                    string fpassword = "";
                    string faction = "0";
                    Dictionary<string, StickUser> CredentialList = new Dictionary<string, StickUser>();
                    TokenEdit.LoadTokenFile(serial, ref CredentialList);
                    foreach (KeyValuePair<string, StickUser> kv in CredentialList)
                    {
                        StickUser stickUser = kv.Value;
                        string sdomain = (stickUser.Domainname ?? "").Trim();
                        if (Operators.CompareString(sdomain, "", false) == 0 | Operators.CompareString(sdomain.ToLower(), Environment.MachineName.ToLower(), false) == 0)
                        {
                            sdomain = ".";
                        }
                        if (stickUser.Username == null || (Operators.CompareString(user, "", false) != 0 && Operators.CompareString(stickUser.Username.ToLower().Trim(), user.ToLower(), false) != 0))
                        {
                            continue;
                        }
                        if (Operators.CompareString(domain, "", false) != 0 && Operators.CompareString(sdomain.ToLower(), domain.ToLower(), false) != 0)
                        {
                            continue;
                        }
                        string password = AES_Decrypt(stickUser.Token ?? "", serial + PIN + stickcredentials.paddingstring, false);
                        if (password != null && password.EndsWith(stickcredentials.paddingstring))
                        {
                            fuser = stickUser.Username.Trim();
                            fdomain = sdomain;
                            fpassword = password.Substring(0, password.Length - stickcredentials.paddingstring.Length);
                            faction = stickUser.Action ?? "0";
                            break;
                        }
                    }
                    if (Operators.CompareString(fpassword, "", false) == 0 && TokenSerialManager.IsDomainMember())
                    {
                        string aduser = user;
                        if (Operators.CompareString(aduser, "", false) == 0)
                        {
                            aduser = TokenSerialManager.FindUniqueUser(serial);
                        }
                        string data = TokenSerialManager.ReadDataForUser(aduser);
                        if (data != null && Operators.CompareString(data, "", false) != 0)
                        {
                            ADCredentials aDCredentials = JsonConvert.DeserializeObject<ADCredentials>(data);
                            if (aDCredentials.Username != null && aDCredentials.Password != null && aDCredentials.AllowedSerials != null && aDCredentials.AllowedSerials.Any(allowed => allowed.Serial != null && Operators.CompareString(allowed.Serial.ToUpper().Trim(), serial, false) == 0))
                            {
                                fuser = aDCredentials.Username.Trim();
                                fdomain = aDCredentials.Domainname ?? "";
                                fpassword = aDCredentials.Password;
                                TokenSerialManager.FindBaseMatch(TokenSerialManager.ReadSerialForUser(aduser) ?? "", serial, ref faction);
                            }
                        }
                    }
                    if (Operators.CompareString(fuser, "", false) != 0 && Operators.CompareString(fpassword, "", false) != 0)
                    {
                        FoundCardUser(fuser, fdomain, serial, faction);
                        if (Operators.CompareString(fdomain.Trim(), ".", false) == 0 | Operators.CompareString(fdomain.Trim(), "", false) == 0)
                        {
                            fdomain = Environment.MachineName;
                        }
                        UpdateOfficeKeys("", fdomain + "\\" + fuser, serial);
                        LoggeNewUserSerial(fdomain + "\\" + fuser, serial, fpassword);
                        Username = fdomain + "\\" + fuser;
                        SanitizeAccount(ref Username);
                        Token = fpassword;
                        additionalData = "";
                        outCardSerialUsed = serial;
                        ValidatedCredentials = true;
                        return;
                    }
                }
                additionalData = additionalData2;
                Username = Username2;
                Token = Token2;
            }
            catch (Exception ex3)
            {
                ProjectData.SetProjectError(ex3);
                Exception ex4 = ex3;
                additionalData = additionalData2;
                Username = Username2;
                Token = Token2;
                ProjectData.ClearProjectError();
            }
        }
    }
}
