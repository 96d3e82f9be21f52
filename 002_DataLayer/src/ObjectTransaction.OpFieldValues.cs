/*
 * Reads and writes field values for one object operation, and runs its regex, on-save, required
 * and before-save rules. Reads check the per-field FieldValue cache in Values first and load
 * database values on demand through EnsureDbValueForFields and FetchDbValues. Writes enter through
 * TrySetExternalFieldValue or TrySetFieldValue, which convert and transform the value. They then
 * go through TrySetFieldValueInternal and SetFieldValue, which store it, update the pending
 * statement and then either mark dependent auto-fill and calculated fields dirty (lazy mode) or
 * recompute them at once. ProcessDirtyFields then repeats auto-fill, calculation and
 * push-relationship processing until nothing is left to do. _protectedFieldSet and _isLazyMode
 * hold for one assignment only and are reset in finally blocks.
 */
using DataLayer.Access;
using DataLayer.CalculationFunctions;
using DataLayer.CalculationFunctions.Booleans;
using DataLayer.CalculationFunctions.Strings;
using DataLayer.Conversions;
using DataLayer.Cryptography;
using DataLayer.Extensions;
using DataLayer.Logging;
using DataLayer.MultiLanguageExtentions;
using DataLayer.ObjectTransactionManagement;
using DataLayer.SQL;
using DataLayer.Transaction;
using DataLayer.Utilities;
using LogicalOperators;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json.Linq;
using RelationalOperators;
using ServiceManager.Logging;
using ServiceManager.Shared;
using ServiceManager.Shared.Contract;
using ServiceManager.Shared.Diagnostics;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using static MetaDataDefinition.DBDataTypeExtensions;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction, IDisposable
    {
        #region ObjectOp

        public partial class ObjectOp
        {
            /// <summary>
            /// Assigns relationship push fields on link ops in two rounds. The first round covers
            /// link ops whose relationship has a dirty push-field entry and whose constraint fields
            /// are assigned. The second covers AddChild link ops on push relationships that were
            /// never assigned and have no dirty entry left for the same rule and target.
            /// </summary>
            private void ProcessPushRelationships()
            {
                // The dirty set holds entries keyed by rule name and target id; it is filled
                // elsewhere and drained here.
                if (_dirtyRelationshipPushFields.Any())
                {
                    // assign link fields first so they are in triggers of subsequently set push fields
                    var linkOpsWithDirtyRelationshipPushFields = LinkOps.Where(l => l.IsConstraintFieldsAssigned && _dirtyRelationshipPushFields.Any(p => p.RuleName == l.RelationshipName)).ToList();
                    // The list was materialized with ToList, so removing entries from
                    // _dirtyRelationshipPushFields inside the loop does not disturb the
                    // enumeration.
                    foreach (var linkOp in linkOpsWithDirtyRelationshipPushFields)
                    {
                        AssignRelationshipPushFields(linkOp);
                        // Removal matches both rule name and target id, so entries for the same
                        // relationship but another target stay in the set.
                        _ = _dirtyRelationshipPushFields.RemoveWhere(p => p.RuleName == linkOp.RelationshipName && p.TargetId == linkOp.TargetId);
                    }
                }
                // The candidate list is also materialized before any assignment, so changes
                // AssignRelationshipPushFields makes to link op state do not affect which ops were
                // picked.
                foreach (var linkOp in LinkOps.Where(l => l.OpKind == LinkOp.Kind.AddChild && l.IsConstraintFieldsAssigned && PushRelationships.Contains(l.RelationshipName) && !l.IsRelationshipPushFieldsAssigned && _dirtyRelationshipPushFields.All(p => p.RuleName != l.RelationshipName || p.TargetId != l.TargetId)).ToList())
                {
                    AssignRelationshipPushFields(linkOp);
                }
            }

            /// <summary>
            /// Repeats the three processing steps while HasChangesToProcess reports work, because
            /// each step can make fields dirty that another step must handle.
            /// </summary>
            private void ProcessDirtyFields(DependentFields doDependentFields)
            {
                // Limit the processing to two iterations for now
                var pass = 1;
                // One chain instance is passed to every pass and every step, so rule evaluation
                // records carry across iterations.
                var ruleEvalChain = new RuleEvalChain();
                while (HasChangesToProcess())
                {
                    // Trace of the counter: passes 1 and 2 use the requested depth, passes 3 and 4
                    // run with DoNone so no new dependents are dirtied, and a fifth pass throws.
                    if (pass++ > 2) { doDependentFields = DependentFields.DoNone; }
                    if (pass > 5) { throw new ObjectTransactionException(S._E("Infinite loop in {0} while processing dirty fields.", this)); }

                    ProcessDirtyAutoFillRules(doDependentFields, ruleEvalChain);
                    ProcessDirtyCalculationRules(doDependentFields, ruleEvalChain);
                    ProcessPushRelationships();
                }
            }

            /// <summary>
            /// Looks only in the Values cache and never loads from the database; a null name
            /// returns false without querying the dictionary.
            /// </summary>
            public bool TryGetFieldValue(string fieldName, out FieldValue value)
            {
                value = null;
                return fieldName != null && this.Values.TryGetValue(fieldName, out value);
            }

            /// <summary>
            /// Creates and stores an empty FieldValue when none exists, so a read through this
            /// method also adds a cache entry; writers rely on this to get a slot to fill.
            /// </summary>
            internal FieldValue GetFieldValue(string fieldName)
            {
                if (!this.Values.TryGetValue(fieldName, out var value))
                {
                    value = new FieldValue();
                    this.Values.Add(fieldName, value);
                }
                return value;
            }

            /// <summary>
            /// Current value wins over database value. A null result can mean either no value or a
            /// stored null; use TryGetValue to tell them apart.
            /// </summary>
            public object GetValue(string fieldName, ExpressionEvals expressionEvals = null)
            {
                if (!this.TryGetCurrentValue(fieldName, out var value, expressionEvals) && !this.TryGetDatabaseValue(fieldName, out value))
                {
                    return null;
                }
                return value;
            }

            /// <summary>
            /// Same lookup order as GetValue but reports whether any value was found, and returns
            /// false for a null name.
            /// </summary>
            public bool TryGetValue(string fieldName, out object value)
            {
                value = null;
                return fieldName != null && (this.TryGetCurrentValue(fieldName, out value) || this.TryGetDatabaseValue(fieldName, out value));
            }

            /// <summary>
            /// A field listed in DirtyOrderedCalculatedFields is recomputed on read with full
            /// dependent processing and counts as found even if the result is null.
            /// </summary>
            public bool TryGetCurrentValue(string fieldName, out object value, ExpressionEvals expressionEvals = null)
            {
                value = null;
                if (fieldName == null)
                {
                    return false;
                }
                if (this.DirtyOrderedCalculatedFields.Contains(fieldName))
                {
                    value = this.GetCalculatedFieldValue(fieldName, DependentFields.DoAll, expressionEvals: expressionEvals);
                    return true;
                }
                if (this.TryGetFieldValue(fieldName, out var fieldValue))
                {
                    // The cached Current is copied out even when HasCurrentValue is false, so
                    // callers must check the return value before using it.
                    value = fieldValue.Current;
                    return fieldValue.HasCurrentValue;
                }
                return false;
            }

            public bool HasCurrentValue(string fieldName)
            {
                return this.TryGetFieldValue(fieldName, out var fieldValue) && fieldValue.HasCurrentValue;
            }

            /// <summary>
            /// Cache first; if nothing is cached, loads the single field from the database unless
            /// the record cannot exist there yet.
            /// </summary>
            internal bool TryGetDatabaseValue(string fieldName, out object dbValue)
            {
                dbValue = null;
                if (fieldName == null)
                {
                    return false;
                }
                if (this.TryGetFieldValue(fieldName, out var fieldValue) && fieldValue.HasDatabaseValue)
                {
                    dbValue = fieldValue.Database;
                    return true;
                }
                // Inserts and null or new record ids have no database row. The field's cache entry
                // is created with null Current and Database, and false is returned without any
                // query.
                if (this.OpKind == Kind.Insert || (DataModel.IsNullRecordId(this.Id) || DataModel.IsNewRecordId(this.Id)))
                {
                    fieldValue = this.GetFieldValue(fieldName);
                    fieldValue.Current = null;
                    fieldValue.Database = null;
                    return false;
                }
                // The field is queued and then fetched. The false argument differs from the
                // neutralValueRequested flag that GetNeutralOrCurrentValue passes.
                this.EnsureDbValueForFields(new[] { fieldName });
                this.FetchDbValues(false);
                // A null RealId after the fetch is treated as not found even if a value was
                // cached.
                if (this.RealId != null && this.TryGetFieldValue(fieldName, out fieldValue) && fieldValue.HasDatabaseValue)
                {
                    dbValue = fieldValue.Database;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Returns the Neutral value for localizable or validated fields in a non-default
            /// language session, and the current value otherwise, fetching from the database when
            /// the cache lacks it.
            /// </summary>
            internal object GetNeutralOrCurrentValue(string fieldName, ExpressionEvals expressionEvals = null)
            {
                if (fieldName == null)
                {
                    return null;
                }
                FieldValue fieldValue;
                // Example: in the default language pack this is false for every field, so the
                // Current branch below is taken.
                var neutralValueRequested = !this._sessionContext.IsDefaultLanguagePack() && this.Table.Fields.TryGetValue(fieldName, out var fieldMeta) && (fieldMeta.IsLocalizable || fieldMeta.IsValidatedField());
                if (neutralValueRequested)
                {
                    if (this.TryGetFieldValue(fieldName, out fieldValue) && fieldValue.HasNeutralValue)
                    {
                        return fieldValue.Neutral;
                    }
                }
                else if (this.TryGetFieldValue(fieldName, out fieldValue) && fieldValue.HasCurrentValue)
                {
                    var metadata = this.Table.Fields[fieldName];
                    // Decimal fields with a positive scale are normalized to decimal, so a cached
                    // double 12.5 comes back as 12.5m; Convert.ToDecimal turns a null Current into
                    // 0.
                    if (metadata.DataType == MetaDataDefinition.DBDataType.Decimal && metadata.Scale > 0)
                    {
                        return Convert.ToDecimal(fieldValue.Current);
                    }
                    return fieldValue.Current;
                }
                this.EnsureDbValueForFields(new[] { fieldName });
                this.FetchDbValues(neutralValueRequested);
                // After the fetch, a requested neutral value is preferred; if it is still missing,
                // the cached Current is returned instead, which may be null.
                if (neutralValueRequested && this.TryGetFieldValue(fieldName, out fieldValue) && fieldValue.HasNeutralValue)
                {
                    return fieldValue.Neutral;
                }
                if (!this.TryGetFieldValue(fieldName, out fieldValue))
                {
                    return null;
                }
                return fieldValue.Current;
            }

            /// <summary>
            /// Returns Original without checking HasOriginalValue, so an unset original and a null
            /// original both give null.
            /// </summary>
            internal object GetOriginalValue(string fieldName)
            {
                if (!this.TryGetFieldValue(fieldName, out var fieldValue))
                {
                    return null;
                }
                return fieldValue.Original;
            }

            /// <summary>
            /// Unlike GetOriginalValue, reports false when the cache entry exists but has no
            /// original value.
            /// </summary>
            internal bool TryGetOriginalValue(string fieldName, out object value)
            {
                value = null;
                if (this.TryGetFieldValue(fieldName, out var fieldValue) && fieldValue.HasOriginalValue)
                {
                    value = fieldValue.Original;
                    return true;
                }
                return false;
            }

            #region assigning values

            /// <summary>
            /// Entry point for values supplied from outside the rule engine: unknown fields are
            /// logged and rejected, the value is converted and transformed, and then it is stored
            /// with the caller's protected field set active.
            /// </summary>
            internal bool TrySetExternalFieldValue(string fieldName, object value, object neutralValue, DependentFields doDependentFields, IList<string> textFields = null, HashSet<string> protectedExternalfieldSet = null)
            {
                string error;
                if (!this.Table.Fields.TryGetValue(fieldName, out var fieldMeta))
                {
                    error = S._S("Field '{0}' was not found in business object definition '{1}'.", fieldName, this.Table.DesignerName);
                    _ = _logger.LogError("DAT-LYR-002303", SubSystemID.DATA_LAYER, LoggingContext.FromHttpContext(_sessionContext.GetHttpContext()), error);
                    return false;
                }
                if (!this.TryInitialize())
                {
                    return false;
                }
                if (!FieldDataConversions.TryConvertFieldValue(this._transaction, this, ref value, fieldMeta, out error))
                {
                    this.Errors.Add(error);
                    return false;
                }
                value = FieldDataConversions.ApplyFieldValueTransformation(this._transaction, this, value, fieldMeta);
                // Refer operations are registered as updates for this field before the value is
                // stored.
                if (this.OpKind == Kind.Refer)
                {
                    this._transaction.AddUpdate(this.Table.TableRef, Id, new[] { fieldName }, null);
                }
                this._transaction.TraceSetExternalValue(this, fieldName, value);
                try
                {
                    // The protected set is visible to rules run during this assignment only; the
                    // finally block clears it even if an exception escapes.
                    this._protectedFieldSet = protectedExternalfieldSet;
                    this.TrySetFieldValueInternal(fieldName, fieldMeta, value, neutralValue, doDependentFields, null, textFields);
                }
                finally
                {
                    this._protectedFieldSet = null;
                }
                // The result of TrySetFieldValueInternal is not used; success is judged by
                // HasObjectErrors instead.
                return !this.HasObjectErrors;
            }

            /// <summary>
            /// Entry point for rule-driven assignments. isLazyMode chooses between marking
            /// dependents dirty (true) and evaluating them at once (false) for this call only.
            /// </summary>
            internal bool TrySetFieldValue(string fieldName, object value, object neutralValue, DependentFields doDependentFields, IList<string> textFields = null, RuleEvalChain ruleEvalChain = null, bool isLazyMode = true)
            {
                string error;
                if (!this.Table.Fields.TryGetValue(fieldName, out var fieldMeta))
                {
                    // A group member table that lacks the field returns false silently when the
                    // group base table defines it as not stored. A null base lookup or a stored
                    // base field falls through to the logged error.
                    if (this.Table.IsGroupMember() && this.FindFieldInBaseMetadata(fieldName) is {Stored: false})
                    {
                        return false;
                    }
                    error = S._S("Field '{0}' was not found in business object definition '{1}'.", fieldName, this.Table.DesignerName);
                    _ = _logger.LogError("DAT-LYR-002304", SubSystemID.DATA_LAYER, SessionLoggingContext.Get(this._sessionContext), error);
                    return false;
                }
                if (!this.TryInitialize())
                {
                    return false;
                }
                if (!FieldDataConversions.TryConvertFieldValue(this._transaction, this, ref value, fieldMeta, out error))
                {
                    this.Errors.Add(error);
                    return false;
                }
                value = FieldDataConversions.ApplyFieldValueTransformation(this._transaction, this, value, fieldMeta);
                try
                {
                    // The finally block always restores lazy mode to true, so greedy evaluation
                    // never leaks into later assignments.
                    this._isLazyMode = isLazyMode;
                    return this.TrySetFieldValueInternal(fieldName, fieldMeta, value, neutralValue, doDependentFields, ruleEvalChain, textFields);
                }
                finally
                {
                    this._isLazyMode = true;
                }
            }

            /// <summary>
            /// Looks the field up in the group base table's read-only metadata; returns null if
            /// that metadata or the field is missing.
            /// </summary>
            private IFieldMetaData FindFieldInBaseMetadata(string fieldName)
            {
                if (Meta.Readonly.Get<ITableMetaData>(this.Table.GroupBaseTableRef(), this.Statement.SessionContext) is { } baseTableMeta && baseTableMeta.Fields.TryGetValue(fieldName, out var fieldMeta))
                {
                    return fieldMeta;
                }
                return null;
            }

            /// <summary>
            /// Core assignment: stores the value, handles link-id and validated fields, processes
            /// auto-fill dependents and auto-linking, and then marks or recomputes dependent
            /// fields. Returns false as soon as errors appear.
            /// </summary>
            private bool TrySetFieldValueInternal(string fieldName, IFieldMetaData fieldMeta, object value, object neutralValue, DependentFields doDependentFields = DependentFields.DoAll, RuleEvalChain ruleEvalChain = null, IList<string> textFields = null)
            {
                // The tracer is incremented here and decremented in finally, so nesting depth
                // stays balanced on every return and exception.
                this._transaction.RuleTracer.Increment();
                try
                {
                    // A complex link field is redirected to its link-id field when the table has
                    // one; otherwise the original name and metadata are kept.
                    if (fieldMeta.IsComplexLinkField())
                    {
                        var linkIdFieldMeta = this.Table.GetLinkIdFieldMeta(fieldName);
                        if (linkIdFieldMeta != null)
                        {
                            fieldName = linkIdFieldMeta.FieldName;
                            fieldMeta = linkIdFieldMeta;
                        }
                    }
                    // The old value is captured before SetFieldValue overwrites it, because the
                    // link-id and validated handlers compare old and new.
                    var currentValue = this.Values.TryGetValue(fieldName, out var fieldValue) ? fieldValue.Current : null;
                    // Empty values for validated or link fields are turned into null. Other fields
                    // keep the empty value as given, for example an empty string.
                    if (ValueIsEmpty(value))
                    {
                        // clear out any values that should be cleared when this field is cleared
                        if (fieldMeta.IsValidatedField() || fieldMeta.IsLinkField())
                        {
                            value = null;
                        }
                    }
                    else
                    {
                        // First do basic datatype conversion (often pass-through)
                        if (!FieldDataConversions.TryConvertFieldValue(this._transaction, this, ref value, fieldMeta, out var error))
                        {
                            Errors.Add(error);
                            return false;
                        }
                        var unsanitizedValue = value;

                        // Next, sanitize field value
                        FieldDataConversions.SanitizeHtml(fieldMeta, ref value, this._sessionContext, textFields, this.Table.DesignerName);

                        // The check compares references, so any new instance returned by
                        // SanitizeHtml counts as a change. In that case a non-empty neutral string
                        // is replaced by the sanitized value.
                        if (neutralValue != null && fieldMeta.DataType.IsStringType() && !string.IsNullOrEmpty(neutralValue.ToString()) && value != unsanitizedValue)
                        {
                            neutralValue = value;
                        }
                    }

                    // For changed, stored, audited fields on non-insert operations, the database
                    // value is requested so it is available alongside the new one.
                    var valueChanged = this.SetFieldValue(fieldName, fieldMeta, value, neutralValue);
                    if (valueChanged && (this.OpKind != Kind.Insert) && this.Table.AuditedFieldsAndRelationships != null && this.Table.AuditedFieldsAndRelationships.Contains(fieldName) && fieldMeta.Stored)
                    {
                        this.EnsureDbValueForField(fieldName);
                    }

                    // handle Auto Link and Validated fields first since calculations or autofills might depend on these link values.
                    HashSet<AutoFillField> autoFillFieldValues = null;
                    IFieldResolver otherFieldResolver = null;

                    // The (string) casts require link-id values to be strings or null. Any error
                    // on the object after the link is handled stops processing before dependents
                    // run.
                    if (fieldMeta.IsLinkIdField())
                    {
                        otherFieldResolver = this.SetLinkIdFieldValue(doDependentFields, fieldMeta, (string)value, (string)currentValue, out autoFillFieldValues, ruleEvalChain);
                        if (this.Errors.Any())
                        {
                            return false;
                        }
                    }
                    if (fieldMeta.IsValidatedField())
                    {
                        // The validation model is looked up first by field name and then by
                        // complex field name; with neither, the validated handling is skipped.
                        if (this.Table.ValidatedFields.TryGetValue(fieldMeta.FieldName, out var validationModel) || this.Table.ValidatedFields.TryGetValue(fieldMeta.ComplexFieldName(), out validationModel))
                        {
                            if (!this.TrySetValidatedFieldValue(fieldMeta, validationModel, value, currentValue, ruleEvalChain, out otherFieldResolver))
                            {
                                return false;
                            }
                        }
                    }

                    var dependentFieldDepth = doDependentFields;
                    // Auto-fill targets come from the link-id handler when it returned some,
                    // otherwise from the table's AutoFillDependencies map for this field.
                    if (autoFillFieldValues != null || this.AutoFillDependencies.TryGetValue(fieldName, out autoFillFieldValues))
                    {
                        // Defaults to the shared null resolver, so the greedy path never receives
                        // null. The lazy path skips attaching it.
                        otherFieldResolver ??= NullFieldResolver.Instance;
                        if (this._isLazyMode)
                        {
                            if (!otherFieldResolver.IsNullFieldResolver())
                            {
                                autoFillFieldValues.ForEach(a => a.OtherFieldResolver = otherFieldResolver);
                            }

                            this.SetDependentAutoFillFieldsDirty(fieldName, doDependentFields, autoFillFieldValues, ruleEvalChain);
                            // If DoAutoFill is among the flags, it is removed from the depth later
                            // passed to SetDependentFieldsDirty, since auto-fill dependents were
                            // just marked.
                            dependentFieldDepth = ((doDependentFields & DependentFields.DoAutoFill) == DependentFields.DoAutoFill) ? doDependentFields & ~DependentFields.DoAutoFill : doDependentFields;
                        }
                        else
                        {
                            this.ExecuteGreedyAutoFillRules(doDependentFields, fieldName, fieldMeta, autoFillFieldValues, otherFieldResolver, ruleEvalChain);
                        }
                    }

                    // handle auto link by finding links in target table
                    if (fieldMeta.IsLinkIdField() || fieldMeta.IsValidatedIdField())
                    {
                        this.ProcessRelationshipAutoLinking(fieldName, (string)value, doDependentFields);
                    }

                    if (this._isLazyMode)
                    {
                        // In lazy mode dependents are marked only while the op is before Ready; at
                        // Ready or later nothing is marked. Greedy mode recomputes regardless of
                        // state.
                        if (this.State < OpState.Ready)
                        {
                            // Set Property Dirty flag for the Current Object
                            this.SetDependentFieldsDirty(fieldName, dependentFieldDepth, ruleEvalChain);
                        }
                    }
                    else
                    {
                        this.RecalculateFields(fieldName, fieldMeta, doDependentFields, ruleEvalChain);
                    }

                    // Any error on the object counts, including errors recorded before this call.
                    return !this.Errors.Any();
                }
                finally
                {
                    this._transaction.RuleTracer.Decrement();
                }
            }

            /// <summary>
            /// Overload for internal rules: an unknown field throws ObjectTransactionException
            /// instead of being logged, and text fields are not passed on.
            /// </summary>
            private bool TrySetFieldValueInternal(string fieldName, object value, object neutralValue, DependentFields doDependentFields = DependentFields.DoAll, RuleEvalChain ruleEvalChain = null)
            {
                if (!this.Table.Fields.TryGetValue(fieldName, out var fieldMeta))
                {
                    throw new ObjectTransactionException(S._E("Field '{0}' was not found in business object definition '{1}'.", fieldName, (string)this.Table.DesignerName));
                }
                return TrySetFieldValueInternal(fieldName, fieldMeta, value, neutralValue, doDependentFields, ruleEvalChain, null);
            }

            /// <summary>
            /// Writes the cache and the pending statement. Returns whether the value differs from
            /// the previous current value, or true when there was none.
            /// </summary>
            private bool SetFieldValue(string fieldName, IFieldMetaData fieldMeta, object value, object neutralValue)
            {
                var fieldValue = GetFieldValue(fieldName);
                var hasChangedValue = !fieldValue.HasCurrentValue || !DBDataTypeConversion.ValuesEqual(fieldValue.Current, value, () => CurrencyController.DefaultCurrencyDelegate(_sessionContext));
                // Before save-ready, any non-null assignment or the clearing of a non-null value
                // marks the field modified, even if equal. For example, setting "A" over "A"
                // counts. After save-ready, only a real change counts. Setting null with no
                // current value counts in neither case.
                if (!IsSaveReady && (value != null || fieldValue.HasCurrentValue && fieldValue.Current != null) || (IsSaveReady && hasChangedValue))
                {
                    ModifiedFields.Add(fieldName);
                    PreservedModifiedFields.Add(fieldName);
                    hasChangedValue |= !fieldValue.HasCurrentValue;
                }

                if (OpKind == Kind.Refer)
                {
                    _transaction.AddUpdate(Table.TableRef, this.Id, new[] { fieldName }, null);
                }
                // Separate localized storage applies only to localizable, non-validated fields in
                // a non-default language, and only when the transaction allows assigning local
                // fields.
                bool isLanguageNonDefault = fieldMeta.IsLocalizable && !_sessionContext.IsDefaultLanguagePack() && !fieldMeta.IsValidatedField() && _transaction.ServiceCatalogAssignValueToLocalFields;

                // The neutral value is also written when one is given, when the value is empty, or
                // when there is no stored value yet and the original is empty, so new records get
                // both.
                var assignNeutralValue = isLanguageNonDefault &&
                                    (neutralValue != null || ValueIsEmpty(value) || (!fieldValue.HasNeutralDatabaseOrDatabaseValue && ValueIsEmpty(fieldValue.Original)));

                if (!assignNeutralValue)
                {
                    // Second case: a validated field cleared in a non-default language with a
                    // non-empty neutral and a real change also clears the neutral value.
                    assignNeutralValue = !_sessionContext.IsDefaultLanguagePack() && fieldMeta.IsValidatedField() && ValueIsEmpty(value) && ValueIsEmpty(neutralValue) && !ValueIsEmpty(fieldValue.Neutral) && hasChangedValue;
                }

                fieldValue.Current = value;

                if (assignNeutralValue)
                {
                    fieldValue.Neutral = neutralValue ?? value;
                }

                // Only stored fields go to the statement. In the localized case, the neutral value
                // goes under a null language and the value under the session's language pack.
                if (fieldMeta.Stored)
                {
                    if (isLanguageNonDefault)
                    {
                        if (assignNeutralValue) { this.Statement.SetValue(fieldName, neutralValue ?? value, null); }
                        this.Statement.SetValue(fieldName, value, this._sessionContext.LanguagePack());
                    }
                    else
                    {
                        this.Statement.SetValue(fieldName, neutralValue ?? value, null, this._transaction.IsServiceBusSynchronizationContext);
                    }
                }

                // Clearing a complex field whose FieldType shares no bits with mask 13 also resets
                // its component fields.
                if (value.IsNullOrEmptyValue() && fieldMeta.IsComplexField() && ((int)fieldMeta.FieldType & ~13) == (int)fieldMeta.FieldType)
                {
                    // The default currency is computed lazily, once, and only if a currency code
                    // component is found.
                    var currencyCode = new Lazy<string>(() => CurrencyController.GetDefaultFunc(_sessionContext)());
                    foreach (var componentField in fieldMeta.ComponentFieldNames())
                    {
                        var currencyValue = fieldMeta.IsCurrencyField() && Table.Fields[componentField].IsCurrencyCodeField() ? currencyCode.Value : null;
                        GetFieldValue(componentField).Current = currencyValue;
                        // Components are written to the statement only if it already holds them;
                        // the cache is updated either way.
                        if (Statement.Values.ContainsKey(componentField))
                        {
                            Statement.SetValue(componentField, currencyValue, null);
                        }
                    }
                }
                // The field's dirty flag is cleared after an explicit assignment.
                ClearDirtyFieldFlag(fieldName);
                return hasChangedValue;
            }

            //NOTE: This method is used to set fly values for expression functions
            internal void SetExpressionReferredValues(Dictionary<string, object> values, IDictionary<string, object> neutralValues)
            {
                // Only fields the table defines are taken, and no modification tracking, statement
                // write or dependent processing is done. A null value is skipped when
                // neutralValues exists but lacks the key, which keeps the existing current value.
                foreach (var field in values.Where(p => Table.Fields.ContainsKey(p.Key)))
                {
                    var fieldName = field.Key;
                    var value = field.Value;
                    object neutralValue = null;
                    if (value != null || neutralValues == null || neutralValues.TryGetValue(fieldName, out neutralValue))
                    {
                        var fieldValue = this.GetFieldValue(fieldName);
                        fieldValue.Current = value;
                        if (neutralValue != null) { fieldValue.Neutral = neutralValue; }
                    }
                }
            }

            /// <summary>
            /// Unknown field names are ignored. Values that transform to null are skipped, so any
            /// existing Original survives.
            /// </summary>
            internal void SetOriginalValues(Dictionary<string, object> values)
            {
                foreach (var field in values)
                {
                    if (Table.Fields.TryGetValue(field.Key, out var fieldMeta))
                    {
                        var value = FieldDataConversions.ApplyFieldValueTransformation(_transaction, this, field.Value, fieldMeta);
                        if (value != null)
                        {
                            GetFieldValue(field.Key).Original = value;
                        }
                    }
                }
            }

            #endregion // assigning values

            #region validation

            /// <summary>
            /// Runs only for inserts, updates or ops with link ops. It checks validated fields,
            /// regex rules and on-save rules, recording failures in FieldErrors instead of
            /// stopping.
            /// </summary>
            internal void ProcessValidationRules()
            {
                if (this.OpKind != Kind.Insert && this.OpKind != Kind.Update && (this.LinkOps == null || !this.LinkOps.Any()))
                {
                    return;
                }
                this.State = OpState.Validation;
                var validatedLinkFields = new HashSet<string>();
                foreach (var fieldPair in this.Table.ValidatedFields)
                {
                    // The shared set is passed to every validated field check, so state collected
                    // for one field is visible to the next.
                    this.CheckValidatedField(fieldPair.Key, fieldPair.Value, validatedLinkFields);
                }
                if (this.Rules.RegExValidationRules != null)
                {
                    foreach (var expressionRulePair in this.Rules.RegExValidationRules.Where(r => !string.IsNullOrEmpty(r.Value.Expression)))
                    {
                        var fieldName = expressionRulePair.Key;
                        var expressionRule = expressionRulePair.Value;
                        // Non-string and empty values skip the regex check, so a blank field never
                        // fails a pattern rule.
                        if (!(this.GetValue(fieldName) is string value) || string.IsNullOrEmpty(value))
                        {
                            continue;
                        }

                        // ECMAScript mode restricts the pattern syntax and matching to
                        // JavaScript-compatible behavior.
                        if (!new Regex(expressionRulePair.Value.Expression, RegexOptions.ECMAScript).IsMatch(value))
                        {
                            var message = string.IsNullOrEmpty(expressionRule.Message)
                                              ? S._S("Field {0} value is incorrect.", fieldName)
                                              : fieldName + " : " + expressionRule.Message;
                            this.FieldErrors.Add(new FieldError { Message = message, Name = fieldName, ValidationRuleName = expressionRule.Name });
                            this._transaction.TraceValidationRule(expressionRule.Name, this, false, message);
                        }
                    }
                }

                if (this.Rules.ValidationOnSave != null)
                {
                    // CheckOnUpdate rules apply to updates and also to any op that has link ops,
                    // such as a Refer op with link changes.
                    foreach (var validationRule in this.Rules.ValidationOnSave.Where(r =>
                                                                                     r.ValidationExpression != null &&
                                                                                     !r.Disable &&
                                                                                     ((r.CheckOnInsert && this.OpKind == Kind.Insert) ||
                                                                                       (r.CheckOnUpdate && (this.OpKind == Kind.Update || this.LinkOps.Any())))))
                    {
                        var result = this._transaction.EvalBooleanExpression(this.Id, validationRule.ValidationExpression, validationRule.Name);
                        if (result)
                        {
                            this._transaction.TraceValidationRule(validationRule.Name, this, true);
                        }
                        else
                        {
                            try
                            {
                                // A missing message expression, or one that yields a non-string,
                                // falls back to the generic failure text.
                                var message = validationRule.MessageExpression == null
                                                  ? S._S("Validation check failed for '{0}'.", validationRule.Name)
                                                  : this._transaction.EvalExpression(this.Id, validationRule.MessageExpression, designerName: validationRule.Name) as string ??
                                                    S._S("Validation check failed for '{0}'.", validationRule.Name);
                                this.FieldErrors.Add(new FieldError { Message = message, Name = null, ValidationRuleName = validationRule.Name });
                                this._transaction.TraceValidationRule(validationRule.Name, this, false, message);
                            }
                            catch (Exception e)
                            {
                                _ = _logger.LogError("DAT-LYR-002305", SubSystemID.DATA_LAYER, LoggingContext.FromHttpContext(this._sessionContext.GetHttpContext()), e);
                                this.FieldErrors.Add(new FieldError { Message = S._S("Validation check failed for '{0}'.", validationRule.Name), Name = null, ValidationRuleName = validationRule.Name });
                            }
                        }
                    }

                    // Required rules run only when ValidationOnSave is defined.
                    this.ProcessRequiredRules();
                }
            }

            /// <summary>
            /// Applies before-save value rules and the final-state rule to inserts and updates. The
            /// state moves to BeforeSave unless the op is already at Ready or beyond.
            /// </summary>
            internal void ProcessBeforeSaveRules()
            {
                if (this.OpKind != Kind.Insert && this.OpKind != Kind.Update)
                {
                    return;
                }
                if (this.State < OpState.Ready)
                {
                    this.State = OpState.BeforeSave;
                }
                foreach (var fieldRule in this.Rules.BeforeSaveValues)
                {
                    var value = this._transaction.EvalExpression(this.Id, fieldRule.Expression, tableRef: this.Table.TableRef, designerName: fieldRule.Name);
                    this._transaction.Trace(fieldRule.Name, this, fieldRule.FieldName, value);
                    // Values are set with DoNone so no dependents fire. The first failed
                    // assignment stops the remaining rules and the final-state rule.
                    if (!this.TrySetFieldValueInternal(fieldRule.FieldName, value, null, DependentFields.DoNone))
                    {
                        return;
                    }
                }

                // The final-state rule writes the "ReadOnly" field only when the table defines it
                // and the rule is enabled; the assignment result is ignored.
                if (this.Rules.FinalStateRule != null && this.Table.Fields.ContainsKey("ReadOnly") && !this.Rules.FinalStateRule.Disable)
                {
                    var value = this._transaction.EvalExpression(this.Id, this.Rules.FinalStateRule.Expression, designerName: this.Rules.FinalStateRule.Name);
                    this._transaction.Trace(this.Rules.FinalStateRule.Name, this, "ReadOnly", value);
                    _ = this.TrySetFieldValueInternal("ReadOnly", value, null, DependentFields.DoNone);
                }
            }

            #endregion // validation
        }

        #endregion // ObjectOp
    }
}
