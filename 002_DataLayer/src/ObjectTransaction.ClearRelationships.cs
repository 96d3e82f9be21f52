/*
 * Builds the delete statements that clear one relationship for a set of parent record IDs:
 * link-table rows for built-in relationships and contained child rows for record-bound ones.
 * ClearOneRelationship also evicts related entries from the materialized-record cache and forces
 * cache invalidation. It then passes the gathered child IDs to DeleteChildRecords, which appends a
 * Delete to the caller's list or, for the attachment table, loads attachment entities instead. The
 * Archival variants do no cache work and take IDs straight from recIds. For each Delete they also
 * produce a Query over the same table, with an aliased name, and collect both into concurrent
 * bags. Statements are only accumulated in caller-owned collections; the only database reads made
 * here are the attachment lookups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Principal;
using System.Text;
using Mindbox.Data.Linq;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using ServiceManager.DataLayer.Contract;
using ServiceManager.Logging;
using ServiceManager.Shared;
using ServiceManager.Shared.Enumerations;
using ServiceManager.Telemetry.Mindbox.MetricCounters;
using ServiceManager.Telemetry.Mindbox.MetricMeasures;
using ServiceManager.Telemetry.Mindbox.PagedMetrics;
using ServiceManager.Telemetry.Mindbox.ProfileLogging;
using ServiceManager.Utils.Logic.Record;
using ServiceManager.Utils.Logic.Table;
using DataValue = DataLayer.DataValue;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using FieldRef = System.String;

namespace DataLayer
{
    /// <summary>
    /// Provides a wrapper for data-layer object operations that allows for bulk operations 
    /// to be performed.  The object model only allows for single object inserts and updates 
    /// which is incredibly inefficient (as in 15m when it could have been 15s).
    /// </summary>
    /// <remarks>No transaction is active until calling <see cref="BeginTransaction"/>.</remarks>
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        /// <summary>
        /// Clears the relationship named by relationshipKey for every parent ID in recIds of table,
        /// appending work to deleteResult and deleteAttachments without running any delete.
        /// Record-bound relationships get their contained child rows removed. Other foreign-key
        /// relationships only get cache invalidation. A built-in relationship additionally gets a
        /// link-table delete, unless the child is an auditing table.
        /// </summary>
        private void ClearOneRelationship (
            List<string> recIds,
            ITableMetaData table,
            string relationshipKey,
            IRelationshipMetaData relMeta,
            Dictionary<string, AuditChangeDelete> auditChangeDeleteDictionary,
            List<Delete> deleteResult,
            List<Update> updateResult,
            List<AttachmentEntity> deleteAttachments)
        {
            // The child table comes from the key itself, and everything below works on that
            // child's metadata.
            string childTableRef = relationshipKey.TableRefFromRelationshipKey();

            var childTable = Meta.Readonly.Get<ITableMetaData>(childTableRef, SessionContext);

            // An auditing child table is left alone entirely; returning here also skips the
            // link-table delete at the end of the method.
            if (TableExtension.ChildTableIsAuditingTable(table, childTable))
            {
                return;
            }
            else if (relMeta.Binding == RelationshipBinding.Record)
            {
                var containedRecordsToDelete = new List<string>();

                // For a built-in relationship this becomes the child's primary key while
                // containedRecordsToDelete stays empty, so only the link-table delete at the end
                // applies to it.
                FieldRef childField = null;
                if (relMeta.Implementation == RelationshipImplementation.BuiltIn)
                {
                    childField = childTable.PrimaryKeyFieldRef;
                }
                else if (relMeta.ForeignKey != null && relMeta.ForeignKey.FKField != null)
                {
                    // In the IfInOtherRecord case no rows are queued; for each parent ID the
                    // cached relationship entry is cleared and the field-map cache entry for that
                    // ID is forced out, e.g. child ref X and field F give the path
                    // /TableMap_X/FieldMap_F.
                    relMeta.ForeignKey.FKField.IfInOtherRecord(fieldName =>
                    {
                        foreach (var id in recIds)
                        {
                            materializedRecordsCache.ClearRelatedRelationship(childTableRef, fieldName, id);

                            var subMap = $"/TableMap_{childTableRef}/FieldMap_{fieldName}";
                            CacheHelper.ForceInvalidateCache(subMap, id);
                        }
                    });

                    // In the IfInThisRecord case the rows to delete come from the materialized
                    // cache, not the database: only records it relates to a parent ID are queued,
                    // and a parent with no cached related records adds nothing.
                    relMeta.ForeignKey.FKField.IfInThisRecord(fieldName =>
                    {
                        childField = childTable.FieldNamesToRef[fieldName];

                        foreach (var id in recIds)
                        {
                            var relatedRecords = materializedRecordsCache.GetRelatedRecords(
                                childTableRef, fieldName, id);

                            if (relatedRecords != null)
                            {
                                foreach (var relRecord in relatedRecords)
                                {
                                    // The queued value is the record's childField value, the same
                                    // column DeleteChildRecords later filters on, so queue entries
                                    // and the delete filter agree.
                                    var childId = relRecord.GetValue(childField).ToString();

                                    // Each record is evicted and its record-map cache entry
                                    // invalidated before being queued, so the cache stops
                                    // returning a row that is about to be deleted.
                                    materializedRecordsCache.RemoveRecord(childTableRef, childId);

                                    var subMap = $"/TableMap_{childTableRef}/RecordMap_{childId}";
                                    CacheHelper.ForceInvalidateCache(subMap, childId);

                                    containedRecordsToDelete.Add(childId);
                                }
                            }
                        }
                    });
                }

                // Skipped when nothing was gathered, so DeleteChildRecords never receives an empty
                // list from here.
                if (containedRecordsToDelete.Count > 0)
                {
                    DeleteChildRecords(
                        childTableRef,
                        childTable.TableName,
                        childField,
                        containedRecordsToDelete,
                        deleteResult,
                        deleteAttachments);
                }
            }
            else if (relMeta.Implementation != RelationshipImplementation.BuiltIn &&
                     relMeta.ForeignKey != null && relMeta.ForeignKey.FKField != null)
            {
                // Foreign-key relationships that are neither record-bound nor built-in get the
                // same cache invalidation as the IfInOtherRecord step above and no row deletes.
                relMeta.ForeignKey.FKField.IfInOtherRecord(fieldName =>
                {
                    foreach (var id in recIds)
                    {
                        materializedRecordsCache.ClearRelatedRelationship(
                            childTableRef, fieldName, id);

                        var subMap = $"/TableMap_{childTableRef}/FieldMap_{fieldName}";
                        CacheHelper.ForceInvalidateCache(subMap, id);
                    }
                });
            }

            // Every built-in relationship that reaches this point gets its link-table rows
            // removed, whatever its binding.
            if (relMeta.Implementation == RelationshipImplementation.BuiltIn)
            {
                // Link table records that may not be tied to any specific record
                // will need to be removed.
                var deleteFusionLinkRecords = new Delete(String.IsNullOrEmpty(relMeta.LinkTableName)
                    ? "FusionLink" : relMeta.LinkTableName);
                deleteFusionLinkRecords.Connection = GetConnection();

                string linkFkField;

                // With a mapped link field, rows match on that one column against the parent IDs;
                // otherwise a row matches when either SourceID or TargetID is a parent ID, so
                // links in both directions are cleared.
                if (table.TryGetLinkTableFieldName(relMeta.LinkTableFieldMapping, out linkFkField))
                {
                    deleteFusionLinkRecords.AddWhere(r => SQLFunctions.In(r.tf[linkFkField], recIds));
                }
                else
                {
                    deleteFusionLinkRecords.AddWhere(r =>
                        SQLFunctions.In(r.tf["SourceID"], recIds) ||
                        SQLFunctions.In(r.tf["TargetID"], recIds));
                }

                // Only the default FusionLink table is narrowed to this relationship's rows by
                // RelationshipName; a named link table gets no such filter.
                if (String.IsNullOrEmpty(relMeta.LinkTableName))
                {
                    deleteFusionLinkRecords.AddWhere(r => r.tf["RelationshipName"] == relMeta.DesignerName);
                }

                // Queued for the caller, not executed here.
                deleteResult.Add(deleteFusionLinkRecords);
            }
        }
        /// <summary>
        /// Variant of ClearOneRelationship that touches no cache and has no cache-only branch for
        /// non-record-bound relationships. Each Delete is added to deleteQueryList together with a
        /// matching Query on queryListToDelete, and attachment deletes are gathered as queries in
        /// deleteAttachments.
        /// </summary>
        private void ClearOneRelationshipArchival (
                    List<string> recIds,
                    ITableMetaData table,
                    string relationshipKey,
                    IRelationshipMetaData relMeta,
                    Dictionary<string, AuditChangeDelete> auditChangeDeleteDictionary,
                    ref ConcurrentBag<Delete> deleteQueryList,
                    ref ConcurrentBag<Query> queryListToDelete,
                    ConcurrentBag<Query> deleteAttachments)
        {
            string childTableRef = relationshipKey.TableRefFromRelationshipKey();

            var childTable = Meta.Readonly.Get<ITableMetaData>(childTableRef, SessionContext);

            if (TableExtension.ChildTableIsAuditingTable(table, childTable))
            {
                return;
            }
            else if (relMeta.Binding == RelationshipBinding.Record)
            {
                var containedRecordsToDelete = new List<string>();

                FieldRef childField = null;
                if (relMeta.Implementation == RelationshipImplementation.BuiltIn)
                {
                    childField = childTable.PrimaryKeyFieldRef;
                }
                else if (relMeta.ForeignKey != null && relMeta.ForeignKey.FKField != null)
                {
                    relMeta.ForeignKey.FKField.IfInOtherRecord(fieldName =>
                    {

                    });

                    // Unlike ClearOneRelationship, no cache lookup is made: the parent IDs
                    // themselves are queued, so child rows are matched where childField equals a
                    // parent ID.
                    relMeta.ForeignKey.FKField.IfInThisRecord(fieldName =>
                    {
                        childField = childTable.FieldNamesToRef[fieldName];
                        containedRecordsToDelete.AddRange(recIds);
                    });
                }

                if (containedRecordsToDelete.Count > 0)
                {
                    DeleteChildRecordsArchival(
                        childTableRef,
                        childTable.TableName,
                        childField,
                        containedRecordsToDelete,
                        ref deleteQueryList,
                        ref queryListToDelete,
                        deleteAttachments);
                }
            }

            if (relMeta.Implementation == RelationshipImplementation.BuiltIn)
            {
                string aliasName = string.Empty;
                // Link table records that may not be tied to any specific record
                // will need to be removed.
                var deleteFusionLinkRecords = new Delete(String.IsNullOrEmpty(relMeta.LinkTableName)
                    ? "FusionLink" : relMeta.LinkTableName);
                deleteFusionLinkRecords.Connection = GetConnection();
                // q targets the same link table and carries the same filters as the Delete, giving
                // the caller a query over the rows the Delete will remove.
                Query q = new Query();
                q.Connection = GetConnection();

                if (q != null)
                {
                    // The alias is the link table's first letter plus the number of tables already
                    // on q; for FusionLink on a query with no tables that gives F0. The SourceID,
                    // TargetID and RelationshipName filters on q use it as a column prefix.
                    aliasName = $"{deleteFusionLinkRecords.m_table.TableName.Substring(0, 1)}{q.Tables.Count().ToString()}";
                    q.AddTable(new QuerySyntax.Table(deleteFusionLinkRecords.m_table.TableName, aliasName));
                }

                string linkFkField;

                if (table.TryGetLinkTableFieldName(relMeta.LinkTableFieldMapping, out linkFkField))
                {
                    deleteFusionLinkRecords.AddWhere(r => SQLFunctions.In(r.tf[linkFkField], recIds));
                    if (q != null)
                    {
                        q.AddWhere(r => SQLFunctions.In(r.tf[linkFkField], recIds));
                    }
                }
                else
                {
                    deleteFusionLinkRecords.AddWhere(r =>
                        SQLFunctions.In(r.tf["SourceID"], recIds) ||
                        SQLFunctions.In(r.tf["TargetID"], recIds));
                    if (q != null)
                    {
                        q.AddWhere(r =>
                              SQLFunctions.In(r.tf[aliasName + ".SourceID"], recIds) ||
                              SQLFunctions.In(r.tf[aliasName + ".TargetID"], recIds));
                    }
                }

                if (String.IsNullOrEmpty(relMeta.LinkTableName))
                {
                    deleteFusionLinkRecords.AddWhere(r => r.tf["RelationshipName"] == relMeta.DesignerName);
                    if (q != null)
                    {
                        q.AddWhere(r => r.tf[aliasName + ".RelationshipName"] == relMeta.DesignerName);
                    }
                }
                // ConcurrentBag keeps no order, so q and its Delete cannot be paired by position
                // when the bags are read.
                queryListToDelete.Add(q);
                deleteQueryList.Add(deleteFusionLinkRecords);
            }
        }

        /// <summary>
        /// Queues a delete of rows in childTableName whose childField matches an entry of
        /// recordsToDelete. When the child is the attachment table, it instead loads the matching
        /// attachments into deleteAttachments and queues no SQL. Callers in this file pass only
        /// non-empty lists.
        /// </summary>
        private void DeleteChildRecords(string childTableRef, string childTableName, string childField,
            IReadOnlyList<string> recordsToDelete,
            List<Delete> deleteResult, List<AttachmentEntity> deleteAttachments)
        {
            // Attachments are detected by the exact reference string; their RecId values are read
            // with a select that runs as AddRange enumerates it. Each row is then resolved to an
            // entity through GetAttachmentById on the same connection.
            if (childTableRef == "Attachment#")
            {
                var attachmentSelectQuery = new Query {Connection = GetConnection()};
                attachmentSelectQuery.AddTable(new QuerySyntax.Table("Attachment",
                    "a", null, null, null));
                attachmentSelectQuery.AddFields(new[]
                    {
                        "a.RecId",
                        "a.ATTACHNAME"
                    }
                );
                // One ID gets an equality filter and several get an IN filter; both select the
                // rows whose childField is in the list.
                if (recordsToDelete.Count == 1)
                {
                    attachmentSelectQuery.AddWhere(r =>
                        r.tf["a." + childField] == recordsToDelete[0]);
                }
                else
                {
                    attachmentSelectQuery.AddWhere(r =>
                        SQLFunctions.In(r.tf["a." + childField], recordsToDelete));
                }

                deleteAttachments.AddRange(attachmentSelectQuery.Select(r =>
                    AttachmentsController.GetAttachmentById(attachmentSelectQuery.Connection, r.tf["a.RecId"].GetString()))
                );

                // Returning here means nothing is added to deleteResult for attachments; removing
                // them is left to whoever consumes deleteAttachments.
                return;
            }

            // Delete from child table.
            var deleteContainedRecords = new Delete(childTableName) { Connection = GetConnection() };
            if (recordsToDelete.Count == 1)
            {
                deleteContainedRecords.AddWhere(r => r.tf[childField] == recordsToDelete[0]);
            }
            else
            {
                deleteContainedRecords.AddWhere(r => SQLFunctions.In(r.tf[childField], recordsToDelete));
            }

            deleteResult.Add(deleteContainedRecords);
        }
        /// <summary>
        /// Variant of DeleteChildRecords that queues rather than loads. For attachments it reads
        /// the matching RecIds now and adds one Query per row that deletes from Attachment by
        /// RECID. For other tables it adds a Delete and an aliased Query over the same rows to the
        /// two bags.
        /// </summary>
        private void DeleteChildRecordsArchival(string childTableRef, string childTableName, string childField,
            IReadOnlyList<string> recordsToDelete,
            ref ConcurrentBag<Delete> deleteQueryList, ref ConcurrentBag<Query> queryListToDelete,
            ConcurrentBag<Query> deleteAttachments)
        {
            if (childTableRef == "Attachment#")
            {
                var attachmentSelectQuery = new Query {Connection = GetConnection()};
                attachmentSelectQuery.AddTable(new QuerySyntax.Table("Attachment",
                    "a", null, null, null));
                attachmentSelectQuery.AddFields(new[]
                    {
                        "a.RecId",
                        "a.ATTACHNAME"
                    }
                );
                if (recordsToDelete.Count == 1)
                {
                    attachmentSelectQuery.AddWhere(r =>
                        r.tf["a." + childField] == recordsToDelete[0]);
                }
                else
                {
                    attachmentSelectQuery.AddWhere(r =>
                        SQLFunctions.In(r.tf["a." + childField], recordsToDelete));
                }

                // Enumerating the select runs it immediately, and each attachment row produces its
                // own single-row delete query rather than one IN-based delete.
                foreach( var query in attachmentSelectQuery.Select(r =>
                        new Query().Delete("Attachment").Where(w=> w.tf["RECID"] == r.tf["a.RecId"].GetString())) )
                {
                    deleteAttachments.Add(query);
                }

                return;
            }
            else
            {
                // Delete from child table.
                var deleteContainedRecords = new Delete(childTableName) { Connection = GetConnection() };
                string aliasName = string.Empty;
                Query q = new Query();
                q.Connection = GetConnection();
                if (q != null)
                {
                    // The alias is the child table name's first letter plus q's table count, e.g.
                    // a table named Task on a query with no tables gives T0; q's filters prefix
                    // childField with it so they address the aliased table.
                    aliasName = $"{childTableName.Substring(0, 1)}{q.Tables.Count().ToString()}";
                    q.AddTable(new QuerySyntax.Table(childTableName, aliasName));
                }
                if (recordsToDelete.Count == 1)
                {
                    deleteContainedRecords.AddWhere(r => r.tf[childField] == recordsToDelete[0]);
                    if (q != null)
                    {
                        q.AddWhere(r => r.tf[aliasName + "." + childField] == recordsToDelete[0]);
                    }
                }
                else
                {
                    deleteContainedRecords.AddWhere(r => SQLFunctions.In(r.tf[childField], recordsToDelete));
                    if (q != null)
                    {
                        q.AddWhere(r => SQLFunctions.In(r.tf[aliasName + "." + childField], recordsToDelete));
                    }
                }
                queryListToDelete.Add(q);
                deleteQueryList.Add(deleteContainedRecords);
            }
        }
    }
}
