/*
 * Builds price-item queries, runs them, and turns the rows into PriceListItem objects for lists,
 * single lookups, categories, currencies, and the delivery items of service requests and
 * templates. Methods that take a region list can run an internal query twice. The first run uses
 * the "Default" region. If more than one region is given, a second run uses the second region, and
 * the two results are unioned by record id. Filters are added to an ObjectQuery one at a time, and
 * only for inputs that are not empty, so a null or empty argument widens the result.
 * ExtractPriceListItem maps rows to items for several of these queries, and JoinWithPriceItems
 * attaches price items and their variances to another query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using System.Linq.Expressions;
using DataLayer.Mapping;
using MetaDataDefinition;
using SaaS.Shared;

namespace DataLayer.Financial
{
    public partial class PriceController
    {
        /// <summary>
        /// Region name used as the filter for the first query of a merged lookup, and by
        /// GetTemplateDeliveryItems when no regions are given.
        /// </summary>
        public const string Default = "Default";

        /// <summary>
        /// Marker that switches off the category or currency filter: if any entry equals it,
        /// ignoring case, no filter is added.
        /// </summary>
        private const string All = "All";
        /// <summary>
        /// RecurrenceType value that the isRecurring filter treats as non-recurring.
        /// </summary>
        private const string None = "None";

        /// <summary>
        /// Gets list of Price items
        /// </summary>
        public static List<PriceListItem> GetPriceListItems(ISessionContext context, List<string> recIds, string parentId, IList<string> regions, IList<string> currencies, IList<string> categories, bool? isRecurring, string searchString, int nHowMany, bool includeDisabled)
        {
            // Merging happens only with two or more regions. The first entry of the list is not
            // used: the first query uses Default and the second uses regions[1], and entries after
            // index 1 are ignored.
            var merge = regions != null && regions.Count > 1;
            using (var conn = new Connection(context))
            {
                // With zero or one region, regionName is null and no region filter is applied at
                // all.
                var priceList = GetPriceListItemsInternal(context, conn, recIds, parentId, merge ? Default : null, currencies, categories, isRecurring, searchString, nHowMany, includeDisabled);
                if (!merge)
                {
                    return priceList;
                }

                // Both queries share the connection and the same nHowMany, so the merged list can
                // hold up to twice nHowMany items.
                var regionPriceList = GetPriceListItemsInternal(context, conn, recIds, parentId, regions[1], currencies, categories, isRecurring, searchString, nHowMany, includeDisabled);
                // Union keeps the first occurrence of each record id, so a region-specific item is
                // kept over its default-region twin. The list is then re-sorted by display name
                // because the concatenation is no longer in order.
                return regionPriceList
                    .Union(priceList, new LambdaComparer<PriceListItem>((p1, p2) => p1.strRecID == p2.strRecID))
                    .OrderBy(p => p.strDisplayName)
                    .ToList();
            }
        }

        /// <summary>
        /// Builds one filtered, limited query over PriceItemRecord on a connection owned by the
        /// caller.
        /// </summary>
        private static List<PriceListItem> GetPriceListItemsInternal(ISessionContext context, IConnection conn, List<string> recIds, string parentId, string regionName, IList<string> currencies, IList<string> categories, bool? isRecurring, string searchString, int nHowMany, bool includeDisabled)
        {
            ObjectQuery q = new ObjectQuery(context) { Connection = conn };
            ObjectTable t = BusinessObject.FillObjectQuery<PriceItemRecord>(q);
            // Rows with a null Region match every region, so shared items come back from both
            // merged queries and are de-duplicated by the union.
            if (regionName != null)
                q.AddWhere(r => r.of[t, "Region"] == regionName || r.of[t, "Region"] == null);

            // Blank ids are dropped; if none remain, no id filter is added and items are not
            // restricted by id.
            recIds = (recIds ?? new List<string>()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (recIds.Count > 0)
            {
                // A single id is matched with equality rather than an IN list.
                if (recIds.Count == 1)
                {
                    var recId = recIds.First();
                    q.AddWhere(r => r.of[t, t.Table.PrimaryKeyFieldRef] == recId);
                }
                else
                {
                    q.AddWhere(r => SQLFunctions.In(r.of[t, t.Table.PrimaryKeyFieldRef], recIds));
                }
            }

            if (!string.IsNullOrEmpty(parentId))
            {
                q.AddWhere(r => r.of[t, "ParentLink_RecID"] == parentId);
            }

            // The category filter applies only when the list has entries and none of them is
            // "All".
            if (categories != null && categories.Any())
            {
                if (categories.All(p => string.Compare(p, All, StringComparison.OrdinalIgnoreCase) != 0))
                {
                    q.AddWhere(r => SQLFunctions.In(r.of[t, "Type"], categories));
                }
            }

            // A null isRecurring returns both recurring and non-recurring items.
            if (isRecurring.HasValue)
            {
                if (isRecurring.Value)
                {
                    q.AddWhere(r => r.of[t, "RecurrenceType"] != None);
                }
                else
                {
                    q.AddWhere(r => r.of[t, "RecurrenceType"] == None);
                }
            }

            if (!string.IsNullOrEmpty(searchString))
            {
                // Makes this a prefix match: "Lap" becomes "Lap%" and matches display names that
                // start with Lap. Any % or _ typed by the user also act as LIKE wildcards.
                searchString += "%";
                q.AddWhere(r => SQLFunctions.Like(r.of[t, "ItemDisplayName"], searchString));
            }

            if (!includeDisabled)
            {
                q.AddWhere(r => r.of[t, "IsEnabled"] == true);
            }

            if (currencies == null)
                currencies = new List<string>();
            if (currencies.Any())
            {
                if (currencies.All(p => string.Compare(p, All, StringComparison.OrdinalIgnoreCase) != 0))
                {
                    //default currencies part
                    if (currencies.Any(p => string.Compare(p, CurrencyController.GetDefaultCurrencyInfo(context, null).CurrencyCode, StringComparison.OrdinalIgnoreCase) == 0))
                    {
                        // Rows whose Price_Currency is empty count as the default currency. So
                        // when the default code is requested, the empty string joins the IN list;
                        // for example, a default of USD with filter {"usd"} gives IN ("usd", "").
                        currencies.Add(string.Empty);
                    }
                    q.AddWhere(r => SQLFunctions.In(r.of[t, "Price_Currency"], currencies));
                }
            }

            // Results are sorted by display name and then cut to nHowMany rows.
            q.AddOrderBy(r => r.of[t, "ItemDisplayName"]);
            q.Top = nHowMany;
            // ExtractPriceListItem can return null, and those rows are dropped, so the list may
            // hold fewer than nHowMany items.
            return new List<PriceListItem>(q.Select(r => ExtractPriceListItem(r, context)).Where(p => p != null));
        }

        /// <summary>
        /// Returns null for an empty id but throws when a non-empty id matches nothing. Regions are
        /// merged as in GetPriceListItems, so a region-specific version is preferred.
        /// </summary>
        public static PriceListItem GetPriceListItemById(ISessionContext context, IList<string> regions, string recId, bool includeDisabled)
        {
            if (string.IsNullOrEmpty(recId))
                return null;

            // Passes 1 as nHowMany; with merging, each of the two queries returns at most one row
            // for the id, and the union leaves one.
            var priceItem = GetPriceListItems(context, new List<string> { recId }, null, regions, null, null, null, null, 1, includeDisabled)
                .FirstOrDefault();
            if (priceItem == null)
            {
                throw new Exception($"Price item for recId = {recId} is not found");
            }

            return priceItem;
        }

        /// <summary>
        /// Gets categories of price items
        /// </summary>
        public static List<string> GetCategories(ISessionContext context, bool includeDisabled)
        {
            using (var conn = new Connection(context))
            {
                var q = new ObjectQuery(context) { Connection = conn };
                // Reads the FRS_PriceItem# table by name rather than through PriceItemRecord,
                // returning distinct non-null Type values in sorted order.
                var t = q.AddTable("FRS_PriceItem#");

                q.AddField(t.TableKey, "IsEnabled");
                q.AddField(t.TableKey, "Type");
                if (!includeDisabled)
                {
                    q.AddWhere(r => r.of[t, "IsEnabled"] == true);
                }
                q.AddWhere(r => r.of[t, "Type"] != null);
                q.Distinct = true;
                q.AddOrderBy(r => r.of[t, "Type"]);
                return new List<string>(q.Select(r => r.of[t, "Type"].GetString()));
            }
        }

        /// <summary>
        /// Gets all original and (if modified) modified categories of price items
        /// </summary>
        /// <returns> List of original and modified categories</returns>
        public static List<string[]> GetPriceCategories(ISessionContext context, bool includeDisabled)
        {
            using (var conn = new Connection(context))
            {
                string typeFieldName = "Type";
                var q = new ObjectQuery(context) { Connection = conn };
                var t = q.AddTable("FRS_PriceItem#");

                q.AddFields(t.TableKey, "IsEnabled", typeFieldName);
                if (!includeDisabled)
                {
                    // Filtering, de-duplication and ordering all use original_of, while the second
                    // array entry is read through of.
                    q.AddWhere(r => r.original_of[t, "IsEnabled"] == true);
                }
                q.AddWhere(r => r.original_of[t, typeFieldName] != null);
                q.Distinct = true;
                q.AddOrderBy(r => r.original_of[t, typeFieldName]);
                // Each entry is a pair of [original, modified-or-original]. When of yields an
                // empty string the original is repeated, so ["Hardware", ""] becomes ["Hardware",
                // "Hardware"].
                return new List<string[]>(q.Select(r => new string[]
                {
                    r.original_of[t, typeFieldName].GetString(),
                    r.of[t, typeFieldName].GetString() != "" ? r.of[t, typeFieldName].GetString() : r.original_of[t, typeFieldName].GetString()
                }));
            }
        }

        public static List<string> GetCurrencies(ISessionContext context, IEnumerable<string> regions, bool includeDisabled)
        {
            using (var conn = new Connection(context))
            {
                var q = new ObjectQuery(context) { Connection = conn };
                // Lists the currencies of price variances in the given regions, optionally only
                // the enabled ones.
                var t = q.AddTable("BRADALIN_PriceVariance#");

                q.AddField(t.TableKey, "Price_Currency");
                q.AddField(t.TableKey, "IsEnabled");
                q.AddField(t.TableKey, "Region");
                q.AddWhere(r => SQLFunctions.In(r.of[t, "Region"], regions));
                if (!includeDisabled)
                {
                    q.AddWhere(r => r.of[t, "IsEnabled"] == true);
                }

                var currencies = new HashSet<string>();
                // An empty currency is replaced by the default currency code, fetched again for
                // every empty row. The Contains check and the HashSet together keep each code
                // once.
                foreach (var extractedCurrency in q.Select(r => r.of[t, "Price_Currency"].GetString()).Select(extractedCurrency => string.IsNullOrEmpty(extractedCurrency) ? CurrencyController.GetDefaultCurrencyInfo(context, null).CurrencyCode : extractedCurrency).Where(extractedCurrency => !currencies.Contains(extractedCurrency)))
                {
                    currencies.Add(extractedCurrency);
                }

                // The set has no order, so the codes are sorted before returning.
                return currencies
                    .OrderBy(p => p)
                    .ToList();
            }
        }

        /// <summary>
        /// Extract PriceListItem from Record
        /// </summary>
        public static PriceListItem ExtractPriceListItem(Record r, ISessionContext sessionContext, string priceItemPrefix = "BRADALIN_PriceItem", string priceVariancePrefix = "BRADALIN_PriceVariance")
        {
            // Returns null for a null record. It also returns null when the fetched RecId is
            // empty, and callers skip those null results.
            if (r == null)
                return null;
            // The prefix chooses which columns of the row feed PriceItemRecord. The default
            // "BRADALIN_PriceItem" matches the fixed alias used in JoinWithPriceItems, so a
            // different join alias must be passed explicitly.
            var priceItem = BusinessObject.Fetch<PriceItemRecord>(r, priceItemPrefix, sessionContext, true, "RecId");
            if (!string.IsNullOrEmpty(priceItem.RecId))
            {
                return new PriceListItem()
                {
                    strRecID = priceItem.RecId,
                    strCategory = priceItem.Type.Value,
                    Price = priceItem.Price,
                    Cost = priceItem.Cost,
                    strDescription = priceItem.ItemDescription,
                    strName = priceItem.ItemName,
                    strDisplayName = priceItem.ItemDisplayName,
                    strRecurrenceType = priceItem.RecurrenceType.Value,
                    strRecurrenceTypeRecID = priceItem.RecurrenceType.Valid,
                    strRevision = priceItem.ItemRevision
                };
            }
            return null;
        }

        /// <summary>
        /// Gets list of all delivery items
        /// </summary>
        public static List<PriceListItem> GetServiceReqDeliveryItems(string serviceRecId, IConnection conn, ISessionContext context)
        {
            // Inner-joins the service request to its linked price items, so a request with no
            // links yields an empty list, sorted by display name.
            ObjectQuery q = new ObjectQuery(context) { Connection = conn };
            var t = q.AddTable("ServiceReq#");
            var p = q.AddRelatedTable(
                null,
                "Bradalin_ServiceReqPriceItem#",
                t,
                "Bradalin_ServiceReqPriceItem",
                QueryJoinKind.InnerJoin,
                null);

            // Cost and Price are added and read through CurrencyField, the same helper on both
            // sides, so the column names must match.
            CurrencyField.AddFields(q, p.TableKey, "Cost");
            CurrencyField.AddFields(q, p.TableKey, "Price");
            q.AddFields(p.TableKey, "ItemDisplayName", "ItemDescription",
                "RecurrenceType", "Type", "RecId");
            q.AddWhere(r => r.of[t, t.Table.PrimaryKeyFieldRef] == serviceRecId);
            q.AddOrderBy(r => r.of[p, "ItemDisplayName"]);
            return q.Select(r => new PriceListItem()
                {
                    strRecID = r.of[p, "RecId"].GetString(),
                    Cost = CurrencyField.Read(r, p.TableKey, "Cost", context),
                    Price = CurrencyField.Read(r, p.TableKey, "Price", context),
                    strDisplayName = r.of[p, "ItemDisplayName"].GetString(),
                    strCategory = r.of[p, "Type"].GetString(),
                    strRecurrenceType = r.of[p, "RecurrenceType"].GetString()
                }).ToList();
        }

        /// <summary>
        /// Gets list of delivery items by template id
        /// </summary>
        public static List<PriceListItem> GetTemplateDeliveryItemsByParentId(string parentId, IList<string> regions, IConnection conn, ISessionContext context)
        {
            // Same two-query region merge as GetPriceListItems, but without a row limit, and the
            // internal query returns only enabled items.
            var merge = regions != null && regions.Count > 1;
            var priceList = GetTemplateDeliveryItemsByParentIdInternal(parentId, merge ? Default : null, conn, context);
            if (!merge)
            {
                return priceList;
            }

            var regionPriceList = GetTemplateDeliveryItemsByParentIdInternal(parentId, regions[1], conn, context);
            return regionPriceList
                .Union(priceList, new LambdaComparer<PriceListItem>((p1, p2) => p1.strRecID == p2.strRecID))
                .OrderBy(p => p.strDisplayName)
                .ToList();
        }

        public static KeyValuePair<string, List<PriceListItem>>[] GetTemplateDeliveryItems(string[] templateId, string[] regions, IConnection conn, ISessionContext context)
        {
            // With no regions given, only Default variances are matched.
            if (regions == null || regions.Length == 0)
            {
                regions = new[] { Default };
            }

            var q = new ObjectQuery(context) { Connection = conn };
            var n = q.AddTable("ServiceReqTemplate#");
            // Template, price item and variance are joined with inner joins. An item without an
            // enabled variance in the requested regions is left out, and an item can appear once
            // per matching variance row.
            var t = BusinessObject.FillRelatedObjectQuery<PriceItemRecord>(q, null, n, "BRADALIN_PriceItem", QueryJoinKind.InnerJoin, null);
            var p = BusinessObject.FillRelatedObjectQuery<PriceVarianceRecord>(q, null, t, "PriceVariance", QueryJoinKind.InnerJoin, null);
            q.AddField(n.TableKey, n.Table.PrimaryKeyFieldRef);
            // With no template ids, every template is included.
            if (templateId != null && templateId.Length > 0)
            {
                q.AddWhere(r => SQLFunctions.In(r.of[n, n.Table.PrimaryKeyFieldRef], templateId));
            }
            q.AddWhere(r => r.of[t, "IsEnabled"] == true);
            q.AddWhere(r => r.of[p, "IsEnabled"] == true);
            // A single region uses equality; several use an IN list.
            if (regions.Length == 1)
            {
                var region = regions[0];
                q.AddWhere(r => r.of[p, "Region"] == region);
            }
            else
            {
                q.AddWhere(r => SQLFunctions.In(r.of[p, "Region"], regions));
            }

            q.AddOrderBy(r => r.of[n, n.Table.PrimaryKeyFieldRef]);
            q.AddOrderBy(r => r.of[t, "ItemDisplayName"]);

            // Template ids are compared ignoring case, so ids that differ only in case share one
            // list. Within each list, items keep the query's display-name order.
            var templates = new Dictionary<string, List<PriceListItem>>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var r in q)
            {
                var item = ExtractPriceListItem(r, context);
                if (item == null)
                {
                    continue;
                }

                // Rows whose template id reads as null are skipped.
                var templateIdval = r.of[n.TableKey, n.Table.PrimaryKeyFieldRef].FetchString();
                if (templateIdval == null)
                {
                    continue;
                }

                List<PriceListItem> itemList;
                if (!templates.TryGetValue(templateIdval, out itemList))
                {
                    templates.Add(templateIdval, itemList = new List<PriceListItem>());
                }

                itemList.Add(item);
            }

            // Templates with no matching enabled items do not appear in the returned array.
            return templates.ToArray();
        }

        /// <summary>
        /// Gets list of delivery items by template id
        /// </summary>
        private static List<PriceListItem> GetTemplateDeliveryItemsByParentIdInternal(string parentId, string regionName, IConnection conn, ISessionContext context)
        {
            // Returns the enabled price items of one template with no row limit; a null regionName
            // means no region filter.
            ObjectQuery q = new ObjectQuery(context) { Connection = conn };
            var n = q.AddTable("ServiceReqTemplate#");
            var t = BusinessObject.FillRelatedObjectQuery<PriceItemRecord>(q, null, n, "BRADALIN_PriceItem", QueryJoinKind.InnerJoin, null);
            q.AddWhere(r => r.of[n, n.Table.PrimaryKeyFieldRef] == parentId);
            if (regionName != null)
                q.AddWhere(r => r.of[t, "Region"] == regionName || r.of[t, "Region"] == null);
            q.AddWhere(r => r.of[t, "IsEnabled"] == true);
            q.AddOrderBy(r => r.of[t, "ItemDisplayName"]);
            return new List<PriceListItem>(q.Select(r => ExtractPriceListItem(r, context)).Where(r => r != null));
        }

        /// <summary>
        /// Adds two join chains to the caller's query, both starting from srtpv. One follows
        /// PriceItem under the fixed alias "BRADALIN_PriceItem". The other follows
        /// RecurringPriceItem under priceItemAlias. Each chain then joins its PriceVariance under
        /// its own alias, restricted to the given regions and to enabled variances.
        /// </summary>
        public static void JoinWithPriceItems(ObjectQuery p, ObjectTable srtpv, IEnumerable<string> regions, string priceItemAlias, string priceVarianceAlias)
        {
            // A left outer join with the enabled check inside the join condition, so rows of srtpv
            // are not removed by this join when no enabled price item exists.
            var t = BusinessObject.FillRelatedObjectQuery<PriceItemRecord>(
                p,
                "BRADALIN_PriceItem",
                srtpv,
                "PriceItem",
                QueryJoinKind.LeftOuterJoin,
                r => r.tf["BRADALIN_PriceItem.IsEnabled"] == true);

            BusinessObject.FillRelatedObjectQuery<PriceVarianceRecord>(
                p,
                "BRADALIN_PriceVariance",
                t,
                "PriceVariance",
                QueryJoinKind.InnerJoin,
                r => SQLFunctions.In(r.tf["BRADALIN_PriceVariance.Region"], regions) && r.tf["BRADALIN_PriceVariance.IsEnabled"] == true);

            // The conditions are built by concatenating priceItemAlias and priceVarianceAlias, so
            // these must be the same aliases later passed as prefixes to ExtractPriceListItem when
            // reading the recurring item.
            var p1 = BusinessObject.FillRelatedObjectQuery<PriceItemRecord>(
                p,
                priceItemAlias,
                srtpv,
                "RecurringPriceItem",
                QueryJoinKind.LeftOuterJoin,
                r => r.tf[priceItemAlias + ".IsEnabled"] == true);

            BusinessObject.FillRelatedObjectQuery<PriceVarianceRecord>(
                p,
                priceVarianceAlias,
                p1,
                "PriceVariance",
                QueryJoinKind.InnerJoin,
                r => SQLFunctions.In(r.tf[priceVarianceAlias + ".Region"], regions) && r.tf[priceVarianceAlias + ".IsEnabled"] == true);
        }
    }
}
