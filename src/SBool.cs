/*
 * Mutable boolean box shared by reference between controls and their owners.
 */
namespace ISRM
{
	public class SBool
	{
		public bool isTrue;
		public SBool(bool b)
		{
			isTrue = b;
		}
	}
}
