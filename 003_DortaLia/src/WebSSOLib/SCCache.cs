/*
 * Keeps a single list of strings under the fixed key "ReaderCache" in the process-wide default
 * MemoryCache. A shared lock object makes each read or write run one at a time. SetReaderCache
 * removes any old entry before adding the new one with an absolute expiry. GetReaderCache returns
 * the stored list, or null when the entry is absent, has expired or the lookup fails.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Caching;

namespace WebSSOLib
{
    internal static class SCCache
    {
        public static ObjectCache MemCache = MemoryCache.Default;
        public static object reachercachlocker = new object();

        /// <summary>
        /// maxtime is ignored when reading, and any exception turns into a null result.
        /// </summary>
        public static IReadOnlyList<string> GetReaderCache(int maxtime = 10)
        {
            // SetReaderCache uses the same lock, so this Contains-then-Get pair never runs in the
            // middle of a remove-and-add.
            lock (reachercachlocker)
            {
                string cachename = "ReaderCache";
                IReadOnlyList<string> result = null;
                try
                {
                    if (MemCache.Contains(cachename))
                    {
                        result = (IReadOnlyList<string>)MemCache.Get(cachename);
                    }
                }
                catch (Exception)
                {
                    result = null;
                }
                return result;
            }
        }

        public static void SetReaderCache(IReadOnlyList<string> value, int maxtime = 10)
        {
            lock (reachercachlocker)
            {
                string cachename = "ReaderCache";
                try
                {
                    if (MemCache.Contains(cachename))
                    {
                        MemCache.Remove(cachename);
                    }
                }
                catch (Exception)
                {
                }
                try
                {
                    CacheItemPolicy policy = new CacheItemPolicy();
                    // The lifetime never drops below 10 seconds: maxtime 3 gives 10 seconds, while
                    // 30 gives 30.
                    if (maxtime < 10) maxtime = 10;
                    policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(maxtime);
                    // Add does not overwrite an existing key, which is why the old entry was
                    // removed first. A null value makes Add throw, and that error is swallowed, so
                    // the cache is left empty.
                    if (!MemCache.Contains(cachename))
                    {
                        MemCache.Add(cachename, value, policy);
                    }
                    return;
                }
                catch (Exception)
                {
                    return;
                }
            }
        }
    }
}
