/*
 * Keeps a per-user shelf of references and fills in display titles for the items read back. A
 * table record is shelved by finding a relationship tag on its table or a parent table. Then, in
 * one transaction, it inserts a shelf row under each id, links the row to the current identity,
 * and sets the category and type fields. Dashboards and reports get plain shelf rows carrying JSON
 * CustomData with a "Type" key instead of a category. SupplyTitles groups items by category, runs
 * one query per category for its title fields, and resolves custom items by looking up the
 * dashboard or report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using DataLayer.Extensions;
using HEAT.Form;
using JsonReadWrite;
using SaaS.Shared;
using SaaS.WebUI.Action;
using SaaS.WebUI.Dashboard;
using SaaS.WebUI.Exceptions;
using SaaS.WebUI.Report;
using SaaS.WebUI.Search;

namespace SaaS.WebUI.MyShelf
{
    public static partial class MyShelfController
    {
        /// <summary>
        /// Sets Title in place on items of recordSet.data. Items with a category take it from the
        /// shelf metadata's title expression evaluated on the referenced record. Items with only
        /// CustomData take it from the dashboard or report they name. Items with neither keep their
        /// Title.
        /// </summary>
        private static void SupplyTitles(ISessionContext ctx, IConnection conn, GetMyShelfItemsResult recordSet)
        {
            HashSet<string> shelfObjectCategories = new HashSet<string>();
            Dictionary<string, Dictionary<string, MyShelfItem>> itemsByType = new Dictionary<string, Dictionary<string, MyShelfItem>>();
            List<MyShelfItem> customItems = new List<MyShelfItem>();

            foreach (var item in recordSet.data)
            {
                if (!String.IsNullOrEmpty(item.ShelfObjectCategory))
                {
                    if (!shelfObjectCategories.Contains(item.ShelfObjectCategory))
                    {
                        shelfObjectCategories.Add(item.ShelfObjectCategory);
                        itemsByType.Add(item.ShelfObjectCategory, new Dictionary<string, MyShelfItem>());
                    }
                    // Keys are trimmed ids, and only the first item per category and id is
                    // indexed, so a repeated item keeps its Title unchanged.
                    if (!itemsByType[item.ShelfObjectCategory].ContainsKey(item.ShelfObjectId.Trim()))
                    {
                        itemsByType[item.ShelfObjectCategory].Add(item.ShelfObjectId.Trim(), item);
                    }
                }
                else if (!String.IsNullOrEmpty(item.CustomData))
                {
                    customItems.Add(item);
                }
            }

            foreach (var objectType in shelfObjectCategories)
            {
                // Category strings become table refs: "A" gives "A#" and "A.B" gives "A#B", the
                // reverse of the format AddObjectsToShelf writes.
                string objectTableRef = objectType.IndexOf('.') == -1 ? objectType + "#" : objectType.Replace('.', '#');

                var objMetadata = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IShelfObjectMetadata>(objectTableRef, ctx);
                // Without shelf metadata for the exact ref, only real tables go on, using their
                // group base table's shelf metadata; otherwise the whole category is skipped and
                // its titles stay as they were.
                if (objMetadata == null)
                {
                    var tableMeta = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(objectTableRef, ctx);
                    if (tableMeta.ObjectType != MetaDataDefinition.Revisions.R1.ObjectType.Table)
                        continue;

                    var groupBaseTableRef = tableMeta.GroupBaseTableRef();
                    objMetadata = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IShelfObjectMetadata>(groupBaseTableRef, ctx);
                    if (objMetadata == null)
                        continue;
                }

                // One query per category selects RecId plus every field the title expression
                // refers to, limited to the shelved ids.
                ObjectQuery query = new ObjectQuery(ctx) { Connection = conn };
                var t = query.AddTable(objectTableRef);
                query.AddField(t.TableKey, "RecId", null);

                foreach (var fieldName in objMetadata.CalculatedTitleExpression.FieldRefs)
                    query.AddField(t.TableKey, fieldName, null);

                var ids = itemsByType[objectType].Keys.ToList();
                query.AddWhere(r => SQLFunctions.In(r.of[t, "RecId"], ids));

                foreach (var r in query)
                {
                    // The fetched RecId must match a trimmed key in itemsByType for the title to
                    // land on the right item.
                    var recId = r.of[t, "RecId"].FetchString();

                    var res = ExpressionEvalContext.GetValue(
                        expression: objMetadata.CalculatedTitleExpression,
                        fieldResolver: new QueryFieldResolver(r, t.TableKey),
                        fallbackResolver: null, context: ctx, connection: conn);

                    // A null evaluation leaves the item's existing Title.
                    if (res != null)
                        itemsByType[objectType][recId].Title = res.ToString();
                }
            }

            // Read once and reused for every dashboard translation lookup.
            string languagePack = ctx.LanguagePack();
            foreach (var item in customItems)
            {
                var json = JsonObject.JsonToDictionary(item.CustomData);
                // Items whose JSON lacks "Type", or has a type other than the two handled, keep
                // their Title.
                if (json.ContainsKey("Type"))
                {
                    switch (json["Type"].ToString())
                    {
                        case "Dashboard":
                            DashboardDefinition dashboard = DashboardController.getDashboard(item.ShelfObjectId, false, false, false, ctx);
                            string dashboardName = null;
                            // A translation of the "Name" field for the session's language pack
                            // wins over dashboard.Name. The prefix "Dashboard" is localized via
                            // S._S, giving e.g. "Dashboard - Sales".
                            if (dashboard.FieldTranslation != null)
                            {
                                var en = dashboard.FieldTranslation.FirstOrDefault(x => x.FieldName == "Name");
                                if (en != null)
                                {
                                    var translation = en.GetTranslationByCulture(languagePack);
                                    if (translation != null && translation.Value != null)
                                    {
                                        dashboardName = translation.Value.ToString();
                                    }
                                }
                            }
                            item.Title = string.Format("{0} - {1}", S._S("Dashboard"), (dashboardName ?? dashboard.Name));
                            break;

                        case "Report":
                            ReportItem report = ReportHelper.GetReport(item.ShelfObjectId, ctx);
                            // The "Report - " prefix is a literal, and DisplayName is used when
                            // non-empty, else Name.
                            item.Title = string.Format("Report - {0}",
                                string.IsNullOrEmpty(report.DisplayName) ? report.Name : report.DisplayName);
                            break;
                    }

                }
            }
        }
        private static GetMyShelfItemsResult GetMyShelfItemsResultImpl(ISessionContext ctx, PagingInfo pagingInfo)
        {
            return GetMyShelfItemsResultImpl(ctx, pagingInfo, null);
        }
        /// <summary>
        /// Opens a connection that lives only for this call and passes the optional type on; null
        /// is passed by the overloads that take no type.
        /// </summary>
        private static GetMyShelfItemsResult GetMyShelfItemsResultImpl(ISessionContext ctx, PagingInfo pagingInfo, ShelfObjectType? shelfObjectType)
        {
            using (var conn = new Connection(ctx))
            {
                return GetMyShelfItemsResultImpl(ctx, conn, pagingInfo, shelfObjectType);
            }
        }
        private static GetMyShelfItemsResult GetMyShelfItemsResultImpl(ISessionContext ctx, IConnection conn, PagingInfo pagingInfo)
        {
            return GetMyShelfItemsResultImpl(ctx, conn, pagingInfo, null);
        }
        public static GetMyShelfItemsResult GetMyShelfItems(ISessionContext ctx, PagingInfo pagingInfo, ShelfObjectType shelfObjectType)
        {
            return GetMyShelfItemsResultImpl(ctx, pagingInfo, shelfObjectType);
        }
        public static GetMyShelfItemsByTypeResult GetMyShelfItemsByType(ISessionContext ctx, List<PagingInfo> pagingInfos)
        {
            // Every ShelfObjectType value is queried, each through its own connection opened by
            // the overload above.
            var shelfObjectTypes = ((ShelfObjectType[])Enum.GetValues(typeof (ShelfObjectType))).Cast<ShelfObjectType>();

            var types = new GetMyShelfItemsByTypeResult();
            foreach (var objectType in shelfObjectTypes)
            {
                // The enum's integer value indexes pagingInfos, e.g. a type with value 1 uses
                // pagingInfos[1]; a null list or a short list gives null paging for that type.
                var typeIndex = (int) objectType;
                PagingInfo pagingInfo = null;
                if (pagingInfos != null && typeIndex < pagingInfos.Count)
                {
                    pagingInfo = pagingInfos[typeIndex];
                }
                types.types.Add(GetMyShelfItemsResultImpl(ctx, pagingInfo, objectType));
            }
            return types;
        }
        /// <summary>
        /// Looks for a many-to-one relationship named "MyShelfItem#..." whose foreign key is
        /// "(other)ShelfObjectId" and returns its tag. If the table has none, it climbs parent
        /// tables recursively, returning null when the chain runs out.
        /// </summary>
        private static string GetRelationshipTag(ISessionContext ctx, string tableRef)
        {
            var targetTable = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, ctx);

            var tagsList = targetTable.Relationships.
                Where(kvp => kvp.Key.IndexOf("MyShelfItem#", StringComparison.Ordinal) == 0
                    && kvp.Value.ThereCardinality == MetaDataDefinition.Revisions.R1.RelationshipCardinality.ManyToOne
                    && kvp.Value.ForeignKey.FKField == "(other)ShelfObjectId").
                Select(kvp => kvp.Value.Tag).ToList();

            if (tagsList.Count != 0)
            {
                return tagsList[0]; // Usually only one relationship with such tag should be present
            }

            var parentTable = targetTable.GetParentTable(ctx);
            if (parentTable != null)
            {
                return GetRelationshipTag(ctx, parentTable.TableRef);
            }

            return null;
        }
        /// <summary>
        /// Same search on the current user's table, keyed on "(other)Owner_RecID", with no climb to
        /// parent tables.
        /// </summary>
        private static string GetOwnershipRelationshipTag(ISessionContext ctx)
        {
            var tagsList = DataLayer.Security.SaaS.AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(ctx).Relationships.
                Where(kvp => kvp.Key.IndexOf("MyShelfItem#", StringComparison.Ordinal) == 0
                    && kvp.Value.ThereCardinality == MetaDataDefinition.Revisions.R1.RelationshipCardinality.ManyToOne
                    && kvp.Value.ForeignKey.FKField == "(other)Owner_RecID").
                Select(kvp => kvp.Value.Tag).ToList();

            if (tagsList.Count > 0)
                return tagsList[0];

            return null;
        }
        private static bool IsReadyToShelf(ISessionContext context, string type)
        {
            var metadataList = Meta.Readonly.GetAll<MetaDataDefinition.Revisions.R1.ReadOnly.IShelfObjectMetadata>(context);
            // Comparison is ordinal and case-sensitive against the trimmed metadata TableRef; the
            // passed type itself is not trimmed.
            return metadataList.Any(metadata => metadata.TableRef.Trim().Equals(type, StringComparison.Ordinal));
        }
        /// <summary>
        /// Shelves each newly saved object as Recent when its type has shelf metadata. Each object
        /// goes through a separate AddObjectsToShelf call, so each has its own connection and
        /// transaction.
        /// </summary>
        public static bool AddRecentObjectsToShelf(ISessionContext context, SaveAndActionResponse response)
        {
            bool hasInserted = false;
            // code for adding to MyShelf
            if (response.newObjectTypes != null)
            {
                foreach (var key in response.newObjectTypes.Keys)
                {
                    // Checked per key, so an unsaved response yields false with nothing added.
                    if (response.saved)
                    {
                        if (IsReadyToShelf(context, response.newObjectTypes[key]))
                        {
                            var id = key;
                            // newObjectIds maps a key to the stored id, and a null mapping skips
                            // that object; without a mapping the key itself is used as the id.
                            if (response.newObjectIds != null && response.newObjectIds.ContainsKey(key))
                            {
                                id = response.newObjectIds[key];
                                if (id == null) continue;
                            }

                            if (id.IsValidRecId())
                            {
                                AddObjectsToShelf(context, response.newObjectTypes[key], new List<string> { id }, ShelfObjectType.Recent);
                                // Set once the call is made, even if AddObjectsToShelf returned an
                                // empty list.
                                hasInserted = true;
                            }
                        }
                    }
                }
            }

            return hasInserted;
        }

        /// <summary>
        /// Groups ids by TableRef so each table gets one AddObjectsToShelf call, then concatenates
        /// the ids each call returns.
        /// </summary>
        public static List<string> AddObjectsToShelfEx(ISessionContext sessionContext, List<InsertInfo> insert, ShelfObjectType type)
        {
            List<string> results = new List<string>();

            Dictionary<string, List<string>> lists = new Dictionary<string, List<string>>();
            foreach(var record in insert)
            {
                if (!lists.ContainsKey(record.TableRef))
                {
                    lists.Add(record.TableRef, new List<string>());
                }
                lists[record.TableRef].Add(record.Id);
            }

            foreach(var list in lists.Keys)
            {
                results.AddRange(AddObjectsToShelf(sessionContext, list, lists[list], type));
            }
            return results;
        }

        /// <summary>
        /// Returns an empty list when no relationship tag exists or no current identity is found.
        /// Otherwise it returns the ids left after CheckIfObjectsAlreadyThere, inserted in one
        /// transaction.
        /// </summary>
        public static List<string> AddObjectsToShelf(ISessionContext ctx, string tableRef, List<string> ids, ShelfObjectType type)
        {
            var relationshipTag = GetRelationshipTag(ctx, tableRef);
            if (string.IsNullOrEmpty(relationshipTag))
                return new List<string>();

            var targetTable = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaData>(tableRef, ctx);
            // E.g. TableName "A" with SubtypeName "B" is stored as "A.B", and with no subtype as
            // "A".
            string objectCategory = targetTable.TableName + (string.IsNullOrEmpty(targetTable.SubtypeName) ? "" : "." + targetTable.SubtypeName);

            // Created only to carry the error collection into Execute.
            var response = new SaveAndActionResponse { saved = true };
            var errors = response.errors;
            using (var conn = new Connection(ctx))
            {
                var currentIdentityId = GetCurrentIdentityId(ctx, conn);

                ids = CheckIfObjectsAlreadyThere(ctx, conn, ids, type, currentIdentityId);

                // With a null identity, even non-empty ids return an empty list; with no ids left,
                // the empty list from the check is returned.
                if (ids.Count <= 0 || currentIdentityId == null)
                {
                    return currentIdentityId == null ? new List<string>() : ids;
                }

                using (var t = new ObjectTransaction(ctx, conn))
                {
                    var currentIdentityBusinessObjectType = DataLayer.Security.SaaS.AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectType(ctx);
                    foreach (string currentIdentityName in ids)
                    {
                        // Each iteration registers the target record and inserts a shelf row as
                        // its child through the relationship tag. It then links that row to the
                        // current identity through the ownership tag, which is looked up again for
                        // every id.
                        t.AddObjectOp(tableRef, currentIdentityName);

                        string shelfRecordId = DataModel.GetNewRecordId();
                        t.AddInsertChild(true, "MyShelfItem#", shelfRecordId,
                            tableRef, currentIdentityName, relationshipTag);

                        t.AddLink(true, "MyShelfItem#", shelfRecordId, currentIdentityBusinessObjectType,
                            currentIdentityId, GetOwnershipRelationshipTag(ctx));

                        t.SetUpdateField(true, shelfRecordId, "ShelfObjectCategory", objectCategory, errors);
                        t.SetUpdateField(true, shelfRecordId, "ShelfObjectType", (Byte)type, errors);
                    }

                    // Values are fetched before Execute, and Commit is reached only when Execute
                    // reported no errors.
                    t.FetchDBValues();

                    t.Execute(errors, new ExecuteAction(), response);
                    if (errors.HasErrors())
                        throw new UserInterfaceException(S._E("Add objects to my shelf operation failure: {0}", errors.GetMessageText()));

                    t.Commit();
                }
            }
            return ids;
        }

        /// <summary>
        /// Custom items get a standalone shelf row with ShelfObjectId set directly and no
        /// ShelfObjectCategory, which is what routes them to the CustomData branch of SupplyTitles.
        /// Every row is typed Regular.
        /// </summary>
        private static List<string> AddCustomObjectsToShelf(ISessionContext ctx, 
            List<string> ids,
            Dictionary<string, Dictionary<string, object>> customData)
        {
            #region get current user record information
            var currentUserInfo = DataLayer.Security.SaaS.AuthorizationSaaS.CachedUserInfo.GetCurrentUserTable(ctx);
            // The owner link here uses the user table's TableRef as the identity type, whereas
            // AddObjectsToShelf uses the cached business object type.
            string currentIdentityType = currentUserInfo.TableRef;
            #endregion

            using (var conn = new Connection(ctx))
            {

                var currentIdentityId = GetCurrentIdentityId(ctx, conn);

                ids = CheckIfObjectsAlreadyThere(ctx, conn, ids, ShelfObjectType.Regular, currentIdentityId);

                if (!ids.Any())
                {
                    return ids;
                }
                var response = new SaveAndActionResponse { saved = true };
                var errors = response.errors;

                using (var t = new ObjectTransaction(ctx, conn))
                {
                    foreach (string currentIdentityName in ids)
                    {
                        string shelfRecordId = DataModel.GetNewRecordId();

                        t.AddInsert(true, "MyShelfItem#", shelfRecordId);

                        t.AddLink(true, "MyShelfItem#", shelfRecordId,
                            currentIdentityType, currentIdentityId, GetOwnershipRelationshipTag(ctx));

                        t.SetUpdateField(true, shelfRecordId, "ShelfObjectId", currentIdentityName, errors);
                        t.SetUpdateField(true, shelfRecordId, "ShelfObjectType", (Byte)ShelfObjectType.Regular, errors);

                        // customData must hold an entry for every id that survives the check; both
                        // callers build it from the same ids.
                        var currentCustomData = customData[currentIdentityName];
                        t.SetUpdateField(true, shelfRecordId, "CustomData", JsonObject.DictionaryToJson(currentCustomData), errors);
                    }

                    t.FetchDBValues();

                    t.Execute(errors, new ExecuteAction(), response);
                    // The error text here carries no details from errors.
                    if (errors.HasErrors())
                        throw new UserInterfaceException(S._E("Add objects to my shelf operation failure. Try later"));
                    else
                        t.Commit();
                }
                return ids;
            }
        }
       
        public static List<string> AddDashboardsToShelf(ISessionContext ctx, List<string> ids)
        {
            // ids must be distinct, as Dictionary.Add throws on a repeated key; each entry
            // serializes to CustomData with Type "Dashboard".
            Dictionary<string, Dictionary<string, object>> customData = new Dictionary<string, Dictionary<string, object>>();

            foreach (var id in ids)
            {
                var data = new Dictionary<string, object> { { "Type", "Dashboard" } };
                customData.Add(id, data);
            }

            return AddCustomObjectsToShelf(ctx, ids, customData);
        }
        public static List<string> AddReportsToShelf(ISessionContext ctx, List<string> ids)
        {
            // Same shape as AddDashboardsToShelf, with Type "Report", which SupplyTitles resolves
            // via ReportHelper.
            Dictionary<string, Dictionary<string, object>> customData = new Dictionary<string, Dictionary<string, object>>();

            foreach (var id in ids)
            {
                var data = new Dictionary<string, object> { { "Type", "Report" } };
                customData.Add(id, data);
            }

            return AddCustomObjectsToShelf(ctx, ids, customData);
        }
    }
}
