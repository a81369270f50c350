/*
 * Keeps one list of strings in the process-wide default MemoryCache under a fixed key, with reads
 * and writes serialized on one shared lock object. A write replaces any existing entry and gives
 * the new one an absolute expiry; a read returns null once that expiry has passed or when nothing
 * was stored.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Runtime.InteropServices;

namespace MiroFensario
{
    public static class ScardCache
    {
        /// <summary>
        /// MemoryCache.Default is shared across the whole process, so the key used here must not
        /// clash with other users of it.
        /// </summary>
        public static ObjectCache MemCache = MemoryCache.Default;

        public static object reacher_cachlocker = new object();

        public static IReadOnlyList<string> get_ReaderCache(int maxtime = 10)
        {
            lock (reacher_cachlocker)
            {
                string cacheKey = "ScardCacheReaderCache";

                IReadOnlyList<string> cached = null;

                try
                {
                    if (MemCache.Contains(cacheKey))
                    {
                        cached = MemCache.Get(cacheKey) as IReadOnlyList<string>;
                    }
                }
                catch (Exception ex)
                {
                    // Errors and entries of another type both come back as null, so callers must
                    // treat null as a cache miss.
                    cached = null;
                }

                return cached;
            }
        }
        public static void set_ReaderCache([Optional, DefaultParameterValue(10)] int maxtime, IReadOnlyList<string> value)
        {
            lock (reacher_cachlocker)
            {
                string cacheKey = "ScardCacheReaderCache";

                try
                {
                    if (MemCache.Contains(cacheKey))
                    {
                        MemCache.Remove(cacheKey);
                    }
                }
                catch (Exception ex)
                {
                }
                try
                {
                    CacheItemPolicy charViewPolicy = new CacheItemPolicy();
                    // Lifetimes under ten seconds are raised to ten: maxtime 3 expires after 10
                    // seconds, 30 after 30.
                    if (maxtime < 10) { maxtime = 10; }
                    charViewPolicy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(maxtime);

                    // A null value makes Add throw; the catch swallows it and leaves no entry.
                    if (!MemCache.Contains(cacheKey))
                        MemCache.Add(cacheKey, value, charViewPolicy);

                    return;
                }
                catch (Exception ex)
                {
                    return;
                }
            }
        }
    }
}
