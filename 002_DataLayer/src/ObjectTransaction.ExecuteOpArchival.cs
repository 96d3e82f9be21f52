/*
 * Holds the archival variant of operation execution, plus helpers that find expired external data
 * and write or remove link-table rows. For deletes, ExecuteOpDataArchival reads the target row and
 * related rows through condition queries. It packs them into an ArchiveFormat keyed by table name
 * and adds that to the caller's parentBODataCollection. Attachment rows become Delete statements
 * in deleteAttachmentQueryList rather than being removed here. Inserts and updates bind their
 * statement to the transaction connection and write audit and link rows much as ExecuteOp does.
 * InsertLinkTable and InsertRel2LinkTable both end in InsertLinkTableImpl, which writes a generic
 * FusionLink row, a custom-mapped row or a dedicated link-table row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using System.Linq;
using Mindbox.Data.Linq.Framework;
using MetaDataDefinition;
using MetaDataDefinition.Extensions;
using Newtonsoft.Json;
using static DataLayer.QuerySyntax;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Common;
using ServiceManager.Data.DataTypes;
using ServiceManager.Encryption;
using ServiceManager.Logging;
using ServiceManager.Meta.Extensions;
using ServiceManager.Service.Classes.FragmentManagement;
using ServiceManager.Service.Classes.Policies;
using ServiceManager.Service.Classes.Rule;
using ServiceManager.Shared;
using ServiceManager.StandardizedMetadata;
using ServiceManager.StandardizedMetadata.DataTypeConversion;
using ServiceManager.StandardizedMetadata.NamedRelationship;
using MetaDataDefinition.SearchMetaData;
using ServiceManager.Common.Constants;
using ServiceManager.Common.Contracts.DataObjects;
using ServiceManager.Common.Contracts.ObjectGraph;
using ServiceManager.DataLayer.Contract;
using ServiceManager.Meta.Extensions.Common;
using ServiceManager.MetaDataMaster.Contract;
using ServiceManager.MetaDataMaster.DataLayerModels;
using ServiceManager.MetaDataMaster.Events;
using Microsoft.AspNetCore.Http;
using DataLayer.Extensions;


namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        /// <summary>
        /// Gathers work in caller-owned ConcurrentBag collections, which accept adds from several
        /// threads, instead of deleting the archived rows itself. On the insert and update path the
        /// statement is given the connection, but unlike ExecuteOp it is not executed in this
        /// method.
        /// </summary>
        private void ExecuteOpDataArchival(ObjectOp op,ref ConcurrentBag<Delete> deleteQueryList,ref ConcurrentBag<Delete>  deleteAttachmentQueryList,ref ConcurrentBag<Dictionary<string,object>> parentBODataCollection)
        {
            List<Insert> auditChangesBeforeDelete = null;
            // Created fresh on every call, so each delete adds its own dictionary to
            // parentBODataCollection.
            Dictionary<string, object> parentBOrecord = new Dictionary<string,object>();
            // Maps a table name to a List<object> of row dictionaries. It becomes the data of the
            // ArchiveFormat for this delete.
            ConcurrentDictionary<string, object> concurrentDictRecord = new ConcurrentDictionary<string,object>();
            // The key stays null unless the delete path fills it, and a null key skips the delete
            // audit record.
            KeyValuePair<string, string> keyValuePair = new KeyValuePair<string, string>(null,null);
            // Holds the queries that read attachment rows. Their results are archived and also
            // turned into Delete statements.
            ConcurrentBag<Query> attachmentCondition = new ConcurrentBag<Query>(new List<Query>());
            op.Statement.IsCallerHandlingSqlConstraintExceptions = IsCallerHandlingSqlConstraintExceptions;
            if (op.OpKind == ObjectOp.Kind.Add || op.OpKind == ObjectOp.Kind.Update || op.OpKind == ObjectOp.Kind.Delete)
            {
                if (op.OpKind == ObjectOp.Kind.Delete)
                {
                    if (DataModel.IsNewRecordId(op.Id))
                    {
                        throw new ObjectTransactionException(S._E("Attempting to delete business object '{0}', which has not yet been persisted.", op));
                    }
                    ((ObjectDelete)op.Statement).SetId(op.Id);
                    // Before deleting the record, we need to audit its state.  This involves creating insert statements for the history tables that are targets of tablesource values at the connected
                    // active and history tables for this table.  Get the audit statements now when the record is still intact, but save for later execution after we've deleted the record from the
                    // live table.  We don't want record changes, we want to capture final field states.
                    auditChangesBeforeDelete = new List<Insert>();
                    ConcurrentBag<Query> conditionQueries = new ConcurrentBag<Query>(new List<Query>());
                    // The first condition query selects the record itself by recId, so its own row
                    // is archived under its table name next to any related rows.
                    Query q = new Query(null);
                    q.AddTable(new QuerySyntax.Table(op.Statement.FirstTable.Table.TableName, null, null, null));
                    q.AddWhere(rc => rc.tf["recId"] == op.Id);
                    q.Connection = GetConnection();
                    conditionQueries.Add(q);
                    // Receives conditionQueries and deleteQueryList by ref, so it can add
                    // related-row queries to both. Its returned audit changes are passed to
                    // AddDeleteAuditChanges further down.
                    Dictionary<string, AuditChangeDelete> deleteObjectList = ClearRelationshipsArchival(op,ref deleteQueryList,ref conditionQueries,attachmentCondition);
                    if (op.Table.TableName == "Attachment")
                    {
                        // Unlike ExecuteOp, this returns a query for the attachment rather than
                        // the entity. A null result means there is nothing to archive for it.
                        Query query = AttachmentsController.GetAttachmentByIdDAR(_connection, op.Id);
                        if (query != null)
                        {
                            attachmentCondition.Add(query);
                        }
                    }
                    //prepare Archive Data
                    foreach (Query conditionQuery in conditionQueries)
                    {
                        // Enumerating each query yields its result records. Each record is turned
                        // into a dictionary and appended under its first table's name.
                        foreach (var record in conditionQuery)
                        {
                            // Rows whose first table is Attachment are skipped here. Attachments
                            // are archived only through attachmentCondition, where their key is
                            // renamed.
                            if (conditionQuery.Tables.First().TableName != "Attachment")
                            {
                                if (concurrentDictRecord.ContainsKey(conditionQuery.Tables.First().TableName))
                                {
                                    // Appends to the list already stored for this table, so
                                    // several queries on the same table end up in one list.
                                    var adsa11 = (List<object>)concurrentDictRecord[conditionQuery.Tables.First().TableName];
                                    adsa11.Add(record.ToDictionary());
                                    concurrentDictRecord[conditionQuery.Tables.First().TableName] = adsa11;
                                }
                                else
                                {
                                    var senderObject1 = new List<object>() { record.ToDictionary() };
                                    // The first row seen for a table starts a new list under that
                                    // table name.
                                    concurrentDictRecord.TryAdd(conditionQuery.Tables.First().TableName, senderObject1);
                                }
                            }
                        }

                    }
                    if (attachmentCondition.Count() > 0)
                    {
                        foreach (var query in attachmentCondition)
                        {
                            foreach (var record in query)
                            {
                                
                                // The attachment query exposes its key as a.RecId. The same value
                                // is used to filter both deletes and as the archived key.
                                string deleteAttachmentRecId = record.tf["a.RecId"].FetchString();
                                // Each attachment record queues two deletes with the same RecId
                                // filter, one on Attachment and one on FusionAttachments.
                                using (Delete deleteQuery = new Delete("Attachment"))
                                {
                                    deleteQuery.Connection = GetConnection();
                                    deleteQuery.AddWhere(rc => rc.tf["RecId"] == deleteAttachmentRecId);
                                    deleteAttachmentQueryList.Add(deleteQuery);
                                }
                                using (Delete attachmentQuery = new Delete("FusionAttachments"))
                                {
                                    attachmentQuery.Connection = GetConnection();
                                    attachmentQuery.AddWhere(rc => rc.tf["RecId"] == deleteAttachmentRecId);
                                    deleteAttachmentQueryList.Add(attachmentQuery);
                                }
                                // Example: a row {"a.RecId": "X", ...} is archived as {"RecId":
                                // "X", ...}, so attachment rows carry the same key name as the
                                // others.
                                if (concurrentDictRecord.ContainsKey("Attachment"))
                                {
                                    var adsa11 = (List<object>)concurrentDictRecord["Attachment"];
                                    adsa11.Add(record.ToDictionary());
                                    //since At dictionary, Attachment Table new Primary Key 'a.RecId'
                                    ((Dictionary<string, object>)adsa11.Last())["RecId"] = deleteAttachmentRecId;
                                    ((Dictionary<string, object>)adsa11.Last()).Remove("a.RecId");
                                    concurrentDictRecord["Attachment"] = adsa11;
                                }
                                else
                                {
                                    var senderObject11 = new List<object>();
                                    senderObject11.Add(record.ToDictionary());
                                    // The first-row branch renames the key only when a.RecId is
                                    // present. The append branch above always sets RecId and
                                    // removes a.RecId.
                                    if (senderObject11.First() != null && ((Dictionary<string, object>)senderObject11.First()).ContainsKey("a.RecId"))
                                    {
                                        ((Dictionary<string, object>)senderObject11.First())["RecId"] = deleteAttachmentRecId;
                                        ((Dictionary<string, object>)senderObject11.First()).Remove("a.RecId");
                                    }
                                    concurrentDictRecord.TryAdd("Attachment", senderObject11);
                                }
                            }
                        }
                    }
                    // Pairs the id of the deleted object with every row collected for it, grouped
                    // by table.
                    var senderObject = new ArchiveFormat()
                    {
                        RecId = op.Id,
                        data = concurrentDictRecord
                    };
                    var tablename = op.Statement.FirstTable.Table.TableName;
                    // Example: deleting from a table named Task gives the key
                    // "DeleteObjects_Task".
                    var key = "DeleteObjects_" + tablename;
                    if (parentBOrecord.ContainsKey(key))
                    {
                        var dsv = (List<ArchiveFormat>)parentBOrecord[key];
                        dsv.Add(senderObject);
                        parentBOrecord[key] = dsv;
                    }
                    else
                    {
                        var senderObject1 = new List<ArchiveFormat>() { senderObject };
                        parentBOrecord.Add(key, senderObject1);
                    }
                    // The caller's bag receives one dictionary per delete, holding one
                    // ArchiveFormat list.
                    parentBODataCollection.Add(parentBOrecord);
                    // Each entry returned by ClearRelationshipsArchival goes through
                    // AddDeleteAuditChanges instead of being executed here.
                    deleteObjectList.ForEach(this.AddDeleteAuditChanges);
                    // For any link placehoders that are linked to this BO via ODB.Link, we will audit the removal separately.
                    // We look up the name at this point because the name could potentially change as a result of a BO operation,
                    // such as if the name comes from the label attribute of field.  We want the name as it was before the delete.
                    keyValuePair = GlobalAuditLog.GetBODisplayNameAndTableRef(GetConnection(), SessionContext, op.Table, op.RealId);
                }
                else
                {

                    if (op.OpKind == ObjectOp.Kind.Update)
                    {
                        ((ObjectUpdate)op.Statement).SetId(op.Id);
                    }
                    // Loops over a copy of the keys because entries are removed or replaced inside
                    // the loop.
                    foreach (var key in new List<string>(op.Statement.Values.Keys))
                    {
                        IFieldMetaData field;
                        op.Table.Fields.TryGetValue(key, out field); ;
                        if (field != null)
                        {
                            if (!field.Stored)
                            {
                                op.Statement.Values.Remove(key);
                            }
                            else if (DBDataTypeConversion.IsLimitedStringType(field.DataType))
                            {
                                // The as-cast yields null for non-string values, and IsNullOrEmpty
                                // then leaves them alone.
                                var stringValue = op.Statement.Values[key] as string;
                                string value = stringValue;
                                if (!String.IsNullOrEmpty(stringValue) && value.Length > field.Length
                                    && !DataModel.IsTemporaryForeignKeyId(op.Table, field, value))
                                {
                                    // Example: a 14-character value for a field of length 10
                                    // builds this exception. If silent truncation is on, the first
                                    // 10 characters are stored instead.
                                    DataTruncationException e1 = new DataTruncationException(S._E(
                                        "The length of field {0}.{1} value is {2} characters, which exceeds the maximum allocated in field definition ({3} characters). The value cannot be " +
                                        "stored in database.",
                                        op.Table.DesignerName, field.FieldName, value.Length, field.Length));
                                    // The error is logged whether the value is then rejected or
                                    // truncated.
                                    _logger.LogError("DAT-LYR-000972", SubSystemID.DataLayerLogging, _loggingContext,  e1);
                                    if (!ODB.IsTextFieldValueSilentlyTruncated(SessionContext))
                                    {
                                        throw e1;
                                    }
                                    op.Statement.Values[key] = value.Substring(0, field.Length);
                                }
                            }
                        }
                    }
                    if (op.Statement.Values.Count == 0)
                    {
                        if (op.LinkOps.Count == 0)
                        {
                            return;
                            // No point in attempting an update because we don't have any new values and there are no links.
                        }
                        // A Refer op does not get its connection set or an audit record, but its
                        // link operations below still run.
                        op.OpKind = ObjectOp.Kind.Refer;
                    }
                }
                if (op.OpKind != ObjectOp.Kind.Refer)
                {
                    // Update enh-100259, Performance Improvement of SaveObjects related methods
                    op.Statement.Connection = GetConnection();
                }
                if (op.OpKind == ObjectOp.Kind.Update)
                {
                    // The update audit gets both the stored values being written and op.Values for
                    // comparison.
                    AuditHistory.InsertAuditInsertUpdateRecord(GetConnection(), SessionContext, op.Table, op.RealId, op.Statement.Values, op.Values, SessionContext.LoginID(), AuditEventType.Update);
                }
                else if (op.OpKind == ObjectOp.Kind.Add)
                {
                    // This method tests Kind.Add where ExecuteOp tests Kind.Insert. The audit
                    // itself is recorded as an Insert event with no previous values.
                    AuditHistory.InsertAuditInsertUpdateRecord(GetConnection(), SessionContext, op.Table, op.RealId, op.Statement.Values, null, SessionContext.LoginID(), AuditEventType.Insert);
                    if (op.ParentId != null)
                    {
                        // if this is related to a tree parent, we need to audit the action of the child linking to the data relative to the parent.
                        var parentOp = Ops[op.ParentId];
                        if (op.OpRel2 != null)
                        {
                            if (op.OpRel2.LinkTable != null)
                            {
                                // Cardinality is checked before the named-relationship link row is
                                // written.
                                EnforceRel2LinkTableCardinality(op.OpRel2, op.RealId, parentOp.RealId);
                                InsertRel2LinkTable(SessionContext, GetConnection(), op.OpRel2, op.Table, parentOp.Table, op.RealId, parentOp.RealId, op.OpRel2LinkDataRecID);
                            }
                        }
                        else
                        {
                            IRelationshipMetaData ikr = parentOp.Table.FindRelationship(SessionContext, op.Table, op.Relationship.Tag);
                            // This is a temporary special case to handle create business objects that have their many-to-one relationship set to the parent object 
                            // (for certain create-business-objects processes), where we know the id of the parent.  The frontend processes set that 
                            // relationship in lieu of one-to-one relationship.  This is so that the business object parent of the new one that became
                            // effective as of 1/12.  The legacy child class only handled 1-1.
                            // This also talks about one-to-many backwards compatibility.  I think Many-to-one should be at least handled here, because since 
                            // 5.71 it's been possible to create many-to-one.  Also I changed order of if condition to match javascript
                            if (ikr.HereCardinality == RelationshipCardinality.One && ikr.ThereCardinality == RelationshipCardinality.One)
                            {
                                // One-to-one enforcement runs only when both sides are
                                // RelationshipCardinality.One.
                                Enforce1To1Cardinality(ikr, op.Table, parentOp.Table, op.RealId, parentOp.RealId);
                            }
                            if (ikr.Implementation == RelationshipImplementation.LinkTable)
                            {
                                // The cardinality check runs even when the link row is then
                                // skipped by the test below.
                                EnforceLinkTableCardinality(ikr, op.RealId, parentOp.RealId);
                                if (!parentOp.IsLinkedTo(op, ikr) && !op.IsLinkedTo(parentOp, ikr)) // As of rev. 8.34, the id might have been created within the same transaction.  If so, the entry should not exist yet.
                                {
                                    InsertLinkTable(SessionContext, GetConnection(), ikr, op.Table, parentOp.Table, op.RealId, parentOp.RealId);
                                }
                            }
                            // The link is audited from both sides, one record for the parent and
                            // one for the child.
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, parentOp, op, ikr.Tag, AuditEventType.Link);
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, op, parentOp, ikr.Tag, AuditEventType.Link);
                        }
                    }
                }
                else if (op.OpKind == ObjectOp.Kind.Delete && keyValuePair.Key != null)
                {
                    // The table metadata comes from the table ref captured before the delete, not
                    // from op.Table.
                    var table = Meta.Readonly.Get<ITableMetaData>(keyValuePair.Value, SessionContext, GetConnection());
                    AuditHistory.InsertAuditDeleteRecord(GetConnection(), SessionContext, table, keyValuePair.Key, op.RealId);
                }
            }
            // Link processing runs for every kind but delete. A Refer op reaches this point with
            // only its links to apply.
            if (op.OpKind != ObjectOp.Kind.Delete)
            {
                // now we need to do all the link operations, which are printed here to afford individualized error checking.
                foreach (var link in op.LinkOps)
                {
                    // If the operation type is to unlink, we can skip this next part, since if the target had not been created in
                    // this transaction, we don't need to do anything for the unlink.  It will just succeed.  This makes the processing much
                    // simpler.
                    var targetOp = Ops[link.TargetId];
                    if (link.OpRel2 != null)
                    {
                        // we are performing named relationship link/unlink without delete.
                        if (link.OpRel2.LinkTable != null)//named relationship link unlink
                        {
                            // A Link inserts a link row; any other link op kind goes to the unlink
                            // branch.
                            if (link.OpKind == DataLayer.Transaction.LinkOp.Kind.Link)
                            {
                                EnforceRel2LinkTableCardinality(link.OpRel2, targetOp.RealId, op.RealId);
                                // A named relationship, one whose LinkDataTableRef is set, needs a
                                // link data record id.
                                if (!String.IsNullOrEmpty(link.OpRel2.LinkTable.LinkDataTableRef) && String.IsNullOrEmpty(link.OpRel2LinkDataRecID))
                                {
                                    throw new Exception(S._S("named relationship {0} in {1}: name ID is required when linking with named relationship", link.OpRel2.HereName, op.Table.DesignerName));
                                }
                                // An unnamed relationship must not carry a link data record id.
                                if (String.IsNullOrEmpty(link.OpRel2.LinkTable.LinkDataTableRef) && !String.IsNullOrEmpty(link.OpRel2LinkDataRecID))
                                {
                                    throw new Exception(S._S("relationship {0} in {1}: name ID can be specified when unlinking with named relationship only", link.OpRel2.HereName, op.Table.DesignerName));
                                }
                                bool alreadyLinked = false;
                                if (String.IsNullOrEmpty(link.OpRel2.LinkTable.LinkDataTableRef))
                                {
                                    // for no named relationships, we check if the targetOp is already linked or not.
                                    alreadyLinked = IsLinked(targetOp.Table.TableRef, op.Table.TableRef, targetOp.RealId, op.RealId, link.Relationship.Tag, SessionContext, GetConnection());
                                }
                                if (!alreadyLinked)
                                {
                                    // Named relationships are inserted without an existing-link
                                    // check, since the same pair may be linked under several
                                    // names.
                                    InsertRel2LinkTable(SessionContext, GetConnection(), link.OpRel2, targetOp.Table, op.Table, targetOp.RealId, op.RealId, link.OpRel2LinkDataRecID);
                                }
                            }
                            else
                            {
                                if (String.IsNullOrEmpty(link.OpRel2.LinkTable.LinkDataTableRef) && !String.IsNullOrEmpty(link.OpRel2LinkDataRecID))
                                {
                                    throw new Exception(S._S("relationship {0} in {1}: name ID can be specified when unlinking with named relationship only", link.OpRel2.HereName, op.Table.DesignerName));
                                }
                                // The id of the target goes first and the id of this op second,
                                // matching the id and parentId parameters of DeleteRel2LinkTable.
                                DeleteRel2LinkTable(GetConnection(), targetOp.RealId, op.RealId, link.OpRel2, link.OpRel2LinkDataRecID);
                            }
                        }
                    }
                    else
                    {
                        // This will be checked for by the delete statement, but we "prearm" the operation to give individualized exception information for debugging.
                        IRelationshipMetaData rel = op.Table.FindRelationship(SessionContext, targetOp.Table, link.Relationship.Tag);
                        // Only link-table relationships write or remove rows here. The else branch
                        // only decides whether the link is skipped before auditing.
                        if (rel.Implementation == RelationshipImplementation.LinkTable)
                        {
                            if (link.OpKind == DataLayer.Transaction.LinkOp.Kind.Link)
                            {
                                EnforceLinkTableCardinality(rel, targetOp.RealId, op.RealId);
                                // but don't create the link if we just created the parent, RealId is not null AND refers to an object that we just created in this transaction.
                                if (op.OpKind == ObjectOp.Kind.Add || targetOp.OpKind == ObjectOp.Kind.Add || !IsLinked(targetOp.Table.TableRef, op.Table.TableRef, targetOp.RealId, op.RealId, link.Relationship.Tag, SessionContext, GetConnection()))
                                {
                                    InsertLinkTable(SessionContext, GetConnection(), rel, targetOp.Table, op.Table, targetOp.RealId, op.RealId);
                                }
                            }
                            else
                            {
                                // Unlinking removes the link row, using the target as the first id
                                // and this op as the second.
                                DeleteLinkRecord(GetConnection(), targetOp.RealId, op.RealId, targetOp.Table, op.Table, rel);
                            }
                        }
                        else
                        {
                            // WORK-AROUND
                            // Updates to an XOP reference for a LinkOnly relationship causes two link operations when only one might be required.
                            var xopOp = op.Table.TableRef.Equals
                                ("7e7c0dfdf54442a5bc712ec3520bf7e4",
                                   StringComparison.OrdinalIgnoreCase);
                            var objectOp = targetOp.Table.TableRef.Equals
                               ("3bbdfcbe814947f78787967dd5aa9396",
                                  StringComparison.OrdinalIgnoreCase);
                            // The link op is skipped, with no audit, only when this op is an
                            // update on the table matching the first fixed ref and the target is
                            // an add on the table matching the second. The refs are compared
                            // case-insensitively.
                            var xopOpKindUpdateOrObjectOpKindAdd = (op.OpKind.Equals(ObjectOp.Kind.Update) && targetOp.OpKind.Equals(ObjectOp.Kind.Add));
                            if (xopOpKindUpdateOrObjectOpKindAdd && xopOp && objectOp)
                                continue;
                            // For relationships without a link table, an unlink of a pair that is
                            // not linked is skipped entirely, including its audit. A link of such
                            // a pair still gets audited.
                            if (!IsLinked(targetOp.Table.TableRef, op.Table.TableRef, targetOp.RealId, op.RealId, link.Relationship.Tag, SessionContext, GetConnection()))
                            {
                                // Context sensitive relationships can have link only relationships
                                if (link.OpKind == DataLayer.Transaction.LinkOp.Kind.Unlink)
                                {
                                    continue;
                                }
                            }
                        }
                        // Link-table relationships are always audited. Others are audited only
                        // when HasAuditHistoryAlreadyLogged reports no entry for this pair.
                        if (!HasAuditHistoryAlreadyLogged(op, targetOp) || rel.Implementation == RelationshipImplementation.LinkTable)
                        {
                            var eventType = (link.OpKind == DataLayer.Transaction.LinkOp.Kind.Link) ? AuditEventType.Link
                               : AuditEventType.Unlink;
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, op, targetOp, rel.Tag, eventType);
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, targetOp, op, rel.Tag, eventType);
                        }
                    }
                }
            }
            else
            {
                if (auditChangesBeforeDelete != null)
                {
                    // Runs any audit inserts held in auditChangesBeforeDelete once the link work
                    // for the delete is settled.
                    foreach (var insert in auditChangesBeforeDelete)
                    {
                        insert.Execute();
                    }
                }
                if (op.ParentId != null)
                {
                    // if this is related to a tree parent, we need to audit the action of the child unlinking to the data relative to the parent.  (prior to the delete action, which removes this)
                    var parentOp = Ops[op.ParentId];
                    var ikr = parentOp.Table.FindRelationship(SessionContext, op.Table, op.Relationship.Tag);
                    // Updates the audit history for the child's removal from its tree parent,
                    // using the parent-side relationship tag.
                    AuditHistory.UpdateAuditRecordOnChildDelete(GetConnection(), this, parentOp, op, ikr.Tag);
                }
            }
        }

        /// <summary>
        /// Returns null while external data is being synchronized, and also when no record is
        /// expired. Otherwise it returns the expired RecIds grouped by table and adds one error per
        /// record to errors.
        /// </summary>
        private Dictionary<ITableMetaData, List<string>> GetExpiredExternalData(ObjectOp[] ops, SaveResponseErrors errors)
        {
            if (_isExternalDataSynchronization)
            {
                return null;
            }
            // Settings are cached per TableRef, so each table is fetched once per call. A null
            // result is cached too and is not fetched again.
            Dictionary<string, ITableSettings> tableSettingsCache = new Dictionary<string, ITableSettings>();
            Dictionary<ITableMetaData, List<string>> result = new Dictionary<ITableMetaData, List<string>>();
            ITableSettings tableSettings;
            foreach (ObjectOp op in ops)
            {
                var table = op.Table;
                object lastSyncDateTimeValue = null;
                ObjectOp.FieldValue fieldValueObject;
                // Uses the value stored in the database, not a value being written in this
                // operation.
                if (op.TryGetFieldValue("LastSyncDateTime", out fieldValueObject) && fieldValueObject.HasDatabaseValue)
                {
                    lastSyncDateTimeValue = fieldValueObject.Database;
                }
                // Only updates of external-data tables with a DateTime last-sync value are
                // checked.
                if (op.OpKind == ObjectOp.Kind.Update && table.IsExternalData && lastSyncDateTimeValue is DateTime)
                {
                    if (!tableSettingsCache.TryGetValue(table.TableRef, out tableSettings))
                    {
                        tableSettingsCache.Add(table.TableRef, tableSettings = MetadataUtils.GetTableSettings(table.TableRef, SessionContext));
                    }
                    if (tableSettings != null)
                    {
                        // A time-to-live that is missing, zero or negative turns expiry checks off
                        // for that table.
                        if (tableSettings.SynchronizedDataTimeToLive.HasValue && tableSettings.SynchronizedDataTimeToLive.Value > 0)
                        {
                            // Example: with a time-to-live of 60 minutes and a last sync 90
                            // minutes ago, 90 > 60 and the reset test below is applied.
                            if ((DateTime.UtcNow - (DateTime)lastSyncDateTimeValue).TotalMinutes > tableSettings.SynchronizedDataTimeToLive.Value)
                            {
                                // Without a reset timestamp no record is flagged, however old its
                                // sync time.
                                if (tableSettings.LastSynchronizedDataResetDateTime.HasValue)
                                {
                                    // A record synced after the last reset is not flagged, even
                                    // when it is older than the time-to-live.
                                    if ((DateTime)lastSyncDateTimeValue <= tableSettings.LastSynchronizedDataResetDateTime.Value)
                                    {
                                        errors.AddError(S._S("{0} with RecId:{1} is expired external data.", 
                                                        table.DesignerName, op.RealId));

                                        List<string> recs;
                                        if (!result.TryGetValue(table, out recs))
                                        {
                                            result.Add(table, recs = new List<string>());
                                        }
                                        recs.Add(op.RealId);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // An empty map becomes null, so callers test for null rather than for an empty map.
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// MasterHere serves as the direction flag, and no field mapping is passed, so the
        /// custom-column branch in InsertLinkTableImpl is not taken.
        /// </summary>
        private static void InsertRel2LinkTable(ISessionContext sessionContext, IConnection conneciton, IRel2MetaData rel2, ITableMetaData table, ITableMetaData parentTable, string id, string parentId, string linkDataRecID)
        {
            InsertLinkTableImpl(sessionContext, conneciton, rel2.LinkTable.LinkTableName, rel2.MasterHere, rel2.DesignerName, table, parentTable, id, parentId, null, linkDataRecID);
        }

        private static void InsertLinkTable (ISessionContext sessionContext, IConnection connection, IRelationshipMetaData rel, ITableMetaData table, ITableMetaData parentTable, string id, string parentId)
        {
            // A Normal direction puts the parent on the source side. Any other direction swaps
            // source and target.
            InsertLinkTableImpl(sessionContext, connection, rel.LinkTableName, rel.Direction == RelationshipDirection.Normal,
                rel.DesignerName, table, parentTable, id, parentId, rel.LinkTableFieldMapping, null);
        }

        /// <summary>
        /// Writes one link row linking id to parentId in one of three shapes. A custom field
        /// mapping on a named link table puts the ids into the mapped columns. A missing table name
        /// writes a generic FusionLink record with names and modules. Any other name writes a
        /// dedicated record with an optional DataID.
        /// </summary>
        static void InsertLinkTableImpl(ISessionContext sessionContext, IConnection connection,
             string linkTableName, bool isNormalDirection, string relDesignerName,
             ITableMetaData table, ITableMetaData parentTable, string id, string parentId,
             System.Collections.Generic.IReadOnlyDictionary<string, string> linkTableFieldMapping, string linkDataRecID)
        {
            // Both ids must be set before a link row is written. A null id throws
            // ArgumentNullException before anything is inserted.
            if (id == null)
            {
                throw new ArgumentNullException("id");
            }
            if (parentId == null)
            {
                throw new ArgumentNullException("parentId");
            }
            // A null or empty link table name writes into the FusionLink table.
            using (Insert insert = new Insert(string.IsNullOrEmpty(linkTableName) ? "FusionLink" : linkTableName))
            {
                insert.Connection = connection;
                // The module name is the part of DesignerName before the first dot. For example,
                // "Sales.Order" gives "Sales".
                string parentModuleName = parentTable.DesignerName.Split('.')[0];
                string moduleName = table.DesignerName.Split('.')[0];

                string sourceIdColumn, targetIdColumn;
                // The mapped columns are used only when a link table name is given. The parent id
                // goes in the source column and the child id in the target column.
                if (MetadataUtils.IsCustomLinkRelationship(parentTable, table, linkTableFieldMapping, out sourceIdColumn, out targetIdColumn) && !string.IsNullOrEmpty(linkTableName))
                {
                    insert.SetValue(sourceIdColumn, parentId);
                    insert.SetValue(targetIdColumn, id);
                }
                else
                {
                    DedicatedLinkRecord linkRecord;
                    if (string.IsNullOrEmpty(linkTableName))
                    {
                        // The generic record names both tables and their modules, oriented by
                        // direction, and gets a new RecID for the application.
                        linkRecord = new ObjectTransaction.LinkTableRecord()
                        {
                            RecID = ODB.NewGuid(sessionContext.ApplicationID()),
                            SourceName = isNormalDirection ? parentTable.DesignerName : table.DesignerName,
                            TargetName = isNormalDirection ? table.DesignerName : parentTable.DesignerName,
                            SourceBase = isNormalDirection ? parentModuleName : moduleName,
                            TargetBase = isNormalDirection ? moduleName : parentModuleName,
                            SourceLoc = "I",
                            TargetLoc = "I",
                            RelationshipName = relDesignerName
                        };
                    }
                    else
                    {
                        linkRecord = new DedicatedLinkRecord();
                        // DataID is written only when a link data record id was given, which is
                        // the named-relationship case.
                        if (linkDataRecID != null)
                        {
                            insert.SetValue("DataID", linkDataRecID);
                        }
                        // When metadata exists under the link table name with "#" appended, its
                        // primary key field gets a fresh GUID.
                        var linkDataTable = Meta.Readonly.Get<ITableMetaData>(linkTableName + "#", sessionContext, connection);
                        if (linkDataTable != null)
                        {
                            insert.SetValue(linkDataTable.PrimaryKeyFieldRef, ODB.NewGuid(sessionContext.ApplicationID()));
                        }
                    }
                    // The ids are oriented by direction. For the generic record this matches the
                    // source and target names set above.
                    linkRecord.Assign(isNormalDirection, parentId, id);
                    insert.SetValues(linkRecord);
                }
                
                insert.Execute();
            }
        }
        /// <summary>
        /// No field mapping or table metadata is passed, only the relationship's direction, link
        /// table name, designer name and the optional link data record id.
        /// </summary>
        private static void DeleteRel2LinkTable(IConnection connection, string id, string parentId, IRel2MetaData rel2, string linkDataRecID)
        {
            DeleteLinkRecordImpl(connection, id, parentId, rel2.MasterHere, rel2.LinkTable.LinkTableName, rel2.DesignerName, linkDataRecID, null, null, null);
        }
    }
}
