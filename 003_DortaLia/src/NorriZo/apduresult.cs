using System;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace NorriZo
{
    // Token: 0x02000084 RID: 132
    [StructLayout(LayoutKind.Sequential)]
    internal struct APDURec
    {
        // Token: 0x040000B5 RID: 181
        public byte bCLA;

        // Token: 0x040000B6 RID: 182
        public byte bINS;

        // Token: 0x040000B7 RID: 183
        public byte bP1;

        // Token: 0x040000B8 RID: 184
        public byte bP2;

        // Token: 0x040000B9 RID: 185
        public byte bP3;

        // Token: 0x040000BA RID: 186
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
        public byte[] Data;

        // Token: 0x040000BB RID: 187
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] SW;

        // Token: 0x040000BC RID: 188
        public bool IsSend;
    }

    // Token: 0x02000086 RID: 134
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCARD_READERSTATE
    {
        // Token: 0x040000C9 RID: 201
        public string RdrName;

        // Token: 0x040000CA RID: 202
        public IntPtr UserData;

        // Token: 0x040000CB RID: 203
        public int RdrCurrState;

        // Token: 0x040000CC RID: 204
        public int RdrEventState;

        // Token: 0x040000CD RID: 205
        public int ATRLength;

        // Token: 0x040000CE RID: 206
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 37)]
        public byte[] ATRValue;
    }

    // Token: 0x02000087 RID: 135
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCARD_IO_REQUEST
    {
        // Token: 0x040000CF RID: 207
        public int dwProtocol;

        // Token: 0x040000D0 RID: 208
        public int cbPciLength;
    }

}
