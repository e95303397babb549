using System;

namespace RALRAREX.SmartCard.API.Enums
{
    /// <summary>
    /// Event states can combine several bits, so the code tests them with HasFlag rather than
    /// equality.
    /// </summary>
    [Flags]
    public enum WinSCardReaderStateFlag : uint
    {
        /// <summary>Application is unaware of the current state, and would like to know. The use of this value results in an immediate return from state transition monitoring services. This is represented by all bits set to zero.</summary>
        SCardStateUnaware = 0x00000000,
        /// <summary>Application requested that this reader be ignored. No other bits will be set.</summary>
        SCardStateIgnore = 0x00000001,
        /// <summary>This implies that there is a difference between the state believed by the application, and the state known by the Service Provider.</summary>
        SCardStateChanged = 0x00000002,
        /// <summary>This implies that the given reader name is not recognized by the Service Provider.</summary>
        SCardStateUnknown = 0x00000004,
        /// <summary>This implies that the actual card in the reader cannot be identified; typically this occurs when the card or reader does not adhere to a required standard.</summary>
        SCardStateUnavailable = 0x00000008,
        /// <summary>This implies that there is no card in the reader.</summary>
        SCardStateEmpty = 0x00000010,
        /// <summary>This implies that there is a card is present in the reader.</summary>
        SCardStatePresent = 0x00000020,
        /// <summary>This implies that there is a card is present in the reader with an ATR matching one of the target cards.</summary>
        SCardStateAtrmatch = 0x00000040,
        /// <summary>This implies that the card in the reader is allocated for exclusive use by another application.</summary>
        SCardStateExclusive = 0x00000080,
        /// <summary>This implies that the card in the reader is in use by one or more other applications, but may be connected to in shared mode.</summary>
        SCardStateInuse = 0x00000100,
        /// <summary>This implies that there is an unresponsive card is present in the reader.</summary>
        SCardStateMute = 0x00000200,
        /// <summary>This implies that the card in the reader has not been powered up.</summary>
        SCardStateUnpowered = 0x00000400,
    }
}
