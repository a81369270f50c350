using System.Linq;
using Microsoft.VisualBasic.CompilerServices;

namespace NorriZo
{
    [StandardModule]
    internal sealed class MiniWinscard
    {
        /// <summary>
        /// The names of the smart-card readers attached to this machine.
        /// </summary>
        public static string[] Reader_List
        {
            get { return MiFare.CardReader.GetReaderNames().ToArray(); }
        }
    }
}
