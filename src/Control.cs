/*
 * Base types for controls that become InSim button elements for each connection. Control holds
 * position, size, a Draw decider that defaults to true, and settings kept per connection.
 * SimpleControl builds one IS_BTN from its name, style and text delegate, and Button makes it
 * clickable and dark. Composite controls call GetElements on their children.
 */
using System;
using System.Collections;
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Packets;

namespace ISRM
{
	public abstract class Control
	{
		public static bool IsAdmin(Connection connection)
		{
			return connection.Admin;
		}

		public DateTime Created;
		public DrawDecider Draw;

		public abstract ArrayList GetElements(Connection c);
		/// <summary>
		/// Moves the whole group so its first element lands at (t, l) and the others keep their
		/// offsets: a first element at T 20, L 10 with t 50, l 40 shifts every element by 30 and
		/// 30. An empty list comes back unchanged.
		/// </summary>
		public ArrayList GetElements(Connection c, int t, int l)
		{
			ArrayList elements = GetElements(c);
			
			if (elements.Count > 0)
			{
				int oldT = ((Element)elements[0]).P.T;
				int oldL = ((Element)elements[0]).P.L;
				
				int dT = t - oldT;
				int dL = l - oldL;

				foreach (Element element in elements)
				{
					element.P.T += (byte)dT;
					element.P.L += (byte)dL;
				}
			}
			
			return elements;
		}
		public Hashtable DefaultSettings;
		public TimeSpan Expire;
		public int H;
		public int L;
		
		SBool SDraw;
		public int T;

		public int W;

		public Control()
		{
			DefaultSettings = new Hashtable();
			L = 0;
			T = 0;
			W = 0;
			H = 0;
			Created = DateTime.MaxValue;
			Expire = TimeSpan.MaxValue;

			// A new control is drawn for every connection until Draw is replaced.
			Draw += Dummy;
		}
		public Control(int t, int l, int h, int w) : this()
		{
			T = t;
			L = l;
			H = h;
			W = w;
		}
		/// <summary>
		/// Replaces the decider outright, so visibility follows the shared SBool from then on.
		/// </summary>
		public void DrawSBool(SBool x)
		{
			SDraw = x;
			Draw = GetSDraw;
		}
		bool Dummy(Connection c)
		{
			return true;
		}
		public bool GetSDraw(Connection c)
		{
			return SDraw.isTrue;
		}
		/// <summary>
		/// Gives each connection its own copy of DefaultSettings on first use, keyed by this
		/// control instance, so one viewer's changes stay separate from the others'.
		/// </summary>
		public Hashtable GetSettings(Connection c)
		{
			if (c.ControlSettings[this] == null)
				c.ControlSettings[this] = new Hashtable(DefaultSettings);
			return (Hashtable)c.ControlSettings[this];
		}
	}

	public abstract class SimpleControl : Control
	{
		public ControlDelegate Event;
		public string Hidden;
		public string Name;
		public ButtonStyleFlagsEnum Style;
		public NameDelegate Thing;
		public byte TypeIn;
		
		public SimpleControl(string str)
		{
			Name = str;
			Thing += Dummy;

			L = 0;
			T = 10;
			W = 50;
			H = 10;
		}
		public SimpleControl(string str, int t, int l, int h, int w) : base(t, l, h, w)
		{
			Name = str;
			Thing += Dummy;
		}
		public SimpleControl(string str, string hidden, NameDelegate thing, int t, int l, int h, int w) : this(str, t, l, h, w)
		{
			Thing = thing;
			Hidden = hidden;
		}
		object Dummy(Control control, Connection c)
		{
			return "";
		}
		public Element GetElement(Connection c)
		{
			// Returns null when Draw rejects the connection; otherwise ClickID is 255 and the text
			// is ISRM.Parse of Name, Thing's result and c.Lingo.
			if (Draw(c))
			{
				IS_BTN btn = new IS_BTN();
				btn.ReqI = 1;

				btn.UCID = c.UCID;
				btn.Inst = 0;
				btn.BStyle = Style;
				btn.TypeIn = TypeIn;
				
				btn.ClickID = 255;
				btn.Text = ISRM.Parse(Name, Thing(this, c), c.Lingo);
				
				btn.L = (byte)L;
				btn.T = (byte)T;
				btn.H = (byte)H;
				btn.W = (byte)W;
							
				return new Element(btn, this, this, Event);
			}
			else
				return null;
		}
		public override ArrayList GetElements(Connection c)
		{
			ArrayList aL = new ArrayList();
			if (GetElement(c) != null)
			{
				aL.Add(GetElement(c));
			}
			
			return aL;
		}
	}
	
	public class Button : SimpleControl
	{
		public Button(string str) : base(str)
		{
			TypeIn = 0;
			Style = ButtonStyleFlagsEnum.ISB_CLICK | ButtonStyleFlagsEnum.ISB_DARK;
		}
		public Button(string str, ControlDelegate e) : this(str)
		{
			Event = e;
		}
		public Button(string str, ControlDelegate e, int t, int l, int h, int w) : this(str)
		{
			Event = e;
			T = t;
			L = l;
			H = h;
			W = w;
		}
	}
}
