/*
 * Runs drag races on the game server as a module driven by In for game packets and Update on each
 * tick. Cars on track at a race restart form a knockout ladder: Continue draws a pair from Parts,
 * or all three when three remain, and each heat's winner waits in NextParts for the next round
 * until one entrant is left. A numeric Status steps each heat through staging, a light countdown,
 * the timed run and a short result display, and states 11 to 14 do the same for open practice
 * runs. Position on the strip is measured against a start line per track read from Tracks.txt.
 * Each finish is timed onto a ticket and added to the personal-best list and PB.txt.
 */
namespace ISRM
{
	public class mod_drag : module
	{
		/// <summary>
		/// True while running open practice instead of the knockout ladder; In sets it on a restart
		/// or when the first car joins.
		/// </summary>
		private bool Practice = false;
		/// <summary>
		/// Phase of the current heat: 0 idle, 1 staging countdown, 2 light tree, 3 running, 4
		/// result shown, 5 waiting to auto restart; 11 to 14 are the practice phases (gathering,
		/// lights, running, result). Update branches on it every tick.
		/// </summary>
		private byte Status;

		/// <summary>
		/// Maps a track name to five numbers from Tracks.txt: the endpoints X1, Y1, X2, Y2 of the
		/// start line in game units, and a factor that eval multiplies the signed distance by,
		/// which decides which side of the line counts as ahead.
		/// </summary>
		private System.Collections.Hashtable Tracks = new System.Collections.Hashtable();
		/// <summary>
		/// Default equals 1320 ft / 3.28084 ft per metre, about 402.336 m, the Quarter distance;
		/// Init sets it from the distance setting.
		/// </summary>
		private double Distance = (1320 / FTinM);
		private S<System.Enum> DistanceEnum = new S<System.Enum>(DistanceType.Quarter);
		/// <summary>
		/// One ticket per racer, kept in the same order as FullGroup during a drag, or in the order
		/// racers joined Group in practice. Timing code looks tickets up by that index, so the two
		/// lists must change together.
		/// </summary>
		private System.Collections.Generic.List<Ticket> Ti = new System.Collections.Generic.List<Ticket>();
		/// <summary>
		/// Racers still in the current heat; Kick removes from it, so it shrinks as cars quit or
		/// are disqualified.
		/// </summary>
		private pList Group = new pList();
		/// <summary>
		/// Copy of the heat as it began; Kick never shrinks it, so its indexes stay valid for Ti
		/// and the light lanes, and members missing from Group are shown as quitters.
		/// </summary>
		private pList FullGroup = new pList();
		/// <summary>
		/// Ladder entrants not yet drawn into a heat this round.
		/// </summary>
		private pList Parts = new pList();
		/// <summary>
		/// Heat winners, and entrants from a restart, waiting for the next round; Continue moves
		/// them into Parts once Parts runs short.
		/// </summary>
		private pList NextParts = new pList();
		/// <summary>
		/// Times the staging countdown, is started again by FormDrag for the light steps and by
		/// StartDrag at green, so in the running phases it reads time since green.
		/// </summary>
		private Stopwatch S = new Stopwatch();
		/// <summary>
		/// Times how long all racers have stayed staged before an early start, and the 5 s result
		/// display.
		/// </summary>
		private Stopwatch S2 = new Stopwatch();
		/// <summary>
		/// Started with the lights; launch Lag and 0-60 are read from it, and in status 5 it times
		/// the auto restart.
		/// </summary>
		private Stopwatch S3 = new Stopwatch();
		private int WaitTime;
		private int MinPlayers;
		private SBool PracticeFlag = new SBool(false);
		private SBool AutoSpec = new SBool(false);
		private SBool PitDQ = new SBool(false);
		private S<System.Enum> Light = new S<System.Enum>(LightType.Sportsman);
		/// <summary>
		/// Delays in ms, added to a fixed 5000 ms, at which the light tree steps to sequence 1 to
		/// 4; set by UpdateLight.
		/// </summary>
		private double Light1;
		private double Light2;
		private double Light3;
		private double Light4;
		/// <summary>
		/// Countdown number shown in TopRight during staging and before an auto restart.
		/// </summary>
		private int Seconds;
		private Label Top;
		private Label TopRight;
		private SL Lights;
		private TL Tickets;
		private int AutoRestartTime;

		/// <summary>
		/// Personal-best rows of name, ET in seconds, reaction time in seconds and trap speed in
		/// mph, as strings matching the top menu's four columns.
		/// </summary>
		System.Collections.Generic.List<string[]> PersonalBest = new System.Collections.Generic.List<string[]>();

		/// <summary>
		/// Game position units per metre; SDist and IsInside divide coordinates by it to get
		/// metres.
		/// </summary>
		const double UinM = 65536;
		const double MPHinMS = 2.2369362;
		/// <summary>
		/// Speed units per metre per second: p.Speed / UinMS gives m/s, and multiplying by MPHinMS
		/// gives mph.
		/// </summary>
		const double UinMS = 327.68;
		const double FTinM = 3.28084;


		/// <summary>
		/// Broadcasts the chosen distance and sets Distance in metres: 660, 1320 or 2640 ft give
		/// about 201.2, 402.3 or 804.7 m. Any other value leaves Distance as it was.
		/// </summary>
		private void ClickDistance(Control control, Connection connection)
		{
			Isrm.Broadcast(new Message("dr_distance", 0, DistanceEnum.Value));

			switch ((DistanceType)DistanceEnum.Value)
			{
				case DistanceType.Eighth:
					Distance = (660 / FTinM);
					break;
				case DistanceType.Quarter:
					Distance = (1320 / FTinM);
					break;
				case DistanceType.Half:
					Distance = (2640 / FTinM);
					break;
			}
		}

		private void ClickLight(Control control, Connection connection)
		{
			UpdateLight();
			Isrm.Broadcast(new Message("dr_light", 0, Light.Value));
		}

