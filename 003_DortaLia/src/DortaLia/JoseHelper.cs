// FILE: src/DortaLia/JoseHelper.cs
using System;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Windows.Forms;


using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;


namespace DortaLia
{
    /// <summary>
    /// Holds static state for the helper: a URL string, two lock objects, and the last refill
    /// address and saved data.
    /// </summary>
    internal sealed class JoseHelper
    {
        private static string URL = "";
        private static readonly object SDlock = new();
        private static readonly object refillblock = new();
        private static string LastRefillAddress = "";
        private static string LastSaveData = "";

        /// <summary>
        /// A new P-256 key pair: X and Y of the public point and the private D, 32 bytes each, and
        /// F, the public key as DER SubjectPublicKeyInfo (the key bytes jose.ValidateToken hands
        /// back for a token this key signed).
        /// </summary>
        internal static bool GenerateECCKeys(ref byte[] X, ref byte[] Y, ref byte[] D, ref byte[] F)
        {
            bool retval = false;
            try
            {
                var generator = new ECKeyPairGenerator();
                generator.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
                AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
                var pub = (ECPublicKeyParameters)pair.Public;
                var Q = pub.Q.Normalize();
                X = Q.AffineXCoord.GetEncoded();
                Y = Q.AffineYCoord.GetEncoded();
                D = BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)pair.Private).D);
                F = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub).GetDerEncoded();
                retval = true;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return retval;
        }
    }
}
