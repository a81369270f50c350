using System.Text;

namespace MQTTnetServer
{
    internal partial class helper
    {
        /// <summary>
        /// The hash as hex, two upper-case digits a byte; with reverse the bytes are taken from the last one.
        /// </summary>
        internal static string GetStringFromHash(byte[] hash, bool reverse)
        {
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                result.Append(hash[reverse ? hash.Length - 1 - i : i].ToString("X2"));
            }
            return result.ToString();
        }
    }
}
