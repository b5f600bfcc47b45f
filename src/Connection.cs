/*
 * Holds one client's state: its UCID, user and player names, admin flag and language, its menu and
 * screen state, and separate per-control and per-module setting tables. Plyr finds this
 * connection's player among Players by matching player names.
 */
namespace ISRM
{
	using System;
	using System.Collections;

	public class Connection
	{
		public bool Admin;
		public bool Agree;

		public string CarVote;
		public Hashtable ControlSettings;
		public DateTime Connected;
		public Menu CurrentMenu;
		public eList ElementList;
		public Language Lingo;
		public Hashtable ModuleSettings;
		public pList Players;

		public string PName;
		public ArrayList Screen;
		public bool ShowMenu;
		public byte UCID;
		public string UName;

		public Connection(byte ucid, string uname, string pname, byte admin, Language lingo)
		{
			Lingo = lingo;
			ControlSettings = new Hashtable();
			Agree = false;
			ShowMenu = false;
			ModuleSettings = new Hashtable();
			ElementList = new eList();
			Players = new pList();
			// Any nonzero admin byte counts as admin.
			Admin = (admin == 0) ? false : true;
			UCID = ucid;
			UName = uname;
			PName = pname;
			Connected = DateTime.Now;
			Screen = new ArrayList();
		}
		/// <summary>
		/// Returns the first player whose PName equals this connection's PName, or null when none
		/// matches, including when Players is empty.
		/// </summary>
		public Player Plyr
		{
			get
			{
				foreach (Player p in Players)
				{
					if (p.PName == PName)
					{
						return p;
					}
				}
				return null;
			}
		}
	}
}
