/*
 * A start tree made of labels. Four full-width rows of three lamps serve as three ambers and a
 * green, and three lane columns each hold prestage, stage and red lamps over a blank backing
 * label. Sequence and the three per-lane flag arrays hold the state. Refresh recolours every lamp
 * from that state through mod_drag.SetColor, so each change must be followed by Refresh.
 */
using System;
using LfsInSimLib.IS_Enums;
using System.Collections.Generic;
namespace ISRM
{
	public class SL : Bunch
	{
		Label Green;
		Label Yellow1;
		Label Yellow2;
		Label Yellow3;
		public bool[] prestage = new bool[3];
		Label[] PreStage = new Label[3];
		public bool[] red = new bool[3];
		Label[] Red = new Label[3];
		public byte Sequence = 0;
		public bool[] stage = new bool[3];
		Label[] Stage = new Label[3];

		public SL(short T, short L, NameDelegate PracticeOverride)
		{
			string ball = Convert.ToChar(0x2022).ToString();

			List.Add(Yellow1 = new Label(ball + "   " + ball + "   " + ball, T + 16, L - 34, 20, 100));
			List.Add(Yellow2 = new Label(ball + "   " + ball + "   " + ball, T + 24, L - 34, 20, 100));
			List.Add(Yellow3 = new Label(ball + "   " + ball + "   " + ball, T + 32, L - 34, 20, 100));
			List.Add(Green   = new Label(ball + "   " + ball + "   " + ball, T + 40, L - 34, 20, 100));

			// Lane columns begin at L + 1 and step 11: with L 50, the backing labels sit at 51, 62
			// and 73.
			short dL = (short)(L + 1);
			short dT = T;

			for (int i = 0; i < 3; i++)
			{
				red[i] = false;
				stage[i] = false;
				prestage[i] = false;

				PreStage[i] = new Label("{0}" + ball + ball, "P", PracticeOverride, dT, (short)(dL-4), 16, 16);
				List.Add(PreStage[i]);

				Stage[i] = new Label("{0}" + ball + ball, "S", PracticeOverride, (short)(dT + 8), (short)(dL-4), 16, 16);
				List.Add(Stage[i]);

				Red[i] = new Label("{0}" + ball, "R", PracticeOverride, (short)(dT + 48), (short)(dL-6), 20, 20);
				List.Add(Red[i]);
				List.Add(new Label("", dT, dL, 64, 8));

				dL += 11;
			}

			// Toggles ISB_DARK on every lamp and leaves the empty-named backing labels as they
			// were.
			foreach (Label l in List)
			{
				if (l.Name != "")
					l.Style ^= ButtonStyleFlagsEnum.ISB_DARK;
			}

			Refresh();
		}
		public void Refresh()
		{
			mod_drag.SetColor(ref Yellow1, AdvCol.Black);
			mod_drag.SetColor(ref Yellow2, AdvCol.Black);
			mod_drag.SetColor(ref Yellow3, AdvCol.Black);
			mod_drag.SetColor(ref Green, AdvCol.PaleGreen);
			// Sequence counts the lit steps: 2 lights the first two amber rows, 3 lights all
			// three, and 4 or more also turns the green row Green.
			if (Sequence > 0)
			{
				mod_drag.SetColor(ref Yellow1, AdvCol.Yellow);
			}
			if (Sequence > 1)
			{
				mod_drag.SetColor(ref Yellow2, AdvCol.Yellow);
			}
			if (Sequence > 2)
			{
				mod_drag.SetColor(ref Yellow3, AdvCol.Yellow);
			}
			if (Sequence > 3)
			{
				mod_drag.SetColor(ref Green, AdvCol.Green);
			}
			// Each lane's lamp shows Yellow or Red when its flag is set, and Black or PaleRed
			// otherwise.
			for (int i = 0; i < 3; i++)
			{
				if (red[i])
				{
					mod_drag.SetColor(ref Red[i], AdvCol.Red);
				}
				else
				{
					mod_drag.SetColor(ref Red[i], AdvCol.PaleRed);
				}
				
				if (stage[i])
				{
					mod_drag.SetColor(ref Stage[i], AdvCol.Yellow);
				}
				else
				{
					mod_drag.SetColor(ref Stage[i], AdvCol.Black);
				}
				if (prestage[i])
				{
					mod_drag.SetColor(ref PreStage[i], AdvCol.Yellow);
				}
				else
				{
					mod_drag.SetColor(ref PreStage[i], AdvCol.Black);
				}
			}
		}
		public void TurnOff()
		{
			for (int i = 0; i < 3; i++)
			{
				red[i] = false;
				stage[i] = false;
				prestage[i] = false;
			}
			Sequence = 0;
			
			Refresh();
		}
	}
}
