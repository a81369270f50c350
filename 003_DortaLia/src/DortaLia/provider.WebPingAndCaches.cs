/*
 * Decides whether credential provider GUIDs are allowed and keeps small per-user login values in
 * an HKCU registry cache. It also queries a late-bound COM proxy for NFC cards and Kerberos
 * containers, resolves data folders and the configured crypto provider, checks domain join and
 * local accounts, and holds a timed username/password cache. KerberosContainerName first reads
 * KerberosCSP, then calls the proxy's FindfirstUPN, then writes the found values through the
 * RegistryCache indexer. CheckUserPasswordCache can fall back to the cached "lastuser" and then
 * calls get_StoredPassword; both read through get_Second_Cacher, which wraps cacher. Nearly every
 * member swallows exceptions and returns a default ("", false, true or null) instead of throwing.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using static DortaLia.PlainHelper;

namespace DortaLia
{
	internal partial class provider : provider._provider, iprovider, System.Runtime.Serialization.ISerializable
	{
		/// <summary>
		/// Returns true unless a per-CLSID registry setting is exactly "1". The three provider
		/// types from GetRegSTR are always allowed. For any other CLSID, HKLM is checked first and
		/// HKU\.DEFAULT only when HKLM is not "1". Example: HKLM is empty, so "0" is written, and
		/// HKU holds "1", so the result is false. Any exception leaves the result true.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public static bool GUIDAllowed(Guid CLSID)
		{
			bool result = true;
			try
			{
				// Guid.ToString always gives the 36-character hyphenated form, so this guard
				// always passes.
				string clsid = CLSID.ToString();
				if (clsid != null && clsid != "")
				{
					bool matched = false;
					// Both sides are lowercased and trimmed, so a GUID matches whatever its case.
					// The matched flag skips the later comparisons once one succeeds.
					if (!matched && clsid.ToLower().Trim() == GetRegSTR(iprovider.CredentialProviderTypes.StandardCredentialsProvider).ToLower().Trim())
					{
						result = true;
						matched = true;
					}
					if (!matched && clsid.ToLower().Trim() == GetRegSTR(iprovider.CredentialProviderTypes.StandardCredentialsProviderFilter).ToLower().Trim())
					{
						result = true;
						matched = true;
					}
					if (!matched && clsid.ToLower().Trim() == GetRegSTR(iprovider.CredentialProviderTypes.ExperimentalCredentialsProvider).ToLower().Trim())
					{
						result = true;
						matched = true;
					}
					// Only CLSIDs that are not one of the three known types reach the per-CLSID
					// registry settings.
					if (!matched)
					{
						string setting = "";
						try
						{
							setting = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\CP\" + clsid, false, false);
						}
						catch (Exception ex)
						{
						}
						if (setting == null)
						{
							setting = "";
						}
						// A missing or blank setting is seeded with "0" so the value exists for
						// later editing. The local variable stays "", so this call still allows
						// the CLSID.
						if (setting.Trim() == "")
						{
							try
							{
								PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\CP\" + clsid, false, false, "0");
							}
							catch (Exception ex)
							{
							}
						}
						// Only the exact string "1" blocks. " 1", "true" and "0" all leave the
						// result true.
						if (setting == "1")
						{
							result = false;
						}
						else
						{
							setting = "";
							try
							{
								setting = PlainHelper.get_RegistryRW_STR(@"HKU\.DEFAULT\Software\Selravio\CP\" + clsid, true, false);
							}
							catch (Exception ex)
							{
							}
							if (setting == null)
							{
								setting = "";
							}
							if (setting.Trim() == "")
							{
								try
								{
									PlainHelper.set_RegistryRW_STR(@"HKU\.DEFAULT\Software\Selravio\CP\" + clsid, true, false, "0");
								}
								catch (Exception ex)
								{
								}
							}
							if (setting == "1")
							{
								result = false;
							}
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
		/// String cache under HKCU\CacheSubKeyPath. The getter returns "" when the key or value is
		/// missing or on any error. The setter creates the key if needed. A null name or value
		/// becomes "", and an empty name addresses the key's default value.
		/// </summary>
		[IndexerName("RegistryCache")]
		private string this[string ValueName]
		{
			get
			{
				string result = "";
				try
				{
					// Opens the key read-only and closes it straight after the single read.
					Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(CacheSubKeyPath);
					if (ValueName is null)
					{
						ValueName = "";
					}
					if (registryKey is not null)
					{
						object @value = registryKey.GetValue(ValueName);
						registryKey.Close();
						if (@value is not null)
						{
							result = @value.ToString();
						}
					}
				}
				catch (Exception ex)
				{
					result = "";
				}
				return result;
			}
			set
			{
				try
				{
					// CreateSubKey opens the key if it already exists and creates it otherwise, so
					// the first write also builds the key.
					Microsoft.Win32.RegistryKey registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(CacheSubKeyPath);
					if (ValueName is null)
					{
						ValueName = "";
					}
					if (value is null)
					{
						value = "";
					}
					if (registryKey is not null)
					{
						// Every value is stored as REG_SZ, so readers always get text back.
						registryKey.SetValue(ValueName, value, Microsoft.Win32.RegistryValueKind.String);
						registryKey.Close();
					}
				}
				catch (Exception ex)
				{
				}
			}
		}

		/// <summary>
		/// Runs Start_Web_Ping_ on the thread pool against this instance and returns at once.
		/// Errors inside the task are not observed here, and a null licenseKey is passed as "".
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public void Start_WebPing(string licenseKey = "")
		{
			try
			{
				if (licenseKey is null)
				{
					licenseKey = "";
				}
				Task.Run(() => { this.Start_Web_Ping_(licenseKey); });
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Static variant that builds a fresh provider for each call before pinging in the
		/// background.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public static void Start_Web_Ping(string licenseKey = "")
		{
			try
			{
				if (licenseKey is null)
				{
					licenseKey = "";
				}
				Task.Run(() => { new provider().Start_Web_Ping_(licenseKey); });
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Creates the COM proxy from one of two ProgIDs, falling back to the second when the first
		/// fails. It then calls JSONAPI with "cardserialexist,&lt;serial&gt;". Returns true only
		/// when the reply, trimmed and lowercased, is "ok". A null or empty serial, or any failure,
		/// gives false.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public bool DoesNFCCardExist(string CardSerial)
		{
			bool result = false;
			try
			{
				if (CardSerial is not null && CardSerial != "")
				{
					object plugin = null;
					try
					{
						plugin = Interaction.CreateObject("CSPProxy.plugin");
					}
					catch (Exception ex)
					{
						try
						{
							plugin = Interaction.CreateObject("SelravioCSPProxy.provider");
						}
						catch (Exception ex3)
						{

						}
					}
					try
					{
						if (plugin is not null)
						{
							object tempobject = NewLateBinding.LateGet(plugin, null, "JSONAPI", new object[] { "cardserialexist," + CardSerial }, null, null, null);
							string answer = Conversions.ToString(tempobject);
							if (answer is not null && answer.Trim().ToLower() == "ok")
							{
								result = true;
							}
						}
					}
					catch (Exception ex2)
					{

					}
				}
			}
			catch (Exception ex)
			{
			}
			return result;
		}

		/// <summary>
		/// When the tray executable exists under the common application data folder, points the
		/// SystrayPath value at it. The write happens only if the value is blank or differs
		/// ignoring case and surrounding whitespace. A stored path differing only in letter case is
		/// left alone.
		/// </summary>
		private static void SyncTrayExecutableToProgramData()
		{
			try
			{
				string programDataTrayPath = GetProgramDataPath() + @"MiteTia\mitetia_tray.exe";
				if (File.Exists(programDataTrayPath))
				{
					try
					{
						string currentSystrayPath = PlainHelperThreadSafe.get_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false);
						if (string.IsNullOrWhiteSpace(currentSystrayPath) || !currentSystrayPath.Trim().ToLower().Equals(programDataTrayPath.Trim().ToLower()))
						{
							PlainHelperThreadSafe.set_RegistryRW_STR(@"HKLM\Software\MiteTia\SystrayPath", true, false, programDataTrayPath);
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
		}

		/// <summary>
		/// Returns the common application data folder with a trailing backslash, or "" when it
		/// cannot be resolved or does not exist.
		/// </summary>
		private static string GetProgramDataPath()
		{
			try
			{
				string CommonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
				if (!string.IsNullOrEmpty(CommonApplicationData) && Directory.Exists(CommonApplicationData))
				{
					// A trailing backslash is added so callers can append a relative path
					// directly, as in "MiteTia\mitetia_tray.exe".
					if (!CommonApplicationData.EndsWith(@"\"))
					{
						CommonApplicationData = CommonApplicationData + @"\";
					}

					// Ensure directory exists
					try
					{
						// The outer check already confirmed the folder exists, so this creation
						// only acts if the folder vanished in between.
						if (!Directory.Exists(CommonApplicationData))
						{
							Directory.CreateDirectory(CommonApplicationData);
						}
					}
					catch (Exception ex)
					{
					}

					return CommonApplicationData;
				}
			}
			catch (Exception ex)
			{
			}
			return "";
		}

		/// <summary>
		/// Runs a lookup only when KerberosCSP is the default provider name, ReaderName and
		/// ContainerName are both empty, and the UPN contains "@". The proxy's FindfirstUPN returns
		/// the container name and writes the reader into argument 1. Success needs both to be
		/// non-empty; each failed branch appends one line to LoggingData instead.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public bool KerberosContainerName(string UPN, ref string ReaderName, ref string ContainerName, string PIN, string NFC, NFCMatchingWhenEmpty Matching, ref string LoggingData)
		{
			string kerberoscsp = "";
			bool result = false;

			try
			{
				kerberoscsp = this.KerberosCSP;
			}
			catch (Exception ex10)
			{
			}

			if (NFC == null)
			{
				NFC = "";
			}

			// KerberosCSP falls back to this name, so another value only appears when the registry
			// names a provider whose image file exists.
			if (kerberoscsp == "MiteTia Credential Provider")
			{
				if (ContainerName == null)
				{
					ContainerName = "";
				}

				if (ReaderName == null)
				{
					ReaderName = "";
				}

				if (ContainerName == null)
				{
					ContainerName = "";
				}

				if (ReaderName == "" & ContainerName == "")
				{
					if (UPN.Contains("@"))
					{
						try
						{
							object plugin = null;

							try
							{
								plugin = Interaction.CreateObject("CSPProxy.plugin");
							}
							catch (Exception ex)
							{
								LoggingData += "First try of CSPProxy.plugin failed with: " + ex.Message + "\r\n";
								try
								{
									plugin = Interaction.CreateObject("SelravioCSPProxy.provider");
								}
								catch (Exception ex2)
								{
									LoggingData += "Second try of SelravioCSPProxy.provider failed with: " + ex2.Message + "\r\n";
								}
							}

							if (plugin is not null)
							{
								string in_reader = "";
								string in_container = "";

								// Arguments go in an array so the late-bound call can write back
								// into it. The all-true copy-back flags enable this for all six,
								// and the lines below read them back.
								object[] Project1_arguments = { UPN, in_reader, in_container, PIN, NFC, Matching };
								object Project1_val = NewLateBinding.LateGet(plugin, null, "FindfirstUPN", Project1_arguments, null, null, new bool[] { true, true, true, true, true, true });
								UPN = (string)Conversions.ChangeType(RuntimeHelpers.GetObjectValue(Project1_arguments[0]), typeof(string));
								in_reader = (string)RuntimeHelpers.GetObjectValue(Conversions.ChangeType(RuntimeHelpers.GetObjectValue(Project1_arguments[1]), typeof(string)));
								in_container = (string)RuntimeHelpers.GetObjectValue(Conversions.ChangeType(RuntimeHelpers.GetObjectValue(Project1_arguments[2]), typeof(string)));
								PIN = (string)RuntimeHelpers.GetObjectValue(Conversions.ChangeType(RuntimeHelpers.GetObjectValue(Project1_arguments[3]), typeof(string)));
								NFC = (string)RuntimeHelpers.GetObjectValue(Conversions.ChangeType(RuntimeHelpers.GetObjectValue(Project1_arguments[4]), typeof(string)));
								Matching = (NFCMatchingWhenEmpty)Conversions.ChangeType(Project1_arguments[5], typeof(NFCMatchingWhenEmpty));
								string container = Conversions.ToString(Project1_val);
								if (container == null)
								{
									container = "";
								}
								if (in_reader == null)
								{
									in_reader = "";
								}
								if (in_container == null)
								{
									in_container = "";
								}

								// Example: a return of "c1" with reader "R" succeeds. "c1" with an
								// empty reader logs "Did not find reader", and an empty return
								// logs "Did not find container".
								if (container != "")
								{
									if (in_reader != "")
									{
										ReaderName = in_reader;
										ContainerName = container;
										LoggingData += "Found: " + in_reader + " / " + container + "\r\n";

										try
										{
											// Caches the container, the value returned in argument
											// 2 (as LoginFinger) and the UPN in HKCU. The indexer
											// setter catches its own errors, so result becomes
											// true even if a write fails.
											this["LoginContainer"] = container;
											this["LoginFinger"] = in_container;
											this["LoginUPN"] = UPN;
											result = true;
										}
										catch (Exception ex9)
										{
										}
									}
									else
									{
										LoggingData += "Did not find reader\r\n";
									}
								}
								else
								{
									LoggingData += "Did not find container\r\n";
								}
							}
							else
							{
								LoggingData += "CSPProxy.plugin not loaded\r\n";
							}
						}
						catch (Exception ex3)
						{
							LoggingData += "FindfirstUPN failed with: " + ex3.Message + "\r\n";
						}
					}
					else
					{
						LoggingData += "UPN should contain @\r\n";
					}
				}
				else
				{
					LoggingData += "ReaderName and ContainerName are not both empty, skipping lookup" + PlainHelper.get_Username("") + "\r\n";
				}
			}
			else
			{
				LoggingData += "wrong csp\r\n";
			}

			return result;

		}

		/// <summary>
		/// Reads the configured CSP name and seeds the default when it is empty. The configured
		/// name is returned only when its Image Path under Cryptography\Defaults resolves to an
		/// existing file; otherwise the default name is returned. Example:
		/// "%SystemRoot%\\system32\x.dll" becomes WinDir + "\system32\x.dll" after double
		/// backslashes collapse.
		/// </summary>
		public string KerberosCSP
		{
			get
			{
				string result = "MiteTia Credential Provider";

				try
				{
					string csp_std = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\CryptoProvider", true, false);
					if (csp_std == null)
					{
						csp_std = "";
					}
					if (csp_std == "")
					{
						csp_std = result;
						PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\CryptoProvider", true, false, result);
					}
						try
						{

							string varPath = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\Cryptography\Defaults\Provider\" + csp_std + @"\Image Path", false, false);

							if (varPath == null)
							{
								varPath = "";
							}

							if (varPath != "")
							{
								if (varPath.Contains("%SystemRoot%"))
								{
									varPath = Strings.Replace(varPath, "%SystemRoot%", WinDir, 1, -1, CompareMethod.Binary);
									varPath = Strings.Replace(varPath, @"\\", @"\", 1, -1, CompareMethod.Binary);
								}

								// Second pass for other casings; it lowercases the whole path,
								// which File.Exists still accepts because Windows paths ignore
								// case.
								if (varPath.ToLower().Contains("%systemroot%"))
								{
									varPath = Strings.Replace(varPath.ToLower(), "%systemroot%", WinDir, 1, -1, CompareMethod.Binary);
									varPath = Strings.Replace(varPath, @"\\", @"\", 1, -1, CompareMethod.Binary);
								}
							}

							if (varPath != "" && File.Exists(varPath))
							{
								result = csp_std;
							}
						}
						catch (Exception ex7)
						{
						}
					
				}
				catch (Exception ex6)
				{
				}

				return result;
			}
		}



		/// <summary>
		/// True when store.json exists in CodeBKerberosFolder. As a side effect, this creates that
		/// folder if it is missing.
		/// </summary>
		public bool HasKerberosData
		{
			get
			{
				bool result = false;

				try
				{
					string directory = CodeBKerberosFolder;

					string file_store = "";

					if (directory != null && directory != "" && directory.Contains(@"\"))
					{
						if (Directory.Exists(directory) == false)
						{
							Directory.CreateDirectory(directory);
						}

						if (Directory.Exists(directory))
						{
							if (!directory.EndsWith(@"\"))
							{
								directory += @"\";
							}

							file_store = directory + @"store.json";

							try
							{
								result = File.Exists(file_store);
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

				return result;
			}
		}

		/// <summary>
		/// Appends "kerberos\" to MiteTiaDataFolder, creating both folders, e.g. "C:\Data" gives
		/// "C:\Data\kerberos\". If the data folder is null or has no backslash, or cannot be
		/// created, it is returned without the kerberos segment.
		/// </summary>
		public string CodeBKerberosFolder
		{
			get
			{
				string directory = MiteTiaDataFolder;

				if (directory != null && directory.Contains(@"\"))
				{
					try
					{
						if (Directory.Exists(directory) == false)
						{
							Directory.CreateDirectory(directory);
						}
					}
					catch (Exception ex)
					{
					}

					try
					{
						if (Directory.Exists(directory))
						{
							if (!directory.EndsWith(@"\"))
							{
								directory += @"\";
							}

							directory += @"kerberos\";

							if (Directory.Exists(directory) == false)
							{
								Directory.CreateDirectory(directory);
							}

							if (!directory.EndsWith(@"\"))
							{
								directory += @"\";
							}
						}
					}
					catch (Exception ex)
					{
					}
				}

				return directory;
			}

		}

		/// <summary>
		/// Builds the path only and creates nothing, e.g. "C:\Data" gives "C:\Data\wwp\". A data
		/// folder with no backslash is returned unchanged.
		/// </summary>
		public static string WWPFolder
		{
			get
			{
				string directory = "";

				try
				{
					directory = MiteTiaDataFolder;

					if (directory != null && directory != "" && directory.Contains(@"\"))
					{
						if (!directory.EndsWith(@"\"))
						{
							directory += @"\";
						}

						directory += @"wwp\";
					}
				}
				catch (Exception ex)
				{
				}

				return directory;
			}
		}




		/// <summary>
		/// NetGetJoinInformation fills the group type directly and allocates a name buffer. The
		/// name is copied only on NERR_Success. The finally block frees any non-zero buffer, so it
		/// runs even when the copy is skipped.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public static iprovider.NetGroupInformation GetGroupInformation(string ComputerName = null)
		{
			iprovider.NetGroupInformation result = default(iprovider.NetGroupInformation);
			IntPtr lpNameBuffer = default(IntPtr);
			try
			{
				if (NetGetJoinInformation(ref ComputerName, ref lpNameBuffer, ref result.GroupType) == iprovider.NET_API_STATUS.NERR_Success)
				{
					result.GroupName = Marshal.PtrToStringAuto(lpNameBuffer);
				}
				return result;
			}
			finally
			{
				if (lpNameBuffer != IntPtr.Zero)
				{
					NetApiBufferFree(lpNameBuffer);
				}
			}
		}

		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public static bool DoesLocalUserExist(string LocalUserName)
		{
			bool result = false;

			try
			{
				if (LocalUserName == null)
				{
					LocalUserName = "";
				}

				if (LocalUserName.Contains(@"\"))
				{
					// Only the second segment is kept, so "A\B\C" becomes "B".
					LocalUserName = LocalUserName.Split('\\')[1].Trim();
				}

				if (LocalUserName.Contains("@"))
				{
					LocalUserName = LocalUserName.Split('@')[0].Trim();
				}

				if (LocalUserName.Trim() != "")
				{
					if (new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer").Children.Find(LocalUserName.Trim(), "user") != null)
					{
						result = true;
					}
				}
			}
			catch (Exception ex5)
			{
				result = false;
			}

			return result;
		}

		/// <summary>
		/// Stores the password under "SetCredCache" plus the username, and the name under
		/// "lastuser", both with the same MaxTime. Nothing is stored unless both values are
		/// non-null and non-empty.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public static void SetCredCache(string Username, string Password, long MaxTime = 6)
		{
			try
			{
				if (Username != null & Password != null && Username != "" & Password != "")
				{
					set_Second_Cacher("SetCredCache" + Username, MaxTime, Password);
					set_Second_Cacher("lastuser", MaxTime, Username);
				}
			}
			catch (Exception ex)
			{
			}
		}

		/// <summary>
		/// Returns the cached password for the user, or "" when the user is empty, nothing is
		/// cached or reading fails.
		/// </summary>
		public static string get_StoredPassword(string Username, long Maxtime = 6)
		{
			string result = "";

			try
			{
				if (Username == null)
				{
					Username = "";
				}

				if (Username != "")
				{
					object Thecredentials = get_Second_Cacher("SetCredCache" + Username, Maxtime);

					if (Thecredentials != null)
					{
						string UnSecured_array = "";

						UnSecured_array = Conversions.ToString(Thecredentials);

						if (UnSecured_array != null && UnSecured_array != "")
						{
							result = UnSecured_array;
						}
					}
				}
				return result;
			}
			catch (Exception ex)
			{
				result = "";
			}

			return result;
		}


		/// <summary>
		/// Fills Password from the cache. An empty Username first takes the cached "lastuser". If
		/// that borrowed name has no cached password, Username is reset to "" so the caller never
		/// gets a name without a password. An explicit Username with no cached password is returned
		/// with Password unchanged.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[System.Security.SecurityCritical]
		public static void CheckUserPasswordCache(ref string Username, ref string Password)
		{

			try
			{
				if (Username == null)
				{
					Username = "";
				}

				if (Password == null)
				{
					Password = "";
				}
			}
			catch (Exception ex)
			{

			}

			try
			{
				bool lastsuseractive = false;

				if (Username == "")
				{


					try
					{
						object lastuser_result = null;
						// Reads the last user with a limit of 9999, far above the 6 used for the
						// password. The name can therefore still be found after its password
						// lookup no longer returns it.
						lastuser_result = get_Second_Cacher("lastuser", 9999);
						if (lastuser_result != null)
						{
							string lastuser = "";
							lastuser = Conversions.ToString(lastuser_result);
							if (lastuser != null && lastuser != "")
							{
								Username = lastuser;
								lastsuseractive = true;
							}
						}
					}
					catch (Exception ex2)
					{
					}
				}


				if (Username != "")
				{
					string tempStoredPassword = get_StoredPassword(Username, 6);

					if (tempStoredPassword != null)
					{
						if (tempStoredPassword != "")
						{
							Password = tempStoredPassword;
						}
						else
						{
							if (lastsuseractive == true)
							{
								Username = "";
							}
						}
					}
					else
					{
						if (lastsuseractive == true)
						{
							Username = "";
						}
					}
				}



			}
			catch (Exception ex)
			{

			}
		}

		/// <summary>
		/// Thin wrapper over cacher. An exception becomes "" here, so callers see "" rather than
		/// null for a failed read.
		/// </summary>
		public static object get_Second_Cacher(string index, long maxtime = 6)
		{
			object result = null;
			try
			{
				result = cacher.get_Second_Cacher(index, maxtime);
			}
			catch (Exception ex)
			{
				result = "";
			}

			return result;
		}

		/// <summary>
		/// The Optional and DefaultParameterValue attributes give maxtime a default of 6 even
		/// though it comes before value. C# callers can omit it only by passing value as a named
		/// argument.
		/// </summary>
		public static void set_Second_Cacher(string index, [Optional, DefaultParameterValue(6L)] long maxtime, object value)
		{

			try
			{
				cacher.set_Second_Cacher(index, maxtime, value);
			}
			catch (Exception ex)
			{
			}
		}


	}
}