		/// <summary>
		/// Empties every racer list and all tickets; Practice and Status are left for the caller to
		/// set.
		/// </summary>
		private void Clear()
		{
			Ti.Clear();
			Parts.Clear();
			FullGroup.Clear();
			Group.Clear();
			NextParts.Clear();
		}

		/// <summary>
		/// Starts the next heat or ends the ladder. Example with five entrants in NextParts after a
		/// restart: Parts is empty, so they move into Parts and Continue recurses; two are drawn at
		/// random, leaving three, and the following call races those three together. Winners
		/// collect in NextParts and become the next round once Parts is down to one or none.
		/// </summary>
		private void Continue()
		{
			Ti.Clear();
			Group.Clear();

			if (Practice)
			{
				PreparePractice();
			}
			else if (Parts.Count == 3)
			{
				Group.AddRange(Parts);
				Parts.Clear();
				PrepareDrag();
			}
			else if (Parts.Count > 1)
			{
				// Two entrants are drawn without replacement; with four or more this leaves the
				// rest for later heats, with exactly two it empties Parts.
				System.Random RandomIndex = new System.Random();

				int Index = RandomIndex.Next(0, Parts.Count);
				Group.Add(Parts[Index]);
				Parts.RemoveAt(Index);

				Index = RandomIndex.Next(0, Parts.Count);
				Group.Add(Parts[Index]);
				Parts.RemoveAt(Index);

				PrepareDrag();
			}
			else if (Parts.Count == 1)
			{
				// An odd entrant left at the end of a round carries over into the next round with
				// the winners; with nobody waiting, that entrant has won the ladder.
				if (NextParts.Count > 0)
				{
					Parts.AddRange(NextParts);
					NextParts.Clear();
					Continue();
				}
				else
				{
					// Top.Hidden holds the name that TopHidden feeds to the top label.
					Top.Hidden = ((Player)Parts[0]).PName;
					StopDragThenRestart("dr_winner");
				}
			}
			else if (Parts.Count == 0)
			{
				if (NextParts.Count > 0)
				{
					Parts.AddRange(NextParts);
					NextParts.Clear();
					Continue();
				}
				else
				{
					StopDragThenRestart("dr_end");
				}
			}
		}

		private double dist(double X1, double Y1, double X2, double Y2)
		{
			return System.Math.Sqrt(System.Math.Pow(X1 - X2, 2) + System.Math.Pow(Y1 - Y2, 2));
		}

		/// <summary>
		/// Returns the signed perpendicular distance, in game units, from (X, Y) to the start line
		/// through (X1, Y1) and (X2, Y2), written with slope m as y - m x + m X1 - Y1 = 0 and
		/// divided by sqrt(m^2 + 1). No absolute value is taken, so the sign tells the side; the
		/// track's fifth number then scales it. With no track data it returns double.MaxValue.
		/// </summary>
		private double eval(double X, double Y)
		{
			if (Isrm.Track != null && Tracks.ContainsKey(Isrm.Track))
			{
				double[] coordinates = ((double[])Tracks[Isrm.Track]);
				double X1 = coordinates[0], Y1 = coordinates[1], X2 = coordinates[2], Y2 = coordinates[3];
				double m = (Y2 - Y1) / (X2 - X1);
				return coordinates[4] * (-m * X + Y + (m * X1 - Y1)) / System.Math.Sqrt(System.Math.Pow(m, 2) + 1);
			}
			else
				return double.MaxValue;
		}

		/// <summary>
		/// Announces the heat winner, moves them to NextParts, enters status 4 with S2 started for
		/// the result display and shows the tickets. Update keeps timing the other racers during
		/// status 4.
		/// </summary>
		private void FinishDrag(Player Winner)
		{
			Isrm.Broadcast(new Message("dr_win", 0, Winner.PName));

			Top.Hidden = Winner.PName;
			Top.Name = "dr_win";

			NextParts.Add(Winner);

			Status = 4;
			S2.Start();

			Tickets.Update(Ti, Winner, Distance);
			Isrm.Screen.Add(Tickets);
		}

		/// <summary>
		/// Like FinishDrag, but nobody advances and the winner is announced only when more than one
		/// car ran; a solo run just shows its ticket.
		/// </summary>
		private void FinishPractice(Player Winner)
		{
			if (Group.Count > 1)
			{
				Isrm.Broadcast(new Message("dr_win", 0, Winner.PName));

				Top.Hidden = Winner.PName;
				Top.Name = "dr_win";
			}

			Status = 14;
			S2.Start();

			Tickets.Update(Ti, Winner, Distance);
			Isrm.Screen.Add(Tickets);
		}

		/// <summary>
		/// Begins the light tree: status 2, S started so the light steps are timed from here, S3
		/// started for launch lag, and the light delays chosen. Unstaged racers are kicked with a
		/// no-start message; they are collected first so Group is not changed while it is being
		/// enumerated.
		/// </summary>
		private void FormDrag()
		{
			Isrm.Broadcast(new Message("dr_getready", 0));
			TopRight.Name = "";
			Status = 2;

			S.Start();
			S3.Start();

			UpdateLight();

			Isrm.Screen.Remove(Tickets);

			System.Collections.ArrayList nostart = new System.Collections.ArrayList();
			foreach (Player p in Group)
			{
				int Index = FullGroup.IndexOf(p);
				Ticket ticket = Ti[Index];
				if (!ticket.Staged)
				{
					nostart.Add(p);
				}
			}

			foreach (Player p in nostart)
			{
				Kick(p, new Message("dr_nostart", 0));
			}
		}

		/// <summary>
		/// Practice counterpart of FormDrag; unstaged cars are dropped from the run without a
		/// broadcast.
		/// </summary>
		private void FormPractice()
		{
			Isrm.Broadcast(new Message("dr_getready", 0));
			TopRight.Name = "";
			Status = 12;

			S.Start();
			S3.Start();

			UpdateLight();

			Isrm.Screen.Remove(Tickets);

			System.Collections.ArrayList nostart = new System.Collections.ArrayList();
			foreach (Player p in Group)
			{
				int Index = FullGroup.IndexOf(p);
				Ticket ticket = Ti[Index];
				if (!ticket.Staged)
				{
					nostart.Add(p);
				}
			}

			foreach (Player p in nostart)
			{
				Kick(p, null);
			}
		}

