// FILE: src/DortaLia/JoseHelper.cs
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



    }
}
