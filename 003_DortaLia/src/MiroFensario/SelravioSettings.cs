using System;
using System.Runtime.CompilerServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Windows.Forms;

namespace MiroFensario
{
    // Token: 0x020000B0 RID: 176
    [Serializable()]
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule()]
    internal sealed class SelravioSettings
    {
        // Token: 0x020001F6 RID: 502
        public enum aSetting
        {
            // Token: 0x0400133D RID: 4925
            TempPath
        }
    }
}