		private string GetLight(Control control, Connection connection)
		{
			return Light.ToString();
		}

		public override void In(object message)
		{
			if (message is LfsInSimLib.IS_Packets.IS_NPL)
			{
				LfsInSimLib.IS_Packets.IS_NPL Npl = (LfsInSimLib.IS_Packets.IS_NPL)message;
				Isrm.Send_RCM(System.Convert.ToChar(160).ToString(), Isrm.Players.ID(Npl.PLID));

				// The first car on track starts practice at once, as no ladder can run with a
				// single player.
				if (Isrm.Players.Count == 1)
				{
					Clear();
					Practice = true;
					Continue();
				}
			}

			if (message is LfsInSimLib.IS_Packets.IS_PLL)
			{
				LfsInSimLib.IS_Packets.IS_PLL Pll = (LfsInSimLib.IS_Packets.IS_PLL)message;
				Kick(Pll.PLID, null);

				// Only drag phases 1 to 4 stop when the track empties; practice keeps gathering.
				if (Status > 0 && Status < 5 && Isrm.Players.Count == 0)
				{
					StopDrag("");
				}
			}

			if (message is LfsInSimLib.IS_Packets.IS_PLP)
			{
				LfsInSimLib.IS_Packets.IS_PLP Plp = (LfsInSimLib.IS_Packets.IS_PLP)message;

				// With dq_teleport set, pitting during a drag heat disqualifies the car with a
				// broadcast; during practice phases 11 to 14 it silently drops the car from the
				// run.
				if (PitDQ.isTrue)
				{
					if (Status > 0 && Status < 5)
					{
						Kick(Plp.PLID, new Message("dr_dq", 0));
						if (Isrm.Players.Count == 0)
						{
							StopDrag("");
						}
					}
					if (Status > 10 && Status < 15)
					{
						Kick(Plp.PLID, null);
					}
				}
			}

			if (message is LfsInSimLib.IS_Packets.IS_RST)
			{
				Isrm.Send_RCM(System.Convert.ToChar(160).ToString());

				// Every car on track at the restart enters the ladder through NextParts; the heats
				// run as practice if the practice setting is on or fewer than MinPlayers are
				// present.
				if (Isrm.Players.Count > 0)
				{
					Clear();

					NextParts.AddRange(Isrm.Players);

					Practice = PracticeFlag.isTrue || (Isrm.Players.Count < MinPlayers);

					Continue();
				}
			}
		}

