/*
 * Encodes bytes as Base32 text from a 32-symbol alphabet at five bits per character, optionally
 * padding with '=' to a multiple of eight characters.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace DortaLia
{
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal sealed class Base32
    {
        // Token: 0x04000001 RID: 1
        private const string cBase32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        // Token: 0x04000002 RID: 2
        private const string cBase32Pad = "=";

        /// <summary>
        /// RFC 4648 Base32 of the bytes; with pad the text is filled with '=' to a multiple of 8.
        /// </summary>
        public static string ToBase32String(byte[] data, bool pad)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            int buffer = 0;
            int bits = 0;
            foreach (byte b in data)
            {
                // At most 12 bits are ever pending, so the 16-bit mask drops only bits that were
                // already emitted.
                buffer = ((buffer << 8) | b) & 0xFFFF;
                bits += 8;
                while (bits >= 5)
                {
                    sb.Append(cBase32Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            // Leftover bits are shifted left to fill one last symbol, so the single byte 0xFF
            // gives '7' then '4', and padding turns that into "74======".
            if (bits > 0)
                sb.Append(cBase32Alphabet[(buffer << (5 - bits)) & 31]);
            if (pad)
            {
                // Empty input yields an empty string even when pad is set, because a length of 0
                // is already a multiple of 8.
                while (sb.Length % 8 != 0)
                    sb.Append(cBase32Pad);
            }
            return sb.ToString();
        }
    }
}
