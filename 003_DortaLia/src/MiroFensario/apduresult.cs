using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace MiroFensario
{
    // Token: 0x02000076 RID: 118
    [StructLayout(LayoutKind.Sequential)]
    internal struct APDURec
    {
        // Token: 0x040000A5 RID: 165
        public byte bCLA;

        // Token: 0x040000A6 RID: 166
        public byte bINS;

        // Token: 0x040000A7 RID: 167
        public byte bP1;

        // Token: 0x040000A8 RID: 168
        public byte bP2;

        // Token: 0x040000A9 RID: 169
        public byte bP3;

        // Token: 0x040000AA RID: 170
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] Data;

        // Token: 0x040000AB RID: 171
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] SW;

        // Token: 0x040000AC RID: 172
        public bool IsSend;
    }

    // Token: 0x02000078 RID: 120
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCARD_READERSTATE
    {
        // Token: 0x040000AF RID: 175
        public string RdrName;

        // Token: 0x040000B0 RID: 176
        public IntPtr UserData;

        // Token: 0x040000B1 RID: 177
        public int RdrCurrState;

        // Token: 0x040000B2 RID: 178
        public int RdrEventState;

        // Token: 0x040000B3 RID: 179
        public int ATRLength;

        // Token: 0x040000B4 RID: 180
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
        public byte[] ATRValue;
    }

    // Token: 0x02000079 RID: 121
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCARD_IO_REQUEST
    {
        // Token: 0x040000B5 RID: 181
        public int dwProtocol;

        // Token: 0x040000B6 RID: 182
        public int cbPciLength;
    }

}
