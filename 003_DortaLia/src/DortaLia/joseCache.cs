// FILE: src/DortaLia/joseCache.cs
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

using System.Runtime.CompilerServices;
using System.Web;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.Caching;
using System.Security.Cryptography;


namespace DortaLia
{
    /// <summary>
    /// Process-wide static state. It holds the server key parts that jose.ServerECCKeys fills and
    /// ValidateBearer verifies against, plus a short-lived object cache keyed by lower-cased,
    /// trimmed strings.
    /// </summary>
    internal sealed class joseCache
    {
        /// <summary>
        /// Starting as empty rather than null means ServerECCKeys's length test fails until real
        /// keys are loaded. It also means ValidateToken gets no null coordinates here, so it never
        /// falls back to a token's own jwk.
        /// </summary>
        internal static byte[] X = new byte[0];
        internal static byte[] Y = new byte[0];
        internal static byte[] D = new byte[0];
        internal static string X_str = "";
        internal static string Y_str = "";
        internal static string D_str = "";
        internal static string ServerUser = "";
        internal static string ServerPass = "";
        internal static CngKey ServerKey = null;
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _A2B = new();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _Address2Session = new();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _Session2Address = new();
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, CngKey> _privateKeys = new();
        /// <summary>
        /// SecondCacher and SecondCacherAge are parallel maps: the stored value, and the
        /// PlainHelper.SecondsFromMidnight reading taken when it was stored. An entry counts only
        /// when both maps have the key.
        /// </summary>
        private static ConcurrentDictionary<string, object> SecondCacher = new ConcurrentDictionary<string, object>();
        private static ConcurrentDictionary<string, Int64> SecondCacherAge = new ConcurrentDictionary<string, Int64>();

        /// <summary>
        /// For example, with an entry stored at 1000 and maxtime 6, a read at 1004 returns it,
        /// while a read at 1006 finds it stale and removes it. An entry whose stored stamp is 0 is
        /// neither returned nor removed here.
        /// </summary>
        public static object get_Cacher(string index, Int64 maxtime = 6L)
        {
            string idx = "";
            object retval = null;
            if (index != null && Operators.CompareString(index.Trim(), "", false) != 0)
            {
                object chckobj = null;
                Int64 cage = 0L;
                idx = index.Trim().ToLower();
                if (SecondCacher.ContainsKey(idx) && SecondCacherAge.ContainsKey(idx) && SecondCacher.TryGetValue(idx, out chckobj) && chckobj != null && SecondCacherAge.TryGetValue(idx, out cage) && cage != 0L)
                {
                    // The absolute difference also handles a current reading that is smaller than
                    // the stored one. For example, a stamp of 86390 read back at 5 gives a
                    // difference of 86385, so the entry is dropped.
                    if (Math.Abs(checked(PlainHelper.SecondsFromMidnight - cage)) < maxtime)
                        retval = RuntimeHelpers.GetObjectValue(chckobj);
                    else
                    {
                        Int64 num = 0L;
                        SecondCacher.TryRemove(idx, out chckobj);
                        SecondCacherAge.TryRemove(idx, out num);
                    }
                }
            }
            Information.Err().Clear();
            return retval;
        }
        /// <summary>
        /// Replaces any entry under the key by removing the old value and age, then adding both
        /// again. The age is added only if the value was added. A null value or a blank index
        /// stores nothing.
        /// </summary>
        public static void set_Cacher(string index, Int64 maxtime, object value)
        {
            string idx = "";
            if (value != null && index != null && Operators.CompareString(index.Trim(), "", false) != 0)
            {
                idx = index.Trim().ToLower();
                object value1 = (object)null;
                if (SecondCacher.ContainsKey(idx))
                    SecondCacher.TryRemove(idx, out value1);
                if (SecondCacherAge.ContainsKey(idx))
                {
                    Int64 num = 0L;
                    SecondCacherAge.TryRemove(idx, out num);
                }
                if (!SecondCacher.ContainsKey(idx) && !SecondCacherAge.ContainsKey(idx))
                {
                    Int64 secondsFromMidnight = PlainHelper.SecondsFromMidnight;
                    value1 = RuntimeHelpers.GetObjectValue(value);
                    if (SecondCacher.TryAdd(idx, RuntimeHelpers.GetObjectValue(value1)))
                        SecondCacherAge.TryAdd(idx, secondsFromMidnight);
                }
            }
        }
    }
}
