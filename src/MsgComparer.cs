/*
 * Sorts messages oldest first by date with ID as the tiebreak, or groups them by topic first and
 * then applies that order.
 */
using System;
using System.Collections.Generic;

namespace MessageHelper
{
    /// <summary>
    /// 按M_Date、ID从旧到新
    /// </summary>
    public class MsgComparer : IComparer<E_MessageInfo>
    {
        public int Compare(E_MessageInfo x, E_MessageInfo y)
        {
            // Nullable.Compare puts a missing date before any date; messages with equal dates fall
            // back to ID, so IDs 4 and 7 keep 4 first.
            int c = Nullable.Compare(x.M_Date, y.M_Date);
            return c != 0 ? c : x.ID.CompareTo(y.ID);
        }
    }
    /// <summary>
    /// 按M_TopicID，再按MsgComparer
    /// </summary>
    public class MsgComparer_Topic : IComparer<E_MessageInfo>
    {
        public int Compare(E_MessageInfo x, E_MessageInfo y)
        {
            // Ordinal comparison, so a null topic sorts before any topic.
            int c = string.CompareOrdinal(x.M_TopicID, y.M_TopicID);
            return c != 0 ? c : new MsgComparer().Compare(x, y);
        }
    }
}
