/*
 * Reads the current user's shelf items page by page, and filters candidate object ids down to
 * those not yet on that user's shelf. Both methods find the user through GetCurrentIdentityId and
 * restrict MyShelfItem# rows by Owner_RecID. The item reader also filters by type and creation
 * date, orders newest first and hands the page to SupplyTitles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.MyShelf
{
    public static partial class MyShelfController
    {
        private const string ShelfItemTableRef = "MyShelfItem#";
        private const string OwnerField = "Owner_RecID";
        private const int DefaultPageSize = 50;

        private static string GetCurrentIdentityId(ISessionContext ctx, IConnection conn)
        {
            return ExpressionFunction.GetCurrentUserRecId(ctx, conn);
        }

        /// <summary>
        /// Returns the ids this user has not already shelved for this type, comparing trimmed
        /// values without regard to case. Null ids give an empty list, and an empty list or an
        /// empty user id returns the given list itself without a query.
        /// </summary>
        private static List<string> CheckIfObjectsAlreadyThere(ISessionContext ctx, IConnection conn, List<string> ids, ShelfObjectType type, string currentIdentityId)
        {
            if (ids == null || ids.Count == 0 || string.IsNullOrEmpty(currentIdentityId))
            {
                return ids ?? new List<string>();
            }

            var query = new ObjectQuery(ctx) { Connection = conn };
            var t = query.AddTable(ShelfItemTableRef);
            query.AddField(t.TableKey, "ShelfObjectId", null);
            var candidates = ids.ToArray();
            var shelfType = (int)type;
            query.AddWhere(r => r.of[t, OwnerField] == (DataValue)currentIdentityId);
            query.AddWhere(r => r.of[t, "ShelfObjectType"] == (DataValue)shelfType);
            query.AddWhere(r => SQLFunctions.In(r.of[t, "ShelfObjectId"], candidates));

            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in query)
            {
                var id = r.of[t, "ShelfObjectId"].FetchString();
                if (id != null)
                {
                    existing.Add(id.Trim());
                }
            }

            // Example: ids ["a ", "b"] with "A" already stored return ["b"]; the surviving ids
            // keep their original spacing.
            return ids.Where(id => !existing.Contains(id.Trim())).ToList();
        }

        private static GetMyShelfItemsResult GetMyShelfItemsResultImpl(ISessionContext ctx, IConnection conn, PagingInfo pagingInfo, ShelfObjectType? shelfObjectType)
        {
            // With no current user, the result is empty apart from the update flag copied from
            // pagingInfo.
            var result = new GetMyShelfItemsResult { update = pagingInfo != null && pagingInfo.Update };
            var currentIdentityId = GetCurrentIdentityId(ctx, conn);
            if (string.IsNullOrEmpty(currentIdentityId))
            {
                return result;
            }

            // Without pagingInfo the page size is 50.
            int pageSize = pagingInfo?.PageSize ?? DefaultPageSize;
            // One row beyond the page size is requested, so its presence shows that more data
            // exists without a count query.
            var query = new ObjectQuery(ctx) { Connection = conn, Top = pageSize + 1 };
            var t = query.AddTable(ShelfItemTableRef);
            foreach (var field in new[] { "RecId", "ShelfObjectCategory", "ShelfObjectId", "ShelfObjectType", "CreatedDateTime", "CustomData" })
            {
                query.AddField(t.TableKey, field, null);
            }

            query.AddWhere(r => r.of[t, OwnerField] == (DataValue)currentIdentityId);
            if (shelfObjectType.HasValue)
            {
                var shelfType = (int)shelfObjectType.Value;
                query.AddWhere(r => r.of[t, "ShelfObjectType"] == (DataValue)shelfType);
            }
            // BeforeDate and AfterDate are strict bounds on CreatedDateTime and can be combined
            // into a window.
            if (pagingInfo?.BeforeDate != null)
            {
                DataValue before = pagingInfo.BeforeDate.Value;
                query.AddWhere(r => r.of[t, "CreatedDateTime"] < before);
            }
            if (pagingInfo?.AfterDate != null)
            {
                DataValue after = pagingInfo.AfterDate.Value;
                query.AddWhere(r => r.of[t, "CreatedDateTime"] > after);
            }
            query.AddOrderBy(r => r.of[t, "CreatedDateTime"], MetaDataDefinition.OrderByDirection.Descending);

            foreach (var r in query)
            {
                // A null type reads as 0 (Regular), and a null creation time reads as
                // DateTime.MinValue.
                result.data.Add(new MyShelfItem
                {
                    RecId = r.of[t, "RecId"].FetchString(),
                    ShelfObjectCategory = r.of[t, "ShelfObjectCategory"].FetchString(),
                    ShelfObjectId = r.of[t, "ShelfObjectId"].FetchString(),
                    ShelfObjectType = (ShelfObjectType)(r.of[t, "ShelfObjectType"].FetchInt() ?? 0),
                    CreatedDateTime = r.of[t, "CreatedDateTime"].FetchDateTime() ?? DateTime.MinValue,
                    CustomData = r.of[t, "CustomData"].FetchString()
                });
            }

            // Example: a page size of 50 with 51 rows returned sets moreDataExist and drops the
            // 51st row, which is the oldest under the descending order.
            if (result.data.Count > pageSize)
            {
                result.moreDataExist = true;
                result.data.RemoveAt(result.data.Count - 1);
            }

            SupplyTitles(ctx, conn, result);
            return result;
        }
    }
}
