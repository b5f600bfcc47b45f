/*
 * Holds players and finds one by connection or by player id, returning the first match in list
 * order or null when none matches.
 */
using System.Collections;
using LfsInSimLib;

namespace ISRM
{
    public class pList : ArrayList
    {
        public Player FromConnection(Connection c)
        {
            foreach (Player p in this)
            {
                if (p.Conn == c)
                {
                    return p;
                }
            }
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

        /// <summary>
        /// Matches are collected first because changing an ArrayList while a foreach walks it
        /// throws; every player with that id is removed, not just the first.
        /// </summary>
        public void RemoveID(byte id)
        {
            ArrayList _rList = new ArrayList();

            foreach (Player player in this)
            {
                if (player.PLID == id)
                {
                    _rList.Add(player);
                }
            }

            foreach (Player player in _rList)
            {
                Remove(player);
            }
        }
    }
}
