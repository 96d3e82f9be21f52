/*
 * Reads and writes service catalog access items. Each item is a row of the access business object
 * that grants view, subscribe, copy, edit, delete and publish rights on one request offering, and
 * it may also be tied to related objects through that object's relationships.
 * GetAccessItemsContext turns the object's metadata into a map of relationships plus a list of
 * selector settings. ReadAccessItems and GetValues use that map to translate between relationship
 * names and foreign key fields. Writes are only queued on an scObjectTransaction that the caller
 * executes, and UpdateBunchOfAccessItems combines delete, update and insert into one sync of an
 * offering's items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.SelfService.Controllers;
using HEAT.SelfService.Models.Locations;
using HEAT.SelfService.Models.scObjects;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.WebUI.ChangeLogger;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.MetadataServices;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class AccessController
    {
        /// <summary>
        /// Used as is for metadata lookups and transactions; queries strip the trailing # with
        /// TrimEnd to get a table name.
        /// </summary>
        public const string AccessTableRef = "Frs_ServiceCatalog_Access#";

        public static bool IsNewSettingsExist(ISessionContext sessionContext, IConnection connection)
        {
            // Only tests whether the access object is present in metadata, so callers can tell
            // whether this access model is available.
            return Meta.Readonly.Get<ITableMetaData>(AccessTableRef, sessionContext, connection) != null;
        }

        public static AccessItemsContext GetAccessItemsContext(ISessionContext sessionContext, IConnection connection)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(AccessTableRef, sessionContext, connection);
            var context = new AccessItemsContext();
            // Missing metadata or no relationships give an empty context. Reads then return only
            // the fixed fields, and any related object passed to GetValues throws.
            if (table?.Relationships == null)
                return context;
            foreach (var relationship in table.Relationships)
            {
                context.Relationships[relationship.Key] = relationship.Value;
                // Each relationship gets one selector entry, whose display name falls back to the
                // relationship key.
                context.AccessConfiguration.Add(new AccessConfiguration
                {
                    Relationship = relationship.Key,
                    DisplayName = relationship.Value.DisplayName ?? relationship.Key,
                    Selector = GetSelectorType(relationship.Key, relationship.Value)
                });
            }
            return context;
        }

        public static AccessControlSelectorType GetSelectorType(string relationshipName, IRelationshipMetaData relationship)
        {
            // Chosen by name alone. Any relationship name containing OrganizationalUnit or
            // Location, ignoring case, gets a plain checked tree, and every other name gets a tree
            // of validation list values. For example, CustomerLocationLink gets CheckedTree.
            if (IsOrgUnitRelationship(relationshipName) || IsLocationRelationship(relationshipName))
                return AccessControlSelectorType.CheckedTree;
            return AccessControlSelectorType.ValidationCheckedTree;
        }

        public static List<TreeViewSelectorElement> GetValuesAsTree(ISessionContext sessionContext, string relationship, string validationListId)
        {
            // Org unit and location trees come from their controllers and are converted node by
            // node. Validation values become a flat list of leaf nodes.
            if (IsOrgUnitRelationship(relationship))
                return OrganizationalUnitController.GetFullOrgUnitsTree(sessionContext).Select(ToTree).ToList();
            if (IsLocationRelationship(relationship))
                return LocationController.GetConvertedFullLocationsTree(sessionContext).Select(ToTree).ToList();
            return GetValidationValues(sessionContext, validationListId, relationship)
                .Select(v => new TreeViewSelectorElement { RecId = v.RecId, text = v.DisplayName, leaf = true })
                .ToList();
        }

        /// <summary>
        /// The records of a validation list as (stored value, display value).
        /// </summary>
        public static List<AccessValue> GetValidationValues(ISessionContext sessionContext, string validationListId, string relationship)
        {
            var validationList = string.IsNullOrEmpty(validationListId) ? null : Meta.Readonly.Get<IValidationListDefinition>(validationListId, sessionContext);
            // No id, an unknown list, or a list without a table all give an empty list.
            if (validationList == null || string.IsNullOrEmpty(validationList.TableRef))
                return new List<AccessValue>();
            // With no store field configured RecId is used, and with no display field the store
            // field is shown, so both columns can be the same field.
            var storeField = validationList.StoreValue?.FieldRef ?? "RecId";
            var displayField = validationList.DisplayValue?.FieldRef ?? storeField;
            // Opens its own connection, separate from any connection or transaction the caller
            // holds.
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                // Distinct keeps one field from being requested twice when the store and display
                // fields coincide.
                query.AddFields(new[] { storeField, displayField }.Distinct().ToArray());
                query.AddTable(validationList.TableRef.TrimEnd('#'));
                query.AddOrderBy(r => r.tf[displayField]);
                return query.Select(r => new AccessValue { RecId = r.tf[storeField].FetchString(), DisplayName = r.tf[displayField].FetchString() }).ToList();
            }
        }

        public static List<AccessItem> GetAccessItems(ISessionContext sessionContext, IConnection connection, string serviceReqTemplateId)
        {
            // Builds a fresh context from metadata on every call; a caller reading many offerings
            // can build one context and pass it to the overload below.
            return GetAccessItems(sessionContext, connection, GetAccessItemsContext(sessionContext, connection), serviceReqTemplateId);
        }

        public static List<AccessItem> GetAccessItems(ISessionContext sessionContext, IConnection connection, AccessItemsContext context, string serviceReqTemplateId)
        {
            return ReadAccessItems(sessionContext, connection, context, r => r.tf["ServiceReqTemplateLink_RecID"] == serviceReqTemplateId);
        }

        public static List<AccessItem> GetAccessItems(ISessionContext sessionContext, IConnection connection, List<string> ids)
        {
            // A null or empty id list returns an empty list without building a context or
            // querying.
            if (ids == null || ids.Count == 0)
                return new List<AccessItem>();
            return ReadAccessItems(sessionContext, connection, GetAccessItemsContext(sessionContext, connection), r => SQLFunctions.In(r.tf["RecId"], ids));
        }

        public static AccessItem GetAccessItemById(ISessionContext sessionContext, IConnection connection, AccessItemsContext context, string id)
        {
            // With no connection, opens one for the length of the call and recurses with it.
            if (connection == null)
            {
                using (var own = new Connection(sessionContext))
                    return GetAccessItemById(sessionContext, own, context, id);
            }
            // A null context is built from metadata; an unknown id gives null.
            return ReadAccessItems(sessionContext, connection, context ?? GetAccessItemsContext(sessionContext, connection), r => r.tf["RecId"] == id).FirstOrDefault();
        }

        public static void InsertAccessItems(ISessionContext sessionContext, List<AccessItem> accessItems, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            var context = GetAccessItemsContext(sessionContext, null);
            foreach (var item in accessItems ?? new List<AccessItem>())
            {
                // Every item must name its offering before it is inserted;
                // UpdateBunchOfAccessItems sets the offering on all items first.
                if (string.IsNullOrEmpty(item.ServiceReqTemplateLink))
                    throw new ArgumentException("An access item names no request offering.", nameof(accessItems));
                var errors = new SaveResponseErrors();
                // Each item gets a fresh error list, and the id the transaction generates is
                // written back onto the item. The first item with errors throws and stops the
                // loop, and the inserts queued before it stay queued.
                item.Id = transaction.Insert(AccessTableRef, GetValues(item, context), errors);
                ThrowOnErrors(errors);
            }
        }

        public static void UpdateAccessItems(ISessionContext sessionContext, List<AccessItem> accessItems, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            var context = GetAccessItemsContext(sessionContext, null);
            foreach (var item in accessItems ?? new List<AccessItem>())
            {
                var errors = new SaveResponseErrors();
                // Queues the change and associates the id with the access object, so the record
                // can be linked later in the same transaction.
                transaction.Update(AccessTableRef, item.Id, GetValues(item, context), errors);
                ThrowOnErrors(errors);
            }
        }

        public static void DeleteAcessItems(ISessionContext sessionContext, List<AccessItem> accessItems, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            // Deletes are only queued; nothing is removed until the caller executes the
            // transaction.
            foreach (var item in accessItems ?? new List<AccessItem>())
                transaction.AddDelete(AccessTableRef, item.Id);
        }

        /// <summary>
        /// Makes the offering's access items the given ones: those without an id are added, the others changed, and stored ones not given are deleted.
        /// </summary>
        public static void UpdateBunchOfAccessItems(ISessionContext sessionContext, List<AccessItem> accessItems, string serviceReqTemplateId, scObjectTransaction transaction,
            ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            accessItems = accessItems ?? new List<AccessItem>();
            // Every item is pointed at this offering, overwriting whatever offering link it
            // carried.
            accessItems.ForEach(i => i.ServiceReqTemplateLink = serviceReqTemplateId);
            List<AccessItem> stored;
            // Stored items are read on a separate connection before any change is queued.
            using (var connection = new Connection(sessionContext))
                stored = GetAccessItems(sessionContext, connection, serviceReqTemplateId);
            // Ids are compared ignoring case. For example, with A and B stored and the items A
            // plus one item without an id given, B is deleted, A is updated and the new item is
            // inserted. A given id that matches no stored item is neither updated nor inserted.
            var kept = new HashSet<string>(accessItems.Where(i => !string.IsNullOrEmpty(i.Id)).Select(i => i.Id), StringComparer.OrdinalIgnoreCase);
            DeleteAcessItems(sessionContext, stored.Where(i => !kept.Contains(i.Id)).ToList(), transaction, changeLogHelper, changeLogRecords);
            UpdateAccessItems(sessionContext, accessItems.Where(i => !string.IsNullOrEmpty(i.Id) && stored.Any(s => string.Equals(s.Id, i.Id, StringComparison.OrdinalIgnoreCase))).ToList(),
                transaction, changeLogHelper, changeLogRecords);
            InsertAccessItems(sessionContext, accessItems.Where(i => string.IsNullOrEmpty(i.Id)).ToList(), transaction, changeLogHelper, changeLogRecords);
        }

        /// <summary>
        /// The rights columns requested by ReadAccessItems. GetValues writes the same names, so
        /// adding a right means changing both places as well as AccessItem.
        /// </summary>
        private static readonly string[] RightFields = { "CanView", "CanSubscribe", "CanCopy", "CanEdit", "CanDelete", "CanPublish" };

        private static List<AccessItem> ReadAccessItems(ISessionContext sessionContext, IConnection connection, AccessItemsContext context,
            System.Linq.Expressions.Expression<Func<Record, bool>> where)
        {
            // Only relationships that have a foreign key field can be stored on the row; the map
            // goes from relationship name to that field.
            var linkFields = context.Relationships.Where(r => r.Value.ForeignKey != null && !string.IsNullOrEmpty(r.Value.ForeignKey.FKField))
                .ToDictionary(r => r.Key, r => r.Value.ForeignKey.FKField);
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                // Distinct guards against a foreign key field that repeats one of the fixed column
                // names.
                query.AddFields(new[] { "RecId", "ServiceReqTemplateLink_RecID" }.Concat(RightFields).Concat(linkFields.Values).Distinct().ToArray());
                query.AddTable(AccessTableRef.TrimEnd('#'));
                query.AddWhere(where);
                return query.Select(r =>
                {
                    // Null rights columns read as false.
                    var item = new AccessItem
                    {
                        Id = r.tf["RecId"].FetchString(),
                        ServiceReqTemplateLink = r.tf["ServiceReqTemplateLink_RecID"].FetchString(),
                        CanView = r.tf["CanView"].FetchBool() ?? false,
                        CanSubscribe = r.tf["CanSubscribe"].FetchBool() ?? false,
                        CanCopy = r.tf["CanCopy"].FetchBool() ?? false,
                        CanEdit = r.tf["CanEdit"].FetchBool() ?? false,
                        CanDelete = r.tf["CanDelete"].FetchBool() ?? false,
                        CanPublish = r.tf["CanPublish"].FetchBool() ?? false
                    };
                    foreach (var link in linkFields)
                        item.RelatedObjects[link.Key] = r.tf[link.Value].FetchString();
                    return item;
                }).ToList();
            }
        }

        private static Dictionary<string, object> GetValues(AccessItem item, AccessItemsContext context)
        {
            var values = new Dictionary<string, object>
            {
                { "ServiceReqTemplateLink_RecID", item.ServiceReqTemplateLink },
                { "CanView", item.CanView },
                { "CanSubscribe", item.CanSubscribe },
                { "CanCopy", item.CanCopy },
                { "CanEdit", item.CanEdit },
                { "CanDelete", item.CanDelete },
                { "CanPublish", item.CanPublish }
            };
            // A null RelatedObjects adds nothing. A relationship name the context does not know,
            // or one without a foreign key field, throws. For example, an entry keyed by a known
            // relationship with value X sets that relationship's foreign key field to X.
            foreach (var related in item.RelatedObjects ?? new Dictionary<string, object>())
            {
                IRelationshipMetaData relationship;
                if (!context.Relationships.TryGetValue(related.Key, out relationship) || string.IsNullOrEmpty(relationship.ForeignKey?.FKField))
                    throw new ArgumentException("Access items have no relationship " + related.Key + ".", nameof(item));
                values[relationship.ForeignKey.FKField] = related.Value;
            }
            return values;
        }

        private static void ThrowOnErrors(SaveResponseErrors errors)
        {
            // Turns the collected save errors into an exception that carries their message text.
            if (errors.HasErrors())
                throw new InvalidOperationException(errors.GetMessageText());
        }

        private static bool IsOrgUnitRelationship(string relationship)
        {
            // A substring match that ignores case, so any relationship name containing the word
            // qualifies, not only an exact name.
            return relationship != null && relationship.IndexOf("OrganizationalUnit", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsLocationRelationship(string relationship)
        {
            return relationship != null && relationship.IndexOf("Location", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static TreeViewSelectorElement ToTree(OrgUnit unit)
        {
            // Recurses through the sub units, treating a null child list as none. A node is a leaf
            // exactly when it has no children, and every node starts expanded.
            var children = (unit.lstSubCategories ?? new List<OrgUnit>()).Select(ToTree).ToList();
            return new TreeViewSelectorElement { RecId = unit.strRecId, text = unit.strName, leaf = children.Count == 0, expanded = true, children = children };
        }

        private static TreeViewSelectorElement ToTree(Location location)
        {
            // The same conversion for locations, using Items as the child list.
            var children = (location.Items ?? new List<Location>()).Select(ToTree).ToList();
            return new TreeViewSelectorElement { RecId = location.RecId, text = location.Name, leaf = children.Count == 0, expanded = true, children = children };
        }
    }
}
