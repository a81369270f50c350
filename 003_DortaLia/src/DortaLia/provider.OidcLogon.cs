/*
 * Resolves and creates working subfolders under MiteTiaDataFolder, reads an on/off setting from
 * the registry, and turns a stored OIDC token file into Windows logon credentials.
 * OIDCUser_Password drives the main path. It finds a single .oidc file in the folder from
 * GetOIDCFolder and reads its JSON fields. It passes them to oidcauth.DecryptWithMobile, parses
 * the JSON that comes back for username, domain and password, and writes those into its ref
 * parameters. On any other outcome the caller's values are put back. IsInsideFolder keeps file
 * lookups within that folder, and OnlyOneLocalUser is a standalone check of domain membership and
 * local account count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
using NorriZo;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using IO = System.IO;
using static DortaLia.PlainHelper;

namespace DortaLia
{
    internal partial class provider
    {
        /// <summary>
        /// Builds MiteTiaDataFolder plus "OIDCCredentials\", creating both directories if needed.
        /// For example, "C:\Data" becomes "C:\Data\OIDCCredentials\". OIDCUser_Password relies on
        /// the trailing backslash when it appends file names.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public string GetOIDCFolder ( )
        {
            // Stays empty unless every step succeeds, because the result is assigned only after
            // both directories exist. Callers therefore get either a usable folder or "", never a
            // half-built path.
            var returnString = ""; try
            {
                var folder = MiteTiaDataFolder;
                // A null, blank or separator-free base path is rejected outright, so a bare
                // relative name never creates folders in the current directory.
                if ( folder != null && folder.Trim() != "" && folder.Contains("\\") )
                {
                    if ( !IO.Directory.Exists(folder) ) { IO.Directory.CreateDirectory(folder); }
                    // The separator is added before the subfolder name so that "C:\Data" and
                    // "C:\Data\" both yield the same path.
                    if ( !folder.EndsWith("\\")) { folder = folder + "\\"; }
                    folder = folder + "OIDCCredentials\\";
                    if ( !IO.Directory.Exists(folder) ) { IO.Directory.CreateDirectory(folder); }
                    if ( !folder.EndsWith("\\")) { folder = folder + "\\"; }
                    returnString = folder;
                }
            }
            catch ( Exception ex ) { var aex = ex; }
            // Exceptions, including corrupted-state ones allowed by the attribute above, are
            // swallowed here, so failures show up only as the empty result.
            return returnString;
        }
        /// <summary>
        /// Same steps and failure rules as GetOIDCFolder, for the "wwp" subfolder. For example,
        /// "C:\Data" becomes "C:\Data\wwp\".
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public string GetWWPFolder ( )
        {
            var returnString = ""; try
            {
                var folder = MiteTiaDataFolder;
                if ( folder != null && folder.Trim() != "" && folder.Contains("\\") )
                {
                    if ( !IO.Directory.Exists(folder) ) { IO.Directory.CreateDirectory(folder); }
                    if ( !folder.EndsWith("\\")) { folder = folder + "\\"; }
                    folder = folder + "wwp\\";
                    if ( !IO.Directory.Exists(folder) ) { IO.Directory.CreateDirectory(folder); }
                    if ( !folder.EndsWith("\\")) { folder = folder + "\\"; }
                    returnString = folder;
                }
            }
            catch ( Exception ex ) { var aex = ex; }
            return returnString;
        }        
        /// <summary>
        /// Reads a string setting from the local machine registry and treats it as a flag.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public bool UseWWPassKerberos ( )
        {
            var returnBoolean = false; try
            {
                string cambiaRegUsers = "";
                cambiaRegUsers = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\UseWWP");
                // A missing value comes back as null and is normalised so the Trim below cannot
                // throw.
                if (cambiaRegUsers == null) { cambiaRegUsers = ""; }
                // Only the exact text "1", ignoring surrounding spaces, turns the flag on. "true",
                // "01" or any read failure leaves it false.
                if ( cambiaRegUsers.Trim() == "1" ) { returnBoolean = true; }
            }
            catch ( Exception ex ) { var aex = ex; }
            return returnBoolean;
        }
        /// <summary>
        /// Same rules as GetOIDCFolder, for the "ZenraRen" subfolder.
        /// </summary>
        [ SecurityCritical]
        [ HandleProcessCorruptedStateExceptions]
        private string GetBluetoothFolder ( )
        {
            // As in the sibling helpers, a failure partway through, such as access denied on
            // CreateDirectory, still returns "" rather than the base folder.
            var returnString = ""; try
            {
                var folder = MiteTiaDataFolder;
                if ( folder != null && folder.Trim() != "" && folder.Contains("\\") )
                {
                    if ( !IO.Directory.Exists(folder) ) { IO.Directory.CreateDirectory(folder); }
                    if ( !folder.EndsWith("\\")) { folder = folder + "\\"; }
                    folder = folder + "ZenraRen\\";
                    if ( !IO.Directory.Exists(folder) ) { IO.Directory.CreateDirectory(folder); }
                    if ( !folder.EndsWith("\\")) { folder = folder + "\\"; }
                    returnString = folder;
                }
            }
            catch ( Exception ex ) { var aex = ex; }
            return returnString;
        }
        /// <summary>
        /// Tries to replace the caller's Username and UserPIN with credentials redeemed from a
        /// token file. On success it sets validatedoidc to true, clears additionalData and returns
        /// at once. On every other path, including exceptions, it restores all three ref strings to
        /// their entry values, so callers can test validatedoidc and use the parameters either way.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]
        public void OIDCUser_Password(ref string Username, ref string UserPIN, ref string additionalData, [Optional] [DefaultParameterValue(false)] ref bool validatedoidc)
        {

            // Entry values are kept so the restore at the end can undo the temporary overrides
            // made below. optUsername also supplies the fallback mobile value.
            var optUsername = Username;
            var optUserPIN = UserPIN;
            var optadditionalData = additionalData;
            var folder = GetOIDCFolder();
            var bOIDCFilesexist = true;
            var sOIDCFile = "";
            var credentialsString = "";
            var oidcalias =  "";
            var oidctransfuser = "";
            // Cleared first so that no early exit or exception can leave a true value from the
            // caller.
            validatedoidc = false;

            try
            {
                // A non-blank additionalData other than "." is taken as an alias and replaces
                // Username for the lookup. This change is undone unless a token is redeemed.
                if (additionalData != null && additionalData.Trim() != "" && additionalData.Trim() != ".")
                {
                    Username = additionalData.Trim();
                    // The debug writes are each wrapped in their own try, so a failed registry
                    // write never stops the logon flow.
                    if (Conversions.ToBoolean(helpercache.isdebug))
                    { PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\UserFromAlias",true,false , Username); }
                }
            }
            catch (Exception ex1) { var aex = ex1;}

            try
            {
                if (Conversions.ToBoolean(helpercache.isdebug))
                {   PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\OIDCTokenFolder",true,false , folder);    }
            }
            catch (Exception ex1) { var aex = ex1;}

            // The checks below leave bOIDCFilesexist true only when the folder is usable and holds
            // at least one .oidc file. An empty string from GetOIDCFolder fails the backslash test
            // and is logged as "Nothing found".
            try
            {    
                // Do all the main work
                if (folder != null)
                {

                    if (folder.Contains("\\"))
                    {
                        if (! folder.EndsWith("\\")) { folder = folder + "\\";}
                        if (! IO.Directory.Exists(folder)) { IO.Directory.CreateDirectory(folder); }
                        var folderInfo = new IO.DirectoryInfo(folder); 
                        if (folderInfo != null)
                        {
                            // Only the count of matches decides what happens: none marks the
                            // folder as empty, exactly one fixes the user from its file name, and
                            // two or more leave Username as it stands (alias or original) for the
                            // lookup below.
                            IO.FileInfo[] oidcFiles = folderInfo.GetFiles("*.oidc");
                            if (oidcFiles != null)
                            {
                                if (((IEnumerable<IO.FileInfo>)oidcFiles).Count() < 1) 
                                { bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder); }
                                if (((IEnumerable<IO.FileInfo>)oidcFiles).Count() == 1)
                                {

                                    var oidFilename = oidcFiles[0].Name;
                                    var oidcExtension = oidcFiles[0].Extension;
                                    if ((oidFilename != null) & (oidcExtension != null))
                                    {
                                        if (((oidFilename != "") & (oidcExtension != "")))
                                        {
                                            if (((oidcExtension.ToLower().Trim() == ".oidc")))
                                            {
                                                // Strips the extension by length. For example,
                                                // "jdoe.oidc" is 9 characters, less 5 for ".oidc",
                                                // which leaves "jdoe".
                                                oidFilename = oidFilename.Substring(0, (Strings.Len(oidFilename) - Strings.Len(oidcExtension)));
                                                Username = oidFilename;  
                                                oidctransfuser = oidFilename;
                                            }
                                            else { bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder);}
                                        }
                                        else { bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder);}
                                        
                                    }
                                    else { bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder);}

                                }
                            }
                            else
                                {bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder );}   
                        }
                        else { bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder);}
                    }
                    else { bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder);}
                }
                else { bOIDCFilesexist = false; MiteTiaHelper.WriteLog("Nothing found in: " + folder) ;}


 
                // From here a token file is looked up by name. Either the single file's name or
                // the alias/entry username chooses which file is tried first.
                if (bOIDCFilesexist == true)
                {
                    var oidcUsername = "";
                    var dreamtoken = "";

                    var bTokenFound = false;
 
                    // Reduces the name to its bare account part. "CORP\JDoe" becomes "jdoe" (the
                    // text after the first backslash), and "jdoe@suffix" becomes "jdoe". A name
                    // with both forms goes through both steps.
                    oidcUsername = Username.Trim().ToLower();
                    if (oidcUsername.Contains("\\")){ oidcUsername =  Strings.Split(oidcUsername, "\\")[1].Trim();}
                    if (oidcUsername.Contains("@")){oidcUsername = Strings.Split(oidcUsername, "@")[0].Trim();}

                    // The containment check runs before File.Exists, so a name holding ".."
                    // segments cannot point the read at a file outside the credentials folder.
                    if (IsInsideFolder(folder, folder + oidcUsername + ".oidc") && IO.File.Exists( folder  + oidcUsername + ".oidc"))
                    {
                        bTokenFound = true ;oidcalias = oidcUsername;   sOIDCFile = folder + oidcUsername + ".oidc" ;
                    }
                    else
                    {
                        // Second try, using the raw alias text lowercased. If additionalData is
                        // null at this point, ToLower throws and the outer catch restores the
                        // inputs.
                        oidcUsername = additionalData.ToLower().Trim();
                        if (IsInsideFolder(folder, folder + oidcUsername + ".oidc") && IO.File.Exists( folder  + oidcUsername + ".oidc"))
                        {
                            bTokenFound = true; oidcalias = oidcUsername; sOIDCFile = folder + oidcUsername + ".oidc";
                        }
                    }

                    if (bTokenFound)
                    {
                        try
                        {
                            if (Conversions.ToBoolean(helpercache.isdebug))
                            { PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\OIDCtoken",true,false , sOIDCFile);}
                        }
                        catch (Exception ex1) { var aex = ex1;}                        
                        // Reads the whole file as text. An empty file skips the rest and falls
                        // through to the restore.
                        credentialsString = IO.File.ReadAllText(sOIDCFile);
                        if (credentialsString != null && credentialsString != "")
                        {
                            try
                            {

                                // The file must be a flat JSON object of string values. Anything
                                // else fails to deserialize and is caught below, which only logs
                                // in debug mode.
                                var oidtoken =
                                    Newtonsoft.Json.JsonConvert
                                        .DeserializeObject<Dictionary<string, string>>(credentialsString);

                                if (oidtoken != null)
                                {
                                    if (oidtoken.Count > 0)
                                    {
                                        var UserPIN2 = "";
                                        var reqmobile = "";
                                        // Resets the alias to whichever name matched, because that
                                        // name becomes part of the label passed to
                                        // DecryptWithMobile.
                                        oidcalias = oidcUsername;
                                        try
                                        {
                                            // A missing key throws KeyNotFoundException from the
                                            // indexer. It is caught and treated the same as an
                                            // empty value, and the same pattern is used for each
                                            // field read below.
                                            dreamtoken = oidtoken["token"];
                                            if (dreamtoken == null) { dreamtoken = ""; }
                                        }
                                        catch (Exception ex1)
                                        {
                                            dreamtoken = "";
                                            ex1 = null;
                                        }

                                        if (dreamtoken != "")
                                        {
                                            try
                                            {
                                                // A PIN the caller supplied wins over one stored in
                                                // the file. The "pin" key is read only when the
                                                // caller's value is blank.
                                                if (UserPIN == null) { UserPIN = ""; }
                                                if (UserPIN.Trim() != "") { UserPIN2 = UserPIN; }
                                                else
                                                {
                                                    UserPIN2 = oidtoken["pin"];
                                                    if (UserPIN2 == null) { UserPIN2 = ""; }
                                                }
                                            }
                                            catch (Exception ex1)
                                            {
                                                UserPIN2 = "";
                                                ex1 = null;
                                            }

                                            try
                                            {
                                                reqmobile = oidtoken["mobile"];
                                                if (reqmobile == null)
                                                {
                                                    reqmobile = "";
                                                }
                                            }
                                            catch (Exception ex1)
                                            {
                                                reqmobile = "";
                                                ex1 = null;
                                            }

                                            // With no "mobile" key, the caller's entry username,
                                            // trimmed and lowercased, is used instead, not the
                                            // alias or file name.
                                            if (string.IsNullOrEmpty(reqmobile))
                                            {
                                                reqmobile = optUsername.ToLower().Trim();
                                            }

                                            var oidapi = new oidcauth();
                                            var fqdn = PlainHelper.GetFQDN();
                                            if (fqdn == null) { fqdn = ""; }
                                            // "NotFound" stands in when no FQDN can be resolved,
                                            // so the origin string below is never just the bare
                                            // prefix.
                                            if (fqdn == "") { fqdn = "NotFound";}
                                            // The redeemed result is expected as JSON text. Null
                                            // or empty output means redemption failed and leads to
                                            // the restore path.
                                            var outputstring = oidapi.DecryptWithMobile(reqmobile, UserPIN2, dreamtoken, "User Alias: " + oidcalias, "MiteTia://" + fqdn);                 

                                            if (outputstring != null && outputstring != "")
                                            {
                                                // Same flat string-dictionary shape as the token
                                                // file, with "username", "domain" and "password"
                                                // read from it.
                                                var authoidtoken = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(outputstring);

                                                if (authoidtoken != null && authoidtoken.Count > 0)
                                                {

                                                    var oidtokenusername = "";
                                                    var oidtokendomain = "";
                                                    var oidtokenpassword = "";
 
                                                    try
                                                    {
                                                       oidtokenusername = authoidtoken["username"];
                                                        if (oidtokenusername == null) { oidtokenusername = ""; }
                                                    }
                                                    catch (Exception ex1)
                                                    {
                                                        oidtokenusername = "";
                                                        ex1 = null;
                                                    }

                                                    try
                                                    {
                                                       oidtokendomain = authoidtoken["domain"];
                                                        if (oidtokendomain == null) { oidtokendomain = ""; }
                                                    }
                                                    catch (Exception ex1)
                                                    {
                                                        oidtokendomain = "";
                                                        ex1 = null;
                                                    }

                                                    try
                                                    {
                                                        oidtokenpassword = authoidtoken["password"];
                                                        if (oidtokenpassword == null) {oidtokenpassword = "";}

                                                    }
                                                    catch (Exception ex1)
                                                    {
                                                        oidtokenpassword = ""; 
                                                        ex1 = null;
                                                    }
                                                    // Both username and password must be non-empty. A
                                                    // result with either one missing falls through and
                                                    // restores the inputs.
                                                    if ((oidtokenusername != "") & (oidtokenpassword != ""))
                                                    {
                                                    // build a username with a best guess domain.
                                                    if ((oidtokendomain == ".") | (oidtokendomain == ""))
                                                    {
                                                        {                                                       
                                                         // A domain of "." or empty means a local account.
                                                         // For example, username "jdoe" with an empty domain
                                                         // on machine "PC01" yields "PC01\jdoe".
                                                         oidtokendomain = Environment.MachineName;
                                                        }
                                                    }

                                                    Username = oidtokendomain + "\\" + oidtokenusername;
                                                    SanitizeAccount(ref Username);
                                                    UserPIN = oidtokenpassword;
                                                    validatedoidc = true;
                                                    // The early return skips the restore below, so only
                                                    // this branch hands back redeemed values.
                                                    additionalData = ""; // we dont need to check for alias as we have redeemed the token.
                                                    return; // Exit
                                                    }

 
                                                }
                                            }
                                        }
                                    }
                                    else { if (Conversions.ToBoolean(helpercache.isdebug))
                                        {   PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\OIDCdeserilisation",true,false ,"failed");}}
                                }
                                else { if (Conversions.ToBoolean(helpercache.isdebug))
                                    {   PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\OIDCdeserilisation",true,false ,"failed");}}
                            }
                            catch (Exception ex1) {                                
                                var aex = ex1; if (Conversions.ToBoolean(helpercache.isdebug))
                                    {   PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\OIDCException",true,false ,aex.Message );}
                            }
                        }

                    }
                    else { MiteTiaHelper.WriteLog("Could not read credentials");}
                }

                // Every path that did not return above ends here, undoing the alias or file-name
                // override of Username and any PIN normalisation.
                additionalData = optadditionalData;                
                Username = optUsername;
                UserPIN = optUserPIN ;
            }
            catch (Exception ex)
            {
                // Same restore for exceptions, such as an IO error while listing or reading, so a
                // failure behaves like "no token".
                var aex = ex;
                additionalData = optadditionalData;                
                Username = optUsername;
                UserPIN = optUserPIN ;
            }
        }

        /// <summary>
        /// GetFullPath resolves ".." segments before comparing. The trailing separator on the base
        /// stops a sibling such as "OIDCCredentials2" from matching "OIDCCredentials" by prefix.
        /// Paths that GetFullPath rejects throw, and they count as outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string file)
        {
            try
            {
                var basePath = IO.Path.GetFullPath(folder);
                // Both the Windows backslash and the platform separator are accepted as an
                // existing ending, so a separator is never doubled.
                if (!basePath.EndsWith("\\") && !basePath.EndsWith(IO.Path.DirectorySeparatorChar.ToString())) { basePath = basePath + IO.Path.DirectorySeparatorChar; }
                var fullPath = IO.Path.GetFullPath(file);
                // The comparison ignores case because Windows paths do; "C:\DATA\x.oidc" counts as
                // inside "c:\data\".
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) { var aex = ex; return false; }
        }

        /// <summary>
        /// Returns true only for a machine that is not joined to a domain and has fewer than two
        /// enabled local accounts.
        /// </summary>
        [SecurityCritical]
        [HandleProcessCorruptedStateExceptions]

        public static bool OnlyOneLocalUser()
        {
            var bisnetwork = false;
            try
            {
                // GetComputerDomain throws when the machine is not domain-joined. The catch turns
                // that into bisnetwork staying false.
                using (var domain = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain())
                {
                    if ((domain != null))
                    {
                        bisnetwork = true;
                    }
                }
            }
            catch ( Exception ex ) { var aex = ex; }

            // Domain-joined machines return false straight away, without querying WMI.
            if ( bisnetwork ) { return false;
            }               
            var usercount = 0;
            try {
                var query = new System.Management.SelectQuery("Win32_UserAccount");
                using(var searcher = new System.Management.ManagementObjectSearcher(query))
                {
                    foreach (System.Management.ManagementObject queryObj in searcher.Get())
                    {
                        // Counts accounts whose LocalAccount is true and Disabled is false.
                        // Disabled local accounts and accounts of other kinds are not counted.
                        if ( Operators.ConditionalCompareObjectEqual(queryObj["LocalAccount"], true, false) && Operators.ConditionalCompareObjectEqual(queryObj["Disabled"], false, false)) { usercount = usercount + 1; }
                    }
                }
            } catch ( Exception ex ) {var aex = ex; }
            // A failed WMI query leaves the count at 0, which also returns true. One enabled local
            // account or none gives true, and two or more give false.
            if ( usercount < 2 ) { return true; } else { return false; }
        }
    }
}
