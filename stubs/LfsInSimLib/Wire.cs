// Replaces the LfsInSimLib library: the InSim wire layout of each packet, and its coding
// to and from bytes. The stand-in host uses the same layouts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using LfsInSimLib.IS_Structs;
using LfsInSimLib.IS_SubPackets;

namespace LfsInSimLib
{
    /// <summary>
    /// One field of a packet: Kind b byte, w ushort, s short, i int, u uint, f float, c fixed
    /// text, t text that sets the packet's size, a bytes; Len is the most bytes of c, t and a.
    /// </summary>
    public class Field
    {
        public string Name;
        public char Kind;
        public int Len;
        public int Offset;
    }

    public static class Wire
    {
        /// <summary>
        /// Every text field is coded in code page 1251 alone; InSim strings switch code page
        /// mid-string with ^ escapes such as ^L, which are neither read nor written here, so text
        /// in other scripts does not come through as the game shows it.
        /// </summary>
        public static readonly Encoding Text = Encoding.GetEncoding(1251);

        public static readonly string[] Names = ("- ISI VER TINY SMALL STA SCH SFP SCC CPP ISM MSO III MST MTC MOD VTN RST NCN CNL CPR NPL " +
            "PLP PLL LAP SPX PIT PSF PLA CCH PEN TOC FLG PFL FIN RES REO NLP MCI MSX MSL CRS BFN AXI AXO BTN BTC BTT").Split(' ');

        // Name, size, then Field:kind[length]@offset. CAR is one car of an MCI packet.
        static readonly string[] Specs =
        {
            "ISI 44 ReqI:b@2 Zero:b@3 UDPPort:w@4 Flags:w@6 Sp0:b@8 Prefix:b@9 Interval:w@10 Admin:c16@12 IName:c16@28",
            "VER 20 ReqI:b@2 Version:c8@4 Product:c6@12 InSimVer:w@18",
            "TINY 4 ReqI:b@2 SubT:b@3",
            "STA 28 ReplaySpeed:f@4 Flags:w@8 InGameCam:b@10 ViewPLID:b@11 NumP:b@12 NumConns:b@13 NumFinished:b@14 RaceInProg:b@15 QualMins:b@16 RaceLaps:b@17 Track:c6@20 Weather:b@26 Wind:b@27",
            "III 72 UCID:b@4 PLID:b@5 Msg:c64@8",
            "MST 68 Msg:c64@4",
            "MTC 8 Sound:b@3 UCID:b@4 PLID:b@5 Msg:t128@8",
            "VTN 8 UCID:b@4 Action:b@5",
            "RST 28 ReqI:b@2 RaceLaps:b@4 QualMins:b@5 NumP:b@6 Timing:b@7 Track:c6@8 Weather:b@14 Wind:b@15 Flags:w@16 NumNodes:w@18 Finish:w@20 Split1:w@22 Split2:w@24 Split3:w@26",
            "NCN 56 ReqI:b@2 UCID:b@3 UName:c24@4 PName:c24@28 Admin:b@52 Total:b@53 Flags:b@54",
            "CNL 8 UCID:b@3 Reason:b@4 Total:b@5",
            "CPR 36 UCID:b@3 PName:c24@4 Plate:c8@28",
            "NPL 76 ReqI:b@2 PLID:b@3 UCID:b@4 PType:b@5 Flags:w@6 PName:c24@8 Plate:c8@32 CName:c4@40 SName:c16@44 H_Mass:b@64 H_TRes:b@65 Model:b@66 Pass:b@67 SetF:b@72 NumP:b@73",
            "PLP 4 PLID:b@3",
            "PLL 4 PLID:b@3",
            "LAP 20 PLID:b@3 LTime:u@4 ETime:u@8 LapsDone:w@12 Flags:w@14 Penalty:b@17 NumStops:b@18",
            "PEN 8 PLID:b@3 OldPen:b@4 NewPen:b@5 Reason:b@6",
            "TOC 8 PLID:b@3 OldUCID:b@4 NewUCID:b@5",
            "REO 36 ReqI:b@2 NumP:b@3 PLID:a32@4",
            "MCI 4 ReqI:b@2 NumC:b@3",
            "CAR 28 Node:w@0 Lap:w@2 PLID:b@4 Position:b@5 Sp2:b@6 Sp3:b@7 X:i@8 Y:i@12 Z:i@16 Speed:w@20 Direction:w@22 Heading:w@24 AngVel:s@26",
            "BFN 8 SubT:b@3 UCID:b@4 ClickID:b@5 Inst:b@6",
            "BTN 12 ReqI:b@2 UCID:b@3 ClickID:b@4 Inst:b@5 BStyle:b@6 TypeIn:b@7 L:b@8 T:b@9 W:b@10 H:b@11 Text:t240@12",
            "BTC 8 ReqI:b@2 UCID:b@3 ClickID:b@4 Inst:b@5 CFlags:b@6",
            "BTT 104 ReqI:b@2 UCID:b@3 ClickID:b@4 Inst:b@5 TypeIn:b@6 Text:c96@8",
        };

        public static readonly Dictionary<string, int> Sizes = new Dictionary<string, int>();
        public static readonly Dictionary<string, List<Field>> Layouts = new Dictionary<string, List<Field>>();

        static Wire()
        {
            foreach (string spec in Specs)
            {
                string[] parts = spec.Split(' ');
                List<Field> fields = new List<Field>();
                for (int i = 2; i < parts.Length; i++)
                {
                    string[] f = parts[i].Split(':', '@');
                    fields.Add(new Field { Name = f[0], Kind = f[1][0], Len = f[1].Length > 1 ? int.Parse(f[1].Substring(1)) : 0, Offset = int.Parse(f[2]) });
                }
                Sizes[parts[0]] = int.Parse(parts[1]);
                Layouts[parts[0]] = fields;
            }
        }

