/*
 * Mirrors one native reader-state record that SCardGetStatusChange reads and fills in.
 */
using RALRAREX.SmartCard.API.Enums;
using System;
using System.Runtime.InteropServices;

namespace RALRAREX.SmartCard.API.Data
{
    public struct WinSCardReaderState
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string RdrName;
        public IntPtr UserData;
        public WinSCardReaderStateFlag RdrCurrState;
        public WinSCardReaderStateFlag RdrEventState;
        public int ATRLength;
        /// <summary>
        /// Only the first ATRLength bytes of this 36-byte inline buffer hold the card's ATR.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] ATRBytes;
    }
}
