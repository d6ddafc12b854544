/*
 * Holds one message, either a notice or a conversation entry, with its parties, topic ids, content
 * and dates. ToKeyValue turns it into an escaped query string. Equals and GetHashCode treat two
 * instances as one message when both topic ids match, so a Copy equals its source. GetSavePath
 * places its attachment under a per-message folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MessageHelper
{
    /// <summary>
    /// 消息：服务器以JSON发来，客户端以查询参数发出
    /// </summary>
    public class E_MessageInfo
    {
        public int ID { get; set; }
        /// <summary>
        /// N, NI, NF 通知; M 会话
        /// </summary>
        public string M_Type { get; set; }
        public string M_RcvClass { get; set; }
        public string M_Sender { get; set; }
        public string M_Receiver { get; set; }
        /// <summary>
        /// 会话
        /// </summary>
        public string M_TopicID { get; set; }
        /// <summary>
        /// 单条消息，发送方生成的Guid
        /// </summary>
        public string M_TopicID2 { get; set; }
        public string M_TopicTitle { get; set; }
        /// <summary>
        /// 文字，"P"与"F"时为文件名
        /// </summary>
        public string M_Content { get; set; }
        /// <summary>
        /// T 文字, P 图片, F 文件
        /// </summary>
        public string M_ContentType { get; set; }
        public DateTime? M_Date { get; set; }
        public DateTime? M_RcvDate { get; set; }
        /// <summary>
        /// 0 未读, 1 已读
        /// </summary>
        public int? M_RcvState { get; set; }
        public int ParentID { get; set; }
        /// <summary>
        /// 运单号
        /// </summary>
        public string ParentKey { get; set; }
        /// <summary>
        /// 仅用于布局，不发送
        /// </summary>
        public int ControlTop { get; set; }

        /// <summary>
        /// 用户既不是发送方也不是接收方（协助单）
        /// </summary>
        public bool isThird(string user)
        {
            return user != M_Sender && user != M_Receiver;
        }
        public E_MessageInfo Copy()
        {
            // Member-wise copy of every property, ControlTop included; the strings are immutable,
            // so the copy's fields can be reassigned without touching the source.
            return (E_MessageInfo)this.MemberwiseClone();
        }
        /// <summary>
        /// name=value&amp;... 用于查询参数
        /// </summary>
        public string ToKeyValue()
        {
            // ID and ParentID are ints and are therefore always sent; nullable and reference
            // members drop out below when they are null.
            Dictionary<string, object> kv = new Dictionary<string, object>
            {
                { "ID", ID }, { "M_Type", M_Type }, { "M_RcvClass", M_RcvClass }, { "M_Sender", M_Sender },
                { "M_Receiver", M_Receiver }, { "M_TopicID", M_TopicID }, { "M_TopicID2", M_TopicID2 },
                { "M_TopicTitle", M_TopicTitle }, { "M_Content", M_Content }, { "M_ContentType", M_ContentType },
                { "M_Date", M_Date }, { "M_RcvDate", M_RcvDate }, { "M_RcvState", M_RcvState },
                { "ParentID", ParentID }, { "ParentKey", ParentKey }
            };
            // A DateTime? that has a value boxes to a plain DateTime, so the is-test catches
            // M_Date and M_RcvDate and formats them to milliseconds. Every value is
            // percent-escaped, so M_Content "a&b c" goes out as M_Content=a%26b%20c.
            return string.Join("&", kv.Where(p => p.Value != null).Select(p => p.Key + "="
                + Uri.EscapeDataString(p.Value is DateTime ? ((DateTime)p.Value).ToString("yyyy-MM-dd HH:mm:ss.fff") : p.Value.ToString())));
        }
        /// <summary>
        /// 附件相对TempPath的路径，每条消息一个
        /// </summary>
        public string GetSavePath()
        {
            // A null part counts as empty: TopicID2 "abc" with content "a.png" gives abc plus
            // separator plus a.png, and with no TopicID2 only the file name remains.
            return Path.Combine(M_TopicID2 ?? "", M_Content ?? "");
        }
        public override bool Equals(object obj)
        {
            E_MessageInfo msg = obj as E_MessageInfo;
            // Only the two topic ids decide identity; content, dates and read state are ignored,
            // so two instances of one message with different read states are equal.
            return msg != null && msg.M_TopicID == M_TopicID && msg.M_TopicID2 == M_TopicID2;
        }
        public override int GetHashCode()
        {
            // Matches Equals by hashing only the two ids, with null hashed as empty, so equal
            // messages always share a hash.
            return (M_TopicID ?? "").GetHashCode() ^ (M_TopicID2 ?? "").GetHashCode();
        }
    }
}
