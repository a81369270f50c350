/*
 * Reads on/off switches and label texts from registry values under the MiteTia configuration key.
 * It uses them to decide whether the optional secret field and the TOTP field are hidden, whether
 * AD auto-sync is on, and whether the machine is still within the autologon window. Most switches
 * follow one pattern: read the string, fold null or a read failure into empty, overwrite anything
 * other than exactly "0" or "1" with a default, then return whether the value is "1". The hide
 * decision first asks the always-show switch. It then asks whether a secret is required, which
 * depends on UseTOTP and on whether any credential folder under MiteTiaDataFolder holds files.
 * Failures are caught and replaced by defaults rather than passed to callers.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Security;
using Microsoft.VisualBasic.CompilerServices;
using static DortaLia.PlainHelper;
using static DortaLia.NativeHelperMethods;
using NorriZo;

namespace DortaLia
{
	internal partial class provider : provider._provider, iprovider, ISerializable
	{
		#region GPO Checks

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static bool AlwaysShowOptionalSecretField()
		{
			// Starts false, so the result is true only when the stored value is "1" or the
			// Use_ADaltSecurityIdentities flag is set.
			var r = false;
			var register = "";
			try
			{
				// A null result is folded into an empty string, so a missing value is repaired
				// below just like an invalid one.
				register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\AlwaysShowOptionalSecretField", true);
				if (register == null)
				{
					register = "";
				}
			}
			catch (Exception ex)
			{
				register = "";
			}
			try
			{
				// The non-short-circuit & evaluates both comparisons, and the test is untrimmed,
				// so " 1" or "yes" is overwritten with "0". After this step the value is exactly
				// "0" or "1".
				if (string.Compare(register, "0") != 0 & string.Compare(register, "1") != 0)
				{
					set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\AlwaysShowOptionalSecretField", true, true, Conversions.ToString(0));
					register = "0";
				}
			}
			catch (Exception ex)
			{
				// If writing the default fails, the switch is treated as off.
				register = "0";
			}

			try
			{
				if (string.Compare(register.Trim(), "1") == 0)
				{
					r = true;
				}
				else
				{
					r = false;
				}
			}
			catch (Exception ex)
			{
			}
			try
			{
				// This flag overrides the registry, so a stored "0" still yields true when it is
				// set.
				if (Use_ADaltSecurityIdentities)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public bool Always_ShowOptionalSecretField()
		{
			// Instance counterpart of AlwaysShowOptionalSecretField, with the same steps, except
			// that the override flag read here is Use_AD_altSecurityIdentities.
			var r = false;
			var register = "";
			try
			{
				register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\AlwaysShowOptionalSecretField", true);
				if (register == null)
				{
					register = "";
				}
			}
			catch (Exception ex)
			{
				register = "";
			}
			try
			{
				if (string.Compare(register, "0") != 0 & string.Compare(register, "1") != 0)
				{
					set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\AlwaysShowOptionalSecretField", true, true, Conversions.ToString(0));
					register = "0";
				}
			}
			catch (Exception ex)
			{
				register = "0";
			}

			try
			{
				if (string.Compare(register.Trim(), "1") == 0)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			try
			{
				if (Use_AD_altSecurityIdentities)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static bool HideOptionalSecretField()
		{
			// The HideOptionalSecretField value is read and repaired before the always-show check,
			// so it is normalised even when always-show makes it irrelevant.
			var r = false;
			var register = "";
			try
			{
				register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideOptionalSecretField", true);
				if (register == null)
				{
					register = "";
				}
			}
			catch (Exception ex)
			{
				register = "";
			}
			try
			{
				if (string.Compare(register, "0") != 0 & string.Compare(register, "1") != 0)
				{
					set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideOptionalSecretField", true, true, Conversions.ToString(0));
					register = "0";
				}
			}
			catch (Exception ex)
			{
				register = "0";
			}

			// Always-show wins over every reason to hide the field.
			if (AlwaysShowOptionalSecretField())
			{
				r = false;
			}
			else
			{
				try
				{
					if (string.Compare(register.Trim(), "1") == 0)
					{
						r = true;
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					// The field is also hidden when no secret is required. For example, with the
					// value "0", UseTOTP false and every credential folder empty, r becomes true.
					// One file in the ZenraRen folder keeps the field visible.
					if (!r && !IsOptionalSecretFieldRequired())
					{
						r = true;
					}
				}
				catch (Exception ex)
				{
				}
			} // AlwaysShowOptionalSecretField()
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public bool Hide_OptionalSecretField()
		{
			var r = false;
			var register = "";
			// Unlike the static variant, the always-show check comes first here, so the
			// HideOptionalSecretField value is neither read nor repaired when always-show is on.
			if (Always_ShowOptionalSecretField()) { r = false; }
			else
			{
				try
				{
					register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideOptionalSecretField", true);
					if (register == null)
					{
						register = "";
					}
				}
				catch (Exception ex)
				{
					register = "";
				}
				try
				{
					if (string.Compare(register, "0") != 0 & string.Compare(register, "1") != 0)
					{
						set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideOptionalSecretField", true, true, Conversions.ToString(0));
						register = "0";
					}
				}
				catch (Exception ex)
				{
					register = "0";
				}

				try
				{
					if (string.Compare(register.Trim(), "1") == 0)
					{
						r = true;
					}
				}
				catch (Exception ex)
				{
				}
				try
				{
					if (!r && !Is_OptionalSecretFieldRequired())
					{
						r = true;
					}
				}
				catch (Exception ex)
				{
				}
			} // Always_ShowOptionalSecretField()
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public bool Hide_TOTPField()
		{
			// Same read, repair-to-"0" and compare steps, applied to the HideTOTPField value with
			// no overrides.
			var r = false;
			var register = "";
			try
			{
				register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideTOTPField", true);
				if (register == null)
				{
					register = "";
				}
			}
			catch (Exception ex)
			{
				register = "";
			}
			try
			{
				if (string.Compare(register, "0") != 0 & string.Compare(register, "1") != 0)
				{
					set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\HideTOTPField", true, true, Conversions.ToString(0));
					register = "0";
				}
			}
			catch (Exception ex)
			{
				register = "0";
			}

			try
			{
				if (string.Compare(register.Trim(), "1") == 0)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public bool DoNotAllowMagicWords()
		{
			// Same pattern for DoNotAllowMagicWords: a missing or invalid value becomes "0", so
			// the default result is false.
			var r = false;
			var register = "";
			try
			{
				register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\DoNotAllowMagicWords", true);
				if (register == null)
				{
					register = "";
				}
			}
			catch (Exception ex)
			{
				register = "";
			}
			try
			{
				if (string.Compare(register, "0") != 0 & string.Compare(register, "1") != 0)
				{
					set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\DoNotAllowMagicWords", true, true, Conversions.ToString(0));
					register = "0";
				}
			}
			catch (Exception ex)
			{
				register = "0";
			}

			try
			{
				if (string.Compare(register.Trim(), "1") == 0)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static bool ADAutoSync()
		{
			var r = false;
			var register = "";
			try
			{
				register = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\ADAutoSync", true);
				if (register == null)
				{
					register = "";
				}
			}
			catch (Exception ex)
			{
				register = "";
			}
			try
			{
				// Unlike the other switches, a missing or invalid value is repaired to "1", so an
				// absent value returns true. If the write throws, the value becomes "0" and the
				// result is false.
				if (string.Compare(register, "0") != 0 & string.Compare(register, "1") != 0)
				{
					set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\ADAutoSync", true, true, Conversions.ToString(1));
					register = "1";
				}
			}
			catch (Exception ex)
			{
				register = "0";
			}

			try
			{
				if (string.Compare(register.Trim(), "1") == 0)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			return r;
		}


		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static bool IsOptionalSecretFieldRequired()
		{
			var r = false;
			try
			{
				// Builds a throwaway provider to reach the instance check. If construction or the
				// check throws, the result is false, which lets HideOptionalSecretField hide the
				// field.
				var x = new provider(false);
				r = x.Is_OptionalSecretFieldRequired();
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public bool Is_OptionalSecretFieldRequired()
		{
			var r = false;
			var myFolder = "";
			try
			{
				// A data folder path without a backslash is discarded, which later forces the
				// result to true.
				myFolder = MiteTiaDataFolder;
				if (myFolder == null) { myFolder = ""; }
				if (!myFolder.Contains(@"\")) { myFolder = ""; }
			}
			catch (Exception ex)
			{
			}

			// When UseTOTP is true, the folder checks are skipped entirely.
			try
			{ r = UseTOTP; }
			catch (Exception ex)
			{
			}

			if (r == false)
			{
				if (myFolder.Contains(@"\"))
				{
					try
					{
						// A missing data folder is created if possible, and creation errors are
						// ignored; the folder is checked again right after.
						if (!Directory.Exists(myFolder))
						{
							try
							{
								Directory.CreateDirectory(myFolder);
							}
							catch (Exception ex)
							{
							}
						}
					}
					catch (Exception ex)
					{
					}

					// A trailing backslash is ensured so the subfolder names below can be appended
					// directly.
					if (Directory.Exists(myFolder))
					{
						if (!myFolder.Trim().EndsWith(@"\"))
						{
							myFolder = myFolder.Trim() + @"\";
						}

						// Folders are checked in order until one holds files: ZenraRen, totp,
						// CodeBX509Credentials, OIDCCredentials, then 2FA. The last three names
						// have no trailing backslash, which Directory methods accept.
						var BluetoothProximityFolder = myFolder + @"ZenraRen\";
						try
						{
							r = FolderHasFiles(BluetoothProximityFolder);
						}
						catch (Exception ex)
						{
						}
						if (r == false)
						{
							var TOTPFolder = myFolder + @"totp\";
							try
							{
								r = FolderHasFiles(TOTPFolder);
							}
							catch (Exception ex)
							{
							}
							if (r == false)
							{
								var X509Folder = myFolder + @"CodeBX509Credentials";
								try
								{
									r = FolderHasFiles(X509Folder);
								}
								catch (Exception ex)
								{
								}
								if (r == false)
								{
									var OIDCFolder = myFolder + @"OIDCCredentials";
									try
									{
										r = FolderHasFiles(OIDCFolder);
									}
									catch (Exception ex)
									{
									}
									if (r == false)
									{
										var FIDOFolder = myFolder + @"2FA";
										try
										{
											r = FolderHasFiles(FIDOFolder);
										}
										catch (Exception ex)
										{
										}
									}
								}
							}
						}
					} // Directory.Exists(myFolder)
					else
					{
						// If the data folder still does not exist, a secret is treated as
						// required, which keeps the field visible.
						r = true;
					}
				} // myFolder.Contains("\\")
				else
				{
					// Same outcome when the data folder path was empty or had no backslash.
					r = true;
				}
			} // r == false
			return r;
		}
		public bool FolderHasFiles(string folderPath)
		{
			var r = false;
			try
			{
				// Only files directly inside the folder count, because GetFiles without a search
				// option does not descend into subfolders. A missing folder yields false.
				if (Directory.Exists(folderPath) && Directory.GetFiles(folderPath).Length > 0)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static bool IsFirstLogin()
		{
			var r = false;
			// AutologonTimeout defaults to 60. The method returns true while uptimeSEC() is below
			// this timeout.
			var AutologonTimeout = "60";
			long l = 60;
			try
			{
				AutologonTimeout = get_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\AutologonTimeout", true);
				if (AutologonTimeout == null)
				{
					AutologonTimeout = "";
				}
			}
			catch (Exception ex)
			{
				AutologonTimeout = "";
			}
			try
			{
				// An empty or missing value is replaced by 60 and written back.
				if (string.Compare(AutologonTimeout, "") == 0)
				{
					AutologonTimeout = "60";
					set_RegistryRW_STR(@"HKLM\Software\MiteTia\Config\AutologonTimeout", true, true, Conversions.ToString(60));
				}
			} catch (Exception ex)
			{
				AutologonTimeout = "60";
			}
			try
			{
				// Non-numeric text makes ToLong throw, which falls back to 60. A value below 10 is
				// also raised to 60. For example, "5" gives 60, and "120" with uptimeSEC() at 100
				// gives true.
				l = Conversions.ToLong(AutologonTimeout);
				if (l < 10)
				{
					l = 60;
				}
			}
			catch (Exception ex)
			{
				l = 60;
			}
			try
			{
				if (l < 10)
				{
					l = 60;
				}
				if (uptimeSEC() < l)
				{
					r = true;
				}
			}
			catch (Exception ex)
			{
			}
			return r;
		} // IsFirstLogin

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static string GetUPNFromSID(string SID = "")
		{
			// The result is kept only if it contains "@". Otherwise, or on any error, an empty
			// string is returned. SID is a by-value parameter, so anything the helper writes
			// through ref stays local.
			var u_princ = "";
			try
			{
				u_princ = UserDataProperties.GetUPNFromSID(ref SID);
				if (u_princ == null) { u_princ = ""; }
				if (!u_princ.Contains("@")) { u_princ = ""; }
			}
			catch (Exception e)
			{
				u_princ = "";
			}
			return u_princ;
		}


		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public static void GetRegistryUserPassword(ref string RegistryUser, ref string RegistryPassword)
		{
			// Fills both outputs from up to three sources in order: the MiteTia DefaultUserName
			// and DefaultPassword values, then the Winlogon values with the flag false, then with
			// it true. A later source is tried only while either output is empty.
			try
			{
				RegistryUser = get_RegistryRW_STR(@"HKLM\Software\MiteTia\DefaultUserName", true);
				// Both outputs are cleared together, so a user name without a password counts as
				// incomplete and triggers the next source.
				if (RegistryUser == null) { RegistryPassword = ""; RegistryUser = ""; }
			}
			catch (Exception ex)
			{
				RegistryPassword = ""; RegistryUser = "";
			}
			// The password is read only when a non-blank user name was found.
			if (string.Compare(RegistryUser.Trim(),"") != 0)
			{
				try
				{
					RegistryPassword = get_RegistryRW_STR(@"HKLM\Software\MiteTia\DefaultPassword", true);
					if (RegistryPassword == null) { RegistryPassword = ""; RegistryUser = ""; }
				}
				catch (Exception ex)
				{
					RegistryPassword = ""; RegistryUser = "";
				}
			}
			try
			{
				// Non-short-circuit |, so the fallback runs when either the user name or the
				// password is empty.
				if (string.Compare(RegistryPassword,"") == 0 | string.Compare(RegistryUser,"") == 0)
				{
					try
					{
						// This first Winlogon attempt passes false as the second argument. The
						// same two values are tried again with true if the pair is still
						// incomplete.
						RegistryUser = get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\DefaultUserName", false);
						if (RegistryUser == null) { RegistryPassword = ""; RegistryUser = ""; }
					}
					catch (Exception ex)
					{
						RegistryPassword = ""; RegistryUser = "";
					}
					if (string.Compare(RegistryUser.Trim(), "") != 0)
					{
						try
						{
							RegistryPassword = get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\DefaultPassword", false);
							if (RegistryPassword == null) { RegistryPassword = ""; RegistryUser = ""; }
						}
						catch (Exception ex)
						{
							RegistryPassword = ""; RegistryUser = "";
						}
					}
				} // password, User = ""
			}
			catch (Exception ex)
			{
			}
			try
			{
				// Repeats the incomplete-pair test after the first Winlogon attempt, with the same
				// clearing rules.
				if (string.Compare(RegistryPassword, "") == 0 | string.Compare(RegistryUser, "") == 0)
				{
					try
					{ 
					RegistryUser = get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\DefaultUserName", true);
					if (RegistryUser == null) { RegistryPassword = ""; RegistryUser = ""; }
					}
					catch (Exception ex)
					{
						RegistryPassword = ""; RegistryUser = "";
					}
					if (string.Compare(RegistryUser.Trim(), "") != 0)
					{
						try
						{
							RegistryPassword = get_RegistryRW_STR(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\DefaultPassword", true);
							if (RegistryPassword == null) { RegistryPassword = ""; RegistryUser = ""; }
						}
						catch (Exception ex)
						{
							RegistryPassword = ""; RegistryUser = "";
						}
					}
				} // password, User = ""
			}
			catch (Exception ex)
			{
			}
		} // Sub GetRegistryUserPassword

		/// <summary>
		/// Instance counterpart of GetUPNFromSID, which keeps only results containing "@" and
		/// returns empty otherwise.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public string Get_UPN_From_SID(string SID = "")
		{
			var u_princ = "";
			try
			{
				u_princ = UserDataProperties.GetUPNFromSID(ref SID);
				if (u_princ == null) { u_princ = ""; }
				if (!u_princ.Contains("@")) { u_princ = ""; }
			}
			catch (Exception e)
			{
				u_princ = "";
			}
			return u_princ;
		}


		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public string UsernameString()
		{

			// The default label is used and written back when the stored text is missing or blank.
			// Non-blank stored text is returned untrimmed.
			var r = "Username"; // default!

			try
			{
				var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\Username", true);
				if (data == null) { data = ""; }
				if (string.Compare(data.Trim(),"") == 0)
				{
					set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\Username", true, false, r);
				}
				else { r = data; }
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public string FailedCredentials()
		{
			// Same read-or-seed pattern for the failed-credentials message, under
			// Strings\FailedCredentials.
			var r = "Please make sure that you present your token."; // default!

			try
			{
				var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\FailedCredentials", true);
				if (data == null) { data = ""; }
				if (string.Compare(data.Trim(), "") == 0)
				{
					set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\FailedCredentials", true, false, r);
				}
				else { r = data; }
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]
		public string OptionalSecretOrPassword()
		{
			// Same read-or-seed pattern for the optional secret field's label, under
			// Strings\OptionalSecretOrPassword.
			var r = "Optional Secret or Password"; // default!

			try
			{
				var data = get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\OptionalSecretOrPassword", true);
				if (data == null) { data = ""; }
				if (string.Compare(data.Trim(), "") == 0)
				{
					set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\Strings\OptionalSecretOrPassword", true, false, r);
				}
				else { r = data; }
			}
			catch (Exception ex)
			{
			}
			return r;
		}

		#endregion GPO Checks

	} // provider

} // DortaLia