		public override void Init()
		{
			WaitTime = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["wait_time"]);
			PracticeFlag.isTrue = SConvert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["practice"]);
			AutoSpec.isTrue = SConvert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["autospec"]);
			PitDQ.isTrue = SConvert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["dq_teleport"]);

			Light.Value = (LightType)System.Enum.Parse(typeof(LightType), System.Configuration.ConfigurationManager.AppSettings["lights"]);
			DistanceEnum.Value = (DistanceType)System.Enum.Parse(typeof(DistanceType), System.Configuration.ConfigurationManager.AppSettings["distance"]);
			// Distance follows the setting; nobody is connected yet to be told of it.
			ClickDistance(null, null);

			MinPlayers = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["min_players"]);
			// At least two players are required before a restart runs a ladder.
			if (MinPlayers < 2)
			{
				MinPlayers = 2;
			}
			AutoRestartTime = System.Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["auto_restart_time"]);

			string LoadString;
			// OpenOrCreate creates an empty Tracks.txt if none exists. Each line is a track name
			// and five numbers separated by apostrophes; lines with fewer than six fields are
			// skipped, and a track listed twice makes Hashtable.Add throw.
			System.IO.StreamReader ReadTrackFile = new System.IO.StreamReader(new System.IO.FileStream("Tracks.txt", System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Read));
			try
			{
				while ((LoadString = ReadTrackFile.ReadLine()) != null)
				{
					string[] p = LoadString.Split("'".ToCharArray());
					if (p.Length >= 6)
					{
						Tracks.Add(p[0], new double[5] { System.Convert.ToDouble(p[1]), System.Convert.ToDouble(p[2]), System.Convert.ToDouble(p[3]), System.Convert.ToDouble(p[4]), System.Convert.ToDouble(p[5]) });
					}
				}
			}
			finally
			{
				ReadTrackFile.Close();
			}

			// The top label's text comes from TopHidden, which returns Top.Hidden, the winner's
			// name.
			Top = new Label("", "", TopHidden, 0, 0, 20, 180);
			Isrm.Screen.Add(Top);

			TopRight = new Label("", 0, 180, 20, 20);
			Isrm.Screen.Add(TopRight);

			Isrm.Admin_MS("laps 0");

			// PracticeOverride is handed to the light tree as a callback that returns a colour
			// code for a given control and connection.
			Lights = new SL(40, 160, PracticeOverride);
			Isrm.Screen.Add(Lights);

			Tickets = new TL(20, 0);

			Menu TopMenu = new Menu("dr_top");
			TopMenu.Add(new ListBox(PersonalBest, new string[] { "mn_name", "dr_et", "dr_rt", "dr_mph" }, new int[] { 30, 12, 12, 12 }
				, true, 10, 10, 10, 0, 0));
			Isrm.MainMenu.Add(TopMenu);

			moduleMenu = new Menu("dr_settings");
			moduleMenu.Draw = Control.IsAdmin;
			moduleMenu.Add(new EnumBox(DistanceEnum, "^3", ClickDistance));
			moduleMenu.Add(new EnumBox(Light, "^3", ClickLight));
			moduleMenu.Add(new CheckBox(PracticeFlag, "dr_practice"));
			moduleMenu.Add(new CheckBox(AutoSpec, "dr_autospec"));
			moduleMenu.Add(new CheckBox(PitDQ, "dr_pitdq"));


			// personal best
			ISRM.FileRead(PersonalBest, "PB.txt");
			// Sorted on column 1, the ET.
			PersonalBest.Sort(new StringArrayComparer(1, true));

			StopDrag("");
		}

		/// <summary>
		/// A car has finished once it is at least Distance metres past the start line and within
		/// the strip's width.
		/// </summary>
		private bool IsFinished(Player p)
		{
			return (SDist(p) >= Distance && IsInside(p));
		}

		/// <summary>
		/// InsideCircle is the car's offset along the start line from its middle. Example: a 10 m
		/// start line gives OriginalHypotenuse 5 m; a car 7 m to one side passes (7 &lt; 8), one 9
		/// m aside fails. Without track data every car is outside.
		/// </summary>
		private bool IsInside(Player p)
		{
			// We need 3 components:
			//   1.) Original hypotenuse
			//   2.) Distance Covered
			//   3.) Distance from finishline middle (x0, y0) to (player.X, player.Y)
			// Then, using Pythagoras:
			//   InsideCircle = Sqrt((Distance from XY player)^2 - (distancecovered^2))
			//   IsInside = InsideCircle < OriginalHypotenuse + 3

			if ((Isrm.Track != null) && (Tracks.ContainsKey(Isrm.Track)))
			{
				double[] Start = (double[])(Tracks[Isrm.Track]);
				double OriginalHypotenuse = dist(Start[0], Start[1], ((Start[0] + Start[2]) / 2), ((Start[1] + Start[3]) / 2)) / UinM;
				double XYDistance = dist(p.X, p.Y, ((Start[0] + Start[2]) / 2), ((Start[1] + Start[3]) / 2)) / UinM;
				double CoveredDistance = SDist(p);

				double InsideCircle = System.Math.Sqrt(System.Math.Pow(XYDistance, 2) - System.Math.Pow(CoveredDistance, 2));

				return InsideCircle < OriginalHypotenuse+3;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Bands are metres relative to the start line: prestaged -0.9 to -0.3, staged -0.6 to 0.
		/// The Safely variants are 0.05 m narrower at each end and are used only to set a flag,
		/// while the wide bands clear it, so a car resting near an edge does not flicker between
		/// states.
		/// </summary>
		private bool IsPreStaged(Player p)
		{
			return (SDist(p) > -0.9 && SDist(p) < -0.3 && IsInside(p));
		}

		private bool IsSafelyPreStaged(Player p)
		{
			return (SDist(p) > -0.85 && SDist(p) < -0.35 && IsInside(p));
		}

		private bool IsSafelyStaged(Player p)
		{
			return (SDist(p) > -0.55 && SDist(p) < -0.05 && IsInside(p));
		}

		private bool IsStaged(Player p)
		{
			return (SDist(p) > -0.6 && SDist(p) < 0 && IsInside(p));
		}

		private void Kick(Player p, Message m)
		{
			Kick(p.PLID, m);
		}

		/// <summary>
		/// Removes a car from Group, Parts and NextParts and, if it was in any of them and m has
		/// text, broadcasts m with the player's name; a null m kicks silently. The car's ticket
		/// stays in Ti with its player cleared, so Ti indexes still line up with FullGroup.
		/// </summary>
		private void Kick(byte ID, Message m)
		{
			Player player = null;

			if (Group.ID(ID) != null)
			{
				player = Group.ID(ID);
			}
			if (Parts.ID(ID) != null)
			{
				player = Parts.ID(ID);
			}
			if (NextParts.ID(ID) != null)
			{
				player = NextParts.ID(ID);
			}

			Group.RemoveID(ID);
			Parts.RemoveID(ID);
			NextParts.RemoveID(ID);

			if (player != null && m != null && m.Text.Length > 0)
			{
				m.Thing = player.PName;
				Isrm.Broadcast(m);
			}

			foreach (Ticket T in Ti)
			{
				if (T.P != null && T.P.PLID == ID)
				{
					T.P = null;
				}
			}
		}

		/// <summary>
		/// Colour override for a light-tree control in practice phases 11 to 14: for the viewer's
		/// own car in the run, the P and S lights turn yellow while prestaged or staged; a viewer
		/// not in the run sees the R light red. Anything else gets no colour code.
		/// </summary>
		private string PracticeOverride(Control control, Connection connection)
		{
			SimpleControl c = (SimpleControl)control;

			if ((Status > 10) && (Status < 15))
			{
				if ((connection.Players.Count > 0))
				{
					if (Group.Contains(connection.Plyr))
					{

						// A kicked racer keeps its ticket, so the ticket is found by its player
						// rather than by Group's index.
						int P = Ti.FindIndex(t => t.P == connection.Plyr);

						Ticket T = Ti[P];
						if (T.PreStaged && c.Hidden == "P")
						{
							return "^3";
						}
						if (T.Staged && c.Hidden == "S")
						{
							return "^3";
						}
					}
					else
					{
						if (c.Hidden == "R")
						{
							return "^1";
						}
					}
				}
			}

			return "";
		}

		/// <summary>
		/// Sets up a heat from Group: FullGroup copies it, each racer gets a fresh ticket in the
		/// same order, the lights clear, status 1 begins and the header reads A vs B, with a third
		/// name for a three-car heat. The countdown starts from WaitTime seconds.
		/// </summary>
		private void PrepareDrag()
		{
			FullGroup.Clear();
			FullGroup.AddRange(Group);

			Ti.Clear();

			foreach (Player P in FullGroup)
			{
				Ti.Add(new Ticket(P));
			}

			Lights.TurnOff();
			Status = 1;

			string Vs = ((Player)Group[0]).PName + "^: vs " + ((Player)Group[1]).PName;
			if (Group.Count == 3)
			{
				Vs += "^: vs " + ((Player)Group[2]).PName;
			}
			Top.Name = Vs;

			Seconds = WaitTime;

			S.Start();
		}

		/// <summary>
		/// Resets to practice gathering (status 11) with empty lists; cars join a run by rolling
		/// into the staging area.
		/// </summary>
		private void PreparePractice()
		{
			Status = 11;
			Clear();

			Lights.TurnOff();

			Top.Name = "dr_practice";
		}

		/// <summary>
		/// Signed distance of a car from the start line in metres, negative behind it.
		/// </summary>
		private double SDist(Player p)
		{
			return eval(p.X, p.Y) / UinM;
		}

		/// <summary>
		/// Removes every ^0 to ^7 code anywhere in the label name and any pale style flags, then
		/// applies one colour: text colours as a ^n prefix, pale colours as style flags, with
		/// PaleRed, PaleBlue and Gray built from combined flags. Example: "^1Win" with Green
		/// becomes "^2Win".
		/// </summary>
		public static void SetColor(ref Label C, AdvCol Color)
		{
			C.Name = C.Name.Replace("^0", ""); // black
			C.Name = C.Name.Replace("^1", ""); // red
			C.Name = C.Name.Replace("^2", ""); // green
			C.Name = C.Name.Replace("^3", ""); // yellow
			C.Name = C.Name.Replace("^4", ""); // blue
			C.Name = C.Name.Replace("^5", ""); // pink
			C.Name = C.Name.Replace("^6", ""); // lightblue
			C.Name = C.Name.Replace("^7", ""); // white
			if ((C.Style & LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleYellow) == LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleYellow)
				C.Style ^= LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleYellow; // paleyellow
			if ((C.Style & LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleBlue) == LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleBlue)
				C.Style ^= LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleBlue; // paleblue
			if ((C.Style & LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleGreen) == LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleGreen)
				C.Style ^= LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleGreen; // palegreen

			switch (Color)
			{
				case AdvCol.Black:
					C.Name = "^0" + C.Name;
					break;
				case AdvCol.Red:
					C.Name = "^1" + C.Name;
					break;
				case AdvCol.Green:
					C.Name = "^2" + C.Name;
					break;
				case AdvCol.Yellow:
					C.Name = "^3" + C.Name;
					break;
				case AdvCol.Blue:
					C.Name = "^4" + C.Name;
					break;
				case AdvCol.Pink:
					C.Name = "^5" + C.Name;
					break;
				case AdvCol.LightBlue:
					C.Name = "^6" + C.Name;
					break;
				case AdvCol.White:
					C.Name = "^7" + C.Name;
					break;
				case AdvCol.PaleYellow:
					C.Style |= LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleYellow; // paleyellow
					break;
				case AdvCol.PaleGreen:
					C.Style |= LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleGreen; // palegreen
					break;
				case AdvCol.PaleRed:
					C.Style |= (LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleGreen | LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleYellow); // palered
					break;
				case AdvCol.PaleBlue:
					C.Style |= (LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleGreen | LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleBlue); // paleblue
					break;
				case AdvCol.Gray:
					C.Style |= (LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleGreen | LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleBlue | LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.PaleYellow); // gray
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Green light: status 3, with S started so it times the run from here.
		/// </summary>
		private void StartDrag()
		{
			Status = 3;
			S.Start();
		}

		private void StartPractice()
		{
			Status = 13;
			S.Start();
		}

		/// <summary>
		/// Ends all racing and goes idle (status 0), showing s in the top label.
		/// </summary>
		private void StopDrag(string s)
		{
			Clear();
			Status = 0;

			Top.Name = s;
			TopRight.Name = "";
			Lights.TurnOff();

			Isrm.ScreenDraw();
			S3.Start();
		}

		/// <summary>
		/// Ends the ladder in status 5 showing s, and arms the auto restart: S3 times it and
		/// Seconds counts down from AutoRestartTime.
		/// </summary>
		private void StopDragThenRestart(string s)
		{
			Clear();
			Status = 5;

			Top.Name = s;
			TopRight.Name = "";
			Lights.TurnOff();

			Isrm.ScreenDraw();
			S3.Start();
			Seconds = AutoRestartTime;
		}

		/// <summary>
		/// Milliseconds since the car crossed the mark at distance metres, assuming its current
		/// speed held: how far past the mark it is divided by its speed in m/s. Subtracting this
		/// from S.Interval gives the crossing time; example: 0.5 m past at 25 m/s gives 20 ms.
		/// </summary>
		private double TimeOffset(Player p, double distance)
		{
			return ((SDist(p) - distance) / ((p.Speed) / UinMS)) * 1000;
		}

		private string TopHidden(Control control, Connection connection)
		{
			return Top.Hidden;
		}

		/// <summary>
		/// Called every tick. Several blocks can run in one tick, in the order written, so a Status
		/// change made by one block is seen by the blocks below it.
		/// </summary>
		public override void Update()
		{
			if (Status > 0 && Status < 4)
			{
				foreach (Player p in Group)
				{
					// Indexed through FullGroup, not Group, because tickets stay aligned with the
					// heat as it began.
					int Index = FullGroup.IndexOf(p);
					Ticket T = Ti[Index];

					if (!T.Staged && IsSafelyStaged(p))
					{
						T.Staged = true;
					}
					if (T.Staged && !IsStaged(p))
					{
						T.Staged = false;
					}
					if (!T.PreStaged && IsSafelyPreStaged(p))
					{
						T.PreStaged = true;
					}
					if (T.PreStaged && !IsPreStaged(p))
					{
						T.PreStaged = false;
					}
				}


				// Lights for quitters.

				foreach (Player p in FullGroup)
				{
					// A racer no longer in Group gets a red light in its lane, which is its
					// FullGroup index.
					if (!Group.Contains(p))
					{
						int P = FullGroup.IndexOf(p);

						Lights.red[P] = true;
						Lights.Refresh();
						Isrm.ScreenDraw();
					}
				}

				// In a two-car heat the third lane is shown red as unused.
				if (FullGroup.Count < 3)
				{
					Lights.red[2] = true;
					Lights.Refresh();
					Isrm.ScreenDraw();
				}

				// Once every racer has been kicked, the next heat is drawn.
				if (Group.Count == 0)
				{
					Continue();
				}
			}

			if (Status == 1)
			{
				// One number per second. With WaitTime 30 the first tick shows 30, then 29 once S
				// passes 1000 ms, and so on; after 30000 ms the lights start whether or not
				// everyone is staged.
				if (S.Interval > ((WaitTime - Seconds) * 1000))
				{
					TopRight.Name = Seconds.ToString();
					Seconds--;
				}

				if (S.Interval > (WaitTime * 1000))
				{
					FormDrag();
				}
				else
				{
					// If every remaining racer stays staged for over 5 s, the lights start early;
					// any unstaged car resets that wait.
					bool GoForDrag = true;

					foreach (Player p in Group)
					{
						int P = FullGroup.IndexOf(p);
						Ticket T = Ti[P];

						if (T.Staged)
						{
							Lights.stage[P] = true;
							Lights.Refresh();
						}
						else
						{
							Lights.stage[P] = false;
							Lights.Refresh();

							GoForDrag = false;
						}

						if (T.PreStaged)
						{
							Lights.prestage[P] = true;
							Lights.Refresh();
						}
						else
						{
							Lights.prestage[P] = false;
							Lights.Refresh();
						}

						Isrm.ScreenDraw();
					}

					if (GoForDrag)
					{
						if (!S2.Started)
						{
							S2.Start();
						}

						if (S2.Interval > 5000) // 5s with all staged
						{
							FormDrag();
						}
					}
					else
					{
						if (S2.Started)
						{
							S2.Reset();
						}
					}
				}
			}

			if (Status == 2)
			{
				// From here on, any car leaving the staged band before green is a jump start and
				// is kicked.
				pList DQList = new pList();

				foreach (Player p in Group)
				{
					int Index = FullGroup.IndexOf(p);
					Ticket ticket = Ti[Index];
					if (!ticket.Staged)
					{
						DQList.Add(p);
					}
				}

				foreach (Player p in DQList)
				{
					Kick(p, new Message("dr_jumpstart", 0));
				}

				// Sportsman steps at 5.0, 5.5, 6.0 and 6.5 s after FormDrag; Pro lights all ambers
				// at 5.0 s and green at 5.4 s; LFS turns green between 9 and 11 s.
				if (S.Interval > 5000 + Light1)
				{
					Lights.Sequence = 1;
					Lights.Refresh();
				}
				if (S.Interval > 5000 + Light2)
				{
					Lights.Sequence = 2;
					Lights.Refresh();
				}
				if (S.Interval > 5000 + Light3)
				{
					Lights.Sequence = 3;
					Lights.Refresh();
				}
				if (S.Interval > 5000 + Light4)
				{
					Lights.Sequence = 4;
					Lights.Refresh();
					StartDrag();
				}
				Isrm.ScreenDraw();

				foreach (Player p in Group)
				{
					Isrm.Connections.HighPriority(p.Conn);
				}
			}

			if (Status == 2 || Status == 3)
			{
				foreach (Player p in Group)
				{
					int Index = FullGroup.IndexOf(p);
					Ticket ticket = Ti[Index];

					// Launch Lag is the S3 reading when the car first reaches 0.1 m/s.
					if (p.Speed / UinMS >= 0.1 && ticket.Lag < 0)
					{
						ticket.Lag = S3.Interval;
					}
				}
			}
			if (Status == 3 || Status == 4)
			{
				foreach (Player p in Group)
				{
					int Index = FullGroup.IndexOf(p);
					Ticket ticket = Ti[Index];

					// Reaction time is the time since green when the car first leaves the staged
					// band; RT is written only while it is not yet zero or more.
					if (!ticket.Staged && !(ticket.RT >= 0))
					{
						ticket.RT = S.Interval;
					}
					// 0-60 is counted from launch, so Lag is taken off the S3 reading.
					if (p.Speed / UinMS * MPHinMS >= 60 && ticket.x0to60 < 0)
					{
						ticket.x0to60 = (S3.Interval - ticket.Lag);
					}
					// Splits at 60, 330, 660, 1000, 1320 and 2000 ft, each converted to metres and
					// interpolated back with TimeOffset so a late tick adds no time.
					if (SDist(p) > (60 / FTinM) && ticket.x60 < 0)
					{
						ticket.x60 = S.Interval - TimeOffset(p, (60 / FTinM));
					}
					if (SDist(p) > (330 / FTinM) && ticket.x330 < 0)
					{
						ticket.x330 = S.Interval - TimeOffset(p, (330 / FTinM));
					}
					if (SDist(p) > (660 / FTinM) && ticket.x660 < 0)
					{
						ticket.x660 = S.Interval - TimeOffset(p, (660 / FTinM));
					}
					if (SDist(p) > (1000 / FTinM) && ticket.x1000 < 0)
					{
						ticket.x1000 = S.Interval - TimeOffset(p, (1000 / FTinM));
					}
					if (SDist(p) > (1320 / FTinM) && ticket.x1320 < 0)
					{
						ticket.x1320 = S.Interval - TimeOffset(p, (1320 / FTinM));
					}
					if (SDist(p) > (2000 / FTinM) && ticket.x2000 < 0)
					{
						ticket.x2000 = S.Interval - TimeOffset(p, (2000 / FTinM));
					}

					// The finish time is interpolated the same way, and trap speed is the speed on
					// the finishing tick. The result row is also added to the sorted personal-best
					// list and appended to PB.txt.
					if (IsFinished(p) && ticket.Time < 0)
					{
						ticket.Time = S.Interval - TimeOffset(p, Distance);
						ticket.MPH = p.Speed / UinMS * MPHinMS;
						Isrm.Send_MTC(new Message("dr_finish", 0), p.Conn);

						string[] PersonalBestTemp = new string[] { ticket.P.PName, string.Format("{0:0.000}", ticket.Time / 1000), string.Format("{0:0.000}", +ticket.RT / 1000), string.Format("{0:0.0}", ticket.MPH) };
						PersonalBest.Add(PersonalBestTemp);
						PersonalBest.Sort(new StringArrayComparer(1, true));

						ISRM.FileAdd(PersonalBestTemp, "PB.txt");
					}

					// Margin is the quickest other finished time minus this one, so it is positive
					// for the faster car: 11200 ms against 11450 ms gives 250. It stays unset
					// until another racer in Group has a time.
					if (ticket.Time > 0 && ticket.Margin == -10241024) // final time set, margin not yet computed
					{
						double Smallest = double.MaxValue;
						foreach (Player P in Group)
						{
							if (p != P)
							{
								int s = FullGroup.IndexOf(P);
								Ticket t = Ti[s];
								if (t.Time > 0 && t.Time < Smallest)
								{
									Smallest = t.Time;
								}
							}
						}
						if (Smallest != double.MaxValue)
						{
							ticket.Margin = Smallest - ticket.Time;
						}
					}
				}
			}
			if (Status == 3)
			{
				// With AutoSpec on, any car outside the heat that is on the strip between the
				// start and finish lines is spectated.
				if (AutoSpec.isTrue)
					foreach (Player p in Isrm.Players)
					{
						if (!FullGroup.Contains(p))
						{
							if (SDist(p) > 0 && SDist(p) < Distance && IsInside(p))
							{
								Isrm.Admin_MS("spec " + p.PName);
							}
						}
					}

				// Timeout of 10 s plus Distance / 20 s: a quarter mile allows about 30.1 s from
				// green before every racer still in Group is kicked as a non-finisher.
				if (S.Interval > (10000 + (Distance / 20 * 1000)))
				{
					System.Collections.ArrayList NoFinish = new System.Collections.ArrayList();
					foreach (Player p in Group)
					{
						NoFinish.Add(p);
					}
					foreach (Player p in NoFinish)
					{
						Kick(p, new Message("dr_nofinish", 0));
					}
				}

				// The winner is the finished car furthest past the start line on this tick, which
				// settles two cars crossing on the same tick.
				Player FinishPlayer = null;
				double hiDist = -1;
				foreach (Player p in Group)
				{
					if (IsFinished(p) && SDist(p) > hiDist && IsInside(p))
					{
						hiDist = SDist(p);
						FinishPlayer = p;
					}
				}
				if (FinishPlayer != null && FullGroup.Count > 1)
				{
					FinishDrag(FinishPlayer);
				}
			}
			if (Status == 4)
			{
				// After 5 s of result display the next heat is drawn.
				if (S2.Interval > 5000)
				{
					Continue();
				}
			}
			if (Status == 5)
			{
				// Counts down like status 1, but the number is shown only when AutoRestartTime is
				// under 1000.
				if (S3.Interval > ((AutoRestartTime - Seconds) * 1000) && AutoRestartTime < 1000)
				{
					TopRight.Name = Seconds.ToString();
					Seconds--;
				}

				if (S3.Interval > (AutoRestartTime * 1000))
				{
					// Stop drag
					StopDrag("");

					// A new race is requested only when at least MinPlayers are on track.
					if (Isrm.Players.Count >= MinPlayers)
					{
						Isrm.Admin_MS("restart");
					}
				}
			}

			// Practice gathering: cars rolling into the prestage or staged band join the run and
			// get a ticket in joining order, and lose both if they back out. S is started on each
			// join and reset when nobody waits; past 10 s the run forms.
			if (Status == 11)
			{
				foreach (Player p in Isrm.Players)
				{
					if ((IsPreStaged(p) || IsStaged(p)) && !Group.Contains(p))
					{
						Group.Add(p);
						Ti.Add(new Ticket(p));

						S.Start();
					}

					if (!IsPreStaged(p) && !IsStaged(p) && Group.Contains(p))
					{
						Group.Remove(p);

						System.Collections.ArrayList Remove = new System.Collections.ArrayList();
						foreach (Ticket T in Ti)
						{
							if (T.P == p)
							{
								Remove.Add(T);
							}
						}
						foreach (Ticket T in Remove)
						{
							Ti.Remove(T);
						}
					}
				}

				if (Group.Count == 0)
				{
					S.Reset();
				}

				if (S.Interval > 10000)
				{
					// Start the practice run
					FullGroup.AddRange(Group);
					FormPractice();
				}
			}

			if (Status > 10 && Status < 14)
			{
				foreach (Player p in Group)
				{
					// Tickets are found by player here, since FullGroup is still empty in status
					// 11.
					int Index = Ti.FindIndex(t => t.P == p);
					Ticket T = Ti[Index];

					if (!T.Staged && IsSafelyStaged(p))
					{
						T.Staged = true;
					}
					if (T.Staged && !IsStaged(p))
					{
						T.Staged = false;
					}
					if (!T.PreStaged && IsSafelyPreStaged(p))
					{
						T.PreStaged = true;
					}
					if (T.PreStaged && !IsPreStaged(p))
					{
						T.PreStaged = false;
					}
				}

				// Status 11 is left out because an empty Group there only means nobody is waiting.
				if (Group.Count == 0 && Status != 11)
				{
					Continue();
				}
			}

			if (Status == 12)
			{
				// As in status 2, leaving the staged band before green kicks the car.
				pList DQList = new pList();

				foreach (Player p in Group)
				{
					int Index = FullGroup.IndexOf(p);
					Ticket ticket = Ti[Index];
					if (!ticket.Staged)
					{
						DQList.Add(p);
					}
				}

				foreach (Player p in DQList)
				{
					Kick(p, new Message("dr_jumpstart", 0));
				}

				if (S.Interval > 5000 + Light1)
				{
					Lights.Sequence = 1;
					Lights.Refresh();
				}
				if (S.Interval > 5000 + Light2)
				{
					Lights.Sequence = 2;
					Lights.Refresh();
				}
				if (S.Interval > 5000 + Light3)
				{
					Lights.Sequence = 3;
					Lights.Refresh();
				}
				if (S.Interval > 5000 + Light4)
				{
					Lights.Sequence = 4;
					Lights.Refresh();
					StartPractice();
				}
				Isrm.ScreenDraw();

				foreach (Player p in Group)
				{
					Isrm.Connections.HighPriority(p.Conn);
				}
			}

			if (Status == 12 || Status == 13)
			{
				foreach (Player p in Group)
				{
					int Index = FullGroup.IndexOf(p);
					Ticket ticket = Ti[Index];

					// Practice uses a 0.5 m/s threshold for launch lag instead of 0.1.
					if (p.Speed / UinMS >= 0.5 && ticket.Lag < 0)
					{
						ticket.Lag = S3.Interval;
					}
				}
			}
			if (Status == 13 || Status == 14)
			{
				foreach (Player p in Group)
				{
					int Index = FullGroup.IndexOf(p);
					Ticket ticket = Ti[Index];

					if (!ticket.Staged && !(ticket.RT >= 0))
					{
						ticket.RT = S.Interval;
					}
					if (p.Speed / UinMS * MPHinMS >= 60 && ticket.x0to60 < 0)
					{
						ticket.x0to60 = (S3.Interval - ticket.Lag);
					}
					if (SDist(p) > (60 / FTinM) && ticket.x60 < 0)
					{
						ticket.x60 = S.Interval - TimeOffset(p, (60 / FTinM));
					}
					if (SDist(p) > (330 / FTinM) && ticket.x330 < 0)
					{
						ticket.x330 = S.Interval - TimeOffset(p, (330 / FTinM));
					}
					if (SDist(p) > (660 / FTinM) && ticket.x660 < 0)
					{
						ticket.x660 = S.Interval - TimeOffset(p, (660 / FTinM));
					}
					if (SDist(p) > (1000 / FTinM) && ticket.x1000 < 0)
					{
						ticket.x1000 = S.Interval - TimeOffset(p, (1000 / FTinM));
					}
					if (SDist(p) > (1320 / FTinM) && ticket.x1320 < 0)
					{
						ticket.x1320 = S.Interval - TimeOffset(p, (1320 / FTinM));
					}
					if (SDist(p) > (2000 / FTinM) && ticket.x2000 < 0)
					{
						ticket.x2000 = S.Interval - TimeOffset(p, (2000 / FTinM));
					}

					if (IsFinished(p) && ticket.Time < 0)
					{
						ticket.Time = S.Interval - TimeOffset(p, Distance);
						ticket.MPH = p.Speed / UinMS * MPHinMS;
						Isrm.Send_MTC(new Message("dr_finish", 0), p.Conn);

						string[] PersonalBestTemp = new string[] { ticket.P.PName, string.Format("{0:0.000}", ticket.Time / 1000), string.Format("{0:0.000}", +ticket.RT / 1000), string.Format("{0:0.0}", ticket.MPH) };
						PersonalBest.Add(PersonalBestTemp);
						PersonalBest.Sort(new StringArrayComparer(1, true));

						ISRM.FileAdd(PersonalBestTemp, "PB.txt");
					}

					if (ticket.Time > 0 && ticket.Margin == -10241024) // final time set, margin not yet computed
					{
						double Smallest = double.MaxValue;
						// Unlike the drag branch, the margin compares against every car the run
						// started with, including any kicked since.
						foreach (Player P in FullGroup)
						{
							if (p != P)
							{
								int s = FullGroup.IndexOf(P);
								Ticket t = Ti[s];
								if (t.Time > 0 && t.Time < Smallest)
								{
									Smallest = t.Time;
								}
							}
						}
						if (Smallest != double.MaxValue)
						{
							ticket.Margin = Smallest - ticket.Time;
						}
					}
				}
			}
			if (Status == 13)
			{
				// Same timeout as status 3, but non-finishers are dropped without a broadcast.
				if (S.Interval > (10000 + (Distance / 20 * 1000)))
				{
					System.Collections.ArrayList NoFinish = new System.Collections.ArrayList();
					foreach (Player p in Group)
					{
						NoFinish.Add(p);
					}
					foreach (Player p in NoFinish)
					{
						Kick(p, null);
					}
				}

				Player FinishPlayer = null;
				double hiDist = -1;
				foreach (Player p in Group)
				{
					if (IsFinished(p) && SDist(p) > hiDist)
					{
						hiDist = SDist(p);
						FinishPlayer = p;
					}
				}
				// Any finisher ends a practice run, even when running alone.
				if (FinishPlayer != null)
				{
					FinishPractice(FinishPlayer);
				}
			}
			if (Status == 14)
			{
				// After 5 s the result clears and Continue returns to gathering.
				if (S2.Interval > 5000)
				{
					Continue();
				}
			}
		}

		/// <summary>
		/// Picks the light-tree step delays for the chosen style; LFS draws a new random green
		/// delay each time the lights form, and an unknown style keeps the previous delays.
		/// </summary>
		private void UpdateLight()
		{
			switch ((LightType)Light.Value)
			{
				case LightType.Sportsman:
					Light1 = 0;
					Light2 = 500;
					Light3 = 1000;
					Light4 = 1500;
					break;
				case LightType.Pro:
					Light1 = 0;
					Light2 = 0;
					Light3 = 0;
					Light4 = 400;
					break;
				case LightType.LFS:
					System.Random RandomTime = new System.Random();

					Light1 = 0;
					Light2 = 1000;
					Light3 = 2000;
					Light4 = RandomTime.Next(4000, 6000);
					break;
				default:
					break;
			}
		}
	}
}
