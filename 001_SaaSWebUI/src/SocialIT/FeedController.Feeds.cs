/*
 * Carries out changes to SocialFeeds rows on behalf of the current login, plus related profile
 * work. Update, delete and visibility changes each open one connection and change the row. Each
 * then pushes a cloned, HTML-encoded copy of the feed as a notification tagged with the caller's
 * clientId, while returning the unencoded feed. UpdateUserPicture copies an uploaded blob from
 * session storage into the user's identity record and bumps the photo revision. ReadProfiles
 * builds profile objects from the identity store, joined to the contact store when that is a
 * separate table, and GroupController also calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Html;
using MetaDataDefinition;
using HEAT.ServiceHelpers.SocialIT;
using static DataLayer.QuerySyntax;

namespace SaaS.WebUI.SocialIT
{
    public static partial class FeedController
    {
        private const string FeedsTable = "SocialFeeds";
        private const string SessionBlobStorageTable = "Frs_ops_session_blob_storage";

        public static Feed UpdateFeed(ISessionContext sessionContext, string recId, string dirtymessage, string clientId)
        {
            // Wrapping the text in <p> gives the sanitizer one paragraph to clean, and the next
            // line cuts the 3-character <p> and 4-character </p> off again. The cut relies on the
            // output still starting and ending with those tags. Example: "hi" sanitised to
            // "<p>hi</p>" (9 chars) becomes Substring(3, 2) = "hi".
            string message = HtmlHelper.Sanitize("<p>" + dirtymessage + "</p>");
            message = message.Substring(3, message.Length - 3 - 4);
            string loginId = sessionContext.LoginID();

            using (var conn = new Connection(sessionContext))
            {
                using (var update = new Update(FeedsTable) { Connection = conn })
                {
                    update.SetValue("Message", message);
                    update.SetValue("LastModBy", loginId);
                    update.SetValue("LastModDateTime", DateTime.UtcNow);
                    // The author check is part of the WHERE clause, so a wrong author and a
                    // missing RecId both update zero rows and raise the same error.
                    update.AddWhere(r => r.tf["RecId"] == recId && r.tf["PostedById"] == loginId);
                    if (update.Execute() == 0)
                    {
                        throw new Exception(S._S("Only the author can change this message."));
                    }
                }

                Feed feed = FeedHelper.GetFeedById(sessionContext, conn, recId);
                // Encoding a clone keeps the returned feed unencoded while the push carries
                // HTML-safe text.
                var pushed = (Feed)feed.Clone();
                pushed.EncodeAll();
                PushNotification(sessionContext, pushed, NotificationType.Update, clientId);
                return feed;
            }
        }

        public static Feed DeleteFeed(ISessionContext sessionContext, string recId, string clientId)
        {
            string loginId = sessionContext.LoginID();
            using (var conn = new Connection(sessionContext))
            {
                Feed feed = FeedHelper.GetFeedById(sessionContext, conn, recId);
                // A missing feed returns null with no error and no notification.
                if (feed == null)
                {
                    return null;
                }

                // Unlike UpdateFeed, the author check runs in code, before any delete, and
                // compares ordinally ignoring case.
                if (!string.Equals(feed.PostedById, loginId, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception(S._S("Only the author can delete this message."));
                }

                using (var delete = new Delete(FeedsTable) { Connection = conn })
                {
                    // Rows whose ParentRecId points at this feed are deleted first, then the feed
                    // row itself.
                    delete.AddWhere(r => r.tf["ParentRecId"] == recId);
                    delete.Execute();
                }

                using (var delete = new Delete(FeedsTable) { Connection = conn })
                {
                    delete.AddWhere(r => r.tf["RecId"] == recId);
                    delete.Execute();
                }

                var pushed = (Feed)feed.Clone();
                pushed.EncodeAll();
                PushNotification(sessionContext, pushed, NotificationType.Delete, clientId);
                return feed;
            }
        }

        public static Feed ExtendFeedVisibility(ISessionContext sessionContext, string recId, string addedUsers, string clientId)
        {
            using (var conn = new Connection(sessionContext))
            {
                Feed feed = FeedHelper.GetFeedById(sessionContext, conn, recId);
                // A missing feed or an empty addedUsers returns the feed unchanged, with no write
                // and no push.
                if (feed == null || string.IsNullOrEmpty(addedUsers))
                {
                    return feed;
                }

                var items = ParseVisibility(feed.Visibility);
                // Entries split on commas or semicolons and lose surrounding spaces and quotes,
                // and names already present (ignoring case) are skipped. Example: existing ["ann"]
                // plus "Ann; bob" gives ann, bob.
                foreach (string user in addedUsers.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim().Trim('"')))
                {
                    if (!items.Contains(user, StringComparer.OrdinalIgnoreCase))
                    {
                        items.Add(user);
                    }
                }

                // Rebuilds the stored bracketed array form. Example: ann, bob becomes
                // ["ann","bob"].
                string visibility = "[" + string.Join(",", items.Select(i => "\"" + i + "\"")) + "]";
                using (var update = new Update(FeedsTable) { Connection = conn })
                {
                    update.SetValue("Visibility", visibility);
                    update.SetValue("LastModBy", sessionContext.LoginID());
                    update.SetValue("LastModDateTime", DateTime.UtcNow);
                    update.AddWhere(r => r.tf["RecId"] == recId);
                    update.Execute();
                }

                feed.Visibility = visibility;
                var pushed = (Feed)feed.Clone();
                pushed.EncodeAll();
                PushNotification(sessionContext, pushed, NotificationType.Update, clientId);
                return feed;
            }
        }

        public static ProfileForSocial GetProfileForSocial(ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                string loginId = sessionContext.LoginID();
                // Profiles are keyed by u.LoginId here, so a login with no identity row gives
                // null.
                return ReadProfiles(sessionContext, conn, "u.LoginId", new[] { loginId }).FirstOrDefault();
            }
        }

        public static string UpdateUserPicture(ISessionContext sessionContext, string storageId)
        {
            using (var conn = new Connection(sessionContext))
            {
                if (!IsUserAllowedToUpdatePicture(sessionContext, conn))
                {
                    throw new Exception(S._S("You are not allowed to change the picture."));
                }

                string sessionId = sessionContext.SessionId();
                byte[] data = null;
                var blobQuery = new Query { Connection = conn };
                blobQuery.AddTable(SessionBlobStorageTable);
                blobQuery.AddFields("Data");
                // The blob must belong to this session as well as match the storage id; if several
                // rows match, the last one read wins.
                blobQuery.AddWhere(r => r.tf["Id"] == storageId && r.tf["SessionId"] == sessionId);
                foreach (Record r in blobQuery)
                {
                    data = r.tf["Data"].GetValue() as byte[];
                }

                if (data == null)
                {
                    throw new Exception(S._S("The uploaded picture was not found."));
                }

                ProfileForSocial profile = GetProfileForSocial(sessionContext);
                if (profile == null)
                {
                    throw new Exception(S._S("The user profile was not found."));
                }

                // The revision wraps from 99 back to 0, so it always stays within 0 to 99.
                // Example: revision 99 becomes (99 + 1) % 100 = 0.
                short revision = (short)((profile.EmployeePhotoRevision + 1) % 100);
                string tableRef = IdentityStore.GetCurrentUserTableRefByLoginId(sessionContext.LoginID(), conn);
                var update = new ObjectUpdate(sessionContext) { Connection = conn };
                update.AddTable(tableRef);
                update.SetValue("EmployeePhoto", data);
                update.SetValue("EmployeePhotoRevision", revision);
                update.SetId(profile.RecID);
                update.Execute();

                return revision.ToString();
            }
        }

        internal static List<ProfileForSocial> ReadProfiles(ISessionContext sessionContext, IConnection conn, string keyField, IEnumerable<string> keys)
        {
            var store = new IdentityStore(sessionContext);
            var q = new Query { Connection = conn };
            // The identity store is always aliased u. Contact fields are also read from u, unless
            // the contact store is a separate table, in which case they come from c joined on
            // RecId.
            q.AddTable(new Table(store.IdentityStoreTableName, "u"));
            string alias = "u";
            if (store.IdentityStoreTableName != store.ContactStoreTableName)
            {
                alias = "c";
                q.AddJoin("u", new Table(store.ContactStoreTableName, "c"), QueryJoinKind.Inner, r => r.tf["u.RecId"] == r.tf["c.RecId"]);
            }

            string[] fields = { "DisplayName", "Phone1", "Phone2", "PrimaryEmail", "EmployeeInformation", "RecId", "EmployeePhotoName", "EmployeePhotoRevision" };
            q.AddFields("u.LoginId");
            q.AddFields(fields.Select(f => alias + "." + f));
            // Null and empty keys are dropped before the IN filter.
            List<string> keyList = keys.Where(k => !string.IsNullOrEmpty(k)).ToList();
            // A keyField containing a dot is used as written; otherwise it is qualified with the
            // contact alias. Example: "RecId" becomes "c.RecId" when the tables differ, while
            // "u.LoginId" stays as is.
            string keyRef = keyField.Contains(".") ? keyField : alias + "." + keyField;
            q.AddWhere(r => SQLFunctions.In(r.tf[keyRef], keyList));

            var profiles = new List<ProfileForSocial>();
            foreach (Record r in q)
            {
                // LoginId and RecId are trimmed, and a null photo revision becomes 0.
                profiles.Add(new ProfileForSocial(
                    (string)r.tf[alias + ".DisplayName"],
                    (string)r.tf[alias + ".Phone1"],
                    (string)r.tf[alias + ".Phone2"],
                    (string)r.tf[alias + ".PrimaryEmail"],
                    null,
                    (string)r.tf[alias + ".EmployeeInformation"],
                    ((string)r.tf["u.LoginId"])?.Trim(),
                    ((string)r.tf[alias + ".RecId"])?.Trim(),
                    (string)r.tf[alias + ".EmployeePhotoName"],
                    null,
                    new System.Drawing.Size(),
                    (short?)r.tf[alias + ".EmployeePhotoRevision"] ?? (short)0));
            }
            return profiles;
        }

        /// <summary>
        /// Turns the stored array text back into names, dropping brackets, quotes, spaces and empty
        /// entries; null or empty input gives an empty list. Example: ["ann", "bob"] gives ann,
        /// bob.
        /// </summary>
        private static List<string> ParseVisibility(string visibility)
        {
            if (string.IsNullOrEmpty(visibility))
            {
                return new List<string>();
            }

            return visibility.TrimStart('[').TrimEnd(']')
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(i => i.Trim().Trim('"'))
                .Where(i => i.Length > 0)
                .ToList();
        }
    }
}
