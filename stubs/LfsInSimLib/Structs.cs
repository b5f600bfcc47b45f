// Replaces the LfsInSimLib library: the parts of packets that the program reads.
namespace LfsInSimLib.IS_SubPackets
{
    /// <summary>
    /// The RaceLaps byte: 0 practice, 1-99 laps, 100-190 in tens from 100, 191-238 hours.
    /// </summary>
    public struct RaceLaps
    {
        public ushort Laps;

        public RaceLaps(byte value)
        {
            Laps = (ushort)(value < 100 ? value : value <= 190 ? (value - 100) * 10 + 100 : 0);
        }
    }

    /// <summary>
    /// One car of an MCI packet; Sp2 is its info byte (128: last car of the set).
    /// </summary>
    public class CompCar
    {
        public ushort Node;
        public byte PLID;
        public byte Position;
        public byte Sp2;
        public int X;
        public int Y;
        public int Z;
        public ushort Speed;
        public ushort Direction;
        public ushort Heading;
        public short AngVel;
    }
}

namespace LfsInSimLib.IS_Structs
{
    /// <summary>
    /// The start order of an REO packet.
    /// </summary>
    public class PLIDList
    {
        public byte[] PLID = new byte[32];
    }
}
