/*
 * Reads social feed posts and fills in who posted them. GetFeedById and GetChildFeedsByParentId
 * both go through ReadFeeds, which queries posts in date order and then resolves the posters'
 * login ids to display names, contact RecIds and photo revisions with one further query. Methods
 * without a connection argument open their own and dispose it before returning; the overloads that
 * take one reuse the caller's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using SaaS.WebUI.SocialIT;
using static DataLayer.QuerySyntax;

namespace HEAT.ServiceHelpers.SocialIT
{
    public static partial class FeedHelper
    {
        private const string FeedsTable = "SocialFeeds";

        /// <summary>
        /// Asks IdentityStore about the session's login id over a connection opened just for this
        /// call.
        /// </summary>
        public static string GetUserTableRef(ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                return IdentityStore.GetCurrentUserTableRefByLoginId(sessionContext.LoginID(), conn);
            }
        }

        public static Feed GetFeedById(ISessionContext sessionContext, string feedRecId)
        {
            using (var conn = new Connection(sessionContext))
            {
                return GetFeedById(sessionContext, conn, feedRecId);
            }
        }

        /// <summary>
        /// Matches the post's RecId; gives null when no post matches.
        /// </summary>
        public static Feed GetFeedById(ISessionContext sessionContext, IConnection conn, string feedRecId)
        {
            return ReadFeeds(sessionContext, conn, r => r.tf["f.RecId"] == feedRecId, null, true).FirstOrDefault();
        }

        /// <summary>
        /// Picks children of parentId by pivot: no dt reads all, newest first; before null or true
        /// reads posts strictly older than dt, newest first; before false reads strictly newer
        /// ones, oldest first. The list is then cut to desiredCount and finally sorted oldest
        /// first, so each direction keeps the posts nearest the pivot.
        /// </summary>
        public static List<Feed> GetChildFeedsByParentId(ISessionContext sessionContext, int? desiredCount, bool? before, DateTime? dt, string parentId, bool encode)
        {
            using (var conn = new Connection(sessionContext))
            {
                DateTime pivot = dt ?? DateTime.UtcNow;
                List<Feed> feeds;
                if (dt == null)
                {
                    feeds = ReadFeeds(sessionContext, conn, r => r.tf["f.ParentRecId"] == parentId, null, false);
                }
                else if (before ?? true)
                {
                    feeds = ReadFeeds(sessionContext, conn, r => r.tf["f.ParentRecId"] == parentId && r.tf["f.PostedDateTime"] < (DataValue)pivot, null, false);
                }
                else
                {
                    feeds = ReadFeeds(sessionContext, conn, r => r.tf["f.ParentRecId"] == parentId && r.tf["f.PostedDateTime"] > (DataValue)pivot, null, true);
                }

                // Example: posts at hours 1 to 5, dt 3, count 1: before gives [2], after gives
                // [4]; no dt with count 2 gives [4, 5]. A negative count is ignored, 0 returns
                // nothing.
                if (desiredCount.HasValue && desiredCount.Value >= 0 && feeds.Count > desiredCount.Value)
                {
                    feeds = feeds.Take(desiredCount.Value).ToList();
                }

                feeds = feeds.OrderBy(f => f.PostedDateTime).ToList();
                if (encode)
                {
                    feeds.ForEach(f => f.EncodeAll());
                }
                return feeds;
            }
        }

        /// <summary>
        /// The where filter runs on the feed table under alias f, so conditions name columns as
        /// "f.Column"; ascending picks the date order; top, when given, stops reading after that
        /// many posts.
        /// </summary>
        private static List<Feed> ReadFeeds(ISessionContext sessionContext, IConnection conn, System.Linq.Expressions.Expression<Func<Record, bool>> where, int? top, bool ascending)
        {
            var store = new IdentityStore(sessionContext);
            string contactTableName = store.ContactStoreTableName;

            var q = new Query { Connection = conn };
            q.AddTable(new Table(FeedsTable, "f"));
            q.AddFields("f.RecId", "f.Message", "f.ParentRecId", "f.PostedById", "f.Visibility", "f.PostedDateTime", "f.LastModDateTime");
            q.AddWhere(where);
            if (ascending)
            {
                q.AddOrderBy(r => r.tf["f.PostedDateTime"]);
            }
            else
            {
                q.AddOrderBy(r => r.tf["f.PostedDateTime"], MetaDataDefinition.OrderByDirection.Descending);
            }

            var feeds = new List<Feed>();
            foreach (Record r in q)
            {
                // A post without a date gets DateTime.MinValue, so it sorts first.
                DateTime posted = r.tf["f.PostedDateTime"].IsNull() ? DateTime.MinValue : (DateTime)r.tf["f.PostedDateTime"].GetValue();
                // Ids and visibility are trimmed; the message is kept as stored.
                var feed = new Feed(
                    ((string)r.tf["f.RecId"]).Trim(),
                    (string)r.tf["f.Message"],
                    ((string)r.tf["f.ParentRecId"])?.Trim(),
                    ((string)r.tf["f.PostedById"])?.Trim(),
                    null,
                    null,
                    0,
                    ((string)r.tf["f.Visibility"])?.Trim(),
                    posted,
                    0);
                if (!r.tf["f.LastModDateTime"].IsNull())
                {
                    feed.LastModDateTime = (DateTime)r.tf["f.LastModDateTime"].GetValue();
                }
                feeds.Add(feed);
                if (top.HasValue && feeds.Count >= top.Value)
                {
                    break;
                }
            }

            // Each distinct non-empty poster login is looked up once.
            var posters = feeds.Select(f => f.PostedById).Where(p => !string.IsNullOrEmpty(p)).Distinct().ToList();
            if (posters.Count > 0)
            {
                var contacts = new Dictionary<string, Tuple<string, string, short>>(StringComparer.OrdinalIgnoreCase);
                var cq = new Query { Connection = conn };
                cq.AddTable(new Table(store.IdentityStoreTableName, "u"));
                // When contacts live in the identity table itself, contact columns are read
                // through alias u; otherwise the contact table (alias c) is joined on matching
                // RecId.
                Table contactTable = new Table(store.IdentityStoreTableName, "u");
                if (store.IdentityStoreTableName != contactTableName)
                {
                    contactTable = new Table(contactTableName, "c");
                    cq.AddJoin("u", contactTable, QueryJoinKind.InnerJoin, r => r.tf["u.RecId"] == r.tf["c.RecId"]);
                }
                string alias = contactTable.Alias;
                cq.AddFields("u.LoginId", alias + ".DisplayName", alias + ".RecId", alias + ".EmployeePhotoRevision");
                cq.AddWhere(r => SQLFunctions.In(r.tf["u.LoginId"], posters));
                foreach (Record r in cq)
                {
                    string login = ((string)r.tf["u.LoginId"])?.Trim();
                    // Logins are trimmed and compared ignoring case; if several rows share a
                    // login, the first one read is kept. A missing photo revision becomes 0.
                    if (login != null && !contacts.ContainsKey(login))
                    {
                        contacts.Add(login, Tuple.Create(
                            (string)r.tf[alias + ".DisplayName"],
                            ((string)r.tf[alias + ".RecId"])?.Trim(),
                            (short?)r.tf[alias + ".EmployeePhotoRevision"] ?? (short)0));
                    }
                }

                foreach (var feed in feeds)
                {
                    Tuple<string, string, short> contact;
                    // Matched posts get the contact's display name, RecId and photo revision; a
                    // poster id with no contact row shows as a translated "Removed user" text with
                    // the id; posts with no poster id are left as read.
                    if (feed.PostedById != null && contacts.TryGetValue(feed.PostedById, out contact))
                    {
                        feed.PostedBy = contact.Item1;
                        feed.PostedByRecId = contact.Item2;
                        feed.PhotoRevision = contact.Item3;
                    }
                    else if (!string.IsNullOrEmpty(feed.PostedById))
                    {
                        feed.PostedBy = S._S("Removed user '{0}'", feed.PostedById);
                    }
                }
            }

            return feeds;
        }
    }
}
