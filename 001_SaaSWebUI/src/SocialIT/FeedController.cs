/*
 * Serves the social feed workspace: it assembles the initial workspace payload, pages and enriches
 * parent feeds, inserts posts and broadcasts insert or update notifications to connected clients.
 * Reads go through GetParentFeedsByIds or the filter-based table name, then
 * SupplyAllAdditionalData and ProcessTextHeader before the feeds are returned. Writes sanitize the
 * message, store team visibility in English, reload the stored row, translate visibility back to
 * the user's language and push an encoded clone via PushNotification. Quick actions are pruned to
 * those that insert child objects, and "No Category" entries are lifted to the top level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DataLayer;
using DataLayer.Html;
using static DataLayer.QuerySyntax;
using DataLayer.Security;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Security.Providers.IdSync;
using SaaS.WebUI.Action;
using HEAT.ServiceHelpers.SocialIT;
using HEAT.IdSync;
using ServiceManager.Logging;
using SocialIT;
using System.Linq.Expressions;
using SaaS.WebUI.SocialIT.src.controller;
using System.Web.Services;
using SaaS.WebUI.QuickActions;

namespace SaaS.WebUI.SocialIT
{
    public static partial class FeedController
    {
        /// <summary>
        /// Object reference of the feed table, used both as the workspace context reference and as
        /// the table whose quick actions are listed.
        /// </summary>
        private const string SocialFeedTableRef = "SocialFeeds#";
        private static readonly LogAccess _logger = new LogAccess();

        /// <summary>
        /// Builds the dictionary sent to the client: store references, tenant and user settings,
        /// the filtered quick action list and, when a social profile exists, the profile plus the
        /// user's groups sorted by name.
        /// </summary>
        public static Dictionary<string, object> GetWorkspaceData(ISessionContext sessionContext)
        {

            Dictionary<string, object> result = new Dictionary<string, object>();

            IdentityStore store = new IdentityStore(sessionContext);
            result.Add("userObjectRef", store.ContactStoreTableRef);
            result.Add("contextObjectRef", SocialFeedTableRef);
            result.Add("system", GetSystemSettings(sessionContext));
            result.Add("userSettings", GetUserSettings(sessionContext));
            result.Add("stateMachine", true);

            //This is to make sure the user has canPublishActions role to post feed via quick actions. 
            bool hasActionsPublishingRole = DataLayer.Security.Authorization.CanPublishActionsTo(sessionContext.CurrentRole(), sessionContext); 

            // The login ID is passed only when the role may publish actions; otherwise null is
            // passed.
            List<ActionListItem> actions = QuickActionsController.GetQuickActionsList(SocialFeedTableRef, null, hasActionsPublishingRole ? sessionContext.LoginID() : null, true, true, sessionContext);

            ActionGroup others = null;

            // Walks backwards so RemoveAt on actions or group items never shifts an index that has
            // not been visited yet.
            for (int i = actions.Count - 1; i >= 0; i--)
            {
                if (actions[i] is ActionGroup)
                {
                    ActionGroup groupAction = actions[i] as ActionGroup;

                    // Only the reference is kept here; the group's items are still filtered below,
                    // and the group itself may be removed if it empties.
                    if (groupAction.pureGroupName == NOCATEGORYHEADER)
                    {
                        others = groupAction;

                    }

                    for (int j = groupAction.Items.Count - 1; j >= 0; j--)
                    {
                        if (!IsSocialQuickAction(groupAction.Items[j].ActionId, sessionContext))
                        {
                            groupAction.Items.RemoveAt(j);
                        }
                    }

                    // A group left with no social actions is dropped from the list.
                    if (groupAction.Items.Count == 0)
                    {
                        actions.RemoveAt(i);
                    }
                }
                else
                {
                    if (!IsSocialQuickAction(actions[i].ActionId, sessionContext))
                    {
                        actions.RemoveAt(i);
                    }
                }
            }


            // Flattens the "No Category" group: its surviving items are appended at the end of the
            // top-level list and the group entry is removed. If the group had emptied, the list is
            // unchanged.
            if (others != null)
            {
                actions.AddRange(others.Items);
                actions.Remove(others);
            }


            result.Add("quickactions", actions);

            ProfileForSocial profile = GetProfileForSocial(sessionContext);

            if (profile != null)
            {
                result.Add("profileforsocial", profile);
                // Groups are listed for the profile's RecID, not for the login ID.
                var groups = GroupController.GetFullGroupListForUser(sessionContext, profile.RecID)
                    .OrderBy(grp => grp.Name);

                result.Add("allGroups", groups);
            }

            return result;
        }

        /// <summary>
        /// Localizes the leading table name of an association header. '+' becomes a space, and the
        /// text before the first space is treated as the table name and replaced everywhere by its
        /// S._S translation, e.g. "Incident+123" becomes "Incident 123" with "Incident" localized.
        /// The header must contain a space after that step, or Substring receives -1 and throws.
        /// </summary>
        public static string ProcessTextHeader(string textHeader)
        {
            textHeader = textHeader.Replace("+", " ");
            string tableName = textHeader.Substring(0, textHeader.IndexOf(" "));
            textHeader = textHeader.Replace(tableName, S._S(tableName));

            return textHeader;
        }

        /// <summary>
        /// Returns one page of parent feeds for the filter, flagging whether older data remains,
        /// with association headers localized.
        /// </summary>
        public static GetAllParentFeedsResult GetParentFeedsByFilter(ISessionContext sessionContext, int? desiredCount, DateTime? before, DateTime? after, FeedFilter filter)
        {
            using (var conn = new DataLayer.Connection(sessionContext))
            {
                GetAllParentFeedsResult result = new GetAllParentFeedsResult();

                // A missing upper bound defaults to the current UTC time, so the page starts from
                // now.
                if (!before.HasValue)
                {
                    before = DateTime.UtcNow;
                }


                // Null or -1 means no limit: everything matching is returned and moreDataExist is
                // false.
                if (desiredCount == null || desiredCount == -1)
                {
                    result.data = GetParentFeedsListByFilter(sessionContext, conn, desiredCount, before, after, filter);
                    result.moreDataExist = false;
                }
                else
                {
                    // Requests one row more than asked as a probe. For desiredCount 20, 21 rows
                    // are fetched; if 21 arrive, moreDataExist is true and the extra row is
                    // removed so 20 are returned.
                    var parentFeeds = GetParentFeedsListByFilter(sessionContext, conn, desiredCount + 1, before, after, filter);

                    result.moreDataExist = parentFeeds.Count == desiredCount + 1;

                    if (result.moreDataExist)
                    {
                        //remove the last item
                        parentFeeds.RemoveAt(parentFeeds.Count - 1);
                    }

                    result.data = parentFeeds;
                }


                // Enrichment follows trimming, so the removed probe row is not enriched; sort
                // direction comes from the filter.
                result.SupplyAllAdditionalData(sessionContext, conn, filter.SortDirection);

                for (int j = 0; j < result.data.Count(); j++)
                {
                    for (int i = 0; i < result.data[j].Associations.Count(); i++)
                    {
                        var theList = result.data[j].Associations[i].TextHeader;
                        result.data[j].Associations[i].TextHeader = ProcessTextHeader(theList);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Inserts a post or, when parentRecId is non-blank, a reply. It returns the reloaded feed
        /// in the user's language and broadcasts an encoded copy tagged with clientId.
        /// </summary>
        public static Feed InsertFeed(ISessionContext sessionContext, string dirtymessage, string parentRecId, string clientId, string visibility)
        {
            // Wrapping the text in a paragraph gives the sanitizer a single element to clean.
            string message = HtmlHelper.Sanitize("<p>" + dirtymessage + "</p>");
            // Strips the three-character "<p>" and four-character "</p>". For "<p>hi</p>" (length
            // 9), Substring(3, 2) yields "hi". This assumes the sanitizer keeps the wrapper at
            // both ends.
            message = message.Substring(3, message.Length - 3 - 4);

            using (var conn = new DataLayer.Connection(sessionContext))
            {
                string feedRecId = ODB.NewGuid(sessionContext.ApplicationID());
                DateTime now = DateTime.UtcNow;

                Insert insert = new Insert("SocialFeeds");
                insert.SetValue("RecId", feedRecId);
                insert.SetValue("CreatedDateTime", now);
                insert.SetValue("CreatedBy", sessionContext.LoginID());
                insert.SetValue("LastModBy", sessionContext.LoginID());
                insert.SetValue("LastModDateTime", now);
                insert.SetValue("Message", message);

                // Team names in visibility are stored in English, so they are translated before
                // the insert.
                visibility = ModifyTeamVisibility(sessionContext, visibility, true);
                insert.SetValue("Visibility", visibility);


                // A blank or whitespace-only parent ID leaves ParentRecId unset, making the row a
                // top-level post.
                if (parentRecId != null && parentRecId.Trim().Length > 0)
                {
                    insert.SetValue("ParentRecId", parentRecId);
                }

                insert.SetValue("PostedById", sessionContext.LoginID());
                insert.SetValue("PostedDateTime", now);


                insert.Connection = conn;
                insert.Execute();

                // Reloads the stored row so the returned feed reflects what the database holds.
                Feed insertedFeed = FeedHelper.GetFeedById(sessionContext, feedRecId);

                //Set tenant visibility
                if (!String.IsNullOrEmpty(insertedFeed.ParentId))
                {
                    // A reply takes its visibility from its parent feed rather than from the
                    // visibility passed in.
                    insertedFeed.Visibility = FeedHelper.GetFeedById(sessionContext, insertedFeed.ParentId).Visibility;
                }
                // Translates team names back into the user's language for the response and the
                // notification.
                insertedFeed.Visibility = ModifyTeamVisibility(sessionContext, insertedFeed.Visibility, false);

                insertedFeed.MarkSelfServiceUser(sessionContext, conn);
                insertedFeed.SupplyWithVisibilityInfo(sessionContext, conn);

                // Only the clone is HTML-encoded for broadcast; the returned feed keeps its
                // unencoded text.
                Feed pushedFeed = (Feed)insertedFeed.Clone();
                pushedFeed.EncodeAll();

                PushNotification(sessionContext, pushedFeed, NotificationType.Insert, clientId);

                return insertedFeed;
            }
        }

        /// <summary>
        /// Rewrites each "Virtual:Team:" entry of a bracketed, comma-separated visibility list,
        /// toEnglish or from English, via TranslateTeam. Null or empty visibility, or the default
        /// language pack, returns the input unchanged.
        /// </summary>
        private static string ModifyTeamVisibility(ISessionContext sessionContext, string visibility, bool translateToEnglish)
        {
            if (!string.IsNullOrEmpty(visibility) && !sessionContext.IsDefaultLanguagePack())
            {
                // Brackets are trimmed only to split the entries; replacements are made in the
                // original string, so its brackets and quotes are kept.
                string[] items = visibility.TrimStart('[').TrimEnd(']').Split(',');
                foreach (string item in items)
                {
                    string visibilityItem = item;
                    if (visibilityItem.IndexOf("Virtual:Team:") >= 0)
                    {
                        visibilityItem = visibilityItem.Trim('\"');
                        visibility = visibility.Replace(visibilityItem, TranslateTeam(sessionContext, visibilityItem, translateToEnglish));
                    }
                }
            }

            return visibility;
        }

        /// <summary>
        /// Translates the record ID after the last ':' between the base "Team" culture and the
        /// session's language culture through the StandardUserTeam field translations. If the
        /// translation is empty or any step throws, the item is returned unchanged, and a thrown
        /// error is also logged.
        /// </summary>
        private static string TranslateTeam(ISessionContext sessionContext, string visibilityItem, bool translateToEnglish)
        {
            try
            {
                string recId = visibilityItem.Substring(visibilityItem.LastIndexOf(':') + 1);
                string fromCulture = String.Empty;
                string toCulture = String.Empty;
                //Translate from foreign language to english
                if (translateToEnglish)
                {
                    // Culture names use underscores, so a language pack such as "de-DE" becomes
                    // "Team_de_DE".
                    fromCulture = "Team_" + sessionContext.LanguagePack();
                    fromCulture = fromCulture.Replace('-', '_');
                    toCulture = "Team";

                }
                //Translate from english to foreign language
                else
                {
                    fromCulture = "Team";
                    toCulture = "Team_" + sessionContext.LanguagePack();
                    toCulture = toCulture.Replace('-', '_');
                }

                string translation = LocalizationController.GetFieldValueTranslation("StandardUserTeam", toCulture, fromCulture, recId, sessionContext);
                // Only the ID portion is replaced, so the "Virtual:Team:" prefix survives.
                return (string.IsNullOrEmpty(translation)) ? visibilityItem : visibilityItem.Replace(recId, translation);
            }
            catch (Exception ex)
            {
                _logger.LogError(SubSystemID.SOCI, new LoggingContext(sessionContext.ApplicationID()), ex, S._S("There is an error while modifying the Team Visibility: {0}.", ex.Message));
                return visibilityItem;
            }
        }

        /// <summary>
        /// Reloads an edited feed, adds self-service, business-object association and visibility
        /// data, encodes it, localizes association headers and broadcasts it as an Update.
        /// </summary>
        public static void NotifyFeedUpdate(ISessionContext sessionContext, string recId, string clientId)
        {
            using (var conn = new DataLayer.Connection(sessionContext))
            {

                Feed feed = FeedHelper.GetFeedById(sessionContext, conn, recId);

                feed.MarkSelfServiceUser(sessionContext);
                feed.SupplyWithBoAssoications(sessionContext, conn);
                feed.SupplyWithVisibilityInfo(sessionContext, conn);
                feed.EncodeAll();

                for (int i = 0; i < feed.Associations.Count(); i++)
                {
                    feed.Associations[i].TextHeader = ProcessTextHeader(feed.Associations[i].TextHeader);
                }

                PushNotification(sessionContext, feed, NotificationType.Update, clientId);
            }

        }

        /// <summary>
        /// Broadcasts a feed change on a channel named after the application ID. A fresh 32-digit
        /// hex GUID ("N" format) is generated as the add-in instance ID on each call.
        /// </summary>
        public static void PushNotification(ISessionContext sessionContext, Feed f, NotificationType notificationType, string clientId)
        {

            var applicationIdParam = sessionContext.ApplicationID().Trim();
            string applicationId = string.Empty;
            string addinInstanceId = Guid.NewGuid().ToString("N");

            {
                // Keeps only letters and digits of the trimmed application ID; for example, "ab-12
                // c" becomes "ab12c".
                foreach (char c in applicationIdParam)
                {
                    if (Char.IsLetterOrDigit(c))
                        applicationId = applicationId + c.ToString();
                }

                MessengerProxy.Instance.BroadCastMessage(applicationId, f, notificationType, addinInstanceId, clientId);

            }
        }

        /// <summary>
        /// Stores a named option value as a default for the current login.
        /// </summary>
        public static void SaveStateOption(ISessionContext sessionContext, string optionName, string optionValue)
        {
            using (var conn = new Connection(sessionContext))
            {
                UserOptionController.SaveDefaultOption(optionName, optionValue, sessionContext.LoginID(), conn);              
            }
        }

        /// <summary>
        /// Reloads the given parent feeds by ID and enriches them with the default sort, with no
        /// paging or filter.
        /// </summary>
        public static List<Feed> RestoreChatZone(ISessionContext sessionContext, List<string> ids)
        {
            using (var conn = new DataLayer.Connection(sessionContext))
            {
                List<Feed> result = GetParentFeedsByIds(sessionContext, conn, ids);
                result.SupplyAllAdditionalData(sessionContext, conn);
                return result;
            }
        }

        public static bool IsUserAllowedToUpdatePicture(ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                return IsUserAllowedToUpdatePicture(sessionContext, conn);
            }
        }

        /// <summary>
        /// Checks the Update right on the EmployeePhoto field against the current user's store
        /// record, located by login ID on the supplied connection.
        /// </summary>
        public static bool IsUserAllowedToUpdatePicture(ISessionContext sessionContext, IConnection connection)
        {
            var currentUserRecId = IdentityStore.GetCurrentUserTableRefByLoginId(sessionContext.LoginID(), connection);
            return Authorization.HasFieldRight(sessionContext, currentUserRecId, "EmployeePhoto", SecurityRight.Update);
        }




        /// <summary>
        /// With no login, full-text or my-teams filter, the plain view is used. Otherwise the
        /// result is a call to the GetFilteredParentFeeds function with three literal arguments,
        /// each either null or a quoted string.
        /// </summary>
        private static string GetTableNameByFilter(ISessionContext sessionContext, FeedFilter filter)
        {
            if (string.IsNullOrEmpty(filter.ByLoginID) && string.IsNullOrEmpty(filter.FullTextIndexSearch) && !filter.ByMyTeams)
            {
                return "ParentSocialFeedsView";
            }

            string optimizedSearchCriteria = filter.FullTextIndexSearch != null ? FeedSearchUtil.GetOptimizedSearchCriteria(filter.FullTextIndexSearch) : null;
            // Single quotes are doubled inside each literal, so a login of "a'b" becomes N'a''b'.
            // The login arguments use the N prefix; the search criteria literal does not.
            return string.Format("{0}({1}, {2}, {3})",
                "GetFilteredParentFeeds",
                string.IsNullOrEmpty(optimizedSearchCriteria) ? "null" : "'" + optimizedSearchCriteria.Replace("'", "''") + "'",
                string.IsNullOrEmpty(filter.ByLoginID) ? "null" : "N'" + filter.ByLoginID.Replace("'", "''") + "'",
                filter.ByMyTeams ? "N'" + (sessionContext.LoginID() ?? string.Empty).Replace("'", "''") + "'" : "null"
                );
        }

        /// <summary>
        /// Loads parent feeds whose RecId is in ids, joined with the identity store on the poster's
        /// login and, when contacts live in a separate table, with the contact table on RecId.
        /// </summary>
        private static List<Feed> GetParentFeedsByIds(ISessionContext sessionContext, IConnection conn, IEnumerable<string> ids)
        {
            Table f = new Table("ParentSocialFeedsView", "f");

            IdentityStore store = new IdentityStore(sessionContext);

            string storeTableName = store.IdentityStoreTableName;
            string contactStoreTableName = store.ContactStoreTableName;

            Table storeTable = new Table(storeTableName, "u");
            // When both stores are the same table, alias "u" supplies display name, RecId and
            // photo revision; otherwise alias "c" does.
            Table contactTable = storeTable;
            if (storeTableName != contactStoreTableName)
            {
                contactTable = new Table(contactStoreTableName, "c");
            }

            Query q = new Query();
            q.Connection = conn;
            q.AddTable(f);
            q.AddFields("f.RecId", "f.Message", "f.ParentRecId", "f.PostedById",
                    string.Format("{0}.{1}", contactTable.Alias, "DisplayName"),
                    string.Format("{0}.{1}", contactTable.Alias, "RecId"),
                    string.Format("{0}.{1}", contactTable.Alias, "EmployeePhotoRevision"), "f.Visibility",
                    "f.PostedDateTime", "f.LastModDateTime", "f.LatestPostedDateTime", "f.CommentsCnt");


            // An inner join, so a feed whose PostedById matches no LoginId in the store is not
            // returned.
            q.AddJoin("f", storeTable, QueryJoinKind.Inner, r => r.tf["f.PostedById"] == r.tf["u.LoginId"]);

            if (storeTableName != contactStoreTableName)
            {
                q.AddJoin("u", contactTable, QueryJoinKind.Inner, r => r.tf["u.RecId"] == r.tf["c.RecId"]);
            }

            q.AddWhere(r => SQLFunctions.In(r.tf["f.RecId"], ids));

            var result = new List<Feed>();
            foreach (var r in q)
            {
                // A row with a null comment count produces no feed and is skipped by the check
                // below.
                int?[] commentsCnt = { (int?)r.tf["f.CommentsCnt"] };
                string visibility = ((string)r.tf["f.Visibility"])?.Trim();
                // A null photo revision defaults to 0; the feed RecId and poster ID are trimmed.
                var f1 = commentsCnt[0] == null ? null : new Feed(((string)r.tf["f.RecId"]).Trim(), (string)r.tf["f.Message"], (string)r.tf["f.ParentRecId"],
                    ((string)r.tf["f.PostedById"]).Trim(),
                    (string)r.tf[string.Format("{0}.{1}", contactTable.Alias, "DisplayName")],
                    (string)r.tf[string.Format("{0}.{1}", contactTable.Alias, "RecId")],
                    (Nullable<Int16>)r.tf[string.Format("{0}.{1}", contactTable.Alias, "EmployeePhotoRevision")] ?? 0, visibility
                    , (DateTime)r.tf["f.PostedDateTime"]
                    , (int)(Int16)commentsCnt[0]);

                if (f1 != null)
                {
                    f1.LatestDateTime = (DateTime)r.tf["f.LatestPostedDateTime"];
                    f1.LastModDateTime = (DateTime)r.tf["f.LastModDateTime"];
                }

                if (f1 == null)
                {
                    continue;
                }

                // A poster login without a contact RecId is shown as a removed user with the login
                // in the label.
                if (!string.IsNullOrEmpty(f1.PostedById) && string.IsNullOrEmpty(f1.PostedByRecId))
                {
                    f1.PostedBy = S._S("Removed user '{0}'", f1.PostedById);
                }

                result.Add(f1);
            }

            return result;
        }



        /// <summary>
        /// Returns the feed only when exactly one row matches the ID; no match or several matches
        /// give null.
        /// </summary>
        private static Feed GetParentFeedById(ISessionContext sessionContext, IConnection conn, string feedRecId)
        {
            List<Feed> feeds = GetParentFeedsByIds(sessionContext, conn, new List<string> { feedRecId });
            if (feeds.Count == 1)
                return feeds[0];

            return null;
        }

        /// <summary>
        /// Reads every TenantSocialConfiguration row into a dictionary keyed by the trimmed setting
        /// name. A repeated name makes Dictionary.Add throw.
        /// </summary>
        private static Dictionary<string, Object> GetSystemSettings(ISessionContext context)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            using (Connection conn = new Connection(context))
            {
                Query sysQ = new Query();
                sysQ.Connection = conn;
                sysQ.AddTable(new Table("TenantSocialConfiguration"));
                sysQ.AddFields("SettingName", "Value");

                foreach (Record r in sysQ)
                {
                    result.Add(((string)r.tf["SettingName"]).Trim(), r.tf["Value"].FetchString());
                }
            }

            return result;
        }

        /// <summary>
        /// Group name whose actions are lifted to the top level in GetWorkspaceData.
        /// </summary>
        private const string NOCATEGORYHEADER = "No Category";


        /// <summary>
        /// A quick action counts as social only when its read-only metadata has ActionType
        /// "InsertChildObject".
        /// </summary>
        private static bool IsSocialQuickAction(Guid? actionId, ISessionContext context)
        {
            string actionIdStr = actionId.ToString();
            var metaData = Meta.Readonly.Get<IQuickActionMetaData>(actionIdStr, context);

            if (metaData.ActionType != "InsertChildObject")
                return false;

            return true;
        }

        /// <summary>
        /// Returns, through the out parameter, the names the user may update on their own store
        /// record, each followed by ':'. If A and B are updatable, the result is "A:B:"; if none
        /// are, it is an empty string.
        /// </summary>
        private static void CheckUpdatableField(ISessionContext sessionContext, IEnumerable<string> fieldNames, out String accessibleField)
        {
            String result = "";

            foreach (var kvp in fieldNames)
            {

                if (Authorization.HasFieldRight(sessionContext, FeedHelper.GetUserTableRef(sessionContext), kvp, SecurityRight.Update))
                {
                    result += kvp + ":";
                }
            }
            accessibleField = result;
            return;
        }
    }



    /// <summary>
    /// Marked serializable and given the protected serialization constructor so the exception can
    /// be serialized and rebuilt from SerializationInfo.
    /// </summary>
    [Serializable]
    public class SignalRHubException : SaaS.Exceptions.ExceptionBase
    {
        public SignalRHubException() { }
        public SignalRHubException(SaaS.Shared.ExceptionMessage message) : base(message) { }
        public SignalRHubException(SaaS.Shared.ExceptionMessage message, Exception inner) : base(message, inner) { }
        protected SignalRHubException(
          System.Runtime.Serialization.SerializationInfo info,
          System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
