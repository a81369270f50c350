/*
 * Wraps a System.Runtime.Caching ObjectCache in a keyed store whose public methods take the lock
 * on one shared object before touching the cache. The constructor picks either a private,
 * size-limited MemoryCache or the process-wide default cache. Writes go through add, TryAdd or
 * TryUpdate: add keeps an existing entry, TryAdd replaces it, and TryUpdate first reads the old
 * value and then hands off to TryAdd. Each write builds a sliding-expiration policy from the
 * caller's seconds, and it writes the corrected number back through the ref argument. Reads go
 * through TryGetValue, getItem, ContainsKey, Count and Keys. Most methods swallow exceptions, so a
 * failure shows up as false, null, zero or an unchanged cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.InteropServices;

namespace DortaLia
{
    class MemoryCacher
    {
        /// <summary>
        /// Set once by the constructor and never reassigned afterward; it stays null if cache
        /// creation threw, and every method checks for that and then acts as on an empty cache,
        /// except the remove step of TryUpdate, whose exception is caught.
        /// </summary>
        private ObjectCache MemCache;
        /// <summary>
        /// Trimmed name given to the constructor; an empty value means the shared
        /// MemoryCache.Default was chosen instead of a private instance.
        /// </summary>
        private string CacherName;
        /// <summary>
        /// Holds the policy built by the most recent SetPolicy call and is overwritten on every
        /// write, so it never describes one particular entry.
        /// </summary>
        private CacheItemPolicy policy;
        /// <summary>
        /// Public so that callers can lock the same object to group several calls; Monitor locks
        /// are re-entrant, so the methods here still work while that caller holds it.
        /// </summary>
        public object cacherlock;



        /// <summary>
        /// Set Cache Evit By AbsoluteExpiration 
        /// </summary>
        /// <param name="AbsoluteExperiationSEC">
        /// Set AbsoluteExpiration in Second
        /// When the time is reached, the cache will remove the object.
        /// </param>
        public CacheItemPolicy SetPolicyAbsoluteExpiration(ref double AbsoluteExperiationSEC)
        {
            // A new policy is created on each call and stored in the shared field before it is
            // returned.
            policy = new CacheItemPolicy();

            // Any value below 10 seconds, including zero and negatives, is replaced by one hour,
            // and the caller's variable sees the change through ref; for example 5 becomes 3600
            // and 10 stays 10.
            if (AbsoluteExperiationSEC < 10D)
            {
                AbsoluteExperiationSEC = 3600D;
            }

            // The deadline is fixed from the clock at the moment of this call, so a policy built
            // now and used later expires that much sooner.
            policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(AbsoluteExperiationSEC);

            return policy;

        }
        /// <summary>
        /// Set Cache Evit By SlidingExperiationSEC 
        /// </summary>
        /// <param name="SlidingExperiationSEC">
        /// Set SlidingExpiration in Second
        /// When the time is reached, the cache will remove the object.
        /// </param>
        public CacheItemPolicy SetPolicySlidingExpiration(ref double SlidingExperiationSEC)
        {
            // Each write method calls this once per write, and the result is stored in the shared
            // policy field as well as being returned.
            policy = new CacheItemPolicy();
            // Values under 10 seconds become 3600, written back to the caller; for example a
            // caller passing 2 will read 3600 afterward.
            if (SlidingExperiationSEC < 10D)
            {
                SlidingExperiationSEC = 3600D;
            }
            // Sliding expiration restarts the timer on each access, so with 3600 an entry is
            // evicted only after an hour without reads.
            policy.SlidingExpiration = TimeSpan.FromSeconds(SlidingExperiationSEC);
            return policy;
        }


        /// <summary>
        /// An empty or null name gives the shared default cache, and any other name gives a private
        /// MemoryCache with the fixed limits below.
        /// </summary>
        public MemoryCacher(string _CacherName = "")
        {
            MemCache = null;
            CacherName = "";
            policy = new CacheItemPolicy();
            cacherlock = new object();

            try
            {
                // A null name is turned into empty text here so that the Trim below cannot throw.
                if (_CacherName == null)
                {
                    _CacherName = "";
                }
            }
            catch (Exception ex)
            {

            }
            // Surrounding spaces are dropped, so a name made only of spaces also falls back to the
            // default cache.
            CacherName = _CacherName.Trim();
            try
            {
                if (CacherName != "")
                {
                    // The keys are the configuration names that MemoryCache reads: at most 1024 MB
                    // of cache memory, at most 5 percent of physical memory, and a check of those
                    // limits every two minutes.
                    var Configurations = new System.Collections.Specialized.NameValueCollection(3);
                    Configurations.Add("CacheMemoryLimitMegabytes", 1024.ToString());
                    Configurations.Add("physicalMemoryLimitPercentage", (5).ToString());
                    Configurations.Add("pollingInterval", TimeSpan.FromMinutes(2).ToString());

                    // If MemoryCache rejects the name or the settings, the catch leaves MemCache
                    // null.
                    MemCache = new MemoryCache(CacherName, Configurations);
                }
                else
                {
                    // MemoryCache.Default is shared by the whole process, so entries written
                    // through any unnamed MemoryCacher are visible to all of them.
                    MemCache = MemoryCache.Default;
                }

            }
            catch (Exception ex)
            {

            }

        }
        /// <summary>
        /// Attempts to remove and return the value that has the specified key from the cache.
        /// False = Value was not removed.
        /// True = Value was removed.
        /// </summary>
        /// <param name="key">The key of the cache object to remove.</param>
        /// <param name="value">When this method returns, the object that was removed from the cache, or the passed value if the key is not found.</param>
        public bool TryRemove(ref string Key, ref object Value)
        {
            // Unlike the other methods, the key is not trimmed here, so " a" and "a" are different
            // keys for removal.
            lock (cacherlock)
            {
                bool Result = false;
                object CurrentValue = null;
                try
                {
                    if (Key == null)
                    {
                        Key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    #region SaveCache

                    // Count() enumerates the cache entries through LINQ; the whole condition
                    // short-circuits, so an empty key or a null or empty cache skips the removal
                    // and leaves Result false.
                    if (Key != "" && MemCache != null && MemCache.Count() > 0 && MemCache.Contains(Key))
                    {
                        try
                        {
                            // The stored value is read before removing it; a failed read leaves
                            // CurrentValue null, and the removal still goes ahead.
                            CurrentValue = MemCache[Key];
                        }
                        catch (Exception ex)
                        {

                        }

                        try
                        {
                            MemCache.Remove(Key);
                            // Result becomes true only when Remove returned without throwing,
                            // whether or not an entry was still there at that instant.
                            Result = true;
                        }
                        catch (Exception ex)
                        {

                        }
                    }

                    #endregion

                }
                catch (Exception ex)
                {

                }

                try
                {
                    // When nothing was read, the caller's own Value is handed back, so a miss
                    // leaves Value as it was passed in.
                    if (CurrentValue == null)
                    {
                        if (Value != null)
                        {
                            CurrentValue = Value;
                        }
                    }
                }
                catch (Exception ex)
                {

                }

                // The out value is either the removed object or the caller's original value; null
                // comes back only if both were null.
                Value = CurrentValue;
                return Result;
            }
        }
        /// <summary>
        /// Gets the count of values contained in the cache.
        /// </summary>
        public int Count()
        {
            lock (cacherlock)
            {
                // Stays 0 when the cache is null or counting throws.
                int Result = 0;
                try
                {
                    if (MemCache != null)
                    {
                        // This is the LINQ Count, which walks every entry, so the cost grows with
                        // the cache size.
                        Result = MemCache.Count();
                    }
                }
                catch (Exception ex)
                {

                }

                return Result;
            }
        }
        /// <summary>
        /// Determines whether the cache contains the specified key.
        /// </summary>
        /// <param name="key">The key you are looking for.</param>
        public bool ContainsKey(ref string key)
        {
            lock (cacherlock)
            {
                bool Result = false;

                try
                {
                    // A null key becomes empty text, and the caller's variable also ends up empty
                    // through ref.
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    // The trimmed key is written back to the caller, so "  id " becomes "id" in
                    // the caller's variable.
                    key = key.Trim();
                }
                catch (Exception ex)
                {

                }

                try
                {
                    #region GetCache

                    // An empty key, a null cache or an empty cache all give false without a
                    // lookup.
                    if (key != "" && MemCache != null && MemCache.Count() > 0)
                    {
                        Result = MemCache.Contains(key);
                    }

                    #endregion
                }
                catch (Exception ex)
                {

                }

                return Result;
            }
        }
        /// <summary>
        /// Adds a key/value pair to the cache if the key does not already exist.
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        public void add(ref string key, ref object value, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    // Trimming means "k" and " k " name the same entry, and the caller's key
                    // becomes the trimmed one.
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                // Null values are rejected, so this overload never stores null; the int overload
                // needs no such check.
                if (key != "" && value != null)
                {
                    try
                    {
                        #region SaveCache

                        if (MemCache != null)
                        {
                            // Expires below 10 turns into 3600 in the caller's variable before the
                            // entry is added.
                            var policy = SetPolicySlidingExpiration(ref Expires);
                            #region CreateFirst
                            // With an empty cache the key cannot exist yet, so the Contains check
                            // is skipped.
                            if (MemCache.Count() == 0)
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion
                            #region EditTable
                            else if (!MemCache.Contains(key))
                            {
                                // ObjectCache.Add inserts only when the key is absent, so the
                                // Contains test and Add agree: a present key is left alone.
                                MemCache.Add(key, value, policy);
                            }
                            #endregion

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                }

            }
        }
        /// <summary>
        /// Adds a key/value pair to the cache if the key does not already exist.
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        public void add(ref string key, ref string value, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                // A null string stores nothing, although empty text "" is accepted as a value.
                if (key != "" && value != null)
                {
                    try
                    {
                        #region SaveCache

                        if (MemCache != null)
                        {
                            // The caller's Expires is normalized here, so a value of 0 comes back
                            // as 3600.
                            var policy = SetPolicySlidingExpiration(ref Expires);
                            #region CreateFirst
                            if (MemCache.Count() == 0)
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion
                            #region EditTable
                            else if (!MemCache.Contains(key))
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                }

            }
        }

        /// <summary>
        /// Adds a key/value pair to the cache if the key does not already exist.
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        public void add(ref string key, ref int value, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                // An empty key after trimming stores nothing; zero and negative ints are stored
                // like any other value.
                if (key != "")
                {
                    try
                    {
                        #region SaveCache

                        if (MemCache != null)
                        {
                            // Each call gets its own sliding policy built from the caller's
                            // Expires, corrected to 3600 if under 10.
                            var policy = SetPolicySlidingExpiration(ref Expires);
                            #region CreateFirst
                            if (MemCache.Count() == 0)
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion
                            #region EditTable
                            else if (!MemCache.Contains(key))
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                }

            }
        }

        /// <summary>
        /// Replaces an entry in three steps: reads the current value into OldValue, removes the
        /// key, then calls TryAdd with the new value and Expires. OldValue keeps what the caller
        /// passed when the key is missing.
        /// </summary>
        public void TryUpdate(ref string key, ref object value, [Optional, DefaultParameterValue(null)] ref object OldValue, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    // The trimmed key is what TryGetValue, the removal and TryAdd all receive, so
                    // all three steps target the same entry.
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "")
                {
                    try
                    {
                        // Runs under the lock already held; Monitor re-entry lets TryGetValue take
                        // cacherlock again.
                        TryGetValue(ref key, ref OldValue);
                    }
                    catch (Exception ex)
                    {


                    }

                    try
                    {

                        #region RemoveCache
                        // MemCache is not null-checked here; with a null cache the resulting
                        // exception is caught and the update goes on to TryAdd, which then stores
                        // nothing.
                        if (MemCache.Contains(key))
                        {
                            lock (cacherlock)
                            {
                                MemCache.Remove(key);
                            }

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                    try
                    {

                        // The key is already gone, so a null value leaves the key removed and
                        // nothing added; Expires comes back corrected as in every other write.
                        TryAdd(ref key, ref value, ref Expires);
                    }
                    catch (Exception ex)
                    {


                    }

                }

            }
        }
        /// <summary>
        /// String variant of the read-remove-add sequence; OldValue receives the stored object as
        /// is, not converted to text.
        /// </summary>
        public void TryUpdate(ref string key, ref string value, [Optional, DefaultParameterValue(null)] ref object OldValue, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "")
                {
                    try
                    {
                        // Resolves to the object overload of TryGetValue because OldValue is an
                        // object.
                        TryGetValue(ref key, ref OldValue);
                    }
                    catch (Exception ex)
                    {


                    }

                    try
                    {

                        #region RemoveCache
                        // Removal happens even when the read above failed, so the old entry does
                        // not survive the update.
                        if (MemCache.Contains(key))
                        {
                            lock (cacherlock)
                            {
                                MemCache.Remove(key);
                            }

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                    try
                    {

                        // TryAdd skips a null string, so a null value makes this call a removal
                        // only.
                        TryAdd(ref key, ref value, ref Expires);
                    }
                    catch (Exception ex)
                    {


                    }

                }

            }
        }
        /// <summary>
        /// Int variant of the read-remove-add sequence; the new int is boxed by TryAdd and any int,
        /// zero included, is stored.
        /// </summary>
        public void TryUpdate(ref string key, ref int value, [Optional, DefaultParameterValue(null)] ref object OldValue, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "")
                {
                    try
                    {
                        // OldValue gets the boxed stored object, which may be of any type and not
                        // only an int.
                        TryGetValue(ref key, ref OldValue);
                    }
                    catch (Exception ex)
                    {


                    }

                    try
                    {

                        #region RemoveCache
                        // Checking Contains first means a missing key skips Remove, and the add
                        // below runs in either case.
                        if (MemCache.Contains(key))
                        {
                            lock (cacherlock)
                            {
                                MemCache.Remove(key);
                            }

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                    try
                    {

                        // With a non-empty key and a working cache this always leaves the new int
                        // stored, because the key was just removed.
                        TryAdd(ref key, ref value, ref Expires);
                    }
                    catch (Exception ex)
                    {


                    }

                }

            }
        }
        /// <summary>
        /// Adds a key/value pair to the cache, replacing the value if the key already exists.
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="value">Value</param>
        public void TryAdd(ref string key, ref object value, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "" && value != null)
                {
                    try
                    {
                        #region SaveCache

                        if (MemCache != null)
                        {
                            var policy = SetPolicySlidingExpiration(ref Expires);
                            #region CreateFirst
                            // Nothing exists in an empty cache, so the value is added directly
                            // with no removal.
                            if (MemCache.Count() == 0)
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion
                            #region EditTable
                            else
                            {
                                #region RemoveCache
                                // The old entry is removed first because ObjectCache.Add does not
                                // overwrite an existing key.
                                if (MemCache.Contains(key))
                                {
                                    MemCache.Remove(key);
                                }

                                #endregion

                                // This check is false only if another writer that ignores
                                // cacherlock put the key back between the Remove and here.
                                if (!MemCache.Contains(key))
                                {
                                    MemCache.Add(key, value, policy);
                                }


                            }
                            #endregion

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                }

            }
        }
        /// <summary>
        /// Text variant of the replace-or-insert write; a null string is rejected, so it cannot be
        /// used to clear an entry.
        /// </summary>
        public void TryAdd(ref string key, ref string value, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "" && value != null)
                {
                    try
                    {
                        #region SaveCache

                        if (MemCache != null)
                        {
                            // For example Expires 30 stays 30, and the entry then disappears after
                            // 30 seconds without reads.
                            var policy = SetPolicySlidingExpiration(ref Expires);
                            #region CreateFirst
                            if (MemCache.Count() == 0)
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion
                            #region EditTable
                            else
                            {
                                #region RemoveCache
                                // Removing before adding lets the new text replace the old entry
                                // and restarts its expiry.
                                if (MemCache.Contains(key))
                                {
                                    MemCache.Remove(key);
                                }

                                #endregion

                                if (!MemCache.Contains(key))
                                {
                                    MemCache.Add(key, value, policy);
                                }


                            }
                            #endregion

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                }

            }
        }
        /// <summary>
        /// Int variant of the replace-or-insert write; the value is boxed and every int is
        /// accepted.
        /// </summary>
        public void TryAdd(ref string key, ref int value, [Optional, DefaultParameterValue(3600d)] ref double Expires)
        {
            lock (cacherlock)
            {
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "")
                {
                    try
                    {
                        #region SaveCache

                        if (MemCache != null)
                        {
                            // The caller's Expires is corrected in place to 3600 when it is under
                            // 10.
                            var policy = SetPolicySlidingExpiration(ref Expires);
                            #region CreateFirst
                            if (MemCache.Count() == 0)
                            {
                                MemCache.Add(key, value, policy);
                            }
                            #endregion
                            #region EditTable
                            else
                            {
                                #region RemoveCache
                                // An existing entry under this key is dropped whatever its type,
                                // so an int can replace a string or an object.
                                if (MemCache.Contains(key))
                                {
                                    MemCache.Remove(key);
                                }

                                #endregion

                                if (!MemCache.Contains(key))
                                {
                                    MemCache.Add(key, value, policy);
                                }


                            }
                            #endregion

                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                }

            }
        }
        /// <summary>
        /// Attempts to get the value associated with the specified key from the cache.
        /// </summary>
        /// <param name="Key">The key of the value to get.</param>
        /// <param name="Value">
        /// When this method returns, contains the object from 
        /// the cache that has the specified key,
        /// or is left unchanged if the operation failed.
        /// </param>
        public bool TryGetValue(ref string key, ref object Value)
        {
            lock (cacherlock)
            {
                Boolean Result = false;
                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    // The caller's key variable ends up trimmed, also on a miss.
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "")
                {

                    try
                    {
                        #region GetCache

                        // Count() enumerates the cache before the lookup, so an empty cache
                        // returns false without calling Contains.
                        if (MemCache != null && MemCache.Count() > 0 && MemCache.Contains(key))
                        {
                            // An entry can expire between Contains and this read, in which case
                            // the indexer gives null and Result is still set to true.
                            Value = MemCache[key];
                            Result = true;
                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }

                }

                return Result;
            }


        }
        /// <summary>
        /// Attempts to get the value associated with the specified key from the cache.
        /// </summary>
        /// <param name="Key">The key of the value to get.</param>
        /// <param name="Value">
        /// When this method returns, contains the object from 
        /// the cache that has the specified key as text,
        /// or is left unchanged if the operation failed.
        /// </param>
        public bool TryGetValue(ref string key, ref string Value)
        {
            lock (cacherlock)
            {
                Boolean Result = false;
                string ValueString = "";
                object ValueObj = null;
                try
                {
                    // The nested call takes cacherlock again, which the re-entrant lock allows,
                    // and it also trims the caller's key through ref.
                    Result = TryGetValue(ref key, ref ValueObj);
                    if (Result)
                    {
                        try
                        {
                            if (ValueObj != null)
                            {
                                // Convert.ToString uses the current culture, so a stored int 42
                                // comes back as "42", and other types use their own string form.
                                ValueString = Convert.ToString(ValueObj);
                                Value = ValueString;
                            }
                        }
                        catch (Exception ex)
                        {

                        }

                    }
                }
                catch (Exception ex)
                {

                }

                return Result;
            }


        }
        /// <summary>
        /// Get Item By Key
        /// </summary>
        /// <param name="Key">Set Key</param>
        public object getItem(ref string key)
        {
            lock (cacherlock)
            {
                object result = null;

                try
                {
                    if (key == null)
                    {
                        key = "";
                    }
                }
                catch (Exception ex)
                {

                }

                try
                {
                    // The trimmed key is written back, matching what the write methods did when
                    // they stored the entry.
                    key = key.Trim();
                }
                catch (Exception ex)
                {


                }

                if (key != "")
                {
                    try
                    {
                        #region GetCache

                        // The same guards as TryGetValue, so an empty key or cache gives null
                        // without a lookup.
                        if (MemCache != null && MemCache.Count() > 0 && MemCache.Contains(key))
                        {


                            result = MemCache[key];
                        }

                        #endregion
                    }
                    catch (Exception ex)
                    {

                    }
                    
                }

                return result;
            }
        }

        /// <summary>
        /// Gets All Keys
        /// </summary>
        /// <returns>[ALL Key]</returns>
        public string[] Keys()
        {
            string[] result = System.Array.Empty<string>();


            try
            {
                if (MemCache != null)
                {
                    if (MemCache.Count() > 0)
                    {
                        // The dictionary drops repeated names while enumerating; its Keys are then
                        // copied into the result array.
                        var temPs = new Dictionary<string, bool>();

                        #region CheckKeyDuplicate

                        foreach (var row in MemCache)
                        {
                            string key = row.Key;
                            if (!temPs.ContainsKey(key))
                            {
                                temPs.Add(key, true);
                            }
                        }

                        #endregion

                        // A cache that emptied between the count and the walk leaves the empty
                        // array from the start in place.
                        if (temPs.Count > 0)
                        {
                            result = temPs.Keys.ToArray();
                        }

                    }
                }



            }
            catch (Exception ex)
            {

            }

            return result;
        }
        /// <summary>
        /// Remove All Key
        /// </summary>
        public void Clear()
        {
            lock (cacherlock)
            {
                try
                {
                    if (MemCache != null)
                    {
                        // An empty or null cache is left as is without enumerating.
                        if (MemCache.Count() > 0)
                        {
                            foreach (var row in MemCache)
                            {

                                try
                                {
                                    MemCache.Remove(row.Key);
                                }
                                catch (Exception ex)
                                {

                                }
                            }

                        }
                    }
                }
                catch (Exception ex)
                {

                }
            }

        }
        /// <summary>
        /// Clear Cache
        /// </summary>
        public void Dispose()
        {
            try
            {
                Clear();
            }
            catch (Exception ex)
            {

            }

        }
    }
}
