/*
 * Declares the 32-symbol Base32 alphabet and the '=' pad character as private constants of a
 * module with no methods.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace NorriZo
{
	[global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
	internal sealed class Base32
	{
		// Token: 0x04000012 RID: 18
		private const string cBase32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

		// Token: 0x04000013 RID: 19
		private const string cBase32Pad = "=";
	}
}
