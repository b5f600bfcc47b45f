// Replaces the LfsInSimLib library: the InSim enumerations that the program uses.
using System;

namespace LfsInSimLib.IS_Enums
{
    public enum IS_TINYTypeEnum : byte
    {
        TINY_NONE = 0, TINY_VER = 1, TINY_CLOSE = 2, TINY_PING = 3, TINY_REPLY = 4, TINY_VTC = 5,
        TINY_SST = 7, TINY_REN = 11, TINY_CLR = 12, TINY_NCN = 13, TINY_NPL = 14, TINY_RES = 15,
        TINY_REO = 18, TINY_RST = 19
    }

    public enum IS_BFNTypeEnum : byte
    {
        BFN_DEL_BTN = 0, BFN_CLEAR = 1, BFN_USER_CLEAR = 2, BFN_REQUEST = 3
    }

    public enum VoteEnum : byte
    {
        VOTE_NONE = 0, VOTE_END = 1, VOTE_RESTART = 2, VOTE_QUALIFY = 3
    }

    public enum WindEnum : byte
    {
        Off = 0, Weak = 1, Strong = 2
    }

    [Flags]
    public enum IS_ISIFlagsEnum : ushort
    {
        ISF_LOCAL = 4, ISF_MSO_COLS = 8, ISF_NLP = 16, ISF_MCI = 32
    }

    /// <summary>
    /// No flags are named here, though in InSim the RST packet's Flags word carries the host's
    /// option bits.
    /// </summary>
    [Flags]
    public enum IS_RSTFlagsEnum : ushort
    {
    }

    [Flags]
    public enum ButtonStyleFlagsEnum : byte
    {
        ISB_C1 = 1, ISB_C2 = 2, ISB_C4 = 4, ISB_CLICK = 8, ISB_LIGHT = 16, ISB_DARK = 32,
        ISB_LEFT = 64, ISB_RIGHT = 128,
        PaleYellow = ISB_C1, PaleBlue = ISB_C2, PaleGreen = ISB_C4,
        CLICK = ISB_CLICK, DARK = ISB_DARK, LEFT = ISB_LEFT
    }
}
