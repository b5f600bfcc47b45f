/*
 * Button that cycles a shared enum value: the constructor finds the current value's position among
 * the names, and each click advances it, wraps to the first, and updates both the caption and
 * Obj.Value.
 */
using System;
using LfsInSimLib.IS_Enums;
using LfsInSimLib.IS_Packets;

namespace ISRM
{
	public class EnumBox : Button
	{
		Type EnumType;
		public int i;
		public S<Enum> Obj;

		public EnumBox(S<Enum> obj, string hidden, ControlDelegate e) :
			base(hidden + Enum.GetName(obj.Value.GetType(), obj.Value))
		{
			Hidden = hidden;
			EnumType = obj.Value.GetType();
			Obj = obj;
			
			for (int j = 0; j < Enum.GetNames(EnumType).Length; j++)
			{
				if (Enum.GetNames(EnumType)[j] == Enum.GetName(EnumType, Obj.Value))
				{
					i = j;
				}
			}

			// Click is attached before the caller's handler, so that handler already sees the new
			// value.
			Event += Click;
			
			if (e != null)
			{
				Event += e;
			}
		}
		public EnumBox(S<Enum> obj, string hidden, ControlDelegate e, short t, short l, short h, short w) : this(obj, hidden, e)
		{
			T = t;
			L = l;
			H = h;
			W = w;
		}
		void Click(Control c, Connection d)
		{
			i++;
			i %= Enum.GetValues(EnumType).Length;
			
			Name = Hidden + Enum.GetNames(EnumType)[i];
			Obj.Value = (Enum)Enum.GetValues(EnumType).GetValue(i);
		}
	}
}
