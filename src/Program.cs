/*
 * Runs a console client that reads the host, port and password from the application settings,
 * connects an IsTcpSocket and hands every incoming packet event to an ISRM instance. ISRM gets the
 * socket's Send method as its way to write packets back, so output goes through the same socket
 * that feeds it. The other types support an in-game button interface: connection and element lists
 * found by ID, a per-connection scrolling ListBox, dark Labels, Menus that link to each other
 * through navigation buttons, and Element objects that wrap an IS_BTN packet with its owning
 * controls and click handler.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

using LfsInSimLib;
using LfsInSimLib.IS_Packets;
using LfsInSimLib.IS_Enums;

namespace ISRM
{
    /// <summary>
    /// Callback shapes: DrawDecider is the per-connection test stored as Draw on labels and menus,
    /// ControlDelegate matches click handlers such as ListBox.LineUp, and NameDelegate is the value
    /// passed as a control's thing.
    /// </summary>
    public delegate void OutDelegate(object m);
    public delegate void msgDelegate(string s, Player c);
    public delegate void MessageDelegate(Message m);
    public delegate bool DrawDecider(Connection c);
    public delegate void ControlDelegate(Control control, Connection connection);
    public delegate object NameDelegate(SimpleControl control, Connection connection);

    class Program
    {
        private static IsTcpSocket isSocket = new IsTcpSocket();

        private static void Main(string[] args)
        {
            Console.Title = "ISRM";

            // Missing keys come back as null; a null or non-numeric port makes Convert.ToInt32
            // throw inside the try below, which prints the error instead of crashing.
            string host = ConfigurationManager.AppSettings["ip"];
            string port = ConfigurationManager.AppSettings["port"];
            string password = ConfigurationManager.AppSettings["password"];
            string lang = ConfigurationManager.AppSettings["lang"];
            // The path is relative to the working directory, so the program has to start from the
            // folder that holds Language; without this file nothing connects.
            FileInfo fi = new FileInfo("Language/EN.resx");
            if (fi.Exists)
            {
                Console.WriteLine(String.Format("Connecting {0} at port {1}...", host, port));
                try
                {
                    // Connect runs before ISRM is built and subscribed, so ISRM already holds a
                    // working Send delegate when the handlers are attached.
                    isSocket.Connect(host, Convert.ToInt32(port));
                    ISRM isrm = new ISRM(isSocket.Send, password);
                    Subscribe(isSocket, isrm);
                    Console.WriteLine("Connection successfull.");
                }
                catch (Exception e)
                {
                    Console.WriteLine("Could not connect.");
                    Console.WriteLine(e.Message);
                }
            }
            else
                Console.WriteLine("Could not find the English language file.");
            Console.WriteLine("Press any key to exit...");
            Console.ReadKey();

            // Reached after a failed connection as well, so the disconnect happens only if a
            // socket is open.
            if (isSocket.Connected)
                isSocket.Disconnect();
        }

        /// <summary>
        /// Binds each packet event to the isrm.In method group, so isrm.In needs a signature
        /// compatible with every one of these event delegates. A packet type left out of this list
        /// never reaches ISRM.
        /// </summary>
        internal static void Subscribe(IsTcpSocket isSocket, ISRM isrm)
        {
            isSocket.IS_ISIReceived += isrm.In;
            isSocket.IS_VERReceived += isrm.In;
            isSocket.IS_TINYReceived += isrm.In;
            isSocket.IS_SMALLReceived += isrm.In;
            isSocket.IS_STAReceived += isrm.In;
            isSocket.IS_SCHReceived += isrm.In;
            isSocket.IS_SFPReceived += isrm.In;
            isSocket.IS_SCCReceived += isrm.In;
            isSocket.IS_CPPReceived += isrm.In;
            isSocket.IS_ISMReceived += isrm.In;
            isSocket.IS_MSOReceived += isrm.In;
            isSocket.IS_IIIReceived += isrm.In;
            isSocket.IS_MSTReceived += isrm.In;
            isSocket.IS_MTCReceived += isrm.In;
            isSocket.IS_MODReceived += isrm.In;
            isSocket.IS_VTNReceived += isrm.In;
            isSocket.IS_RSTReceived += isrm.In;
            isSocket.IS_NCNReceived += isrm.In;
            isSocket.IS_CNLReceived += isrm.In;
            isSocket.IS_CPRReceived += isrm.In;
            isSocket.IS_NPLReceived += isrm.In;
            isSocket.IS_PLPReceived += isrm.In;
            isSocket.IS_PLLReceived += isrm.In;
            isSocket.IS_LAPReceived += isrm.In;
            isSocket.IS_SPXReceived += isrm.In;
            isSocket.IS_PITReceived += isrm.In;
            isSocket.IS_PSFReceived += isrm.In;
            isSocket.IS_PLAReceived += isrm.In;
            isSocket.IS_CCHReceived += isrm.In;
            isSocket.IS_PENReceived += isrm.In;
            isSocket.IS_TOCReceived += isrm.In;
            isSocket.IS_FLGReceived += isrm.In;
            isSocket.IS_PFLReceived += isrm.In;
            isSocket.IS_FINReceived += isrm.In;
            isSocket.IS_RESReceived += isrm.In;
            isSocket.IS_REOReceived += isrm.In;
            isSocket.IS_NLPReceived += isrm.In;
            isSocket.IS_MCIReceived += isrm.In;
            isSocket.IS_MSXReceived += isrm.In;
            isSocket.IS_MSLReceived += isrm.In;
            isSocket.IS_CRSReceived += isrm.In;
            isSocket.IS_BFNReceived += isrm.In;
            isSocket.IS_BTNReceived += isrm.In;
            isSocket.IS_BTCReceived += isrm.In;
            isSocket.IS_BTTReceived += isrm.In;
        }
    }

    public class cList : System.Collections.ArrayList
    {
        public cList()
            : base()
        {
        }

        /// <summary>
        /// Linear scan in list order that returns the first connection whose Players contains p, or
        /// null if none does.
        /// </summary>
        public Connection FromPlayer(Player p)
        {
            foreach (Connection c in this)
                if (c.Players.Contains(p))
                    return c;
            return null;
        }

        /// <summary>
        /// Moving the connection to index 0 makes the in-order scans in FromPlayer and ID reach it
        /// first; a connection not in the list is ignored.
        /// </summary>
        public void HighPriority(Connection c)
        {
            if (this.Contains(c))
            {
                this.Remove(c);
                this.Insert(0, c);
            }
        }

        /// <summary>
        /// Returns the first connection with a matching UCID, or null.
        /// </summary>
        public Connection ID(byte id)
        {
            foreach (Connection c in this)
                if (c.UCID == id)
                    return c;
            return null;
        }

        /// <summary>
        /// Matches are gathered in a separate list first because removing from an ArrayList while a
        /// foreach is running over it throws InvalidOperationException; every entry with the UCID
        /// is removed, duplicates included.
        /// </summary>
        public void RemoveID(byte id)
        {
            System.Collections.ArrayList al = new System.Collections.ArrayList();
            foreach (Connection c in this)
                if (c.UCID == id)
                    al.Add(c);
            foreach (Connection c in al)
                this.Remove(c);
        }
    }

    public class eList : System.Collections.ArrayList
    {
        public eList()
            : base()
        {
        }

        /// <summary>
        /// Compares layout, text, style and TypeIn only; ClickID, UCID and ReqI are ignored, so two
        /// buttons that look the same but have different IDs count as equal.
        /// </summary>
        public static bool ButtonsEqual(IS_BTN isBTN, IS_BTN isBTN2)
        {
            if (isBTN.L != isBTN2.L
                || isBTN.T != isBTN2.T
                || isBTN.H != isBTN2.H
                || isBTN.W != isBTN2.W
                || isBTN.Text != isBTN2.Text
                || isBTN.BStyle != isBTN2.BStyle
                || isBTN.TypeIn != isBTN2.TypeIn)
                return false;
            return true;
        }

        public bool HasID(byte id)
        {
            foreach (Element e in this)
                if (e.P.ClickID == id)
                    return true;
            return false;
        }

        public Element ID(byte id)
        {
            foreach (Element e in this)
                if (e.P.ClickID == id)
                    return e;
            return null;
        }

        /// <summary>
        /// Returns the lowest ClickID not yet used in the list, e.g. with 0, 1 and 3 taken it
        /// returns 2; each call rescans the list through HasID.
        /// </summary>
        public byte IssueId()
        {
            byte i = 0;
            while (HasID(i))
                i++;
            return i;
        }
    }

    public class Stopwatch
    {
        /// <summary>
        /// Wall-clock start time; it is only meaningful while Started is true.
        /// </summary>
        private DateTime StartTime;

        public bool Started = false;

        /// <summary>
        /// Clears only the flag; StartTime keeps its old value until the next Start.
        /// </summary>
        public void Reset()
        {
            this.Started = false;
        }

        public void Start()
        {
            this.StartTime = DateTime.Now;
            this.Started = true;
        }

        /// <summary>
        /// Milliseconds since Start, or -1 when not started, so callers can tell "not running"
        /// apart from a zero interval.
        /// </summary>
        public double Interval
        {
            get
            {
                if (this.Started)
                    return (DateTime.Now - StartTime).TotalMilliseconds;
                else
                    return -1;
            }
        }
    }

    internal class StringArrayComparer : IComparer<string[]>
    {
        public int Index;
        public bool Numeric;

        public StringArrayComparer(int i, bool num)
        {
            Index = i;
            Numeric = num;
        }

        public int Compare(string[] s1, string[] s2)
        {
            if (s1.Length <= Index || s2.Length <= Index)
                return 0;
            if (Numeric)
            {
                double d1 = Convert.ToDouble(s1[Index]);
                double d2 = Convert.ToDouble(s2[Index]);
                if (d1 > d2)
                    return 1;
                if (d1 < d2)
                    return -1;
                return 0;
                    
            }
            return string.Compare(s1[Index], s2[Index]);
        }
    }

    /// <summary>
    /// A Hashtable of entries plus two name fields.
    /// </summary>
    public class Language : System.Collections.Hashtable
    {
        public string FullName;
        public string Name;

        public Language()
            : base()
        {
        }
    }

    /// <summary>
    /// Each constructor sets Style to DARK after the base constructor has run, so it replaces any
    /// style the base class sets.
    /// </summary>
    public class Label : SimpleControl
    {
        public Label(string str)
            : base(str)
        {
            this.Style = ButtonStyleFlagsEnum.DARK;
        }

        public Label(string str, int t, int l, int h, int w)
            : base(str, t, l, h, w)
        {
            this.Style = ButtonStyleFlagsEnum.DARK;
        }

        public Label(string str, string hidden, NameDelegate thing, int t, int l, int h, int w)
            : base(str, hidden, thing, t, l, h, w)
        {
            this.Style = ButtonStyleFlagsEnum.DARK;
        }

        /// <summary>
        /// Only this overload stores a DrawDecider.
        /// </summary>
        public Label(string str, string hidden, NameDelegate thing, DrawDecider draw, int t, int l, int h, int w)
            : base(str, hidden, thing, t, l, h, w)
        {
            this.Draw = draw;
            this.Style = ButtonStyleFlagsEnum.DARK;
        }
    }

    /// <summary>
    /// A table of text buttons: one header row, LineCount data rows starting at a per-connection
    /// offset, and, when needed, a scroll column at the right edge.
    /// </summary>
    public class ListBox : Control
    {
        public string[] Columns;
        public int[] ColumnW;
        public bool IsScrollable;
        public int LineCount;
        public int LineH;
        public List<string[]> Rows;
        public int ScrollW;

        public ListBox(List<string[]> rows, string[] columns, int[] columnw, bool scroll, int n, int lh, int sw, int t, int l)
            : base()
        {
            // Entry "line" holds the index of the first shown row; it is read and written through
            // GetSettings for the connection.
            this.DefaultSettings["line"] = 0;
            this.IsScrollable = scroll;
            this.Rows = rows;
            this.Columns = columns;
            this.ColumnW = columnw;
            this.LineCount = n;
            this.LineH = lh;
            this.ScrollW = sw;
            this.T = t;
            this.L = l;
            // One extra line for the header row: with lh 5 and n 10, H is 55; W is the sum of the
            // column widths, and the scroll column sits outside it at L + W.
            this.H = lh * (n + 1);
            this.W = 0;
            foreach (int i in ColumnW) this.W += i;
        }

        public override System.Collections.ArrayList GetElements(Connection c)
        {
            int line = (int)GetSettings(c)["line"];

            System.Collections.ArrayList el = new System.Collections.ArrayList();

            int cur = 0;
            for (int i = 0; i < ColumnW.Length; i++)
            {
                // Header text goes through ISRM.Parse with the connection's Lingo, but row cells
                // below are used as given.
                el.Add(new Element(c, ISRM.Parse(Columns[i], null, c.Lingo), ButtonStyleFlagsEnum.LEFT | ButtonStyleFlagsEnum.DARK, this.T, this.L + cur, LineH, ColumnW[i], this, this));
                cur += ColumnW[i];
            }
            for (int n = 0; n + line < Rows.Count && n < LineCount; n++)
            {
                string[] s = Rows[n + line];
                cur = 0;
                for (int i = 0; i < ColumnW.Length && i < s.Length; i++)
                {
                    el.Add(new Element(c, s[i], ButtonStyleFlagsEnum.LEFT, this.T + (n + 1) * LineH, this.L + cur, LineH, ColumnW[i], this, this));
                    cur += ColumnW[i];
                }
            }
            // Background covering the whole header-plus-rows area, added after the text elements.
            el.Add(new Element(c, "", ButtonStyleFlagsEnum.DARK, this.T, this.L, this.H, this.W, this, this));
            // The scroll controls exist only when scrolling is enabled and the rows do not fit,
            // e.g. 12 rows with LineCount 10.
            if (this.IsScrollable && this.Rows.Count > LineCount)
            {
                el.Add(new Element(c, "", ButtonStyleFlagsEnum.DARK, this.T, this.L + W, this.H, ScrollW, this, this));
                // Top button of the scroll column, one line high, wired to LineUp.
                el.Add(new Element(c, 'Џ'.ToString(), ButtonStyleFlagsEnum.DARK | ButtonStyleFlagsEnum.CLICK, this.T, this.L + W, LineH, ScrollW, this, this, LineUp));
                // Bottom button, placed at T + H - LineH so it fills the last line, wired to
                // LineDown.
                el.Add(new Element(c, Convert.ToChar(1106).ToString(), ButtonStyleFlagsEnum.DARK | ButtonStyleFlagsEnum.CLICK, this.T + this.H - LineH, this.L + W, LineH, ScrollW, this, this, LineDown));
            }

            return el;
        }

        public void LineDown(Control control, Connection connection)
        {
            // Example with 25 rows and LineCount 10: 0 to 10 to 20 shows rows 20 to 24; the next
            // press gives 30, which is at least 25, so it is ignored.
            int l = (int)GetSettings(connection)["line"];
            // Moves by a whole page, not a single row. A page down from the last page is ignored,
            // as LineUp ignores one from the first.
            l += LineCount;
            if (l >= Rows.Count) return;
            GetSettings(connection)["line"] = l;
        }

        public void LineUp(Control control, Connection connection)
        {
            int l = (int)GetSettings(connection)["line"];
            l -= LineCount;
            if (l < 0) return;
            GetSettings(connection)["line"] = l;
        }
    }

    /// <summary>
    /// A list of navigation buttons; Name is also used as the label of the button that opens it
    /// from a parent menu.
    /// </summary>
    public class Menu : System.Collections.ArrayList
    {
        public DrawDecider Draw;
        public bool Enabled = true;
        public string Name;
        public NameDelegate Thing;

        public Menu(string s)
            : base()
        {
            this.Name = s;
        }

        /// <summary>
        /// Adds a button in this menu that targets m, copying m's Thing and Draw, and puts a
        /// "mn_back" button targeting this menu at index 0 of m. Adding the same submenu to two
        /// parents gives it two back buttons, with the later parent's first; a null menu is
        /// ignored. The inner this.Add(nb) resolves to ArrayList.Add(object), since nb is a
        /// NavigateButton.
        /// </summary>
        public void Add(Menu m)
        {
            if (m != null)
            {
                NavigateButton nb = new NavigateButton(m.Name);
                nb.Target = m;
                if (m.Thing != null) nb.Thing += m.Thing;
                if (m.Draw != null) nb.Draw += m.Draw;
                this.Add(nb);
                NavigateButton back = new NavigateButton("mn_back");
                back.Target = this;
                m.Insert(0, back);
            }
        }
    }

    /// <summary>
    /// Pairs one IS_BTN packet with the controls stored in C and D and an optional click handler.
    /// </summary>
    public class Element
    {
        public Control C;
        public Control D;

        public ControlDelegate Event;

        public IS_BTN P;

        public Element(IS_BTN p, Control c, Control d, ControlDelegate e)
        {
            this.C = c;
            this.D = d;
            this.P = p;
            this.Event = e;
        }

        /// <summary>
        /// Coordinates are cast to byte, so values above 255 wrap; callers must keep positions and
        /// sizes within 0 to 255. ClickID starts at 255 and UCID is taken from the connection.
        /// </summary>
        public Element(Connection conn, string text, ButtonStyleFlagsEnum style, int t, int l, int h, int w, Control c, Control d)
        {
            this.C = c;
            this.D = d;
            this.P = new IS_BTN();
            this.P.Text = text;
            this.P.BStyle = style;
            this.P.T = (byte)t;
            this.P.L = (byte)l;
            this.P.H = (byte)h;
            this.P.W = (byte)w;
            this.P.ReqI = 1;
            this.P.UCID = conn.UCID;
            this.P.Inst = 0;
            this.P.TypeIn = 0;
            this.P.ClickID = 255;
        }

        public Element(Connection conn, string text, ButtonStyleFlagsEnum style, int t, int l, int h, int w, Control c, Control d, ControlDelegate e)
            : this(conn, text, style, t, l, h, w, c, d)
        {
            this.Event = e;
        }
    }

    /// <summary>
    /// Count in this enum and the next two equals the number of other values, one past the highest.
    /// </summary>
    public enum RaceFlag : byte
    {
        Chequered = 3,
        Count = 6,
        Green = 0,
        Red = 4,
        Warmup = 5,
        White = 2,
        Yellow = 1
    }

    public enum SessionType : byte
    {
        Count = 4,
        Practice = 1,
        Qual = 2,
        Race = 3,
        Nothing = 0
    }

    public enum SystemType : byte
    {
        Count = 2,
        Nascar = 1,
        Usual = 0
    }

    public enum DistanceType : int
    {
        Eighth = 0,
        Quarter = 1,
        Half = 2
    }

    public enum LightType : int
    {
        Sportsman = 0,
        Pro = 1,
        LFS = 2
    }

    public enum AdvCol : int
    {
        Black = 0,
        Red = 1,
        Green = 2,
        Yellow = 3,
        Blue = 4,
        Pink = 5,
        LightBlue = 6,
        White = 7,
        PaleYellow = 8,
        PaleGreen = 9,
        PaleRed = 10,
        PaleBlue = 11,
        Gray = 12
    }
}
