/*
 * Runs business-rule triggers over the pending object operations before they are saved, fills
 * foreign-key constraint fields for inserted or linked records, and collects the cleanup work for
 * a deleted record's relationships. CheckTriggersAndPrepare makes two passes over the operations:
 * the first assigns constraint fields and prepares link operations, and the second fires field,
 * object and relationship triggers and marks operations ready to save. The AssignConstraintFields
 * overloads keep a per-op or per-link flag so repeated calls assign only once. ClearRelationships
 * and its archival variant walk cascading child relationships depth first and share one set of
 * visited relationship names, which stops the walk from running in cycles.
 */
using AngleSharp.Common;
using DataLayer.AuditLog;
using DataLayer.Audits;
using DataLayer.DataConstant;
using DataLayer.Db;
using DataLayer.Extensions;
using DataLayer.Helpers;
using DataLayer.IncidentAssociation.DataModels;
using DataLayer.Layer;
using DataLayer.ObjectData;
using static DataLayer.QuerySyntax;
using DataLayer.Recurrences;
using DataLayer.Transaction;
using DataLayer.Transaction.DataModel;
using DataLayer.Utils;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Values;
using Newtonsoft.Json.Linq;
using SaaS.ComponentConfigDefinition;
using SaaS.ManifestDefinition;
using Sanitizer.CompileTime.SanitizeException;
using SecurityData.SecurityFramework;
using SecurityData.SecurityFramework.DataModels;
using ServiceManager.Authentication.Sso.Contract;
using ServiceManager.Cache;
using ServiceManager.CentralConfig.Contract;
using ServiceManager.Encryption;
using ServiceManager.JsonReadWrite;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.Service.Common.Logging;
using ServiceManager.Shared.Configurations;
using ServiceManager.Shared.Contexts;
using ServiceManager.Shared.DataModels;
using ServiceManager.Shared.Enumerations;
using ServiceManager.Shared.Utilities;
using ServiceManager.Shared.Utilities.ConfigUtilities;
using ServiceManager.StandardizedMetadata;
using ServiceManager.Telemetry.EventsAndCounters;
using ServiceManager.Timezone;
using ServiceManager.UserActivity;
using ServiceManager.UserActivity.DataModels;
using SoapServices.Services;
using SQLError;
using SqlOutputCache.DataModel;
using Sso12Data.Sso12Types;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;
using RelationshipExtension = DataLayer.Extensions.RelationshipExtension;
using StringExtensions = DataLayer.Extensions.StringExtensions;

