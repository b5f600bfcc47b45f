using System.Collections;
using LfsInSimLib;

namespace ISRM
{
    /// <summary>
    /// Untyped list; every element is cast to Player, so anything else stored here throws on
    /// lookup.
    /// </summary>
    public class pList : ArrayList
    {
        public Player FromConnection(Connection c)
        {
            foreach (Player p in this)
            {
                // Compared by reference, not by value equality.
                if ((object)p.Conn == (object)c)
                {
                    return p;
                }
            }
            // Null when no player has this connection; callers must check.
            return null;
        }

        public Player ID(byte id)
        {
            foreach (Player player in this)
            {
                if (player.PLID == id)
                {
                    return player;
                }
            }
            return null;
        }

        public void RemoveID(byte id)
        {
            ArrayList _rList = new ArrayList();
            Player _player;

            // Matches are collected first because removing while enumerating the list would throw.
            foreach (object o in this)
            {
                _player = (Player)o;
                if (_player.PLID == id)
                {
                    _rList.Add(_player);
                }
            }

            foreach (object o in _rList)
            {
                _player = (Player)o;
                Remove(_player);
            }
        }
    }
}
