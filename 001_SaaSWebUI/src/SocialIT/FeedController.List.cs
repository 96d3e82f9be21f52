/*
 * Supplies two private helpers for the feed list. One loads the current login's UserOptions rows
 * into a case-insensitive map from name to value. The other pages parent feeds in two steps.
 * First, a query on the filter's table collects RecIds ordered by LatestPostedDateTime, within
 * optional before and after bounds, up to a desired count. Then GetParentFeedsByIds loads those
 * feeds, and they are re-sorted into the first query's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition;
using static DataLayer.QuerySyntax;

namespace SaaS.WebUI.SocialIT
{
    public static partial class FeedController
    {
        private const string UserOptionsTable = "UserOptions";

        private static Dictionary<string, string> GetUserSettings(ISessionContext sessionContext)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string loginId = sessionContext.LoginID();
            using (var conn = new Connection(sessionContext))
            {
                var query = new Query { Connection = conn };
                query.AddTable(UserOptionsTable);
                query.AddFields("OptionName", "OptionData");
                query.AddWhere(r => r.tf["Login"] == (DataValue)loginId);
                foreach (Record r in query)
                {
                    string name = r.tf["OptionName"].FetchString();
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Names are trimmed, and a later row with the same name overwrites an
                        // earlier one; a null OptionData is stored as a null value.
                        settings[name.Trim()] = r.tf["OptionData"].IsNull() ? null : r.tf["OptionData"].GetString();
                    }
                }
            }
            return settings;
        }

        private static List<Feed> GetParentFeedsListByFilter(ISessionContext sessionContext, IConnection conn, int? desiredCount, DateTime? before, DateTime? after, FeedFilter filter)
        {
            var query = new Query { Connection = conn };
            query.AddTable(new Table(GetTableNameByFilter(sessionContext, filter), "p"));
            query.AddFields("p.RecId", "p.LatestPostedDateTime");
            if (before.HasValue)
            {
                DateTime beforeValue = before.Value;
                // Both bounds are exclusive, so a feed exactly at before or after is left out.
                query.AddWhere(r => r.tf["p.LatestPostedDateTime"] < (DataValue)beforeValue);
            }
            if (after.HasValue)
            {
                DateTime afterValue = after.Value;
                query.AddWhere(r => r.tf["p.LatestPostedDateTime"] > (DataValue)afterValue);
            }
            // Any sort direction other than Ascending is treated as Descending.
            query.AddOrderBy(r => r.tf["p.LatestPostedDateTime"],
                filter.SortDirection == OrderByDirection.Ascending ? OrderByDirection.Ascending : OrderByDirection.Descending);

            var ids = new List<string>();
            foreach (Record r in query)
            {
                ids.Add(((string)r.tf["p.RecId"]).Trim());
                // A null or negative desiredCount reads every row. Example: a count of 20 stops
                // right after the 20th id.
                if (desiredCount.HasValue && desiredCount.Value >= 0 && ids.Count >= desiredCount.Value)
                {
                    break;
                }
            }

            if (ids.Count == 0)
            {
                return new List<Feed>();
            }

            var order = ids.Select((id, index) => new { id, index }).ToDictionary(x => x.id, x => x.index, StringComparer.OrdinalIgnoreCase);
            // Feeds whose id isn't in the map sort last, and the map from id to position ignores
            // case.
            return GetParentFeedsByIds(sessionContext, conn, ids)
                .OrderBy(f => order.ContainsKey(f.RecId) ? order[f.RecId] : int.MaxValue)
                .ToList();
        }
    }
}
