/*
 * Parses case-insensitively; only "yes" and "true" give true, and anything else gives false.
 */
using System;

namespace ISRM
{
	class SConvert
	{
		public static bool ToBoolean(string s)
		{
			s = s.ToLower();
			
			return (s == "yes" || s == "true");
		}
	}
}
