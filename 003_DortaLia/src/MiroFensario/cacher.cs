/*
 * Process-wide caching and debug logging. The cacher class holds static dictionaries and
 * concurrent dictionaries that every caller shares, plus a key/value store on the default
 * MemoryCache where each key is trimmed and lower-cased and each entry gets an absolute expiry. A
 * pair of methods with the _old suffix does the same job with two paired concurrent dictionaries,
 * timed by seconds since midnight. MiteTiaHelper writes timestamped lines to the console and to
 * one log file per process, and a shared lock serializes those writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace MiroFensario
{
    /// <summary>
    /// All members are static, so every caller in the process reads and writes the same cache
    /// instances.
    /// </summary>
    internal static class cacher
    {
        public static string PFXPath = "";
        public static Microsoft.VisualBasic.Collection GasChecked = new Microsoft.VisualBasic.Collection();
        public static Microsoft.VisualBasic.Collection HashFixed = new Microsoft.VisualBasic.Collection();

        private static Dictionary<string, string> transactions = new Dictionary<string, string>();

        private static bool Debugging = false;
        private static string DebugSettingChecked = "";
        public static object DebugLock = new object();
        public static object DebugWriterLock = new object();
        private static string DebugPath = "";

        private static object ClientBack = null;

        private static Dictionary<string, string> ABIs = new Dictionary<string, string>();
        private static Dictionary<string, byte[]> FileByteCache = new Dictionary<string, byte[]>();
        private static Dictionary<string, string> FileByteCacheFname = new Dictionary<string, string>();
        private static Dictionary<string, string> SAMLJSONCache = new Dictionary<string, string>();
        /// <summary>
        /// CallContractCache is a struct, so a value read from this dictionary is a copy: changing
        /// its fields does not change the stored entry unless it is assigned back.
        /// </summary>
        private static Dictionary<string, CallContractCache> CallContractCacheDict = new Dictionary<string, CallContractCache>();
        private static Dictionary<string, TimeCache> AccountBalanceCache = new Dictionary<string, TimeCache>();
        private static Dictionary<string, string> SSICache = new Dictionary<string, string>();
        private static Dictionary<string, string> SwarmIDMapping = new Dictionary<string, string>();

        public static System.Collections.Concurrent.ConcurrentDictionary<string, string> keycache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, object> accouncache = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, string> publickeycache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, string> privatekeycache = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> SharedSecretcache = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, bool> wasAuthenticated = new System.Collections.Concurrent.ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Alias-to-address and address-to-alias lookups are held in separate maps, so an entry
        /// added to one is not reflected in the other unless it is added there too.
        /// </summary>
        public static System.Collections.Concurrent.ConcurrentDictionary<string, string> AliasAddressMapping = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        public static System.Collections.Concurrent.ConcurrentDictionary<string, string> AddressAliasMapping = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();

        /// <summary>
        /// SecondCacher and SecondCacherAge share keys: one holds the value and the other the
        /// seconds-from-midnight time it was stored. Only the _old methods use them.
        /// </summary>
        private static System.Collections.Concurrent.ConcurrentDictionary<string, object> SecondCacher = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        private static System.Collections.Concurrent.ConcurrentDictionary<string, long> SecondCacherAge = new System.Collections.Concurrent.ConcurrentDictionary<string, long>();

        public static string messagevalidatemessage = "";
        public static string messagevalidatesignature = "";
        public static string messagevalidateresult = "";

        private static System.Collections.Concurrent.ConcurrentDictionary<string, object> ServerGETHKey = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

        public static string WebSettingsSSICache = "";
        public static string ChainMasterSSICache = "";

        public static string GetNewsCache = "";
        /// <summary>
        /// MemoryCache.Default is the process-wide default instance, so entries stored here are
        /// visible to any code that uses the default cache.
        /// </summary>
        public static System.Runtime.Caching.ObjectCache MemCache = System.Runtime.Caching.MemoryCache.Default;

        public struct CallContractCache
        {
            public string Paras;
            public string result;
            public double TimestampSec;
        }

        public struct TimeCache
        {
            public string result;
            public double TimestampSec;
        }

        /// <summary>
        /// Returns null for a null or blank index, a missing or expired key, or a failed lookup.
        /// Because the key is trimmed and lower-cased, " Foo " and "foo" reach the same entry.
        /// </summary>
        public static object get_Second_Cacher(string index, long maxtime = 6)
        {
            string key = "";
            object content = null;
            if (index != null && index.Trim() != "")
            {
                object check = null;
                long tcheck = 0;
                key = index.Trim().ToLower();
                try
                {
                    // The entry can expire between Contains and Get, in which case Get yields
                    // null, the same result as a miss.
                    if (MemCache.Contains(key))
                    {
                        content = MemCache.Get(key);
                    }
                }
                catch (Exception ex)
                {
                }
            }
            // Resets the Visual Basic Err object before returning.
            Information.Err().Clear();
            return content;
        }

        /// <summary>
        /// A null value or blank index does nothing. An existing entry whose string form equals the
        /// new value is left as is, with its old expiry. A different value replaces the entry, and
        /// a missing key is added.
        /// </summary>
        public static void set_Second_Cacher(string index, [Optional, DefaultParameterValue(6L)] long maxtime, object value)
        {
            string key = "";
            object content = null;
            if (value != null && index != null && index.Trim() != "")
            {
                key = index.Trim().ToLower();
                bool run = false;
                bool normalset = false;
                try
                {
                    if (MemCache.Contains(key))
                    {
                        content = MemCache.Get(key);
                        if (content != null)
                        {
                            // Comparison is by string form, so the integer 5 and the string "5"
                            // count as the same value and the entry is not replaced.
                            string scontent = Conversions.ToString(content);
                            string svalue = Conversions.ToString(value);

                            if (scontent != svalue)
                            {
                                run = true;
                            }
                            else
                            {
                                normalset = true;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                if (!normalset)
                {
                    if (run)
                    {
                        try
                        {
                            // MemoryCache.Add does not overwrite an existing key (it returns false
                            // and keeps the old entry), so a changed value must be removed first.
                            MemCache.Remove(key);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                    try
                    {
                        System.Runtime.Caching.CacheItemPolicy policy = new System.Runtime.Caching.CacheItemPolicy();
                        // Lifetimes below 10 seconds are raised to 10. For example, the default of
                        // 6 gives an entry that expires 10 seconds after it is stored.
                        if (maxtime < 10)
                        {
                            maxtime = 10;
                        }
                        // Absolute expiry: reading the entry does not extend its life.
                        policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(maxtime);
                        MemCache.Add(key, value, policy);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// An entry counts as fresh while the gap between now and its store time is below maxtime.
        /// For example, stored at second 100 with maxtime 6, it is returned at 105 (gap 5) but
        /// removed at 106. Across midnight the gap becomes large (stored at 86399, read at 2 gives
        /// 86397), so the entry expires.
        /// </summary>
        private static object get_Second_Cacher_old(string index, long maxtime = 6)
        {
            string key = "";
            object content = null;
            if (index != null && index.Trim() != "")
            {
                object check = null;
                long tcheck = 0;
                key = index.Trim().ToLower();
                if (SecondCacher.ContainsKey(key) & SecondCacherAge.ContainsKey(key))
                {
                    // A store time of 0 is treated as missing, the same as an absent entry.
                    if (SecondCacher.TryGetValue(key, out check) && check != null && SecondCacherAge.TryGetValue(key, out tcheck) && tcheck != 0)
                    {
                        if (Math.Abs(checked(PlainHelper.SecondsFromMidnight - tcheck)) < maxtime)
                        {
                            content = check;
                        }
                        else
                        {
                            // Expired entries are removed from both maps so the two stay paired.
                            object dummu = null;
                            long two = 0;
                            SecondCacher.TryRemove(key, out dummu);
                            SecondCacherAge.TryRemove(key, out two);
                        }
                    }
                }
            }
            Information.Err().Clear();
            return content;
        }

        /// <summary>
        /// Replaces any existing entry for the normalised key and stamps it with the current
        /// seconds from midnight.
        /// </summary>
        private static void set_Second_Cacher_old(string index, [Optional, DefaultParameterValue(6L)] long maxtime, object value)
        {
            string key = "";
            if (value != null && index != null && index.Trim() != "")
            {
                key = index.Trim().ToLower();
                object dummu = null;
                if (SecondCacher.ContainsKey(key))
                {
                    SecondCacher.TryRemove(key, out dummu);
                }
                if (SecondCacherAge.ContainsKey(key))
                {
                    long dummu2 = 0;
                    SecondCacherAge.TryRemove(key, out dummu2);
                }

                // Re-checks after removal, so if another thread added the key in between, this
                // call leaves that entry alone.
                if (!SecondCacher.ContainsKey(key) && !SecondCacherAge.ContainsKey(key))
                {
                    long time = PlainHelper.SecondsFromMidnight;
                    dummu = value;
                    // The time is recorded only if the value was added, so an age entry never
                    // exists without a value entry.
                    if (SecondCacher.TryAdd(key, dummu))
                    {
                        SecondCacherAge.TryAdd(key, time);
                    }
                }
            }
        }

        /// <summary>
        /// The first name stored for a hash wins, and later values for the same hash are ignored,
        /// as are null or empty values. The hash must not be null; it is normalised by removing
        /// spaces and lower-casing, so "AB CD" becomes "abcd".
        /// </summary>
        public static void set_fByteCacheName(string hash, string value)
        {
            if (value != null && value.Length > 0)
            {
                hash = hash.Replace(" ", "").ToLower();
                if (!FileByteCacheFname.ContainsKey(hash))
                {
                    FileByteCacheFname.Add(hash, value);
                }
            }
        }
    }

    [Serializable]
    internal static partial class MiteTiaHelper
    {
        private static string isdebug = "";
        /// <summary>
        /// Cached log path. It stays empty until the first GetFilePath call fills it.
        /// </summary>
        private static string dpath = "";
        /// <summary>
        /// Lock shared by all log writers.
        /// </summary>
        public static object signal = new object();

        /// <summary>
        /// Builds the log path once per process under Windows\Logs\MiteTiaProvider, named with the
        /// tick count at first use, e.g. aLog-638000000000000000.txt. Every later call returns the
        /// same path.
        /// </summary>
        public static string GetFilePath()
        {
            try
            {
                // A null path is reset to empty so the check below treats it as not yet built.
                if (dpath == null)
                {
                    dpath = "";
                }
                if (dpath == "")
                {
                    string basePath = string.Format("{0}\\Logs\\MiteTiaProvider", Environment.GetFolderPath(Environment.SpecialFolder.Windows));

                    // Failure to create the folder is ignored. The path is still built, and later
                    // appends to it fail silently in WriteLog.
                    try
                    {
                        if (!Directory.Exists(basePath))
                        {
                            Directory.CreateDirectory(basePath);
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    // The local-time tick count is taken once, so one process writes a single
                    // file.
                    dpath = string.Format("{0}\\aLog-{1}.txt", basePath, DateTime.Now.Ticks);
                }
                return dpath;
            }
            catch (Exception ex)
            {
                // On failure the caller gets an empty path.
                return string.Empty;
            }
        }

        /// <summary>
        /// Does nothing unless IsDebugging is true. Each line has the form "&lt;UTC time&gt;
        /// [Type.Method] text", and the text is left off when line is blank.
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
                        MethodBase method = new System.Diagnostics.StackTrace().GetFrame(1).GetMethod();
                        caller = string.Format("{0}.{1}", method.DeclaringType?.Name, method.Name);
                    }
                    // The timestamp is UTC, while the tick count in the file name is local time.
                    string s = string.Format("{0} [{1}]", DateTimeOffset.UtcNow, caller);
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        s += " " + line;
                    }
                    // GetFilePath runs inside this lock, so concurrent first calls from WriteLog
                    // build the path only once, and lines from different threads do not
                    // interleave.
                    lock (signal)
                    {
                        string filepath = GetFilePath();

                        Console.WriteLine(s);
                        try
                        {
                            // A failed append is ignored, and the line has already gone to the
                            // console.
                            File.AppendAllText(filepath, s + Environment.NewLine);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
    }
}
