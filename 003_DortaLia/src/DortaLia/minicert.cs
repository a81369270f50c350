/*
 * Finds, creates and caches machine certificates, and filters certificate stores.
 * HasEncCertificate and GetEncCertificate search the local machine's personal store for a
 * certificate that has a private key and whose whole subject is CN= plus the given name, ignoring
 * case. GetEncCertificate can also fall back to CreateSelfSignCertificate and to a base64 copy
 * kept in the registry. EnumerateCertStore opens an existing store and narrows its certificates by
 * validity time, by key usage through FilterByUsage, and by hardware-backed keys through
 * UseHardWareTokenOnly, which calls DisableDialog on each candidate. Errors are caught inside each
 * method and show up as null, false or a less filtered collection.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.ExceptionServices;
using NorriZo;

namespace DortaLia
{
	internal partial class minicert
	{
		public minicert()
		{
		}

		/// <summary>
		/// The whole subject must equal "cn=" plus the trimmed name, both lower-cased. So "Host01"
		/// matches "CN=HOST01" but not "CN=Host01, O=Org". A null or empty name returns false
		/// without opening the store.
		/// </summary>
		public static bool HasEncCertificate(string SubjectName)
		{
			bool result = false;
			X509Certificate2 x509Certificate = null;
			SubjectName = ((SubjectName == null) ? "" : SubjectName);
			if (Operators.CompareString(SubjectName, "", false) != 0)
			{
				try
				{
					// All four filters are off, so every certificate in the store is examined.
					X509Certificate2Collection x509Certificate2Collection = minicert.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
					if (x509Certificate2Collection != null && x509Certificate2Collection.Count > 0)
					{
						X509Certificate2Enumerator enumerator = x509Certificate2Collection.GetEnumerator();
						while (enumerator.MoveNext())
						{
							X509Certificate2 current = enumerator.Current;
							if (current.HasPrivateKey && Operators.CompareString(current.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0)
							{
								x509Certificate = current;
								result = true;
								break;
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
				try
				{
					// The same search runs a second time only when the first one found nothing or
					// threw.
					if (x509Certificate == null)
					{
						X509Certificate2Collection x509Certificate2Collection2 = minicert.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
						if (x509Certificate2Collection2 != null && x509Certificate2Collection2.Count > 0)
						{
							X509Certificate2Enumerator enumerator2 = x509Certificate2Collection2.GetEnumerator();
							while (enumerator2.MoveNext())
							{
								X509Certificate2 current2 = enumerator2.Current;
								if (current2.HasPrivateKey && Operators.CompareString(current2.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0)
								{
									x509Certificate = current2;
									result = true;
									break;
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
			return result;
		}

		/// <summary>
		/// Returns the first matching certificate that has a private key. If none exists, it asks
		/// CreateSelfSignCertificate for one and searches again. When registry writes are allowed,
		/// a found certificate is saved there, and a still-missing one is loaded from an earlier
		/// saved copy.
		/// </summary>
		public static X509Certificate2 GetEncCertificate(string SubjectName, [Optional, DefaultParameterValue(null)] ref byte[] PFXArray, bool DoNotWriteToRegistry = false)
		{
			X509Certificate2 result = null;
			SubjectName = ((SubjectName == null) ? "" : SubjectName);
			if (Operators.CompareString(SubjectName, "", false) != 0)
			{
				try
				{
					X509Certificate2Collection x509Certificate2Collection = minicert.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
					if (x509Certificate2Collection != null && x509Certificate2Collection.Count > 0)
					{
						X509Certificate2Enumerator enumerator = x509Certificate2Collection.GetEnumerator();
						while (enumerator.MoveNext())
						{
							X509Certificate2 current = enumerator.Current;
							if (current.HasPrivateKey && Operators.CompareString(current.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0)
							{
								result = current;
								break;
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
				try
				{
					if (result == null)
					{
						// The new certificate is valid from one day before now until fifty years
						// on. PFXArray is passed by reference, so whatever the creation call puts
						// there reaches the caller.
						minicert.CreateSelfSignCertificate(SubjectName, DateAndTime.Now.AddDays(-1.0), DateAndTime.Now.AddYears(50), true, true, ref PFXArray);
					}
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					Exception ex4 = ex3;
					ProjectData.ClearProjectError();
				}
				try
				{
					if (result == null)
					{
						// The created certificate is picked up only if it is in LocalMachine\My,
						// has a private key and has the exact subject; otherwise result stays
						// null.
						X509Certificate2Collection x509Certificate2Collection2 = minicert.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
						if (x509Certificate2Collection2 != null && x509Certificate2Collection2.Count > 0)
						{
							X509Certificate2Enumerator enumerator2 = x509Certificate2Collection2.GetEnumerator();
							while (enumerator2.MoveNext())
							{
								X509Certificate2 current2 = enumerator2.Current;
								if (current2.HasPrivateKey && Operators.CompareString(current2.Subject.ToLower().Trim(), ("CN=" + SubjectName.ToLower().Trim()).ToLower(), false) == 0)
								{
									result = current2;
									break;
								}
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
			try
			{
				// Exporting as X509ContentType.Cert keeps only the public certificate. The same
				// base64 value is stored under the lower-cased subject name, thumbprint and serial
				// number, so any of the three can find it later.
				if (!DoNotWriteToRegistry && result != null && result.Thumbprint != null && Operators.CompareString(result.Thumbprint, "", false) != 0)
				{
					string text = Convert.ToBase64String(result.Export(X509ContentType.Cert));
					if (text != null && Operators.CompareString(text, "", false) != 0)
					{
						PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + SubjectName.ToLower().Trim(), true, false, text);
						PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + result.Thumbprint.ToLower().Trim(), true, false, text);
						PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + result.SerialNumber.ToLower().Trim(), true, false, text);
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
				// This fallback runs only when no certificate was found or created. A value saved
				// by the branch above holds only the public certificate, so the result can lack a
				// private key. Values of ten bytes or fewer are ignored.
				if (!DoNotWriteToRegistry && result == null)
				{
					string text2 = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + SubjectName.ToLower().Trim(), true, false);
					if (text2 != null && Operators.CompareString(text2, "", false) != 0)
					{
						byte[] rawData = Convert.FromBase64String(text2);
						if (rawData != null && rawData.Count<byte>() > 10)
						{
							X509Certificate2 x509Certificate = new X509Certificate2();
							x509Certificate.Import(rawData);
							if (x509Certificate != null && x509Certificate.Thumbprint != null && Operators.CompareString(x509Certificate.Thumbprint, "", false) != 0)
							{
								result = x509Certificate;
							}
						}
					}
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

		/// <summary>
		/// Returns null when the store cannot be created or opened. Otherwise it returns the
		/// store's certificates, narrowed in order by time validity, encryption usage, signature
		/// usage and hardware backing. If a step throws, the collection as it stood at that point
		/// is returned.
		/// </summary>
		[HandleProcessCorruptedStateExceptions, SecurityCritical]
		public static X509Certificate2Collection EnumerateCertStore(StoreLocation CertStoreLocation = StoreLocation.CurrentUser, StoreName CertStoreName = StoreName.My, bool TimeValidOnly = false, bool EncryptionEnabledOnly = false, bool SignatureEnabledOnly = false, bool HardwareOnly = false)
		{
			X509Store x509Store = null;
			bool flag = false;
			X509Certificate2Collection x509Certificate2Collection = null;
			try
			{
				x509Store = new X509Store(CertStoreName, CertStoreLocation);
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
			if (x509Store != null)
			{
				try
				{
					// OpenExistingOnly makes the open fail rather than create a missing store. The
					// flag then skips all filtering, and null is returned.
					x509Store.Open(OpenFlags.OpenExistingOnly);
				}
				catch (Exception ex3)
				{
					ProjectData.SetProjectError(ex3);
					Exception ex4 = ex3;
					flag = true;
					ProjectData.ClearProjectError();
				}
				if (!flag)
				{
					try
					{
						x509Certificate2Collection = x509Store.Certificates;
						if (TimeValidOnly)
						{
							// TimeValidOnly is true here, so Find keeps only certificates valid at
							// the current local time.
							x509Certificate2Collection = x509Certificate2Collection.Find(X509FindType.FindByTimeValid, DateTime.Now, TimeValidOnly);
						}
						// FilterByUsage returns its input when no certificate qualifies, so a
						// usage filter that matches nothing leaves the collection unchanged rather
						// than empty. With both flags set, the signature pass runs on the
						// encryption result.
						if (EncryptionEnabledOnly | SignatureEnabledOnly)
						{
							if (EncryptionEnabledOnly)
							{
								X509Certificate2Collection x509Certificate2Collection2 = null;
								x509Certificate2Collection2 = minicert.FilterByUsage(x509Certificate2Collection, EncryptionEnabledOnly, false);
								if (x509Certificate2Collection2 != null)
								{
									x509Certificate2Collection = x509Certificate2Collection2;
								}
							}
							if (SignatureEnabledOnly)
							{
								X509Certificate2Collection x509Certificate2Collection3 = null;
								x509Certificate2Collection3 = minicert.FilterByUsage(x509Certificate2Collection, false, SignatureEnabledOnly);
								if (x509Certificate2Collection3 != null)
								{
									x509Certificate2Collection = x509Certificate2Collection3;
								}
							}
						}
						if (HardwareOnly)
						{
							try
							{
								X509Certificate2Collection x509Certificate2Collection4 = null;
								// With zero or one certificate the hardware filter is skipped.
								// With more, UseHardWareTokenOnly returns its own collection,
								// which can be empty.
								if (x509Certificate2Collection.Count > 1)
								{
									x509Certificate2Collection4 = minicert.UseHardWareTokenOnly(x509Certificate2Collection);
									if (x509Certificate2Collection4 != null)
									{
										x509Certificate2Collection = x509Certificate2Collection4;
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
					}
					catch (Exception ex7)
					{
						ProjectData.SetProjectError(ex7);
						Exception ex8 = ex7;
						flag = true;
						ProjectData.ClearProjectError();
					}
				}
			}
			return x509Certificate2Collection;
		}

		/// <summary>
		/// Keeps certificates whose private key is an RSA CSP key with a readable unique container
		/// name. The key must either sit on a hardware device, as
		/// CspKeyContainerInfo.HardwareDevice reports, or the certificate must carry either of two
		/// property ids checked through NativeCrypto. Returns an empty collection when nothing
		/// qualifies.
		/// </summary>
		[HandleProcessCorruptedStateExceptions, SecurityCritical]
		private static X509Certificate2Collection UseHardWareTokenOnly(X509Certificate2Collection CertCol)
		{
			X509Certificate2Collection x509Certificate2Collection = null;
			string text = "";
			try
			{
				X509Certificate2Collection x509Certificate2Collection2 = new X509Certificate2Collection();
				x509Certificate2Collection = x509Certificate2Collection2;
				X509Certificate2Collection x509Certificate2Collection3 = CertCol;
				if (x509Certificate2Collection3 != null && x509Certificate2Collection3.Count > 0)
				{
					X509Certificate2Enumerator enumerator = x509Certificate2Collection3.GetEnumerator();
					while (enumerator.MoveNext())
					{
						X509Certificate2 current = enumerator.Current;
						text = "";
						if (current.HasPrivateKey)
						{
							minicert.DisableDialog(ref current);
							new CspParameters();
							RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider();
							try
							{
								if (current.PrivateKey != null)
								{
									// For a key that is not an RSACryptoServiceProvider the cast
									// throws, and the catch below leaves that certificate out.
									rSACryptoServiceProvider = (RSACryptoServiceProvider)current.PrivateKey;
									new CspParameters(rSACryptoServiceProvider.CspKeyContainerInfo.ProviderType, rSACryptoServiceProvider.CspKeyContainerInfo.ProviderName);
									try
									{
										text = rSACryptoServiceProvider.CspKeyContainerInfo.UniqueKeyContainerName;
										text = ((text == null) ? "" : text);
									}
									catch (Exception ex)
									{
										ProjectData.SetProjectError(ex);
										Exception ex2 = ex;
										ProjectData.ClearProjectError();
									}
									// A key without a unique container name is never kept, even on
									// hardware.
									if (Operators.CompareString(text, "", false) != 0)
									{
										if (rSACryptoServiceProvider.CspKeyContainerInfo.HardwareDevice)
										{
											x509Certificate2Collection2.Add(current);
											x509Certificate2Collection = x509Certificate2Collection2;
										}
										else
										{
											bool flag = NativeCrypto.CertificateHasProperty(current, 91);
											bool flag2 = NativeCrypto.CertificateHasProperty(current, 90);
											if (flag | flag2)
											{
												x509Certificate2Collection2.Add(current);
												x509Certificate2Collection = x509Certificate2Collection2;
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
					}
				}
			}
			catch (Exception ex5)
			{
				ProjectData.SetProjectError(ex5);
				Exception ex6 = ex5;
				ProjectData.ClearProjectError();
			}
			return x509Certificate2Collection;
		}

		/// <summary>
		/// Reads the provider type and name from the certificate's RSA key and builds a new
		/// RSACryptoServiceProvider over them with CspProviderFlags.NoPrompt. Null or key-less
		/// certificates are skipped, and a non-RSA key makes the cast throw, which is caught.
		/// </summary>
		[HandleProcessCorruptedStateExceptions, SecurityCritical]
		public static void DisableDialog(ref X509Certificate2 cert)
		{
			try
			{
				if (cert != null && cert.HasPrivateKey)
				{
					CspParameters cspParameters = new CspParameters();
					RSACryptoServiceProvider rSACryptoServiceProvider = new RSACryptoServiceProvider();
					rSACryptoServiceProvider = (RSACryptoServiceProvider)cert.PrivateKey;
					cspParameters = new CspParameters(rSACryptoServiceProvider.CspKeyContainerInfo.ProviderType, rSACryptoServiceProvider.CspKeyContainerInfo.ProviderName);
					cspParameters.Flags = CspProviderFlags.NoPrompt;
					rSACryptoServiceProvider = new RSACryptoServiceProvider(cspParameters);
				}
			}
			catch (Exception ex)
			{
				ProjectData.SetProjectError(ex);
				Exception ex2 = ex;
				ProjectData.ClearProjectError();
			}
		}

		/// <summary>
		/// Returns a new collection of the certificates that pass the requested check, or CertCol
		/// itself when neither flag is set, the input is empty or nothing passes. Only one check
		/// runs per call, because EncryptionEnabledOnly takes precedence over SignatureEnabledOnly.
		/// Example: of three certificates where one allows encryption, the call returns that one;
		/// if none allows it, all three come back.
		/// </summary>
		[HandleProcessCorruptedStateExceptions, SecurityCritical]
		private static X509Certificate2Collection FilterByUsage(X509Certificate2Collection CertCol, bool EncryptionEnabledOnly = false, bool SignatureEnabledOnly = false)
		{
			X509Certificate2Collection result = CertCol;
			try
			{
				if (EncryptionEnabledOnly | SignatureEnabledOnly)
				{
					X509Certificate2Collection x509Certificate2Collection = new X509Certificate2Collection();
					X509Certificate2Collection x509Certificate2Collection2 = CertCol;
					if (x509Certificate2Collection2 != null && x509Certificate2Collection2.Count > 0)
					{
						X509Certificate2Enumerator enumerator = x509Certificate2Collection2.GetEnumerator();
						while (enumerator.MoveNext())
						{
							X509Certificate2 certificate = enumerator.Current;
							if (EncryptionEnabledOnly)
							{
								if (minicert.CertisEncryptionEnabled(certificate))
								{
									x509Certificate2Collection.Add(certificate);
									// result switches to the new collection only on the first
									// match, which is why a call with no match returns the input.
									result = x509Certificate2Collection;
								}
							}
							else if (SignatureEnabledOnly && minicert.CertisSignatureEnabled(certificate))
							{
								x509Certificate2Collection.Add(certificate);
								result = x509Certificate2Collection;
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
			return result;
		}
	}
}
