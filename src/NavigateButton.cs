/*
 * Button whose click sets the connection's CurrentMenu to Target, replacing any other handler.
 */
namespace ISRM
{
	public class NavigateButton : Button
	{
		public Menu Target;
		
		public NavigateButton(string str) : base(str)
		{
			Event = Navigate;
		}
		public void Navigate(Control control, Connection c)
		{
			c.CurrentMenu = Target;
		}
	}
}
