/*
 * A timing slip for a run, drawn as two right-aligned columns: reaction, elapsed, margin, 0-60 and
 * speed on the left, distance splits on the right. Update supplies the tickets, the winner and the
 * distance. Display picks the viewer's own ticket when the connection's player has one, otherwise
 * the winner's, and formats the field named by each label's key.
 */
using System;
using LfsInSimLib.IS_Enums;
using System.Timers;
using System.Collections.Generic;

namespace ISRM
{
	public class TL : Bunch
	{
		double Distance;
		List<Ticket> Ti;
		Player Winner;

		public TL(int T, int L)
		{
			// Expire is set to 15 seconds instead of the maximum that Control starts with.
			Expire = TimeSpan.FromSeconds(15);
			
			ButtonStyleFlagsEnum style = ButtonStyleFlagsEnum.ISB_RIGHT | ButtonStyleFlagsEnum.ISB_LIGHT;
			
			Label l;
			
			List.Add(l = new Label("{0}", "dr_et", Display, T, L, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "dr_rt", Display, T + 10, L, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "dr_margin", Display, T + 20, L, 10, 32));
			l.Style = style;
			// These rows pass Self, Draw4 or Draw2 to Label; each returns true only when the
			// viewer's player has a ticket, with Draw4 also needing a distance of 400 or more and
			// Draw2 a distance of 800 or more.
			List.Add(l = new Label("{0}", "dr_060", Display, Self, T + 30, L, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "dr_mph", Display, Self, T + 40, L, 10, 32));
			l.Style = style;

			
			List.Add(l = new Label("{0}", "60'", Display, Self, T, L + 32, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "330'", Display, Self, T + 10, L + 32, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "660'", Display, Draw4, T + 20, L + 32, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "1000'", Display, Draw4, T + 30, L + 32, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "1320'", Display, Draw2, T + 40, L + 32, 10, 32));
			l.Style = style;
			List.Add(l = new Label("{0}", "2000'", Display, Draw2, T + 50, L + 32, 10, 32));
			l.Style = style;
		}
		string Display(SimpleControl control, Connection connection)
		{
			Ticket ticket = null;
			
			// Ti is null until Update runs, so Update must come before any drawing.
			if (connection.Players.Count > 0)
			{
				foreach (Ticket x in Ti)
					if (connection.Plyr == x.P)
						ticket = x;
			}
			// Spectators and players without a ticket see the winner's numbers; with no ticket at
			// all, num stays at -1.
			if (ticket == null)
			{
				foreach (Ticket x in Ti)
					if (x.P == Winner)
						ticket = x;
			}
			
			double num = -1;
			
			// Every value except MPH is divided by 1000, so a Time of 12340 shows as 12.34.
			if (ticket != null)
			{
				if (control.Hidden == "dr_et")
				{
					num = ticket.Time / 1000;
				}
				if (control.Hidden == "dr_margin")
				{
					num = ticket.Margin / 1000;
				}
				if (control.Hidden == "dr_rt")
				{
					num = ticket.RT / 1000;
				}
				if (control.Hidden == "dr_mph")
				{
					num = ticket.MPH;
				}
				if (control.Hidden == "dr_060")
				{
					num = ticket.x0to60 / 1000;
				}
				if (control.Hidden == "60'")
				{
					num = ticket.x60 / 1000;
				}
				if (control.Hidden == "330'")
				{
					num = ticket.x330 / 1000;
				}
				if (control.Hidden == "660'")
				{
					num = ticket.x660 / 1000;
				}
				if (control.Hidden == "1000'")
				{
					num = ticket.x1000 / 1000;
				}
				if (control.Hidden == "1320'")
				{
					num = ticket.x1320 / 1000;
				}
				if (control.Hidden == "2000'")
				{
					num = ticket.x2000 / 1000;
				}
			}
			
			string s;
			
			// The margin keeps its sign in the data but is shown as an absolute value. Its unset
			// value, -10241024 divided by 1000, is below -1000 and falls through to "?", as does
			// a margin with no ticket to show.
			if (ticket != null && num > -1000 && control.Hidden == "dr_margin")
			{
				s = string.Format("{0:0.000}", Math.Abs(num));
			}
			else if (num > 0 && control.Hidden == "dr_mph")
			{
				// Speed shows one decimal only when positive; a zero speed falls to the
				// two-decimal branch, and a negative value to "?".
				s = string.Format("{0:0.0}", num);				
			}
			else if (num >= 0)
			{
				s = string.Format("{0:0.00}", num);
			}
			else
			{
				s = "?";
			}
			// The key is also passed through ISRM.Parse for the caption, giving text such as
			// "^0<caption> - 12.34".
			return string.Format("^0{0} - {1}", ISRM.Parse(control.Hidden, null, connection.Lingo), s);
		}
		bool Draw2(Connection connection)
		{
			if (Distance >= 800 && connection.Players.Count > 0)
			{
				foreach (Ticket x in Ti)
					if (connection.Plyr == x.P)
						return true;
			}
			return false;
		}
		bool Draw4(Connection connection)
		{
			if (Distance >= 400 && connection.Players.Count > 0)
			{
				foreach (Ticket x in Ti)
					if (connection.Plyr == x.P)
						return true;
			}
			return false;
		}
		bool Self(Connection connection)
		{
			if (connection.Players.Count > 0)
			{
				foreach (Ticket x in Ti)
					if (connection.Plyr == x.P)
						return true;
			}
			return false;
		}
		/// <summary>
		/// Copies the ticket list, so later changes to the caller's list leave the slip unchanged
		/// until the next Update.
		/// </summary>
		public void Update(List<Ticket> ti, Player winner, double distance)
		{
			Distance = distance;
			Winner = winner;
			Ti = new List<Ticket>(ti);
		}
	}
}
