/*
 * Keeps a short-lived, process-wide cache of a string list and runs two fire-and-forget license
 * routines against a remote API. ScardCache stores one list under a fixed key in
 * MemoryCache.Default, with a single lock around both accessors so a reader never sees the entry
 * half replaced. LicenseCheckerHTTP.StartLicenseCheck asks the API about a key and, on a negative
 * answer, blanks a product-derived registry value under HKLM and then HKCU. StartWebPing throttles
 * pings per normalised key using both an in-memory cache entry and an hour stamp persisted under
 * HKCU, so the throttle survives process restarts. Whitelisted keys skip both routines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Principal;
using System.Security.Cryptography;

using System.Web;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceProcess;
using System.Timers;

using System.Windows.Threading;

using System.Threading.Tasks;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Management;

using System.Windows;
using System.Web.Hosting;

using System.Windows.Forms;


using System.Drawing.Printing;

using Microsoft.Win32;
using System.Web.Script.Serialization;

using System.Runtime.Caching;
using System.Runtime.InteropServices;
using System.Security.Policy;

using System.Security;
using DortaLia;



namespace WebSSOLib
{
	/// <summary>
	/// Static-only holder; the private constructor prevents instances, and both accessors share one
	/// cache key and one lock object.
	/// </summary>
	sealed class ScardCache
	{
		/// <summary>
		/// MemoryCache.Default is a single instance per process, so this field and
		/// LicenseCheckerHTTP.PingDone reach the same store and their keys must not collide.
		/// </summary>
		static public ObjectCache MemCache = MemoryCache.Default;
		/// <summary>
		/// Serialises get and set so that the remove-then-add in set_ReaderCache appears atomic to
		/// readers going through this class.
		/// </summary>
		static public object reacher_cachlocker = new object();
		private ScardCache(){}
		
		/// <summary>
		/// Returns the cached list, or null when nothing is stored, the entry has expired, or the
		/// stored object is not an IReadOnlyList&lt;string&gt; (the cast throws and the exception
		/// is absorbed).
		/// </summary>
		public static IReadOnlyList<string> get_ReaderCache(int maxtime = 10)
		{
			IReadOnlyList<string> functionReturnValue = default;
			string tempCacheKeyValue = "";
			
			lock (reacher_cachlocker)
			{
				tempCacheKeyValue = "ScardCacheReaderCache";
				functionReturnValue = null;
				try
				{
					// Contains and Get are separate calls, so an entry can expire between them;
					// Get then returns null, and casting null yields null rather than throwing.
					if (MemCache.Contains(tempCacheKeyValue))
					{
						functionReturnValue = (IReadOnlyList<string>) MemCache.Get(tempCacheKeyValue);
					}
				}
				catch (Exception ex)
				{
					// The VB runtime pair records and then clears the error, so any failure is
					// swallowed and the caller just receives null.
					ProjectData.SetProjectError(ex);
					Exception e = ex;
					functionReturnValue = null;
					ProjectData.ClearProjectError();
				}
				return functionReturnValue;
			}
		}
		
		/// <summary>
		/// Replaces the cached list with an absolute lifetime of maxtime seconds, raised to at
		/// least 10: maxtime 3 gives 10 seconds, 45 gives 45. Passing null makes MemoryCache.Add
		/// throw, which is swallowed, so the call then only clears the entry.
		/// </summary>
		public static void set_ReaderCache([Optional, DefaultParameterValue(10)] int maxtime, IReadOnlyList<string> value)
		{
			string tempCacheKeyValue = "";
			
			lock (reacher_cachlocker)
			{
				tempCacheKeyValue = "ScardCacheReaderCache";

				try
				{
					// The old entry is removed first because MemoryCache.Add does not overwrite an
					// existing key; it leaves the old value in place and returns false.
					if (MemCache.Contains(tempCacheKeyValue))
					{
						MemCache.Remove(tempCacheKeyValue);
					}
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					Exception e = ex;
					ProjectData.ClearProjectError();
				}
				try
				{
					CacheItemPolicy policy = new CacheItemPolicy();
                    if (maxtime < 10)
                    {
                        maxtime = 10;
                    }
                    // Absolute expiration means the entry lapses at a fixed time no matter how
                    // often it is read.
                    policy.AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(maxtime);
                    // Both accessors hold the lock, so this check can only find the key if other
                    // code using MemoryCache.Default added it in between.
                    if (!MemCache.Contains(tempCacheKeyValue))
                    {
                        MemCache.Add(tempCacheKeyValue, value, policy);
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception e = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }
    }

    /// <summary>
    /// Every public entry point is async void, so callers cannot await it or observe its failures;
    /// each body therefore catches all exceptions itself.
    /// </summary>
    sealed class LicenseCheckerHTTP
    {
        /// <summary>
        /// Same MemoryCache.Default instance; holds one entry per hashed key, each lasting 111111
        /// seconds (about 30.9 hours), to stop repeat pings within this process.
        /// </summary>
        private static ObjectCache PingDone = MemoryCache.Default;

        public static async void StartLicenseCheck(string licenseKey)
        {
            try
            {
                // A whitelisted key ends the routine here with no request and no registry change.
                bool holdTest = LicKey.get_is_keyWhitelisted(licenseKey);
                if (holdTest != true)
                {
                    // Only a false result leads on to registry clearing; CheckLicenseHTTP returns
                    // false only when the API reports success with validity false, so network
                    // errors and unsuccessful responses leave the registry untouched.
                    bool result = await CheckLicenseHTTP(licenseKey);
                    if (result == false)
                    {
                        try
                        {
                            // The product enum value for the key is resolved here, and its name is
                            // what selects the registry value to clear.
                            LicKey licKey = new LicKey("LICENSE_KEY_SEED");
                            var productAndUser = LicKey.Products.unknown;
                            productAndUser = licKey.get_LicenseProduct(licenseKey, true);
                            string currentProduct = productAndUser.ToString();
                            LicKey.get_Licensed_User(licenseKey, productAndUser);
                            if (currentProduct != null && Operators.CompareString(currentProduct.Trim(), "", false) != 0)
                            {
                                // The trimmed product name as ASCII bytes must be longer than 5
                                // bytes; names of 5 characters or fewer end the routine without
                                // touching the registry.
                                byte[] data = Encoding.ASCII.GetBytes(currentProduct.Trim());
                                if (data != null && Enumerable.Count(data) > 5)
                                {
                                    // The registry value name is the Base32 text of those bytes
                                    // with every '=' padding character removed; an empty result
                                    // ends the routine.
                                    string HklmPattern = Strings.Replace(Base32.ToBase32String(data, true), "=", "");
                                    if (Operators.CompareString(HklmPattern.Trim(), "", false) != 0)
                                    {
                                        int count1 = 0;
                                        // Runs exactly twice: pass 0 handles the HKLM path and
                                        // pass 1 the HKCU path. Each pass reads the value and
                                        // overwrites it with an empty string only if it is
                                        // non-empty, and a failure in the HKLM pass, such as
                                        // missing rights, is swallowed without stopping the HKCU
                                        // pass.
                                        do
                                        {
                                            string regValue1 = "";
                                            if (count1 == 0)
                                            {
                                                try
                                                {
                                                    regValue1 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\Selravio\\" + HklmPattern.Trim(), true, false);
                                                    if (regValue1 == null)
                                                    {
                                                        regValue1 = "";
                                                    }
                                                    if (Operators.CompareString(regValue1, "", false) != 0)
                                                    {
                                                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\" + HklmPattern.Trim(), true, false, "");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    ProjectData.SetProjectError(ex);
                                                    Exception e = ex;
                                                    ProjectData.ClearProjectError();
                                                }
                                                regValue1 = "";
                                            }
                                            else
                                            {
                                                try
                                                {
                                                    regValue1 = PlainHelper.get_RegistryRW_STR("HKCU\\Software\\Selravio\\" + HklmPattern.Trim(), true, false);
                                                    if (regValue1 == null)
                                                    {
                                                        regValue1 = "";
                                                    }
                                                    if (Operators.CompareString(regValue1, "", false) != 0)
                                                    {
                                                        PlainHelper.set_RegistryRW_STR("HKCU\\Software\\Selravio\\" + HklmPattern.Trim(), true, false, "");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    ProjectData.SetProjectError(ex);
                                                    Exception e = ex;
                                                    ProjectData.ClearProjectError();
                                                }
                                                regValue1 = "";
                                            }
                                            count1++;
                                        }
                                        while (count1 <= 1);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception e = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception e = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the input and writes each of the 32 digest bytes as two
        /// lowercase hex digits, giving a 64-character string; null is hashed as the empty string.
        /// </summary>
        private static string GetSHA256Hash(string input)
        {
            if (input == null)
            {
                input = "";
            }
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);
            SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
            byte[] hashBytes = sha256.ComputeHash(inputBytes);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i <= hashBytes.Length - 1; i++)
            {
                sb.Append(hashBytes[i].ToString("x2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Counts whole hours from a fixed local base date to the local clock. Math.Floor rounds
        /// down, so 5.9 hours gives 5, and times before the base date give negative values, such as
        /// -1 for half an hour before it.
        /// </summary>
        private static long GetWholeHoursSince01012026()
        {
            DateTime baseDate = new DateTime(2026, 1, 1, 0, 0, 0);
            DateTime now = DateTime.Now;
            TimeSpan diff = now - baseDate;
            return Conversions.ToLong(Math.Floor(diff.TotalHours));
        }

        /// <summary>
        /// Reads the stored hour count for a hashed key from an HKCU subkey, creating that subkey
        /// if it is absent. A blank index, a missing value (GetValue falls back to 0), a
        /// non-numeric value or any registry error all yield 0, which StartWebPing treats as a
        /// first call.
        /// </summary>
        private static long get_WholeHours(string index)
        {
            long functionReturnValue;
            if (string.IsNullOrWhiteSpace(index))
            {
                return 0L;
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MiteTia\Cache", true))
                {
                    if (key == null)
                    {
                        return 0L;
                    }

                    object valueObj = key.GetValue(index, 0);

                    if (valueObj == null)
                    {
                        return 0L;
                    }

                    // Values are written as DWORD by set_WholeHours, so Convert.ToInt32 fits them,
                    // and the int widens to long on return.
                    return Convert.ToInt32(valueObj);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                functionReturnValue = 0L;
                ProjectData.ClearProjectError();
                return functionReturnValue;
            }
        }

        /// <summary>
        /// Writes the hour count as a DWORD. Blank indexes and values outside 0 to int.MaxValue are
        /// ignored without error, so only values that survive the int cast unchanged are stored,
        /// and write failures are swallowed.
        /// </summary>
        private static void set_WholeHours(string index, long value)
        {
            if (string.IsNullOrWhiteSpace(index))
            {
                return;
            }

            if (value < 0L)
            {
                return;
            }

            if (value > 2147483647L)
            {
                return;
            }

            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MiteTia\Cache", true))
                {
                    if (key != null)
                    {
                        key.SetValue(index, (int)value, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Sends at most one ping per normalised key in each throttle window, checking the
        /// in-process cache entry first and the persisted hour stamp second.
        /// </summary>
        public static async void StartWebPing(string licenseKey = "")
        {
            {
                bool microcontinue = false;
                if (licenseKey == null)
                {
                    licenseKey = "";
                }
                if (Operators.CompareString(licenseKey.Trim(), "", false) != 0)
                {
                    // The whitelist lookup uses the trimmed key; a true result skips everything
                    // below.
                    microcontinue = LicKey.get_is_keyWhitelisted(licenseKey.Trim());
                }
                if (microcontinue != true)
                {
                    var micro = new CacheItemPolicy
                    {
                        AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(111111)
                    };
                    if (licenseKey == null)
                    {
                        licenseKey = "";
                    }
                    // Spaces are removed and the key is lowercased before hashing, so " AB CD "
                    // and "abcd" share one mark. An empty key still produces a mark, so keyless
                    // pings are throttled as well.
                    string PingMark = GetSHA256Hash("StartWebPing" + licenseKey.Replace(" ", "").Trim().ToLower());
                    try
                    {
                        // A hit means this process has already pinged or suppressed a ping for the
                        // key within the cache lifetime; if Contains throws, microcontinue stays
                        // false and the registry check decides.
                        microcontinue = PingDone.Contains(PingMark);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception e = ex;
                        ProjectData.ClearProjectError();
                    }
                    if (microcontinue != true)
                    {
                        try
                        {
                            // Mehrstufiger 72h-Cooldown
                            long nowHours = LicenseCheckerHTTP.GetWholeHoursSince01012026();
                            long lastHours = 0L;

                            try
                            {
                                lastHours = LicenseCheckerHTTP.get_WholeHours(PingMark);
                            }
                            catch (Exception ex)
                            {
                                ProjectData.SetProjectError(ex);
                                lastHours = 0L;
                                ProjectData.ClearProjectError();
                            }

                            // Erstaufruf
                            if (lastHours == 0L)
                            {
                                // A stored 0 marks a first call: the stamp is set 168 hours ahead
                                // and no ping is sent. Example: a first call at hour 1000 stores
                                // 1168; a call at hour 1200 gives a difference of 32 and is
                                // suppressed, while one at hour 1240 gives 72 and sends the ping.
                                LicenseCheckerHTTP.set_WholeHours(PingMark, checked(nowHours + 168L));
                                microcontinue = true;
                            }

                            // Kommt später im gleichen Fenster: keinen Ping
                            if (!microcontinue)
                            {
                                try
                                {
                                    // A difference under 72 hours, including a negative one from a
                                    // future stamp, suppresses the ping. The in-memory mark is
                                    // then added so that later calls in this process stop before
                                    // reading the registry, and an overflow from the checked
                                    // subtraction is caught here.
                                    if (checked(nowHours - lastHours) < 72L)
                                    {
                                        microcontinue = true;
                                        try
                                        {
                                            LicenseCheckerHTTP.PingDone.Add(PingMark, PingMark, micro);
                                        }
                                        catch (Exception ex)
                                        {
                                            ProjectData.SetProjectError(ex);
                                            ProjectData.ClearProjectError();
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }
                            }

                            // Fenster offen -> Ping senden und Stundenwert aktualisieren
                            if (!microcontinue)
                            {
                                try
                                {
                                    // Both marks are written before the request is awaited, so a
                                    // slow or failed ping still counts and concurrent calls in
                                    // this process see the cache entry. If Add throws,
                                    // set_WholeHours is skipped but the ping is still sent.
                                    PingDone.Add(PingMark, PingMark, micro);
                                    LicenseCheckerHTTP.set_WholeHours(PingMark, nowHours);
                                }
                                catch (Exception ex)
                                {
                                    ProjectData.SetProjectError(ex);
                                    ProjectData.ClearProjectError();
                                }

                                // Execution resumes after the request completes, and its outcome
                                // does not alter either stored mark.
                                bool _unusedPingSend = await PingHTTP(licenseKey);
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            Exception e = ex;
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false only when the API answers success with validity false. Validity true, an
        /// unsuccessful response, or an exception from the request all return true.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> CheckLicenseHTTP(string txtLicense)
        {
            {
                bool returnExpired = true;
                {
                    string key = txtLicense.Trim();
                    string hardwareId = "";
                    try
                    {
                        // The identifier sent with the key comes from
                        // codebdns.GetFQDNFromProperties; if that call throws, an empty string is
                        // sent rather than abandoning the check.
                        hardwareId = codebdns.GetFQDNFromProperties();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception _unusedHwEx = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        var response = await LicenseApiClient.CheckLicenseAsync(key, hardwareId);
                        if (response.success)
                        {
                            if (response.validity)
                            {
                                returnExpired = true;
                            }
                            else
                            {
                                returnExpired = false;
                            }
                        }
                        else
                        {
                            returnExpired = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception e = ex;
                        ProjectData.ClearProjectError();
                    }
                }
                return returnExpired;
            }
        }

        /// <summary>
        /// Maps the ping response in the same way as CheckLicenseHTTP. A null key is turned into an
        /// empty string first, so a keyless ping is still sent instead of failing on Trim.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> PingHTTP(string txtLicense = "")
        {
            {
                bool returnExpired = true;
                {
                    string key = "";
                    if (txtLicense == null)
                    {
                        txtLicense = "";
                    }
                    key = txtLicense.Trim();
                    string hardwareId = "";
                    try
                    {
                        hardwareId = codebdns.GetFQDNFromProperties();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception _unusedHwEx = ex;
                        ProjectData.ClearProjectError();
                    }
                    try
                    {
                        var response = await LicenseApiClient.PingWebAsync(key, hardwareId);
                        if (response.success)
                        {
                            if (response.validity)
                            {
                                returnExpired = true;
                            }
                            else
                            {
                                returnExpired = false;
                            }
                        }
                        else
                        {
                            returnExpired = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        Exception e = ex;
                        ProjectData.ClearProjectError();
                    }
                }
                return returnExpired;
            }
        }
    }
}
