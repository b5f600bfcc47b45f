/*
 * One player's run record; -1 marks a value not yet measured, and Margin, which can be negative,
 * starts at -10241024.
 */
namespace ISRM
{
	public class Ticket
	{
		public Player P;

		public double Lag = -1;
		public double MPH = -1;
		public double
		x0to60 = -1,
		x60 = -1,
		x330 = -1,
		x660 = -1,
		x1000 = -1,
		x1320 = -1,
		x2000 = -1,
		Margin = -10241024;
		public double Time = -1;
		public double RT = -1;
		public bool Staged = false;
		public bool PreStaged = false;

		public Ticket(Player p)
		{
			P = p;
		}
	}
}
