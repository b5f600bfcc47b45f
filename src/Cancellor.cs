/*
 * Pairs a control with a cancel button in one bunch; clicking the button removes the whole bunch
 * from the connection's Screen.
 */
namespace ISRM
{
	public class Cancellor : Bunch
	{
		public Cancellor(Control c, Button b)
		{
			List.Add(c);
			List.Add(b);
			b.Event += Click;
		}
		public Cancellor(Control c, string name, int t, int l, int h, int w)
		{
			List.Add(c);
			List.Add(new Button(name, Click, t, l, h, w));
		}
		public void Click(Control c, Connection d)
		{
			d.Screen.Remove(this);
		}
	}
}
