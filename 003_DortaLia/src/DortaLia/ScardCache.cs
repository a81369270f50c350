using Microsoft.VisualBasic;
using System;
using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace DortaLia
{
    /// <summary>
    /// Caches the reader list in the shared default MemoryCache under one fixed key, guarded by one
    /// lock so reads and replacements never interleave.
    /// </summary>
    internal static class ScardCache
    {
        public static ObjectCache MemCache = MemoryCache.Default;
        public static object reacher_cachlocker = new object();

        /// <summary>
        /// Returns null when nothing is cached, the entry has expired, or the cache throws. The
        /// maxtime argument is not used when reading.
        /// </summary>
        public static IReadOnlyList<string> get_ReaderCache(int maxtime = 10)
        {
            lock (reacher_cachlocker)
            {
                var key = "ScardCacheReaderCache";
                IReadOnlyList<string> result = null;

                try
                {
                    if (MemCache.Contains(key))
                    {
                        result = (IReadOnlyList<string>)MemCache.Get(key);
                    }
                }
                catch (Exception ex)
                {
                    result = null;
                }

                return result;
            }
        }

        /// <summary>
        /// Replaces any cached list. Lifetimes under 10 seconds are raised to 10, so maxtime 3
        /// keeps the entry 10 seconds. A null value is not stored by MemoryCache.Add, so the cache
        /// stays empty.
        /// </summary>
        public static void set_ReaderCache([Optional, DefaultParameterValue(10)] int maxtime, IReadOnlyList<string> value)
        {
            lock (reacher_cachlocker)
            {
                var key = "ScardCacheReaderCache";

                try
                {
                    if (MemCache.Contains(key))
                    {
                        // Removing first lets Add store the new value, because Add does not
                        // overwrite an existing key.
                        MemCache.Remove(key);
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    var cip = new CacheItemPolicy();
                    if (maxtime < 10) maxtime = 10;
                    cip.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(maxtime);

                    if (!MemCache.Contains(key))
                    {
                        MemCache.Add(key, (object)value, cip);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
