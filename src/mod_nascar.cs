/*
 * Runs race flags and follow instructions from InSim packets. In sets warmup on a race restart or
 * when the last player leaves, and records the start order from IS_REO. On the leader's laps it
 * turns the flag green, white or chequered, or ends a caution. Update keeps PosStart matched to
 * the live positions and tells each player whom to follow under warmup or yellow.
 */
using System;
using LfsInSimLib.IS_Enums;
using System.IO;

namespace ISRM
{
	public class mod_nascar : module
	{
		int CautionLap;
		public float Pace = 100;
		public RaceFlag Flag;
		public PosList PosStart = new PosList();
		/// <summary>
		/// Message IDs reserved in Init: flags go out under IDflag and follow lines under IDfollow,
		/// so replacing one group leaves the other shown.
		/// </summary>
		public byte IDadmin, IDflag, IDfollow;
		
		void AutoLog(string s)
		{
			Log(string.Format("#A [{0:hh:mm:ss}] {1}", DateTime.Now, s));
		}
		double dist(double X1, double Y1, double X2, double Y2)
		{
			return Math.Sqrt(Math.Pow(X1-X2,2) + Math.Pow(Y1-Y2,2));
		}
		double distance(Player p1, Player p2)
		{
			return Math.Sqrt(Math.Pow(p1.X - p2.X, 2) + Math.Pow(p1.Y - p2.Y, 2) + Math.Pow(p1.Z - p2.Z, 2)) / 65536;
		}
		/// <summary>
		/// Returns the distance from (X, Y) to the line through the other two points: for the point
		/// (0, 1) and the line (0, 0)-(2, 0), the area is 1 and the result is 1.
		/// </summary>
		double eval(double X, double Y, double X1, double Y1, double X2, double Y2)
		{
			// Heron's formula, s(s-a)(s-b)(s-c)
			double
			a = dist(X,  Y,  X1, Y1),
			b = dist(X,  Y,  X2, Y2),
			c = dist(X1, Y1, X2, Y2);
			double
			p  = (a + b + c) / 2;
			double
			area = Math.Sqrt(p*(p-a)*(p-b)*(p-c));
			
			Console.WriteLine(X);
			Console.WriteLine(Y);
			Console.WriteLine(X1);
			Console.WriteLine(Y1);
			Console.WriteLine(c);
			Console.WriteLine(area);
			
			// 2 * area / base
			return 2 * area / c;
		}
		public override void In(object message)
		{
			if (message is LfsInSimLib.IS_Packets.IS_RST)
				if (Isrm.Session == SessionType.Race)
					UpdateFlag(RaceFlag.Warmup);
			
			if (message is LfsInSimLib.IS_Packets.IS_REO)
			{
				LfsInSimLib.IS_Packets.IS_REO reo = (LfsInSimLib.IS_Packets.IS_REO)message;
				PosStart = new PosList();
				// IS_REO lists up to 32 PLIDs; zero entries are skipped, and the new PosList's
				// placeholder keeps the first car at index 1.
				for (int i = 0; i < 32; i++)
				{
					if (reo.PLID.PLID[i] != 0)
						PosStart.Add(reo.PLID.PLID[i]);
				}
			}
			
			if (message is LfsInSimLib.IS_Packets.IS_PLL || message is LfsInSimLib.IS_Packets.IS_PLP)
				if (Isrm.Players.Count == 0)
					if (Isrm.Session == SessionType.Race)
						UpdateFlag(RaceFlag.Warmup);
			
			if (message is LfsInSimLib.IS_Packets.IS_LAP)
			{
				LfsInSimLib.IS_Packets.IS_LAP lap = (LfsInSimLib.IS_Packets.IS_LAP)message;
				
				// Only the leader's laps count; with 10 laps, lap 1 gives green, lap 9 white and
				// lap 10 chequered.
				if (Isrm.Positions.PLID(lap.PLID) == 1 && Isrm.Session == SessionType.Race)
				{
					if (Isrm.LapsDone == 1)
						UpdateFlag(RaceFlag.Green);
					if (Isrm.LapsDone == CautionLap && Flag == RaceFlag.Yellow)
						UpdateFlag(RaceFlag.Green);
					if (Isrm.LapsDone == Isrm.Laps - 1)
						UpdateFlag(RaceFlag.White);
					if (Isrm.LapsDone == Isrm.Laps)
						UpdateFlag(RaceFlag.Chequered);
				}
			}
		}
		/// <summary>
		/// Runs from the Parent setter, so Isrm is already set when the three message IDs are
		/// reserved.
		/// </summary>
		public override void Init()
		{
			IDadmin = Isrm.GetID();
			IDflag = Isrm.GetID();
			IDfollow = Isrm.GetID();
		}
		void Log(string s)
		{
			// Appends one line per call; the finally block closes the writer even when the write
			// throws.
			System.IO.StreamWriter sr = new System.IO.StreamWriter(new FileStream(@"c:\current.txt", FileMode.Append, FileAccess.Write));
			try
			{
				sr.WriteLine(s);
			}
			finally
			{
				sr.Close();
			}
		}
		void Report(string s, Connection c)
		{
			string name;
			if (c.Players.Count > 0)
			{
				name = c.Plyr.PName;
			}
			else
			{
				name = "spec: " + c.UName;
			}
			
			Log(string.Format("#R [{0:hh:mm:ss}] [{1}] {2}", DateTime.Now, name, s));
		}
		public override void Update()
		{
			// Starts at 1 to skip the placeholder and drops cars no longer in Positions; i--
			// rechecks the entry that moved into the freed slot.
			for (int i = 1; i < PosStart.Count; i++)
			{
				if (Isrm.Positions.PLID((byte)PosStart[i]) == 0)
				{
					PosStart.RemoveAt(i);
					i--;
				}
			}
			
			// Cars not yet in the start order join it at the end.
			for (int i = 1; i < Isrm.Positions.Count; i++)
			{
				if (PosStart.PLID((byte)Isrm.Positions[i]) == 0)
				{
					PosStart.Add(Isrm.Positions[i]);
				}
			}
			
			foreach (Player p in Isrm.Players)
			{
				if (Flag == RaceFlag.Warmup || Flag == RaceFlag.Yellow)
				{
					if (Isrm.Positions.PLID(p.PLID) == 1)
					{
						// Replace clears the leader's old follow messages, then Add places the
						// speed line right after the new one.
						p.Messages.Replace(new Message("fl_leader", IDfollow));
						p.Messages.Add(new Message("fl_speed", IDfollow, Pace));
					}
						
					// Each player is told to follow the car ahead of it in the start order, which
					// is frozen at the caution; not yet in that order, or behind a car that has
					// left, it is told nothing new.
					int index = PosStart.PLID(p.PLID);
					if (index > 1 && Isrm.Players.ID((byte)PosStart[index - 1]) != null)
					{
						string pName = Isrm.Players.ID((byte)PosStart[index - 1]).PName;
						p.Messages.Replace(new Message("fl_behind", IDfollow, pName));
					}
				}
			}
		}
		/// <summary>
		/// A yellow is taken only when the flag is green and at least three laps remain. It ends two
		/// laps later, for example a yellow on lap 5 turns green on lap 7.
		/// </summary>
		void UpdateFlag(RaceFlag flag)
		{
			bool change = false;
			
			if (flag == RaceFlag.Yellow)
			{
				// A refused yellow changes nothing and broadcasts nothing, but the current flag is
				// still logged.
				if (Flag == RaceFlag.Green && Isrm.LapsDone + 2 < Isrm.Laps)
				{
					CautionLap = Isrm.LapsDone + 2;
					Flag = RaceFlag.Yellow;
					PosStart = new PosList(Isrm.Positions);
					change = true;
				}
			}
			else
			{
				// Every other flag is taken unconditionally, so setting the current flag again
				// broadcasts it again.
				Flag = flag;
				change = true;
			}
			
			if (change)
			{
				if (Flag == RaceFlag.Warmup)
					Isrm.Broadcast(new Message("fl_warmup", IDflag));
				if (Flag == RaceFlag.Red)
					Isrm.Broadcast(new Message("fl_red", IDflag));
				if (Flag == RaceFlag.Green)
				{
					// Green is shown 5 times; the empty message clears the follow lines, since
					// the field races from here.
					Isrm.Broadcast(new Message("fl_green", IDflag, 5));
					Isrm.Broadcast(new Message("", IDfollow));
				}
				if (Flag == RaceFlag.Yellow)
					Isrm.Broadcast(new Message("fl_yellow", IDflag, CautionLap));
				if (Flag == RaceFlag.White)
					Isrm.Broadcast(new Message("fl_white", IDflag));
				if (Flag == RaceFlag.Chequered)
					Isrm.Broadcast(new Message("fl_checkers", IDflag));
			}
			
			AutoLog(Flag.ToString());
		}
		void YellowCheck()
		{
		}
	}
}
