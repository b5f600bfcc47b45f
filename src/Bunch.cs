/*
 * Groups child controls: collects the elements of each child whose Draw passes for the connection,
 * then sets every collected element's D to the bunch.
 */
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Packets;
using System.Collections;

namespace ISRM
{
	public class Bunch : Control
	{
		public ArrayList List = new ArrayList();
		
		public Bunch()
		{
		}
		public override ArrayList GetElements(Connection c)
		{
			ArrayList list = new ArrayList();
			foreach (Control con in List)
			{
				if (con.Draw(c))
				{
					list.AddRange(con.GetElements(c));
				}
			}
			
			foreach (Element ele in list)
			{
				ele.D = this;
			}
			
			return list;
		}
	}
}
