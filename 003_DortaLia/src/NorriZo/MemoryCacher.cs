/*
 * Keeps object, string and int values in a System.Runtime.Caching ObjectCache under trimmed string
 * keys, each entry expiring after a sliding window of idle seconds. The constructor picks either a
 * new named MemoryCache with its own memory limits or the process-wide MemoryCache.Default, and
 * every other member works on that one MemCache instance. Most members take a Monitor lock on
 * cacherlock, reject a blank key and swallow exceptions, so failures show up only as false, null,
 * zero or an unchanged ref argument. TryUpdate is built on TryGetValue and TryAdd, the string
 * TryGetValue on the object one, and Dispose on Clear; these nested calls re-enter the same lock
 * on the same thread, which Monitor allows. The add overloads keep an existing entry, while TryAdd
 * and TryUpdate replace it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace NorriZo
{
    internal class MemoryCacher
    {
        /// <summary>
        /// The cache every member works on. It stays null only when creating the named MemoryCache
        /// in the constructor throws, which is why most methods test it before use.
        /// </summary>
        private ObjectCache MemCache = null;

        /// <summary>
        /// Trimmed name given to the constructor; when it is empty, MemCache is
        /// MemoryCache.Default.
        /// </summary>
        private string CacherName = "";

        /// <summary>
        /// Last policy built by either SetPolicy method. Each call replaces it, and the add, TryAdd
        /// and TryUpdate methods use the returned instance rather than reading this field.
        /// </summary>
        private CacheItemPolicy policy = new CacheItemPolicy();

        /// <summary>
        /// Monitor object for the locked members. It is public, so outside code that locks it
        /// blocks every locked member here until it lets go, and can hold it across several calls.
        /// </summary>
        public object cacherlock = new object();

        /// <summary>
        /// Builds a fresh policy whose entries expire at a fixed moment, now plus the given
        /// seconds. Any value below 10, including zero and negatives, is replaced by 3600 and
        /// written back to the caller's variable through ref: 5 becomes 3600 and expires an hour
        /// from now, while 30 stays 30. The new policy also replaces the policy field.
        /// </summary>
        public CacheItemPolicy SetPolicyAbsoluteExpiration(ref double AbsoluteExperiationSEC)
        {
            policy = new CacheItemPolicy();
            checked
            {
                // The test is strict: exactly 10 passes, while 9.99 is raised to 3600. NaN fails
                // every comparison, so it reaches AddSeconds unchanged.
                if (AbsoluteExperiationSEC < 10.0)
                {
                    AbsoluteExperiationSEC = 3600.0;
                }
                // DateTimeOffset.Now is read here, so the deadline is fixed when the policy is
                // built, not when an entry is later added with it.
                policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(AbsoluteExperiationSEC);
                return policy;
            }
        }

        /// <summary>
        /// Same floor rule as SetPolicyAbsoluteExpiration, but the policy uses a sliding window, so
        /// an entry expires only after that many seconds pass without it being accessed. The add,
        /// TryAdd and TryUpdate methods all call this with their Expires argument, so a caller
        /// passing 0 gets 3600 back in its own variable.
        /// </summary>
        public CacheItemPolicy SetPolicySlidingExpiration(ref double SlidingExperiationSEC)
        {
            policy = new CacheItemPolicy();
            checked
            {
                // NaN is not below 10, so it reaches TimeSpan.FromSeconds unchanged and makes it
                // throw.
                if (SlidingExperiationSEC < 10.0)
                {
                    SlidingExperiationSEC = 3600.0;
                }
                // TimeSpan.FromSeconds throws for NaN and for values too large for a TimeSpan. The
                // locked callers catch that and then store nothing; in TryUpdate the old entry has
                // already been removed by this point.
                policy.SlidingExpiration = TimeSpan.FromSeconds(SlidingExperiationSEC);
                return policy;
            }
        }

        /// <summary>
        /// Chooses the backing cache from the name. A null or blank name selects the shared
        /// MemoryCache.Default, so instances built that way see, count and clear the same entries,
        /// along with any entries other code puts in the default cache. Any other name gets a new
        /// private MemoryCache. If creating it throws, the exception is swallowed and MemCache
        /// stays null, and every method then falls back to its empty or default result.
        /// </summary>
        public MemoryCacher(string _CacherName = "")
        {
            MemCache = null;
            CacherName = "";
            policy = new CacheItemPolicy();
            cacherlock = RuntimeHelpers.GetObjectValue(new object());
            checked
            {
                try
                {
                    // Null becomes empty so the Trim below can't throw.
                    if (_CacherName == null)
                    {
                        _CacherName = "";
                    }
                }
                catch (Exception ex)
                {
                    // SetProjectError followed at once by ClearProjectError records the exception
                    // in the Visual Basic Err state and clears it again. The same pattern in every
                    // catch here means errors are swallowed and execution carries on after the
                    // try.
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
                // A name made only of spaces counts as blank after trimming and selects the
                // default cache.
                CacherName = _CacherName.Trim();
                try
                {
                    // Operators.CompareString with false compares ordinally and treats null like
                    // an empty string, so any non-empty name takes this branch.
                    if (Operators.CompareString(CacherName, "", false) != 0)
                    {
                        // Settings for the named cache: at most 1024 megabytes of cache memory or
                        // 5 percent of physical memory, with usage polled every two minutes;
                        // MemoryCache can remove entries before their expiry once these limits are
                        // passed.
                        System.Collections.Specialized.NameValueCollection nameValueCollection = new System.Collections.Specialized.NameValueCollection(3);
                        nameValueCollection.Add("CacheMemoryLimitMegabytes", 1024.ToString());
                        nameValueCollection.Add("physicalMemoryLimitPercentage", 5.ToString());
                        // TimeSpan.ToString gives the hh:mm:ss form, here 00:02:00, which the
                        // cache configuration reads back as a time span.
                        nameValueCollection.Add("pollingInterval", TimeSpan.FromMinutes(2.0).ToString());
                        // Each named instance builds its own MemoryCache, so two MemoryCacher
                        // objects given the same name still hold separate entries.
                        MemCache = new MemoryCache(CacherName, nameValueCollection);
                    }
                    else
                    {
                        // The default cache is shared by the whole process and may already hold
                        // entries put there elsewhere.
                        MemCache = MemoryCache.Default;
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
        /// Removes the entry for Key and hands its value back through Value, returning true only
        /// when Remove ran without throwing for a key the cache contained. On a miss Value keeps
        /// what the caller passed in: with nothing stored under "a" and Value set to 7, the call
        /// returns false and Value is still 7. Unlike the other key methods, Key is not trimmed, so
        /// " a " won't match an entry that add stored under "a".
        /// </summary>
        public bool TryRemove(ref string Key, ref object Value)
        {
            object obj = cacherlock;
            // CheckForSyncLockOnValueType throws if the lock object is a value type, since boxing
            // would give each Enter a different object and no mutual exclusion.
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                // Every locked member enters this same monitor, so they run one at a time per
                // MemoryCacher; the finally below releases it only if Enter actually succeeded.
                Monitor.Enter(obj, ref lockTaken);
                bool result = default(bool);
                object obj2 = default(object);
                RuntimeHelpers.GetObjectValue(Value);
                checked
                {
                    try
                    {
                        // Null becomes empty so the comparison below rejects it instead of
                        // failing.
                        if (Key == null)
                        {
                            Key = "";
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
                        // The Count() > 0 test is LINQ's Enumerable.Count, which walks every entry
                        // before Contains does the real lookup; an empty cache short-circuits
                        // here.
                        if (Operators.CompareString(Key, "", false) != 0 && MemCache != null && MemCache.Count() > 0 && MemCache.Contains(Key))
                        {
                            try
                            {
                                // Read before removing so the value can be returned; if the read
                                // throws, the remove below still runs and the result can still be
                                // true.
                                obj2 = RuntimeHelpers.GetObjectValue(MemCache[Key]);
                            }
                            catch (Exception ex3)
                            {
                                ProjectData.SetProjectError(ex3);
                                Exception ex4 = ex3;
                                ProjectData.ClearProjectError();
                            }
                            try
                            {
                                // result becomes true only once Remove returns without throwing.
                                MemCache.Remove(Key);
                                result = true;
                            }
                            catch (Exception ex5)
                            {
                                ProjectData.SetProjectError(ex5);
                                Exception ex6 = ex5;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                    catch (Exception ex7)
                    {
                        ProjectData.SetProjectError(ex7);
                        Exception ex8 = ex7;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // When nothing was read, the caller's incoming Value is copied back, so a
                        // miss leaves Value as passed.
                        if (obj2 == null && Value != null)
                        {
                            obj2 = RuntimeHelpers.GetObjectValue(Value);
                        }
                    }
                    catch (Exception ex9)
                    {
                        ProjectData.SetProjectError(ex9);
                        Exception ex10 = ex9;
                        ProjectData.ClearProjectError();
                    }
                    // Value ends up as the removed value on a hit, or the caller's own value
                    // otherwise; it is null only if nothing was read and it also came in null.
                    Value = RuntimeHelpers.GetObjectValue(obj2);

                    return result;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Number of entries in MemCache, or 0 when MemCache is null or counting throws. Count() is
        /// LINQ's Enumerable.Count over the cache's enumerator, so it walks every entry; with the
        /// default cache the figure includes entries added by any other code using
        /// MemoryCache.Default.
        /// </summary>
        public int Count()
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                int result = default(int);
                checked
                {
                    try
                    {
                        if (MemCache != null)
                        {
                            result = MemCache.Count();
                        }

                        return result;
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                        return result;
                    }
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Reports whether the trimmed key is in the cache. It returns false for a null or blank
        /// key, a null or empty cache, or a lookup that throws. The key is trimmed in place, so the
        /// caller's variable comes back trimmed.
        /// </summary>
        public bool ContainsKey(ref string key)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                bool result = default(bool);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // Written back through ref: a caller passing " id " sees "id" afterwards.
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        // The Count() > 0 guard enumerates all entries before Contains does a
                        // single lookup.
                        if (Operators.CompareString(key, "", false) != 0 && MemCache != null && MemCache.Count() > 0)
                        {
                            result = MemCache.Contains(key);

                        }
                    }
                    catch (Exception ex5)
                    {
                        ProjectData.SetProjectError(ex5);
                        Exception ex6 = ex5;
                        ProjectData.ClearProjectError();
                    }
                }

                return result;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Stores value under the trimmed key only if the key is absent; an existing entry keeps
        /// its old value and its old expiry. Null values and blank keys are ignored. Expires is a
        /// sliding window in seconds, and a value below 10 becomes 3600 and is written back to the
        /// caller even when nothing ends up stored. TryAdd is the overwriting counterpart.
        /// </summary>
        public void add(ref string key, ref object value, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    // MemoryCache does not take a null value, and a blank key is rejected here
                    // just as every lookup rejects it.
                    if (Operators.CompareString(key, "", false) != 0 && value != null)
                    {
                        try
                        {
                            if (MemCache != null)
                            {
                                // Built before the presence test, so Expires is normalized even
                                // when the key already exists and nothing is added.
                                CacheItemPolicy policy = SetPolicySlidingExpiration(ref Expires);
                                // Both branches add. The Count() == 0 branch skips the Contains
                                // lookup for an empty cache, at the cost of enumerating the cache
                                // first; either way a key already present is never overwritten.
                                if (MemCache.Count() == 0)
                                {
                                    MemCache.Add(key, RuntimeHelpers.GetObjectValue(value), policy);
                                }
                                else if (!MemCache.Contains(key))
                                {
                                    MemCache.Add(key, RuntimeHelpers.GetObjectValue(value), policy);
                                }
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// String overload of add with the same rules: a null string or blank key is skipped, an
        /// existing key is kept, and Expires is normalized through ref.
        /// </summary>
        public void add(ref string key, ref string value, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0 && value != null)
                    {
                        try
                        {
                            if (MemCache != null)
                            {
                                // Expires is rewritten here for the caller whether or not the key
                                // turns out to be new.
                                CacheItemPolicy policy = SetPolicySlidingExpiration(ref Expires);
                                if (MemCache.Count() == 0)
                                {
                                    MemCache.Add(key, value, policy);
                                }
                                else if (!MemCache.Contains(key))
                                {
                                    MemCache.Add(key, value, policy);
                                }
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Int overload of add. An int can't be null, so only the key is checked, and the value is
        /// stored boxed, so TryGetValue and getItem hand it back as an object holding an int.
        /// </summary>
        public void add(ref string key, ref int value, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0)
                    {
                        try
                        {
                            if (MemCache != null)
                            {
                                CacheItemPolicy policy = SetPolicySlidingExpiration(ref Expires);
                                if (MemCache.Count() == 0)
                                {
                                    // Passing the int as the cache's object parameter boxes it;
                                    // the stored entry does not change when the caller's variable
                                    // does.
                                    MemCache.Add(key, value, policy);
                                }
                                else if (!MemCache.Contains(key))
                                {
                                    MemCache.Add(key, value, policy);
                                }
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Replaces the entry for the trimmed key and reports the previous value through OldValue.
        /// The steps run in order: read the old value, remove the entry, then call TryAdd with a
        /// fresh sliding window of Expires seconds. OldValue stays as passed when the key was
        /// absent. A null value removes the entry and stores nothing, because TryAdd skips null
        /// values.
        /// </summary>
        public void TryUpdate(ref string key, ref object value, [Optional, DefaultParameterValue(null)] ref object OldValue, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    // A blank key skips all three steps, so OldValue and Expires stay as passed.
                    if (Operators.CompareString(key, "", false) != 0)
                    {
                        try
                        {
                            // TryGetValue takes cacherlock again on this thread, which Monitor
                            // allows, and assigns OldValue only on a hit.
                            TryGetValue(ref key, ref OldValue);
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            // MemCache is not tested for null here; if it is null the
                            // NullReferenceException is caught and TryAdd below then does nothing.
                            if (MemCache.Contains(key))
                            {
                                // The same lock is entered a second time on the thread that
                                // already holds it; Monitor counts the nesting, and each Exit
                                // undoes one Enter.
                                object obj2 = cacherlock;
                                ObjectFlowControl.CheckForSyncLockOnValueType(obj2);
                                bool lockTaken2 = false;
                                try
                                {
                                    Monitor.Enter(obj2, ref lockTaken2);
                                    // Because removal comes before TryAdd, a failing TryAdd, for
                                    // example when Expires is too large for a TimeSpan, leaves the
                                    // key with no entry at all.
                                    MemCache.Remove(key);
                                }
                                finally
                                {
                                    if (lockTaken2)
                                    {
                                        Monitor.Exit(obj2);
                                    }
                                }
                            }
                        }
                        catch (Exception ex7)
                        {
                            ProjectData.SetProjectError(ex7);
                            Exception ex8 = ex7;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            // TryAdd trims the key again, rejects a null value and rewrites
                            // Expires through the shared ref, so the caller sees the normalized
                            // window.
                            TryAdd(ref key, ref value, ref Expires);
                        }
                        catch (Exception ex9)
                        {
                            ProjectData.SetProjectError(ex9);
                            Exception ex10 = ex9;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// String overload of TryUpdate with the same read, remove and add sequence. OldValue is an
        /// object, so a previous int entry comes back boxed rather than converted to text.
        /// </summary>
        public void TryUpdate(ref string key, ref string value, [Optional, DefaultParameterValue(null)] ref object OldValue, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0)
                    {
                        try
                        {
                            TryGetValue(ref key, ref OldValue);
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            if (MemCache.Contains(key))
                            {
                                object obj2 = cacherlock;
                                ObjectFlowControl.CheckForSyncLockOnValueType(obj2);
                                bool lockTaken2 = false;
                                try
                                {
                                    Monitor.Enter(obj2, ref lockTaken2);
                                    MemCache.Remove(key);
                                }
                                finally
                                {
                                    if (lockTaken2)
                                    {
                                        Monitor.Exit(obj2);
                                    }
                                }
                            }
                        }
                        catch (Exception ex7)
                        {
                            ProjectData.SetProjectError(ex7);
                            Exception ex8 = ex7;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            // Resolves to the string TryAdd, so a null string leaves the key
                            // removed and stores nothing.
                            TryAdd(ref key, ref value, ref Expires);
                        }
                        catch (Exception ex9)
                        {
                            ProjectData.SetProjectError(ex9);
                            Exception ex10 = ex9;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Int overload of TryUpdate. Because TryAdd for an int checks no value, an update ends
        /// with an entry under the key unless MemCache is null or building the policy throws.
        /// </summary>
        public void TryUpdate(ref string key, ref int value, [Optional, DefaultParameterValue(null)] ref object OldValue, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0)
                    {
                        try
                        {
                            // OldValue receives whatever was stored, which may be a boxed int, a
                            // string or any other object.
                            TryGetValue(ref key, ref OldValue);
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            if (MemCache.Contains(key))
                            {
                                object obj2 = cacherlock;
                                ObjectFlowControl.CheckForSyncLockOnValueType(obj2);
                                bool lockTaken2 = false;
                                try
                                {
                                    Monitor.Enter(obj2, ref lockTaken2);
                                    MemCache.Remove(key);
                                }
                                finally
                                {
                                    if (lockTaken2)
                                    {
                                        Monitor.Exit(obj2);
                                    }
                                }
                            }
                        }
                        catch (Exception ex7)
                        {
                            ProjectData.SetProjectError(ex7);
                            Exception ex8 = ex7;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            TryAdd(ref key, ref value, ref Expires);
                        }
                        catch (Exception ex9)
                        {
                            ProjectData.SetProjectError(ex9);
                            Exception ex10 = ex9;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Stores value under the trimmed key, replacing any existing entry, so unlike add it acts
        /// as a set. The new entry gets a fresh sliding window of Expires seconds, normalized as in
        /// SetPolicySlidingExpiration, and the old window is discarded with the old entry. A null
        /// value or blank key is ignored and leaves any existing entry in place.
        /// </summary>
        public void TryAdd(ref string key, ref object value, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0 && value != null)
                    {
                        try
                        {
                            if (MemCache != null)
                            {
                                CacheItemPolicy policy = SetPolicySlidingExpiration(ref Expires);
                                // An empty cache can't hold the key, so the value is added
                                // directly; otherwise any old entry is removed first, because
                                // MemoryCache.Add leaves an existing key untouched.
                                if (MemCache.Count() == 0)
                                {
                                    MemCache.Add(key, RuntimeHelpers.GetObjectValue(value), policy);
                                }
                                else
                                {
                                    if (MemCache.Contains(key))
                                    {
                                        MemCache.Remove(key);
                                    }
                                    // If the key is present again at this point, for example
                                    // re-added by code that doesn't take cacherlock, the new value
                                    // is not stored.
                                    if (!MemCache.Contains(key))
                                    {
                                        MemCache.Add(key, RuntimeHelpers.GetObjectValue(value), policy);
                                    }
                                }
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// String overload of TryAdd; a null string leaves any existing entry untouched.
        /// </summary>
        public void TryAdd(ref string key, ref string value, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0 && value != null)
                    {
                        try
                        {
                            if (MemCache != null)
                            {
                                // Expires is normalized here before any entry is touched, so the
                                // caller's variable changes even if the add later fails.
                                CacheItemPolicy policy = SetPolicySlidingExpiration(ref Expires);
                                if (MemCache.Count() == 0)
                                {
                                    MemCache.Add(key, value, policy);
                                }
                                else
                                {
                                    if (MemCache.Contains(key))
                                    {
                                        MemCache.Remove(key);
                                    }
                                    if (!MemCache.Contains(key))
                                    {
                                        MemCache.Add(key, value, policy);
                                    }
                                }
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Int overload of TryAdd. With no null case, every non-blank key ends up holding this
        /// value unless MemCache is null or an exception is swallowed.
        /// </summary>
        public void TryAdd(ref string key, ref int value, [Optional, DefaultParameterValue(3600.0)] ref double Expires)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0)
                    {
                        try
                        {
                            if (MemCache != null)
                            {
                                CacheItemPolicy policy = SetPolicySlidingExpiration(ref Expires);
                                if (MemCache.Count() == 0)
                                {
                                    MemCache.Add(key, value, policy);
                                }
                                else
                                {
                                    if (MemCache.Contains(key))
                                    {
                                        MemCache.Remove(key);
                                    }
                                    if (!MemCache.Contains(key))
                                    {
                                        MemCache.Add(key, value, policy);
                                    }
                                }
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Looks up the trimmed key and, on a hit, puts the stored object in Value and returns
        /// true. On a miss, a blank key, a null cache or a swallowed exception it returns false and
        /// leaves Value untouched, which lets TryUpdate leave OldValue as passed.
        /// </summary>
        public bool TryGetValue(ref string key, ref object Value)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                bool result = default(bool);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0)
                    {
                        try
                        {
                            // The Count() > 0 test enumerates the cache first; Contains then
                            // guards the indexer so a missing key is not read.
                            if (MemCache != null && MemCache.Count() > 0 && MemCache.Contains(key))
                            {
                                // The indexer returns the stored object itself, so a boxed int
                                // comes back as an object holding that int.
                                Value = RuntimeHelpers.GetObjectValue(MemCache[key]);
                                result = true;
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return result;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Text form of TryGetValue. It calls the object overload, re-entering the same lock, then
        /// converts a hit with the Visual Basic Conversions.ToString: a stored int 42 comes back as
        /// "42" and a stored string as itself. The return value is the lookup's result, so if the
        /// conversion throws, the call still returns true while Value keeps what the caller passed.
        /// </summary>
        public bool TryGetValue(ref string key, ref string Value)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                bool result = false;
                string text = "";
                object key2 = null;
                checked
                {
                    try
                    {
                        // key2 starts null and receives the stored object on a hit; key is trimmed
                        // in place through ref by the called overload.
                        result = TryGetValue(ref key, ref key2);
                        if (result)
                        {
                            try
                            {
                                // Value is assigned only for a non-null object, so this method
                                // never sets it to null.
                                if (key2 != null)
                                {
                                    text = Conversions.ToString(key2);
                                    Value = text;
                                }
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                Exception ex2 = ex;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }

                    return result;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Returns the object stored under the trimmed key, or null on a miss, a blank key, a null
        /// cache or a swallowed exception. Since the add methods never store null, a null result
        /// means nothing was read; TryGetValue gives the same answer as a bool.
        /// </summary>
        public object getItem(ref string key)
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                object result = default(object);
                checked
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
                        ProjectData.SetProjectError(ex);
                        Exception ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        key = key.Trim();
                    }
                    catch (Exception ex3)
                    {
                        ProjectData.SetProjectError(ex3);
                        Exception ex4 = ex3;
                        ProjectData.ClearProjectError();
                    }
                    if (Operators.CompareString(key, "", false) != 0)
                    {
                        try
                        {
                            // Same Count, Contains and indexer sequence as TryGetValue, with the
                            // value returned directly instead of through a ref.
                            if (MemCache != null && MemCache.Count() > 0 && MemCache.Contains(key))
                            {
                                result = RuntimeHelpers.GetObjectValue(MemCache[key]);
                            }
                        }
                        catch (Exception ex5)
                        {
                            ProjectData.SetProjectError(ex5);
                            Exception ex6 = ex5;
                            ProjectData.ClearProjectError();
                        }
                    }

                    return result;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Returns an array of the cache's keys, or an empty array when the cache is null, empty or
        /// enumeration throws. It takes no lock on cacherlock, so it can run while another thread
        /// is inside a locked member. With MemoryCache.Default the array includes keys from every
        /// user of the default cache.
        /// </summary>
        public string[] Keys()
        {
            string[] result = new string[0];
            checked
            {
                try
                {
                    if (MemCache != null && MemCache.Count() > 0)
                    {
                        // The dictionary drops any repeated key from the enumeration; only its
                        // keys are used, and the true values carry nothing.
                        var dictionary = new Dictionary<string, bool>();
                        foreach (var item in MemCache)
                        {
                            string key = item.Key;
                            if (!dictionary.ContainsKey(key))
                            {
                                dictionary.Add(key, true);
                            }
                        }

                        if (dictionary.Count > 0)
                        {
                            // A failure part way through the loop is caught below and leaves
                            // result as the empty array, not a partial list.
                            result = dictionary.Keys.ToArray();
                        }
                    }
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
        /// Removes every entry under the lock by enumerating MemCache and calling Remove for each
        /// key. Each Remove has its own try, so one failure doesn't stop the rest. On an instance
        /// built with a blank name this empties the process-wide MemoryCache.Default, entries of
        /// other code included.
        /// </summary>
        public void Clear()
        {
            object obj = cacherlock;
            ObjectFlowControl.CheckForSyncLockOnValueType(obj);
            bool lockTaken = false;
            try
            {
                Monitor.Enter(obj, ref lockTaken);
                checked
                {
                    try
                    {
                        // A null or empty cache skips the loop, so repeated calls are harmless.
                        if (MemCache != null && MemCache.Count() > 0)
                        {
                            foreach (var item in MemCache)
                            {
                                try
                                {
                                    MemCache.Remove(item.Key);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    Exception ex2 = ex;
                                    ProjectData.ClearProjectError();
                                }
                            }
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
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(obj);
                }
            }
        }

        /// <summary>
        /// Empties the cache through Clear and swallows any error. MemCache is neither disposed nor
        /// reset here, so the instance keeps working after the call.
        /// </summary>
        public void Dispose()
        {
            checked
            {
                try
                {
                    Clear();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }
    }
}
