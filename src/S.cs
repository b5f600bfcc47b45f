/*
 * Reference box that lets several holders share and change one value.
 */
namespace ISRM
{
	public class S<T>
	{
		public T Value;
		
		public S(T e)
		{
			Value = e;
		}
	}
}
