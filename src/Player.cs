/*
 * Tracks one player's latest car state from CompCar updates and works out the lap count and
 * absolute track progress from node changes. Messages queued in its MessageSystem are shown
 * through the parent's Send_RCM.
 */
namespace ISRM
{
	using System;

	public class Player
	{
		public short AngVel;
		public Connection Conn;
		public ushort Direction;
		public ushort Heading;
		public int Lap;
		public MessageSystem Messages;
		public int Node;
		public ISRM Parent;
		public byte Penalty;
		public byte PLID;
		public string PName;
		public byte Position;
		public ushort Speed;
		public int X;
		public int Y;
		public int Z;
		public Player(Connection conn, byte plid, string pname, ISRM parent)
		{
			Messages = new MessageSystem(new MessageDelegate(Display));
			Parent = parent;
			Conn = conn;
			PLID = plid;
			PName = pname;
			Lap = 0;
			Init();
		}

		protected void Display(Message m)
		{
			Parent.Send_RCM(m, this);
		}
		private void Fill(int a, int b, DateTime at, DateTime bt)
		{
			int i;
			DateTime tmp;
			if (a > b)
			{
				i = a;
				a = b;
				b = i;
				tmp = at;
				at = bt;
				bt = tmp;
			}
			int nodes = b - a + 1;
			if (nodes > 1)
			{
				TimeSpan d = bt - at;
				TimeSpan ts = new TimeSpan(d.Ticks / (nodes - 1));
				for (int n = 0; n < nodes; n++)
				{
					TimeSpan o = new TimeSpan(ts.Ticks * n);
				}

			}
		}

		public void Init()
		{
		}
		public void Update(LfsInSimLib.IS_SubPackets.CompCar c)
		{
			// A node jump of at least half NumNodes counts as crossing the start line. With 300
			// nodes, a fall from 290 to 3 adds a lap, and a rise the other way removes one.
			if (Math.Abs(c.Node - Node) >= Parent.NumNodes / 2)
			{
				if (c.Node < Node)
				{
					Lap++;
				}
				else
				{
					Lap--;
				}
			}
			Node = c.Node;
			AngVel = c.AngVel;
			Direction = c.Direction;
			Heading = c.Heading;
			Speed = c.Speed;
			X = c.X;
			Y = c.Y;
			Z = c.Z;
			Position = c.Position;
		}

		public int BigNode
		{
			get
			{
				// Absolute progress along the course: node 10 on lap 2 with 300 nodes gives 610.
				return Node + Parent.NumNodes * Lap;
			}
		}
		public string CaplessPName
		{
			get
			{
				string _pname = PName;
				for (int i = 0; i < _pname.Length; i++)
				{
					if (_pname[i] == '^')
					{
						// Removes each '^' together with the character after it, or only the '^'
						// if it comes last. The i-- rechecks the character that shifts into
						// position i.
						_pname = _pname.Remove(i, Math.Min(2, _pname.Length - i));
						i--;
					}
				}
				return _pname;
			}
		}
	}
}
