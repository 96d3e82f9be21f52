/*
 * Records delete, purge, link and unlink requests as operations in the transaction's `Ops` map,
 * and works out which stored fields an update must load before its rules run. Deletes turn a
 * referring op into a delete op that owns an `ObjectDelete` statement, and can tie it to a parent
 * op. Link requests resolve relationship metadata, check role-assignment permissions and queue a
 * `LinkOp` on one op. Most of them then record the related ids on both ops' in-memory relation
 * keys. `Ops` is keyed by object id and shared by every method here, and `AddObjectOp` runs before
 * any `Ops[...]` indexing so the entries exist. The lookup helpers find ops by exact key or by
 * `Is(id)`, and `GetConcreteObjectType` derives the concrete table ref of a base-type record from
 * the op's current values or from metadata.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using DataLayer;
using DataLayer.BusinessRules;
using DataLayer.Cryptography;
using DataLayer.Extensions;
using DataLayer.SaaSEntity.API;
using DataLayer.Security.SaaS;
using DataLayer.Transaction;
using MetaDataDefinition;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;
using SaaSFramework;
using SaaSFramework.Logging;
using SaaSFramework.Security;
using SaaSFramework.Serialization;
using SaaSFramework.SessionManagement;


namespace DataLayer
{
	public partial class ObjectTransaction : IObjectTransaction, IDisposable
	{
        /// <summary>
        /// Builds the deduplicated set of field names whose stored values an update of `fields` may
        /// need. It starts from the possible target fields, then adds every field read by
        /// UpdateObject business-rule expressions, enabled save validations, the targets' field
        /// rules, before-save values, always-calculated rules and the final state rule. Last come
        /// conditional expressions and enforced validations whose condition mentions a target.
        /// `objectId` must already be a key of `Ops`, or the indexer throws.
        /// </summary>
        internal HashSet<string> GetReferencedFieldsForUpdate<T>(string objectId, IEnumerable<T> fields, Func<T, string> getFieldNameDelegate)
		{
			var op = Ops[objectId];

			// With override rules present, the table's required expressions are merged with the
			// override's required set, passing the complete-override flag through; otherwise the
			// table's own map is used unchanged. Its keys feed `PossibleTargetFields`, and its
			// entries are scanned again near the end.
			var readOnlyFields = op.OverrideRules == null 
                ? op.Rules.RequiredExpressions 
                : MetadataUtils.MergeReadOrRequiredExpressions(this.SessionContext, op.Table.TableRef, op.Rules.RequiredExpressions,
                            op.OverrideRules.Required, false, op.OverrideRules.RequiredCompleteOverride);

			var possibleTargetFields = RuleDef.PossibleTargetFields(op.Table, op.Rules, fields, getFieldNameDelegate, readOnlyFields.Keys);

			//All fields required for all current rules.
			HashSet<string> rf = new HashSet<string>(possibleTargetFields);

			// Only business rules whose action is an UpdateObject action contribute, and only the
			// field values that carry an expression; field values with a null expression add
			// nothing.
			foreach (var fv in BusinessRuleMetaDataHelper.GetBusinessRulesForObject(op.Table, "UpdateObject", this.SessionContext, this.GetConnection()).Where(ta => ta.ActionDefinition is UpdateObjectActionMetaData).SelectMany(ta => ((UpdateObjectActionMetaData)ta.ActionDefinition).FieldValues.Where(fv => fv.Expression != null)))
			{
				RuleDef.CollectExpressionFields(fv.Expression, rf);
			}

			if(op.Rules.ValidationOnSave != null)
			{
				// Disabled save validations are skipped, so their fields are not loaded.
				foreach (var vr in op.Rules.ValidationOnSave.Where(vr => !vr.Disable))
				{
					RuleDef.CollectExpressionFields(vr.ValidationExpression, rf);
				}
			}

			// Field rules are collected for the possible targets only, not for fields added to
			// `rf` by the expressions above.
			foreach(string f in possibleTargetFields)
			{
				RuleDef.CollectFieldRulesFields(f, op.Rules, rf);
			}

			foreach(var r in op.Rules.BeforeSaveValues)
			{
				RuleDef.CollectExpressionFields(r.Expression, rf);
			}

            // Only calculated rules of kind `Always` are included; other calculated kinds add no
            // fields here.
            foreach (var r in op.Table.CalculatedRules.Values.Where(r => r.Calculated == CalculatedType.Always))
			{
				RuleDef.CollectExpressionFields(r.CalculatedExpression, rf);
			}

			if (op.Rules.FinalStateRule != null)
			{
				RuleDef.CollectExpressionFields(op.Rules.FinalStateRule.Expression, rf);
			}

			//Fields for readonly condition that may target one of this op's fields.
			foreach (var p in readOnlyFields.Where(p => possibleTargetFields.Overlaps(p.Value.FieldRefs)))
			{
				// The map key is added as well as the fields its expression reads. For example, if
				// an entry keyed "Status" has an expression reading "Owner" and "Owner" is a
				// possible target, `rf` gains "Status" plus every field in that expression.
				rf.Add(p.Key);
				RuleDef.CollectExpressionFields(p.Value, rf);
			}

			//Add fields required for any enforced validations
			foreach (var validatedField in op.Table.ValidatedFields)
			{
                // Each validated field's metadata is converted to a validation table. Only
                // enforced validations whose condition references a possible target add the
                // validated field and its condition's fields.
                FieldValidationTable ft = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedField.Value, SessionContext);
				if (ft.Enforced && ft.Condition != null && possibleTargetFields.Overlaps(ft.Condition.FieldRefs))
				{
					rf.Add(validatedField.Key);
					RuleDef.CollectExpressionFields(ft.Condition, rf);
				}
			}

			return rf;
		}

        /// <summary>
        /// Loads the stored database value of every field that `GetReferencedFieldsForUpdate`
        /// returns into the op, so rule expressions evaluated later can read them.
        /// </summary>
        private void EnsureFieldsForUpdate<T>(string objectId, IEnumerable<T> fields, Func<T, string> getFieldNameDelegate)
		{
			var rf = this.GetReferencedFieldsForUpdate(objectId, fields, getFieldNameDelegate);

			var op = Ops[objectId];

			foreach (string f in rf)
			{
				op.EnsureDbValueForField(f);
			}
		}

		/// <summary>
		/// Plain delete with no parent link and no purge.
		/// </summary>
		public void AddDelete(string tableRef, string objectId)
		{
			this.AddDelete(tableRef, objectId, null, null, null, false);
		}

		/// <summary>
		/// Delete that is also tied to a parent op through `relationshipTag`.
		/// </summary>
		public void AddDelete(string tableRef, string objectId, string parentTableRef, string parentId, string relationshipTag)
		{
			this.AddDelete(tableRef, objectId, parentTableRef, parentId, relationshipTag, false);
		}

		/// <summary>
		/// Purge: a delete that also marks the statement as a purge and switches the whole
		/// transaction into archive mode.
		/// </summary>
		public void AddPurge(string tableRef, string objectId)
		{
			this.AddDelete(tableRef, objectId, null, null, null, true);
		}

		// Purging an item skips applying additional deletes, before delete business rules, and permissions during instance deletion
		private void AddDelete(string tableRef, string objectId, string parentTableRef, string parentId, string relationshipTag, bool isPurge)
		{
			// `AddObjectOp` yields the op registered for `objectId`. Only the kind check below
			// decides whether it becomes a delete.
			var op = AddObjectOp(tableRef, objectId);

			// Only an op still in `Refer` kind is converted. An op already marked insert, update
			// or delete keeps its kind and statement, so a second `AddDelete` for the same id does
			// not rebuild the statement.
			if (op.OpKind == ObjectOp.Kind.Refer)
			{
				op.OpKind = ObjectOp.Kind.Delete;

				// The requested tableRef must equal the op's table, or, for a composite table, be
				// one of its composite contracts; any other combination throws.
				if (op.Table.TableRef != tableRef && (op.Table.ObjectType != ObjectType.Composite || op.Table.CompositeContracts.All(c => c != tableRef)))
				{
					throw new Exception(string.Format("AddDelete: tableRef {0} doesn't match op's tableRef {1}", tableRef, op.Table.TableRef));
				}

				// The delete statement targets the op's own table ref, which can differ from the
				// passed tableRef when a contract name was used.
				op.Statement = new ObjectDelete(SessionContext);
				((ObjectDelete)op.Statement).AddTable(op.Table.TableRef);
			}

			// Purge flags are set only when the op is a delete, so a purge request on an op
			// already in update kind leaves it an update.
			if (isPurge && op.OpKind == ObjectOp.Kind.Delete)
			{
				op.IsPurgeDelete = true;
				((ObjectDelete)op.Statement).MarkAsPurge();
			}

			if (!string.IsNullOrEmpty(parentTableRef))
			{
				// The parent op is linked to the delete op through the relationship tag, and its
				// `RealId` is pinned to the given parent id.
				var linkPop = AddParentOp(parentTableRef, parentId, relationshipTag, op);
				linkPop.RealId = parentId;
			}

			// Once any purge is queued, `_isArchiveOp` stays true. `Execute` then skips
			// before-save rules and validation for every op in the transaction.
			if (isPurge && !_isArchiveOp)
			{
				_isArchiveOp = true;
			}
		}

        /// <summary>
        /// Queues a rel2 link on the parent op, then records the ids on both ops straight away.
        /// `Ops[parentId]` and `Ops[objectId]` exist because `AddRel2LinkUnlink` registered them.
        /// </summary>
        public void AddRel2Link(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name)
        {
            var rt = AddRel2LinkUnlink(assignConstraintFields, LinkOp.Kind.Link, tableRef, objectId, parentTableRef, parentId, linkRel2Name, null);
            Link(Ops[parentId], Ops[objectId], rt);
        }

        /// <summary>
        /// Counterpart of `AddRel2Link`: queues an unlink on the parent op and removes the ids on
        /// both sides at once.
        /// </summary>
        public void AddRel2Unlink(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name)
        {
            var rt = AddRel2LinkUnlink(assignConstraintFields, LinkOp.Kind.Unlink, tableRef, objectId, parentTableRef, parentId, linkRel2Name, null);
            UnLink(Ops[parentId], Ops[objectId], rt);
        }

        /// <summary>
        /// Named rel2 variants pass a `linkDataRecID` through to the `LinkOp` and leave the ops'
        /// in-memory related ids unchanged.
        /// </summary>
        public void AddNamedRel2Link(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name, string linkDataRecID)
        {
            AddRel2LinkUnlink(assignConstraintFields, LinkOp.Kind.Link, tableRef, objectId, parentTableRef, parentId, linkRel2Name, linkDataRecID);
        }

        public void AddNamedRel2Unlink(bool assignConstraintFields, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name, string linkDataRecID)
        {
            AddRel2LinkUnlink(assignConstraintFields, LinkOp.Kind.Unlink, tableRef, objectId, parentTableRef, parentId, linkRel2Name, linkDataRecID);
        }

        /// <summary>
        /// The in-memory ids are updated only when `AddLinkOp` queued a new op, so repeating an
        /// identical link does not add the ids twice.
        /// </summary>
        public void AddLink(bool assignConstraintFields, string tableRef, string id, string otherTableRef, string otherId, string relationshipTag)
        {
            var linkFinalized = AddLinkOp(assignConstraintFields, LinkOp.Kind.Link, tableRef, id, otherTableRef, otherId, relationshipTag);
            if (linkFinalized)
            {
                Link(Ops[id], Ops[otherId], relationshipTag);
            }
        }

        /// <summary>
        /// Same as `AddLink` but removes ids; a duplicate unlink request changes nothing.
        /// </summary>
        public void AddUnlink(bool assignConstraintFields, string tableRef, string id, string otherTableRef, string otherId, string relationshipTag)
        {
            var linkFinalized = AddLinkOp(assignConstraintFields, LinkOp.Kind.Unlink, tableRef, id, otherTableRef, otherId, relationshipTag);
            if (linkFinalized)
            {
                UnLink(Ops[id], Ops[otherId], relationshipTag);
            }
        }

        /// <summary>
        /// Checks role-assignment permission, ensures ops exist for both records, and resolves the
        /// rel2 metadata from the parent's table. It returns the specifier so callers can update
        /// in-memory ids. Unlike `AddLinkOp`, it queues a new `LinkOp` even if an identical one is
        /// already present.
        /// </summary>
        private RelatedTableSpecifier AddRel2LinkUnlink(bool assignConstraintFields, LinkOp.Kind linkKind, string tableRef, string objectId, string parentTableRef, string parentId, string linkRel2Name, string linkDataRecID)
        {
            VerifyUserRoleLinkingPermissions(tableRef, objectId, parentTableRef, parentId);

            var op = AddObjectOp(tableRef, objectId);

            var parentOp = AddObjectOp(parentTableRef, parentId);

            var relTable = RelatedTableSpecifier.MakeRel2(parentOp.Table, linkRel2Name);
            IRel2MetaData rel2 = parentOp.Table.Rel2[relTable.Rel2Name];


            // `IsConstraintFieldsAssigned` is the inverse of `assignConstraintFields`: passing
            // true leaves the flag false. `IsSaveReady` always starts false.
            var lop = new LinkOp
            {
                OpKind = linkKind,
                OpRel2 = rel2,
                OpRel2Name = linkRel2Name,
                OpRel2LinkDataRecID = linkDataRecID,
                TargetId = objectId,
                //user opts to use business rule constraints field values
                IsConstraintFieldsAssigned = !assignConstraintFields,
                IsSaveReady = false
            };
            // The rel2 link op is owned by the parent op, not by the object being linked.
            parentOp.LinkOps.Add(lop);

            return relTable;
        }

        /// <summary>
        /// Returns true when a new `LinkOp` was queued and false when an identical one (same kind,
        /// target and relationship tag) already exists. Throws when no relationship matches the
        /// tag, or when a reversed related-table reference-collection relationship has no usable
        /// reverse.
        /// </summary>
        private bool AddLinkOp(bool assignConstraintFields, LinkOp.Kind linkKind, string tableRef, string id, string otherTableRef, string otherId, string relationshipTag)
        {
            var op = AddObjectOp(tableRef, id);

            var otherOp = AddObjectOp(otherTableRef, otherId);

            // The relationship is looked up on `otherOp`'s table toward `op`'s table by its
            // internal tag.
            IRelationshipMetaData relMeta = otherOp.Table.FindRelationship(this.SessionContext, op.Table, relationshipTag);

            if (relMeta == null)
            {
                throw new ObjectTransactionException(S._E("Relationship between {0} and {1} with internal reference name '{2}' cannot be found in {0}.", otherOp.Table.DesignerName, op.Table.DesignerName, relationshipTag));
            }

            bool orderSwapped = false;
            // For a relationship not in normal direction, the reverse relationship is tried first.
            // When found, the two ops swap, so the `LinkOp` lands on the other side and
            // `IsOrderSwapped` records it. Without a reverse, a related-table relationship with a
            // reference-collection end is accepted only as a self relationship; every other case
            // continues with the original direction.
            if (!relMeta.IsNormalDirection())
            {
                IRelationshipMetaData newRel_ = relMeta.FindReverseRelationship(otherOp.Table, this.SessionContext);

                if (newRel_ != null)
                {
                    relMeta = newRel_;
                    ObjectOp tempOp = op;
                    op = otherOp;
                    otherOp = tempOp;
                    orderSwapped = true;
                }

                else if (relMeta.Implementation == RelationshipImplementation.RelatedTable)
                {
                    if (relMeta.HereCardinality == RelationshipCardinality.ReferenceCollection || relMeta.ThereCardinality == RelationshipCardinality.ReferenceCollection)
                    {
                        if (!relMeta.IsSelfRelationship(otherOp.Table))
                        {
                            throw new ObjectTransactionException(S._E("{0} {1} and {2} via {3} failed, unable to find relationship in {2}.", linkKind, otherOp.Table.DesignerName, op.Table.DesignerName, relMeta.DesignerName));
                        }
                    }
                }
            }

            // The duplicate check runs before the permission checks, so a repeated request returns
            // false without querying roles again.
            if (otherOp.LinkOps.Any(o => o.OpKind == linkKind && o.TargetId == op.Id && o.Relationship != null && o.Relationship.Tag == relMeta.Tag))
            {
                return false;
            }

            // The permission check uses the caller's original table/id order, not the possibly
            // swapped ops.
            VerifyUserRoleLinkingPermissions(tableRef, id, otherTableRef, otherId);

            // Verify logged-in user is not lockout out of administrator roles
            string loginId;
            // Only unlinks are checked here: removing an admin role from an internal admin login
            // throws, and linking is never blocked by this test.
            if (linkKind == LinkOp.Kind.Unlink && IsSystemUserAndAdminRole(op, otherOp, out loginId))
                throw new ObjectTransactionException(S._E("Admin privileges cannot be revoked from system user '{0}'.", loginId));

            TraceLinkOp(linkKind, otherOp, op, relMeta.DesignerName);

            // The `LinkOp` is stored on `otherOp` (after any swap) and targets `op.Id`.
            otherOp.LinkOps.Add(new LinkOp
            {
                OpKind = linkKind,
                Relationship = relMeta,
                TargetId = op.Id,
                //user opts to use business rule constraints field values
                IsConstraintFieldsAssigned = !assignConstraintFields,
                IsSaveReady = false,
                IsOrderSwapped = orderSwapped
            });

            return true;
        }
        
        // Throws an exception if the current user doesn't have the privilege to link/unlink the spec'd user and role IDs
        private void VerifyUserRoleLinkingPermissions(string tableRef, string objectId, string parentTableRef, string parentId)
        {
            // Returns early unless one of the two tables is the role table.
            if (tableRef != MetadataRepository.BradalinDefRole.Id && parentTableRef != MetadataRepository.BradalinDefRole.Id)
                return;

            string userTableRef = AuthorizationSaaS.CachedUserInfo.GetCurrentUserBusinessObjectType(SessionContext);
            // The role id is taken only when the other side is the current user's business object
            // type. A role linked to any other table leaves `roleRecId` null, and the method
            // returns without a check.
            string roleRecId = parentTableRef == MetadataRepository.BradalinDefRole.Id && tableRef == userTableRef ? parentId :
                                parentTableRef == userTableRef && tableRef == MetadataRepository.BradalinDefRole.Id ? objectId : null;

            if (string.IsNullOrEmpty(roleRecId))
                return;

            // Passes only when the policy lists grantable roles and the role record's RoleID is in
            // that list, or when no role record matches the id. A null or empty list falls through
            // to the throw.
            List<string> grantableUserRoles = AuthorizationSaaS.Instance.GetEffectivePolicy(SessionContext).GetGrantAllowRoles();
            if (grantableUserRoles != null && grantableUserRoles.Any())
            {
                using (var ro = new Query(SessionContext, GetConnection()))
                {
                    ro.AddTable(MetadataRepository.BradalinDefRole.Id);
                    ro.AddWhere(r => r["RecId"] == roleRecId);
                    ro.AddField(MetadataRepository.BradalinDefRole.RoleID);

                    // `SingleOrDefault` gives null when no role row matches and throws if more
                    // than one does.
                    string roleID = ro.Select(r => r[MetadataRepository.BradalinDefRole.RoleID].GetString()).SingleOrDefault();

                    if (roleID == null || grantableUserRoles.Contains(roleID))
                        return;
                }
            }

            throw new ObjectTransactionException(S._E("Current user role does have permissions to assign user roles."));
        }

        //loginId will only be output if TRUE is returned, null otherwise
		private bool IsSystemUserAndAdminRole(ObjectOp op, ObjectOp parentOp, out string loginId)
        {
            loginId = null;

            ObjectOp roleOp;
            if (parentOp.Table.TableRef == MetadataRepository.BradalinDefRole.Id)
                roleOp = parentOp;
            else if (op.Table.TableRef == MetadataRepository.BradalinDefRole.Id)
                roleOp = op;
            else
                return false;

            // The employee table ref comes from `IdentityStore` here, while
            // `VerifyUserRoleLinkingPermissions` uses the current user's business object type
            // instead.
            string userTableRef = IdentityStore.GetCachedEmployeeTableRef(SessionContext);

            ObjectOp userOp = op.Table.Is(userTableRef) ? op :
                              parentOp.Table.Is(userTableRef) ? parentOp : null;
            if (userOp == null)
                return false;

            using (var ro = new Query(SessionContext, GetConnection()))
            {
                // Both queries address tables by `TableName`, not by `TableRef`.
                ro.AddTable(roleOp.Table.TableName);
                ro.AddWhere(r => r["RecId"] == roleOp.Id && ro.In(r["RoleID"], ObjectTransaction.AdminRoles));

                // The user query runs only when the role is an admin role.
                if (ro.Any())
                {
                    using (var ru = new Query(SessionContext, GetConnection()))
                    {
                        ru.AddTable(userOp.Table.TableName);
                        ru.AddWhere(r => r["RecId"] == userOp.Id && ro.In(r["LoginID"], ObjectTransaction.InternalAdminLoginIds));
                        ru.AddField(MetadataRepository.EmployeeDef.LoginID); // only used in this internal case: IsSystemUserAndAdminRole()

                        if (ru.Any())
                        {
                            loginId = ru.Select(r => r[MetadataRepository.EmployeeDef.LoginID].GetString()).SingleOrDefault();
                            return true;
                        }
                    }
                }
            }

            return false;
        }

		/// <summary>
		/// Stores `to.Id` under the specifier's relation key on `from`. For relationship or rel2
		/// specifiers it also stores `from.Id` under the reverse key on `to`, so each op lists the
		/// other.
		/// </summary>
		private void Link(ObjectOp from, ObjectOp to, RelatedTableSpecifier rt)
		{
			from.AddRelatedId(rt.MakeRelKey(), to.Id);

            if (rt.IsRelationship() || rt.IsRel2())
			{
                var rtRev = RelatedTableSpecifier.CreateReverseRelatedTableSpecifier(this.SessionContext, from.Table.TableRef, rt);
                string revKey = rtRev.MakeRelKey();
				to.AddRelatedId(revKey, from.Id);
			}
		}

        /// <summary>
        /// Removes the ids in both directions; the reverse specifier is built regardless of the
        /// specifier's kind.
        /// </summary>
        private void UnLink(ObjectOp op1, ObjectOp op2, RelatedTableSpecifier rt1)
        {
            op1.RemoveRelatedId(rt1, op2.Id);

            var rt2 = RelatedTableSpecifier.CreateReverseRelatedTableSpecifier(this.SessionContext, op1.Table.TableRef, rt1);
            op2.RemoveRelatedId(rt2, op1.Id);
        }

		/// <summary>
		/// Builds a specifier from `op2`'s table and the tag, then delegates, so `op1` holds
		/// `op2`'s id under that key.
		/// </summary>
		private void Link(ObjectOp op1, ObjectOp op2, string relationshipTag)
		{
			//Assumes operative condition is 'Relationship/Op2.xxx = op1.xxx'!

            var rt = RelatedTableSpecifier.CreateRelatedTableSpecifier(op2.Table.TableRef, relationshipTag);
            Link(op1, op2, rt);
		}

		private void UnLink(ObjectOp op1, ObjectOp op2, string relationshipTag)
		{
            var rt = RelatedTableSpecifier.CreateRelatedTableSpecifier(op2.Table.TableRef, relationshipTag);
            UnLink(op1, op2, rt);
		}

        /// <summary>
        /// Looks up only the exact key, with no `Is(id)` fallback. Returns null when absent and
        /// prefers `RealId` over the op id.
        /// </summary>
        public string GetObjectOpRealId(string objectOpId)
        {
            ObjectOp op;
            if (!this.Ops.TryGetValue(objectOpId, out op))
                return null;
            return op.RealId ?? op.Id;
        }

        /// <summary>
        /// Exact-key lookup; null when the op is not in the transaction.
        /// </summary>
        public ITableMetaData GetObjectOpTableMetaData(string objectOpId)
        {
            ObjectOp op;
            if (!this.Ops.TryGetValue(objectOpId, out op))
                return null;
            return op.Table;
        }

        /// <summary>
        /// Returns null for a null or empty id, an unknown op, or, when `tableRef` is given, an op
        /// whose table does not satisfy `Is(tableRef)`. The `&amp;&amp;` binds tighter, so the
        /// table check applies only when `tableRef` is non-null.
        /// </summary>
        private ObjectOp FindOpById(string objectId, string tableRef = null)
        {
            if (string.IsNullOrEmpty(objectId))
                return null;

            ObjectOp op;
            if (!TryGetOp(objectId, out op) || tableRef != null && !op.Table.Is(tableRef))
                return null;

            return op;
        }

        /// <summary>
        /// Tries the exact key first, then scans every op for one whose `Is(id)` matches; the first
        /// match wins.
        /// </summary>
        internal bool TryGetOp(string id, out ObjectOp op)
        {
            if (!Ops.TryGetValue(id, out op))
            {
                op = this.Ops.Values.FirstOrDefault(o => o.Is(id)); // inefficient, but only called on exceptional internal cases
                return op != null;
            }

            return true;
        }

        internal ObjectOp GetOp(string id)
        {
            ObjectOp op;
            if (!TryGetOp(id, out op))
                return null;
            return op;
        }

        /// <summary>
        /// Non-base types are already concrete and are returned as is. For a group base, the type
        /// selector value is appended to tableRef: base "A#" with selector "B" gives "A#B".
        /// Otherwise a non-empty `CompositeType` value gives that value plus "#". A referring op
        /// without such a value returns its own table ref; any other case asks the table metadata
        /// by record id.
        /// </summary>
        public string GetConcreteObjectType(string objectId, string tableRef)
		{
			ITableMetaData t = Meta.Readonly.Get<ITableMetaData>(tableRef, SessionContext);

            if (!t.IsBaseType())
                return t.TableRef;

			ObjectOp op = FindOpById(objectId, tableRef);
			if(op != null)
			{
				object val;
				if (t.IsGroupBase())
				{
                    if (op.TryGetCurrentValue(t.TypeSelectorFieldRef, out val) && !string.IsNullOrEmpty((string)val))
                    { 
                        return tableRef + val;
                    }
				}
				else
				{
                    if (op.TryGetCurrentValue("CompositeType", out val) && !string.IsNullOrEmpty((string)val))
                    { 
                        return (string)val + "#";
					}
				}

				// if group base is the concrete type, it will be returned
				if (op.OpKind == ObjectOp.Kind.Refer)
					return op.Table.TableRef;
			}

            // Reached when no op exists for the id, or when an insert, update or delete op has no
            // usable type value.
            return t.GetConcreteTypeByRecId(objectId, this.SessionContext);
		}
	}
}