        /// <summary>
        /// Builds a packet of that name from its field values (null or missing values stay zero).
        /// A t field's text, zero-terminated and padded to 4 bytes, sets the packet's size.
        /// </summary>
        public static byte[] Build(string name, Func<Field, object> value)
        {
            int size = Sizes[name];
            foreach (Field f in Layouts[name])
            {
                if (f.Kind == 't')
                {
                    size += Math.Min(f.Len, (Text.GetByteCount(Convert.ToString(value(f)) ?? "") + 4) / 4 * 4);
                }
            }
            byte[] data = new byte[size];
            data[0] = (byte)size;
            data[1] = (byte)Array.IndexOf(Names, name);
            foreach (Field f in Layouts[name])
            {
                object v = value(f);
                if (v != null)
                {
                    Put(data, f, v);
                }
            }
            return data;
        }

        public static void Put(byte[] data, Field f, object v)
        {
            switch (f.Kind)
            {
                case 'c':
                case 't':
                    byte[] text = Text.GetBytes(v.ToString());
                    Array.Copy(text, 0, data, f.Offset, Math.Min(text.Length, Math.Min(f.Len, data.Length - f.Offset) - 1));
                    break;
                case 'a':
                    byte[] bytes = (byte[])v;
                    Array.Copy(bytes, 0, data, f.Offset, Math.Min(bytes.Length, f.Len));
                    break;
                case 'f':
                    Array.Copy(BitConverter.GetBytes(Convert.ToSingle(v)), 0, data, f.Offset, 4);
                    break;
                default:
                    long n = Convert.ToInt64(v);
                    int width = f.Kind == 'b' ? 1 : f.Kind == 'w' || f.Kind == 's' ? 2 : 4;
                    for (int i = 0; i < width; i++)
                    {
                        data[f.Offset + i] = (byte)(n >> (8 * i));
                    }
                    break;
            }
        }

        /// <summary>
        /// Reads a field at an offset from start: a number, a string or a byte array.
        /// </summary>
        public static object Get(byte[] data, Field f, int start)
        {
            int o = start + f.Offset;
            switch (f.Kind)
            {
                case 'b': return data[o];
                case 'w': return BitConverter.ToUInt16(data, o);
                case 's': return BitConverter.ToInt16(data, o);
                case 'i': return BitConverter.ToInt32(data, o);
                case 'u': return BitConverter.ToUInt32(data, o);
                case 'f': return BitConverter.ToSingle(data, o);
                case 'a':
                    byte[] bytes = new byte[f.Len];
                    Array.Copy(data, o, bytes, 0, f.Len);
                    return bytes;
                default:
                    int end = o;
                    while (end < Math.Min(data.Length, o + f.Len) && data[end] != 0)
                    {
                        end++;
                    }
                    return Text.GetString(data, o, end - o);
            }
        }

        /// <summary>
        /// Reads one whole packet, or returns null once the link is closed.
        /// </summary>
        public static byte[] Read(Stream stream)
        {
            int size = stream.ReadByte();
            if (size < 4)
            {
                return null;
            }
            byte[] data = new byte[size];
            data[0] = (byte)size;
            for (int got = 1, n; got < size; got += n)
            {
                if ((n = stream.Read(data, got, size - got)) <= 0)
                {
                    return null;
                }
            }
            return data;
        }

        /// <summary>
        /// Writes a packet object, matching its public fields to the layout by name.
        /// </summary>
        public static byte[] Encode(object packet)
        {
            Type type = packet.GetType();
            return Build(type.Name.Substring(3), f =>
            {
                FieldInfo fi = type.GetField(f.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                return fi == null ? null : fi.GetValue(packet);
            });
        }

        /// <summary>
        /// Reads a packet into its IS_ class, or returns the bytes as they came for a type that
        /// has no class here.
        /// </summary>
        public static object Decode(byte[] data)
        {
            string name = data[1] < Names.Length ? Names[data[1]] : "";
            Type type = typeof(Wire).Assembly.GetType("LfsInSimLib.IS_Packets.IS_" + name);
            if (type == null || !Layouts.ContainsKey(name))
            {
                return data;
            }
            object packet = Fill(Activator.CreateInstance(type), name, data, 0);
            if (name == "MCI")
            {
                byte count = data[3];
                CompCar[] cars = new CompCar[count];
                for (int i = 0; i < count; i++)
                {
                    cars[i] = (CompCar)Fill(new CompCar(), "CAR", data, 4 + i * 28);
                }
                type.GetField("Info").SetValue(packet, cars);
            }
            return packet;
        }

        static object Fill(object o, string name, byte[] data, int start)
        {
            foreach (Field f in Layouts[name])
            {
                FieldInfo fi = o.GetType().GetField(f.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (fi == null || start + f.Offset >= data.Length)
                {
                    continue;
                }
                object v = Get(data, f, start);
                Type t = fi.FieldType;
                if (t.IsEnum)
                {
                    v = Enum.ToObject(t, v);
                }
                else if (t == typeof(RaceLaps))
                {
                    v = new RaceLaps((byte)v);
                }
                else if (t == typeof(PLIDList))
                {
                    v = new PLIDList { PLID = (byte[])v };
                }
                else if (t != typeof(string))
                {
                    v = Convert.ChangeType(v, t);
                }
                fi.SetValue(o, v);
            }
            return o;
        }
    }
}
