using System.Text;

using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Paddings;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using OBC = Org.BouncyCastle;

namespace crypto
{
    class Security
    {
        /// <summary>
        /// PBKDF2 with HMAC-SHA512 and 2048 iterations. The salt must be Base64. The derived key is
        /// 512 bits, which is 64 bytes or 88 Base64 characters.
        /// </summary>
        public static string ComputeHash(string text, string salt)
        {
            var textBytes = Encoding.UTF8.GetBytes(text);
            var digest = new OBC.Crypto.Digests.Sha512Digest();
            var pbeBytes2engine = new Pkcs5S2ParametersGenerator(digest);
            pbeBytes2engine.Init(
                textBytes,
                OBC.Utilities.Encoders.Base64.Decode(salt),
                2048
            );
            KeyParameter kp = (KeyParameter)pbeBytes2engine.
                GenerateDerivedParameters(digest.GetDigestSize() * 8);
            return OBC.Utilities.Encoders.Base64.ToBase64String(kp.GetKey());
        }
        /// <summary>
        /// The key, IV and cipher text must match those used by Encrypt. A wrong key usually throws
        /// during unpadding rather than returning garbage.
        /// </summary>
        public static string Decrypt(string cipherText, string key, string iv)
        {
            var cipher = CreateCipher(false, key, iv);
            var cipherBytes = OBC.Utilities.Encoders.Base64.Decode(cipherText);
            var plainBytes = cipher.DoFinal(cipherBytes);
            return Encoding.UTF8.GetString(plainBytes, 0, plainBytes.Length);
        }
        public static string Encrypt(string plainText, string key, string iv)
        {
            var cipher = CreateCipher(true, key, iv);
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var cipherBytes = cipher.DoFinal(plainBytes);
            return OBC.Utilities.Encoders.Base64.ToBase64String(cipherBytes);
        }
        /// <summary>
        /// Returns Base64 of size random bytes. For example, 16 bytes gives 24 characters, which
        /// suits a key or IV for CreateCipher.
        /// </summary>
        public static string GenerateText(int size)
        {
            var bytes = new byte[size];
            var random = OBC.Security.SecureRandom.GetInstance("SHA256PRNG", true);
            random.NextBytes(bytes);
            return OBC.Utilities.Encoders.Base64.ToBase64String(bytes);
        }
        private static IBufferedCipher CreateCipher(
            bool isEncryption, string key, string iv)
        {

            // Rijndael with its default 128-bit block in CBC mode. ISO 10126 padding adds 1 to 16
            // bytes, so 5 plain bytes give 16 and 16 give 32. The key must decode to 16, 24 or 32
            // bytes.
            var cip =
                new PaddedBufferedBlockCipher(
                    new CbcBlockCipher(new RijndaelEngine()),
                    new ISO10126d2Padding()
                );
            var keyParameter = new KeyParameter(OBC.Utilities.Encoders.Base64.Decode(key));
            // A non-empty IV must decode to 16 bytes. A null or empty IV passes the key alone.
            var parameters = (iv != null && iv.Length >= 1) ?
                new ParametersWithIV(keyParameter, OBC.Utilities.Encoders.Base64.Decode(iv)) :
                (ICipherParameters)keyParameter;
            cip.Init(isEncryption, parameters);
            return cip;
        }
    }
}
