using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace DortaLia
{
    /// <summary>
    /// Each character stands for the 5-bit value equal to its index, from 'A' as 0 to '7' as 31.
    /// </summary>
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal sealed class Base32
    {
        // Token: 0x04000001 RID: 1
        private const string cBase32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        // Token: 0x04000002 RID: 2
        private const string cBase32Pad = "=";
    }
}
