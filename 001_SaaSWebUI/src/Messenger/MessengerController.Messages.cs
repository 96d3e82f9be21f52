/*
 * Reads, deletes and updates rows of the MessageSink table. Each method opens its own DataLayer
 * connection from the session context. getUserMessages returns two kinds of message: those sent to
 * the given user and those with a null SentTo, which count as sent to everyone. updateMessage
 * writes that null when it is asked to send to "all". removeMessage and updateMessage touch a row
 * only when its CreatedBy equals the connection's login, so users can change only the messages
 * they created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Messenger
{
    public partial class MessengerController
    {
        public static List<SinkMessage> getUserMessages(string userId, int count, ISessionContext context)
        {
            var messages = new List<SinkMessage>();
            using (IConnection cn = new Connection(context))
            {
                var query = new DataLayer.Query();
                query.Connection = cn;
                query.AddTable("MessageSink");
                query.AddFields(MessageSinkTableFieldNames.Id, MessageSinkTableFieldNames.SentTo, MessageSinkTableFieldNames.Severity,
                    MessageSinkTableFieldNames.Source, MessageSinkTableFieldNames.MessageDescription, MessageSinkTableFieldNames.MessageBody,
                    MessageSinkTableFieldNames.CreatedBy, MessageSinkTableFieldNames.CreateDateTime);
                // A null SentTo marks a broadcast, so those rows match every user alongside rows
                // addressed to userId exactly.
                query.AddWhere(r => r.tf[MessageSinkTableFieldNames.SentTo] == null || r.tf[MessageSinkTableFieldNames.SentTo] == userId);

                foreach (var r in query)
                {
                    messages.Add(new SinkMessage
                    {
                        Id = r.tf[MessageSinkTableFieldNames.Id].FetchLong() ?? 0,
                        SentTo = r.tf[MessageSinkTableFieldNames.SentTo].FetchString(),
                        Severity = r.tf[MessageSinkTableFieldNames.Severity].FetchInt() ?? 0,
                        Source = r.tf[MessageSinkTableFieldNames.Source].FetchString(),
                        MessageDescription = r.tf[MessageSinkTableFieldNames.MessageDescription].FetchString(),
                        MessageBody = r.tf[MessageSinkTableFieldNames.MessageBody].FetchString(),
                        CreatedBy = r.tf[MessageSinkTableFieldNames.CreatedBy].FetchString(),
                        CreateDateTime = r.tf[MessageSinkTableFieldNames.CreateDateTime].FetchDateTime() ?? DateTime.MinValue
                    });
                }
            }

            // Sorted newest first, with ties broken by the higher Id. Rows with no date became
            // DateTime.MinValue, so they sort last.
            IEnumerable<SinkMessage> ordered = messages.OrderByDescending(m => m.CreateDateTime).ThenByDescending(m => m.Id);
            // A count of zero or below returns every message. Otherwise only the newest count are
            // kept; for example, 3 of 10 returns the three most recent.
            if (count > 0)
                ordered = ordered.Take(count);
            return ordered.ToList();
        }

        public static void removeMessage(int id, ISessionContext context)
        {
            using (IConnection cn = new Connection(context))
            {
                cn.Open();
                var loginId = cn.LoginID;
                // Widened to long to compare with the Id column, which getUserMessages reads as a
                // long.
                long messageId = id;
                var delete = new Delete("MessageSink");
                delete.Connection = cn;
                delete.AddWhere(r => r.tf[MessageSinkTableFieldNames.Id] == messageId);
                // When the row exists but another login created it, nothing is deleted and no
                // error is raised.
                delete.AddWhere(r => r.tf[MessageSinkTableFieldNames.CreatedBy] == loginId);
                delete.Execute();
            }
        }

        public static void updateMessage(int id, string sentTo, string msgBody, string msgDesc, ISessionContext context)
        {
            // "all", in any letter case, becomes null, the value getUserMessages treats as
            // addressed to everyone.
            if (sentTo != null && sentTo.ToLower() == "all")
                sentTo = null;

            using (IConnection cn = new Connection(context))
            {
                cn.Open();
                var loginId = cn.LoginID;
                long messageId = id;
                var update = new Update("MessageSink");
                update.Connection = cn;
                // SentTo and MessageBody are always written, so null arguments clear them. The
                // description changes only when one is given.
                update.SetValue(MessageSinkTableFieldNames.SentTo, sentTo);
                update.SetValue(MessageSinkTableFieldNames.MessageBody, msgBody);
                if (msgDesc != null)
                    update.SetValue(MessageSinkTableFieldNames.MessageDescription, msgDesc);
                update.AddWhere(r => r.tf[MessageSinkTableFieldNames.Id] == messageId);
                // As in removeMessage, a row created by another login is left unchanged without an
                // error.
                update.AddWhere(r => r.tf[MessageSinkTableFieldNames.CreatedBy] == loginId);
                update.Execute();
            }
        }
    }
}
