/*
 * Extension methods that fill the display-only parts of Feed objects. For each non-null feed, the
 * list overload runs the self-service check, the association lookup, the visibility text and then
 * HTML encoding, in that order, so the encoding covers the text just added. The
 * GetAllParentFeedsResult overload does the same for its data and then re-sorts it by
 * LatestDateTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Security;
using MetaDataDefinition;

namespace SaaS.WebUI.SocialIT
{
    public static class FeedExtensions
    {
        private const string FeedsTable = "SocialFeeds";
        private const string TeamPrefix = "Virtual:Team:";
        private const string SelfServiceRole = "SelfService";

        public static void MarkSelfServiceUser(this Feed feed, ISessionContext sessionContext, IConnection connection = null)
        {
            if (feed == null || string.IsNullOrEmpty(feed.PostedByRecId))
            {
                return;
            }

            var roles = Authorization.GetUserRoleNames(sessionContext, feed.PostedByRecId);
            // The flag is true only when the author has at least one role and every role name
            // contains SelfService, ignoring case; an author with no roles gives false.
            feed.IsSelfServiceUser = roles.Count > 0 && roles.All(r => r.Name != null && r.Name.IndexOf(SelfServiceRole, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public static void SupplyWithVisibilityInfo(this Feed feed, ISessionContext sessionContext, IConnection connection)
        {
            if (feed == null)
            {
                return;
            }

            // Parses the stored array text the same way ParseVisibility does and shows team
            // entries by name. Example: "Virtual:Team:Ops" becomes the localised text "Team: Ops".
            feed.VisibilityInfo = string.IsNullOrEmpty(feed.Visibility)
                ? new List<string>()
                : feed.Visibility.TrimStart('[').TrimEnd(']')
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(i => i.Trim().Trim('"'))
                    .Where(i => i.Length > 0)
                    .Select(i => i.StartsWith(TeamPrefix, StringComparison.OrdinalIgnoreCase) ? S._S("Team: {0}", i.Substring(TeamPrefix.Length)) : i)
                    .ToList();
        }

        public static void SupplyWithBoAssoications(this Feed feed, ISessionContext sessionContext, IConnection connection)
        {
            if (feed == null || string.IsNullOrEmpty(feed.RecId))
            {
                return;
            }

            string recId = feed.RecId;
            var query = new Query { Connection = connection };
            query.AddTable(FeedsTable);
            query.AddFields("ParentLink_RecID", "ParentLink_Category");
            query.AddWhere(r => r.tf["RecId"] == recId);

            // The list is replaced on each call, so repeating the call doesn't duplicate entries.
            feed.Associations = new List<FeedAssociation>();
            foreach (Record r in query)
            {
                string objectId = r.tf["ParentLink_RecID"].FetchString();
                string category = r.tf["ParentLink_Category"].FetchString();
                // A row lacking either the link id or the category adds nothing, which can leave
                // the list empty.
                if (string.IsNullOrEmpty(objectId) || string.IsNullOrEmpty(category))
                {
                    continue;
                }

                // ObjectType gets a trailing "#", and TextHeader joins category and id with "+".
                // Example: category Incident with id 42 gives "Incident#" and "Incident+42".
                feed.Associations.Add(new FeedAssociation
                {
                    ObjectId = objectId.Trim(),
                    ObjectType = category.Trim() + "#",
                    TextHeader = category.Trim() + "+" + objectId.Trim()
                });
            }
        }

        public static void SupplyAllAdditionalData(this List<Feed> feeds, ISessionContext sessionContext, IConnection connection)
        {
            if (feeds == null)
            {
                return;
            }

            foreach (Feed feed in feeds.Where(f => f != null))
            {
                feed.MarkSelfServiceUser(sessionContext, connection);
                feed.SupplyWithBoAssoications(sessionContext, connection);
                feed.SupplyWithVisibilityInfo(sessionContext, connection);
                // Running this again on the same feeds encodes their text a second time.
                feed.EncodeAll();
            }
        }

        public static void SupplyAllAdditionalData(this GetAllParentFeedsResult result, ISessionContext sessionContext, IConnection connection,
            OrderByDirection sortDirection = OrderByDirection.Descending)
        {
            // A null result or a null data list is left as is.
            if (result == null || result.data == null)
            {
                return;
            }

            result.data.SupplyAllAdditionalData(sessionContext, connection);
            // Any direction other than Ascending sorts the newest first.
            result.data = sortDirection == OrderByDirection.Ascending
                ? result.data.OrderBy(f => f.LatestDateTime).ToList()
                : result.data.OrderByDescending(f => f.LatestDateTime).ToList();
        }
    }
}
