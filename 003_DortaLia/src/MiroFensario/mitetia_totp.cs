/*
 * Stores and checks time-based one-time-password tokens for local accounts. Per-user token files
 * are located under a configured data folder and decrypted with an RSA-wrapped AES key plus
 * optional AES layers, and submitted codes are verified with OtpNet. AuthenticatedUser is the
 * central path and tries three sources in order: the user's own .token file or a supplied JSON
 * blob, then a 2FA file that can be bound to a card serial, then every .token file in the folder.
 * The decrypted dictionary of the first source that passes is returned, and GetUserDomainPass
 * turns it into user, domain and password outputs. The certificate helpers find a private-key
 * certificate in the LocalMachine store by serial, hash or subject, create a self-signed one when
 * the subject is missing, and copy the public certificate into the registry as a lookup fallback.
 * Nearly every method catches its own exceptions and returns an empty string, empty dictionary,
 * null or false, so callers must test results rather than catch.
 */
using Newtonsoft.Json;
using OtpNet;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using static MiroFensario.qr;
using System.Drawing;
using Microsoft.VisualBasic;
using DortaLia;
using NorriZo;

namespace MiroFensario
{
    /// <summary>
    /// Has no fields, and every member except the empty constructor is static, so no state is
    /// shared in memory between calls. Shared state lives on disk in the data folder's subfolders,
    /// in the LocalMachine personal certificate store and in registry values under HKLM.
    /// </summary>
    class MiteTia_totp
    {
        /// <summary>
        /// Initialises nothing; callers use the static members directly.
        /// </summary>
        public MiteTia_totp()
        { }
        /// <summary>
        /// Returns the totp subfolder of the configured data folder with a trailing backslash,
        /// creating the root and the subfolder on first use. The result is an empty string when the
        /// data folder is null, blank or has no backslash, or when creating a directory throws.
        /// Example: a data folder of C:\Data yields C:\Data\totp\, and both folders now exist.
        /// </summary>
        public static string GetOTPFOlder()
        {
            // Stays empty and is replaced only after the whole folder chain exists, so any early
            // exit or swallowed exception yields the empty string.
            string ret = "";
            try
            {
                // This configured folder is the single root for the totp, ZenraRen and 2FA
                // subfolders, and for the folder checks inside the certificate helpers.
                string ad = PlainHelper.MiteTiaDataFolder;
                if(ad != null)
                {
                    if(ad.Trim() != "")
                    {
                        // A root with no backslash at all, such as a bare name, is rejected and
                        // nothing is created; the caller then receives an empty string.
                        if (ad.Contains(@"\"))
                        {
                            // Creating the root here lets a fresh machine get the whole folder
                            // tree without a separate setup step.
                            if(! Directory.Exists(ad))
                            {
                                Directory.CreateDirectory(ad);
                            }
                            // Adding the separator first makes C:\Data and C:\Data\ both produce
                            // C:\Data\totp\ rather than C:\Datatotp\.
                            if (! ad.EndsWith(@"\"))
                            {
                                ad = ad + @"\";
                            }
                            // The subfolder literal already ends with a backslash, so the result
                            // can be joined directly with a file name.
                            ad = ad + @"totp\";
                            if (! Directory.Exists(ad))
                            {
                                Directory.CreateDirectory(ad);
                            }
                            if (!ad.EndsWith(@"\"))
                            {
                                ad = ad + @"\";
                            }
                            ret = ad;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            // Callers such as GetUserFile and AuthenticatedUser check the result for a backslash
            // instead of catching, so the empty string is the failure signal.
            return ret;
        }

        /// <summary>
        /// Follows the same steps as GetOTPFOlder for the ZenraRen subfolder. It returns that
        /// folder's path with a trailing backslash, creating the root and the subfolder when
        /// missing. It returns an empty string when the data folder is unset, contains no
        /// backslash, or directory creation throws.
        /// </summary>
        public static string GetBluetoothOlder()
        {
            string ret = "";
            try
            {
                string ad = PlainHelper.MiteTiaDataFolder;
                if (ad != null)
                {
                    if (ad.Trim() != "")
                    {
                        // The same backslash requirement as the totp helper applies, so an
                        // unconfigured or bare-name root never produces a relative folder.
                        if (ad.Contains(@"\"))
                        {
                            if (!Directory.Exists(ad))
                            {
                                Directory.CreateDirectory(ad);
                            }
                            if (!ad.EndsWith(@"\"))
                            {
                                ad = ad + @"\";
                            }
                            // The subfolder name is fixed, and the trailing backslash in the
                            // literal lets callers append a file name directly.
                            ad = ad + @"ZenraRen\";
                            if (!Directory.Exists(ad))
                            {
                                Directory.CreateDirectory(ad);
                            }
                            if (!ad.EndsWith(@"\"))
                            {
                                ad = ad + @"\";
                            }
                            ret = ad;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            // Empty on any failure, like the other folder helpers.
            return ret;
        }

        /// <summary>
        /// Returns the 2FA subfolder of the data folder with a trailing backslash, creating it when
        /// missing, or an empty string on any failure. Get2FAUserFile builds card-specific and
        /// generic token file names inside this folder.
        /// </summary>
        public static string Get2FAFolder()
        {
            string ret = "";
            try
            {
                string ad = PlainHelper.MiteTiaDataFolder;
                if (ad != null)
                {
                    if (ad.Trim() != "")
                    {
                        // Same guard as the other folder helpers: without a backslash in the root,
                        // nothing is created and the result stays empty.
                        if (ad.Contains(@"\"))
                        {
                            if (!Directory.Exists(ad))
                            {
                                Directory.CreateDirectory(ad);
                            }
                            if (!ad.EndsWith(@"\"))
                            {
                                ad = ad + @"\";
                            }
                            // Files here may be named after a card serial as well as with the
                            // .token extension; Get2FAUserFile decides which one is used.
                            ad = ad + @"2FA\";
                            if (!Directory.Exists(ad))
                            {
                                Directory.CreateDirectory(ad);
                            }
                            if (!ad.EndsWith(@"\"))
                            {
                                ad = ad + @"\";
                            }
                            ret = ad;
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return ret;
        }
        public static string GetUserFile(string useUser, string AlternativeDirectory="")
        {
            string ret = "";
            // Null and whitespace-only names both collapse to empty, which makes the method return
            // an empty path further down; a name with surrounding spaces but other text is kept
            // unchanged.
            if (useUser == null)
                useUser = "";
            if (useUser.Trim() == "")
                useUser = "";
            try
            {
                if (AlternativeDirectory == null)
                    AlternativeDirectory = "";
                // A trailing backslash is added only when the alternative path already contains
                // one, so D:\Tokens becomes D:\Tokens\ while a bare folder name is left as it is.
                if (AlternativeDirectory != "")
                {
                    if(AlternativeDirectory.Contains(@"\"))
                    {
                        if (! AlternativeDirectory.EndsWith(@"\"))
                        {
                            AlternativeDirectory += @"\";
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                // Without a user name no path is built, and the method returns the empty string
                // set above.
                if(useUser != "")
                {
                    // The default is the totp folder, which is itself empty when the data folder
                    // is not configured.
                    string dir = GetOTPFOlder();
                    if (AlternativeDirectory != null)
                    {
                        if (AlternativeDirectory != "")
                        {
                            // An alternative directory that does not exist is ignored without any
                            // error, and the totp folder is used instead.
                            if (Directory.Exists(AlternativeDirectory))
                            {
                                dir = AlternativeDirectory;
                            }
                        }
                    }
                    // When both sources fail, dir is empty, this test fails and the method returns
                    // an empty string instead of a bare file name.
                    if (dir.Contains(@"\"))
                    {
                        if (! dir.EndsWith(@"\"))
                        {
                            dir += @"\";
                        }
                        string filename = useUser;
                        if (filename.Contains(@"\"))
                        {
                            filename = filename.Replace(@"\", @"@");
                        }
                        ret = dir + filename.ToLower() + ".token";
                    }
                }
            }
            catch (Exception ex)
            { }
            return ret;
        }
        public static string Get2FAUserFile(string useUser, string usedCardSerial="", bool CheckIfFileExist=true)
        {
            string ret = "";
            if (useUser == null)
                useUser = "";
            // Whitespace-only names become empty, so no path is built for them.
            if (useUser.Trim() == "")
                useUser = "";
            try
            {
                if (useUser != "")
                {
                    string dir = Get2FAFolder();
                    // Only a folder path containing a backslash is accepted, so an unconfigured
                    // data folder gives an empty result.
                    if (dir.Contains(@"\"))
                    {
                        if (!dir.EndsWith(@"\"))
                        {
                            dir += @"\";
                        }
                        // Uses the same backslash-to-@ mapping as GetUserFile but does not
                        // lowercase, so the file name keeps the case of the name passed in.
                        string filename = useUser;
                        if (filename.Contains(@"\"))
                        {
                            filename = filename.Replace(@"\", @"@");
                        }
                        try
                        {
                            if (usedCardSerial == null)
                            {
                                usedCardSerial = "";
                            }
                            // Trimming and upper-casing make " ab12 " and "AB12" name the same
                            // card file.
                            usedCardSerial = usedCardSerial.ToUpper().Trim();
                        }
                        catch (Exception ex)
                        {

                        }
                        if (usedCardSerial != "")
                        {
                            // The card serial becomes the file extension, so each card bound to a
                            // user has its own encrypted file next to the generic token.
                            ret = dir + filename + @"." + usedCardSerial;
                            try
                            {
                                // With the existence check on, a missing card file falls back to
                                // the generic token, so users without a card-specific file still
                                // resolve. With the check off, the card path is returned whether
                                // or not it exists.
                                if (CheckIfFileExist)
                                {
                                    if (!System.IO.File.Exists(ret))
                                    {
                                        ret = dir + filename + ".token";
                                    }
                                }
                            }
                            catch (Exception ex)
                            { }
                        }
                        else
                        {
                            // With no serial, the generic token file is the only candidate.
                            ret = dir + filename + ".token";
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
            // Empty only when the user name is blank or the 2FA folder could not be resolved;
            // otherwise a path is returned even if that file does not exist.
            return ret;
        }
        /// <summary>
        /// Creates a new TOTP secret: 20 random bytes from OtpNet's KeyGeneration, returned as
        /// Base32 text. 20 bytes are 160 bits, and at 5 bits per Base32 character that is exactly
        /// 32 characters with no padding. This is the Base32 form that GenerateURI, QRBitmap,
        /// B32Decode and VerifyTOTP take. An exception yields an empty string.
        /// </summary>
        public static string GenerateKeyB32()
        {
            string ret = "";
            try
            {
                var key = KeyGeneration.GenerateRandomKey(20);
                ret = Base32Encoding.ToString(key);
            }
            catch (Exception ex)
            {

            }
            return ret;
        }
        /// <summary>
        /// Returns a private-key certificate whose subject is exactly CN=&lt;SubjectName&gt;, found
        /// in the LocalMachine personal store. When none exists, it creates a self-signed one and
        /// searches the store again. It then makes sure the totp folder exists. Unless
        /// DoNotWriteToRegistry is set, it stores the public certificate as Base64 under the
        /// subject, thumbprint and serial, or reads it back from the registry by subject when the
        /// store gave nothing. The result is null when no source supplies a certificate.
        /// </summary>
        public static X509Certificate2 GetEncCertificate(string SubjectName, ref byte[] PFXArray, bool DoNotWriteToRegistry=false)
        {
            X509Certificate2 X509certs = null;
            // A null subject is treated like an empty one, which skips the store search and
            // certificate creation entirely.
            if(SubjectName == null)
                SubjectName = "";
            if(SubjectName != "")
            {
                try
                {
                    certificates cs = new certificates();
                    // Only the LocalMachine personal (My) store is searched, so a certificate held
                    // only in a current-user store is never found here.
                    X509Certificate2Collection col = cs.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
                    if(col != null)
                    {
                        if(col.Count>0)
                        {
                            foreach (X509Certificate2 certi in col)
                            {
                                // Certificates without a private key are skipped, because callers
                                // use the found certificate's PrivateKey to decrypt the
                                // RSA-wrapped AES key.
                                if(certi.HasPrivateKey)
                                {
                                    // The subject must equal CN=<name>, ignoring case and outer
                                    // spaces. A subject with further fields, such as CN=Name,
                                    // O=Org, does not match. The first match in enumeration order
                                    // wins.
                                    if(certi.Subject.ToLower().Trim() == "cn=" + SubjectName.ToLower().Trim())
                                    {
                                        X509certs = certi;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                { }
                try
                {
                    if(X509certs == null)
                    {
                        // Runs only when no matching certificate was found. Validity starts one
                        // day back, so the certificate is already valid on a clock that lags
                        // slightly, and ends fifty years ahead. PFXArray is passed by reference,
                        // so anything the creator assigns to it reaches this method's caller.
                        certificates.CreateSelfSignCertificate(SubjectName, Microsoft.VisualBasic.DateAndTime.Now.AddDays(-1), Microsoft.VisualBasic.DateAndTime.Now.AddYears(50),true,true,ref PFXArray);
                    }
                }
                catch (Exception ex)
                { }
                try
                {
                    // The creator's return value is not used here, so the store is searched again
                    // with the same rules. X509certs stays null if the new certificate is still
                    // not found there.
                    if (X509certs == null)
                    {
                        certificates cs = new certificates();
                        X509Certificate2Collection col = cs.EnumerateCertStore(StoreLocation.LocalMachine, StoreName.My, false, false, false, false);
                        if (col != null)
                        {
                            if (col.Count > 0)
                            {
                                foreach (X509Certificate2 certi in col)
                                {
                                    if (certi.HasPrivateKey)
                                    {
                                        if (certi.Subject.ToLower().Trim() == "cn=" + SubjectName.ToLower().Trim())
                                        {
                                            X509certs = certi;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                { }
            }
            try
            {
                // Ensures the data folder and its totp subfolder exist, repeating the steps of
                // GetOTPFOlder; the path is only used for these checks.
                string CodeBappPath = PlainHelper.MiteTiaDataFolder;
                if (CodeBappPath != null)
                {
                    if (CodeBappPath.Trim() != "")
                    {
                        if (CodeBappPath.Contains(@"\"))
                        {
                            if (!Directory.Exists(CodeBappPath))
                            {
                                Directory.CreateDirectory(CodeBappPath);
                            }
                            if (!CodeBappPath.EndsWith(@"\"))
                            {
                                CodeBappPath = CodeBappPath + @"\";
                            }
                            CodeBappPath = CodeBappPath + @"totp\";
                            if (!Directory.Exists(CodeBappPath))
                            {
                                Directory.CreateDirectory(CodeBappPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
            try
            {
                // Publishing is skipped when DoNotWriteToRegistry is set or no certificate was
                // found.
                if(! DoNotWriteToRegistry && X509certs != null)
                {
                    if (X509certs.Thumbprint != null)
                    {
                        if (X509certs.Thumbprint != "")
                        {
                            // Export with X509ContentType.Cert produces the DER-encoded public
                            // certificate without its private key, and this is stored as Base64
                            // text.
                            string tocert = Convert.ToBase64String(X509certs.Export(X509ContentType.Cert));
                            if (tocert != null)
                            {
                                if(tocert != "")
                                {
                                    // The same value is written under three names: the lowercased
                                    // subject, thumbprint and serial number. These are the keys
                                    // that this method, GetEncCertificateBySerial and
                                    // GetEncCertificateByHash read when their store lookup fails.
                                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + SubjectName.ToLower().Trim(), true, false, tocert);
                                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + X509certs.Thumbprint.ToLower().Trim(), true, false, tocert);
                                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + X509certs.SerialNumber.ToLower().Trim(), true, false, tocert);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
            try
            {
                // This registry fallback is used only when the store supplied nothing and registry
                // access is allowed; it reads the entry written under the lowercased subject.
                if (!DoNotWriteToRegistry && X509certs == null)
                {
                    string DBcertificate = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + SubjectName.ToLower().Trim(), true, false);
                    if(DBcertificate != null)
                    {
                        if(DBcertificate != "")
                        {
                            byte[] mbyte = Convert.FromBase64String(DBcertificate);
                            if(mbyte != null)
                            {
                                // Decoded data of ten bytes or fewer is treated as absent, so a
                                // truncated or placeholder value never reaches Import.
                                if(mbyte.Count()>10)
                                {
                                    // A registry copy is accepted only if it imports and reports a
                                    // non-empty thumbprint. A failing Import throws into the catch
                                    // and leaves the result null.
                                    X509Certificate2 block = new X509Certificate2();
                                    block.Import(mbyte);
                                    if (block != null)
                                    {
                                        if(block.Thumbprint != null)
                                        {
                                            if(block.Thumbprint != "")
                                            {
                                                X509certs = block;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }

            // Null when neither the store nor the registry fallback supplied a certificate.
            return X509certs;
        }
        /// <summary>
        /// Finds a certificate by serial number, first through certificates.CertBySerial. If that
        /// gives nothing or throws, it uses the Base64 copy stored under the lowercased serial, as
        /// written by GetEncCertificate. It also makes sure the totp folder exists. The result is
        /// null when neither source works, and the decryption routines then go on to their next
        /// lookup.
        /// </summary>
        public static X509Certificate2 GetEncCertificateBySerial(string SerialNumber)
        {
            X509Certificate2 X509certs = null;
            try
            {
                certificates cs = new certificates();

                // Exceptions from the store lookup are swallowed so the registry fallback below
                // still runs.
                X509certs = certificates.CertBySerial(SerialNumber);
            }
            catch (Exception ex)
            { }
            try
            {
                // Creates the data folder and its totp subfolder as a side effect, with the same
                // steps as GetOTPFOlder.
                string CodeBappPath = PlainHelper.MiteTiaDataFolder;
                if (CodeBappPath != null)
                {
                    if (CodeBappPath.Trim() != "")
                    {
                        if (CodeBappPath.Contains(@"\"))
                        {
                            if (!Directory.Exists(CodeBappPath))
                            {
                                Directory.CreateDirectory(CodeBappPath);
                            }
                            if (!CodeBappPath.EndsWith(@"\"))
                            {
                                CodeBappPath = CodeBappPath + @"\";
                            }
                            CodeBappPath = CodeBappPath + @"totp\";
                            if (!Directory.Exists(CodeBappPath))
                            {
                                Directory.CreateDirectory(CodeBappPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }

            try
            {
                if (X509certs == null)
                {
                    // The registry key is the lowercased, trimmed serial, matching what
                    // GetEncCertificate writes. A null serial makes ToLower throw, and the catch
                    // turns that into a null result.
                    string DBcertificate = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + SerialNumber.ToLower().Trim(), true, false);
                    if (DBcertificate != null)
                    {
                        if (DBcertificate != "")
                        {
                            byte[] mbyte = Convert.FromBase64String(DBcertificate);
                            if (mbyte != null)
                            {
                                // Same ten-byte minimum as in GetEncCertificate before the bytes
                                // are imported.
                                if (mbyte.Count() > 10)
                                {
                                    X509Certificate2 block = new X509Certificate2();
                                    block.Import(mbyte);
                                    if (block != null)
                                    {
                                        if (block.Thumbprint != null)
                                        {
                                            // Only a certificate with a non-empty thumbprint is
                                            // returned; otherwise the result stays null.
                                            if (block.Thumbprint != "")
                                            {
                                                X509certs = block;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return X509certs;
        }
        /// <summary>
        /// Looks a certificate up by hash, first through certificates.CertByHash. The serial,
        /// provider and Base64 values it fills by reference are not used afterwards. If that fails,
        /// the Base64 copy stored under the lowercased hash is imported. Because GetEncCertificate
        /// stores a copy under each thumbprint, passing a thumbprint here finds it. The result is
        /// null when neither source works.
        /// </summary>
        public static X509Certificate2 GetEncCertificateByHash(string Hash)
        {
            X509Certificate2 X509certs = null;
            try
            {
                certificates cs = new certificates();

                string SerialNumber = "";
                RSACryptoServiceProvider prov = null;
                string BASE64format = "";
                // Hash is passed by reference, so the registry fallback below uses whatever value
                // CertByHash leaves in it.
                X509certs = certificates.CertByHash(ref Hash, ref SerialNumber, ref prov, ref BASE64format);
            }
            catch (Exception ex)
            { }
            try
            {
                // Creates the data folder and its totp subfolder as a side effect, as in the other
                // lookups.
                string CodeBappPath = PlainHelper.MiteTiaDataFolder;
                if (CodeBappPath != null)
                {
                    if (CodeBappPath.Trim() != "")
                    {
                        if (CodeBappPath.Contains(@"\"))
                        {
                            if (!Directory.Exists(CodeBappPath))
                            {
                                Directory.CreateDirectory(CodeBappPath);
                            }
                            if (!CodeBappPath.EndsWith(@"\"))
                            {
                                CodeBappPath = CodeBappPath + @"\";
                            }
                            CodeBappPath = CodeBappPath + @"totp\";
                            if (!Directory.Exists(CodeBappPath))
                            {
                                Directory.CreateDirectory(CodeBappPath);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
            try
            {
                if (X509certs == null)
                {
                    // Lowercasing matches the thumbprint key written by GetEncCertificate; a
                    // thumbprint is hexadecimal text, so letter case is the only difference to
                    // remove.
                    string DBcertificate = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\MiteTia\Certificates\" + Hash.ToLower().Trim(), true, false);
                    if (DBcertificate != null)
                    {
                        if (DBcertificate != "")
                        {
                            byte[] mbyte = Convert.FromBase64String(DBcertificate);
                            if (mbyte != null)
                            {
                                if (mbyte.Count() > 10)
                                {
                                    X509Certificate2 block = new X509Certificate2();
                                    block.Import(mbyte);
                                    if (block != null)
                                    {
                                        if (block.Thumbprint != null)
                                        {
                                            if (block.Thumbprint != "")
                                            {
                                                X509certs = block;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            { }
            return X509certs;
        }
        /// <summary>
        /// Wraps AuthenticatedUser for callers that need plain credentials. It normalises the
        /// inputs and passes them through. From the returned token dictionary it copies the user,
        /// domain and password entries into the ref outputs. It returns true only when both user
        /// and password are non-empty. On any other outcome, including exceptions, all three
        /// outputs are empty strings and the result is false.
        /// </summary>
        public static bool GetUserDomainPass(ref string UsernameOUT, ref string DomainOUT, ref string PasswdOUT, string useUser = "",string TOTP = "", string opin = "", string CardSerial = "", string aduserblob = "")
        {
            bool ret = false;
            try
            {
                // The outputs are cleared before anything else, so every failure path leaves empty
                // strings rather than a caller's earlier values.
                UsernameOUT = "";
                DomainOUT = "";
                PasswdOUT = "";

                try
                {
                    // A bare name gets the local machine name as its domain: alice on a machine
                    // named PC1 becomes PC1\alice. A null useUser makes Trim throw here; the error
                    // is logged, and the next block turns null into an empty string.
                    if (useUser.Trim() != "")
                    {
                        if (!useUser.Contains(@"\"))
                        {
                            useUser = Environment.MachineName + @"\" + useUser;
                        }
                    }
                }
                catch (Exception ex)
                {
                    MiroFensario.TOTPHelper.WriteLog("GetUserDomainPass Error: " + ex.Message);
                }
                try
                {
                    // Null arguments become empty strings so AuthenticatedUser's comparisons and
                    // concatenations do not meet null.
                    if(CardSerial == null)
                    {
                        CardSerial = "";
                    }
                    if(opin == null)
                    {
                        opin = "";
                    }
                    if(TOTP == null)
                    {
                        TOTP = "";
                    }
                    if(useUser == null)
                    {
                        useUser = "";
                    }
                }
                catch (Exception ex)
                {
                    MiroFensario.TOTPHelper.WriteLog("GetUserDomainPass Error: " + ex.Message);
                }
                // All checking, including TOTP verification and card matching, happens in
                // AuthenticatedUser. An empty dictionary from it means the login failed.
                Dictionary<string,string> blog = AuthenticatedUser(useUser, TOTP, opin, CardSerial, aduserblob);
                if(blog != null)
                {
                    if(blog.Count>0)
                    {
                        try
                        {
                            // A missing key throws KeyNotFoundException, which is caught so the
                            // entry becomes an empty string instead of failing the whole call.
                            UsernameOUT = blog["user"];
                            if (UsernameOUT == null)
                                UsernameOUT = "";
                        }
                        catch (Exception ex)
                        {
                            UsernameOUT = "";
                        }
                        try
                        {
                            DomainOUT = blog["domain"];
                            if (DomainOUT == null)
                                DomainOUT = "";
                        }
                        catch (Exception ex)
                        {
                            DomainOUT = "";
                        }
                        try
                        {
                            PasswdOUT = blog["password"];
                            if (PasswdOUT == null)
                                PasswdOUT = "";
                        }
                        catch (Exception ex)
                        {
                            PasswdOUT = "";
                        }
                        // Success needs both a user name and a password; the domain may be empty.
                        // Otherwise all three outputs are cleared, so the caller never receives a
                        // partial set.
                        if(UsernameOUT != "" && PasswdOUT != "")
                        {
                            ret = true;
                        }
                        else
                        {
                            ret = false;
                            UsernameOUT = "";
                            DomainOUT = "";
                            PasswdOUT = "";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                
            }
            return ret;
        }

        /// <summary>
        /// Returns the largest of three integer strings, counting anything that does not parse as
        /// an int as 0. Example: "1", "0" and "2" give "2"; "abc", "" and "1" give "1"; three
        /// invalid values give "0". AuthenticatedUser uses it to pick the highest of the global,
        /// card-token and per-token action values.
        /// </summary>
        private static string GetHighestNumericString(string a1, string a2, string action)
        {
            // TryParse has already confirmed the text parses, so Convert.ToInt32 on the same
            // string yields the same number.
            int a1int = int.TryParse(a1, out int n1) ? Convert.ToInt32(a1) : 0;
            int a2int = int.TryParse(a2, out int n2) ? Convert.ToInt32(a2) : 0;
            int aint = int.TryParse(action, out int ni) ? Convert.ToInt32(action) : 0;

            // Nested Math.Max picks the largest of the three, so a negative value only wins when
            // all three are negative.
            int ret = Math.Max(a1int, Math.Max(a2int, aint));
            return ret.ToString();
        }

        /// <summary>
        /// Authenticates one login attempt in up to three stages and returns the first token
        /// dictionary that passes. Stage one uses the named user's own token, from aduserblob or
        /// the encrypted .token file, and checks the TOTP code. Stage two uses the 2FA file chosen
        /// by user and card serial, and accepts a valid code, a matching card, or both when
        /// requireboth is set. For card logins it can record the card in the registry. Stage three
        /// tries every .token file with the given code. An empty dictionary means failure.
        /// </summary>
        public static Dictionary<string, string> AuthenticatedUser(string useUser = "", string TOTP = "", string opin = "", string CardSerial = "", string aduserblob = "")
        {
            // Replaced only by a token dictionary whose code or card check passed, so any failure,
            // including an exception anywhere below, returns this empty dictionary.
            Dictionary<string, string> retblog = new Dictionary<string, string>();
            try
            {
                
                Dictionary<string, string> blog = null;
                string usernameout = "";
                string passwdout = "";
                string totpout = "";
                string opinout = "";
                bool isok = false;
                string algo = "";
                // Defaults for tokens that omit digits or algo: six digits and SHA-1.
                string digits = "6";
                int itotp = 6;
                if (useUser == null)
                    useUser = "";
                if (useUser.Trim() == "")
                    useUser = "";
                if (TOTP == null)
                    TOTP = "";
                if (TOTP.Trim() == "")
                    TOTP = "";
                // A null or empty opin becomes a fixed constant. LoadAndDecryptData substitutes
                // the same constant, and the opin check further down treats it as meaning no opin
                // was set.
                if (opin == null)
                    opin = "23084711";
                if (opin == "")
                    opin = "23084711";
                if (CardSerial == null)
                    CardSerial = "";
                // Logging whether a card serial arrived shows in the log which stage-two route
                // could apply.
                if (CardSerial != "")
                {
                    MiroFensario.TOTPHelper.WriteLog("Use CardSerial: " + CardSerial);
                }
                else
                {
                    MiroFensario.TOTPHelper.WriteLog("No CardSerial present");
                }
                if (aduserblob == null)
                    aduserblob = "";
                // Stage one needs a user name: it loads that user's own token, either from the
                // supplied aduserblob or from the totp folder.
                if (useUser != "")
                {
                    try
                    {
                        if (useUser.Trim() != "")
                        {
                            if (!useUser.Contains(@"\"))
                            {
                                useUser = Environment.MachineName + @"\" + useUser;
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }

                    if (useUser == null)
                        useUser = "";
                    if (useUser != "")
                    {
                        MiroFensario.TOTPHelper.WriteLog("Use User: " + useUser);
                    }
                    // A non-empty aduserblob is read as a plain JSON dictionary of token fields.
                    // If it does not parse, the encrypted file for useUser is loaded instead.
                    if (aduserblob != "")
                    {
                        try
                        {
                            blog = JsonConvert.DeserializeObject<Dictionary<string, string>>(aduserblob);
                        }
                        catch (Exception ex1)
                        {
                            blog = MiteTia_totp.LoadAndDecryptData(useUser, opin);
                        }
                    }
                    else
                    {
                        blog = MiteTia_totp.LoadAndDecryptData(useUser, opin);
                    }
                    if(blog != null)
                    {
                        if (blog.Count > 0)
                        {
                            try
                            {
                                // The secret is read inside a try, so a token without totpkey
                                // simply fails this stage instead of aborting the method.
                                totpout = blog["totpkey"];
                                if (totpout == null)
                                    totpout = "";
                            }
                            catch (Exception ex)
                            {
                                totpout = "";
                            }
                            if (totpout != "")
                            {
                                // A token must carry a password and a user name to pass stage one;
                                // the whole token, stored password included, is what gets
                                // returned.
                                passwdout = blog["password"];
                                if (passwdout == null)
                                    passwdout = "";
                                if (passwdout != "")
                                {
                                    bool hasopin = true;
                                    usernameout = blog["user"];
                                    if (usernameout == null)
                                        usernameout = "";
                                    if (usernameout != "")
                                    {
                                        string DomainOUT = blog["domain"];
                                        try
                                        {
                                            // The opin stored in the token, counted as empty when
                                            // the key is absent.
                                            opinout = blog["opin"];
                                            if (opinout == null)
                                                opinout = "";
                                        }
                                        catch (Exception ex)
                                        {
                                            opinout = "";
                                        }

                                        try
                                        {
                                            // digits sets the code length. Worked cases: "8" gives
                                            // 8; a missing key throws and gives 6; an empty value
                                            // stays empty, ToInteger then fails, and itotp becomes
                                            // 6.
                                            digits = blog["digits"];
                                            if (digits == null)
                                                digits = "6";
                                            if (digits == "")
                                                digits = "";
                                            try
                                            {
                                                itotp = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(digits);
                                            }
                                            catch (Exception ex)
                                            {
                                                itotp = 6;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            itotp = 6;
                                        }

                                        try
                                        {
                                            // algo selects the HMAC: "0" gives SHA-1, "1" SHA-256
                                            // and "2" SHA-512. Any other value, such as "3" or a
                                            // missing key, leaves SHA-1.
                                            algo = blog["algo"];
                                            if (algo == null)
                                                algo = "0";
                                            if (algo == "")
                                                algo = "0";
                                        }
                                        catch (Exception ex)
                                        {
                                            algo = "0";
                                        }
                                        OtpHashMode algoout = OtpHashMode.Sha1;
                                        if (algo.Trim() == "0")
                                        {
                                            algoout = OtpHashMode.Sha1;
                                        }
                                        if (algo.Trim() == "1")
                                        {
                                            algoout = OtpHashMode.Sha256;
                                        }
                                        if (algo.Trim() == "2")
                                        {
                                            algoout = OtpHashMode.Sha512;
                                        }
                                        // The opin comparison applies only when aduserblob was
                                        // supplied, and is skipped when the stored opin is empty
                                        // or equals the default constant. Otherwise the passed
                                        // opin must match the stored one, ignoring case and outer
                                        // spaces: stored "Ab12" accepts "ab12 " but rejects
                                        // "ab13".
                                        if(aduserblob != "")
                                        {
                                            if(opinout.Trim() != "")
                                            {
                                                if(opinout.Trim() != "23084711")
                                                {
                                                    if(opin.Trim().ToLower() != opinout.Trim().ToLower())
                                                    {
                                                        hasopin = false;
                                                    }
                                                }
                                            }
                                        }
                                        if (hasopin)
                                        {
                                            // With a step of 30 seconds and a window of 2, codes
                                            // from the current time step and two steps on either
                                            // side are accepted, roughly 60 seconds each way.
                                            if (MiteTia_totp.VerifyTOTP(totpout, TOTP, 30, algoout, itotp, 2))
                                            {
                                                // The whole token becomes the result, so
                                                // GetUserDomainPass reads user, domain and password
                                                // straight from it.
                                                retblog = blog;
                                                isok = true;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Stage two runs whenever stage one did not succeed, including when no user name
                // was given.
                if(! isok)
                {
                    // With an empty useUser the 2FA path is empty, the file check fails and an
                    // empty dictionary comes back, so this stage does nothing.
                    blog = MiteTia_totp.LoadAndDecryptData2FA(useUser, CardSerial);
                    if (blog != null)
                    {
                        if (blog.Count > 0)
                        {
                            // oriPass keeps the caller's opin after the default substitution
                            // above. In this stage it is returned as the password in place of
                            // anything stored in the 2FA file.
                            string oriPass = opin;
                            bool requireboth = false;
                            // The token's own action value, left empty when the token has none.
                            string action = "";

                            
                            try
                            {
                                if (blog.ContainsKey("totpkey"))
                                {
                                    totpout = blog["totpkey"];
                                    if (totpout == null)
                                        totpout = "";
                                }
                            }
                            catch (Exception ex)
                            {
                                totpout = "";
                            }
                            try
                            {
                                if (blog.ContainsKey("action"))
                                {
                                    action = blog["action"];
                                    if (action == null)
                                        action = "";
                                }
                                
                            }
                            catch (Exception ex)
                            {
                                action = "";
                            }
                            try
                            {
                                // requireboth is on only when the value is exactly "1" after
                                // trimming. Any other value, or none, lets a card match alone
                                // succeed later.
                                if (blog.ContainsKey("requireboth"))
                                {
                                    string requiredd = blog["requireboth"];
                                    if (requiredd == null)
                                        requiredd = "";
                                    if (requiredd.Trim() == "1")
                                    {
                                        requireboth = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                
                            }

                            // The TOTP route needs both a stored key and a submitted code. Both
                            // operands are plain comparisons, so & gives the same result as &&
                            // here.
                            if (totpout != "" & TOTP != "")
                            {
                                MiroFensario.TOTPHelper.WriteLog("key and TOTP specified in AuthenticatedUser");
                                try
                                {
                                    // Same digits handling as stage one, but not behind
                                    // ContainsKey: a missing key throws and itotp falls back to 6.
                                    digits = blog["digits"];
                                    if (digits == null)
                                        digits = "6";
                                    if (digits == "")
                                        digits = "";
                                    try
                                    {
                                        itotp = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(digits);
                                    }
                                    catch (Exception ex)
                                    {
                                        itotp = 6;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    itotp = 6;
                                }
                                try
                                {
                                    // algo is overwritten only when this token has the key, so a
                                    // token without it reuses any value left from stage one, or
                                    // "0" when that was empty.
                                    if (blog.ContainsKey("algo"))
                                    {
                                        algo = blog["algo"];
                                    }
                                    if (algo == null)
                                        algo = "0";
                                    if (algo == "")
                                        algo = "0";
                                }
                                catch (Exception ex)
                                {
                                    algo = "0";
                                }
                                OtpHashMode algoout = OtpHashMode.Sha1;
                                if (algo.Trim() == "0")
                                {
                                    algoout = OtpHashMode.Sha1;
                                }
                                if (algo.Trim() == "1")
                                {
                                    algoout = OtpHashMode.Sha256;
                                }
                                if (algo.Trim() == "2")
                                {
                                    algoout = OtpHashMode.Sha512;
                                }

                                // Same 30-second step and two-step window as stage one.
                                if (MiteTia_totp.VerifyTOTP(totpout, TOTP, 30, algoout, itotp, 2))
                                {
                                    // Without requireboth, a valid code alone is enough.
                                    if (!requireboth)
                                    {
                                        if (blog.ContainsKey("password"))
                                        {
                                            blog.Remove("password");
                                        }
                                        // Remove followed by Add replaces any stored password with
                                        // oriPass, so the caller gets back the value it passed as
                                        // opin.
                                        blog.Add("password", oriPass);
                                        retblog = blog;
                                        passwdout = oriPass;
                                        isok = true;
                                    }
                                    else
                                    {
                                        //requires BOTH OTP AND CARD <- Card is checked.
                                        if (CardSerial == null)
                                        {
                                            CardSerial = "";
                                        }
                                        // An empty card serial fails the requireboth route even
                                        // when the code was valid.
                                        if (CardSerial != "")
                                        {
                                            string cardtokenSerial = "";
                                            try
                                            {
                                                if (blog.ContainsKey("cardserial"))
                                                {
                                                    cardtokenSerial = blog["cardserial"];
                                                }
                                                if (cardtokenSerial == null)
                                                    cardtokenSerial = "";
                                            }
                                            catch (Exception ex)
                                            {
                                                cardtokenSerial = "";
                                            }
                                            // Serials are compared ignoring case, outer spaces and
                                            // inner spaces, so "04 A1 B2" matches "04a1b2".
                                            if (CardSerial.ToLower().Trim().Replace(" ", "") == cardtokenSerial.ToLower().Trim().Replace(" ", ""))
                                            {
                                                if (blog.ContainsKey("password"))
                                                {
                                                    blog.Remove("password");
                                                }
                                                blog.Add("password", oriPass);
                                                retblog = blog;
                                                // A missing or blank action counts as "0" before it
                                                // is combined with the registry values.
                                                if (action == null)
                                                    action = "0";
                                                if (action != null)
                                                {
                                                    if (action.Trim() == "")
                                                        action = "0";
                                                }
                                                string logoffaction = "";
                                                string logoffaction1 = "";
                                                try
                                                {
                                                    // The global logoff action, counted as "0" when
                                                    // absent or unreadable.
                                                    logoffaction = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\LogoffAction", true, false);
                                                    if (logoffaction == null)
                                                        logoffaction = "0";
                                                }
                                                catch (Exception ex)
                                                {
                                                    logoffaction = "0";
                                                }
                                                try
                                                {
                                                    // The card-token specific logoff action, defaulting
                                                    // to "0" in the same way.
                                                    logoffaction1 = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\LogoffAction", true, false);
                                                    if (logoffaction1 == null)
                                                        logoffaction1 = "0";
                                                }
                                                catch (Exception ex)
                                                {
                                                    logoffaction1 = "0";
                                                }
                                                try
                                                {
                                                    // The effective action is the highest of the global
                                                    // value, the card-token value and the token's own
                                                    // action; for example "1", "0" and "2" give "2".
                                                    action = GetHighestNumericString(logoffaction, logoffaction1, action);
                                                    if (action == null)
                                                        action = "0";
                                                }
                                                catch (Exception ex)
                                                {
                                                    action = "0";
                                                }

                                                // Only actions 1 and 2 record card state. Because |
                                                // binds tighter than &&, this reads as non-empty and
                                                // (1 or 2). Action 0 or 3 still logs the user in but
                                                // writes nothing.
                                                if (action != "" && action == "1" | action == "2")
                                                {
                                                    try
                                                    {
                                                        string FileName = "";
                                                        string user = "";
                                                        string domain = "";
                                                        // ts stores the moment of the card login, as the
                                                        // seconds value that PlainHelper.Get_Seconds returns
                                                        // for the current local time.
                                                        ulong ts1 = PlainHelper.Get_Seconds(Microsoft.VisualBasic.DateAndTime.Now);
                                                        string ts = ts1.ToString();
                                                        try
                                                        {
                                                            if (useUser != null)
                                                            {
                                                                if (useUser != "")
                                                                {
                                                                    if (useUser.Contains(@"\"))
                                                                    {
                                                                        // PC1\alice splits into domain PC1 and user alice.
                                                                        // With more backslashes, only the first two parts
                                                                        // are used.
                                                                        user = useUser.Split(new char[] { '\\' })[1];
                                                                        domain = useUser.Split(new char[] { '\\' })[0];
                                                                    }
                                                                    else
                                                                    {
                                                                        user = useUser;
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }
                                                        // A blank or "." domain leaves just the user name.
                                                        // Otherwise the key is user@domain, for example
                                                        // alice@PC1, which is the reverse of the domain@user
                                                        // order in token file names.
                                                        if (domain.Trim() == "" | domain.Trim() == ".")
                                                        {
                                                            FileName = user;
                                                        }
                                                        else
                                                        {
                                                            FileName = user + "@" + domain;
                                                        }
                                                        // Three values are written under CardToken\<key>:
                                                        // the stored card serial, the effective action and
                                                        // the timestamp. Failures here are swallowed and do
                                                        // not undo the successful login.
                                                        PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FileName + @"\serial", true, false, cardtokenSerial.Trim());
                                                        PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FileName + @"\Action", true, false, action);
                                                        PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FileName + @"\ts", true, false, ts);
                                                        try
                                                        {
                                                            // Called with the same key after the values are
                                                            // written; any exception from it is ignored.
                                                            cleaner.CleanAllExceptNFC(ref FileName);
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }
                                                }
                                                // The login succeeds whether or not any card state
                                                // was written.
                                                passwdout = oriPass;

                                                isok = true;

                                            }
                                        }
                                    }
                                }
                            }
                            // Card-only route: with requireboth off, a matching card serial logs
                            // the user in without any TOTP code.
                            if (!isok)
                            {
                                if (!requireboth)
                                {
                                    if (CardSerial == null)
                                    {
                                        CardSerial = "";
                                    }
                                    MiroFensario.TOTPHelper.WriteLog("Checking just for Cardserial: " + CardSerial);
                                    if (CardSerial != "")
                                    {
                                        string cardtokenSerial = "";
                                        try
                                        {
                                            // A missing cardserial key throws here and is treated
                                            // as an empty string for the comparison below.
                                            cardtokenSerial = blog["cardserial"];
                                            if (cardtokenSerial == null)
                                                cardtokenSerial = "";
                                        }
                                        catch (Exception ex)
                                        {
                                            cardtokenSerial = "";
                                        }
                                        // Same normalisation as in the requireboth route: case,
                                        // outer spaces and inner spaces are ignored.
                                        if (CardSerial.ToLower().Trim().Replace(" ", "") == cardtokenSerial.ToLower().Trim().Replace(" ", ""))
                                        {
                                            if (blog.ContainsKey("password"))
                                            {
                                                blog.Remove("password");
                                            }
                                            // As in the TOTP route, the returned password is the
                                            // caller's opin, not the stored one.
                                            blog.Add("password", oriPass);
                                            retblog = blog;
                                            passwdout = oriPass;
                                            isok = true;
                                            // The action goes through the same blank-to-"0"
                                            // defaulting and highest-of-three combination as the
                                            // requireboth route.
                                            if (action == null)
                                                action = "";
                                            if (action == null)
                                                action = "0";
                                            if (action != null)
                                            {
                                                if (action.Trim() == "")
                                                    action = "0";
                                            }
                                            string logoffaction = "";
                                            string logoffaction1 = "";
                                            try
                                            {
                                                logoffaction = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\LogoffAction", true, false);
                                                if (logoffaction == null)
                                                    logoffaction = "0";
                                            }
                                            catch (Exception ex)
                                            {
                                                logoffaction = "0";
                                            }
                                            try
                                            {
                                                logoffaction1 = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\LogoffAction", true, false);
                                                if (logoffaction1 == null)
                                                    logoffaction1 = "0";
                                            }
                                            catch (Exception ex)
                                            {
                                                logoffaction1 = "0";
                                            }
                                            try
                                            {
                                                action = GetHighestNumericString(logoffaction, logoffaction1, action);
                                                if (action == null)
                                                    action = "0";
                                            }
                                            catch (Exception ex)
                                            {
                                                action = "0";
                                            }

                                            // Again only actions 1 and 2 write the CardToken
                                            // values.
                                            if (action != "" && action == "1" | action == "2")
                                            {
                                                try
                                                {
                                                    string FileName = "";
                                                    string user = "";
                                                    string domain = "";

                                                    ulong ts1 = PlainHelper.Get_Seconds(Microsoft.VisualBasic.DateAndTime.Now);
                                                    string ts = ts1.ToString();

                                                    try
                                                    {
                                                        if (useUser != null)
                                                        {
                                                            if (useUser != "")
                                                            {
                                                                if (useUser.Contains(@"\"))
                                                                {
                                                                    user = useUser.Split(new char[] { '\\' })[1];
                                                                    domain = useUser.Split(new char[] { '\\' })[0];
                                                                }
                                                                else
                                                                {
                                                                    user = useUser;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }

                                                    // Same key rule as above: user alone for a blank or
                                                    // "." domain, otherwise user@domain.
                                                    if (domain.Trim() == "" | domain.Trim() == ".")
                                                    {
                                                        FileName = user;
                                                    }
                                                    else
                                                    {
                                                        FileName = user + "@" + domain;
                                                    }

                                                    // Writes the same three CardToken values under the
                                                    // same user@domain key as the requireboth route.
                                                    PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FileName + @"\serial", true, false, cardtokenSerial.Trim());
                                                    PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FileName + @"\Action", true, false, action);
                                                    PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\MiteTia\CP\CardToken\" + FileName + @"\ts", true, false, ts);
                                                    try
                                                    {
                                                        cleaner.CleanAllExceptNFC(ref FileName);
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Reached for any mismatch of the two normalised
                                            // serials, including a token with no cardserial.
                                            MiroFensario.TOTPHelper.WriteLog("Unfortunatly Token did not contain a Cardserial");
                                        }
                                    }
                                    else
                                    {
                                        // The card-only route needs a serial, so without one stage
                                        // two ends here.
                                        MiroFensario.TOTPHelper.WriteLog("Unfortunatly Cardserial is empty");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Logged when the 2FA file produced an empty dictionary.
                            MiroFensario.TOTPHelper.WriteLog("Nothing returned in LoadAndDecryptData2FA");
                        }
                    }
                    else
                    {
                        // Logged when no dictionary came back from the 2FA load.
                        MiroFensario.TOTPHelper.WriteLog("Nothing returned in LoadAndDecryptData2FA");
                    }
                }

                // Stage three tries every .token file in the totp folder with the caller's opin
                // and code, and accepts the first file whose code verifies. This lets a code
                // identify the account even when useUser is empty or names a different account.
                if (!isok)
                {
                    string dir = MiteTia_totp.GetOTPFOlder();
                    if (dir == null)
                        dir = "";
                    // GetOTPFOlder returns an empty string on failure, so no backslash means there
                    // is no folder and the stage is skipped.
                    if (dir.Contains(@"\"))
                    {
                        DirectoryInfo info = new DirectoryInfo(dir);
                        // GetFiles lists only files directly in the folder, not those in
                        // subfolders.
                        FileInfo[] files = info.GetFiles();
                        if (files != null)
                        {
                            if (files.Count() > 0)
                            {
                                foreach (FileInfo ff in files)
                                {
                                    string ext = ff.Extension;
                                    if (ext != null)
                                    {
                                        // FileInfo.Extension includes the leading dot, so .token
                                        // files are matched by the first comparison.
                                        if (ext == ".token" | ext == "token")
                                        {
                                            string filenam = ff.Name;

                                            if (filenam != null)
                                            {
                                                if (filenam != "")
                                                {
                                                    string fileUser = Strings.Left(filenam, Strings.Len(filenam) - Strings.Len(ext));
                                                    if (fileUser.Contains("@"))
                                                    {
                                                        fileUser = fileUser.Replace("@", @"\");
                                                    }
                                                    blog = new Dictionary<string, string>();
                                                    // Each file is decrypted with the caller's opin.
                                                    // Files that do not decrypt to JSON with it come
                                                    // back empty and are skipped.
                                                    blog = MiteTia_totp.LoadAndDecryptData(fileUser, opin);
                                                    if (blog != null)
                                                    {
                                                        if (blog.Count > 0)
                                                        {
                                                            totpout = blog["totpkey"];
                                                            if (totpout == null)
                                                                totpout = "";
                                                            if (totpout != "")
                                                            {
                                                                passwdout = blog["password"];
                                                                if (passwdout == null)
                                                                    passwdout = "";
                                                                if (passwdout != "")
                                                                {
                                                                    usernameout = blog["user"];
                                                                    if (usernameout == null)
                                                                        usernameout = "";
                                                                    if (usernameout != "")
                                                                    {
                                                                        string DomainOUT = blog["domain"];
                                                                        try
                                                                        {
                                                                            opinout = blog["opin"];
                                                                            if (opinout == null)
                                                                                opinout = "";
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            opinout = "";
                                                                        }

                                                                        try
                                                                        {
                                                                            // Same digits and algo parsing as stage one, with
                                                                            // six digits and SHA-1 as the fallbacks.
                                                                            digits = blog["digits"];
                                                                            if (digits == null)
                                                                                digits = "6";
                                                                            if (digits == "")
                                                                                digits = "";
                                                                            try
                                                                            {
                                                                                itotp = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(digits);
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                itotp = 6;
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            itotp = 6;
                                                                        }

                                                                        try
                                                                        {
                                                                            algo = blog["algo"];
                                                                            if (algo == null)
                                                                                algo = "0";
                                                                            if (algo == "")
                                                                                algo = "0";
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            algo = "0";
                                                                        }
                                                                        OtpHashMode algoout = OtpHashMode.Sha1;
                                                                        if (algo.Trim() == "0")
                                                                        {
                                                                            algoout = OtpHashMode.Sha1;
                                                                        }
                                                                        if (algo.Trim() == "1")
                                                                        {
                                                                            algoout = OtpHashMode.Sha256;
                                                                        }
                                                                        if (algo.Trim() == "2")
                                                                        {
                                                                            algoout = OtpHashMode.Sha512;
                                                                        }
                                                                        // Same verification settings as the earlier stages.
                                                                        // Unlike stage one, there is no stored-opin
                                                                        // comparison here.
                                                                        if (MiteTia_totp.VerifyTOTP(totpout, TOTP, 30, algoout, itotp, 2))
                                                                        {
                                                                            retblog = blog;
                                                                            isok = true;
                                                                            // The first file that verifies wins, in the order
                                                                            // the file system lists them.
                                                                            break;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                
            }
            // Empty on every failure, including exceptions raised anywhere in the method.
            return retblog;
        }
        /// <summary>
        /// Decodes token data held in a string rather than a file. Text with braces is read as a
        /// JSON envelope of encdata, hash, serial and key. The key is RSA-decrypted with a
        /// certificate's private key and used as the AES password for encdata. That output is kept
        /// if it is JSON, and replaced if a second AES layer with the opin yields JSON. Text
        /// without braces is one AES layer with the opin. The opin is always the fixed default
        /// constant, and failures give an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> DecryptData(string Data)
        {
            Dictionary<string, string> retblog = new Dictionary<string, string>();
            try
            {
                // opin starts empty, so it always becomes the fixed constant; this method cannot
                // decode data protected with any other opin.
                string opin = "";
                if (opin == null)
                    opin = "23084711";
                if (opin == "")
                    opin = "23084711";

                string eData = Data;
                if(eData != null)
                {
                    if(eData != "")
                    {
                        // Text containing both braces is treated as a JSON envelope; anything else
                        // is decrypted directly with the constant further down.
                        if(eData.Contains("{") & eData.Contains("}"))
                        {
                            Dictionary<string, string> blog1 = JsonConvert.DeserializeObject<Dictionary<string, string>>(eData);
                            if (blog1 != null)
                            {
                                // An envelope needs more than one entry. encdata, hash, serial and
                                // key are then read by index, and a missing one throws into the
                                // outer catch.
                                if (blog1.Count > 1)
                                {
                                    string encdata = "";
                                    string dcertHash = "";
                                    string dcertSerial = "";
                                    byte[] bcertkey = new byte[] { };
                                    string bcertkeyS = "";
                                    encdata = blog1["encdata"];
                                    if (encdata == null)
                                        encdata = "";
                                    if (encdata != "")
                                    {
                                        dcertHash = blog1["hash"];
                                        dcertSerial = blog1["serial"];
                                        bcertkeyS = blog1["key"];
                                        if (bcertkeyS != null)
                                        {
                                            if (bcertkeyS != "")
                                            {
                                                // key holds the Base64 of the RSA-encrypted AES
                                                // password. Ten bytes or fewer is treated as too
                                                // short to be such a value.
                                                bcertkey = Convert.FromBase64String(bcertkeyS);
                                                if (bcertkey != null)
                                                {
                                                    if (bcertkey.Length > 10)
                                                    {
                                                        // Lookup order: by serial, by serial a second time,
                                                        // by hash, and finally the fixed-subject certificate
                                                        // from GetEncCertificate, which creates it when
                                                        // missing. Each step runs only while no certificate
                                                        // has been found.
                                                        X509Certificate2 currentcert = null;
                                                        try
                                                        {
                                                            if (currentcert == null)
                                                            {
                                                                if (dcertSerial != null)
                                                                {
                                                                    if (dcertSerial != "")
                                                                    {
                                                                        currentcert = GetEncCertificateBySerial(dcertSerial);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        { }
                                                        try
                                                        {
                                                            if (currentcert == null)
                                                            {
                                                                if (dcertSerial != null)
                                                                {
                                                                    if (dcertSerial != "")
                                                                    {
                                                                        currentcert = GetEncCertificateBySerial(dcertSerial);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        { }
                                                        try
                                                        {
                                                            if (currentcert == null)
                                                            {
                                                                if (dcertSerial != null)
                                                                {
                                                                    if (dcertSerial != "")
                                                                    {
                                                                        currentcert = GetEncCertificateByHash(dcertHash);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        { }
                                                        try
                                                        {
                                                            if (currentcert == null)
                                                            {
                                                                if (dcertSerial != null)
                                                                {
                                                                    if (dcertSerial != "")
                                                                    {
                                                                        string subj = "MiteTia_TOTP";
                                                                        byte[] bpfx = null;
                                                                        currentcert = GetEncCertificate(subj,ref bpfx);
                                                                    }
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        { }

                                                        // The stored key is RSA-decrypted with PKCS#1 v1.5
                                                        // padding using the certificate's private key, then
                                                        // read as UTF-8 to form the AES password. With no
                                                        // certificate this throws, and the result is an
                                                        // empty dictionary.
                                                        byte[] decRaw = ((RSA)currentcert.PrivateKey).Decrypt(bcertkey, RSAEncryptionPadding.Pkcs1);
                                                        string keydec = System.Text.Encoding.UTF8.GetString(decRaw);

                                                        string ksdec = "";
                                                        // First AES layer, keyed with the recovered
                                                        // password.
                                                        ksdec = PlainHelper.AES_Decrypt(encdata, keydec);
                                                        if (ksdec != null)
                                                        {
                                                            if (ksdec != "")
                                                            {
                                                                // When the first layer already yields JSON it
                                                                // becomes the result, so single-layer data decrypts
                                                                // at this point.
                                                                if (ksdec.Contains("{") & ksdec.Contains("}"))
                                                                {
                                                                    try
                                                                    {
                                                                        retblog = JsonConvert.DeserializeObject<Dictionary<string, string>>(ksdec);
                                                                    }
                                                                    catch (Exception ex)
                                                                    { retblog = new Dictionary<string, string>(); }
                                                                }

                                                                // Second AES layer, keyed with the upper-cased opin.
                                                                // When it also yields JSON it replaces the
                                                                // single-layer result, so two-layer data wins.
                                                                string ksout = PlainHelper.AES_Decrypt(ksdec, opin.ToUpper().Trim());
                                                                if (ksout != null)
                                                                {
                                                                    if (ksout != "")
                                                                    {
                                                                        if (ksout.Contains("{") & ksout.Contains("}"))
                                                                        {
                                                                            try
                                                                            {
                                                                                retblog = JsonConvert.DeserializeObject<Dictionary<string, string>>(ksout);
                                                                            }
                                                                            catch(Exception ex)
                                                                            { retblog = new Dictionary<string, string>(); }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Non-envelope text is a single AES layer keyed with the upper-cased
                            // constant.
                            string ksout = PlainHelper.AES_Decrypt(eData, opin.ToUpper().Trim());
                            if (ksout != null)
                            {
                                if (ksout != "")
                                {
                                    if (ksout.Contains("{") & ksout.Contains("}"))
                                    {
                                        try
                                        {
                                            retblog = JsonConvert.DeserializeObject<Dictionary<string, string>>(ksout);
                                        }
                                        catch(Exception ex)
                                        {
                                            retblog = new Dictionary<string, string>();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing envelope key or a failed RSA decrypt, resets
                // the result to empty.
                retblog = new Dictionary<string, string>();
            }
            return retblog;
        }
        /// <summary>
        /// Loads and decrypts a user's .token file located by GetUserFile, optionally in
        /// AlternativeDirectory. A JSON envelope needs the certificate to unwrap the AES key and
        /// then two AES layers, the second keyed with the upper-cased opin. Plain text needs only
        /// one AES layer with that opin. A blank opin becomes the fixed default constant. A missing
        /// file, a wrong opin or any exception gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> LoadAndDecryptData(string useUser = "", string opin = "",string AlternativeDirectory="")
        {
            Dictionary<string, string> retblog = new Dictionary<string, string>();
            if (useUser == null)
                useUser = "";
            if (useUser.Trim() == "")
                useUser = "";
            try
            {
                if (AlternativeDirectory == null)
                    AlternativeDirectory = "";
                // A trailing backslash is added only to an alternative path that already contains
                // one; GetUserFile then uses it only if it exists.
                if (AlternativeDirectory != "")
                {
                    if (AlternativeDirectory.Contains(@"\"))
                    {
                        if (!AlternativeDirectory.EndsWith(@"\"))
                        {
                            AlternativeDirectory += @"\";
                        }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                if (useUser.Trim() != "")
                {
                    // A bare name gets the machine name as its domain, so PC1\alice and alice on
                    // PC1 read the same file.
                    if (!useUser.Contains(@"\"))
                    {
                        useUser = Environment.MachineName + @"\" + useUser;
                    }
                }
            }
            catch (Exception ex)
            {

            }
            try
            {
                // A missing file returns the empty dictionary without any error.
                string totpfile = GetUserFile(useUser,AlternativeDirectory);
                if (totpfile != null)
                {
                    if (System.IO.File.Exists(totpfile))
                    {
                        // Same default opin substitution as in AuthenticatedUser, applied only
                        // once a file exists.
                        if (opin == null)
                            opin = "23084711";
                        if (opin == "")
                            opin = "23084711";
                        string zxx = System.IO.File.ReadAllText(totpfile);
                        if (zxx != null)
                        {
                            if (zxx != "")
                            {
                                // Braces mark a JSON envelope; any other content takes the
                                // single-layer branch at the end.
                                if (zxx.Contains("{") & zxx.Contains("}"))
                                {
                                    Dictionary<string, string> blog1 = JsonConvert.DeserializeObject<Dictionary<string, string>>(zxx);
                                    if (blog1 != null)
                                    {
                                        if (blog1.Count > 1)
                                        {
                                            string encdata = "";
                                            string dcertHash = "";
                                            string dcertSerial = "";
                                            byte[] bcertkey = new byte[] { };
                                            string bcertkeyS = "";
                                            encdata = blog1["encdata"];
                                            if (encdata == null)
                                                encdata = "";
                                            if (encdata != "")
                                            {
                                                dcertHash = blog1["hash"];
                                                dcertSerial = blog1["serial"];
                                                bcertkeyS = blog1["key"];
                                                if (bcertkeyS != null)
                                                {
                                                    if (bcertkeyS != "")
                                                    {
                                                        bcertkey = Convert.FromBase64String(bcertkeyS);
                                                        if (bcertkey != null)
                                                        {
                                                            if (bcertkey.Length > 10)
                                                            {
                                                                X509Certificate2 currentcert = null;
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                // Same certificate lookup order as DecryptData:
                                                                                // serial, serial again, hash, then the fixed-subject
                                                                                // certificate.
                                                                                currentcert = GetEncCertificateBySerial(dcertSerial);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                { }
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                currentcert = GetEncCertificateBySerial(dcertSerial);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                { }
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                currentcert = GetEncCertificateByHash(dcertHash);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                { }
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                string subj = "MiteTia_TOTP";
                                                                                byte[] bpfx = null;
                                                                                currentcert = GetEncCertificate(subj, ref bpfx);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                { }

                                                                // Throws when no certificate was found or it has no
                                                                // RSA private key; the outer catch then returns an
                                                                // empty dictionary.
                                                                byte[] decRaw = ((RSA)currentcert.PrivateKey).Decrypt(bcertkey, RSAEncryptionPadding.Pkcs1);
                                                                string keydec = System.Text.Encoding.UTF8.GetString(decRaw);

                                                                // First AES layer, keyed with the password unwrapped
                                                                // from the certificate.
                                                                string ksdec = PlainHelper.AES_Decrypt(encdata, keydec);
                                                                if (ksdec != null)
                                                                {
                                                                    if (ksdec != "")
                                                                    {
                                                                        // Unlike DecryptData, the first layer's output is
                                                                        // never parsed on its own. Only the second layer,
                                                                        // keyed with the upper-cased opin, can produce the
                                                                        // result, so envelope files need both the
                                                                        // certificate and the right opin. Upper-casing makes
                                                                        // "ab12" and "AB12" the same key.
                                                                        string ksout = PlainHelper.AES_Decrypt(ksdec, opin.ToUpper().Trim());
                                                                        if (ksout != null)
                                                                        {
                                                                            if (ksout != "")
                                                                            {
                                                                                if (ksout.Contains("{") & ksout.Contains("}"))
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        retblog = JsonConvert.DeserializeObject<Dictionary<string, string>>(ksout);
                                                                                    }
                                                                                    catch (Exception ex)
                                                                                    {
                                                                                        retblog = new Dictionary<string, string>();
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Non-envelope files are one AES layer keyed with the
                                    // upper-cased opin.
                                    string ksout = PlainHelper.AES_Decrypt(zxx, opin.ToUpper().Trim());
                                    if (ksout != null)
                                    {
                                        if (ksout != "")
                                        {
                                            if (ksout.Contains("{") & ksout.Contains("}"))
                                            {
                                                try
                                                {
                                                    retblog = JsonConvert.DeserializeObject<Dictionary<string, string>>(ksout);
                                                }
                                                catch (Exception ex)
                                                {
                                                    retblog = new Dictionary<string, string>();
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retblog = new Dictionary<string, string>();
            }
            return retblog;
        }

        /// <summary>
        /// Loads the 2FA file for a user, card-specific when a serial is given, through
        /// Get2FAUserFile with its existence fallback on. The file must be a JSON envelope. Its key
        /// is RSA-decrypted with a certificate found by serial, hash or fixed subject, and encdata
        /// is decrypted with a single AES layer and no opin. The decrypted JSON supplies fields
        /// that AuthenticatedUser reads, such as totpkey, action, requireboth and cardserial. Each
        /// failure is logged and gives an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> LoadAndDecryptData2FA(string useUser = "", string usedCardSerial="")
        {
            Dictionary<string, string> retblog = new Dictionary<string, string>();
            if (useUser == null)
                useUser = "";
            if (useUser.Trim() == "")
                useUser = "";
            try
            {
                if (useUser.Trim() != "")
                {
                    if (!useUser.Contains(@"\"))
                    {
                        // A bare name is qualified with the machine name, matching how the 2FA
                        // file names are built.
                        useUser = Environment.MachineName + @"\" + useUser;
                    }
                }
            }
            catch (Exception ex)
            {
                MiroFensario.TOTPHelper.WriteLog("LoadAndDecryptData2FA Error: " + ex.Message);
            }
            try
            {
                // true makes Get2FAUserFile fall back from a missing card file to the user's
                // generic .token file.
                string FileLocation2FA = Get2FAUserFile(useUser, usedCardSerial, true);
                if (FileLocation2FA != null)
                {
                    if (System.IO.File.Exists(FileLocation2FA))
                    {
                        // Logs the chosen path, which shows whether the card-specific or the
                        // generic file was used.
                        MiroFensario.TOTPHelper.WriteLog("Reading: " + FileLocation2FA);
                        string zxx = System.IO.File.ReadAllText(FileLocation2FA);
                        if (zxx != null)
                        {
                            if (zxx != "")
                            {
                                // Only JSON envelopes are supported here; any other content is
                                // logged as not json and yields an empty result.
                                if (zxx.Contains("{") & zxx.Contains("}"))
                                {
                                    Dictionary<string, string> blog1 = JsonConvert.DeserializeObject<Dictionary<string, string>>(zxx);
                                    if (blog1 != null)
                                    {
                                        if (blog1.Count > 1)
                                        {
                                            string encdata = "";
                                            string dcertHash = "";
                                            string dcertSerial = "";
                                            byte[] bcertkey = new byte[] { };
                                            string bcertkeyS = "";
                                            encdata = blog1["encdata"];
                                            if (encdata == null)
                                                encdata = "";
                                            if (encdata != "")
                                            {
                                                dcertHash = blog1["hash"];
                                                
                                                // Null hash and serial values become empty strings,
                                                // and a non-empty serial is logged.
                                                if (dcertHash == null)
                                                {
                                                    dcertHash = "";
                                                }
                                                dcertSerial = blog1["serial"];
                                                if (dcertSerial == null)
                                                {
                                                    dcertSerial = "";
                                                }
                                                if (dcertSerial != "")
                                                {
                                                    MiroFensario.TOTPHelper.WriteLog("Found Serial: " + dcertSerial);
                                                }
                                                bcertkeyS = blog1["key"];
                                                if (bcertkeyS != null)
                                                {
                                                    if (bcertkeyS != "")
                                                    {
                                                        bcertkey = Convert.FromBase64String(bcertkeyS);
                                                        if (bcertkey != null)
                                                        {
                                                            if (bcertkey.Length > 10)
                                                            {
                                                                // Same lookup order as the other decryptors, with
                                                                // each failed attempt logged separately.
                                                                X509Certificate2 currentcert = null;
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                currentcert = GetEncCertificateBySerial(dcertSerial);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    MiroFensario.TOTPHelper.WriteLog("GetEncCertificateBySerial failed 1: " + ex.Message);
                                                                }
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                currentcert = GetEncCertificateBySerial(dcertSerial);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    MiroFensario.TOTPHelper.WriteLog("GetEncCertificateBySerial failed 2: " + ex.Message);
                                                                }
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                currentcert = GetEncCertificateByHash(dcertHash);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    MiroFensario.TOTPHelper.WriteLog("GetEncCertificateByHash failed 1: " + ex.Message);
                                                                }
                                                                try
                                                                {
                                                                    if (currentcert == null)
                                                                    {
                                                                        if (dcertSerial != null)
                                                                        {
                                                                            if (dcertSerial != "")
                                                                            {
                                                                                string subj = "MiteTia_TOTP";
                                                                                byte[] bpfx = null;
                                                                                currentcert = GetEncCertificate(subj, ref bpfx);
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    MiroFensario.TOTPHelper.WriteLog("GetEncCertificate failed: " + ex.Message);
                                                                }
                                                                byte[] decRaw = new byte[] { };
                                                                try
                                                                {
                                                                    // A decryption failure is logged and leaves decRaw
                                                                    // empty, and the method continues to the AES step
                                                                    // instead of stopping.
                                                                    decRaw = ((RSA)currentcert.PrivateKey).Decrypt(bcertkey, RSAEncryptionPadding.Pkcs1);
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    MiroFensario.TOTPHelper.WriteLog("privateKey.Decrypt failed: " + ex.Message);
                                                                }
                                                                string keydec = System.Text.Encoding.UTF8.GetString(decRaw);

                                                                // Single AES layer whose output is parsed directly
                                                                // as JSON, unlike the two-layer envelope files read
                                                                // by LoadAndDecryptData.
                                                                string ksdec = PlainHelper.AES_Decrypt(encdata, keydec);
                                                                if (ksdec != null)
                                                                {
                                                                    if (ksdec != "")
                                                                    {
                                                                        string ksout = ksdec;
                                                                        if (ksout != null)
                                                                        {
                                                                            if (ksout != "")
                                                                            {
                                                                                if (ksout.Contains("{") & ksout.Contains("}"))
                                                                                {
                                                                                    try
                                                                                    {
                                                                                        retblog = JsonConvert.DeserializeObject<Dictionary<string, string>>(ksout);
                                                                                    }
                                                                                    catch (Exception ex)
                                                                                    {
                                                                                        MiroFensario.TOTPHelper.WriteLog("DeserializeObject of decrypted failed: " + ex.Message);
                                                                                        retblog = new Dictionary<string, string>();
                                                                                    }
                                                                                }
                                                                                else
                                                                                {
                                                                                    MiroFensario.TOTPHelper.WriteLog("AES Decrypt not json");
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    else
                                                                    {
                                                                        MiroFensario.TOTPHelper.WriteLog("AES Decrypt empty");
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    MiroFensario.TOTPHelper.WriteLog("AES Decrypt empty");
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            MiroFensario.TOTPHelper.WriteLog(FileLocation2FA + " dictionary is empty");
                                        }
                                    }
                                    else
                                    {
                                        MiroFensario.TOTPHelper.WriteLog(FileLocation2FA + " dictionary is empty");
                                    }
                                }
                                else
                                {
                                    MiroFensario.TOTPHelper.WriteLog(FileLocation2FA + " is not json");
                                }
                            }
                            else
                            {
                                MiroFensario.TOTPHelper.WriteLog(FileLocation2FA + " is empty");
                            }
                        }
                        else
                        {
                            MiroFensario.TOTPHelper.WriteLog(FileLocation2FA + " is empty");
                        }
                    }
                    else
                    {
                        MiroFensario.TOTPHelper.WriteLog(FileLocation2FA + " does not exist");
                    }
                }
                else
                {
                    MiroFensario.TOTPHelper.WriteLog("Datafile is nothing");
                }
            }
            catch (Exception ex)
            {
                MiroFensario.TOTPHelper.WriteLog("LoadAndDecryptData2FA Error: " + ex.Message);
                // An exception is logged and the result is reset to an empty dictionary.
                retblog = new Dictionary<string, string>();
            }
            return retblog;
        }
        /// <summary>
        /// Writes default MQTT settings to the registry when the current ones look unset. The node
        /// server address is replaced with a fixed host name unless it is localhost or contains a
        /// dot. Each port below 1025 is replaced: 1883 for the plain port, 2883 for the SSL port.
        /// Each setting has its own try, so one failure does not stop the others, and all errors
        /// are ignored.
        /// </summary>
        static void SetMQTTKeys()
        {
            try
            {
                // Set Default , Will not overwrite ****************************************
                string nodeaddress = "";
                nodeaddress = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\NodeServerAddress", true, false);
                if (nodeaddress == null)
                    nodeaddress = "";
                // "LOCALHOST" is kept because of ToLower, and a name containing a dot is kept.
                // "myserver" or an empty value is replaced.
                if ((nodeaddress.ToLower() != "localhost" & nodeaddress.Contains(".") == false))
                {
                    nodeaddress = "mqtt.example";
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\NodeServerAddress", true, false, nodeaddress);
                }
            }
            catch (Exception ex)
            {
                // Ignore      
            }

            try
            {
                string valus = "";
                Int32 intValue = 0;
                // Set Default , Will not overwrite ****************************************
                valus = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\MQTT_port", true, false);
                // A missing value becomes "0", and text that does not convert leaves intValue at
                // 0, so both count as unset.
                if (valus == null)
                    valus = "0";
                try
                {
                    intValue = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(valus);
                }
                catch (Exception ex)
                {
                    // Ignore
                }
                // Ports 0 to 1024, which include unset, are replaced with 1883, the standard MQTT
                // port; so 80 is reset while 8883 is kept.
                if ((intValue < 1025))
                {
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\MQTT_port", true, true, Microsoft.VisualBasic.CompilerServices.Conversions.ToString(1883));
                }
            }
            catch (Exception ex)
            {
                // Ignore      
            }

            try
            {
                string valus = "";
                Int32 intValue = 0;
                // Set Default , Will not overwrite ****************************************
                valus = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\MQTTSSL_port", true, false);
                if (valus == null)
                    valus = "0";
                try
                {
                    intValue = Microsoft.VisualBasic.CompilerServices.Conversions.ToInteger(valus);
                }
                catch (Exception ex)
                {
                    // Ignore
                }
                // Same rule for the SSL port, with 2883 as the replacement.
                if ((intValue < 1025))
                {
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\MQTTSSL_port", true, true, Microsoft.VisualBasic.CompilerServices.Conversions.ToString(2883));
                }
            }
            catch (Exception ex)
            {
                // Ignore      
            }
        }
        /// <summary>
        /// Decodes Base32 text to bytes with OtpNet after trimming. Null, empty or invalid input
        /// gives an empty array. The by-reference argument is only read, never reassigned.
        /// </summary>
        public static byte[] B32Decode(ref string base32String)
        {
            byte[] ret = new byte[] { };
            try
            {
                if (base32String != null)
                {
                    if (base32String != "")
                    {
                        ret = Base32Encoding.ToBytes(base32String.Trim());
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return ret;
        }
        /// <summary>
        /// Builds an otpauth URI for a TOTP account with OtpNet's OtpUri from the Base32 secret,
        /// account name, issuer, hash mode, digit count and period. The defaults of SHA-1, six
        /// digits and 30 seconds match VerifyTOTP's defaults. It returns an empty string when
        /// OtpUri rejects the arguments, and the by-reference arguments are only read.
        /// </summary>
        public static string GenerateURI(ref string Base32Key, ref string user, ref string issuer, OtpNet.OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30)
        {
            string uri = "";
            try
            {
                var otpauthUrl = new OtpUri(OtpType.Totp, Base32Key, user, issuer, algorithm, digits, period);
                uri = otpauthUrl.ToString();
            }
            catch (Exception ex)
            { }
            return uri;
        }
        /// <summary>
        /// Shows an enrollment QR code. It builds the URI with GenerateURI, renders it through
        /// qr.GeneratePicture, with the embedded resource image when useEmbeddedPNG is set and none
        /// otherwise, and shows the bitmap in a qrshow window. Nothing is shown when the URI is
        /// empty or rendering returns null, and errors are swallowed.
        /// </summary>
        public static void ShowQrBox(ref string Base32Key, ref string user, ref string issuer, OtpNet.OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, bool DoModal = true, bool useEmbeddedPNG = true)
        {
            MiroFensario.qrshow qr = null;
            try
            {
                string uri = GenerateURI(ref Base32Key, ref user, ref issuer, algorithm, digits, period);
                if(uri != null)
                {
                    if(uri != "")
                    {
                        try
                        {
                            Bitmap bmp = null;
                            // The resource image is passed as the second argument only when
                            // requested; otherwise null is passed.
                            if (useEmbeddedPNG)
                            {
                                bmp = MiroFensario.qr.GeneratePicture(uri, MiroFensario.My.Resources.Resources.mitetia, 20);
                            }
                            else
                            {
                                bmp = MiroFensario.qr.GeneratePicture(uri, null, 20);
                            }
                            if (bmp != null)
                            {
                                qr = new MiroFensario.qrshow(ref bmp, 320);
                                // ShowDialog is used when DoModal is set, Show otherwise.
                                if (!DoModal)
                                {
                                    qr.Show();
                                }
                                else
                                {
                                    qr.ShowDialog();
                                }
                            }
                        }
                        catch (Exception ex)
                        { }
                    }
                }
            }
            catch (Exception ex)
            { }

        }
        /// <summary>
        /// Same URI and rendering steps as ShowQrBox, but returns the bitmap instead of showing it.
        /// The result is null when the URI is empty or rendering throws.
        /// </summary>
        public static Bitmap QRBitmap(ref string Base32Key, ref string user, ref string issuer, OtpNet.OtpHashMode algorithm = OtpHashMode.Sha1, int digits = 6, int period = 30, bool useEmbeddedPNG = true)
        {
            Bitmap bmp = null;
            try
            {
                string uri = GenerateURI(ref Base32Key, ref user, ref issuer, algorithm, digits, period);
                if (uri != null)
                {
                    if (uri != "")
                    {
                        try
                        {
                            if (useEmbeddedPNG)
                            {
                                bmp = MiroFensario.qr.GeneratePicture(uri, MiroFensario.My.Resources.Resources.mitetia, 20);
                            }
                            else
                            {
                                bmp = MiroFensario.qr.GeneratePicture(uri, null, 20);
                            }
                        }
                        catch (Exception ex)
                        { }
                    }
                }
            }
            catch (Exception ex)
            { }
            return bmp;
        }
        /// <summary>
        /// Checks a submitted code against a Base32 secret with OtpNet. The secret is decoded after
        /// trimming, and a Totp is built with the given size, step and hash mode. The code is
        /// accepted within WindowCount steps before or after the current one. With the defaults (30
        /// seconds, window 1), codes from the previous, current and next steps pass;
        /// AuthenticatedUser passes 2, widening that to five steps. Any exception, such as a null
        /// or invalid secret, gives false.
        /// </summary>
        public static bool VerifyTOTP(string Secret, string TOTPToken, int step = 30, OtpNet.OtpHashMode mode = OtpHashMode.Sha1, int totpSize=6, int WindowCount=1)
        {
            bool isok = false;
            try
            {
                long timeStepMatched = 0;
                var secretKey = OtpNet.Base32Encoding.ToBytes(Secret.Trim());
                
                var otp = new OtpNet.Totp(secretKey, totpSize: totpSize, step: step, mode: mode);
                var window = new VerificationWindow(previous: WindowCount, future: WindowCount);
                // The matched time step is written to timeStepMatched but not returned, so callers
                // learn only whether the code passed.
                isok = otp.VerifyTotp(TOTPToken, out timeStepMatched, window: window);
            }
            catch (Exception ex)
            { }
            return isok;
        }
    }
}
