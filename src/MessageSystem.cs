/*
 * Keeps a list of messages and, on a 2000 ms timer, passes the next one to the Display delegate,
 * cycling through the list. Messages that share an ID stay next to each other, Replace swaps a
 * whole ID group in place, and an Expire count limits how often a message is shown.
 */
using System;
using System.Collections;
using System.Timers;

namespace ISRM
{
	public class MessageSystem
	{
		MessageDelegate Display;
		int i;
		public ArrayList list;
		System.Timers.Timer timer;
		public MessageSystem(MessageDelegate Out)
		{
			i = 0;
			Display = Out;
			list = new ArrayList();
			timer = new System.Timers.Timer(2000);
			timer.Enabled = true;
			timer.Elapsed += Show;
		}
		public MessageSystem(MessageSystem ms, MessageDelegate Out) : this(Out)
		{
			list.AddRange(ms.list);
		}
		public void Add(Message m)
		{
			// Empty text or ID 0 is ignored; a known ID goes in right after the last message with
			// that ID.
			if (m.Text.Length > 0 && m.ID != 0)
			{
				int index = LastOf(m.ID);
				if (index < 0)
				{
					list.Add(m);
				}
				else
				{
					list.Insert(index + 1, m);
				}
			}
		}
		int LastOf(byte d)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (((Message)list[i]).ID == d && ((i+1 == list.Count) || ((Message)list[i+1]).ID != d))
					return i;
			}
			
			return -1;
		}
		/// <summary>
		/// Deletes every message with the ID and returns where the first one was, or -1 when none
		/// matched.
		/// </summary>
		public int Remove(byte d)
		{
			int index = -1;
				
			for (int i = 0, j = list.Count; i < j; i++)
			{
				if (((Message)list[i]).ID == d)
				{
					list.RemoveAt(i);
					if (index < 0)
					{
						index = i;
					}
					i--; // don't shift in list
					j--; // don't go too far
				}
			}
			
			return index;
		}
		public void Replace(Message m)
		{
			if (m.ID != 0)
			{
				int found = Remove(m.ID);
				// Empty text only removes the group; otherwise the new message takes the removed
				// group's slot.
				if (m.Text.Length > 0)
				{
					if (found >= 0)
					{
						list.Insert(found, m);
					}
					else
					{
						list.Add(m);
					}
				}
			}
		}
		/// <summary>
		/// Stops the showing for good, once its player has left.
		/// </summary>
		public void Stop()
		{
			timer.Dispose();
		}
		void Show(object source, EventArgs e)
		{
			if (list.Count > 0)
			{
				if (i >= list.Count)
				{
					i = 0;
				}
				
				Message m = (Message)list[i];
				
				Display(m);
				
				// Expire 0 keeps a message forever; Expire 3 shows it three times and then drops
				// it.
				if (m.Expire > 0)
				{
					m.Expire--;
					if (m.Expire == 0)
					{
						list.Remove(m);
						i--; // the next message has moved into this place
					}
				}
				
				i ++;
				if (list.Count > 0)
				{
					i %= list.Count;
				}
			}
		}
	}
}
