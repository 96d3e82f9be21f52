/*
 * Extends BoChange with the group-related parts of a business object change: checking that fields
 * behind exactly-one relationship ends are unique, queuing what to remove when an object is
 * deleted, and copying a change across a group. A base change is pushed into each member as a new
 * BoChange, and a member's field change is folded into its group base as one. Both kinds land in
 * RelatedBoChanges keyed by table ref, which also keeps a table from being handled twice. The copy
 * methods read FieldsToAdd, FieldsToUpdate and FieldsToDelete, so they carry over only what those
 * lists hold when called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Shared.Collections.Extensions;
using SaaS.WebUI.RelationDesigner.src;
using DBMaintain = DataLayer.DbMaintenance.DBMaintain;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public partial class BoChange
    {
        /// <summary>
        /// Marks a relationship field reference that names a field of the table at the other end of
        /// the relationship; the prefix is stripped before the field is looked up.
        /// </summary>
        private const string OtherFieldPrefix = "(other)";

        /// <summary>
        /// Checks each named relationship whose exactly-one side names a field, and reports every
        /// such field that is neither the table's primary key nor flagged Unique. It keeps going
        /// after a failure so all errors are collected in Result, and returns false if any was
        /// found. Names missing from NewTable, relationships without such a field, and other tables
        /// that cannot be found are skipped without a report.
        /// </summary>
        private bool ValidateRelationships1CardinalityAndUniqueFields(ISessionContext context, IConnection connection, List<string> relationshipNames)
        {
            var result = true;
            foreach (var name in relationshipNames)
            {
                RelationshipMetaData relationship;
                if (!NewTable.Relationships.TryGetValue(name, out relationship))
                {
                    continue;
                }
                var fieldRef = CompositeTable.GetRelationship1CardinalityField(relationship);
                if (string.IsNullOrEmpty(fieldRef))
                {
                    continue;
                }

                ITableMetaData table = NewTable;
                var fieldName = fieldRef.Trim();
                // For example, "(other) Code" becomes "Code", which is then looked up in the other
                // table. That table is found in the registry first, then among tables still being
                // saved.
                if (fieldName.StartsWith(OtherFieldPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    fieldName = fieldName.Substring(OtherFieldPrefix.Length).Trim();
                    var otherTableRef = RelationDesignerHelper.GetTableFromKey(name);
                    table = Meta.Readonly.Get<ITableMetaData>(otherTableRef, context, connection)
                        ?? CompositeTable.FindTableForSaveFromAdditionalData(context, otherTableRef);
                    if (table == null)
                    {
                        continue;
                    }
                }

                IFieldMetaData field;
                // The primary key always counts as unique. The comparison ignores case, so "recid"
                // matches "RecId".
                var isUnique = string.Equals(table.PrimaryKeyFieldRef, fieldName, StringComparison.OrdinalIgnoreCase)
                    || (table.Fields.TryGetValue(fieldName, out field) && field.Unique);
                if (!isUnique)
                {
                    Result.AddError(S._S("Relationship {0} definition error. Field {1}.{2} must be defined as unique field in table {3}.",
                        relationship.DesignerName, table.DesignerName, fieldName, table.DisplayName));
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Deleting an object outside a group queues every field and index of the stored table,
        /// falling back to NewTable when there is no stored one, plus its grids, forms and layouts.
        /// </summary>
        private void FindChangesOnDeletingNonGroupMemberBo(ISessionContext context, IConnection connection,
            HashSet<string> updateTableRefSet, HashSet<string> deleteTableRefSet)
        {
            IsDeletingBusinessObject = true;
            var table = OldTable ?? NewTable;
            FieldsToDelete.AddRange(table.Fields.Keys);
            if (table.Indexes != null)
            {
                IndexesToDelete.AddRange(table.Indexes.Keys);
            }
            FindUiMetadataToDelete(context);
        }

        /// <summary>
        /// A group member queues only its UI metadata. No fields or indexes are queued, since the
        /// member's columns live in the table it shares with the base.
        /// </summary>
        private void FindChangesOnDeletingGroupMemberBo(ISessionContext context, IConnection connection,
            HashSet<string> updateTableRefSet, HashSet<string> deleteTableRefSet)
        {
            IsDeletingBusinessObject = true;
            IsDeletingGroupMember = true;
            FindUiMetadataToDelete(context);
        }

        /// <summary>
        /// Collects grids, forms and layouts bound to this table, matched case-insensitively. Each
        /// is identified by its Id, or by its Name when Id is null.
        /// </summary>
        private void FindUiMetadataToDelete(ISessionContext context)
        {
            var tableRef = NewTable.TableRef;
            GridsToDelete.AddRange(Meta.Readonly.GetAll<IGridMetaData>(context)
                .Where(g => string.Equals(g.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
                .Select(g => g.Id ?? g.Name));
            FormsToDelete.AddRange(Meta.Readonly.GetAll<IFormMetaData>(context)
                .Where(f => string.Equals(f.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
                .Select(f => f.Id ?? f.Name));
            LayoutsToDelete.AddRange(Meta.Readonly.GetAll<ILayoutMetaData>(context)
                .Where(l => string.Equals(l.TableRef, tableRef, StringComparison.OrdinalIgnoreCase))
                .Select(l => l.Id ?? l.Name));
        }

        /// <summary>
        /// Pushes this base change down to each subtype of the group. Members already being added,
        /// updated or given a related change are left out, so no table gets two changes.
        /// </summary>
        public void SynchronizeChangesInBaseToMember(ISessionContext context, IConnection connection,
            HashSet<string> newTableRefSet, HashSet<string> updateTableRefSet, DBMaintain.SyncIndexMethod syncIndexMethod)
        {
            // Fills the validated-field lists read in the loop below, so it has to run before the
            // loop.
            FindChangedValidatedFieldsToApplyMember();
            var members = MetadataUtils.FindTableSubtypes(NewTable.TableRef, context, connection)
                .Where(m => m != null && m.TableRef != NewTable.TableRef)
                .Select(m => m.TableRef)
                .Where(r => !newTableRefSet.Contains(r) && !updateTableRefSet.Contains(r) && !RelatedBoChanges.ContainsKey(r))
                .ToList();

            foreach (var memberRef in members)
            {
                var originMember = Meta.Readonly.Get<TableMetaData>(memberRef, context, connection);
                var newMember = Meta.Writable.Get<TableMetaData>(memberRef, context, connection);
                if (originMember == null || newMember == null)
                {
                    continue;
                }

                // Deletes run before adds and updates, so a field that is both deleted and
                // re-added ends up with NewTable's definition.
                foreach (var f in FieldsToDelete)
                {
                    newMember.Fields.Remove(f);
                }
                foreach (var f in FieldsToAdd.Concat(FieldsToUpdate))
                {
                    // Each member gets its own clone of each field. The validated-field entries
                    // further down are assigned as they are, without cloning.
                    newMember.Fields[f] = (FieldMetaData)NewTable.Fields[f].Clone();
                }
                foreach (var f in ValidatedFieldsToDeleteFromMember)
                {
                    newMember.ValidatedFields.Remove(f);
                }
                foreach (var f in ValidatedFieldsToAddToMember.Concat(ValidatedFieldsToUpdateMember))
                {
                    newMember.ValidatedFields[f] = NewTable.ValidatedFields[f];
                }

                // The stored and edited member metadata become a change of their own. It shares
                // this change's Result, so errors from both collect in one place.
                RelatedBoChanges.Add(memberRef, new BoChange(originMember, newMember, Result, _sourceInfo));
            }
        }

        /// <summary>
        /// Same as the overload below, with no index synchronization.
        /// </summary>
        public void SynchronizeChangesInMemberToGroupBase(ISessionContext context, IConnection connection,
            HashSet<string> newTableRefSet, HashSet<string> updateTableRefSet)
        {
            SynchronizeChangesInMemberToGroupBase(context, connection, newTableRefSet, updateTableRefSet, DBMaintain.SyncIndexMethod.None);
        }

        public void SynchronizeChangesInMemberToGroupBase(ISessionContext context, IConnection connection,
            HashSet<string> newTableRefSet, HashSet<string> updateTableRefSet, DBMaintain.SyncIndexMethod syncIndexMethod)
        {
            // Stops when there is no base, when this table is the base, or when the base is
            // already being added, updated or changed elsewhere.
            var baseRef = NewTable.GroupBaseTableRef();
            if (string.IsNullOrEmpty(baseRef) || baseRef == NewTable.TableRef
                || newTableRefSet.Contains(baseRef) || updateTableRefSet.Contains(baseRef) || RelatedBoChanges.ContainsKey(baseRef))
            {
                return;
            }

            var originBase = Meta.Readonly.Get<TableMetaData>(baseRef, context, connection);
            var newBase = Meta.Writable.Get<TableMetaData>(baseRef, context, connection);
            if (originBase == null || newBase == null)
            {
                return;
            }

            // The other members, read as stored, decide whether a deleted field may leave the
            // base.
            var otherMembers = MetadataUtils.FindTableSubtypes(baseRef, context, connection)
                .Where(m => m != null && m.TableRef != NewTable.TableRef && m.TableRef != baseRef)
                .Select(m => Meta.Readonly.Get<TableMetaData>(m.TableRef, context, connection))
                .Where(m => m != null)
                .ToList();

            // the base and its members share one database table: the member's own change alters its columns, the base takes the
            // union of the members' fields in its definition only
            var changed = false;
            // A new field goes into the base only when the base lacks it. Updates only touch
            // fields the base already has.
            foreach (var f in FieldsToAdd.Where(f => !newBase.Fields.ContainsKey(f)))
            {
                newBase.Fields.Add(f, (FieldMetaData)NewTable.Fields[f].Clone());
                changed = true;
            }
            foreach (var f in FieldsToUpdate.Where(f => newBase.Fields.ContainsKey(f)))
            {
                newBase.Fields[f] = (FieldMetaData)NewTable.Fields[f].Clone();
                changed = true;
            }
            // A field leaves the base only if no other member still declares it. For example, if
            // members A and B both have Code and A deletes it, the base keeps Code.
            foreach (var f in FieldsToDelete.Where(f => newBase.Fields.ContainsKey(f) && !otherMembers.Any(m => m.Fields.ContainsKey(f))))
            {
                newBase.Fields.Remove(f);
                changed = true;
            }

            // No related change is recorded when the base definition stays the same.
            if (changed)
            {
                RelatedBoChanges.Add(baseRef, new BoChange(originBase, newBase, Result, _sourceInfo));
            }
        }
    }
}
