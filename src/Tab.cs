namespace ISRM
{
	public class Tab
	{
		public Control C;
		public string Name;
		public Tab(Control c, string name)
		{
			C = c;
			Name = name;
		}
	}
}
