/*
 * Shows a scrollable block of text as rows of buttons, with the scroll position kept separately
 * for each connection. GetElements parses the text in the connection's language, splits it on
 * newlines, wraps long lines and records the wrapped count under "lines". It then emits the
 * visible rows and a dark background. When the text overflows, it also adds a scrollbar with up
 * and down buttons bound to LineUp and LineDown, which move the "line" offset a page at a time.
 * LineDown relies on GetElements having stored "lines" first.
 */
namespace ISRM
{
	using System;
	using System.Collections;

	public class MultiLabel : Control
	{
		private int linechars, linecount;
		public int LineH, ScrollW;
		public string Text;
		public MultiLabel(string text, int t, int l, int h, int w, int lh, int sw) : base(t, l, h, w)
		{
			DefaultSettings["line"] = 0;
			LineH = lh;
			ScrollW = sw;
			Text = text;
			// Characters per row are estimated as half the width, so w 120 gives 60.
			linechars = w * 50 / 100;
			// Integer division: h 40 with lh 6 gives 6 visible rows.
			linecount = h / lh;
		}
		public override ArrayList GetElements(Connection c)
		{
			int i;
			int currentline = (int)GetSettings(c)["line"];
			ArrayList ret = new ArrayList();
			ArrayList lines = new ArrayList(ISRM.Parse(Text, null, c.Lingo).Split("\n".ToCharArray()));
			for (i = 0; i < lines.Count; i++)
			{
				string s = (string)lines[i];
				int n;
				if (s.Length > linechars)
				{
					// Breaks at the first space at or after linechars and inserts the rest as the
					// next line, so the loop checks that part again. A long line with no such
					// space stays whole.
					if ((n = s.IndexOf(" ", linechars)) >= 0)
					{
						lines.Insert(i + 1, s.Substring(n + 1));
						lines[i] = s.Substring(0, n);
					}
				}
			}
			// LineDown reads the wrapped line count from here.
			GetSettings(c)["lines"] = lines.Count;
			// Draws at most linecount rows starting at the scroll offset, each LineH below the one
			// before.
			for (i = currentline; i < currentline + linecount && i < lines.Count; i++)
			{
				ret.Add(new Element(c, lines[i].ToString(), LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_LEFT, T + (i - currentline) * LineH, L, LineH, W - ScrollW, this, this));
			}
			ret.Add(new Element(c, "", LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_DARK, T, L, H, W - ScrollW, this, this));
			// The scrollbar appears only when the wrapped lines outnumber the visible rows.
			if (lines.Count > linecount)
			{
				ret.Add(new Element(c, "", LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_DARK, T, L + (W - ScrollW), H, ScrollW, this, this));
				char ch = (char)0x040F;
				ret.Add(new Element(c, ch.ToString(), LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_DARK|LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_CLICK, T, L + (W - ScrollW), LineH, ScrollW, this, this, new ControlDelegate(LineUp)));
				ch = (char)0x0452;
				ret.Add(new Element(c, ch.ToString(), LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_DARK|LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_CLICK, T + (H - LineH), L + (W - ScrollW), LineH, ScrollW, this, this, new ControlDelegate(LineDown)));
			}
			return ret;
		}
		public void LineDown(Control control, Connection connection)
		{
			int currentline = (int)GetSettings(connection)["line"];
			// Scrolls a full page forward; as in LineUp, paging past the end is refused.
			if (currentline + linecount < (int)GetSettings(connection)["lines"])
			{
				GetSettings(connection)["line"] = currentline + linecount;
			}
		}
		public void LineUp(Control control, Connection connection)
		{
			int currentline = (int)GetSettings(connection)["line"];
			// Pages back only by a full page: with linecount 6, an offset of 4 stays at 4 rather
			// than moving to 0.
			if (currentline - linecount >= 0)
			{
				GetSettings(connection)["line"] = currentline - linecount;
			}
		}
	}
}
