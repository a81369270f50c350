/*
 * Reads and updates stored token data for serial numbers and users. LoadTokenFile turns a serial
 * into a file path, decrypts that file with a key built from the serial and deserializes it into a
 * credential map. ListADSerials merges the serial lists that List2adSerialsByUser and
 * List_2faSerialsByUser read through TokenSerialManager into one set of upper-case serials.
 * UpdatePasswordInADSofttoken rewrites the password in a user's stored AD record and then writes
 * to a per-user registry cache key. The methods catch their own exceptions and report failure
 * through an unchanged map or an empty, null or false result.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using stickcredentials;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DortaLia
{
	[StandardModule]
	internal sealed class TokenEdit
	{
		/// <summary>
		/// CredentialList is replaced only when a non-empty map is read. A null or empty serial, a
		/// missing or empty file, a failed decryption, bad JSON or an empty map all leave the
		/// caller's dictionary as it was.
		/// </summary>
		internal static void LoadTokenFile(string SerialNumber, ref Dictionary<string, StickUser> CredentialList, string datafolder = "")
		{
			try
			{
				if (SerialNumber != null && Operators.CompareString(SerialNumber, "", false) != 0)
				{
					// Example: with a data folder of C:\Data and datafolder left empty, serial
					// AB12 resolves to C:\Data\CodeBSerialCredentials\AB12.b64. A datafolder of
					// D:\Keys replaces both the data folder and the subfolder, giving
					// D:\Keys\AB12.b64.
					string text = PlainHelper.MiteTiaDataFolder;
					text = ((text == null) ? "" : text);
					// datafolder counts as a path only if it contains a backslash, so the default
					// empty string is ignored.
					if (datafolder.Contains("\\"))
					{
						text = datafolder;
					}
					// The separator is added only to a non-empty base, so an empty data folder
					// leaves a relative path that starts at the subfolder name.
					if (Operators.CompareString(text, "", false) != 0 && !text.EndsWith("\\"))
					{
						text += "\\";
					}
					if (!datafolder.Contains("\\"))
					{
						text += "CodeBSerialCredentials\\";
					}
					// The file name uses the serial exactly as passed, while the key below uses
					// its upper-cased, trimmed form.
					text = text + SerialNumber + ".b64";
					if (File.Exists(text))
					{
						string text2 = File.ReadAllText(text);
						if (text2 != null && Operators.CompareString(text2, "", false) != 0)
						{
							string key = stickcredentials.paddingstring;
							string json = "";
							// The key is the upper-cased, trimmed serial followed by the shared
							// padding string, so " ab12" and "AB12" yield the same key.
							json = PlainHelper.AES_Decrypt(text2, SerialNumber.ToUpper().Trim() + key, false);
							if (json != null && Operators.CompareString(json, "", false) != 0)
							{
								try
								{
									Dictionary<string, StickUser> dictionary = new Dictionary<string, StickUser>();
									dictionary = JsonConvert.DeserializeObject<Dictionary<string, StickUser>>(json);
									if (dictionary != null && dictionary.Count > 0)
									{
										CredentialList = dictionary;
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

		/// <summary>
		/// Returns each serial once, upper-cased and trimmed, with key and value equal. Example:
		/// sources returning "a1, b2" and "B2" combine to "a1,b2,B2", which gives the keys A1 and
		/// B2.
		/// </summary>
		internal static Dictionary<string, string> ListADSerials(string User)
		{
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			string text = "";
			string text2 = "";
			try
			{
				// If one source throws it counts as empty, so the other source's serials are still
				// returned.
				text = List2adSerialsByUser(User);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				text = "";
				ProjectData.ClearProjectError();
			}
			try
			{
				text2 = List_2faSerialsByUser(User);
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				text2 = "";
				ProjectData.ClearProjectError();
			}
			if (text == null)
			{
				text = "";
			}
			if (text2 == null)
			{
				text2 = "";
			}
			// Spaces are removed so that ", " separators become plain commas, and one pass
			// collapses doubled commas.
			string text3 = (text + "," + text2).Replace(" ", "").Replace(",,", ",");
			if (Operators.CompareString(text3, "", false) != 0)
			{
				string[] array = text3.Split(',');
				if (array != null && array.Count<string>() > 0)
				{
					string[] array2 = array;
					for (int i = 0; i < array2.Length; i++)
					{
						string text4 = array2[i];
						if (text4 != null)
						{
							text4 = text4.ToUpper().Trim();
							if (!dictionary.ContainsKey(text4))
							{
								dictionary.Add(text4, text4);
							}
						}
					}
				}
			}
			return dictionary;
		}

		/// <summary>
		/// Returns the trimmed Serial values of the user's stored ADCredentials record, joined with
		/// ", " and upper-cased. The result is empty when the user is blank, no record exists, the
		/// JSON fails to parse, or the record lacks a Username or AllowedSerials.
		/// </summary>
		internal static string List2adSerialsByUser(string user)
		{
			string text = "";
			try
			{
				user = ((user == null) ? "" : user);
				if (Operators.CompareString(user.Trim(), "", false) != 0)
				{
					user = user.Trim();
					string text2 = "";
					text2 = TokenSerialManager.ReadDataForUser(user);
					if (text2 == null)
					{
						text2 = "";
					}
					if (Operators.CompareString(text2, "", false) != 0)
					{
						try
						{
							ADCredentials aDCredentials = JsonConvert.DeserializeObject<ADCredentials>(text2);
							if (aDCredentials.Username != null && Operators.CompareString(aDCredentials.Username, "", false) != 0 && aDCredentials.AllowedSerials != null && aDCredentials.AllowedSerials.Count<CardSerialAndPIN>() > 0)
							{
								CardSerialAndPIN[] allowedSerials = aDCredentials.AllowedSerials;
								for (int i = 0; i < allowedSerials.Length; i++)
								{
									CardSerialAndPIN cardSerialAndPIN = allowedSerials[i];
									if (cardSerialAndPIN.Serial != null && Operators.CompareString(cardSerialAndPIN.Serial, "", false) != 0)
									{
										// The first serial starts the list and later ones follow
										// ", ", so " a1 " and "b2" give "a1, b2", which is
										// returned as "A1, B2".
										if (Operators.CompareString(text, "", false) == 0)
										{
											text = cardSerialAndPIN.Serial.Trim();
										}
										else
										{
											text = text + ", " + cardSerialAndPIN.Serial.Trim();
										}
									}
								}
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
			}
			catch (Exception ex3)
			{
				ProjectData.SetProjectError(ex3);
				Exception ex4 = ex3;
				ProjectData.ClearProjectError();
			}
			return text.ToUpper().Trim();
		}

		/// <summary>
		/// For each comma-separated entry, keeps only the trimmed part before the first underscore,
		/// so "ab12_main, cd34" becomes "ab12, cd34". Case is left as stored. A blank user gives an
		/// empty string, and a null read is returned as null.
		/// </summary>
		internal static string List_2faSerialsByUser(string user)
		{
			string text = "";
			try
			{
				user = ((user == null) ? "" : user);
				if (Operators.CompareString(user.Trim(), "", false) != 0)
				{
					string text2 = TokenSerialManager.ReadSerialForUser(user);
					if (text2 != null && Operators.CompareString(text2.Trim(), "", false) != 0)
					{
						string[] array = text2.Split(',');
						// Split always yields at least one element, so this do-while, which runs
						// its body before testing, never indexes an empty array.
						int num = checked(array.Count<string>() - 1);
						int num2 = 0;
						do
						{
							if (array[num2].Contains("_"))
							{
								array[num2] = array[num2].Split('_')[0].Trim();
							}
							else
							{
								array[num2] = array[num2].Trim();
							}
							num2 = checked(num2 + 1);
						}
						while (num2 <= num);
						text2 = Strings.Join(array, ", ");
					}
					text = text2;
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			return text;
		}

		/// <summary>
		/// Returns true when the supplied password already matches the stored one or the changed
		/// record is stored. It returns false for a blank password, a missing or unreadable record,
		/// or a failed store. The registry write at the end runs whenever the user name is
		/// non-empty.
		/// </summary>
		internal static bool UpdatePasswordInADSofttoken(string User, string password)
		{
			bool result = false;
			bool flag = false;
			string text = "";
			password = ((password == null) ? "" : password);
			User = ((User == null) ? "" : User);
			User = User.Trim();
			try
			{
				// Example: "CORP\alice" gives the domain CORP and the user alice. Without a
				// backslash the domain stays empty until the stored record supplies one.
				if (User.Contains("\\"))
				{
					text = User.Split('\\')[0].Trim();
					User = User.Split('\\')[1].Trim();
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			if (Operators.CompareString(password.Trim(), "", false) != 0)
			{
				try
				{
					string text2 = "";
					text2 = TokenSerialManager.ReadDataForUser(User);
					text2 = ((text2 == null) ? "" : text2);
					ADCredentials aDCredentials;
					if (Operators.CompareString(text2, "", false) != 0)
					{
						try
						{
							aDCredentials = JsonConvert.DeserializeObject<ADCredentials>(text2);
							// A record with a null or empty Username is treated like no record, so
							// nothing is written back.
							if (aDCredentials.Username == null)
							{
								aDCredentials = default(ADCredentials);
							}
							else if (Operators.CompareString(aDCredentials.Username, "", false) == 0)
							{
								aDCredentials = default(ADCredentials);
							}
							else
							{
								// Both passwords are trimmed before comparing. A stored record
								// with a null Password throws here, and the catch below treats it
								// as no record.
								if (Operators.CompareString(password.Trim(), "", false) != 0 & Operators.CompareString(password.Trim(), aDCredentials.Password.Trim(), false) != 0)
								{
									aDCredentials.Password = password.Trim();
									flag = true;
								}
								if (!flag && Operators.CompareString(password.Trim(), aDCredentials.Password.Trim(), false) == 0)
								{
									result = true;
								}
								try
								{
									// A domain given in the user name wins over the record's
									// Domainname.
									text = ((text == null) ? "" : text);
									if (Operators.CompareString(text.Trim(), "", false) == 0)
									{
										text = aDCredentials.Domainname;
									}
									text = ((text == null) ? "" : text);
								}
								catch (Exception ex3)
								{
									ProjectData.SetProjectError(ex3);
									Exception ex4 = ex3;
									ProjectData.ClearProjectError();
								}
							}
						}
						catch (Exception ex5)
						{
							ProjectData.SetProjectError(ex5);
							Exception ex6 = ex5;
							aDCredentials = default(ADCredentials);
							ProjectData.ClearProjectError();
						}
					}
					else
					{
						aDCredentials = default(ADCredentials);
					}
					// Only a changed password is serialized back. StoreDataForUser gets the
					// trimmed user twice, plus the trimmed domain and password, and its return
					// value decides the result.
					if (flag)
					{
						if (Operators.CompareString(text.Trim(), "", false) == 0)
						{
							text = aDCredentials.Domainname;
						}
						if (Operators.CompareString(password.Trim(), "", false) == 0)
						{
							password = aDCredentials.Password;
						}
						string text3 = "";
						text3 = JsonConvert.SerializeObject(aDCredentials);
						if (text3 != null && Operators.CompareString(text3.Trim(), "", false) != 0 && TokenSerialManager.StoreDataForUser(User.Trim(), text3, User.Trim(), text.Trim(), password.Trim()))
						{
							result = true;
						}
					}
				}
				catch (Exception ex7)
				{
					ProjectData.SetProjectError(ex7);
					Exception ex8 = ex7;
					ProjectData.ClearProjectError();
				}
			}
			try
			{
				// Writes an empty string to this user's ADCache registry entry, whether or not the
				// record was updated.
				if (Operators.CompareString(User, "", false) != 0)
				{
					PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Cache\\ADCache\\" + User, true, false, "");
				}
			}
			catch (Exception ex9)
			{
				ProjectData.SetProjectError(ex9);
				Exception ex10 = ex9;
				ProjectData.ClearProjectError();
			}
			return result;
		}
	}
}
