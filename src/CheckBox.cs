/*
 * Button bound to a shared SBool: ISB_C1 is toggled at construction when the value is true, and
 * each click flips the value and toggles ISB_C1 again.
 */
namespace ISRM
{
	public class CheckBox : Button
	{
		public SBool B;
		
		public CheckBox(SBool b, string str) : base(str)
		{
			B = b;
			if (B.isTrue)
			{
				Style = Style ^ LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_C1;
			}
			Event += Check;
		}
		public CheckBox(SBool b, string str, short t, short l, short h, short w) : this(b, str)
		{
			T = t;
			L = l;
			H = h;
			W = w;
		}
		void Check(Control c, Connection d)
		{
			B.isTrue = !B.isTrue;
			Style = Style ^ LfsInSimLib.IS_Enums.ButtonStyleFlagsEnum.ISB_C1;
		}
	}
}
