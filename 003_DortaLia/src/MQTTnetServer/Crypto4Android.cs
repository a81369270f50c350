/*
 * Encrypts text to Base64 and decrypts it back with AES in CBC mode, using a key taken from either
 * a password string or a password byte array. The public static wrappers create a fresh instance
 * for each call, so calls share no state, and any failure becomes an empty string. Encryption
 * hashes the password with SHA-256 to get a 32-byte key and uses the first 16 bytes of that same
 * hash as the IV. It then zero-fills the UTF-8 plaintext to a multiple of 8 bytes before PKCS7
 * padding is applied. Decryption derives the key and IV the same way, removes the PKCS7 padding,
 * strips trailing zero bytes and trims whitespace, so both sides must use identical password
 * bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace MQTTnetServer
{
    internal class Crypto4Android
    {
        public Crypto4Android()
        {

        }

        /// <summary>
        /// Static entry point for a text password, which Encrypt UTF-8 encodes and hashes. Any
        /// exception, including one caused by null data or a null password, ends here as an empty
        /// string.
        /// </summary>
        public static string Encrypt_2b_64(string data, string Password)
        {
            string retVal = "";

            try
            {
                Crypto4Android crypto = new Crypto4Android();
                retVal = crypto.Encrypt2b64(data, Password);
            }
            catch (Exception ex)
            {

            }

            return retVal;
        }

        /// <summary>
        /// Same as the string overload, except that the password bytes are hashed as given. A byte
        /// array equal to the UTF-8 form of a password string therefore yields the same ciphertext
        /// as that string.
        /// </summary>
        public static string Encrypt_2b_64(string data, byte[] Password)
        {
            string retVal = "";

            try
            {
                Crypto4Android crypto = new Crypto4Android();
                retVal = crypto.Encrypt2b64(data, Password);
            }
            catch (Exception ex)
            {

            }

            return retVal;
        }

        /// <summary>
        /// Returns the decrypted text. It returns an empty string when the Base64 is malformed,
        /// when a wrong password breaks the padding check, or when any other step throws.
        /// </summary>
        public static string Decrypt_2b_64(string dataB64, string Password)
        {
            string retVal = "";

            try
            {
                Crypto4Android crypto = new Crypto4Android();
                retVal = crypto.Decrypt(dataB64, Password);
            }
            catch (Exception ex)
            {

            }

            return retVal;
        }

        /// <summary>
        /// Byte-array password counterpart of the decryptor above, with the same empty-string
        /// result on failure.
        /// </summary>
        public static string Decrypt_2b_64(string dataB64, byte[] Password)
        {
            string retVal = "";

            try
            {
                Crypto4Android crypto = new Crypto4Android();
                retVal = crypto.Decrypt(dataB64, Password);
            }
            catch (Exception ex)
            {

            }

            return retVal;
        }

        /// <summary>
        /// The 32-byte SHA-256 digest is exactly the key length AES-256 needs, and its first 16
        /// bytes also serve as the IV.
        /// </summary>
        private byte[] ComputeHash256(byte[] data)
        {
            SHA256Managed sha = new SHA256Managed();
            return sha.ComputeHash(data);
        }

        /// <summary>
        /// Zero-fills up to the next multiple of 32. An array that is already aligned, including an
        /// empty one, is returned itself rather than copied. For example, 40 bytes gives remainder
        /// 8 and a result of 40 + 32 - 8 = 64 bytes.
        /// </summary>
        private byte[] PadByteArrayToMultipleOf32(byte[] inputBytes)
        {
            int remainder = inputBytes.Length % 32;
            if (remainder == 0)
            {
                return inputBytes;
            }

            byte[] padded = new byte[inputBytes.Length + 32 - remainder];
            Array.Copy(inputBytes, padded, inputBytes.Length);
            for (int i = inputBytes.Length; i < padded.Length; i++)
            {
                padded[i] = 0;
            }

            return padded;
        }

        /// <summary>
        /// Same scheme with a 16-byte step: 20 bytes gives remainder 4 and a result of 20 + 16 - 4
        /// = 32 bytes.
        /// </summary>
        private byte[] PadByteArrayToMultipleOf16(byte[] inputBytes)
        {
            int remainder = inputBytes.Length % 16;
            if (remainder == 0)
            {
                return inputBytes;
            }

            byte[] padded = new byte[inputBytes.Length + 16 - remainder];
            Array.Copy(inputBytes, padded, inputBytes.Length);
            for (int i = inputBytes.Length; i < padded.Length; i++)
            {
                padded[i] = 0;
            }

            return padded;
        }

        /// <summary>
        /// Same scheme with an 8-byte step, and this is the variant both Encrypt overloads use: 13
        /// bytes gives remainder 5 and a result of 13 + 8 - 5 = 16 bytes.
        /// </summary>
        private byte[] PadByteArrayToMultipleOf8(byte[] inputBytes)
        {
            int remainder = inputBytes.Length % 8;
            if (remainder == 0)
            {
                return inputBytes;
            }

            byte[] padded = new byte[inputBytes.Length + 8 - remainder];
            Array.Copy(inputBytes, padded, inputBytes.Length);
            for (int i = inputBytes.Length; i < padded.Length; i++)
            {
                padded[i] = 0;
            }

            return padded;
        }

        /// <summary>
        /// Produces the raw ciphertext for the UTF-8 text under the hashed UTF-8 password. Padding
        /// happens twice: first a zero fill to a multiple of 8, then PKCS7 to the 16-byte AES
        /// block. A 13-byte message therefore becomes 16 bytes and then 32 bytes of ciphertext,
        /// because PKCS7 adds a whole block when the length is already a multiple of 16.
        /// </summary>
        private byte[] Encrypt(string data, string Password)
        {
            byte[] key = new byte[0];
            byte[] toEncrypt = new byte[0];
            byte[] IV = new byte[0];

            // If any step here throws, the arrays keep their empty values and the Key or IV
            // assignment below then throws. That exception leaves this method and is caught by
            // Encrypt2b64.
            try
            {
                key = Encoding.UTF8.GetBytes(Password);
                key = ComputeHash256(key);
                toEncrypt = Encoding.UTF8.GetBytes(data);
                toEncrypt = PadByteArrayToMultipleOf8(toEncrypt);
                // Because the IV is taken from the key hash, the same password and text always
                // give the same ciphertext, and Decrypt can rebuild the IV without it being
                // stored.
                Array.Resize(ref IV, 16);
                Array.Copy(key, 0, IV, 0, 16);
            }
            catch (Exception ex)
            {

            }

            using (RijndaelManaged aesAlg = new RijndaelManaged())
            {
                // The 32-byte hash matches the 256-bit size set here, so the Key assignment keeps
                // that size.
                aesAlg.KeySize = 256;
                aesAlg.Key = key;
                aesAlg.IV = IV;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(toEncrypt, 0, toEncrypt.Length);
                        // FlushFinalBlock writes the PKCS7-padded last block; without it, the
                        // final block would be missing from ms.
                        csEncrypt.FlushFinalBlock();
                    }

                    // ToArray still returns the bytes even though disposing the CryptoStream has
                    // closed ms.
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Byte-array password variant of Encrypt; the only difference is that the password bytes
        /// go straight into SHA-256.
        /// </summary>
        private byte[] Encrypt(string data, byte[] Password)
        {
            byte[] key = new byte[0];
            byte[] toEncrypt = new byte[0];
            byte[] IV = new byte[0];

            try
            {
                key = Password;
                key = ComputeHash256(key);
                toEncrypt = Encoding.UTF8.GetBytes(data);
                toEncrypt = PadByteArrayToMultipleOf8(toEncrypt);
                Array.Resize(ref IV, 16);
                Array.Copy(key, 0, IV, 0, 16);
            }
            catch (Exception ex)
            {

            }

            using (RijndaelManaged aesAlg = new RijndaelManaged())
            {
                aesAlg.KeySize = 256;
                aesAlg.Key = key;
                aesAlg.IV = IV;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        csEncrypt.Write(toEncrypt, 0, toEncrypt.Length);
                        csEncrypt.FlushFinalBlock();
                    }

                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// On failure, encrypted stays empty and Convert.ToBase64String of an empty array gives an
        /// empty string.
        /// </summary>
        private string Encrypt2b64(string data, string Password)
        {
            byte[] encrypted = new byte[0];

            try
            {
                encrypted = Encrypt(data, Password);
            }
            catch (Exception ex)
            {

            }

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Byte-array password variant with the same empty-string result on failure.
        /// </summary>
        private string Encrypt2b64(string data, byte[] Password)
        {
            byte[] encrypted = new byte[0];

            try
            {
                encrypted = Encrypt(data, Password);
            }
            catch (Exception ex)
            {

            }

            return Convert.ToBase64String(encrypted);
        }

        /// <summary>
        /// Reverses Encrypt by decoding the Base64, rebuilding the key and IV, decrypting through a
        /// CryptoStream into ms, removing the zero fill and trimming. Text that originally ended in
        /// zero bytes or whitespace comes back without them.
        /// </summary>
        private string Decrypt(string dataB64, string Password)
        {
            byte[] key = new byte[0];
            byte[] encr = new byte[0];
            byte[] IV = new byte[0];

            // Malformed Base64 throws on the first line, leaving key and IV empty. The Key
            // assignment below then throws, and Decrypt_2b_64 returns an empty string.
            try
            {
                encr = Convert.FromBase64String(dataB64);
                key = Encoding.UTF8.GetBytes(Password);
                key = ComputeHash256(key);
                Array.Resize(ref IV, 16);
                Array.Copy(key, 0, IV, 0, 16);
            }
            catch (Exception ex)
            {

            }

            using (RijndaelManaged aesAlg = new RijndaelManaged())
            {
                aesAlg.KeySize = 256;
                aesAlg.Key = key;
                aesAlg.IV = IV;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream csDecrypt = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        csDecrypt.Write(encr, 0, encr.Length);
                        // FlushFinalBlock checks and removes the PKCS7 padding. A wrong password
                        // usually makes that check fail with a CryptographicException.
                        csDecrypt.FlushFinalBlock();
                    }

                    byte[] decrypted = ms.ToArray();
                    try
                    {
                        // Strips the zero fill added before encryption: for example, 16 decrypted
                        // bytes ending in 3 zeros give back the 13 original bytes.
                        decrypted = RemoveTrailingZeroBytes(decrypted);
                    }
                    catch (Exception ex)
                    {

                    }

                    // Trim also removes leading and trailing whitespace that was part of the
                    // original text.
                    return Encoding.UTF8.GetString(decrypted).Trim();
                }
            }
        }

        /// <summary>
        /// Byte-array password counterpart of the decryptor above; the password bytes go straight
        /// into SHA-256.
        /// </summary>
        private string Decrypt(string dataB64, byte[] Password)
        {
            byte[] key = new byte[0];
            byte[] encr = new byte[0];
            byte[] IV = new byte[0];

            try
            {
                encr = Convert.FromBase64String(dataB64);
                key = Password;
                key = ComputeHash256(key);
                Array.Resize(ref IV, 16);
                Array.Copy(key, 0, IV, 0, 16);
            }
            catch (Exception ex)
            {

            }

            using (RijndaelManaged aesAlg = new RijndaelManaged())
            {
                aesAlg.KeySize = 256;
                aesAlg.Key = key;
                aesAlg.IV = IV;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.Padding = PaddingMode.PKCS7;

                ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream csDecrypt = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        csDecrypt.Write(encr, 0, encr.Length);
                        csDecrypt.FlushFinalBlock();
                    }

                    byte[] decrypted = ms.ToArray();
                    try
                    {
                        decrypted = RemoveTrailingZeroBytes(decrypted);
                    }
                    catch (Exception ex)
                    {

                    }

                    return Encoding.UTF8.GetString(decrypted).Trim();
                }
            }
        }

        /// <summary>
        /// Walks back from the end to the last non-zero byte and copies everything up to it. An
        /// empty or all-zero array leaves lastIndex at -1 and gives an empty result.
        /// </summary>
        private byte[] RemoveTrailingZeroBytes(byte[] inputBytes)
        {
            int lastIndex = inputBytes.Length - 1;
            while (lastIndex >= 0 && inputBytes[lastIndex] == 0)
            {
                lastIndex--;
            }

            byte[] trimmed = new byte[lastIndex + 1];
            Array.Copy(inputBytes, trimmed, lastIndex + 1);
            return trimmed;
        }
    }
}