namespace DataLayer
{
	public partial class ObjectTransaction : IObjectTransaction, IDisposable
	{
		/// <summary>
		/// Called with the actions already triggered and the method actions invoked directly; it
		/// adds newly triggered actions to triggeredActions and records save errors in errors.
		/// Because object triggers are gated on IsSaveReady and field triggers on ModifiedFields,
		/// calling it again after triggered actions ran only fires rules for what changed since.
		/// </summary>
		void CheckTriggersAndPrepare(List<TriggeredAction> triggeredActions, SaveResponseErrors errors, IExecuteAction executeAction, IEnumerable<TriggeredAction> invokedActions, IConnection connection)
		{
            // Iterating over a copy lets constraint assignment and link preparation add operations
            // to Ops without breaking the enumeration; operations added here are not visited in
            // this pass.
            foreach (var op in new List<ObjectOp>(Ops.Values))
            {
                // Only a child insert that is still waiting to be saved gets its constraint fields
                // here, and its parent must already be in Ops under ParentId or the indexer lookup
                // fails.
                if (op.IsSaveReady == false && op.OpKind == ObjectOp.Kind.Insert && op.ParentId != null)
                {
                    // The last step of a link operation, it is now possible to apply constraint fields
                    AssignConstraintFields(
                        isForSave: true,
                        linkOpKind: LinkOp.Kind.Link,
                        op: op,
                        parentOp: Ops[op.ParentId],
                        errors: errors
                    );
                }

                op.PrepareLinkOps(errors);
            }

            // A second snapshot is taken so that operations added during the first pass are
            // included, while triggers fired in this pass can still add operations safely.
            foreach (var op in new List<ObjectOp>(Ops.Values))
            {
                if (op.OpKind == ObjectOp.Kind.Update || op.OpKind == ObjectOp.Kind.Insert)
                {
                    // "per type" and "per instance" rules cannot be triggered in a loop of multiple objects
                    // so check them only when the OpKind is either Update or Insert.
                    // "per method" rules can be triggered in a loop, and the loop-detection is implemented in the triggerings.
                    if (op.ModifiedFields.Count > 0)
                    {
                        // Per-type rules run before per-instance rules, and both see the same op
                        // and the same triggeredActions list, so actions queued by the first call
                        // are visible to the second.
                        ObjectTransactionTriggers.CheckFieldTriggersPerType(this, BusinessRulesPerType, op, triggeredActions, executeAction, connection);
                        ObjectTransactionTriggers.CheckFieldTriggersPerInstance(this, BusinessRulesPerInstance, op, triggeredActions, executeAction, connection);
                    }
                }

                // Remove from the triggeredActions the "method" rules that were invoked directly
                triggeredActions.RemoveAll(a => invokedActions.Any(a.IsEqual));
                // triggeredActions may have a copy of this op, if the triggering method changed
                // under both a Get action and a SaveObject action in same operation. In this case, delay saving until the triggering method has been completely considered.
                if (op.IsSaveReady == false && op.OpKind != ObjectOp.Kind.Refer && triggeredActions.All(a => a.ObjectId != op.Id))
                {
                    // Object triggers fire at most once per op: the flag set right after stops
                    // later calls from repeating them, and Refer operations never reach this
                    // point, so they are not marked save-ready here.
                    ObjectTransactionTriggers.CheckObjectTriggersPerType(this, BusinessRulesPerType, op, triggeredActions, executeAction, connection);
                    ObjectTransactionTriggers.CheckObjectTriggersPerInstance(this, BusinessRulesPerInstance, op, triggeredActions, executeAction, connection);
                    op.IsSaveReady = true; // The Save can be delayed until all rules have been triggered
                }

				// Link operations become save-ready on every pass, even when the op itself is
				// still held back by a pending triggered action.
				foreach (var linkOp in op.LinkOps.Where(l => l.IsSaveReady == false))
				{
					linkOp.IsSaveReady = true;
				}

				if (op.OpKind == ObjectOp.Kind.Insert || op.OpKind == ObjectOp.Kind.Delete)
				{
					// Triggers when neccesary, after OBJECTCHANGED():
					if (op.ParentId != null && op.OpRel2 == null)
					{
						// An insert under a parent counts as a link and a delete as an unlink; ops
						// that have an OpRel2 are left out of this relationship triggering.
						LinkOp.Kind linkOpKind = op.OpKind == ObjectOp.Kind.Insert ? LinkOp.Kind.Link : LinkOp.Kind.Unlink;
						ObjectTransactionTriggers.CheckRelationshipTriggers(this, BusinessRulesPerType, linkOpKind, op.Table.TableRef, op.Id, Ops[op.ParentId].Table.TableRef,
							Ops[op.ParentId].Id, op.Relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);
						ObjectTransactionTriggers.CheckRelationshipTriggersPerInstance(this, BusinessRulesPerInstance, linkOpKind, op.Table.TableRef, op.Id, Ops[op.ParentId].Table.TableRef,
							Ops[op.ParentId].Id, op.Relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);
					}
				}

				// Triggers when neccesary, before OBJECTCHANGED():
                if (op.OpKind == ObjectOp.Kind.Update || (op.OpKind == ObjectOp.Kind.Insert && op.ParentId == null))
                {
                    // Check LinkFields
                    var linkFields = op.ModifiedFields.Select(f => op.Table.Fields[f]).Where(f => f.IsLinkField());
                    // Only fields that changed and are link fields are checked; the matching
                    // complex field carries the Link metadata naming the id field and the target
                    // table.
                    foreach (var linkField in linkFields)
                    {
                        IFieldMetaData refFieldMeta;
                        if (op.Table.Fields.TryGetValue(linkField.ComplexFieldName(), out refFieldMeta))
                        {
                            ILinkMetaData link = refFieldMeta.Link;
                            object currentValue = null;
                            // The trigger fires only when the link id field has a non-null current
                            // value that names an op already held by this transaction.
                            if (!string.IsNullOrEmpty(link?.LinkIdFieldRef) && !string.IsNullOrEmpty(link.LinkTableRef)
                                && op.TryGetCurrentValue(link.LinkIdFieldRef, out currentValue) && currentValue != null
                                && TryGetOp(currentValue as string, out var fieldOp))
                            {
                                ITableMetaData tableMeta = Meta.Readonly.Get<ITableMetaData>(link.LinkTableRef, SessionContext);
                                // All relationships whose foreign key is the link id field get
                                // their own link trigger pair, so one field change can fire
                                // several relationship rules.
                                List<IRelationshipMetaData> linkRelationships = op.Table.FindRelationshipsByForeignKey(SessionContext, tableMeta, link.LinkIdFieldRef);
                                if (linkRelationships != null && linkRelationships.Any())
                                {
                                    foreach (IRelationshipMetaData relationship in linkRelationships)
                                    {
                                        ObjectTransactionTriggers.CheckRelationshipTriggers(this, BusinessRulesPerType, LinkOp.Kind.Link, op.Table.TableRef, op.Id, tableMeta.TableRef, fieldOp.Id, relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);
                                        ObjectTransactionTriggers.CheckRelationshipTriggersPerInstance(this, BusinessRulesPerInstance, LinkOp.Kind.Link, op.Table.TableRef, op.Id, tableMeta.TableRef, fieldOp.Id, relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);

                                        // Also trigger the un-link if applicable
                                        object originalValue = null;
                                        // The unlink is fired against the original id only when it
                                        // differs from the new target's real id; for example,
                                        // changing the link from record A to record B fires a link
                                        // for B's op and an unlink for A's id.
                                        if (op.TryGetOriginalValue(link.LinkIdFieldRef, out originalValue)
                                        && originalValue != null
                                        && !StringExtensions.IsEqualStringValue(fieldOp.RealId, originalValue))
                                        {
                                            ObjectTransactionTriggers.CheckRelationshipTriggers(this, BusinessRulesPerType, LinkOp.Kind.Unlink, op.Table.TableRef, op.Id, tableMeta.TableRef, (string)originalValue, relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);
                                            ObjectTransactionTriggers.CheckRelationshipTriggersPerInstance(this, BusinessRulesPerInstance, LinkOp.Kind.Unlink, op.Table.TableRef, op.Id, tableMeta.TableRef, (string)originalValue, relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Trigger on LinkOps
                foreach (var linkOp in op.LinkOps.Where(linkOp => linkOp.OpRel2 == null))
                {
                    // Each link operation without an OpRel2 fires relationship triggers with the
                    // target op in the position that the parent-link triggers above use for the
                    // child, and the current op in the parent position.
                    ObjectTransactionTriggers.CheckRelationshipTriggers(this, BusinessRulesPerType, linkOp.OpKind, Ops[linkOp.TargetId].Table.TableRef, Ops[linkOp.TargetId].Id, op.Table.TableRef, op.Id, linkOp.Relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);
                    ObjectTransactionTriggers.CheckRelationshipTriggersPerInstance(this, BusinessRulesPerInstance, linkOp.OpKind, Ops[linkOp.TargetId].Table.TableRef, Ops[linkOp.TargetId].Id, op.Table.TableRef, op.Id, linkOp.Relationship, triggeredActions, _triggeredRelationshipActions, executeAction, connection);
                }

                // Clearing the changed fields at the end of each op's pass is what keeps field and
                // link-field triggers from firing again for the same changes on a later call.
                op.ModifiedFields.Clear();
            }
        }

        /// Fill constraint field values used in insert or link
        /// Returns false if a critical error is encountered
        internal bool AssignConstraintFields(bool isForSave, LinkOp linkOp, ObjectOp op, ObjectOp parentOp, SaveResponseErrors errors)
        {
            // The flag is set only after a successful assignment, so an earlier failure leaves it
            // false and a later call tries again.
            if (linkOp.IsConstraintFieldsAssigned)
            {
                return true;
            }

            // Both operations must initialize before any field is assigned; their errors are
            // copied into errors and nothing is written when either fails.
            if (!op.TryInitialize())
            {
                errors.AddErrors(op.Errors);
                return false;
            }

            if (!parentOp.TryInitialize())
            {
                errors.AddErrors(parentOp.Errors);
                return false;
            }

            // A link that has an OpRel2 takes its foreign key from the join condition rather than
            // from relationship metadata.
            if (linkOp.OpRel2 != null)
            {
                AssignRel2ConstraintFields(isForSave, linkOp.OpKind, op, parentOp, linkOp.OpRel2, errors);
            }
            else
            {
                AssignConstraintFields(isForSave, linkOp.OpKind, op, parentOp, linkOp.Relationship, errors);
            }

            // Marking after the work makes a second call for the same link a no-op returning true.
            linkOp.IsConstraintFieldsAssigned = true;

            return true;
        }

        /// Fill constraint field values used in insert or link
        /// Returns false if a critical error is encountered
        bool AssignConstraintFields(bool isForSave, LinkOp.Kind linkOpKind, ObjectOp op, ObjectOp parentOp, SaveResponseErrors errors)
        {
            // Same steps as the link overload, but the done-flag and the relationship come from
            // the op itself; this form is used for child inserts made under a parent.
            if (op.IsConstraintFieldsAssigned)
            {
                return true;
            }

            if (!op.TryInitialize())
            {
                errors.AddErrors(op.Errors);
                return false;
            }

            if (!parentOp.TryInitialize())
            {
                errors.AddErrors(parentOp.Errors);
                return false;
            }

            if (op.OpRel2 != null)
            {
                AssignRel2ConstraintFields(isForSave, linkOpKind, op, parentOp, op.OpRel2, errors);
            }
            else
            {
                AssignConstraintFields(isForSave, linkOpKind, op, parentOp, op.Relationship, errors);
            }

            op.IsConstraintFieldsAssigned = true;

            return true;
        }

        /// <summary>
        /// Nothing is assigned when the join condition is missing or names no foreign-key field;
        /// MasterHere is passed as the direction flag to TryAssignConstraintField.
        /// </summary>
        private void AssignRel2ConstraintFields(bool isForSave, LinkOp.Kind linkOpKind, ObjectOp op, ObjectOp parentOp, IRel2MetaData rel2, SaveResponseErrors errors)
        {
            string fkField = null;
            string fkCategoryField = null;

            // Get fk fields from the join condition.
            if (rel2.JoinCondition != null)
            {
                // We use the FK field from the join condition to avoid loading the second join side (family).
                fkField = rel2.JoinCondition.ForeignKeyField;
                fkCategoryField = rel2.JoinCondition.R148CategoryField;
            }

            if (fkField != null)
            {
                op.TryAssignConstraintField(isForSave, linkOpKind, parentOp, fkField, fkCategoryField, rel2.MasterHere, errors);
            }
        }

        /// Call TryAssignConstraintField()
        /// Only handle links having child end
        void AssignConstraintFields(bool isForSave, LinkOp.Kind linkOpKind, ObjectOp childOp, ObjectOp parentOp, IRelationshipMetaData relMeta, SaveResponseErrors errors)
        {
            string fkField = null;
            string fkCategoryField = null;

            // Virtual many-to-many relationships and relationships without a foreign key assign
            // nothing; the category field may be null and is passed on as it is.
            if (relMeta.ForeignKey != null && relMeta.Implementation != RelationshipImplementation.ManyToManyVirtual)
            {
                fkField = relMeta.ForeignKey.FKField;
                fkCategoryField = relMeta.ForeignKey.FKCategoryField;

                if (FieldRefOrigin.IsOtherObjectField(fkField))
                {
                    // Convert to same-object field reference syntax
                    fkField = FieldRefOrigin.ToThisRecord(fkField);
                    fkCategoryField = FieldRefOrigin.ToThisRecord(fkCategoryField);
                }
            }

            if (fkField != null)
            {
                // The child op writes the parent's id into its own foreign-key field, with the
                // relationship's direction passed as the last flag.
                childOp.TryAssignConstraintField(isForSave, linkOpKind, parentOp, fkField, fkCategoryField, relMeta.IsNormalDirection(), errors);
            }
        }

        /// <summary>
        /// Each call starts with an empty audit dictionary and an empty visited set, but appends
        /// its delete, update and attachment work to the lists the caller passes in; the returned
        /// dictionary is the one the walk looks up by table name.
        /// </summary>
        Dictionary<string, AuditChangeDelete> ClearRelationships(ObjectOp op, List<Delete> deleteResult, List<Update> updateResult, List<AttachmentEntity> deleteAttachments)
        {
            Dictionary<string, AuditChangeDelete> auditChangeDeleteDictionary = new Dictionary<string, AuditChangeDelete>();
            HashSet<string> recursiveRelationships = new HashSet<string>();
            
            ClearRecursiveRelationships(op.Table, new List<string> { op.Id },  auditChangeDeleteDictionary,recursiveRelationships,deleteResult,updateResult,deleteAttachments);
            return auditChangeDeleteDictionary;
        }

        /// <summary>
        /// Same walk as ClearRelationships, except that the work is collected as queries in
        /// concurrent bags passed by reference.
        /// </summary>
        Dictionary<string, AuditChangeDelete> ClearRelationshipsArchival(ObjectOp op,ref  ConcurrentBag<Delete> deleteQueryList, ref ConcurrentBag<Query> queryListToDelete, ConcurrentBag<Query> deleteAttachments)
        {
            Dictionary<string, AuditChangeDelete> auditChangeDeleteDictionary = new Dictionary<string, AuditChangeDelete>();
            HashSet<string> recursiveRelationships = new HashSet<string>();

            ClearRecursiveRelationshipsArchival(op.Table, new List<string> { op.Id }, auditChangeDeleteDictionary, recursiveRelationships, ref deleteQueryList,ref queryListToDelete, deleteAttachments);
            return auditChangeDeleteDictionary;
        }

        /// <summary>
        /// Depth first: for a cascading relationship the child records are cleared before this
        /// table's own relationship is, so child work lands in the lists ahead of the parent's.
        /// </summary>
        void ClearRecursiveRelationships(ITableMetaData tableMeta, List<string> ids, Dictionary<string,AuditChangeDelete> auditChangeDeleteDictionary, HashSet<string> recursiveRelationships, List<Delete> deleteResult, List<Update> updateResult, List<AttachmentEntity> deleteAttachments)
        {
            // A copy is built so that a group member can also take the base table's relationships;
            // on a key clash the member's own relationship wins.
            Dictionary<string, IRelationshipMetaData> relDictionary = tableMeta.Relationships.ToDictionary(rel => rel.Key, rel => rel.Value);
            if (tableMeta.IsGroupMember())
            {
                ITableMetaData parentTableMeta = Meta.Readonly.Get<ITableMetaData>(tableMeta.GroupBaseTableRef(),SessionContext);
                if (parentTableMeta != null)
                {
                    foreach (var parentRel in parentTableMeta.Relationships.Where(rel => !relDictionary.ContainsKey(rel.Key)))
                    {
                        relDictionary.Add(parentRel.Key, parentRel.Value);
                    }
                }
            }
            // Only relationship keys containing a dot are processed; the table reference is taken
            // from that key.
            foreach (var rel in relDictionary.Where(p => p.Key.Contains('.')))
            {
                string relTableRef = rel.Key.TableRefFromRelationshipKey();
                // Relationships to tables whose reference starts with "Audit_" are never cleared
                // by this walk.
                if (!relTableRef.StartsWith("Audit_"))
                {
                    // The visited set is shared by the whole recursion and keyed by designer name,
                    // so a relationship handled for one table is not handled again for another
                    // table or other ids.
                    if (!recursiveRelationships.Contains(rel.Value.DesignerName))
                    {
                        recursiveRelationships.Add(rel.Value.DesignerName);
                        AuditChangeDelete value;
                        // Only cascade-to-child relationships in normal direction recurse; child
                        // ids come from the link table for virtual many-to-many relationships and
                        // from the child table otherwise.
                        if (rel.Value.Binding == RelationshipBinding.Cascade2Child && rel.Value.Direction ==RelationshipDirection.Normal)
                        {
                            TableMetaData relTable = Meta.Readonly.Get<TableMetaData>(relTableRef, SessionContext);
                            var childIds = rel.Value.Implementation == RelationshipImplementation.ManyToManyVirtual ? CheckLinkTableReferences(tableMeta, relTable, rel.Value, ids) : CheckCascadeChild(tableMeta, relTable, rel.Value, ids);
                            // Recursion happens only for 1 to 1999 child ids; with 0 ids, or 2000
                            // or more, those children are not visited.
                            if (childIds.Count > 0 && childIds.Count < 2000)
                            {
                                ClearRecursiveRelationships(relTable, childIds, auditChangeDeleteDictionary, recursiveRelationships, deleteResult, updateResult, deleteAttachments);
                            }
                        }

                        // At 2000 ids the relationship is still cleared, at 2001 it is skipped, so
                        // a very large id set leaves this relationship alone here.
                        if (ids.Count <= 2000)
                        {
                            // A relationship already recorded for this table name with the same
                            // key is not cleared a second time.
                            if (!auditChangeDeleteDictionary.TryGetValue(tableMeta.TableName, out value) || !value.RelationWithReference.ContainsKey(rel.Key))
                            {
                                ClearOneRelationship(ids, tableMeta, rel.Key, rel.Value, auditChangeDeleteDictionary, deleteResult,updateResult,deleteAttachments);
                            }
                        }
                    }
                }
               
            }
        }

        /// <summary>
        /// Mirrors ClearRecursiveRelationships, adding deletes and queries to the bags instead of
        /// lists, with an extra check that skips tables already queued for deletion.
        /// </summary>
        void ClearRecursiveRelationshipsArchival(ITableMetaData tableMeta, List<string> ids, Dictionary<string, AuditChangeDelete> auditChangeDeleteDictionary, HashSet<string> recursiveRelationships, ref ConcurrentBag<Delete> deleteQueryList, ref ConcurrentBag<Query> queryListToDelete, ConcurrentBag<Query> deleteAttachments)
        {
            Dictionary<string, IRelationshipMetaData> relDictionary = tableMeta.Relationships.ToDictionary(rel => rel.Key, rel => rel.Value);
            if (tableMeta.IsGroupMember())
            {
                ITableMetaData parentTableMeta = Meta.Readonly.Get<ITableMetaData>(tableMeta.GroupBaseTableRef(), SessionContext);
                if (parentTableMeta != null)
                {
                    foreach (var parentRel in parentTableMeta.Relationships.Where(rel => !relDictionary.ContainsKey(rel.Key)))
                    {
                        relDictionary.Add(parentRel.Key, parentRel.Value);
                    }
                }
            }
            foreach (var rel in relDictionary.Where(p => p.Key.Contains('.')))
            {
                string relTableRef = rel.Key.TableRefFromRelationshipKey();
                if (!relTableRef.StartsWith("Audit_"))
                {
                    // The relationship is skipped when any queued query already touches a table
                    // whose name equals the part of relTableRef before its first '#'; when
                    // queryListToDelete is null nothing is skipped by this check.
                    if ((queryListToDelete != null && !queryListToDelete.Any(x => x.Tables.Where(y=>y.TableName==relTableRef.Substring(0,relTableRef.IndexOf("#")) ).Any())) || queryListToDelete==null)
                    {
                        if (!recursiveRelationships.Contains(rel.Value.DesignerName))
                        {
                            recursiveRelationships.Add(rel.Value.DesignerName);
                            AuditChangeDelete value;
                            if (rel.Value.Binding == RelationshipBinding.Cascade2Child && rel.Value.Direction == RelationshipDirection.Normal)
                            {
                                TableMetaData relTable = Meta.Readonly.Get<TableMetaData>(relTableRef, SessionContext);

                                var childIds = rel.Value.Implementation == RelationshipImplementation.ManyToManyVirtual ? CheckLinkTableReferences(tableMeta, relTable, rel.Value, ids) : CheckCascadeChild(tableMeta, relTable, rel.Value, ids);
                                // The same 1 to 1999 child-id range as the non-archival walk
                                // decides whether children are visited.
                                if (childIds.Count > 0 && childIds.Count < 2000)
                                {
                                    ClearRecursiveRelationshipsArchival(relTable, childIds, auditChangeDeleteDictionary, recursiveRelationships, ref deleteQueryList, ref queryListToDelete, deleteAttachments);
                                }
                            }
                            // As above, at most 2000 ids are cleared for one relationship.
                            if (ids.Count <= 2000)
                            {
                                if (!auditChangeDeleteDictionary.TryGetValue(tableMeta.TableName, out value) || !value.RelationWithReference.ContainsKey(rel.Key))
                                {
                                    ClearOneRelationshipArchival(ids, tableMeta, rel.Key, rel.Value, auditChangeDeleteDictionary, ref deleteQueryList, ref queryListToDelete, deleteAttachments);
                                }
                            }

                        }
                    }
                }

            }
        }

    }
}
