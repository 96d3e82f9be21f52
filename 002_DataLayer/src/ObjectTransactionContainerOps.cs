/*
 * Works out the extra object operations that a transaction's pending operations imply for related
 * records. CheckContainers reads the active ops from an IObjectOpContainer and builds one table
 * dependency graph, only when first needed. For each op it walks the tables that op notifies,
 * resolves each relationship to its metadata, and then adds update ops for related records,
 * cascades deletes with Unlink link ops, or follows a link selector to the newly linked record.
 * Weak relationships enter the graph only when a table being deleted is tied to enabled business
 * rules or object instance triggers. HasActiveOp keeps the same record id from being queued twice.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;
using SaaS.Shared.Expressions.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DataLayer.ObjectGraph;
using DataLayer.Transaction;
using ServiceManager.Logging;
using DataLayer.Extensions;

namespace DataLayer
{
    internal static class ObjectTransactionContainerOps
    {
        private static readonly LogAccess _logger = new LogAccess();

        #region Public methods

        /// <summary>
        /// Wraps the transaction and the caller's explicit refer ops in a container. The
        /// container's constructor drops any refer op whose IsCheckContainersEnabled is false.
        /// </summary>
        public static IEnumerable<ObjectTransaction.ObjectOp> CheckContainers(ObjectTransaction transaction, params ObjectTransaction.ObjectOp[] referOps)
        {
            return CheckContainers(new ObjectTransactionOpContainer(transaction, referOps));
        }

        /// <summary>
        /// Returns only the derived ops. CreateNewUnlinkOp can still add link ops to ops that are
        /// already in the transaction.
        /// </summary>
        public static List<ObjectTransaction.ObjectOp> CheckContainers(IObjectOpContainer containerContext)
        {
            var sessionContext = containerContext.SessionContext;
            var connection = containerContext.Connection;
            var activeOps = containerContext.GetActiveOps();
            // Filled at most once. Because of the && short-circuit in the filter, the rule query
            // runs only when a weak relationship's source table has an active Delete op.
            HashSet<string> allTableRefsFromRules = null;
            // Strong relationships always pass. A weak one passes only if its source table t is
            // being deleted and some rule table ref is a prefix of rt's TableRef, or the reverse.
            // For example, a rule ref "A#" matches a related ref "A#B".
            var filter = new ObjectGraphBuilder.RelationshipFilter((t, rt, r) =>
            {
                if (r.Binding == RelationshipBinding.Strong) return true;
                // filter out weak relations if the target has no explicit delete operation on it.
                return
                    activeOps.Any(op => op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete && op.Table.TableRef == t.TableRef) &&
                    (allTableRefsFromRules ?? (allTableRefsFromRules = GetAllRuleTableRefs(activeOps.Select(op => op.Table).Distinct(), connection))).Any(tableRef => rt.TableRef.StartsWith(tableRef) || tableRef.StartsWith(rt.TableRef));
            });
            // Built lazily, so a batch made only of strong parented unlinks never queries metadata
            // for the graph.
            ObjectNodeGraph graph = null;
            // The call below adds at most one update op for a transaction op holding a strong
            // Unlink link op, because FindOp returns only the first match.
            var newOps = new List<ObjectTransaction.ObjectOp>();
            // Unlink, find the ops with a transparent link
            FindAndAddUpdateOp(containerContext, o => o.LinkOps.Any(l => l.OpKind == LinkOp.Kind.Unlink && l.Relationship != null && l.Relationship.Binding == RelationshipBinding.Strong), activeOps, newOps);
            // A strong unlink with a parent only marks the parent as updated. Every other op
            // propagates through the dependency graph.
            foreach (var op in activeOps)
            {
                // Unlink from a parented record, which is not transparent, must record an update of the parent
                if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Unlink && op.ParentId != null && op.Relationship != null && op.Relationship.Binding == RelationshipBinding.Strong)
                {
                    // FindOp searches only the transaction's own ops, so a parent known only as an
                    // explicit refer op is not found and nothing is added.
                    FindAndAddUpdateOp(containerContext, o => o.Id == op.ParentId, activeOps, newOps);
                }
                else
                {
                    // The graph covers the distinct table refs of all active ops, so one build
                    // serves every op in the loop.
                    if (graph == null)
                        graph = ObjectGraphBuilder.BuildDependencyGraph(activeOps.Select(o => o.Table.TableRef).Distinct(), sessionContext, connection, filter);
                    // Notified tables come sorted so that a longer table ref is processed before
                    // any ref that is a prefix of it.
                    foreach (var rr in GetNotifiedObjectsAndRelationships(op.Table, graph))
                    {
                        var notifiedObjectRelationships = rr.Value;
                        // Used only when several relationships lead to the same notified table. It
                        // lets a later relationship sharing an already handled plain foreign key
                        // be skipped, so the same related records are not handled twice.
                        var neededFKs = (notifiedObjectRelationships.Count > 1) ? new List<IForeignKeyFields>() : null;
                        // Deletes notify along every relationship. Other op kinds notify only
                        // along contains relationships.
                        foreach (var relInfo in notifiedObjectRelationships.Where(r => op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete || r.IsContains))
                        {
                            // The key is a dotted path that starts with the related table ref, and
                            // the value is the relationship metadata seen from op's table.
                            var rel = GetCounterpartRelationship(relInfo.RelationshipDesignerName, op, rr, connection, sessionContext);
                            var relMeta = rel.Value;
                            // Relationships that have a condition or no foreign key are always
                            // processed. Only plain foreign keys are checked for duplicates.
                            if (neededFKs == null || relMeta.Condition != null || relMeta.ForeignKey == null || !neededFKs.Any(fk => fk.Equals(relMeta.ForeignKey)))
                            {
                                string fieldName;
                                // Only the table part of the path is used, to load the related
                                // table's metadata.
                                var tableRef = SearchConditionParser.ParseTableName(rel.Key, out fieldName);
                                var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, connection);
                                if (relInfo.IsLinkSelector)
                                {
                                    // A link selector yields at most one op, for the record the op
                                    // now points at, and only if that id is not already active.
                                    var newOp = GetNewOpForLinkSelector(op, relMeta, relatedTableMeta, containerContext);
                                    if (newOp != null && !HasActiveOp(newOp.Id, activeOps, newOps)) newOps.Add(newOp);
                                }
                                else
                                {
                                    // Avoid re-entrancy for containership notification when the reference notification presents
                                    if (!(op.OpKind == ObjectTransaction.ObjectOp.Kind.Update && relInfo.IsContains && relInfo.IsSlave))
                                        AddNewRelatedObjectOps(op, relMeta, relatedTableMeta, containerContext, newOps);
                                }
                                // Records the foreign key only when it is a complete,
                                // unconditioned field pair, which is the same kind the check above
                                // can skip.
                                if (neededFKs != null && relMeta.Condition == null && relMeta.ForeignKey != null && relMeta.ForeignKey.FKField != null && relMeta.ForeignKey.PKField != null)
                                    neededFKs.Add(relMeta.ForeignKey);
                            }
                        }
                    }
                }
            }
            return newOps;
        }

        /// <summary>
        /// Runs the related-record query directly with an explicit connection and session, without
        /// an op container.
        /// </summary>
        internal static IEnumerable<KeyValuePair<string, string>> GetRelatedObjectIds(string recId, ITableMetaData table, string relTag, ITableMetaData relTable, IConnection connection, ISessionContext sessionContext)
        {
            return ObjectTransactionOpContainer.GetRelatedObjectIds(recId, table, relTag, relTable, connection, sessionContext);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Turns the first transaction op that matches the predicate into a fresh Update op on the
        /// same id and table, unless that id is already active.
        /// </summary>
        private static void FindAndAddUpdateOp(IObjectOpContainer containerContext, Func<ObjectTransaction.ObjectOp, bool> predicate, IEnumerable<ObjectTransaction.ObjectOp> ops, List<ObjectTransaction.ObjectOp> newOps)
        {
            var op = containerContext.FindOp(predicate);
            if (op == null) return;
            var newOp = CreateNewUpdateOp(op.Id, op.Table, containerContext.ObjectTransaction);
            if (!HasActiveOp(newOp.Id, ops, newOps)) newOps.Add(newOp);
        }

        /// <summary>
        /// Resolves a relationship by designer name from op's side. It first looks on op's own
        /// table. If that fails, it looks on the notified table and reverses the match toward op's
        /// table. Both failures throw.
        /// </summary>
        private static KeyValuePair<string, IRelationshipMetaData> GetCounterpartRelationship(string relationshipName, ObjectTransaction.ObjectOp op, KeyValuePair<string, List<ObjectRelationshipInfo>> relInfo, IConnection connection, ISessionContext sessionContext)
        {
            // Receives the relationship path from the lookup, which becomes the returned key on a
            // direct hit.
            string _;
            var relMeta = op.Table.FindRelationshipByDesignerName(sessionContext, relationshipName, out _);
            if (relMeta != null)
                return new KeyValuePair<string, IRelationshipMetaData>(_, relMeta);

            // When the notified table is op's own table, there is no other side to search, so a
            // miss is fatal here.
            if (op.Table.Is(relInfo.Key))
                throw new ObjectTransactionException(S._E("Unable to find relationship {0} in {1}.", relationshipName, op.Table.DesignerName));
            // If no exact match, check reverse relationship designer name
            var notifiedTableMeta = Meta.Readonly.Get<ITableMetaData>(relInfo.Key, sessionContext, connection);
            var notifiedRelMeta = notifiedTableMeta.FindRelationshipByDesignerName(sessionContext, relationshipName, out _);
            // System generated relationships don't need to define reversed relationship so as to avoid circular dependency / infinite loop in Generated classes
            if (notifiedRelMeta == null || !ObjectGraphBuilder.GetReversedRelationship(notifiedRelMeta, op.Table, sessionContext, connection, out var reversedRelMeta))
                throw new ObjectTransactionException(S._E("Cannot create reversed relationship for '{0}' in '{1}'.", relationshipName, notifiedTableMeta.DesignerName));
            // The key is built as "notifiedTableRef.tag" so ParseTableName in the caller can
            // recover the notified table. For example, "A#" and tag "x" give "A#.x".
            return new KeyValuePair<string, IRelationshipMetaData>(notifiedTableMeta.TableRef + "." + reversedRelMeta.Tag, reversedRelMeta);
        }

        /// <summary>
        /// Collects every table related to the node and sorts the entries. The node must be in the
        /// graph, or the method throws.
        /// </summary>
        private static List<KeyValuePair<string, List<ObjectRelationshipInfo>>> GetNotifiedObjectsAndRelationships(ITableMetaData tableMeta, ObjectNodeGraph graph)
        {
            ObjectNode node;
            if (!graph.TryGetValue(tableMeta.TableRef, out node)) throw new Exception("Invalid object graph.");
            var notifiedObjectRels = new Dictionary<string, List<ObjectRelationshipInfo>>();
            AddRelationships(node, notifiedObjectRels);
            var sortedObjectRels = notifiedObjectRels.ToList();
            // If one key is a case-insensitive prefix of the other, the longer key sorts first:
            // "A#B" comes before "A#" because "A#B" starts with "A#" and returns -1. Otherwise
            // keys are compared ordinally, ignoring case.
            sortedObjectRels.Sort((obj1, obj2) =>
            {
                 var key1 = obj1.Key;
                var key2 = obj2.Key;
                if (!key1.Equals(key2, StringComparison.OrdinalIgnoreCase))
                {
                    if (key1.StartsWith(key2, StringComparison.OrdinalIgnoreCase))
                        return -1;
                    if (key2.StartsWith(key1, StringComparison.OrdinalIgnoreCase))
                        return 1;
                }
                return string.Compare(key1, key2, StringComparison.OrdinalIgnoreCase);
            });
            return sortedObjectRels;
        }

        /// <summary>
        /// Fills the dictionary in a fixed order: slave relationships first, then master link
        /// selectors, then master contains. Master relationships with neither flag are left out.
        /// </summary>
        private static void AddRelationships(ObjectNode node, Dictionary<string, List<ObjectRelationshipInfo>> notifiedObjectRels)
        {
            foreach (var slaveNode in node.Slaves)
            {
                var tableRef = slaveNode.Key.TableRef;
                foreach (var rel in slaveNode.Value)
                {
                    AddRelationshipToDict(notifiedObjectRels, tableRef, rel);
                }
            }
            // If the relationship is a link selector make sure the notification if given before a contains notification
            foreach (var m in node.Masters)
            {
                var tableRef = m.Key.TableRef;
                foreach (var rel in m.Value)
                {
                    if (rel.IsLinkSelector)
                        AddRelationshipToDict(notifiedObjectRels, tableRef, rel);
                }
            }
            foreach (var m in node.Masters)
            {
                var tableRef = m.Key.TableRef;
                foreach (var rel in m.Value)
                {
                    if (rel.IsContains)
                        AddRelationshipToDict(notifiedObjectRels, tableRef, rel);
                }
            }
        }

        /// <summary>
        /// Expands every table to all of its table refs before querying the rule tables.
        /// </summary>
        private static HashSet<string> GetAllRuleTableRefs(IEnumerable<ITableMetaData> tableList, IConnection connection)
        {
            return GetAllRuleTableRefs(tableList.SelectMany(t => t.AllTableRefs()), connection);
        }

        /// <summary>
        /// Unions the refs found in the business rules table and the object instance triggers table
        /// into one set.
        /// </summary>
        private static HashSet<string> GetAllRuleTableRefs(IEnumerable<string> allTableRefs, IConnection connection)
        {
            var ruleTableRefs = new HashSet<string>();
            CollectTableRefsFromRules(ruleTableRefs, allTableRefs, "Frs_def_businessrules", connection);
            CollectTableRefsFromRules(ruleTableRefs, allTableRefs, "Frs_data_objectinstancetriggers", connection);
            return ruleTableRefs;
        }

        /// <summary>
        /// Adds both TableRef and OtherTableRef of every enabled rule row that mentions any of the
        /// given refs in either column.
        /// </summary>
        private static void CollectTableRefsFromRules(HashSet<string> ruleTableRefs, IEnumerable<string> objectTableRefs, string ruleTableName, IConnection connection)
        {
            // Returns early because BuildBusinessRuleWhere yields null for an empty list.
            if (!objectTableRefs.Any()) return;
            using (var q = new Query())
            {
                q.Connection = connection;
                q.AddFields("TableRef", "OtherTableRef");
                q.AddTable(ruleTableName);
                q.AddWhere((Record r) => r.tf["Disable"] == false);
                var expr = BuildBusinessRuleWhere(objectTableRefs);
                q.AddWhere(expr);
                foreach (Record r in q)
                {
                    var tableRef = r.tf["TableRef"].GetString();
                    var relTableRefName = r.tf["OtherTableRef"].GetString();
                    // Empty column values are skipped, so the set holds only real table refs.
                    if (!string.IsNullOrEmpty(tableRef)) ruleTableRefs.Add(tableRef);
                    if (!string.IsNullOrEmpty(relTableRefName)) ruleTableRefs.Add(relTableRefName);
                }
            }
        }

        /// <summary>
        /// ORs together one "TableRef == x or OtherTableRef == x" test per ref. For ["A#","B#"], a
        /// row matches if either column equals "A#" or "B#". Each lambda captures its own foreach
        /// variable, so every ref stays distinct. An empty input returns null.
        /// </summary>
        private static Expression<Func<Record, bool>> BuildBusinessRuleWhere(IEnumerable<string> allTableRefs)
        {
            Expression<Func<Record, bool>> expr = null;

            foreach (var tableRef in allTableRefs)
            {
                if (expr == null)
                    expr = r => r.tf["TableRef"] == tableRef || r.tf["OtherTableRef"] == tableRef;
                else
                    expr = expr.Or(r => r.tf["TableRef"] == tableRef || r.tf["OtherTableRef"] == tableRef);
            }
            return expr;
        }

        /// <summary>
        /// Groups relationships by table ref and ignores a second relationship with the same
        /// designer name for that table.
        /// </summary>
        private static void AddRelationshipToDict(Dictionary<string, List<ObjectRelationshipInfo>> relsByObject, string tableRef, ObjectRelationshipInfo relInfo)
        {
            List<ObjectRelationshipInfo> relInfoList;
            if (!relsByObject.TryGetValue(tableRef, out relInfoList))
            {
                relsByObject[tableRef] = relInfoList = new List<ObjectRelationshipInfo>();
            }
            if (relInfoList.Find(r => r.RelationshipDesignerName == relInfo.RelationshipDesignerName) == null)
                relInfoList.Add(relInfo);
        }

        /// <summary>
        /// Queues an Update op for each record reachable from op through relMeta that is not yet
        /// active. A Delete also adds an Unlink and can cascade into a Delete. Related-field query
        /// errors are logged and produce no ops. Field-not-found errors are logged, but ops added
        /// before the error stay in targetOps.
        /// </summary>
        private static void AddNewRelatedObjectOps(ObjectTransaction.ObjectOp op, IRelationshipMetaData relMeta, ITableMetaData relatedTableMeta, IObjectOpContainer containerContext, List<ObjectTransaction.ObjectOp> targetOps)
        {
            // Unlink ops never propagate to related records here.
            if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Unlink) return;
            // RealId is preferred because the query matches on the stored primary key.
            var id = op.RealId ?? op.Id;
            try
            {
                IEnumerable<KeyValuePair<string, string>> relatedObjectIds;
                try
                {
                    relatedObjectIds = containerContext.GetRelatedObjectIds(id, op.Table, relMeta.Tag, relatedTableMeta);
                }
                catch (ObjectQueryRelatedFieldException ex)
                {
                    var lc = containerContext.SessionContext != null ? LoggingContext.FromSessionContext(containerContext.SessionContext) : LoggingContext.FromHttpContext(containerContext.SessionContext.GetHttpContext());
                    _logger.LogError("DAT-LYR-001000", SubSystemID.DAT, lc, ex);
                    return;

                }
                // The Where filter runs lazily against the growing targetOps. A related id already
                // queued earlier in this loop is therefore skipped, and GetActiveOps is called
                // again for each item.
                foreach (var p in relatedObjectIds.Where(p => !HasActiveOp(p.Value, containerContext.GetActiveOps(), targetOps)))
                {
                    var relatedTableRef = p.Key;
                    var relatedId = p.Value;
                    // The parameter is reused across items, so metadata is reloaded only when the
                    // related table ref changes. This happens, for example, for each subtype of a
                    // categorized base.
                    if (relatedTableMeta == null || relatedTableRef != relatedTableMeta.TableRef) //need to query the related object type
                    {
                        relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relatedTableRef, containerContext.SessionContext, containerContext.Connection);
                    }
                    if (relatedTableMeta != null)
                    {
                        var newOp = CreateNewUpdateOp(relatedId, relatedTableMeta, containerContext.ObjectTransaction);
                        if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete)
                        {
                            // Records the Unlink on one of the two ops, depending on the
                            // relationship's direction.
                            CreateNewUnlinkOp(newOp, op, relMeta.Tag, containerContext); 
                            // Only strong, bidirectional relationships that do not prevent
                            // deletion turn the related record's Update into a Delete.
                            if (relMeta.Binding == RelationshipBinding.Strong && relMeta.Direction == RelationshipDirection.Bidirectional && !relMeta.HerePreventDelete) //delete cascading //reversed side relationship cannot issue a strong delete
                            {
                                newOp.OpKind = ObjectTransaction.ObjectOp.Kind.Delete;
                                var deleteStatement = new ObjectDelete(containerContext.SessionContext);
                                deleteStatement.AddTable(newOp.Table.TableRef);
                                newOp.Statement = deleteStatement;
                                // A purge delete cascades as a purge, both on the op flag and on
                                // its delete statement.
                                if (op.IsPurgeDelete)
                                {
                                    newOp.IsPurgeDelete = true;
                                    ((ObjectDelete)newOp.Statement).MarkAsPurge();
                                }
                            }
                        }
                        // The related record is queued even when the delete does not cascade, so
                        // it is still notified as updated.
                        targetOps.Add(newOp);
                    }
                }
            }
            catch (ObjectQueryFieldNotFoundException fieldEx)
            {
                var lc = containerContext.SessionContext != null ? LoggingContext.FromSessionContext(containerContext.SessionContext) : LoggingContext.FromHttpContext(containerContext.SessionContext.GetHttpContext());
                _logger.LogError("DAT-LYR-001001", SubSystemID.DAT, lc, fieldEx, string.Format("Error while retrieving related objects for '{0}' from '{1}' via relationship '{2}'.", op.Table.DesignerName, relatedTableMeta.DesignerName, relMeta.DesignerName));
            }
        }

        /// <summary>
        /// Adds an Unlink link op to one op that points at the other. It looks up the relationship
        /// from parentOp's table toward childOp's table by tag and throws if none exists.
        /// </summary>
        private static void CreateNewUnlinkOp(ObjectTransaction.ObjectOp op, ObjectTransaction.ObjectOp otherOp, string relationshipTag, IObjectOpContainer containerContext)
        {
            var childOp = op;
            var parentOp = otherOp;
            var relMeta = parentOp.Table.FindRelationship(containerContext.SessionContext, childOp.Table, relationshipTag);
            if (relMeta == null)
                throw new ObjectTransactionException(S._E("Relationship between {0} and {1} with internal reference name '{2}' cannot be found in {0}.", parentOp.Table.DesignerName, childOp.Table.DesignerName, relationshipTag));
            // For a reversed-direction relationship, it takes the relationship from the other side
            // and swaps the two ops, so the Unlink is kept on the master op.
            if (!relMeta.IsNormalDirection())
            {
                IRelationshipMetaData r;
                // A self relationship cannot be reversed by a table lookup. When no reverse self
                // relationship exists, an info entry is logged and the original relationship is
                // kept.
                if (relMeta.IsSelfRelationship(parentOp.Table))
                {
                    r = relMeta.FindReverseSelfRelationship(parentOp.Table, containerContext.SessionContext);
                    if (r == null)
                    {
                        var lc = containerContext.SessionContext != null ? LoggingContext.FromSessionContext(containerContext.SessionContext) : LoggingContext.FromHttpContext(containerContext.SessionContext.GetHttpContext());
                        _logger.LogInfo($"{ErrorCode.LDAP_ERROR}", SubSystemID.SRV_RULE, lc, $"Unable to find reverse relationship for {op.Table.DesignerName}.{relMeta.DesignerName}.");
                        r = relMeta;
                    }
                }
                else
                    r = childOp.Table.FindRelationship(containerContext.SessionContext, parentOp.Table, relationshipTag);
                if (r == null)
                    throw new ObjectTransactionException(S._E("Unable to find reverse relationship {0} between {1} and {2}.", relMeta.DesignerName, childOp.Table.DesignerName, parentOp.Table.DesignerName));
                relMeta = r;
                // Swap so as to record Unlink in MasterOp
                var tempOp = childOp;
                childOp = parentOp;
                parentOp = tempOp;
            }
            // Skips adding a second Unlink for the same target id and relationship tag.
            if (!parentOp.LinkOps.Any(o => o.OpKind == LinkOp.Kind.Unlink && o.TargetId == childOp.Id && o.Relationship.Tag == relMeta.Tag))
            {
                containerContext.ObjectTransaction.TraceLinkOp(LinkOp.Kind.Unlink, parentOp, childOp, relMeta.DesignerName);
                parentOp.LinkOps.Add(new LinkOp
                {
                    IsSaveReady = true,
                    IsConstraintFieldsAssigned = false,
                    OpKind = LinkOp.Kind.Unlink,
                    Relationship = relMeta,
                    TargetId = childOp.Id
                });
            }
        }

        /// <summary>
        /// Existing ops count by Id or RealId whatever their kind. New ops count by Id only, and
        /// only if they are not Refer ops.
        /// </summary>
        private static bool HasActiveOp(string id, IEnumerable<ObjectTransaction.ObjectOp> existingOps, IEnumerable<ObjectTransaction.ObjectOp> newOps)
        {
            return existingOps.Any(op => op.Id == id || op.RealId == id) || newOps.Any(op => op.Id == id && IsActiveOp(op));
        }

        private static bool IsActiveOp(ObjectTransaction.ObjectOp op)
        {
            return !(op.OpKind == ObjectTransaction.ObjectOp.Kind.Refer);
        }

        // The original link is no longer valid if the typeSelector or relationship tag is changed. Need to find the new linked object.
        // The new object's typeSelector has to match with the one loaded in relationship op.
        private static ObjectTransaction.ObjectOp GetNewOpForLinkSelector(ObjectTransaction.ObjectOp op, IRelationshipMetaData relMeta, ITableMetaData relatedTableMeta, IObjectOpContainer containerContext)
        {
            // Returns null when the foreign key is empty or points back at op's own record.
            var newRelatedId = containerContext.GetValueFromOp(op, relMeta.ForeignKey.FKField) as string;
            var id = op.RealId ?? op.Id;
            if (string.IsNullOrEmpty(newRelatedId) || newRelatedId == id) return null;
            // The category value names the type of the newly linked record and decides which table
            // metadata the new op uses.
            var newRelatedTableRef = containerContext.GetValueFromOp(op, relMeta.ForeignKey.FKCategoryField) as string;
            ITableMetaData concreteObject = null;
            // An impersonation target is swapped for the concrete composite table, but only if
            // that table declares relatedTableMeta's ref among its contracts.
            var mayGetConcreteObject = relatedTableMeta.ObjectType == ObjectType.Impersonation && CategoryImplementsContract(newRelatedTableRef, relatedTableMeta.TableRef, containerContext, out concreteObject);
            if (mayGetConcreteObject)
                relatedTableMeta = concreteObject;
            var category = TableRefToCategory(relatedTableMeta.TableRef);
            // Outside the composite case, the new category must equal the relationship's category
            // or be a dotted parent or child of it. For example, "A" and "A.B" match, while "A"
            // and "AB" return null.
            if (!mayGetConcreteObject && newRelatedTableRef != null && newRelatedTableRef != category && !newRelatedTableRef.StartsWith(category + ".", StringComparison.OrdinalIgnoreCase) && !category.StartsWith(newRelatedTableRef + ".", StringComparison.OrdinalIgnoreCase))
                return null;
            // A categorized base target is narrowed to the subtype table for the new category when
            // that table exists.
            if (relatedTableMeta.ObjectType == ObjectType.CategorizedBase && newRelatedTableRef != null && !newRelatedTableRef.Equals(category, StringComparison.OrdinalIgnoreCase))
            {
                var newRelatedTableMeta = Meta.Readonly.Get<ITableMetaData>(CategoryToTableRef(newRelatedTableRef), containerContext.SessionContext, containerContext.Connection);
                if (newRelatedTableMeta != null)
                    relatedTableMeta = newRelatedTableMeta;
            }
            if (relatedTableMeta == null)
                return op;
            // The op is for the new target id, so the newly linked record gets notified.
            var newOp = CreateNewUpdateOp(newRelatedId, relatedTableMeta, containerContext.ObjectTransaction);
            if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete)
                CreateNewUnlinkOp(newOp, op, relMeta.Tag, containerContext);
            return newOp;
        }

        /// <summary>
        /// Returns true only when the category resolves to a composite instance table listing the
        /// contract ref, ignoring case. On false, concreteObject may still hold the loaded table.
        /// </summary>
        private static bool CategoryImplementsContract(string category, string contractTableRef, IObjectOpContainer containerContext, out ITableMetaData concreteObject)
        {
            concreteObject = null;
            if (string.IsNullOrEmpty(category))
                return false;
            var tableRef = CategoryToTableRef(category);
            concreteObject = Meta.Readonly.Get<ITableMetaData>(tableRef, containerContext.SessionContext, containerContext.Connection);
            if (concreteObject == null)
                return false;
            return concreteObject.ObjectType == ObjectType.CompositeInstance && concreteObject.CompositeContracts.Any(ct => ct.Equals(contractTableRef, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Turns "A.B" into "A#B" and "A" into "A#".
        /// </summary>
        private static string CategoryToTableRef(string tableCategory)
        {
            if (tableCategory.Contains('.')) return tableCategory.Replace('.', '#');
            return tableCategory + "#";
        }

        /// <summary>
        /// Reverses CategoryToTableRef: "A#" becomes "A" and "A#B" becomes "A.B".
        /// </summary>
        private static string TableRefToCategory(string tableRef)
        {
            if (tableRef.EndsWith("#"))
                return tableRef.Substring(0, tableRef.Length - 1);
            return tableRef.Replace('#', '.');
        }

        /// <summary>
        /// Sets RealId to the same id, so HasActiveOp and later lookups match the op by either
        /// field.
        /// </summary>
        private static ObjectTransaction.ObjectOp CreateNewUpdateOp(string id, ITableMetaData tableMeta, ObjectTransaction transaction)
        {
            string tableRef = tableMeta.TableRef;
            var newOp = new ObjectTransaction.ObjectOp(ObjectTransaction.ObjectOp.Kind.Update, id, tableRef, transaction) { RealId = id };
            newOp.Statement.AddTable(tableRef);
            return newOp;
        }

        #endregion

        #region ObjectTransactionOpContainer

        /// <summary>
        /// Serves CheckContainers from a live ObjectTransaction plus extra explicit refer ops
        /// supplied by the caller.
        /// </summary>
        public class ObjectTransactionOpContainer : IObjectOpContainer
        {
            private readonly ObjectTransaction _transaction;
            /// <summary>
            /// Where is deferred, so the IsCheckContainersEnabled filter is applied again each time
            /// GetActiveOps enumerates it.
            /// </summary>
            private readonly IEnumerable<ObjectTransaction.ObjectOp> _referOps;

            public ObjectTransactionOpContainer(ObjectTransaction transaction, params ObjectTransaction.ObjectOp[] referOps)
            {
                _transaction = transaction;
                _referOps = referOps.Where(o => o.IsCheckContainersEnabled);
            }

            public IEnumerable<ObjectTransaction.ObjectOp> GetActiveOps()
            {
                // Returns a new list on each call. It starts with the transaction's enabled
                // non-Refer ops, then adds explicit refer ops that none of those match by Id or by
                // a non-empty RealId.
                var activeOps = _transaction.Ops.Values.Where(op => op.OpKind != ObjectTransaction.ObjectOp.Kind.Refer && op.IsCheckContainersEnabled).ToList();
                foreach (var explictOp in _referOps.Where(explictOp => !activeOps.Any(op => op.Id == explictOp.Id || (!string.IsNullOrEmpty(explictOp.RealId) && op.RealId == explictOp.RealId)))) activeOps.Add(explictOp);
                return activeOps;
            }

            public ObjectTransaction.ObjectOp FindOp(Func<ObjectTransaction.ObjectOp, bool> predicate)
            {
                // Searches only the transaction's ops, never the explicit refer ops.
                return _transaction.Ops.Values.FirstOrDefault(predicate);
            }

            public IConnection Connection { get { return _transaction.GetConnection(); } }

            public ObjectTransaction ObjectTransaction { get { return _transaction; } }

            public ISessionContext SessionContext { get { return _transaction.SessionContext; } }

            public object GetValueFromOp(ObjectTransaction.ObjectOp op, string fieldName)
            {
                // Makes sure the referred id and category values are present for every link field
                // of the table, not just the requested field, before reading the value.
                foreach (var linkFieldMeta in op.Table.Fields.Values.Where(f => f.Link != null))
                {
                    op.EnsureReferredValueForField(linkFieldMeta.Link.LinkIdFieldRef);
                    op.EnsureReferredValueForField(linkFieldMeta.Link.LinkCategoryFieldRef);
                }
                var val = op.GetValue(fieldName);
                return val;
            }

            public IEnumerable<KeyValuePair<string, string>> GetRelatedObjectIds(string recId, ITableMetaData table, string relTag, ITableMetaData relTable)
            {
                return GetRelatedObjectIds(recId, table, relTag, relTable, Connection, SessionContext);
            }

            /// <summary>
            /// Queries the related table joined through relTag from the record with primary key
            /// recId. It returns pairs of related table ref and related primary key.
            /// </summary>
            internal static List<KeyValuePair<string, string>> GetRelatedObjectIds(string recId, ITableMetaData table, string relTag, ITableMetaData relTable, IConnection connection, ISessionContext sessionContext)
            {
                var relatedObjectIds = new List<KeyValuePair<string, string>>();
                using (var q = new ObjectQuery(sessionContext) { Connection = connection})
                {
                    var t = q.AddTable(table.TableRef);
                    var rt = q.AddRelatedTable(null, relTable.TableRef, t, relTag);
                    q.AddField(rt.TableKey, relTable.PrimaryKeyFieldRef);
                    // Categorized bases also select the type selector, so each row can be given
                    // its subtype's table ref.
                    if (relTable.ObjectType == ObjectType.CategorizedBase)
                        q.AddField(rt.TableKey, relTable.TypeSelectorFieldRef);
                    q.AddWhere((Record r) => r.of[t, table.PrimaryKeyFieldRef] == recId);
                    foreach (Record r in q)
                    {
                        var relRecId = r.of[rt, relTable.PrimaryKeyFieldRef].GetString();
                        var relRecTableRef = relTable.TableRef;
                        if (relTable.ObjectType == ObjectType.CategorizedBase)
                        {
                            var relRecCat = r.of[rt, relTable.TypeSelectorFieldRef].GetString();
                            // Appends the category unless the ref already ends with it. For
                            // example, base "A#" with selector "B" gives "A#B", and "A#B" stays
                            // unchanged.
                            if (!relRecTableRef.EndsWith(relRecCat)) relRecTableRef += relRecCat;
                        }
                        relatedObjectIds.Add(new KeyValuePair<string, string>(relRecTableRef, relRecId));
                    }
                }
                return relatedObjectIds;
            }
        }

        #endregion

        #region IObjectOpContainer

        /// <summary>
        /// Gives CheckContainers its ops, metadata access, value reads and related-record queries,
        /// so it can run against something other than a plain ObjectTransaction.
        /// </summary>
        public interface IObjectOpContainer
        {
            IEnumerable<ObjectTransaction.ObjectOp> GetActiveOps();

            ObjectTransaction.ObjectOp FindOp(Func<ObjectTransaction.ObjectOp, bool> predicate);

            IConnection Connection { get; }

            ISessionContext SessionContext { get; }

            ObjectTransaction ObjectTransaction { get; }

            object GetValueFromOp(ObjectTransaction.ObjectOp op, string fieldName);

            IEnumerable<KeyValuePair<string, string>> GetRelatedObjectIds(string recId, ITableMetaData table, string relTag, ITableMetaData relTable);
        }

        #endregion
    }
}
