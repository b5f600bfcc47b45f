/*
 * Position list with a placeholder at index 0, so real positions start at 1; PLID returns 0 when
 * absent.
 */
using System.Collections;

namespace ISRM
{
	public class PosList : ArrayList
	{
		public PosList()
		{
			Add((byte)0);
		}
		public PosList(PosList p) : base()
		{
			AddRange(p);
		}
		public int PLID(byte plid)
		{
			foreach (byte p in this)
			{
				if (plid == p)
				{
					return IndexOf(plid);
				}
			}
			
			return 0;
		}
	}
}
