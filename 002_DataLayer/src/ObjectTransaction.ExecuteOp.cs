/*
 * Runs one queued business-object operation on the transaction's connection. A delete first clears
 * relationships and runs the relationship-removal and foreign-key update statements. While the
 * rows still exist, it also collects audit inserts and attachment records. An insert or update
 * first drops unstored fields and over-long strings, then runs its statement. Audit history rows
 * follow, and for every kind except delete the queued link operations insert or delete link rows.
 * For deletes, the deferred audit inserts, the parent audit update and the attachment removal come
 * last. Parents and link targets are looked up by id in Ops.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Logging;
using RelationshipCardinality = MetaDataDefinition.Revisions.R1.RelationshipCardinality;
using RelationshipImplementation = MetaDataDefinition.Revisions.R1.RelationshipImplementation;
using RelationshipType = MetaDataDefinition.Revisions.R1.RelationshipType;
using TableType = MetaDataDefinition.Revisions.R1.TableType;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        /// <summary>
        /// Returns without running anything when an insert or update has no stored values left and
        /// no link operations. Throws ObjectTransactionException when asked to delete a record id
        /// that is still new. Throws DataTruncationException for an over-long string unless the
        /// session allows silent truncation.
        /// </summary>
        private void ExecuteOp(ObjectOp op)
        {
            // Only the delete path creates this list, and the final delete block checks it for
            // null before running the collected audit inserts.
            List<Insert> auditChangesBeforeDelete = null;
            // ClearRelationships fills this list. It runs before the object's own delete
            // statement.
            List<Delete> relationsOps = new List<Delete>();
            // Also filled by ClearRelationships, and run right after the relationship deletes and
            // before the main delete.
            List<Update> fkOps = new List<Update>();

            // Attachments gathered here are removed only at the very end, after the row delete and
            // its audit records.
            List<AttachmentEntity> attachmentEntities = new List<AttachmentEntity>();
            // The key stays null unless the delete path finds a display name, and a null key skips
            // the delete audit record.
            var boDisplayNameAndTableRef = new KeyValuePair<string, string>(null,null);

            //Propagate the caller flag (for testing purpose :/ ) so we know whether to handle or just log a sql operation error (such as the length of a string exceeding the field definition length)
             op.Statement.IsCallerHandlingSqlConstraintExceptions = IsCallerHandlingSqlConstraintExceptions;

            // Refer and other kinds skip straight to link processing. An insert or update with no
            // changed values but with links is turned into Refer inside this block.
            if (op.OpKind == ObjectOp.Kind.Insert || op.OpKind == ObjectOp.Kind.Update || op.OpKind == ObjectOp.Kind.Delete)
            {
                if (op.OpKind == ObjectOp.Kind.Delete)
                {
                    // A new record id has no row in the database yet, so deleting it is rejected
                    // before any statement runs.
                    if (DataModel.IsNewRecordId(op.Id))
                        throw new ObjectTransactionException(S._E("Attempting to delete business object '{0}', which has not yet been persisted.", null, op));
                    ((ObjectDelete)op.Statement).SetId(op.Id);

                    auditChangesBeforeDelete = new List<Insert>();
                    
                    // Returns per-table metadata, record ids and the relation with reference,
                    // which are used below to prepare audit inserts for rows the delete touches.
                    var recordIdsPerTableMetaData = ClearRelationships(op, relationsOps, fkOps, attachmentEntities);

                    // Relationship rows go first, then foreign-key updates, and only after both
                    // does the object's own delete statement run further down.
                    relationsOps.ForEach(fe => fe.Execute());

                    fkOps.ForEach(fe => fe.Execute());

                    // For attachments collect the attachment to delete
                    if (op.Table.TableName == "Attachment")
                    {
                        // Looks up the attachment by the id being deleted. A null result queues
                        // nothing, so deleting an Attachment row without a stored attachment still
                        // succeeds.
                        var attachmentById = AttachmentsController.GetAttachmentById(_connection, op.Id);
                        if (attachmentById != null)
                        {
                            attachmentEntities.Add(attachmentById);
                        }
                    }

                    // Audit inserts are prepared now, while the rows still exist, but they run
                    // only after the delete. The Contains check drops an insert that another
                    // table's entry already produced.
                    recordIdsPerTableMetaData.ForEach(fe =>
                    {
                        var res = fe.Value;
                        PrepareAuditChangesBeforeDelete(res.TableMeta, res.RecIds, res.RelationWithReference).ForEach(audit =>
                        {
                            if (!auditChangesBeforeDelete.Contains(audit))
                            {
                                auditChangesBeforeDelete.Add(audit);
                            }
                        });
                    });

                    // The display name and table ref are read before the delete, since the row is
                    // gone afterwards. They feed the delete audit record below.
                    boDisplayNameAndTableRef = GlobalAuditLog.GetBODisplayNameAndTableRef(GetConnection(), SessionContext, op.Table, op.RealId);
                }
                else
                {
                    if (op.OpKind == ObjectOp.Kind.Update)
                        ((ObjectUpdate)op.Statement).SetId(op.Id);

                    // only keep values of persisted fields
                    foreach (var fieldName in new List<string>(op.Statement.Values.Keys))
                    {
                        IFieldMetaData fld;
                        // Loops over a copy of the keys because entries are removed or replaced
                        // inside the loop. Values whose name is not in the table's field metadata
                        // are left as they are.
                        op.Table.Fields.TryGetValue(fieldName, out fld);

                        if (fld != null)
                        {
                            if (!fld.Stored)
                            {
                                // Fields that are not stored have no column, so their values are
                                // removed from the statement.
                                op.Statement.Values.Remove(fieldName);
                            }
                            else if (DBDataTypeConversion.IsLimitedStringType(fld.DataType) && op.Statement.Values[fieldName] is string fieldValue && !string.IsNullOrEmpty(fieldValue) && fieldValue.Length > fld.Length && !DataModel.IsTemporaryForeignKeyId(op.Table, fld, fieldValue))
                            {
                                // Example: with a field length of 10, a 14-character value lands
                                // here. Temporary foreign-key ids are exempt from the check.
                                DataTruncationException outOfRangeException =
                                    new DataTruncationException(S._E("The length of field {0}.{1} value is {2} characters, which exceeds the maximum allocated in field definition ({3} characters). The value cannot be stored in database.", null, op.Table.DesignerName, fld.FieldName, fieldValue.Length, fld.Length));

                                // The error is logged whether the value is then rejected or
                                // truncated.
                                _logger.LogError("DAT-LYR-000972", SubSystemID.DATALAYER, _loggingContext, outOfRangeException, null, null);

                                //Throw exception or store a truncated value
                                if (!ODB.IsTextFieldValueSilentlyTruncated(SessionContext))
                                    throw outOfRangeException;

                                //Force to allow the operation and store a truncated phrase
                                op.Statement.Values[fieldName] = fieldValue.Substring(0, fld.Length);
                            }
                        }
                    }

                    // prevent from updating unchanged objects
                    if (op.Statement.Values.Count == 0)
                    {
                        // if don't have records to update, but have links operations, skip the record update operation
                        if (op.LinkOps.Count == 0)
                            return;
                        else
                            // change the op type to the 'refer' type
                            op.OpKind = ObjectOp.Kind.Refer;
                    }
                }

                // make sure the stmt is executed on transaction connection
                if (op.OpKind != ObjectOp.Kind.Refer)
                {
                    // Refer ops skip this step, because they changed no values. Their only work is
                    // the link handling below.
                    op.Statement.Connection = GetConnection();
                    op.Statement.Execute();
                }

                // append audit record
                if (op.OpKind == ObjectOp.Kind.Update)
                {
                    // The update audit gets both the stored values being written and op.Values for
                    // comparison.
                    AuditHistory.InsertAuditInsertUpdateRecord(GetConnection(), SessionContext, op.Table, op.RealId,
                        op.Statement.Values, op.Values, SessionContext.LoginID(), AuditEventType.Update);
                }
                else if (op.OpKind == ObjectOp.Kind.Insert)
                {
                    // An insert has no previous state, so null is passed where an update passes
                    // op.Values.
                    AuditHistory.InsertAuditInsertUpdateRecord(GetConnection(), SessionContext, op.Table, op.RealId,
                        op.Statement.Values, null, SessionContext.LoginID(), AuditEventType.Insert);

                    if (op.ParentId != null)
                    {
                        // A child inserted under a parent needs the parent's op in Ops, and the
                        // parent's RealId is used as the other side of the link.
                        var parent = Ops[op.ParentId];

                        if (op.OpRel2 != null)
                        {
                            // relationship v2
                            if (op.OpRel2.LinkTable != null)
                            {
                                // Cardinality is checked before the link row is written, so a
                                // violation stops the insert of the link.
                                EnforceRel2LinkTableCardinality(op.OpRel2, op.RealId, parent.RealId);

                                InsertRel2LinkTable(SessionContext, GetConnection(), op.OpRel2, op.Table, parent.Table, 
                                    op.RealId, parent.RealId, op.OpRel2LinkDataRecID);
                            }                           
                        }
                        else
                        {
                            // find relationship in target table
                            var rel =
                                parent.Table.FindRelationship(SessionContext, op.Table, op.Relationship.Tag);

                            // One-to-one enforcement runs only when both cardinalities equal zero.
                            if (rel.HereCardinality == 0 && rel.ThereCardinality == 0)
                                Enforce1To1Cardinality(rel, op.Table, parent.Table, op.RealId, parent.RealId);

                            // if many-to-many relationship, need to entry an update table
                            if (rel.Implementation == RelationshipImplementation.LinkTable)
                            {
                                // The cardinality check runs even when the link row itself is then
                                // skipped by the nesting test below.
                                EnforceLinkTableCardinality(rel, op.RealId, parent.RealId);
                                
                                // this condition is for when BO's are nested and saved from the parents 'down'
                                if (!(parent.IsLinkedTo(op, rel) || op.IsLinkedTo(parent, rel)))
                                {
                                    // Skipped when either op already lists the other as linked
                                    // under this relationship, so the same pair does not get a
                                    // second link row from nested saves.
                                    InsertLinkTable(SessionContext, GetConnection(), rel, op.Table, parent.Table,
                                        op.RealId, parent.RealId);
                                }
                            }

                            // The link is audited from both sides, one record for the parent and
                            // one for the child.
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, parent, op, rel.Tag, AuditEventType.Link);
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, op, parent, rel.Tag, AuditEventType.Link);
                        }
                    }
                }
                else if (op.OpKind == ObjectOp.Kind.Delete)
                {
                    if (boDisplayNameAndTableRef.Key != null)
                    {
                        // The table metadata comes from the table ref captured before the delete,
                        // not from op.Table.
                        var boTable = Meta.Readonly.Get<ITableMetaData>(boDisplayNameAndTableRef.Value, SessionContext, GetConnection());
                        AuditHistory.InsertAuditDeleteRecord(GetConnection(), SessionContext, boTable, boDisplayNameAndTableRef.Key, op.RealId);
                    }
                }
            }

            // Link operations run for insert, update and Refer ops alike. Deletes handle their
            // relationships through ClearRelationships instead.
            if (op.OpKind != ObjectOp.Kind.Delete)            
            {
                // Insert link records
                foreach (var linkOp in op.LinkOps)
                {
                    // Each link target must already be an entry in Ops.
                    var target = Ops[linkOp.TargetId];

                    if (linkOp.OpRel2 != null)
                    {
                        // relationship v2
                        if (linkOp.OpRel2.LinkTable != null)
                        {
                            if (linkOp.OpKind == global::DataLayer.Transaction.LinkOp.Kind.Insert)
                            {
                                EnforceRel2LinkTableCardinality(linkOp.OpRel2, target.RealId, op.RealId);

                                // Named relationships, those whose LinkDataTableRef is set, must
                                // carry a link data record id. Unnamed ones must not.
                                if (!string.IsNullOrEmpty(linkOp.OpRel2.LinkTable.LinkDataTableRef) && string.IsNullOrEmpty(linkOp.OpRel2LinkDataRecID))
                                    throw new Exception(S._S("named relationship {0} in {1}: name ID is required when linking with named relationship", linkOp.OpRel2.HereName, op.Table.DesignerName));
                                else if (string.IsNullOrEmpty(linkOp.OpRel2.LinkTable.LinkDataTableRef) && !string.IsNullOrEmpty(linkOp.OpRel2LinkDataRecID))
                                    throw new Exception(S._S("relationship {0} in {1}: name ID can be specified when unlinking with named relationship only", linkOp.OpRel2.HereName, op.Table.DesignerName));

                                bool alreadyLinked = false;
                                //check it already exists for unnamed relationships, as insert will fail later if it is already linked otherwise
                                if (string.IsNullOrEmpty(linkOp.OpRel2.LinkTable.LinkDataTableRef))
                                {
                                    // Only unnamed relationships are checked for an existing link.
                                    // A named one is always inserted, since the same pair may be
                                    // linked under several names.
                                    alreadyLinked = IsLinked(target.Table.TableRef, op.Table.TableRef, target.RealId, op.RealId, linkOp.Relationship.Tag,
                                      SessionContext, GetConnection());
                                }

                                if (!alreadyLinked)
                                    InsertRel2LinkTable(SessionContext, GetConnection(), linkOp.OpRel2, target.Table, op.Table, 
                                        target.RealId, op.RealId, linkOp.OpRel2LinkDataRecID);
                            }
                            else
                            {
                                // The same unnamed-relationship rule is applied to unlinks.
                                if (string.IsNullOrEmpty(linkOp.OpRel2.LinkTable.LinkDataTableRef) && !string.IsNullOrEmpty(linkOp.OpRel2LinkDataRecID))
                                    throw new Exception(S._S("relationship {0} in {1}: name ID can be specified when unlinking with named relationship only", linkOp.OpRel2.HereName, op.Table.DesignerName));

                                DeleteRel2LinkTable(GetConnection(), target.RealId, op.RealId, 
                                    linkOp.OpRel2, linkOp.OpRel2LinkDataRecID);
                            }
                        }
                    }
                    else
                    {
                        // The relationship is resolved from op's table towards the target, by the
                        // link op's tag.
                        var rel = op.Table.FindRelationship(SessionContext, target.Table, linkOp.Relationship.Tag);
                        if (rel.Implementation == RelationshipImplementation.LinkTable)
                        {
                            if (linkOp.OpKind == global::DataLayer.Transaction.LinkOp.Kind.Insert)
                            {
                                EnforceLinkTableCardinality(rel, target.RealId, op.RealId);
                                // Short-circuits, so the database IsLinked query runs only when
                                // neither object was inserted in this transaction.
                                if (op.OpKind == ObjectOp.Kind.Insert ||
                                    target.OpKind == ObjectOp.Kind.Insert ||
                                    !IsLinked(target.Table.TableRef, op.Table.TableRef, target.RealId, op.RealId,
                                        linkOp.Relationship.Tag,
                                        SessionContext, GetConnection()))
                                {
                                    InsertLinkTable(SessionContext, GetConnection(), rel, target.Table, op.Table,
                                        target.RealId, op.RealId);
                                }
                            }
                            else
                            {
                                // Unlinks remove the link row. Relationships that are not
                                // link-table relationships write no row here and only get audited.
                                DeleteLinkRecord(GetConnection(), target.RealId, op.RealId, target.Table, op.Table, rel);
                            }
                        }

                        //Avoid duplicating audit history entries on the full child navigation list of link table 

                        if (!HasAuditHistoryAlreadyLogged(op, target) || rel.Implementation == RelationshipImplementation.LinkTable)
                        {
                            // Example: an Insert link op records Link on both sides, and any other
                            // kind records Unlink.
                            var eventType = linkOp.OpKind == global::DataLayer.Transaction.LinkOp.Kind.Insert
                                ? AuditEventType.Link
                                : AuditEventType.Unlink;

                            // Link-table relationships are always audited. Other relationships are
                            // audited only when HasAuditHistoryAlreadyLogged reports no entry for
                            // this pair.
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, op, target,
                                rel.Tag, eventType);
                            AuditHistory.InsertAuditLinkUnlinkRecord(GetConnection(), SessionContext, this, target, op,
                                rel.Tag, eventType);
                        }
                    }
                }
            }

            if (op.OpKind == ObjectOp.Kind.Delete)
            {
                // append child delete audit record
                if (auditChangesBeforeDelete != null)
                {
                    // These inserts were prepared before the delete and capture the final field
                    // states of the affected rows.
                    foreach (var bo in auditChangesBeforeDelete)
                        bo.Execute();
                }

                if (op.ParentId != null)
                {
                    var parent = Ops[op.ParentId];

                    var rel = parent.Table.FindRelationship(SessionContext, op.Table, op.Relationship.Tag);

                    // Updates the audit history for the child's removal from its tree parent,
                    // using the parent-side relationship tag.
                    AuditHistory.UpdateAuditRecordOnChildDelete(GetConnection(), this, parent, op, rel.Tag);
                }

                if (attachmentEntities.Count > 0)
                {
                    // Runs last, after the delete and all audit writes.
                    AttachmentsController.DeleteAttachments(GetConnection(), AttachmentsConfiguration, attachmentEntities);
                }
            }
        }

    }
}
