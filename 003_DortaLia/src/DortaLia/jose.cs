// FILE: src/DortaLia/jose.cs
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;


using Org.BouncyCastle.Asn1.X509;
using System.Runtime.InteropServices;
using System.Web.UI;
using System.IO;
using System.Xml.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Utilities.IO;
using Org.BouncyCastle.Utilities.Encoders;
using Jose;
using System.Web;
using System.Windows.Forms;
using System.Collections.Concurrent;


namespace DortaLia
{
    internal partial class jose
    {
        /// <summary>
        /// Gets the server's P-256 key parts as raw bytes. A first pass tries the in-memory
        /// joseCache, and a second reads three base64url strings from the registry; if any of them
        /// is missing or too short, a fresh key pair is generated and written back. A freshly
        /// generated pair is returned through X, Y and D but is not placed in joseCache, so
        /// joseCache is only filled by a later call that reads the stored strings. It returns true
        /// when usable keys were produced.
        /// </summary>
        internal static bool ServerECCKeys([Optional][DefaultParameterValue(null)] ref byte[] X, [Optional][DefaultParameterValue(null)] ref byte[] Y, [Optional][DefaultParameterValue(null)] ref byte[] D)
        {
            bool result;
            checked
            {
                string LX = "";
                string LY = "";
                string LD = "";
                bool done = false;
                bool retval = false;
                // The cache only counts when all three arrays are longer than 10 bytes. joseCache
                // starts them as empty arrays, so the first call in a process always falls through
                // to the registry.
                if (joseCache.X != null && joseCache.Y != null && joseCache.D != null && joseCache.X.Length > 10 && joseCache.Y.Length > 10 && joseCache.D.Length > 10)
                {
                    X = joseCache.X;
                    Y = joseCache.Y;
                    D = joseCache.D;
                    retval = true;
                    done = true;
                }
                if (!done)
                {
                    // A null registry result is turned into "" so the Trim calls below cannot
                    // throw.
                    LX = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\JOSE\\ECC_X", true, false);
                    if (LX == null)
                        LX = "";
                    LY = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\JOSE\\ECC_Y", true, false);
                    if (LY == null)
                        LY = "";
                    LD = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\JOSE\\ECC_D", true, false);
                    if (LD == null)
                        LD = "";
                    // If even one of the three strings is under 10 characters, all three are
                    // replaced by a new pair. Keeping an old X with a new D would give a
                    // mismatched key.
                    if (LX.Trim().Length < 10 || LY.Trim().Length < 10 || LD.Trim().Length < 10)
                    {
                        byte[] F = null;
                        // GenerateECCKeys writes the new X, Y and D straight into the caller's ref
                        // outputs. The DER public key F is not used here.
                        if (JoseHelper.GenerateECCKeys(ref X, ref Y, ref D, ref F))
                        {
                            retval = true;
                            LX = Jose.Base64Url.Encode(X);
                            LY = Jose.Base64Url.Encode(Y);
                            LD = Jose.Base64Url.Encode(D);
                            // A 32-byte value encodes to 43 base64url characters, so this test
                            // passes for any real key. retval is already true, so the keys are
                            // returned even if the strings were not stored.
                            if (LX.Trim().Length > 10 && LY.Trim().Length > 10 && LD.Trim().Length > 10)
                            {
                                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\JOSE\\ECC_X", true, false, LX);
                                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\JOSE\\ECC_Y", true, false, LY);
                                PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Selravio\\JOSE\\ECC_D", true, false, LD);
                            }
                        }
                    }
                    else
                    {
                        // If decoding produces arrays of 10 bytes or fewer, the outputs still hold
                        // those bytes, but the cache is left alone and the method returns false.
                        X = Jose.Base64Url.Decode(LX);
                        Y = Jose.Base64Url.Decode(LY);
                        D = Jose.Base64Url.Decode(LD);
                        if (LX != null && LY != null && LD != null && X != null && Y != null && D != null && X.Length > 10 && Y.Length > 10 && D.Length > 10)
                        {
                            joseCache.X = X;
                            joseCache.Y = Y;
                            joseCache.D = D;
                            joseCache.X_str = LX;
                            joseCache.Y_str = LY;
                            joseCache.D_str = LD;
                            retval = true;
                        }
                    }
                }
                // Resets the Visual Basic error state so no earlier error is left visible to
                // callers that inspect Err.
                Information.Err().Clear();
                result = retval;
            }
            return result;
        }
        /// <summary>
        /// Splits a JWT into its decoded header and payload (and the payload's claims) and checks
        /// its ES256 signature: against the public point X, Y when the caller gives one, else
        /// against the key the token names in its "jwk" header. True only for a good signature;
        /// then PublicKey holds the signer's key as DER SubjectPublicKeyInfo. D and Passphrase
        /// take no part: no caller's token is checked with a private key or a shared secret.
        /// </summary>
        public static bool ValidateToken(string JWT, ref string Header, ref string Payload, ref Dictionary<string, object> Claims, ref byte[] X, ref byte[] Y, ref byte[] D, string Passphrase, ref byte[] PublicKey)
        {
            bool retval = false;
            try
            {
                // The token is trimmed and must split into exactly three dot-separated parts. Any
                // other count returns false without touching the ref outputs.
                string[] parts = JWT.Trim().Split('.');
                if (parts.Length == 3)
                {
                    // Header, Payload and Claims are set before the signature is checked, so the
                    // caller sees them even when the method returns false.
                    Header = Encoding.UTF8.GetString(Jose.Base64Url.Decode(parts[0]));
                    Payload = Encoding.UTF8.GetString(Jose.Base64Url.Decode(parts[1]));
                    Claims = JsonConvert.DeserializeObject<Dictionary<string, object>>(Payload);
                    JObject head = JObject.Parse(Header);
                    // The caller's X and Y are used as given. The "jwk" header key is used only
                    // when both are null. An empty array is not null: ValidateBearer passes
                    // joseCache.X and joseCache.Y, which start as byte[0], so no jwk fallback
                    // happens and the 32-byte test below fails.
                    byte[] KX = X;
                    byte[] KY = Y;
                    if (X == null && Y == null && head["jwk"] != null)
                    {
                        KX = Jose.Base64Url.Decode((string)head["jwk"]["x"]);
                        KY = Jose.Base64Url.Decode((string)head["jwk"]["y"]);
                    }
                    // The "alg" value must equal "ES256" exactly, with case counted. Both
                    // coordinates must be exactly 32 bytes; a 31-byte x fails here rather than
                    // being padded.
                    if (Operators.CompareString((string)head["alg"], "ES256", false) == 0 && KX != null && KY != null && KX.Length == 32 && KY.Length == 32)
                    {
                        var curve = Org.BouncyCastle.Asn1.X9.ECNamedCurveTable.GetByOid(Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1);
                        var key = new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters("EC", curve.Curve.CreatePoint(new Org.BouncyCastle.Math.BigInteger(1, KX), new Org.BouncyCastle.Math.BigInteger(1, KY)), Org.BouncyCastle.Asn1.Sec.SecObjectIdentifiers.SecP256r1);
                        // PLAIN-ECDSA takes the 64-byte r||s signature that JWS uses for ES256,
                        // not a DER-encoded signature.
                        ISigner verifier = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
                        verifier.Init(false, key);
                        // The signature covers the original base64url text of header and payload
                        // joined by a dot. It is not computed over re-encoded JSON, so any change
                        // to that text breaks verification.
                        byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
                        verifier.BlockUpdate(signed, 0, signed.Length);
                        if (verifier.VerifySignature(Jose.Base64Url.Decode(parts[2])))
                        {
                            // PublicKey is written only on success. On failure it keeps whatever
                            // the caller passed in.
                            PublicKey = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).GetDerEncoded();
                            retval = true;
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                // Any throw, such as bad base64, invalid JSON, a missing jwk "x" or a point not on
                // the curve, makes the result false. Header and Payload may already have been
                // filled by then.
                ProjectData.SetProjectError(ex1);
                Exception ex2 = ex1;
                retval = false;
                ProjectData.ClearProjectError();
            }
            return retval;
        }
        /// <summary>
        /// Base64url text of the bytes, without padding.
        /// </summary>
        public static string EncodeBase64(byte[] Data)
        {
            return Jose.Base64Url.Encode(Data);
        }
        /// <summary>
        /// Checks a token using only the key in its own "jwk" header, because no X or Y is passed
        /// to ValidateToken, then reads the mAuthId, app and phone claims. The result is
        /// ValidateToken's verdict. The claims are still filled when the signature fails, as long
        /// as the payload passes the JSON shape check. PayloadObject is a by-value parameter, so
        /// the parsed payload stays inside this method, while HeaderObject does reach the caller.
        /// </summary>
        public static bool AnalyseBearer(string TheTokenB64, ref string Header, ref string Payload, [Optional][DefaultParameterValue("")] ref string mAuthId, [Optional][DefaultParameterValue("")] ref string Phone, [Optional][DefaultParameterValue("")] ref string app, [Optional][DefaultParameterValue(null)] object PayloadObject, [Optional][DefaultParameterValue(null)] ref object HeaderObject)
        {
            bool result2;
            try
            {
                string str1 = TheTokenB64;
                string Header1 = Header;
                string Payload1 = Payload;
                Dictionary<string, object> PayloadJSON = null;
                byte[] PrivKeyX = null;
                byte[] PrivKeyY = null;
                byte[] ServerKey = null;
                string ServerPassphrase = "";
                byte[] SharedSecret = null;
                // X and Y are null here, so ValidateToken takes the key from the token's jwk
                // header. The last three arguments only satisfy its signature.
                bool result1 = ValidateToken(str1, ref Header1, ref Payload1, ref PayloadJSON, ref PrivKeyX, ref PrivKeyY, ref ServerKey, ServerPassphrase, ref SharedSecret);
                string str2 = Header1;
                Header = str2;
                string str3 = Payload1;
                Payload = str3;
                // Shape check: the payload must contain "{", "}", ":" and a double quote. InStr
                // returns a 1-based position or 0, which is compared as text against "0". For
                // example, "{}" has no ":" and is rejected, which clears Header and Payload and
                // returns false.
                if (Payload != null && Operators.CompareString(Payload, "", false) != 0 && (Operators.CompareString(Strings.InStr(Payload, "{", CompareMethod.Binary).ToString(), "0", false) != 0 & Operators.CompareString(Strings.InStr(Payload, "}", CompareMethod.Binary).ToString(), "0", false) != 0 & Operators.CompareString(Strings.InStr(Payload, ":", CompareMethod.Binary).ToString(), "0", false) != 0) & Operators.CompareString(Strings.InStr(Payload, "\"", CompareMethod.Binary).ToString(), "0", false) != 0)
                {
                    PayloadObject = JsonConvert.DeserializeObject(Payload);
                    if (PayloadObject != null)
                    {
                        // The header must also parse to a non-null object before any claim is
                        // read.
                        HeaderObject = JsonConvert.DeserializeObject(Header);
                        if (HeaderObject != null)
                        {
                            try
                            {
                                // A missing claim makes the lookup yield null, so ToString throws.
                                // Each claim therefore has its own try, so a missing one becomes
                                // "" without stopping the others.
                                mAuthId = NewLateBinding.LateIndexGet(PayloadObject, new object[1]
                                {
                                "mAuthId"
                                }, null).ToString();
                                if (mAuthId == null)
                                    mAuthId = "";
                                ProjectData.ClearProjectError();
                            }
                            catch (Exception ex1)
                            {
                                ProjectData.SetProjectError(ex1);
                                Exception ex2 = ex1;
                                mAuthId = "";
                                ProjectData.ClearProjectError();
                            }
                            try
                            {
                                app = NewLateBinding.LateIndexGet(PayloadObject, new object[1]
                                {
                                "app"
                                }, null).ToString();
                                if (app == null)
                                    app = "";
                                ProjectData.ClearProjectError();
                            }
                            catch (Exception ex1)
                            {
                                ProjectData.SetProjectError(ex1);
                                Exception ex2 = ex1;
                                app = "";
                                ProjectData.ClearProjectError();
                            }
                            try
                            {
                                Phone = NewLateBinding.LateIndexGet(PayloadObject, new object[1]
                                {
                                "phone_number"
                                }, null).ToString();
                                if (Phone == null)
                                    Phone = "";
                                ProjectData.ClearProjectError();
                            }
                            catch (Exception ex1)
                            {
                                ProjectData.SetProjectError(ex1);
                                Exception ex2 = ex1;
                                Phone = "";
                                ProjectData.ClearProjectError();
                            }
                            // "phone_number" is tried first; "phone" is read only when that left
                            // Phone empty.
                            if (Operators.CompareString(Phone, "", false) == 0)
                            {
                                try
                                {
                                    Phone = NewLateBinding.LateIndexGet(PayloadObject, new object[1]
                                    {
                                    "phone"
                                    }, null).ToString();
                                    if (Phone == null)
                                        Phone = "";
                                    ProjectData.ClearProjectError();
                                }
                                catch (Exception ex1)
                                {
                                    ProjectData.SetProjectError(ex1);
                                    Exception ex2 = ex1;
                                    Phone = "";
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                        else
                        {
                            Payload = "";
                            Header = "";
                            result1 = false;
                        }
                    }
                    else
                    {
                        Payload = "";
                        Header = "";
                        result1 = false;
                    }
                }
                else
                {
                    // Every failure of the shape or parse checks clears Header and Payload and
                    // forces the result to false, even if the signature was valid.
                    Payload = "";
                    Header = "";
                    result1 = false;
                }
                result2 = result1;
            }
            catch (Exception ex1)
            {
                // Any unexpected throw also clears Header and Payload and returns false.
                ProjectData.SetProjectError(ex1);
                Exception ex2 = ex1;
                Payload = "";
                Header = "";
                bool result1 = false;
                ProjectData.ClearProjectError();
                result2 = result1;
            }
            return result2;
        }
        
        /// <summary>
        /// Validates a bearer against the cached server X and Y and fills the optional claim
        /// outputs. Returns true once the token passed validation, the JSON shape check and claim
        /// reading, even when it is later found expired.
        /// </summary>
        public static bool ValidateBearer(ref string bearer, ref string bearerplain, ref object bearerobject, [Optional][DefaultParameterValue("")] ref string uname, [Optional][DefaultParameterValue("")] ref string scope, [Optional][DefaultParameterValue("")] ref string state, [Optional][DefaultParameterValue("")] ref string exp, [Optional][DefaultParameterValue("")] ref string auth_time, [Optional][DefaultParameterValue("")] ref string response_type, [Optional][DefaultParameterValue("")] ref string iat, [Optional][DefaultParameterValue("")] ref string client_id)
        {
            bool result;
            checked
            {
                string a = "";
                string b = "";
                Dictionary<string, object> JObj = null;
                byte[] d = Array.Empty<byte>();
                byte[] f = null;
                bool done = false;
                // CompareString treats null as equal to "", so this turns a null bearer into ""
                // and leaves "" unchanged.
                if (Operators.CompareString(bearer,null, false) == 0)
                    bearer = "";
                try
                {
                    // The chain stops at the first failure. The bearer must be non-blank, must
                    // verify against the cached server X and Y, and its payload must pass the same
                    // "{", "}", ":" and quote test used in AnalyseBearer. The cache must already
                    // hold 32-byte coordinates, which are loaded by ServerECCKeys reading stored
                    // keys, or every bearer fails. ValidateToken does not write X or Y, so passing
                    // the cache by ref leaves it unchanged.
                    if (bearer != null && Operators.CompareString(bearer.Trim(), "", false) != 0 && ValidateToken(bearer, ref a, ref b, ref JObj, ref joseCache.X, ref joseCache.Y, ref d, "", ref f) && b != null && Operators.CompareString(b.Trim(), "", false) != 0 && Operators.CompareString(Strings.InStr(b, "{", CompareMethod.Binary).ToString(), "0", false) != 0 && Operators.CompareString(Strings.InStr(b, "}", CompareMethod.Binary).ToString(), "0", false) != 0 && Operators.CompareString(Strings.InStr(b, ":", CompareMethod.Binary).ToString(), "0", false) != 0 & Operators.CompareString(Strings.InStr(b, "\"", CompareMethod.Binary).ToString(), "0", false) != 0)
                    {
                        // The result becomes true here, before the claims are read and before
                        // expiry is checked.
                        done = true;
                        bearerplain = b;
                        bearerobject = JsonConvert.DeserializeObject(b);
                        if (bearerobject != null && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                        {
                    "scope"
                        }, null) != null)
                        {
                            // str keeps the raw text of the scope. For a JSON array this is the
                            // formatted array text, and for a plain string it is the string
                            // itself.
                            string str = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                        "scope"
                            }, null).ToString();
                            object scopepart = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                        "scope"
                            }, null);
                            if (scopepart != null)
                            {
                                try
                                {
                                    // Only an array-like value exposes a count. For a plain string
                                    // scope the late-bound lookup throws and is caught, which
                                    // leaves scope as it was.
                                    if (Operators.ConditionalCompareObjectGreater(NewLateBinding.LateGet(scopepart, null, "count", new object[0], null, null, null), 0, false))
                                    {
                                        // The caller's scope is discarded once the array has
                                        // elements. For example, ["openid","profile"] becomes
                                        // "openid profile", and blank elements are skipped.
                                        scope = "";
                                        IEnumerator enumerator = ((IEnumerable)scopepart).GetEnumerator();
                                        try
                                        {
                                            while (enumerator.MoveNext())
                                            {
                                                string tmpscopepart = Conversions.ToString(enumerator.Current);
                                                if (tmpscopepart != null && Operators.CompareString(tmpscopepart.Trim(), "", false) != 0)
                                                {
                                                    if (Operators.CompareString(scope.Trim(), "", false) == 0)
                                                        scope = tmpscopepart;
                                                    else
                                                        scope = scope + " " + tmpscopepart;
                                                }
                                            }
                                            ProjectData.ClearProjectError();
                                        }
                                        finally
                                        {
                                            if (enumerator is IDisposable)
                                                (enumerator as IDisposable).Dispose();
                                        }
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    ProjectData.SetProjectError(ex1);
                                    Exception ex2 = ex1;
                                    ProjectData.ClearProjectError();
                                }
                            }
                            // This falls back to the raw text when no list was built. A string
                            // scope "read write" is copied as is, but an array whose elements are
                            // all blank yields its JSON text.
                            if (Operators.CompareString(scope.Trim(), "", false) == 0 & Operators.CompareString(str, "", false) != 0)
                                scope = str;
                        }
                        // Each of these claims is copied only when present. A missing claim leaves
                        // the caller's value in place rather than clearing it.
                        if (bearerobject != null && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                        {
                    "response_type"
                        }, null) != null)
                            response_type = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                        "response_type"
                            }, null).ToString();
                        if (bearerobject != null && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                        {
                    "state"
                        }, null) != null)
                            state = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                        "state"
                            }, null).ToString();
                        if (bearerobject != null && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                        {
                    "exp"
                        }, null) != null)
                            exp = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                        "exp"
                            }, null).ToString();
                        if (bearerobject != null && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                        {
                    "auth_time"
                        }, null) != null)
                            auth_time = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                        "auth_time"
                            }, null).ToString();
                        if (bearerobject != null && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                        {
                    "iat"
                        }, null) != null)
                            iat = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                        "iat"
                            }, null).ToString();
                        
                        // uname is filled only when the caller left it blank: "username" is tried
                        // first, then "sub".
                        if (bearerobject != null)
                        {
                            if (uname == null)
                                uname = "";
                            if (Operators.CompareString(uname.Trim(), "", false) == 0 && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                    "username"
                            }, null) != null)
                                uname = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                                {
                        "username"
                                }, null).ToString();
                            if (Operators.CompareString(uname.Trim(), "", false) == 0 && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                    "sub"
                            }, null) != null)
                                uname = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                                {
                        "sub"
                                }, null).ToString();
                        }

                        // client_id is likewise filled from the claim only when the caller left it
                        // blank.
                        if (bearerobject != null)
                        {
                            if (client_id == null)
                                client_id = "";
                            if (Operators.CompareString(client_id.Trim(), "", false) == 0 && NewLateBinding.LateIndexGet(bearerobject, new object[1]
                            {
                    "client_id"
                            }, null) != null)
                                client_id = NewLateBinding.LateIndexGet(bearerobject, new object[1]
                                {
                        "client_id"
                                }, null).ToString();
                        }

                        // exp is compared as a whole number against the value
                        // joseconsts.UnixTimestampSTR(0L) returns, and an exp equal to that value
                        // counts as expired. A non-numeric exp makes ToLong throw, and the catch
                        // below turns the result false.
                        if (exp != null && Operators.CompareString(exp.Trim(), "", false) != 0 && Conversions.ToLong(exp) <= Conversions.ToLong(joseconsts.UnixTimestampSTR(0L)))
                        {
                            // An expired bearer clears only these three outputs. The claim outputs
                            // keep their values and the method still returns true.
                            bearerobject = (object)null;
                            bearer = "";
                            bearerplain = "";
                        }
                    }
                }
                catch (Exception ex1)
                {
                    // A throw at any step, even after done was set, turns the result false.
                    ProjectData.SetProjectError(ex1);
                    Exception ex2 = ex1;
                    done = false;
                    ProjectData.ClearProjectError();
                }
                result = done;
            }
            return result;
        }
        /// <summary>
        /// Builds a space-separated scope from the "scope" claim of an already parsed token. A
        /// plain string without commas, braces or quotes is taken as is. An array is joined element
        /// by element. The caller's scope is overwritten only when the result is non-blank and has
        /// no comma. A missing claim leaves scopepart1 null and scope untouched.
        /// </summary>
        internal static void parsescope(ref object JObj, [Optional][DefaultParameterValue("")] ref string scope)
        {
            if (JObj != null)
            {
                string ProcessedScope = "";
                string Rawscope = "";
                object scopepart1 = null;
                try
                {
                    scopepart1 = RuntimeHelpers.GetObjectValue(NewLateBinding.LateIndexGet(JObj, new object[1]
                    {
                "scope"
                    }, null));
                    Rawscope = scopepart1.ToString();
                    // The raw text of an array contains quotes and brackets, so arrays fail this
                    // test and go to the enumeration below.
                    if (Rawscope != null && Operators.CompareString(Strings.InStr(Rawscope, ",", CompareMethod.Binary).ToString(), "0", false) == 0 && Operators.CompareString(Strings.InStr(Rawscope, "{", CompareMethod.Binary).ToString(), "0", false) == 0 && Operators.CompareString(Strings.InStr(Rawscope, "\"", CompareMethod.Binary).ToString(), "0", false) == 0)
                        ProcessedScope = Rawscope;
                    ProjectData.ClearProjectError();
                }
                catch (Exception ex1)
                {
                    ProjectData.SetProjectError(ex1);
                    Exception ex2 = ex1;
                    ProcessedScope = "";
                    ProjectData.ClearProjectError();
                }
                if (scopepart1 != null & Operators.CompareString(ProcessedScope.Trim(), "", false) == 0)
                {
                    try
                    {
                        // For example, ["read","write"] yields "read write". A plain string has no
                        // count, so the throw is caught and ProcessedScope stays "".
                        if (Operators.ConditionalCompareObjectGreater(NewLateBinding.LateGet(scopepart1, null, "count", new object[0], null, null, null), 0, false))
                        {
                            ProcessedScope = "";
                            IEnumerator enumerator = ((IEnumerable)scopepart1).GetEnumerator();
                            try
                            {
                                while (enumerator.MoveNext())
                                {
                                    string scopepart = Conversions.ToString(enumerator.Current);
                                    if (scopepart != null && Operators.CompareString(scopepart.Trim(), "", false) != 0)
                                    {
                                        if (Operators.CompareString(ProcessedScope.Trim(), "", false) == 0)
                                            ProcessedScope = scopepart;
                                        else
                                            ProcessedScope = ProcessedScope + " " + scopepart;
                                    }
                                }
                                ProjectData.ClearProjectError();
                            }
                            finally
                            {
                                if (enumerator is IDisposable)
                                    (enumerator as IDisposable).Dispose();
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        ProjectData.SetProjectError(ex1);
                        Exception ex2 = ex1;
                        ProjectData.ClearProjectError();
                    }
                }
                // If any element contains a comma, nothing is written back, so the caller keeps
                // its earlier scope.
                if (Operators.CompareString(ProcessedScope.Trim(), "", false) != 0 & Operators.CompareString(Strings.InStr(ProcessedScope, ",", CompareMethod.Binary).ToString(), "0", false) == 0)
                    scope = ProcessedScope;
            }
            Information.Err().Clear();
        }
        /// <summary>
        /// Returns the first half of the SHA-256 of the code, base64url-encoded. The 32-byte hash
        /// gives 32 / 2.0 = 16 bytes, which encode to 22 characters without padding. The text is
        /// read as ASCII, so any non-ASCII character is hashed as "?".
        /// </summary>
        public static string Code2hash(string code)
        {
            SHA256 algorithm = SHA256.Create();
            byte[] bytes = Encoding.ASCII.GetBytes(code);
            byte[] hash = algorithm.ComputeHash(bytes);
            return EncodeBase64(Enumerable.ToArray<byte>(Enumerable.Take<byte>(hash, checked((int)Math.Round(unchecked((double)hash.Length / 2.0))))));
        }
        /// <summary>
        /// Wraps an RSA modulus and exponent, read as unsigned big-endian integers, in a DER
        /// SubjectPublicKeyInfo. Any throw, such as a null modulus, yields an empty array rather
        /// than an exception.
        /// </summary>
        public static byte[] SubjectPublicKey_DER(RSAParameters rsaParameters)
        {
            byte[] publickeybyts = Array.Empty<byte>();
            try
            {
                publickeybyts = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false, new Org.BouncyCastle.Math.BigInteger(1, rsaParameters.Modulus), new Org.BouncyCastle.Math.BigInteger(1, rsaParameters.Exponent))).GetDerEncoded();
            }
            catch (Exception ex1)
            {
                ProjectData.SetProjectError(ex1);
                Exception ex2 = ex1;

                ProjectData.ClearProjectError();
            }

            return publickeybyts;
        }
        /// <summary>
        /// Checks only the time claims and starts from true. It returns false when exp lies more
        /// than 5 minutes in the past, or when nbf lies more than 5 minutes in the future. An empty
        /// or non-JSON payload, missing claims, or a non-positive clock all leave it true.
        /// </summary>
        public static bool ValidateTokenPayload(ref string Payload, [Optional][DefaultParameterValue("")] ref string NBF, [Optional][DefaultParameterValue("")] ref string EXP)
        {
            bool result = true;
            try
            {

                if (Payload == null)
                    Payload = "";
                if (Operators.CompareString(Payload, "", false) != 0 && (Operators.CompareString(Strings.InStr(Payload, "{", CompareMethod.Binary).ToString(), "0", false) != 0 & Operators.CompareString(Strings.InStr(Payload, "}", CompareMethod.Binary).ToString(), "0", false) != 0))
                {
                    object rx = JsonConvert.DeserializeObject(Payload);
                    if (rx != null)
                    {
                        double tstamp = PlainHelper.Unix_Timestamp(0L);
                        if (tstamp > 0.0)
                        {
                            double tstampEXP = 0.0;
                            double tstampNBF = 0.0;
                            double errortoleration = 60.0 * 5.0; // seconds
                            bool parsed;
                            try
                            {
                                // This is a plain substring test, so text such as "expires" also
                                // triggers a lookup. If the "exp" key itself is missing, the read
                                // throws, and the catch leaves EXP empty and the result unchanged.
                                if (Strings.InStr(Payload, "exp", CompareMethod.Binary) != 0)
                                {
                                    EXP = NewLateBinding.LateIndexGet(rx, new object[1]
                                    {
                                "exp"
                                    }, null).ToString();
                                    if (EXP == null)
                                        EXP = "";
                                    if (Operators.CompareString(EXP, "", false) != 0)
                                    {
                                        parsed = false;
                                        tstampEXP = PlainHelper.Str2Double(EXP, ref parsed);
                                        // For example, with a clock of 1,000,000 and a tolerance
                                        // of 300 seconds, an exp of 999,800 passes and an exp of
                                        // 999,600 fails. Zero or negative parsed values are
                                        // ignored.
                                        if (tstampEXP > 0.0 && tstampEXP < tstamp - errortoleration)
                                            result = false;
                                    }
                                }
                            }
                            catch (Exception ex1)
                            {
                                ProjectData.SetProjectError(ex1);
                                Exception ex2 = ex1;
                                EXP = "";
                                ProjectData.ClearProjectError();
                            }
                            // nbf is checked only if exp did not already fail the token.
                            if (result)
                            {
                                try
                                {
                                    if (Strings.InStr(Payload, "nbf", CompareMethod.Binary) != 0)
                                    {
                                        NBF = NewLateBinding.LateIndexGet(rx, new object[1]
                                        {
                                    "nbf"
                                        }, null).ToString();
                                        if (NBF == null)
                                            NBF = "";
                                        if (Operators.CompareString(NBF, "", false) != 0)
                                        {
                                            parsed = false;
                                            tstampNBF = PlainHelper.Str2Double(NBF, ref parsed);
                                            // For example, with a clock of 1,000,000, an nbf of
                                            // 1,000,300 passes and an nbf of 1,000,301 fails.
                                            if (tstampNBF > 0.0 && tstampNBF > tstamp + errortoleration)
                                                result = false;
                                        }
                                    }
                                }
                                catch (Exception ex1)
                                {
                                    ProjectData.SetProjectError(ex1);
                                    Exception ex2 = ex1;
                                    NBF = "";
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex1)
            {
                ProjectData.SetProjectError(ex1);
                Exception ex2 = ex1;
                ProjectData.ClearProjectError();
            }
            return result;
        }
        /// <summary>
        /// Hashes the string's UTF-8 bytes, unlike Code2hash, which uses ASCII. The ref parameter
        /// is only read, and a null string throws from GetBytes.
        /// </summary>
        public static byte[] GenerateSHA256(ref string InputString)
        {
            SHA256 mysha = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(InputString);
            Information.Err().Clear();
            byte[] retval = mysha.ComputeHash(bytes);
            Information.Err().Clear();
            return retval;
        }
        /// <summary>
        /// Hashes the given bytes directly and does not change the array.
        /// </summary>
        public static byte[] GenerateSHA256(ref byte[] InputBytes)
        {
            SHA256 mysha = SHA256.Create();
            Information.Err().Clear();

            byte[] retval = mysha.ComputeHash(InputBytes);
            Information.Err().Clear();
            return retval;
        }
    }
}
