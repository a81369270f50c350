// FILE: src/DortaLia/hash.cs
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Principal;
using System.Web;
using System.Windows.Forms;

using System.Security.Cryptography;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using System.Security.Cryptography.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json.Serialization;

using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DortaLia
{
    /// <summary>
    /// Sealed holder of a single private static string that starts out empty; the class declares no
    /// methods, so any use of that field has to come from inside this class.
    /// </summary>
    internal sealed class hasher
    {
        static string inputStringHEXCache = "";
    
    }
    /// <summary>
    /// Instance type whose only member is a public parameterless constructor with an empty body, so
    /// creating one sets up no state.
    /// </summary>
    internal class hash
    {
        public hash()
        {
        }
    }
}
