/*
 * Sets and follows link fields on an object op within a transaction. Setting a link id stores the
 * foreign key and its category, keeps the op's related-id tags in step, finds or creates the
 * target op, and links the two ops through the transaction. Before saving, unsaved link ops are
 * checked so that both ends exist, and then their constraint fields are assigned. The other
 * methods build field resolvers that auto-fill rules use to read through link or validated fields.
 * A resolver points at an op held by the transaction; if that op was only just added, its values
 * are first queried from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using DataLayer.Extensions;
using DataLayer.Model;
using DataLayer.Transaction;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using static DataLayer.QuerySyntax;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        public partial class ObjectOp
        {
            /// <summary>
            /// Returns null only when the complex link field is missing from Table.Fields or no
            /// composite view is found. Otherwise it returns a resolver for the target record,
            /// which is NullFieldResolver when there is no target op. The out autoFillRules holds
            /// the auto-fill rules that depend on fieldMeta.FieldName, or null when there are none.
            /// </summary>
            private IFieldResolver SetLinkIdFieldValue(DependentFields doDependentFields, IFieldMetaData fieldMeta, string foreignKey, string currentValue, out HashSet<AutoFillField> autoFillRules, RuleEvalChain ruleEvalChain)
            {
                // The out parameter is set first so that every early return leaves it null.
                autoFillRules = null;
                IFieldMetaData linkFieldMeta;
                // The link field metadata is found by the complex name of the given field. Without
                // it nothing is written and the caller gets null.
                if (!Table.Fields.TryGetValue(fieldMeta.ComplexFieldName(), out linkFieldMeta))
                {
                    return null;
                }

                // An empty string and null both mean that the link is cleared; every later branch
                // tests only for null.
                foreignKey = string.IsNullOrEmpty(foreignKey) ? null : foreignKey;

                var linkIdFieldKey = linkFieldMeta.FieldName;
                _transaction.TraceSetValue(this, linkIdFieldKey, foreignKey);
                // The link id is stored with a null fourth argument. The category below goes
                // through TrySetFieldValueInternal with the dependent-fields and rule chain
                // arguments.
                SetFieldValue(linkIdFieldKey, linkFieldMeta, foreignKey, null);

                // The category is looked up only for a non-null key, so clearing the link also
                // clears the category.
                var linkFieldCategoryKey = foreignKey == null ? null : _transaction.GetLinkFieldCategoryById(linkFieldMeta, foreignKey);

                // If a key is given but no category is found for it, the category value is left
                // unchanged.
                if (linkFieldCategoryKey != null || foreignKey == null)
                {
                    // OK to fetch from ObjectCache here since I'm fetching an attribute that will rarely change
                    // (i.e. always consistent), so it's ok to return the old value if it's unfetched.
                    // Note: This fetch might still require a DB fetch if this is the first time this object is queried
                    string linkCategoryFieldValueKey = fieldMeta.ComplexFieldName() + "_Category";

                    _transaction.TraceSetValue(this, linkCategoryFieldValueKey, linkFieldCategoryKey);

                    // The category key is the complex name plus "_Category", so a complex name of
                    // "Owner" gives "Owner_Category".
                    TrySetFieldValueInternal(linkCategoryFieldValueKey, linkFieldCategoryKey, null, doDependentFields, ruleEvalChain);
                }

                // Assume this is the main linkfield for the relationship, therefore if the relationship already exists, we should update its FK.
                var currentLinkRelTag = "link:" + linkIdFieldKey;
                // This runs only for updates that already hold related ids under "link:<link id
                // field>". A cleared key removes those ids; a new key is added under the same tag.
                if (OpKind == Kind.Update && HasRelatedIds(currentLinkRelTag))
                {
                    if (foreignKey == null)
                    {
                        RemoveRelatedIds(currentLinkRelTag);
                    }
                    else
                    {
                        AddRelatedId(currentLinkRelTag, foreignKey);
                    }
                }

                ObjectOp targetOp = null;
                string referredTableRef = null;
                ITableMetaData referredTableMeta = null;

                // This becomes true only when a new op is added for the key below. It is passed as
                // the needFetch argument, so only a freshly added target op has its values
                // queried.
                var needNotFetch = false;

                if (foreignKey != null)
                {
                    // Object queries are re-fetching to get the display field even if the current op contains that field - hence this lookup first.
                    targetOp = _transaction.FindOpById(foreignKey, null);

                    // The referred table comes from the op that was found, or otherwise from the
                    // link metadata. If neither exists, referredTableRef stays null and no op is
                    // created.
                    if (targetOp != null)
                    {
                        referredTableRef = targetOp.Table.TableRef;
                        referredTableMeta = targetOp.Table;
                    }
                    else if (linkFieldMeta.Link != null)
                    {
                        referredTableRef = linkFieldMeta.Link.LinkTableRef;

                        referredTableMeta = Meta.Readonly.Get<ITableMetaData>(referredTableRef, _sessionContext, _transaction.GetConnection());
                    }

                    if (linkFieldMeta.Link != null)
                    {
                        // For a CompositeById link to a RecordContract, the target is moved to the
                        // composite view table of that record id. If that lookup fails, an error
                        // is recorded and null is returned, although the foreign key and category
                        // were already set above.
                        if (linkFieldMeta.Link.TargetType == LinkFieldTargetType.CompositeById && referredTableMeta != null && referredTableMeta.ObjectType == ObjectType.RecordContract)
                        {
                            // Link field targeting a specific object selection
                            // Assuming this is a composite record, we must find its composite-view
                            // RefTable ... as we want to ADD the ORIGIN FK to the view table.

                            var compositeViewTableMeta = referredTableMeta.GetCompositeViewTableMetaByCompositeRecId(foreignKey, _sessionContext);
                            if (compositeViewTableMeta == null)
                            {
                                Errors.Add(S._S("Composite view table meta was not found for contract {0} ({1}).", referredTableMeta.DesignerName, foreignKey));
                                return null;
                            }

                            referredTableMeta = compositeViewTableMeta;
                            referredTableRef = referredTableMeta.TableRef;
                        }
                    }

                    if (targetOp == null && referredTableRef != null)
                    {
                        // If there is already a relationship for this link field, and it has a value (last-op) with a matching id, we don't need to create a target op since it will be overwritten
                        var relTag = "link:" + linkIdFieldKey;

                        // This is tried only for link id fields that already have related ids
                        // under the tag. It keeps the first of those ids that equals foreignKey
                        // and whose op exists in the transaction with that Id.
                        if (fieldMeta.IsLinkIdField() && HasRelatedIds(relTag))
                        {
                            targetOp = GetRelatedIds(relTag).Where(id => foreignKey.ToString().Equals(id)).Select(id => _transaction.FindOpById(id, null)).FirstOrDefault(o => o != null && o.Id == foreignKey);
                        }

                        if (targetOp == null)
                        {
                            needNotFetch = true;
                            // The new op is created for the referred table and key, and its table
                            // metadata replaces referredTableMeta for the checks that follow.
                            targetOp = _transaction.AddObjectOp(referredTableRef, foreignKey);
                            referredTableMeta = targetOp.Table;
                        }
                    }

                    if (targetOp != null && linkFieldMeta.Link != null)
                    {
                        // The two ops are always linked through the link-field specifier first.
                        // The relationship links below are added on top of it.
                        _transaction.Link(this, targetOp, RelatedTableSpecifier.MakeLinkField(referredTableRef, linkIdFieldKey));

                        // A table type that differs from the link's LinkTableRef is only logged;
                        // linking still goes ahead.
                        if (!referredTableMeta.Is(linkFieldMeta.Link.LinkTableRef))
                        {
                            // UnknownRelTag is used when the target op has no relationship.
                            string relTag = targetOp.Relationship == null ? S._S(UnknownRelTag) : targetOp.Relationship.Tag;

                            _logger.LogError("DAT-LYR-002306", ServiceManager.Logging.SubSystemID.DATAOBJ, ServiceManager.Logging.LoggingContext.FromHttpContext(_sessionContext.GetHttpContext()),
                                string.Format("Attempting to link {0} and {1} with link-field {2} relationship-tag '{3}' but the link-field targeted selection '{4}' does not match with the type of {1}.",
                                    Table.DesignerName, referredTableMeta.DesignerName, linkIdFieldKey, relTag, linkFieldMeta.Link.LinkTableRef));
                        }

                        // The op is also linked through each relationship whose foreign key field
                        // equals the link's LinkIdFieldRef and whose key names a table that the
                        // referred table Is.
                        var foreignKeyRelationships = Table.Relationships.Where(p => p.Value.ForeignKey != null && p.Value.ForeignKey.FKField == linkFieldMeta.Link.LinkIdFieldRef);

                        foreach (var rel in foreignKeyRelationships)
                        {
                            // Relationship keys that cannot be parsed are skipped.
                            if (RelatedTableSpecifier.ParseRelationshipKey(rel.Key, out var tableRefFromKey, out var relationshipName))
                            {
                                if (referredTableMeta.Is(tableRefFromKey))
                                {
                                    _transaction.Link(this, targetOp, RelatedTableSpecifier.CreateRelatedTableSpecifier(referredTableRef, relationshipName));
                                }
                            }
                        }
                    }
                }

                //See if there are any relationships that are linked to this field
                foreach (var relName in _relatedIds.Keys.Where(k => Table.Relationships.TryGetValue(k, out var m) && m.HereCardinality == RelationshipCardinality.OneOne && m.ForeignKey != null && m.ForeignKey.FKField == fieldMeta.FieldName).ToList())
                {
                    // The loop covers the related-id keys that are one-to-one relationships whose
                    // foreign key field is this field. The keys are copied with ToList because
                    // RemoveRelatedIds and AddRelatedId change _relatedIds while the loop runs.
                    if (foreignKey == null)
                    {
                        RemoveRelatedIds(relName);
                    }
                    else if (referredTableMeta != null)
                    {
                        // When the referred table is known, the key is added only if that table
                        // matches the table in the relationship key. When no table was found, the
                        // key is added without that check.
                        if (referredTableMeta.Is(TableExtension.TableRefFromRelationshipKey(relName)))
                        {
                            AddRelatedId(relName, foreignKey);
                        }
                    }
                    else
                    {
                        AddRelatedId(relName, foreignKey);
                    }
                }

                // If we have a link field that is unfetched, we automatically link to a TF record
                // - Take a LinkField on TF_Project that links to the Approved By User LuId
                // - The Approved By User LinkField will be missing -> But we should still be able to query and show text on the form
                // for example one example where this is needed is when the approved by user is assigned through a workflow action, at that point the website relies on querying the Approved By User LinkField

                // It shouldn't affect the save data though since it is never assigned unless the backend op has explicitly assigned the field

                if (linkFieldMeta.Link != null && targetOp != null && !targetOp.IsConstraintFieldsAssigned && foreignKey != null)
                {
                    // Empty is treated as null here too, so an op that held "" counts as having no
                    // earlier value.
                    currentValue = string.IsNullOrEmpty(currentValue) ? null : currentValue;

                    // On an update, the implicit link is skipped only when the earlier value is
                    // non-empty and equal to the new key.
                    if (OpKind == Kind.Create || currentValue == null || currentValue != foreignKey)
                    {
                        // Only the first relationship found by this foreign key that has at least
                        // one update field is used. Without such a relationship, no link is added.
                        var relMeta = Table.FindRelationshipsByForeignKey(_sessionContext, referredTableMeta, linkFieldMeta.Link.LinkIdFieldRef).FirstOrDefault(r => r?.UpdateFields?.Any() == true);

                        if (relMeta != null)
                        {
                            _transaction.AddLink(true, Table.TableRef, Id, referredTableRef, targetOp.Id, relMeta.Tag);
                        }
                    }
                }

                // When no rule depends on the field, autoFillRules stays null and the resolver
                // registers no field-ref origins.
                AutoFillDependencies.TryGetValue(fieldMeta.FieldName, out autoFillRules);
                return GetLinkedRecordFieldResolver(targetOp, needNotFetch, autoFillRules);
            }

            /// <summary>
            /// ValidateRelatedId writes errors to the op it is called on. The check on targetOp
            /// therefore fills this op's Errors, and targetOp.ValidateRelatedId(this) fills
            /// targetOp's Errors. Either failure stops the loop, so constraint fields are assigned
            /// only for the link ops that come before the first failure.
            /// </summary>
            internal void PrepareLinkOps(SaveResponseErrors errors)
            {
                // Link ops that are already save-ready are skipped, and the list is copied before
                // the loop starts.
                var processLinkOps = LinkOps.Where(l => !l.IsSaveReady).ToList();

                foreach (var linkOp in processLinkOps)
                {
                    // The target is taken from the transaction's Ops by TargetId, so each link
                    // op's target must be registered there.
                    var targetOp = _transaction.Ops[linkOp.TargetId];

                    ValidateRelatedId(targetOp);
                    targetOp.ValidateRelatedId(this);

                    if (HasObjectErrors)
                    {
                        break;
                    }

                    if (targetOp.HasObjectErrors)
                    {
                        return;
                    }

                    _transaction.AssignConstraintFields(true, linkOp, targetOp, this, errors);
                }
            }

            /// <summary>
            /// Only normal link ops count here. They must match the child op's Id and the
            /// relationship's DesignerName, not its tag.
            /// </summary>
            internal bool IsLinkedTo(ObjectOp childOp, IRelationshipMetaData relMeta)
            {
                return LinkOps.Any(l => l.OpKind == LinkOp.Kind.NormalLink && l.TargetId == childOp.Id && l.RelationshipName == relMeta.DesignerName);
            }

            /// <summary>
            /// Ops being created are not checked. For other ops with no RealId, the cached primary
            /// key value is dropped, requested again and fetched from the database, and the check
            /// is then repeated. If there is still no RealId, an update op without row-condition
            /// update rights is reported as a rights problem and every other op as not found.
            /// </summary>
            private void ValidateRelatedId(ObjectOp relatedOp)
            {
                if (relatedOp.OpKind != Kind.Create)
                {
                    if (relatedOp.RealId == null)
                    {
                        relatedOp.Values.Remove(relatedOp.Table.PrimaryKeyFieldRef);
                        relatedOp.EnsureReferredValueForField(relatedOp.Table.PrimaryKeyFieldRef);
                        relatedOp.FetchDbValues(false);
                    }

                    if (relatedOp.RealId == null)
                    {
                        if (relatedOp.OpKind == Kind.Update && !relatedOp.HasRowConditionUpdateRights)
                        {
                            Errors.Add(S._S("Attempting to link {0} and {1}, but you do not have update rights for {1}.", this, GetObjectOpDisplayField(relatedOp)));
                        }
                        else
                        {
                            Errors.Add(S._S("Attempting to link {0} and {1}, but {1} cannot be found and may have been deleted.", this, GetObjectOpDisplayField(relatedOp)));
                        }
                    }
                }
            }

            /// <summary>
            /// The name is chosen in three steps. The op's own ToString is used when its display
            /// field value is loaded. Otherwise this op's ParentObjectDisplayID is used, but only
            /// for a different op. Otherwise the display field is read from the database by primary
            /// key. For example, with table Project, display field Name, value Alpha and id 7, the
            /// result is "Project.Name 'Alpha' (7)". Any exception falls back to ToString.
            /// </summary>
            private string GetObjectOpDisplayField(ObjectOp objectOp)
            {
                try
                {
                    if (objectOp.Table.DisplayFieldRef != null && objectOp.Values.ContainsKey(objectOp.Table.DisplayFieldRef))
                    {
                        return objectOp.ToString();
                    }

                    FieldValue parentObjectDisplayIdFld;
                    if (this != objectOp && Values.TryGetValue("ParentObjectDisplayID", out parentObjectDisplayIdFld))
                    {
                        var parentVal = parentObjectDisplayIdFld?.Current;

                        return S.Sc($@"{objectOp.Table.DesignerName}.{objectOp.Table.DisplayFieldRef} '{parentVal}' ({objectOp.Id})");
                    }

                    // The query runs on a new connection of its own, not the transaction's, and
                    // the using declarations dispose of both connection and query.
                    using var connection = new Connection(_sessionContext);
                    using var query = new Query { Connection = connection };

                    query.AddTable(objectOp.Table.TableName);
                    query.AddField(objectOp.Table.DisplayFieldRef);

                    query.AddWhere((Record r) => r.tf[objectOp.Table.PrimaryKeyFieldRef] == objectOp.Id);

                    // The value is null when no row matches the id, and it then appears as empty
                    // quotes.
                    var displayFieldValue = query.Select(idw => (string)idw).FirstOrDefault();

                    return S.Sc($@"{objectOp.Table.DesignerName}.{objectOp.Table.DisplayFieldRef} '{displayFieldValue}' ({objectOp.Id})");
                }
                catch (Exception)
                {
                    return objectOp.ToString();
                }
            }

            /// <summary>
            /// NullFieldResolver is returned when the expression refers to neither related object
            /// fields nor related fields. For a field-reference trigger the rule's own field is
            /// followed. Otherwise a non-null resolver that was passed in is returned unchanged,
            /// and only failing that is the trigger field followed. Link fields and validated
            /// fields get their own resolvers; any other field gives NullFieldResolver.
            /// </summary>
            private IFieldResolver GetAutoFillOtherFieldResolver(AutoFillField autoFillField, IFieldResolver otherFieldResolver)
            {
                // If no related object field references and no related field references
                // then we return NullFieldResolver

                if (!autoFillField.Rule.AutoFillExpression.HasRelatedObjectFieldReferences())
                {
                    if (autoFillField.Rule.AutoFillExpression.FieldRefs.All(f => !f.IsRelatedFieldReference()))
                    {
                        return NullFieldResolver.Instance;
                    }
                }

                IFieldMetaData triggerFieldMeta;

                if (autoFillField.IsFieldReferecenceTrigger)
                {
                    triggerFieldMeta = Table.Fields[autoFillField.FieldName];
                }
                else
                {
                    if (!otherFieldResolver.IsNullFieldResolver())
                    {
                        return otherFieldResolver;
                    }

                    triggerFieldMeta = Table.Fields[autoFillField.TriggerFieldName];
                }

                if (triggerFieldMeta.IsLinkField())
                {
                    // The resolver is built from the complex field behind the trigger, not from
                    // the trigger field itself.
                    return GetLinkedObjectFieldResolver(Table.Fields[triggerFieldMeta.ComplexFieldName()]);
                }

                if (triggerFieldMeta.IsValidatedField())
                {
                    return GetValidationObjectFieldResolver(Table.Fields[triggerFieldMeta.ComplexFieldName()]);
                }

                return NullFieldResolver.Instance;
            }

            /// <summary>
            /// The stored validated id field value is preferred, together with that field's
            /// metadata. If it is absent, the complex field value is read and the given field's
            /// metadata is used for it.
            /// </summary>
            private IFieldResolver GetValidationObjectFieldResolver(IFieldMetaData fieldMeta)
            {
                var vt = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(Table.ValidatedFields[fieldMeta.FieldName], _sessionContext);

                IFieldMetaData idFieldMeta;
                var idFieldName = fieldMeta.ValidatedIdFieldName();

                FieldValue idValue;
                if (Values.TryGetValue(idFieldName, out idValue))
                {
                    idFieldMeta = Table.Fields[idFieldName];
                }
                else
                {
                    idFieldMeta = fieldMeta;
                    Values.TryGetValue(fieldMeta.ComplexFieldName(), out idValue);
                }

                var rawIdValue = idValue?.Current;

                var vr = GetValidationRecord(idFieldMeta, vt, rawIdValue, true);

                // A null validation record gives NullFieldResolver, so callers never get a
                // resolver for a missing record.
                if (!vr.IsNullRecord())
                {
                    return vr.FieldResolver;
                }

                return NullFieldResolver.Instance;
            }

            /// <summary>
            /// The linked op is found or added and then linked in the same way as when a link id is
            /// set. Here, though, relationship tables are matched by exact table ref, and
            /// relationships keyed on this link field's own name are included too. An empty id or
            /// link table leaves linkedOp null, which gives NullFieldResolver; the auto-fill rules
            /// are still looked up.
            /// </summary>
            private IFieldResolver GetLinkedObjectFieldResolver(IFieldMetaData linkFieldMeta)
            {
                var linkMeta = linkFieldMeta.Link;

                if (linkMeta == null)
                {
                    return NullFieldResolver.Instance;
                }

                // The cast to string throws if the stored value is not a string or null.
                string linkIdValue = (string)GetValue(linkFieldMeta.IdFieldName());

                ObjectOp linkedOp = null;
                var needFetch = false;

                if (!string.IsNullOrEmpty(linkIdValue) && !string.IsNullOrEmpty(linkMeta.LinkTableRef))
                {
                    var linkTableRef = linkMeta.LinkTableRef;

                    if (linkMeta.TargetType == LinkFieldTargetType.CompositeById)
                    {
                        // Unlike the same lookup in SetLinkIdFieldValue, no connection is passed
                        // here.
                        var linkTableMeta = Meta.Readonly.Get<ITableMetaData>(linkTableRef, _sessionContext);
                        var compositeViewTableMeta = linkTableMeta.GetCompositeViewTableMetaByCompositeRecId(linkIdValue, _sessionContext);
                        if (compositeViewTableMeta == null)
                        {
                            Errors.Add(S._S("Composite view table meta was not found for contract {0} ({1}).", linkTableMeta.DesignerName, linkIdValue));
                            return NullFieldResolver.Instance;
                        }

                        linkTableRef = compositeViewTableMeta.TableRef;
                    }

                    // See if we can find the op we need to link to.
                    // May have been created by another link field.
                    linkedOp = _transaction.FindOpById(linkIdValue, linkTableRef);

                    if (linkedOp == null)
                    {
                        // i.e. we have a need to fetch some values (i.e. display field from RefTable)
                        // Workaround for the link field must use fetch rather then GetReference
                        // which will retrieve the same stored fields as GetState/GetValues
                        // (Will now use query to fetch display field)
                        needFetch = true;

                        // A newly added op sets needFetch, so its values are queried when the
                        // resolver is built.
                        linkedOp = _transaction.AddObjectOp(linkTableRef, linkIdValue);
                    }

                    // We must also link this operation to the target op.
                    _transaction.Link(this, linkedOp, RelatedTableSpecifier.MakeLinkField(linkTableRef, linkFieldMeta.FieldName));

                    // Also link up the reverse relationships (meaning relationships whose FK is in the RefTable of this link field - but that has not been linked	to as of yet)
                    var foreignKeyRelationships = Table.Relationships.Where(p => p.Value.ForeignKey != null && (p.Value.ForeignKey.FKField == linkFieldMeta.Link.LinkIdFieldRef || p.Value.ForeignKey.FKField == linkFieldMeta.FieldName));

                    foreach (var rel in foreignKeyRelationships)
                    {
                        if (RelatedTableSpecifier.ParseRelationshipKey(rel.Key, out var tableRefFromKey, out var relationshipName))
                        {
                            if (tableRefFromKey == linkTableRef)
                            {
                                _transaction.Link(this, linkedOp, RelatedTableSpecifier.CreateRelatedTableSpecifier(linkTableRef, relationshipName));
                            }
                        }
                    }
                }

                HashSet<AutoFillField> linkFieldAutoFillRules;
                AutoFillDependencies.TryGetValue(linkFieldMeta.IdFieldName(), out linkFieldAutoFillRules);

                return GetLinkedRecordFieldResolver(linkedOp, needFetch, linkFieldAutoFillRules);
            }

            /// <summary>
            /// Without a fetch, every field reference in the rules is registered as an origin on
            /// the transaction and a resolver over the existing op is returned. With a fetch, an
            /// ObjectQuery by primary key is built on the transaction's connection and the same
            /// origins are registered. RealId is then cleared before the fetch, so the op's
            /// existence depends on this fetch, which is what ValidateRelatedId later checks.
            /// </summary>
            private IFieldResolver GetLinkedRecordFieldResolver(ObjectOp linkedOp, bool needFetch, HashSet<AutoFillField> linkFieldAutoFillRules = null)
            {
                if (linkedOp == null)
                {
                    return NullFieldResolver.Instance;
                }

                if (!needFetch)
                {
                    if (linkFieldAutoFillRules != null)
                    {
                        foreach (var expressionMeta in linkFieldAutoFillRules.Select(a => a.Rule.AutoFillExpression))
                        {
                            // This severity flag is set only for SetPlusRule expressions and only
                            // on the path without a fetch. The fetch path below uses the default.
                            var logSeverityErrorForRels = expressionMeta.Tree.Kind == ExpressionMetaData.NodeKind.SetPlusRule; // PTIS 7885

                            foreach (var fieldRef in expressionMeta.FieldRefs)
                            {
                                // References inside this record go to AddFieldRefOrigin as the
                                // first in the chain; references that point to related records go
                                // to AddRelatedFieldRefOrigin.
                                FieldRefOrigin.IfInThisRecord(fieldRef, f => _transaction.AddFieldRefOrigin(f, this, linkedOp, FieldRefOrigin.Kind.AutoFillRule, firstInChain: true),
                                                              f => _transaction.AddRelatedFieldRefOrigin(f, this, linkedOp, FieldRefOrigin.Kind.AutoFillRule, logSeverityErrorForRels));
                            }
                        }
                    }

                    return new ObjectTransactionFieldResolver(_transaction, linkedOp.Id);
                }

                var linkedTableRef = linkedOp.Table.TableRef;

                var q = new ObjectQuery(_sessionContext, false, PasswordFieldBehavior.UI, null)
                {
                    Connection = _transaction.GetConnection()
                };

                q.AddTable(linkedTableRef);
                // The where clause compares the first table's primary key field with the op's Id,
                // converted to DataValue.
                q.AddWhere((Record r) => r.of[q.FirstTable.TableKey, q.FirstTable.Table.PrimaryKeyFieldRef] == (DataValue)linkedOp.Id);

                if (linkFieldAutoFillRules != null)
                {
                    foreach (string fieldRef in linkFieldAutoFillRules.SelectMany(a => a.Rule.AutoFillExpression.FieldRefs))
                    {
                        FieldRefOrigin.IfInThisRecord(fieldRef, f => _transaction.AddFieldRefOrigin(f, this, linkedOp, FieldRefOrigin.Kind.AutoFillRule, firstInChain: true),
                                                      f => _transaction.AddRelatedFieldRefOrigin(f, this, linkedOp, FieldRefOrigin.Kind.AutoFillRule));
                    }
                }

                // We cannot assume that the fetched record is correct.
                linkedOp.RealId = null;

                // Link record was unfetched and we need values - fetch values
                linkedOp.FetchDbValuesInternal(q, false);

                return new ObjectTransactionFieldResolver(_transaction, linkedOp.Id);
            }
        }
    }
}
