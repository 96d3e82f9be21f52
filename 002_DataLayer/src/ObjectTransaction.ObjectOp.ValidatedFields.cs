/*
 * Keeps validated fields of an op consistent with their validation tables, where a field either
 * holds an allowed value or is the id field that points at the allowed record. Setting either
 * field looks up the validation record and mirrors the result into the companion field, the
 * neutral value and, for id fields, the related-id sets of zero-or-one relationships. Lookups try
 * the transaction's ValidationRecords cache first, then the non-deleted ops of the validation
 * table in the transaction, then FindValidationRecord. Found records with a neutral value and a
 * non-new id go back into the cache. CheckValidatedField runs as a validation pass that first
 * checks the fields its condition refers to, then normalises the value to its neutral form and
 * adds a FieldError when the value is not found. The _checkedValidatedFields set is shared by both
 * paths, so each field is checked once until a null write clears its mark.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Data.DataTypes;
using Shared;
using DataLayer.Expressions;
using DataLayer.Extensions;

namespace DataLayer
{
    public partial class ObjectTransaction
    {
        public partial class ObjectOp
        {
            /// <summary>
            /// Every path returns true; a failed lookup is only traced. fieldResolver stays
            /// NullFieldResolver for null input; otherwise it comes from the validation record.
            /// </summary>
            private bool TrySetValidatedFieldValue(IFieldMetaData fieldMeta, IValidatedFieldMetaData validatedFieldMeta, object value, object currentValue, RuleEvalChain ruleEvalChain, out IFieldResolver fieldResolver)
            {
                fieldResolver = NullFieldResolver.Instance;
                var fieldName = fieldMeta.FieldName;
                // A component field that is itself a ValidatedFields key is addressed by its own
                // name; every other field uses its complex name.
                var complexFieldName = fieldMeta.IsComponentField() && Table.ValidatedFields.ContainsKey(fieldMeta.FieldName) ? fieldMeta.FieldName : fieldMeta.ComplexFieldName();
                if (value == null)
                {
                    // Clearing the mark makes the next CheckValidatedField call evaluate the field
                    // again.
                    _checkedValidatedFields.Remove(complexFieldName);
                    if (fieldMeta.IsValidatedIdField())
                    {
                        FieldValue childFieldValue;
                        // The null write is skipped only when the companion already holds an
                        // explicit null current value, which avoids a redundant trace and set.
                        if (!Values.TryGetValue(complexFieldName, out childFieldValue) || !childFieldValue.HasCurrentValue || childFieldValue.Current != null)
                        {
                            _transaction.TraceSetValue(this, complexFieldName, null);
                            // DoNone writes only this field and starts no dependent-field updates.
                            TrySetFieldValueInternal(complexFieldName, null, null, DependentFields.DoNone, ruleEvalChain);
                        }
                    }
                    else
                    {
                        // For a value field, null is pushed to its validated id field instead.
                        var validatedIdFieldRef = fieldMeta.ValidatedIdFieldName();
                        FieldValue childFieldValue;
                        if (!Values.TryGetValue(validatedIdFieldRef, out childFieldValue) || !childFieldValue.HasCurrentValue || childFieldValue.Current != null)
                        {
                            _transaction.TraceSetValue(this, validatedIdFieldRef, null);
                            TrySetFieldValueInternal(validatedIdFieldRef, null, null, DependentFields.DoNone, ruleEvalChain);
                        }
                    }
                    return true;
                }

                // On Update or Create, an id-field write keeps the related-id sets of zero-or-one
                // relationships in step with the foreign-key field it feeds.
                if (fieldMeta.IsValidatedIdField())
                {
                    if (OpKind == Kind.Update || OpKind == Kind.Create)
                    {
                        // The value must be a string here, because the cast throws otherwise; an
                        // empty string counts as no key.
                        var foreignKey = string.IsNullOrEmpty((string) value) ? null : (string) value;
                        var foreignKeyTargetOp = _transaction.FindOpById(foreignKey, null);
                        // When the key is null, only relationships that still hold related ids are
                        // visited, since there is nothing to remove elsewhere.
                        foreach (var relationshipMeta in Table.Relationships.Where(r => (foreignKey != null || HasRelatedIds(r.Key)) && r.Value.HereCardinality == RelationshipCardinality.ZeroOrOne && r.Value.ForeignKey != null && r.Value.ForeignKey.FKField == fieldName))
                        {
                            if (foreignKey == null)
                            {
                                RemoveRelatedIds(relationshipMeta.Key);
                            }
                            else
                            {
                                var relatedTableRef = relationshipMeta.Key.TableRefFromRelationshipKey();
                                if (foreignKeyTargetOp != null)
                                {
                                    // An op already in the transaction only yields a related id if
                                    // its table matches the relationship's table; an unknown key
                                    // is added unconditionally.
                                    if (foreignKeyTargetOp.Table.Is(relatedTableRef))
                                    {
                                        AddRelatedId(relationshipMeta.Key, foreignKey);
                                    }
                                }
                                else
                                {
                                    AddRelatedId(relationshipMeta.Key, foreignKey);
                                }

                                if (foreignKeyTargetOp == null)
                                {
                                    // The created op is kept in foreignKeyTargetOp, so later
                                    // relationships in this loop take the table check above
                                    // instead of creating another op.
                                    foreignKeyTargetOp = _transaction.AddObjectOp(relatedTableRef, foreignKey);
                                }
                            }
                        }
                    }
                }

                var fieldValidationTable = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedFieldMeta, _sessionContext);
                var validationRecord = GetValidationRecord(fieldMeta, fieldValidationTable, value);
                // Before the Loaded state a miss is not traced; in either case the null record's
                // values flow on into the steps below.
                if (validationRecord.IsNullRecord() && State > OpState.Loaded)
                {
                    _transaction.TraceSetValidatedFieldValueFailed(this, fieldName, value);
                }
                var storeValue = validationRecord.Value;
                fieldResolver = validationRecord.FieldResolver;
                var storeNeutralValue = validationRecord.NeutralValue;
                // The current stored value is read under the complex name, and is null when no
                // entry exists.
                object currentStoreValue = Values.TryGetValue(complexFieldName, out var fieldValue) ? fieldValue.Current : null;
                if (fieldMeta.IsValidatedIdField())
                {
                    if (OpKind == Kind.Update || OpKind == Kind.Create)
                    {
                        // A link is only considered when constraint fields are unassigned and the
                        // id actually changed.
                        if (!IsConstraintFieldsAssigned && !value.IsEqualValue(currentValue))
                        {
                            var idFieldName = fieldMeta.ValidatedIdFieldName();
                            var complexFieldRef = fieldMeta.ComplexFieldName();
                            var relatedTableRef = fieldValidationTable.ValidationTableRef;
                            // The first relationship to the validation table whose foreign-key
                            // field is either the id field or the complex field is taken.
                            var relationshipKey = Table.Relationships.Where(
                                r => r.Value.ForeignKey != null && r.Key.TableRefFromRelationshipKey() == relatedTableRef && (r.Value.ForeignKey.FKField == idFieldName || r.Value.ForeignKey.FKField == complexFieldRef)).Select(r => r.Key).FirstOrDefault();
                            // The link is added only when that relationship declares at least one
                            // update field.
                            if (relationshipKey != null && Table.Relationships.TryGetValue(relationshipKey, out var relationshipMeta) && relationshipMeta.UpdateFields != null && relationshipMeta.UpdateFields.Any())
                            {
                                _transaction.AddLink(true, Table.TableRef, Id, relatedTableRef, validationRecord.Id, relationshipKey.RelationshipTagFromRelationshipKey());
                            }
                        }
                    }

                    if (!currentStoreValue.IsEqualValue(storeValue) && !validationRecord.IsNullRecord())
                    {
                        // The validated field is the single ValidatedFields key whose id ref is
                        // this field; Single throws when zero or several keys match.
                        var validatedFieldRef = Table.ValidatedFields.Where(p => p.Value.ValidatedIdFieldRef == fieldName).Select(p => p.Key).Single();

                        _transaction.TraceSetValue(this, validatedFieldRef, storeNeutralValue);
                        TrySetFieldValueInternal(validatedFieldRef, storeValue, storeNeutralValue, DependentFields.DoNone, ruleEvalChain);
                    }
                }
                else if (!fieldResolver.IsNullFieldResolver())
                {
                    // Value-field path: the record's id goes to the id field with
                    // DoFieldPushToRelationships, so relationships see the new key.
                    var validatedIdFieldValue = validationRecord.Id;
                    if (!Values.TryGetValue(fieldValidationTable.ValidatedIdFieldRef, out fieldValue) || !fieldValue.HasCurrentValue || !validatedIdFieldValue.IsEqualStringValue(fieldValue.Current))
                    {
                        _transaction.TraceSetValue(this, fieldValidationTable.ValidatedIdFieldRef, validatedIdFieldValue);
                        TrySetFieldValueInternal(fieldValidationTable.ValidatedIdFieldRef, validatedIdFieldValue, null, DependentFields.DoFieldPushToRelationships, ruleEvalChain);
                    }

                    // The value is rewritten only when it differs both by equality and by printed
                    // form, so a value that prints the same as the stored one is left in place.
                    if (!currentStoreValue.IsEqualValue(storeValue) && ExpressionPrinter.DisplayValue(currentStoreValue) != ExpressionPrinter.DisplayValue(storeValue))
                    {
                        _transaction.TraceSetValue(this, fieldName, storeNeutralValue);
                        TrySetFieldValueInternal(fieldName, storeValue, storeNeutralValue, DependentFields.DoNone, ruleEvalChain);
                    }

                    // The indexer expects the field entry to exist at this point.
                    fieldValue = Values[fieldName];
                    // Outside the default language pack, the neutral value is kept once, only when
                    // none is present yet and it differs from the displayed store value.
                    if (storeNeutralValue != null && !_sessionContext.IsDefaultLanguagePack() && !fieldValue.HasNeutralValue && !storeValue.IsEqualValue(storeNeutralValue))
                    {
                        fieldValue.Neutral = storeNeutralValue;
                    }
                }

                return true;
            }

            /// <summary>
            /// Lookup order is cache, then transaction ops, then FindValidationRecord; reportErrors
            /// is passed only to the last step.
            /// </summary>
            private ValidationRecord GetValidationRecord(IFieldMetaData fieldMeta, FieldValidationTable fieldValidationTable, object value, bool reportErrors = true)
            {
                var byId = fieldMeta.IsValidatedIdField();
                // With && binding tighter than ||, an empty id for id fields, or an empty value
                // for value fields, gives the null record.
                if (byId && string.IsNullOrEmpty((string) value) || !byId && ValueIsEmpty(value))
                {
                    return new ValidationRecord();
                }

                var id = byId ? (string) value : null;
                // A cache hit is returned. For id lookups a non-null record is also returned when
                // its re-evaluated condition gave false, so an id that is already known stays
                // accepted.
                if (TryGetCachedValidationRecord(fieldMeta, fieldValidationTable, byId, id, value, out var validationRecord) ||
                    byId && !validationRecord.IsNullRecord())
                {
                    return validationRecord;
                }

                validationRecord = FindValidationRecordInTransaction(fieldMeta, fieldValidationTable, byId, id, value);
                if (validationRecord.IsNullRecord())
                {
                    validationRecord = FindValidationRecord(fieldValidationTable, fieldMeta.FieldName, fieldMeta.ComplexFieldName(), byId ? id : value, byId, reportErrors);
                }
                // Records without a neutral value and records with a new-record id are not cached.
                if (!validationRecord.IsNullRecord() && validationRecord.NeutralValue != null && !global::DataLayer.DataModel.IsNewRecordId(validationRecord.Id))
                {
                    AddUpdateCachedValidationRecord(ref validationRecord, fieldValidationTable);
                }
                return validationRecord;
            }

            /// <summary>
            /// Adds the record to the transaction cache unless an entry with the same definition id
            /// and id exists; an existing entry with a different value has its value fields
            /// overwritten.
            /// </summary>
            private void AddUpdateCachedValidationRecord(ref ValidationRecord validationRecord, FieldValidationTable fieldValidationTable)
            {
                if (validationRecord.IsNullRecord())
                {
                    return;
                }

                var validRecord = validationRecord;
                // The key is the validation definition id plus the record id; more than one match
                // makes SingleOrDefault throw.
                var cachedRecord = _transaction.ValidationRecords.SingleOrDefault(r => r.ValidationDefId == validRecord.ValidationDefId && r.Id == validRecord.Id);
                if (cachedRecord.IsNullRecord())
                {
                    // A record backed by a data object is copied into a transaction op. Each
                    // current value is copied, and each pure value becomes the neutral value, so
                    // the cached record resolves through the transaction from then on.
                    if (validationRecord.FieldResolver is ObjectFieldResolver objectFieldResolver)
                    {
                        var dataObject = objectFieldResolver.GetDataObject();
                        if (dataObject != null)
                        {
                            var validationOp = AddValidationOpAndCreateResolver(ref validationRecord, fieldValidationTable);
                            foreach (var kv in dataObject.Values)
                            {
                                var fieldValue = validationOp.GetFieldValue(kv.Key);
                                fieldValue.Current = kv.Value;
                                if (dataObject.PureValues.TryGetValue(kv.Key, out var neutralValue))
                                {
                                    fieldValue.Neutral = neutralValue;
                                }
                            }
                        }
                    }

                    _transaction.ValidationRecords.Add(validationRecord);
                }
                else if (!cachedRecord.Value.IsEqualValue(validationRecord.Value))
                {
                    cachedRecord.Value = validationRecord.Value;
                    cachedRecord.NeutralValue = validationRecord.NeutralValue;
                    cachedRecord.IsValidationConditionIgnored = validationRecord.IsValidationConditionIgnored;
                }
            }

            /// <summary>
            /// Matches by definition id plus either the record id, the displayed value in the
            /// default language pack, or otherwise the neutral value.
            /// </summary>
            private bool TryGetCachedValidationRecord(IFieldMetaData fieldMeta, FieldValidationTable fieldValidationTable, bool byId, string id, object value, out ValidationRecord validationRecord)
            {
                try
                {
                    validationRecord = _transaction.ValidationRecords.SingleOrDefault(r =>
                        r.ValidationDefId == fieldValidationTable.ValidationDefId &&
                        (byId
                            ? r.Id == id
                            : _sessionContext.IsDefaultLanguagePack()
                                ? r.Value.IsEqualValue(value)
                                : r.NeutralValue.IsEqualValue(value)));
                    if (validationRecord.IsNullRecord())
                    {
                        return false;
                    }

                    // A hit is accepted outright when there is no condition, when constraints are
                    // unsupported, or when the record was found with its condition applied.
                    if (fieldValidationTable.Condition == null || !IsValidationConstraintsSupported || !validationRecord.IsValidationConditionIgnored)
                    {
                        return true;
                    }

                    // A record found while ignoring its condition is re-checked against this op
                    // when it resolves through the transaction, and the condition's result becomes
                    // the return value.
                    if (validationRecord.FieldResolver is ObjectTransactionFieldResolver && IsResolvableValidationCondition(fieldValidationTable))
                    {
                        return (bool) ExpressionEvalContext.GetValueInternal(fieldValidationTable.Condition, new ObjectTransactionFieldResolver(_transaction, Id), validationRecord.FieldResolver, _sessionContext);
                    }

                    // Otherwise the hit is discarded, so the caller searches further.
                    validationRecord = new ValidationRecord();
                    return false;
                }
                catch (Exception e)
                {
                    // More than one matching cache entry surfaces as InvalidOperationException
                    // from SingleOrDefault and is treated as not found; any other error is
                    // wrapped.
                    if (e is InvalidOperationException && e.TargetSite != null && e.TargetSite.Name == "SingleOrDefault")
                    {
                        validationRecord = new ValidationRecord();
                        return false;
                    }
                    throw new ObjectTransactionException($"An error occurred when trying to find cached validation record for {Table.DesignerName}.{fieldMeta.FieldName} in {this}: {e.Message}.", e);
                }
            }

            /// <summary>
            /// Searches the ops already in this transaction, so records created or changed in it
            /// are found before the data source is queried.
            /// </summary>
            private ValidationRecord FindValidationRecordInTransaction(IFieldMetaData fieldMeta, FieldValidationTable fieldValidationTable, bool byId, string id, object value)
            {
                try
                {
                    if (byId && string.IsNullOrEmpty(id) || !byId && ValueIsEmpty(value))
                    {
                        return new ValidationRecord();
                    }

                    var validationTableMeta = Meta.Readonly.Get<ITableMetaData>(fieldValidationTable.ValidationTableRef, _sessionContext);
                    // Tables that are pure validation objects are never searched here.
                    if (validationTableMeta == null || validationTableMeta.PureValidationObject)
                    {
                        return new ValidationRecord();
                    }

                    var storeFieldRef = fieldValidationTable.StoreFieldRef.ToThisRecord();
                    // Deleted ops are skipped. Value matches compare the displayed value in the
                    // default language pack and otherwise the neutral-or-current value.
                    var validationOps = _transaction.Ops.Values.ToList().Where(o => o.OpKind != Kind.Delete &&
                        o.Table.TableRef == fieldValidationTable.ValidationTableRef &&
                        (byId ? o.Id == id : _sessionContext.IsDefaultLanguagePack() ? o.GetValue(storeFieldRef).IsEqualValue(value) : o.GetNeutralOrCurrentValue(storeFieldRef).IsEqualValue(value)));
                    if (!validationOps.Any())
                    {
                        return new ValidationRecord();
                    }

                    var thisRecordResolver = new ObjectTransactionFieldResolver(_transaction, Id);
                    // Among the matches exactly one may satisfy the condition. Two or more throw
                    // and end in the null record via the catch; zero also yields the null record.
                    var validationOp = validationOps.ToList().SingleOrDefault(o =>
                        fieldValidationTable.Condition == null || !IsValidationConstraintsSupported ||
                        IsResolvableValidationCondition(fieldValidationTable) &&
                        (bool) ExpressionEvalContext.GetValueInternal(fieldValidationTable.Condition, thisRecordResolver, new ObjectTransactionFieldResolver(_transaction, o.Id), _sessionContext)
                        );
                    if (validationOp == null)
                    {
                        return new ValidationRecord();
                    }

                    var resultValue = validationOp.GetValue(storeFieldRef);
                    // The resolver points at the op, and the record is flagged as
                    // condition-ignored whenever constraints are unsupported.
                    return new ValidationRecord
                    {
                        ValidationDefId = fieldValidationTable.ValidationDefId,
                        Id = validationOp.Id,
                        Value = resultValue,
                        NeutralValue = _sessionContext.IsDefaultLanguagePack() ? resultValue : validationOp.GetNeutralOrCurrentValue(storeFieldRef),
                        FieldResolver = new ObjectTransactionFieldResolver(_transaction, validationOp.Id),
                        IsValidationConditionIgnored = !IsValidationConstraintsSupported
                    };
                }
                catch (Exception e)
                {
                    if (e is InvalidOperationException && e.TargetSite != null && e.TargetSite.Name == "SingleOrDefault")
                    {
                        return new ValidationRecord();
                    }

                    throw new ObjectTransactionException($"An error occurred when trying to find cached validation record for {Table.DesignerName}.{fieldMeta.FieldName} in {this}: {e.Message}.", e);
                }
            }

            /// <summary>
            /// A condition is resolvable only if every bracketed field ref names a relationship of
            /// the validation table that exists and whose far side is not zero-or-one.
            /// </summary>
            private bool IsResolvableValidationCondition(FieldValidationTable fieldValidationTable)
            {
                var tableMeta = Meta.Readonly.Get<ITableMetaData>(fieldValidationTable.ValidationTableRef, _sessionContext);
                foreach (var relationshipTag in fieldValidationTable.Condition.FieldRefs
                    .Where(f => f.Contains("["))
                    .Select(FieldRefOrigin.ToThisRecord)
                    .Select(f => f.Substring(1, f.IndexOf(']') - 1)))
                {
                    var relatedTableMeta = Meta.Readonly.Get<ITableMetaData>(relationshipTag.TableRefFromRelationshipKey(), _sessionContext);
                    var relationshipMeta = tableMeta.FindRelationship(_sessionContext, relatedTableMeta, relationshipTag.RelationshipTagFromRelationshipKey());
                    if (relationshipMeta == null || relationshipMeta.ThereCardinality == RelationshipCardinality.ZeroOrOne)
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// The recursion chain holds fields already entered in this pass, so conditions that
            /// refer to each other in a cycle are not re-entered.
            /// </summary>
            private void CheckValidatedField(string fieldName, IValidatedFieldMetaData validatedFieldMeta, HashSet<string> recurrencyChain)
            {
                if (_checkedValidatedFields.Contains(fieldName))
                {
                    return;
                }

                var fieldValueDefined = false;
                var fieldValidationTable = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedFieldMeta, _sessionContext);
                if (fieldValidationTable.Condition != null)
                {
                    // Fields that the condition depends on are checked first, so their values are
                    // normalised before this condition is used. If the recursion already checked
                    // this field, work stops.
                    foreach (var referredFieldName in fieldValidationTable.Condition.FieldRefs
                        .Where(fr => Table.ValidatedFields.ContainsKey(fr) && !recurrencyChain.Contains(fr)))
                    {
                        recurrencyChain.Add(referredFieldName);
                        CheckValidatedField(referredFieldName, Table.ValidatedFields[referredFieldName], recurrencyChain);
                        if (_checkedValidatedFields.Contains(fieldName))
                        {
                            return;
                        }
                    }
                }

                // The value counts as defined when this statement writes the field, or when the
                // condition refers to a related field or a written field.
                if (Statement.Values.ContainsKey(fieldName))
                {
                    fieldValueDefined = true;
                }
                else if (fieldValidationTable.Condition != null)
                {
                    // Only the first such reference is considered, because of the break.
                    foreach (var fieldRef in fieldValidationTable.Condition.FieldRefs.Where(fr => fr[0] == '[' || Statement.Values.ContainsKey(fr)))
                    {
                        fieldValueDefined = true;
                        if (Table.ValidatedFields.ContainsKey(fieldRef) && !recurrencyChain.Contains(fieldRef))
                        {
                            recurrencyChain.Add(fieldRef);
                            CheckValidatedField(fieldRef, Table.ValidatedFields[fieldRef], recurrencyChain);
                            if (_checkedValidatedFields.Contains(fieldName))
                            {
                                return;
                            }
                        }

                        break;
                    }
                }

                object currentValue = null;
                FieldValue fieldValue;
                // Create reads the value being written; other kinds read the op's current value.
                if (OpKind == Kind.Create)
                {
                    Statement.Values.TryGetValue(fieldName, out currentValue);
                }
                else if (Values.TryGetValue(fieldName, out fieldValue))
                {
                    currentValue = fieldValue.Current;
                }

                // reportErrors is false, so state-transition errors are not added from this path.
                var validationRecord = GetValidationRecord(Table.Fields[fieldName], fieldValidationTable, currentValue, false);
                var found = !validationRecord.IsNullRecord();
                if (found)
                {
                    string storeId;
                    // With a resolver, the id and value are read from the validation record itself
                    // through its primary key and store field; without one, the record's cached
                    // fields are used.
                    if (!validationRecord.FieldResolver.IsNullFieldResolver())
                    {
                        var validationTable = Meta.Readonly.Get<ITableMetaData>(fieldValidationTable.ValidationTableRef, _sessionContext);
                        storeId = Convert.ToString(validationRecord.FieldResolver.GetValue(validationTable.PrimaryKeyFieldRef));
                        currentValue = validationRecord.FieldResolver.GetValue(fieldValidationTable.StoreFieldRef.ToThisRecord());
                    }
                    else
                    {
                        storeId = validationRecord.Id;
                        currentValue = validationRecord.Value;
                    }

                    // When the displayed value differs from the neutral value, the neutral value
                    // is what gets written to the statement.
                    if (!currentValue.IsEqualValue(validationRecord.NeutralValue))
                    {
                        fieldValue = GetFieldValue(fieldName);
                        if (OpKind == Kind.Create)
                        {
                            Statement.Values[fieldName] = validationRecord.NeutralValue;
                            if (!string.IsNullOrEmpty(fieldValidationTable.ValidatedIdFieldRef))
                            {
                                Statement.Values[fieldValidationTable.ValidatedIdFieldRef] = storeId;
                            }

                            // On Create the field value is only touched if it already holds a
                            // current value.
                            if (fieldValue.HasCurrentValue)
                            {
                                fieldValue.Current = currentValue;
                                fieldValue.Neutral = validationRecord.NeutralValue;
                            }
                        }
                        else
                        {
                            fieldValue.Current = currentValue;
                            fieldValue.Neutral = validationRecord.NeutralValue;
                            // Only Update writes the neutral value into the statement here; other
                            // kinds just update the field values.
                            if (OpKind == Kind.Update)
                            {
                                Statement.Values[fieldName] = validationRecord.NeutralValue;
                            }
                            if (!string.IsNullOrEmpty(fieldValidationTable.ValidatedIdFieldRef))
                            {
                                GetFieldValue(fieldValidationTable.ValidatedIdFieldRef).Current = storeId;
                            }
                        }
                    }
                    else if (Statement.Values.ContainsKey(fieldName) && !string.IsNullOrEmpty(fieldValidationTable.ValidatedIdFieldRef))
                    {
                        // the written value is already the stored one: its validation record's id is written with it
                        Statement.Values[fieldValidationTable.ValidatedIdFieldRef] = storeId;
                    }
                }

                // The field is marked checked before the error test. The error needs a defined,
                // non-empty value that was not found; for example, an empty value never errors.
                _checkedValidatedFields.Add(fieldName);
                if (fieldValueDefined && !found && !ValueIsEmpty(currentValue))
                {
                    FieldErrors.Add(new FieldError {Message = $"'{currentValue}' is not in the validation list of validated field {Table.DesignerName}.{fieldName}.", Name = fieldName, ValidationRuleName = "UndefinedValidatedValue"});
                }
            }

            /// <summary>
            /// Tries up to three lookups: the normal one, a retry with its flag argument set to
            /// true when the condition may be skipped or constraints are unsupported, and a
            /// state-transition lookup when the condition looks like a state list.
            /// </summary>
            private ValidationRecord FindValidationRecord(FieldValidationTable fieldValidationTable, string fieldName, string validatedFieldName, object value, bool byId, bool reportErrors)
            {
                if (ValueIsEmpty(value))
                {
                    return new ValidationRecord();
                }

                var validationTableMeta = Meta.Readonly.Get<ITableMetaData>(fieldValidationTable.ValidationTableRef, _sessionContext);
                // Collects the other-record fields used by this field's active auto-fill rules
                // that exist in the validation table or are bracketed refs; this is null when the
                // field has no active rules.
                var fieldToAutoFillFieldsMap = ActiveAutoFillRules.TryGetValue(validatedFieldName, out var autoFillRulesMap) ? autoFillRulesMap.Values.SelectMany(a => a.AutoFillExpression.InOtherRecord().Where(f => validationTableMeta.Fields.ContainsKey(f) || f.StartsWith("["))).ToList() : null;
                var isStateTransition = Table.ValidatedFields.TryGetValue(validatedFieldName, out var validatedFieldMetaData) && validatedFieldMetaData.IsStateTransition;
                var validationRecord = FindValidationRecordInternal(fieldValidationTable, validatedFieldName, value, byId, isStateTransition, false, fieldToAutoFillFieldsMap);
                if (validationRecord.IsNullRecord())
                {
                    if (fieldValidationTable.SkipConstraintCondition || !IsValidationConstraintsSupported)
                    {
                        validationRecord = FindValidationRecordInternal(fieldValidationTable, validatedFieldName, value, byId, isStateTransition, true, fieldToAutoFillFieldsMap);
                    }
                }

                if (validationRecord.IsNullRecord() && fieldValidationTable.Condition != null && !isStateTransition && IsPotentialStateList(fieldValidationTable.Condition, validatedFieldName))
                {
                    isStateTransition = true;
                    // The state-list retry passes no auto-fill field list.
                    validationRecord = FindValidationRecordInternal(fieldValidationTable, validatedFieldName, value, byId, isStateTransition, false);
                }

                if (!validationRecord.IsNullRecord())
                {
                    // A found record is registered in the transaction; a miss only adds an error
                    // for state transitions with reporting on.
                    AddValidationRecordWithConditionToTransaction(fieldValidationTable, ref validationRecord);
                }
                else if (isStateTransition && reportErrors)
                {
                    // For id lookups the message shows the field's current value when it is
                    // non-empty, rather than the raw id.
                    var errorValue = byId && TryGetCurrentValue(validatedFieldName, out var currentValue) && !ValueIsEmpty(currentValue) ? currentValue : value;
                    FieldErrors.Add(new FieldError {Message = $"'{errorValue}' is not in the validation list of validated field {Table.DesignerName}.{validatedFieldName}.", Name = fieldName, ValidationRuleName = "UndefinedValidatedStateValue"});
                }

                return validationRecord;
            }

            /// <summary>
            /// Registration happens only for records with a condition, and only while the
            /// transaction is in ServerUpdate.
            /// </summary>
            private void AddValidationRecordWithConditionToTransaction(FieldValidationTable fieldValidationTable, ref ValidationRecord validationRecord)
            {
                if (validationRecord.IsNullRecord() || fieldValidationTable.Condition == null || _transaction.State != ObjectTransaction.TransactionState.ServerUpdate)
                {
                    return;
                }

                var validationOp = AddValidationOpAndCreateResolver(ref validationRecord, fieldValidationTable);
                var fieldRef = fieldValidationTable.StoreFieldRef.ToThisRecord();
                // The store value is added to the op only when it is non-null and no entry for
                // that field exists yet.
                if (validationRecord.Value != null && !validationOp.Values.TryGetValue(fieldRef, out var fieldValue))
                {
                    validationOp.Values.Add(fieldRef, new FieldValue {Current = validationRecord.Value, Neutral = validationRecord.NeutralValue});
                }
            }

            /// <summary>
            /// The op for the record's id in the validation table gets that id as RealId, and the
            /// record's resolver is switched to read through the transaction.
            /// </summary>
            private ObjectOp AddValidationOpAndCreateResolver(ref ValidationRecord validationRecord, FieldValidationTable fieldValidationTable)
            {
                var validationOp = _transaction.AddObjectOp(fieldValidationTable.ValidationTableRef, validationRecord.Id);
                validationOp.RealId = validationRecord.Id;
                validationRecord.FieldResolver = new ObjectTransactionFieldResolver(_transaction, validationOp.Id);
                return validationOp;
            }
        }
    }
}
