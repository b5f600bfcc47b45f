/*
 * Draws one button per tab, then the elements of the tab chosen by the connection's "tab" setting,
 * with their D set to this control. Clicking a tab stores its index. "line" is a per-connection
 * counter that LineUp and LineDown move.
 */
using System;
using System.Collections;

namespace ISRM
{
	public class TabControl : Control
	{
		public ArrayList Items;
		public int TabW;
		
		public TabControl(ArrayList items, int t, int l, int h, int w, int tw) : base(t, l, h, w)
		{
			DefaultSettings["tab"] = 0;
			DefaultSettings["line"] = 0;
			TabW = tw;
			Items = items;
		}
		void Click(Control c, Connection d)
		{
			foreach (Tab t in Items)
			{
				if (t.C == c)
				{
					GetSettings(d)["tab"] = Items.IndexOf(t);
				}
			}
		}
		public override ArrayList GetElements(Connection c)
		{
			int tab = (int)GetSettings(c)["tab"];
			
			ArrayList list = new ArrayList();
			
			foreach (Tab t in Items)
			{
				int i = Items.IndexOf(t);
				// Tabs sit side by side at L + TabW * i, so L 10 and TabW 20 put tab 2 at 50; the
				// selected tab gets ^8 and the light style.
				if (i == tab)
				{
					list.Add(new Element(c, "^8" + t.Name, LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_CLICK | LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_LIGHT, T, L + TabW * i, H, TabW, t.C, t.C, new ControlDelegate(Click)));
				}
				else
				{
					list.Add(new Element(c, t.Name, LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_CLICK | LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_DARK, T, L + TabW * i, H, TabW, t.C, t.C, new ControlDelegate(Click)));
				}
			}
			
			ArrayList subList = ((Tab)Items[tab]).C.GetElements(c);
			foreach (Element e in subList)
			{
				e.D = this;
				list.Add(e);
			}
			
			return list;
		}
		public void LineDown(Control control, Connection connection)
		{
			int line = (int)GetSettings(connection)["line"];
			GetSettings(connection)["line"] = line + 1;
		}
		
		public void LineUp(Control control, Connection connection)
		{
			int line = (int)GetSettings(connection)["line"];
			// Going up stops at 0; LineDown has no upper bound.
			if (line > 0)
			{
				GetSettings(connection)["line"] = line - 1;
			}
		}
	}
}
