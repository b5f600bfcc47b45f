// Replaces the LfsInSimLib library: an InSim client over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LfsInSimLib
{
    public delegate void PacketHandler(object packet);

    /// <summary>
    /// Sends packets to the host and raises one event per packet type that it reads. A packet
    /// that comes while its event has no handler is kept until a handler is added.
    /// </summary>
    public class IsTcpSocket
    {
        private TcpClient client;
        private NetworkStream stream;
        private readonly object sendLock = new object();
        private readonly object raiseLock = new object();
        private readonly Dictionary<string, PacketHandler> handlers = new Dictionary<string, PacketHandler>();
        private readonly Dictionary<string, List<object>> pending = new Dictionary<string, List<object>>();

        public event PacketHandler IS_ISIReceived { add { Add("ISI", value); } remove { Remove("ISI", value); } }
        public event PacketHandler IS_VERReceived { add { Add("VER", value); } remove { Remove("VER", value); } }
        public event PacketHandler IS_TINYReceived { add { Add("TINY", value); } remove { Remove("TINY", value); } }
        public event PacketHandler IS_SMALLReceived { add { Add("SMALL", value); } remove { Remove("SMALL", value); } }
        public event PacketHandler IS_STAReceived { add { Add("STA", value); } remove { Remove("STA", value); } }
        public event PacketHandler IS_SCHReceived { add { Add("SCH", value); } remove { Remove("SCH", value); } }
        public event PacketHandler IS_SFPReceived { add { Add("SFP", value); } remove { Remove("SFP", value); } }
        public event PacketHandler IS_SCCReceived { add { Add("SCC", value); } remove { Remove("SCC", value); } }
        public event PacketHandler IS_CPPReceived { add { Add("CPP", value); } remove { Remove("CPP", value); } }
        public event PacketHandler IS_ISMReceived { add { Add("ISM", value); } remove { Remove("ISM", value); } }
        public event PacketHandler IS_MSOReceived { add { Add("MSO", value); } remove { Remove("MSO", value); } }
        public event PacketHandler IS_IIIReceived { add { Add("III", value); } remove { Remove("III", value); } }
        public event PacketHandler IS_MSTReceived { add { Add("MST", value); } remove { Remove("MST", value); } }
        public event PacketHandler IS_MTCReceived { add { Add("MTC", value); } remove { Remove("MTC", value); } }
        public event PacketHandler IS_MODReceived { add { Add("MOD", value); } remove { Remove("MOD", value); } }
        public event PacketHandler IS_VTNReceived { add { Add("VTN", value); } remove { Remove("VTN", value); } }
        public event PacketHandler IS_RSTReceived { add { Add("RST", value); } remove { Remove("RST", value); } }
        public event PacketHandler IS_NCNReceived { add { Add("NCN", value); } remove { Remove("NCN", value); } }
        public event PacketHandler IS_CNLReceived { add { Add("CNL", value); } remove { Remove("CNL", value); } }
        public event PacketHandler IS_CPRReceived { add { Add("CPR", value); } remove { Remove("CPR", value); } }
        public event PacketHandler IS_NPLReceived { add { Add("NPL", value); } remove { Remove("NPL", value); } }
        public event PacketHandler IS_PLPReceived { add { Add("PLP", value); } remove { Remove("PLP", value); } }
        public event PacketHandler IS_PLLReceived { add { Add("PLL", value); } remove { Remove("PLL", value); } }
        public event PacketHandler IS_LAPReceived { add { Add("LAP", value); } remove { Remove("LAP", value); } }
        public event PacketHandler IS_SPXReceived { add { Add("SPX", value); } remove { Remove("SPX", value); } }
        public event PacketHandler IS_PITReceived { add { Add("PIT", value); } remove { Remove("PIT", value); } }
        public event PacketHandler IS_PSFReceived { add { Add("PSF", value); } remove { Remove("PSF", value); } }
        public event PacketHandler IS_PLAReceived { add { Add("PLA", value); } remove { Remove("PLA", value); } }
        public event PacketHandler IS_CCHReceived { add { Add("CCH", value); } remove { Remove("CCH", value); } }
        public event PacketHandler IS_PENReceived { add { Add("PEN", value); } remove { Remove("PEN", value); } }
        public event PacketHandler IS_TOCReceived { add { Add("TOC", value); } remove { Remove("TOC", value); } }
        public event PacketHandler IS_FLGReceived { add { Add("FLG", value); } remove { Remove("FLG", value); } }
        public event PacketHandler IS_PFLReceived { add { Add("PFL", value); } remove { Remove("PFL", value); } }
        public event PacketHandler IS_FINReceived { add { Add("FIN", value); } remove { Remove("FIN", value); } }
        public event PacketHandler IS_RESReceived { add { Add("RES", value); } remove { Remove("RES", value); } }
        public event PacketHandler IS_REOReceived { add { Add("REO", value); } remove { Remove("REO", value); } }
        public event PacketHandler IS_NLPReceived { add { Add("NLP", value); } remove { Remove("NLP", value); } }
        public event PacketHandler IS_MCIReceived { add { Add("MCI", value); } remove { Remove("MCI", value); } }
        public event PacketHandler IS_MSXReceived { add { Add("MSX", value); } remove { Remove("MSX", value); } }
        public event PacketHandler IS_MSLReceived { add { Add("MSL", value); } remove { Remove("MSL", value); } }
        public event PacketHandler IS_CRSReceived { add { Add("CRS", value); } remove { Remove("CRS", value); } }
        public event PacketHandler IS_BFNReceived { add { Add("BFN", value); } remove { Remove("BFN", value); } }
        public event PacketHandler IS_BTNReceived { add { Add("BTN", value); } remove { Remove("BTN", value); } }
        public event PacketHandler IS_BTCReceived { add { Add("BTC", value); } remove { Remove("BTC", value); } }
        public event PacketHandler IS_BTTReceived { add { Add("BTT", value); } remove { Remove("BTT", value); } }

        public bool Connected
        {
            get { return client != null && client.Connected; }
        }

        /// <summary>
        /// Opens the link and starts reading; throws when the host can't be reached.
        /// </summary>
        public void Connect(string host, int port)
        {
            client = new TcpClient();
            client.Connect(host, port);
            stream = client.GetStream();
            Thread reader = new Thread(Read);
            reader.IsBackground = true;
            reader.Start();
        }

        public void Disconnect()
        {
            client.Close();
        }

        /// <summary>
        /// Writes one packet whole; calls from several threads never interleave.
        /// </summary>
        public void Send(object packet)
        {
            Write(Wire.Encode(packet));
        }

        private void Write(byte[] data)
        {
            lock (sendLock)
            {
                stream.Write(data, 0, data.Length);
            }
        }

        private void Add(string name, PacketHandler handler)
        {
            lock (raiseLock)
            {
                PacketHandler now;
                handlers.TryGetValue(name, out now);
                handlers[name] = now + handler;
                List<object> kept;
                if (pending.TryGetValue(name, out kept))
                {
                    pending.Remove(name);
                    foreach (object packet in kept)
                    {
                        handler(packet);
                    }
                }
            }
        }

        private void Remove(string name, PacketHandler handler)
        {
            lock (raiseLock)
            {
                PacketHandler now;
                if (handlers.TryGetValue(name, out now))
                {
                    handlers[name] = now - handler;
                }
            }
        }

        private void Raise(string name, object packet)
        {
            lock (raiseLock)
            {
                PacketHandler handler;
                if (handlers.TryGetValue(name, out handler) && handler != null)
                {
                    handler(packet);
                }
                else
                {
                    if (!pending.ContainsKey(name))
                    {
                        pending[name] = new List<object>();
                    }
                    pending[name].Add(packet);
                }
            }
        }

        private void Read()
        {
            try
            {
                byte[] data;
                while ((data = Wire.Read(stream)) != null)
                {
                    // The host's keep-alive, a TINY with SubT 0 and ReqI 0, is answered in kind.
                    if (data[1] == 3 && data[2] == 0 && data[3] == 0)
                    {
                        Write(data);
                    }
                    // Packet types that have an event but no class or layout in Wire, such as
                    // SMALL, MSO or NLP, reach their handlers as the raw byte array, where the
                    // library gives packet objects.
                    Raise(data[1] < Wire.Names.Length ? Wire.Names[data[1]] : "", Wire.Decode(data));
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }
}
