using System.Collections;

namespace ISRM
{
	/// <summary>
	/// Server add-on base; setting Parent stores the ISRM that loads it and then runs Init, so
	/// Init can use Isrm.
	/// </summary>
	public class module
	{
		protected Hashtable DefaultSettings = new Hashtable();
		protected ISRM Isrm;
		public Menu moduleMenu;
		public Hashtable GetSettings(Connection c)
		{
			if (c.ControlSettings[this] == null)
				c.ControlSettings[this] = new Hashtable(DefaultSettings);
			return (Hashtable)c.ControlSettings[this];
		}
		public ISRM Parent
		{
			set
			{
				Isrm = value;
				Init();
			}
		}
		public virtual void In(object message)
		{
		}
		public virtual void Init()
		{
		}
		public virtual void Update()
		{
		}
	}
}
