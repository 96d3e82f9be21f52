/*
 * Stores an interactive message as a row in the MessageSink table and defines SinkMessage, the
 * serializable shape of such a message. postMessage turns the recipient into its stored form,
 * fills a SinkMessage, writes its fields through a DataLayer Insert on a connection opened from
 * the session context, and returns that same object.
 */
using DataLayer;
using System;
using System.Xml.Serialization;

namespace SaaS.WebUI.Messenger
{
    public partial class MessengerController
    {
        /// <summary>
        /// Returns the in-memory message it wrote; Id and UniqueId are not filled in here, because
        /// nothing from the insert is read back.
        /// </summary>
        public static SinkMessage postMessage(string userId, string sentTo, string msgBody, string msgDesc, ISessionContext context)
        {
            // A recipient of "all" in any letter case, such as "ALL", becomes a null SentTo; any
            // other value, null included, passes through unchanged.
            if (sentTo != null && sentTo.ToLower() == "all")
                sentTo = null;

            SinkMessage msg = new SinkMessage
            {
                Source = "interactive",
                Severity = 0,
                CreateDateTime = DateTime.Now,
                CreatedBy = userId,
                MessageBody = msgBody,
                MessageDescription = msgDesc ?? "",
                SentTo = sentTo
            };

            // The connection is disposed when the block exits, also when Execute throws, and in
            // that case no message is returned.
            using (IConnection cn = new Connection(context))
            {
                cn.Open();
                Insert insert = new Insert("MessageSink");
                insert.Connection = cn;
                insert.Values.Add("SentTo", msg.SentTo);
                insert.Values.Add("Source", msg.Source);
                insert.Values.Add("MessageDescription", msg.MessageDescription);
                insert.Values.Add("MessageBody", msg.MessageBody);
                insert.Values.Add("Severity", msg.Severity);
                insert.Values.Add("CreatedBy", msg.CreatedBy);
                insert.Values.Add("CreateDateTime", msg.CreateDateTime);
                insert.Execute();
            }
            return msg;
        }

        /// <summary>
        /// Column names of MessageSink; the insert above spells the same names as literals, so
        /// renaming a column means changing both.
        /// </summary>
        public static class MessageSinkTableFieldNames
        {
            public const string Severity = "Severity";
            public const string Source = "Source";
            public const string SentTo = "SentTo";
            public const string CreatedBy = "CreatedBy";
            public const string CreateDateTime = "CreateDateTime";
            public const string Id = "Id";
            public const string UniqueId = "UniqueId";
            public const string MessageDescription = "MessageDescription";
            public const string MessageBody = "MessageBody";
        }
    }

    [Serializable]
    public class SinkMessage
    {
        [XmlAttribute]
        public long Id { get; set; }

        [XmlAttribute]
        public string SentTo { get; set; }

        [XmlAttribute]
        public Guid UniqueId { get; set; }

        [XmlAttribute]
        public int Severity { get; set; }

        [XmlAttribute]
        public string Source { get; set; }
        /// <summary>
        /// These two have no XmlAttribute, so XmlSerializer writes them as child elements, not
        /// attributes.
        /// </summary>
        public string MessageDescription { get; set; }
        public string MessageBody { get; set; }

        [XmlAttribute]
        public string CreatedBy { get; set; }

        [XmlAttribute]
        public DateTime CreateDateTime { get; set; }
    }
}
