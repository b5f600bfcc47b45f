// Replaces the LfsInSimLib library: the InSim packets, with the fields that the program uses.
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Structs;
using LfsInSimLib.IS_SubPackets;

namespace LfsInSimLib.IS_Packets
{
    public class IS_ISI
    {
        public byte ReqI;
        public ushort UDPPort;
        public IS_ISIFlagsEnum Flags;
        public byte Prefix;
        public ushort Interval;
        public string Admin;
        public string IName;
    }

    public class IS_TINY
    {
        public byte ReqI;
        public IS_TINYTypeEnum SubT;
    }

    public class IS_MST
    {
        public string Msg;
    }

    public class IS_MTC
    {
        public byte UCID;
        public string msg;
    }

    public class IS_BTN
    {
        public byte ReqI;
        public byte UCID;
        public byte ClickID;
        public byte Inst;
        public ButtonStyleFlagsEnum BStyle;
        public byte TypeIn;
        public byte L;
        public byte T;
        public byte W;
        public byte H;
        public string Text;
    }

    public class IS_BFN
    {
        public IS_BFNTypeEnum SubT;
        public byte UCID;
        public byte ClickID;
        public byte Inst;
    }

    public class IS_VER
    {
        public string Product;
    }

    public class IS_STA
    {
        public byte QualMins;
        public RaceLaps RaceLaps;
        public string Track;
        public byte Weather;
        public WindEnum Wind;
    }

    public class IS_RST
    {
        public byte QualMins;
        public RaceLaps RaceLaps;
        public string Track;
        public byte Weather;
        public WindEnum Wind;
        public ushort NumNodes;
        public ushort Finish;
        public ushort Split1;
        public ushort Split2;
        public ushort Split3;
    }

    public class IS_III
    {
        public byte UCID;
        public string Msg;
    }

    public class IS_VTN
    {
        public byte UCID;
        public VoteEnum Action;
    }

    public class IS_NCN
    {
        public byte UCID;
        public string UName;
        public string PName;
        public byte Admin;
    }

    public class IS_CNL
    {
        public byte UCID;
    }

    public class IS_CPR
    {
        public byte UCID;
        public string PName;
    }

    public class IS_NPL
    {
        public byte PLID;
        public byte UCID;
        public string PName;
    }

    public class IS_PLP
    {
        public byte PLID;
    }

    public class IS_PLL
    {
        public byte PLID;
    }

    public class IS_LAP
    {
        public byte PLID;
        public ushort LapsDone;
    }

    public class IS_PEN
    {
        public byte PLID;
        public byte NewPen;
    }

    public class IS_TOC
    {
        public byte PLID;
        public byte OldUCID;
        public byte NewUCID;
    }

    public class IS_REO
    {
        public PLIDList PLID = new PLIDList();
    }

    public class IS_MCI
    {
        public byte NumC;
        public CompCar[] Info = new CompCar[0];
    }

    public class IS_BTC
    {
        public byte UCID;
        public byte ClickID;
    }

    public class IS_BTT
    {
        public byte UCID;
        public byte ClickID;
        public string Text;
    }
}
