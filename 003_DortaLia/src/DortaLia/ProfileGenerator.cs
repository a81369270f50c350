/*
 * Static modules hold process-wide state for a web application: flags, caches and small pieces of
 * generated HTML. cacher and authcache store entries in a MemoryCache. Keys are trimmed and
 * lower-cased, and each entry expires at an absolute time at least ten seconds ahead. Both modules
 * start out pointing at MemoryCache.Default, so a key written through one can be read through the
 * other. authcache.MobileFolder builds a "mobile" subfolder path from helper.TokenFolder and keeps
 * it both in a field and in that cache, while html emits hidden form inputs carrying the URL, the
 * server name and an app pool id. Most steps catch and discard their exceptions, so callers get
 * null or empty strings rather than errors.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.SessionState;
using System.Windows.Forms;
using DortaLia;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Process-wide boolean flags, all false at start; being plain static fields, they are shared
    /// by every request and thread with no locking of their own.
    /// </summary>
    [StandardModule]
    internal sealed class licprochelper
    {
        public static bool RemovekeyLock = false;
        public static bool IsWhitelistLock = false;
        public static bool IsBlacklistLock = false;
    }
    
    /// <summary>
    /// Static store of caches and settings shared by the whole process. The
    /// System.Collections.Generic.Dictionary fields do not support concurrent writers, while the
    /// ConcurrentDictionary fields do for single operations.
    /// </summary>
    [StandardModule]
    internal sealed class cacher
    {
        /// <summary>
        /// Cached result string together with the parameter string it was produced for and a
        /// numeric timestamp, so a holder can check both that the parameters match and how old the
        /// entry is.
        /// </summary>
        public struct CallContractCache
        {
            public string Paras;
            public string result;
            public double TimestampSec;
        }

        /// <summary>
        /// Like CallContractCache but without parameters: just a result string and its timestamp.
        /// </summary>
        public struct TimeCache
        {
            public string result;
            public double TimestampSec;
        }

        private static System.Collections.Generic.Dictionary<string, string> transactions = new System.Collections.Generic.Dictionary<string, string>();
        public static string PFXPath = "";
        public static Microsoft.VisualBasic.Collection GasChecked = new Microsoft.VisualBasic.Collection();
        public static Microsoft.VisualBasic.Collection HashFixed = new Microsoft.VisualBasic.Collection();
        private static bool Debugging = false;
        private static string DebugSettingChecked = "";
        public static object DebugLock = new object();
        public static object DebugWriterLock = new object();
        private static string DebugPath = "";
        private static object ClientBack = null;
        private static System.Collections.Generic.Dictionary<string, string> ABIs = new System.Collections.Generic.Dictionary<string, string>();
        private static System.Collections.Generic.Dictionary<string, byte[]> FileByteCache = new System.Collections.Generic.Dictionary<string, byte[]>();
        private static System.Collections.Generic.Dictionary<string, string> FileByteCacheFname = new System.Collections.Generic.Dictionary<string, string>();
        private static System.Collections.Generic.Dictionary<string, string> SAMLJSONCache = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Values in this dictionary and the next are structs, so reading an entry yields a copy;
        /// changing its fields has no effect on the stored entry until the struct is written back
        /// under its key.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, cacher.CallContractCache> CallContractCacheDict = new System.Collections.Generic.Dictionary<string, cacher.CallContractCache>();
        private static System.Collections.Generic.Dictionary<string, cacher.TimeCache> AccountBalanceCache = new System.Collections.Generic.Dictionary<string, cacher.TimeCache>();
        private static System.Collections.Generic.Dictionary<string, string> SSICache = new System.Collections.Generic.Dictionary<string, string>();
        private static System.Collections.Generic.Dictionary<string, string> SwarmIDMapping = new System.Collections.Generic.Dictionary<string, string>();
        public static ConcurrentDictionary<string, string> keycache = new ConcurrentDictionary<string, string>();
        public static ConcurrentDictionary<string, object> accouncache = new ConcurrentDictionary<string, object>();
        public static ConcurrentDictionary<string, string> publickeycache = new ConcurrentDictionary<string, string>();
        public static ConcurrentDictionary<string, string> privatekeycache = new ConcurrentDictionary<string, string>();
        public static ConcurrentDictionary<string, byte[]> SharedSecretcache = new ConcurrentDictionary<string, byte[]>();
        public static ConcurrentDictionary<string, bool> wasAuthenticated = new ConcurrentDictionary<string, bool>();
        public static ConcurrentDictionary<string, string> AliasAddressMapping = new ConcurrentDictionary<string, string>();
        public static ConcurrentDictionary<string, string> AddressAliasMapping = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// SecondCacher and SecondCacherAge are parallel maps under the same normalised key: the
        /// first holds the value, the second the PlainHelper.SecondsFromMidnight reading taken when
        /// it was stored. In this module they are read and written only by the two _old accessors.
        /// </summary>
        private static ConcurrentDictionary<string, object> SecondCacher = new ConcurrentDictionary<string, object>();
        private static ConcurrentDictionary<string, long> SecondCacherAge = new ConcurrentDictionary<string, long>();
        public static string messagevalidatemessage = "";
        public static string messagevalidatesignature = "";
        public static string messagevalidateresult = "";
        private static ConcurrentDictionary<string, object> ServerGETHKey = new ConcurrentDictionary<string, object>();
        public static string WebSettingsSSICache = "";
        public static string ChainMasterSSICache = "";
        public static string GetNewsCache = "";
        /// <summary>
        /// Default process-wide MemoryCache; authcache.MemCache starts out as the same instance, so
        /// keys from both modules share one namespace.
        /// </summary>
        public static ObjectCache MemCache = MemoryCache.Default;
        
        /// <summary>
        /// Returns the object cached under the trimmed, lower-cased key, or null when the key is
        /// null or blank, nothing is cached or the lookup throws. Entries leave the cache through
        /// the absolute expiration that set_Second_Cacher assigns, so a hit is never older than the
        /// time given when it was stored.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static object get_Second_Cacher(string index, long maxtime = 6L)
        {
            string x = "";
            object ret = null;
            
            // Binary comparison against "" after Trim: a key of "  " is treated as blank, and "
            // Foo " becomes "foo" below.
            if (index != null && Operators.CompareString(index.Trim(), "", false) != 0) {
                x = index.Trim().ToLower();
                try {
                    if (MemCache.Contains(x, null)) {
                        ret = MemCache.Get(x, null);
                    }
                } catch (Exception ex0) {
                    ProjectData.SetProjectError(ex0);
                    Exception ex = ex0;
                    ProjectData.ClearProjectError();
                }
            }
            // Resets the Visual Basic Err object so a caller that inspects Err after this call
            // sees no error from the lookup.
            Information.Err().Clear();
            return ret;
        }

        /// <summary>
        /// Stores value under the normalised key with an absolute expiration. Null values and blank
        /// keys are ignored. When an entry with the same string form already exists, nothing
        /// changes and its expiration is not extended. When the existing entry differs, it is
        /// removed and the new value is added.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static void set_Second_Cacher(string index, [Optional, DefaultParameterValue(6L)] long maxtime, object value)
        {
            string x = "";
            object lastval = null;
            if (value != null && index != null && Operators.CompareString(index.Trim(), "", false) != 0) {
                x = index.Trim().ToLower();
                bool clearexisting = false;
                bool noinclusion = false;
                try {
                    if (MemCache.Contains(x, null)) {
                        lastval = MemCache.Get(x, null);
                        if (lastval != null) {
                            // Both sides are compared as strings, so for example the integer 5 and
                            // the string "5" count as equal and the store is skipped. If a
                            // conversion throws, both flags stay false, and the Add below finds
                            // the key still present and keeps the old entry.
                            string s1 = Conversions.ToString(lastval);
                            string s2 = Conversions.ToString(value);
                            if (Operators.CompareString(s1, s2, false) != 0) {
                                clearexisting = true;
                            } else {
                                noinclusion = true;
                            }
                        }
                    }
                } catch (Exception ex0) {
                    ProjectData.SetProjectError(ex0);
                    Exception ex = ex0;
                    ProjectData.ClearProjectError();
                }
                // An equal value leaves the cache untouched, so the entry still expires at the
                // time set when it was first stored.
                if (!noinclusion) {
                    if (clearexisting) {
                        try {
                            // MemoryCache.Add does not replace an existing key, so without this
                            // Remove the old value would stay in place and the Add would return
                            // false.
                            MemCache.Remove(x, null);
                        } catch (Exception ex1) {
                            ProjectData.SetProjectError(ex1);
                            Exception ex = ex1;
                            ProjectData.ClearProjectError();
                        }
                    }
                    try {
                        CacheItemPolicy pol = new CacheItemPolicy();
                        // Expiry is never shorter than ten seconds: the default of 6 becomes 10,
                        // while 3600 stays 3600.
                        if (maxtime < 10L) {
                            maxtime = 10L;
                        }
                        pol.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(maxtime);
                        MemCache.Add(x, value, pol, null);
                    } catch (Exception ex2) {
                        ProjectData.SetProjectError(ex2);
                        Exception ex = ex2;
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }

        /// <summary>
        /// Dictionary-based lookup: returns the value only when both maps hold the key, the value
        /// is not null, the stored age is non-zero and the distance from the current
        /// SecondsFromMidnight reading is below maxtime. For example, with a value stored at 100
        /// and maxtime 6, a read at 104 hits, while a read at 106 removes both entries and returns
        /// null. Because of Math.Abs, a reading below the stored one also counts by its distance.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        private static object get_Second_Cacher_old(string index, long maxtime = 6L)
        {
            string x = "";
            object ret = null;
            
            if (index != null && Operators.CompareString(index.Trim(), "", false) != 0) {
                object v;
                long age = 0L;
                x = index.Trim().ToLower();
                // The non-short-circuit & evaluates both ContainsKey calls; the TryGetValue calls
                // below still guard against an entry vanishing in between.
                if (SecondCacher.ContainsKey(x) & SecondCacherAge.ContainsKey(x)) {
                    if (SecondCacher.TryGetValue(x, out v) && v != null) {
                        if (SecondCacherAge.TryGetValue(x, out age) && age != 0L) {
                            if (Math.Abs(checked(PlainHelper.SecondsFromMidnight - age)) < maxtime) {
                                ret = v;
                            } else {
                                long t = age;
                                SecondCacher.TryRemove(x, out v);
                                SecondCacherAge.TryRemove(x, out t);
                            }
                        }
                    }
                }
            }
            Information.Err().Clear();
            return ret;
        }

        /// <summary>
        /// Replaces the entry under the normalised key by removing any old value and age and then
        /// adding the value with the current SecondsFromMidnight reading. The age is added only
        /// when the value's TryAdd succeeds, so a thread that lost the race does not overwrite the
        /// winner's age.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        private static void set_Second_Cacher_old(string index, [Optional, DefaultParameterValue(6L)] long maxtime, object value)
        {
            string x = "";
            if (value != null && index != null && Operators.CompareString(index.Trim(), "", false) != 0) {
                x = index.Trim().ToLower();
                object lastval = null;
                if (SecondCacher.ContainsKey(x)) {
                    SecondCacher.TryRemove(x, out lastval);
                }
                if (SecondCacherAge.ContainsKey(x)) {
                    long lastage = 0L;
                    SecondCacherAge.TryRemove(x, out lastage);
                }
                // Re-checks after the removals: if another thread re-added the key in the
                // meantime, this store is skipped.
                if (!SecondCacher.ContainsKey(x) && !SecondCacherAge.ContainsKey(x)) {
                    long currage = PlainHelper.SecondsFromMidnight;
                    lastval = value;
                    if (SecondCacher.TryAdd(x, lastval)) {
                        SecondCacherAge.TryAdd(x, currage);
                    }
                }
            }
        }

        /// <summary>
        /// Records a name for a hash under a key with spaces removed and lower-cased, so "AB CD"
        /// and "abcd" map to the same entry. The first name stored for a key is kept and later ones
        /// are ignored. A null or empty value is ignored, and hash must not be null because Replace
        /// is called on it.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static void set_fByteCacheName(string hash, string value)
        {
            if (value != null && value.Length > 0) {
                hash = hash.Replace(" ", "").ToLower();
                if (!FileByteCacheFname.ContainsKey(hash)) {
                    FileByteCacheFname.Add(hash, value);
                }
            }
        }
    }
    
    /// <summary>
    /// Static paths and last-seen values; TokenFolder resolves its folder lazily from
    /// PlainHelper.MiteTiaDataFolder.
    /// </summary>
    [StandardModule]
    internal sealed class helper
    {
        private static string _IPFS_BSFS_Folder;
        private static string _GETHurl = "";
        private static string _GETSwarmURL = "";
        private static string _GETHAlternativeurl = "";
        private static int GetMiningThreadsCache = 0;
        private static string _SwarmSpoolDir = "";
        private static string _TokenFolder = "";
        private static string _GroupFileFolder = "";
        public static string LastInputData = "";
        public static string LastPayloadhash = "";
        public static string LastIPFSID = "";
        public static string LastIPFSPass = "";
        public static string LastIPFSData = "";
        private static string AlternativeIPFSServerCache = "";
        private static object[] Get_AlternativeIPFSServerCache = new object[0];

        /// <summary>
        /// The data folder, with a trailing backslash; "" while it is unset or has no backslash.
        /// </summary>
        public static string TokenFolder
        {
            get
            {
                // While the stored value has no backslash, the data folder is read again on each
                // call, so an unset folder is retried later. Once set, it is kept for the life of
                // the process. For example, C:\data becomes C:\data\.
                if (!_TokenFolder.Contains("\\"))
                {
                    string folder = PlainHelper.MiteTiaDataFolder;
                    if (folder != null && folder.Contains("\\"))
                        _TokenFolder = folder.EndsWith("\\") ? folder : folder + "\\";
                }
                return _TokenFolder;
            }
        }
    }
    
    [StandardModule]
    internal sealed partial class html
    {
        private static string LastRandom = "";
        /// <summary>
        /// Once set to a non-blank value by get_SessionIDHTML, get_AppID returns this value instead
        /// of the server's app pool id for every later caller in the process, because it is a
        /// static field.
        /// </summary>
        public static string OverWriteAppPoolID = "";
        private static string AppIDMappingCache = "";
        private static string AppIDMappingQuery = "";
        private static string cfile = "";
        private static string jwks = "";
        private static string OverWriteURIQ = "";
        private static string OverWriteURIA = "";
        private static string getOpenIDDiscoveryCache = "";
        private static string getOpenIDDiscoveryCacheURI = "";
        private static string VaultBlockCache = "";
        private static string MiteTiaFilemanagerCache = "";
        private static string GetURICache = "";
        private static string GetURICacheWorker = "";
        private static string ModalDialogCache = "";
        private static string getOpenIDJWKSCache = "";
        private static string Fav_IconCache = "";
        private static string CodeBPWACAche = "";
        private static string PWACAche = "";
        private static string ScriptManagerCache = "";
        private static string MiteTiaMetaCache = "";
        private static string GoogleFontsCache = "";
        private static string PortalCSSCache = "";
        private static string PortalStyleCache = "";
        private static string PortalScriptCache = "";
        private static string HeaderScriptCache = "";
        private static string PortalLogoCache = "";
        private static string PortalBasicCSSCache = "";
        private static string SloganCache = "";
        private static string AvatarBlockCache = "";
        private static string DocumentationBlockCache = "";
        private static string AccountMenuBlockCache = "";
        private static string OrganisationMenuBlockCache = "";
        private static string UsersMenuBlockCache = "";
        private static string AppsBlockCache = "";
        private static string MiteTiaJavaBlockCache = "";
        private static string MiteTiaCreateIdentityCache = "";
        private static string AntifraudBlockCache = "";
        private static string MiteTiaAntifraudCache = "";
        private static string MessagingBlockCache = "";
        private static string SMSBlockCache = "";
        private static string CodeBOAuthCache = "";
        private static string MiteTiaMessagingCache = "";
        private static string MiteTiaRolesCache = "";
        private static string CodeBCACache = "";
        private static string TransfersBlockCache = "";

        /// <summary>
        /// Tries three sources in order until one gives a non-blank value: the APP_POOL_ID server
        /// variable, the APP_POOL_ID process environment variable, and the first dot-separated
        /// label of SERVER_NAME. For example, a server name of portal.example.org gives "portal".
        /// Each step swallows its exceptions, so with no current HttpContext the request-based
        /// steps simply fail, and the result may be null or blank.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static string get_ServerAppID(string DoOverWriteAppPoolID = "")
        {
            string ret = "";
            try {
                ret = HttpContext.Current.Request.ServerVariables["APP_POOL_ID"];
            } catch (Exception ex0) {
                ProjectData.SetProjectError(ex0);
                Exception ex = ex0;
                ProjectData.ClearProjectError();
            }
            // | evaluates both sides even when ret is null, which does not throw here because
            // Strings.Trim of null returns an empty string.
            if (ret == null | Operators.CompareString(Strings.Trim(ret), "", false) == 0) {
                try {
                    ret = Environment.GetEnvironmentVariable("APP_POOL_ID", EnvironmentVariableTarget.Process);
                } catch (Exception ex1) {
                    ProjectData.SetProjectError(ex1);
                    Exception ex = ex1;
                    ProjectData.ClearProjectError();
                }
            }
            if (ret == null | Operators.CompareString(Strings.Trim(ret), "", false) == 0) {
                try {
                    // A server name with no dot yields itself as element 0.
                    ret = Strings.Split(HttpContext.Current.Request.ServerVariables["SERVER_NAME"], ".", -1, CompareMethod.Binary)[0];
                } catch (Exception ex2) {
                    ProjectData.SetProjectError(ex2);
                    Exception ex = ex2;
                    ProjectData.ClearProjectError();
                }
            }
            return ret;
        }

        /// <summary>
        /// The stored override of the app pool id, else the server's.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static string get_AppID(string DoOverWriteAppPoolID = "")
        {
            string ret = OverWriteAppPoolID;
            if (Operators.CompareString(Strings.Trim(ret), "", false) == 0)
                ret = get_ServerAppID(DoOverWriteAppPoolID);
            return ret;
        }

        /// <summary>
        /// A parameter of the request by name: from the query string, else the posted form, else a
        /// header; "" when none has it or there is no request.
        /// </summary>
        public static string WebProperty(ref string PropertyName, ref HttpContext ccontext)
        {
            string ret = null;
            try {
                HttpRequest request = ccontext.Request;
                // The first non-null source wins, so a query parameter present with an empty
                // value, as in ?x=, returns "" even if the posted form has x=5.
                ret = request.QueryString[PropertyName];
                if (ret == null) {
                    ret = request.Form[PropertyName];
                }
                if (ret == null) {
                    ret = request.Headers[PropertyName];
                }
            } catch (Exception ex0) {
                ProjectData.SetProjectError(ex0);
                Exception ex = ex0;
                ProjectData.ClearProjectError();
            }
            if (ret == null) {
                ret = "";
            }
            return ret;
        }

        /// <summary>
        /// Returns the HTML from PlainHelper.SessionIDHTML followed by hidden inputs for the
        /// trimmed, lower-cased request URL, the lower-cased server name and the trimmed app id,
        /// plus an empty tempcontainer div. A non-blank DoOverWriteAppPoolID is stored in
        /// OverWriteAppPoolID before the APP_POOL_ID input is built, so it shows up in this output
        /// and in all later get_AppID results.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static string get_SessionIDHTML(HttpSessionState Session, HttpRequest request, string DoOverWriteAppPoolID = "")
        {
            string ret = PlainHelper.SessionIDHTML(ref Session);
            // The server name comes from HttpContext.Current rather than the request argument, so
            // this needs a current HTTP context.
            string server = HttpContext.Current.Request.ServerVariables["SERVER_NAME"];
            get_ServerAppID("");
            if (DoOverWriteAppPoolID != null && Operators.CompareString(Strings.Trim(DoOverWriteAppPoolID), "", false) != 0) {
                OverWriteAppPoolID = DoOverWriteAppPoolID;
            }
            // HtmlEncode turns apostrophes in the values into &#39;, so the single-to-double quote
            // replacement changes only the quotes of the markup template itself.
            ret = ret + Strings.Replace("\r\n<input type='hidden' name='thisurl' id='thisurl' value='" + HttpUtility.HtmlEncode(Strings.LCase(Strings.Trim(request.Url.OriginalString))) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary) +
                      Strings.Replace("\r\n<input type='hidden' name='SERVER_NAME' id='SERVER_NAME' value='" + HttpUtility.HtmlEncode(Strings.LCase(Strings.Trim(server))) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary) +
                      Strings.Replace("\r\n<input type='hidden' name='APP_POOL_ID' id='APP_POOL_ID' value='" + HttpUtility.HtmlEncode(Strings.Trim(get_AppID(DoOverWriteAppPoolID))) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary) +
                      Strings.Replace("\r\n<div id='tempcontainer'></div>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary);
            return ret;
        }

        /// <summary>
        /// Builds one hidden input per non-empty argument, in the fixed order id_token,
        /// aloahastate, aloahacode, aloahatoken, aloaharedirect_uri. Null arguments count as empty,
        /// and when all are empty the result is "". For example, passing only IDToken "abc" yields
        /// a single id_token input whose value is abc.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static string get_SessionID_token(string IDToken, string aloahastate = "", string aloahacode = "", string aloahatoken = "", string aloaharedirect_uri = "")
        {
            string result = "";
            if (IDToken == null) {
                IDToken = "";
            }
            if (aloahastate == null) {
                aloahastate = "";
            }
            if (aloahacode == null) {
                aloahacode = "";
            }
            if (aloahatoken == null) {
                aloahatoken = "";
            }
            if (aloaharedirect_uri == null) {
                aloaharedirect_uri = "";
            }
            if (Operators.CompareString(IDToken, "", false) != 0) {
                result = result + Strings.Replace("\r\n<input type='hidden' name='id_token' id='id_token' value='" + HttpUtility.HtmlEncode(IDToken) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary);
            }
            if (Operators.CompareString(aloahastate, "", false) != 0) {
                result = result + Strings.Replace("\r\n<input type='hidden' name='aloahastate' id='aloahastate' value='" + HttpUtility.HtmlEncode(aloahastate) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary);
            }
            if (Operators.CompareString(aloahacode, "", false) != 0) {
                result = result + Strings.Replace("\r\n<input type='hidden' name='aloahacode' id='aloahacode' value='" + HttpUtility.HtmlEncode(aloahacode) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary);
            }
            if (Operators.CompareString(aloahatoken, "", false) != 0) {
                result = result + Strings.Replace("\r\n<input type='hidden' name='aloahatoken' id='aloahatoken' value='" + HttpUtility.HtmlEncode(aloahatoken) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary);
            }
            if (Operators.CompareString(aloaharedirect_uri, "", false) != 0) {
                result = result + Strings.Replace("\r\n<input type='hidden' name='aloaharedirect_uri' id='aloaharedirect_uri' value='" + HttpUtility.HtmlEncode(aloaharedirect_uri) + "'/>\r\n\r\n", "'", "\"", 1, -1, CompareMethod.Binary);
            }
            return result;
        }

        /// <summary>
        /// Unlike get_ServerAppID, this reads the request directly without a catch, so it throws
        /// when there is no current HttpContext.
        /// </summary>
        public static string ServerName => HttpContext.Current.Request.ServerVariables["SERVER_NAME"];
        public static string AppPoolID => get_ServerAppID("");
        public static string CompanyName => "MiteTia";
        /// <summary>
        /// The year of the local clock's current date, as a decimal string.
        /// </summary>
        public static string CurrentYear => Conversions.ToString(DateAndTime.Today.Year);
    }
    
    /// <summary>
    /// String cache over the shared MemoryCache, following the same key normalisation, change
    /// detection and ten-second minimum expiry as cacher's Second_Cacher accessors, plus the
    /// MobileFolder path derived from it.
    /// </summary>
    [StandardModule]
    internal sealed class authcache
    {
        /// <summary>
        /// Starts out as the same MemoryCache.Default instance as cacher.MemCache, so an entry
        /// stored there under the same key is returned here after Conversions.ToString.
        /// </summary>
        private static ObjectCache MemCache = MemoryCache.Default;
        private static string _MobileFolder = "";
        
        /// <summary>
        /// Returns the string cached under the trimmed, lower-cased key, or null when the key is
        /// blank, the key is absent or the read throws.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static string get_StringCacher(string index, long maxtime = 10L)
        {
            string x = "";
            string ret = null;
            
            if (index != null && Operators.CompareString(index.Trim(), "", false) != 0) {
                x = index.Trim().ToLower();
                try {
                    if (MemCache.Contains(x, null)) {
                        ret = Conversions.ToString(MemCache.Get(x, null));
                    }
                } catch (Exception ex0) {
                    ProjectData.SetProjectError(ex0);
                    Exception ex = ex0;
                    ProjectData.ClearProjectError();
                }
            }
            Information.Err().Clear();
            return ret;
        }

        [System.Runtime.CompilerServices.SpecialName]
        public static void set_StringCacher(string index, [Optional, DefaultParameterValue(10L)] long maxtime, string value)
        {
            string x = "";
            string lastval = null;
            // A null value is never cached, but an empty string is, under the rule described
            // below.
            if (value != null && index != null && Operators.CompareString(index.Trim(), "", false) != 0) {
                x = index.Trim().ToLower();
                bool clearexisting = false;
                bool noinclusion = false;
                try {
                    if (MemCache.Contains(x, null)) {
                        lastval = Conversions.ToString(MemCache.Get(x, null));
                        // A cached empty string counts as an existing value, so it is removed when
                        // the new value differs and kept when the new value is also empty.
                        if (lastval != null) {
                            string s1 = lastval;
                            string s2 = value;
                            if (Operators.CompareString(s1, s2, false) != 0) {
                                clearexisting = true;
                            } else {
                                noinclusion = true;
                            }
                        }
                    }
                } catch (Exception ex0) {
                    ProjectData.SetProjectError(ex0);
                    Exception ex = ex0;
                    ProjectData.ClearProjectError();
                }
                if (!noinclusion) {
                    if (clearexisting) {
                        try {
                            MemCache.Remove(x, null);
                        } catch (Exception ex1) {
                            ProjectData.SetProjectError(ex1);
                            Exception ex = ex1;
                            ProjectData.ClearProjectError();
                        }
                    }
                    try {
                        CacheItemPolicy pol = new CacheItemPolicy();
                        if (maxtime < 10L) {
                            maxtime = 10L;
                        }
                        pol.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(maxtime);
                        // If another thread added the key between the Remove and this Add, Add
                        // returns false and this value is dropped.
                        MemCache.Add(x, value, pol, null);
                    } catch (Exception ex2) {
                        ProjectData.SetProjectError(ex2);
                        Exception ex = ex2;
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }
        
        /// <summary>
        /// Resolves the mobile folder in three steps: the remembered field if it holds a backslash,
        /// then the "mobilefolder" cache entry, then helper.TokenFolder with mobile\ appended. For
        /// example, a token folder of D:\data\ gives D:\data\mobile\, which is kept in the field
        /// and cached for 3600 seconds. When no step yields a path with a backslash, "" is returned
        /// and nothing is remembered, so the next call tries again.
        /// </summary>
        public static string MobileFolder
        {
            get {
                string ret = "";
                bool cached = false;
                if (_MobileFolder.Contains("\\")) {
                    ret = _MobileFolder;
                } else {
                    try {
                        ret = get_StringCacher("mobilefolder", 3600L);
                        if (ret == null) {
                            ret = "";
                        }
                        // A cached value without a backslash is discarded, so only path-like
                        // values are reused from the cache.
                        if (!ret.Contains("\\")) {
                            ret = "";
                        }
                        if (Operators.CompareString(ret, "", false) != 0 && ret.Contains("\\")) {
                            _MobileFolder = ret;
                            cached = true;
                        }
                    } catch (Exception ex0) {
                        ProjectData.SetProjectError(ex0);
                        Exception ex = ex0;
                        ret = "";
                        ProjectData.ClearProjectError();
                    }
                    // Reached when the cache gave nothing usable; the path is then rebuilt from
                    // the token folder.
                    if (Operators.CompareString(ret, "", false) == 0) {
                        ret = helper.TokenFolder;
                        if (ret == null) {
                            ret = "";
                        }
                        if (ret.Contains("\\")) {
                            // Adds a trailing backslash if missing, so the subfolder name is
                            // joined as a path segment rather than appended to the last folder
                            // name.
                            if (!ret.EndsWith("\\")) {
                                ret += "\\";
                            }
                            ret += "mobile\\";
                            _MobileFolder = ret;
                            try {
                                // Writes the value back to the cache only when it did not come
                                // from there, renewing the 3600-second lifetime for later lookups
                                // after the field is lost.
                                if (!cached) {
                                    set_StringCacher("mobilefolder", 3600L, ret);
                                }
                            } catch (Exception ex1) {
                                ProjectData.SetProjectError(ex1);
                                Exception ex = ex1;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                }
                return ret;
            }
        }
    }
}
