/*
 * Checks the real wire exchange with a local TCP listener playing the host. An IsTcpSocket
 * connects to it, and Program.Subscribe is called with that socket and an ISRM built with the
 * admin password "secret". The test reads raw packets on the listener side and checks the init
 * packet and the four requests that follow it. It then writes a version packet and a
 * new-connection packet, and waits for the button packets drawn for that connection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LfsInSimLib;
using Xunit;

namespace ISRM.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Reads a NUL-ended string starting at offset in code page 1251, or runs to the end of the
        /// data if no NUL follows.
        /// </summary>
        static string Text(byte[] data, int offset)
        {
            int end = offset;
            while (end < data.Length && data[end] != 0)
            {
                end++;
            }
            return Encoding.GetEncoding(1251).GetString(data, offset, end - offset);
        }

        [Fact]
        public void JoinsTheHostAndDrawsForANewConnection()
        {
            // Prepares the working folder and the settings before the ISRM below is built.
            new Rig("show_agreement=no");
            // Port 0 lets the system pick a free loopback port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            IsTcpSocket socket = new IsTcpSocket();
            socket.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            TcpClient host = listener.AcceptTcpClient();
            NetworkStream s = host.GetStream();
            // A ten-second read timeout makes a missing packet fail the test instead of hanging
            // it.
            s.ReadTimeout = 10000;
            ISRM isrm = new ISRM(socket.Send, "secret");
            Program.Subscribe(socket, isrm);
            try
            {
                // The init packet is 44 bytes, type 1, ReqI 5. The password at offset 12 and the
                // program name at offset 28 are both NUL-ended.
                byte[] isi = Wire.Read(s);
                Assert.Equal(new byte[] { 44, 1, 5, 0 }, isi.Take(4));
                Assert.Equal(32, isi[6]);
                Assert.Equal(50, isi[10]);
                Assert.Equal("secret", Text(isi, 12));
                Assert.Equal("ISRM", Text(isi, 28));
                foreach (byte subT in new byte[] { 13, 14, 18, 19 })
                {
                    Assert.Equal(new byte[] { 4, 3, 5, subT }, Wire.Read(s));
                }
                // A 20-byte version packet with ReqI 5, followed by a 56-byte new-connection
                // packet for UCID 7 with the name at offset 28.
                byte[] ver = new byte[20];
                ver[0] = 20; ver[1] = 2; ver[2] = 5;
                byte[] ncn = new byte[56];
                ncn[0] = 56; ncn[1] = 18; ncn[3] = 7;
                Encoding.ASCII.GetBytes("Ann").CopyTo(ncn, 28);
                s.Write(ver, 0, 20);
                s.Write(ncn, 0, 56);
                List<string> texts = new List<string>();
                while (texts.Count < 3)
                {
                    byte[] p = Wire.Read(s);
                    // Keeps only type 45 packets whose byte 3 is UCID 7, reading each one's text
                    // from offset 12, until three are collected.
                    if (p[1] == 45 && p[3] == 7)
                    {
                        texts.Add(Text(p, 12));
                    }
                }
                Assert.Contains("^0•   •   •", texts);
            }
            finally
            {
                socket.Disconnect();
                host.Close();
                listener.Stop();
            }
        }
    }
}
