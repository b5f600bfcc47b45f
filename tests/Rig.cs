using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Packets;
using LfsInSimLib.IS_SubPackets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ISRM.Tests
{
    /// <summary>
    /// ISRM as Program.Main builds it, in a folder of its own with the language file and
    /// Tracks.txt; what it sends is kept in Sent.
    /// </summary>
    public class Rig
    {
        static readonly string Home = Path.GetDirectoryName(new Uri(typeof(Rig).Assembly.CodeBase).LocalPath);
        static Dictionary<string, string> defaults;
        public readonly List<object> Sent = new List<object>();
        public ISRM Isrm;

        public Rig(params string[] settings) : this(null, settings)
        {
        }

        /// <summary>
        /// Language is called with each extra language file to write, such as "FR.resx".
        /// </summary>
        public Rig(Action<Func<string, ResXResourceWriter>> language, params string[] settings)
        {
            string dir = Path.Combine(Path.GetTempPath(), "isrm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Language"));
            File.Copy(Path.Combine(Home, "Language", "EN.resx"), Path.Combine(dir, "Language", "EN.resx"));
            File.Copy(Path.Combine(Home, "Tracks.txt"), Path.Combine(dir, "Tracks.txt"));
            Directory.SetCurrentDirectory(dir);
            language?.Invoke(name => new ResXResourceWriter(Path.Combine(dir, "Language", name)));
            Settings(settings);
            Isrm = new ISRM(Out, "");
        }

        /// <summary>
        /// Sets the tests' own values (key=value) over the program's App.config, in the settings
        /// that Mono's ConfigurationManager keeps once it has read the file.
        /// </summary>
        public static void Settings(params string[] settings)
        {
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Configuration config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system, null);
            KeyValueConfigurationCollection app = config.AppSettings.Settings;
            if (defaults == null)
            {
                defaults = app.AllKeys.ToDictionary(k => k, k => app[k].Value);
            }
            foreach (var d in defaults)
            {
                app[d.Key].Value = d.Value;
            }
            foreach (string s in settings)
            {
                app[s.Split('=')[0]].Value = s.Split('=')[1];
            }
        }

        void Out(object packet)
        {
            lock (Sent)
            {
                Sent.Add(packet);
            }
        }

        public T[] All<T>()
        {
            lock (Sent)
            {
                return Sent.OfType<T>().ToArray();
            }
        }

        public void Clear()
        {
            lock (Sent)
            {
                Sent.Clear();
            }
        }

        public string[] Commands()
        {
            return All<IS_MST>().Select(m => m.Msg).ToArray();
        }

        public string[] Chat(byte ucid)
        {
            return All<IS_MTC>().Where(m => m.UCID == ucid).Select(m => m.msg).ToArray();
        }

        /// <summary>
        /// The button of this text that the connection shows now.
        /// </summary>
        public Element Shown(byte ucid, string text)
        {
            lock (Isrm)
            {
                return Isrm.Connections.ID(ucid).ElementList.Cast<Element>().FirstOrDefault(e => e.P.Text == text);
            }
        }

        public string[] Texts(byte ucid)
        {
            lock (Isrm)
            {
                return Isrm.Connections.ID(ucid).ElementList.Cast<Element>().Select(e => e.P.Text).ToArray();
            }
        }

        public void In(object packet)
        {
            Isrm.In(packet);
        }

        public Rig Start()
        {
            In(new IS_VER { Product = "S2" });
            return this;
        }

        public void Connect(byte ucid, string name, bool admin = false)
        {
            In(new IS_NCN { UCID = ucid, UName = name.ToLower(), PName = name, Admin = (byte)(admin ? 1 : 0) });
        }

        public void Join(byte plid, byte ucid, string name)
        {
            In(new IS_NPL { PLID = plid, UCID = ucid, PName = name });
        }

        public void Race(byte laps, string track = "AU3")
        {
            In(new IS_RST { RaceLaps = new RaceLaps(laps), Track = track, NumNodes = 100 });
        }

        /// <summary>
        /// One MCI set: each car as PLID, position, X and Y in metres, speed in m/s.
        /// </summary>
        public void Move(params double[][] cars)
        {
            In(new IS_MCI
            {
                NumC = (byte)cars.Length,
                Info = cars.Select((c, i) => new CompCar { PLID = (byte)c[0], Position = (byte)c[1], X = (int)(c[2] * 65536), Y = (int)(c[3] * 65536), Speed = (ushort)(c[4] * 327.68), Sp2 = (byte)(i == cars.Length - 1 ? 128 : 0) }).ToArray()
            });
        }

        public void Click(byte ucid, string text)
        {
            Element e = Shown(ucid, text);
            Assert.True(e != null, "no button " + text);
            In(new IS_BTC { UCID = ucid, ClickID = e.P.ClickID });
        }

        public void Menu(byte ucid)
        {
            In(new IS_BFN { UCID = ucid, SubT = IS_BFNTypeEnum.BFN_REQUEST });
        }

        /// <summary>
        /// Sends the cars' places every 50 ms until the condition holds, for at most the given
        /// seconds.
        /// </summary>
        public bool Drive(double seconds, Func<bool> until, params double[][] cars)
        {
            return Within(seconds, () =>
            {
                Move(cars);
                return until();
            });
        }

        /// <summary>
        /// Waits until the condition holds, for at most the given seconds.
        /// </summary>
        public static bool Within(double seconds, Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
