/*
 * Carries a message's text and byte ID, with an optional Expire value and an attached object.
 */
namespace ISRM
{
	public class Message
	{
		public int Expire;
		public byte ID;
		public string Text;
		public object Thing;
		public Message(string text, byte id)
		{
			Text = text;
			ID = id;
			// Expire stays zero unless an overload supplies it, and each overload runs this
			// constructor first.
			Expire = 0;
		}

		public Message(string text, byte id, int expire) : this(text, id)
		{
			Expire = expire;
		}

		public Message(string text, byte id, object thing) : this(text, id)
		{
			Thing = thing;
		}

		public Message(string text, byte id, int expire, object thing) : this(text, id)
		{
			Expire = expire;
			Thing = thing;
		}
	}
}
