// Stands in for the simulator host's InSim side, a game server that is not rebuilt here. It
// accepts one InSim link on 127.0.0.1, prints each packet it receives, and sends the packets
// that its standard input names. It keeps each connection's buttons, as the host does, so
// that a line can click one by its text; it keeps no other state and answers nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using LfsInSimLib;

namespace LfsHost
{
    public static class Host
    {
        private static NetworkStream stream;
        private static readonly Dictionary<byte, SortedDictionary<byte, string>> buttons = new Dictionary<byte, SortedDictionary<byte, string>>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 29999;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Waiting for InSim on 127.0.0.1:{0}...", port);
            TcpClient client = listener.AcceptTcpClient();
            stream = client.GetStream();
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                try
                {
                    Do(line);
                }
                catch (Exception e)
                {
                    Console.WriteLine("! {0}: {1}", line, e.Message);
                }
            }
            Thread.Sleep(1000);
            client.Close();
        }

        /// <summary>
        /// wait MS, click UCID TEXT, type UCID TEXT VALUE, or NAME Field=Value ...
        /// </summary>
        private static void Do(string line)
        {
            string[] words = line.Split(' ');
            switch (words[0])
            {
                case "wait":
                    Thread.Sleep(int.Parse(words[1]));
                    return;
                case "click":
                    // The BTC goes out with ReqI and CFlags left at 0, whereas the game copies
                    // ReqI from the button's BTN and sets CFlags bit 1 for a left click or 2 for a
                    // right click.
                    Send(Wire.Build("BTC", Values("UCID=" + words[1] + " ClickID=" + Find(byte.Parse(words[1]), string.Join(" ", words.Skip(2))))));
                    return;
                case "type":
                    string text = string.Join(" ", words.Skip(2).Take(words.Length - 3));
                    // Any button found by its text gets a BTT here, whether or not it takes typed
                    // text, and ReqI and TypeIn stay 0; the game sends BTT only for buttons whose
                    // BTN had a TypeIn above 0, and copies both values from that BTN.
                    Send(Wire.Build("BTT", Values("UCID=" + words[1] + " ClickID=" + Find(byte.Parse(words[1]), text) + " Text=" + words[words.Length - 1])));
                    return;
            }
            string name = words[0].ToUpperInvariant();
            if (!Wire.Layouts.ContainsKey(name))
            {
                throw new ArgumentException("no packet " + name);
            }
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> cars = new List<string>();
            foreach (Match m in Regex.Matches(line.Substring(words[0].Length), @"(\w+)=(.*?)(?=\s+\w+=|\s*$)"))
            {
                if (m.Groups[1].Value.ToLowerInvariant() == "car")
                {
                    cars.Add(m.Groups[2].Value);
                }
                else
                {
                    values[m.Groups[1].Value] = m.Groups[2].Value;
                }
            }
            if (name == "MCI")
            {
                values["NumC"] = cars.Count.ToString();
            }
            byte[] data = Wire.Build(name, Values(values));
            if (name == "MCI")
            {
                data = Cars(data, cars);
            }
            Send(data);
        }

        private static Func<Field, object> Values(string pairs)
        {
            return Values(pairs.Split(' ').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1], StringComparer.OrdinalIgnoreCase));
        }

        private static Func<Field, object> Values(Dictionary<string, string> values)
        {
            return f =>
            {
                string v;
                if (!values.TryGetValue(f.Name, out v))
                {
                    return null;
                }
                switch (f.Kind)
                {
                    case 'c':
                    case 't':
                        return v;
                    case 'a':
                        return v.Split(',').Select(byte.Parse).ToArray();
                    case 'f':
                        return float.Parse(v, CultureInfo.InvariantCulture);
                    default:
                        return long.Parse(v);
                }
            };
        }

        /// <summary>
        /// Adds the cars, each PLID,Position,X,Y,Z,Speed in metres and m/s; the last one is
        /// marked as the last car of the set.
        /// </summary>
        private static byte[] Cars(byte[] head, List<string> cars)
        {
            byte[] data = new byte[4 + 28 * cars.Count];
            Array.Copy(head, data, 4);
            data[0] = (byte)data.Length;
            for (int k = 0; k < cars.Count; k++)
            {
                double[] c = cars[k].Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                // Only the last car gets an info bit here; the game also sets 64 on the first car
                // of a set, and bits such as 1 for a blue flag or 2 for a yellow flag.
                object[] values = { c[0], c[1], k == cars.Count - 1 ? 128 : 0, c[2] * 65536, c[3] * 65536, c[4] * 65536, c[5] * 327.68 };
                string[] names = { "PLID", "Position", "Sp2", "X", "Y", "Z", "Speed" };
                foreach (Field f in Wire.Layouts["CAR"])
                {
                    int i = Array.IndexOf(names, f.Name);
                    if (i >= 0)
                    {
                        Wire.Put(data, new Field { Name = f.Name, Kind = f.Kind, Len = f.Len, Offset = 4 + 28 * k + f.Offset }, Math.Round(Convert.ToDouble(values[i])));
                    }
                }
            }
            return data;
        }

        /// <summary>
        /// The ClickID of the button that shows this text on the connection now; colour codes
        /// don't count.
        /// </summary>
        private static byte Find(byte ucid, string text)
        {
            lock (buttons)
            {
                SortedDictionary<byte, string> shown;
                if (buttons.TryGetValue(ucid, out shown))
                {
                    foreach (KeyValuePair<byte, string> b in shown)
                    {
                        if (b.Value == text || Regex.Replace(b.Value, @"\^.", "") == text)
                        {
                            return b.Key;
                        }
                    }
                }
            }
            throw new ArgumentException("no button shows " + text);
        }

        private static void Send(byte[] data)
        {
            stream.Write(data, 0, data.Length);
        }

        private static void Read()
        {
            try
            {
                byte[] data;
                while ((data = Wire.Read(stream)) != null)
                {
                    Print(data);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Print(byte[] data)
        {
            string name = data[1] < Wire.Names.Length ? Wire.Names[data[1]] : data[1].ToString();
            StringBuilder line = new StringBuilder("< " + name);
            Dictionary<string, object> values = new Dictionary<string, object>();
            if (Wire.Layouts.ContainsKey(name))
            {
                foreach (Field f in Wire.Layouts[name])
                {
                    values[f.Name] = Wire.Get(data, f, 0);
                    line.Append(" " + f.Name + "=" + values[f.Name]);
                }
            }
            lock (buttons)
            {
                if (name == "BTN" || name == "BFN")
                {
                    // A button sent to UCID 255, which the game shows on every connection, is kept
                    // under 255 only here, so a click or type line must name 255 to find it.
                    byte ucid = (byte)values["UCID"];
                    if (!buttons.ContainsKey(ucid))
                    {
                        buttons[ucid] = new SortedDictionary<byte, string>();
                    }
                    if (name == "BTN")
                    {
                        buttons[ucid][(byte)values["ClickID"]] = (string)values["Text"];
                    }
                    else if ((byte)values["SubT"] == 0)
                    {
                        buttons[ucid].Remove((byte)values["ClickID"]);
                    }
                    else if ((byte)values["SubT"] == 1)
                    {
                        buttons[ucid].Clear();
                    }
                }
            }
            Console.WriteLine(line);
        }
    }
}
