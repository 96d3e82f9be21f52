/*
 * Reads database values into the operations of a transaction, and marks and evaluates calculated
 * and auto-fill rule fields when a field changes. FetchDbValuesInternal adds row-access fields to
 * a query and runs it. For each row and each requested table, it registers an operation for the
 * related object with its id, rights, field values and related ids. SetDependentFieldsDirty and
 * SetDependentAutoFillFieldsDirty recurse through CalculatedDependencies and AutoFillDependencies
 * to fill the dirty sets, and clear the ordered lists so the order is rebuilt later.
 * RecalculateFields, GetCalculatedFieldValue, ExecuteGreedyAutoFillRules and ExecuteAutoFillRules
 * evaluate rule expressions and write results through TrySetFieldValueInternal, which can start
 * the marking again. They share a RuleEvalChain that records applied rules so cyclic dependencies
 * stop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using ServiceManager.Logging;
using SaaS.Shared.Extensions;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using MetaDataDefinition;
using DataLayer.Criteria.Rule;
using MetaDataDefinition.Scripting;
using DataLayer.Transaction;
using DataLayer.Setup;
using DataLayer.Expressions;
using Core;
using DataLayer.Event;
using DataLayer.Exceptions;
using DataLayer.CriteriaPreparer;
using DataLayer.LogicalExpression;
using DataLayer.Extensions;
using DataLayer.Security;

using CommonTelemetry;
using DataLayer.DAO;
using System.Buffers;
using System.Text;
using ICalculatedRule = MetaDataDefinition.Revisions.R1.ReadOnly.IFieldCalculateRule;

namespace DataLayer
{
    public partial class ObjectTransaction : IObjectTransaction
    {
        public partial class ObjectOp
        {
            #region Reading

            /// <summary>
            /// Runs the query q and copies its rows into operations of the transaction. When
            /// isNeutralValuesRequested is true, only missing neutral-language values are fetched,
            /// and ordinary database values are not touched. When it is false, values are fetched
            /// only for fields that hold no database value yet.
            /// </summary>
            private void FetchDbValuesInternal(ObjectQuery q, bool isNeutralValuesRequested = false)
            {
                // Extend query with the row access condition fields
                Dictionary<string, ExpressionField[]> extendedAccessFieldSet = null;
                // The copy is taken before any access fields or conditions are added to q. The
                // loop below and the row filter further down therefore see only the tables the
                // caller asked for.
                var requestedTables = new List<ObjectTable>(q.Tables); // instead of common table alias (IEnumerable is subject to modification)
                foreach (ObjectTable resultTable in requestedTables)
                {
                    // A null row condition means this table gets no access fields and no extra
                    // where clause. Its related operations then keep their current update-rights
                    // flag.
                    var rowCondition = Authorization.GetBusinessObjectRowCondition(_sessionContext, resultTable.Table, true);
                    if (rowCondition != null)
                    {
                        if (extendedAccessFieldSet == null)
                        {
                            // Created lazily, so it stays null when no requested table has a row
                            // condition; the null check during row handling relies on this.
                            extendedAccessFieldSet = new Dictionary<string, ExpressionField[]>();
                        }

                        var readAccessRightsField = RowConditionQuery.AddReadAccessField(rowCondition, q, resultTable, _sessionContext);
                        var writeAccessRightsField = RowConditionQuery.AddWriteAccessField(rowCondition, q, resultTable, _sessionContext);
                        // Keyed by table key. Index 0 holds the read-access field and index 1 the
                        // write-access field, and the row handling reads them in that order.
                        extendedAccessFieldSet.Add(resultTable.TableKey, new[] { readAccessRightsField, writeAccessRightsField });

                        // Select objects where read access is granted
                        q.AddWhere(RowConditionQuery.GetReadAccessWhere(resultTable, resultTable.Table, _sessionContext, false, true, true), false);
                    }
                }

                // Enumerating q runs the query; each record is one result row holding the columns
                // of all tables in q.
                foreach (var record in q)
                {
                    // A row that arrives while this operation's RealId is set is treated as an
                    // ambiguous result set. Both branches below only build a text describing the
                    // object and then throw.
                    if (RealId != null)
                    {
                        var displayField = Table.GetDisplayField();
                        FieldValue val;
                        // If the display field has no value here, the description falls back to
                        // the primary key value, giving "{designer name}.{key field} '{value}'
                        // ({Id})". If neither is available it is only "{designer name} ({Id})".
                        if (!TryGetFieldValue(displayField.FieldName, out val))
                        {
                            var primaryKeyFieldMeta = Table.GetPrimaryKey();
                            string entityValue;
                            if (primaryKeyFieldMeta == null || !TryGetFieldValue(primaryKeyFieldMeta.FieldName, out val) || !val.HasCurrentOrDatabaseValue)
                            {
                                entityValue = string.Format("{0} ({1})", Table.DesignerName, Id);
                            }
                            else
                            {
                                entityValue = string.Format("{0}.{1} '{2}' ({3})", Table.DesignerName, primaryKeyFieldMeta.FieldName, val.CurrentOrDatabase, Id);
                            }

                            // Thrown with the operation kind, the table designer name and the
                            // description built above; the message text points to one-to-many
                            // relationships as a possible cause.
                            throw new ObjectTransactionException(S._E(
                                "Ambiguous result-set when trying to fetch database values for {0} {1} in operation for {2}. " +
                                "This can be caused by trying to access related object data over one-to-many relationship.",
                                OpKind, ((ITableMetaDataBrief)Table).DesignerName, entityValue));
                        }
                        else
                        {
                            // Error: one-to-many relationship is used to query the original object
                            var entityValue = (displayField != null && TryGetFieldValue(displayField.FieldName, out val) && val.HasCurrentOrDatabaseValue)
                                ? string.Format("{0}.{1} '{2}' ({3})", Table.DesignerName, displayField.FieldName, val.CurrentOrDatabase, Id)
                                : string.Format("{0} ({1})", Table.DesignerName, Id);

                            // The display field has a value on this operation, so the description
                            // uses that field's current or database value when one exists.
                            throw new ObjectTransactionException(S._E(
                                "Ambiguous result-set when trying to fetch database values for {0} {1} in operation for {2}. " +
                                "This can be caused by trying to access related object data over one-to-many relationship.",
                                OpKind, ((ITableMetaDataBrief)Table).DesignerName, entityValue));
                        }
                    }

                    // Fetches base table relations and related object values
                    foreach (var depOf in q.Tables.Where(ot => requestedTables.Any(rt => ot.TableKey == rt.TableKey)))
                    {
                        // Reads the primary key column of table depOf from this row. A null key
                        // means the row carries no object of that table, so nothing is registered
                        // for it.
                        var primaryKeyField = record.of[depOf, depOf.Table.PrimaryKeyFieldRef];
                        if (!primaryKeyField.IsNull())
                        {
                            // Gets current values for related object from Db
                            var relId = primaryKeyField.GetString();
                            // Gets the transaction's operation for this table and id and sets its
                            // RealId to the id read from the database.
                            var relOp = _transaction.AddObjectOp(depOf.Table.TableRef, relId);
                            relOp.RealId = relId;

                            // Stores row read-write rights for the related (child) object
                            ExpressionField[] rrwFields = null;
                            // Only tables that got access fields during query setup are checked
                            // here. For other tables the related operation's _hasUpdateRights is
                            // left as it was.
                            if (extendedAccessFieldSet != null && extendedAccessFieldSet.TryGetValue(depOf.TableKey, out rrwFields))
                            {
                                var readAllowed = record.of[rrwFields[0]].FetchInt();
                                // A null or zero read flag aborts the whole fetch with
                                // InsufficientRightsException, not just this row.
                                if (readAllowed is null or 0)
                                {
                                    throw new InsufficientRightsException(S._E("You do not have rights to access {0}.", relOp).SetLocalized());
                                }
                                // A null write flag counts as 0, so update rights are granted only
                                // for a non-zero value.
                                relOp._hasUpdateRights = (record.of[rrwFields[1]].FetchInt() ?? 0) != 0;
                            }

                            // Sets dbValue
                            foreach (var field in depOf.Fields.Values)
                            {
                                FieldValue val;
                                // val stays null when the related operation holds no value for
                                // this field; both branches below accept null.
                                relOp.TryGetFieldValue(field.Field.FieldName, out val);

                                if (isNeutralValuesRequested)
                                {
                                    // A neutral value is fetched only for a non-default language
                                    // pack, when no neutral value is held yet, and when the field
                                    // is not in PreservedModifiedFields. Fields the operation
                                    // keeps as modified are never overwritten here.
                                    if (!_sessionContext.IsDefaultLanguagePack() && (val == null || !val.HasNeutralValue) &&
                                        !relOp.PreservedModifiedFields.Contains(field.Field.FieldName))
                                    {
                                        relOp.FetchNeutralValue(record, field);
                                    }
                                }
                                else if (val == null || !val.HasDatabaseValue)
                                {
                                    // Skipped when a database value already exists, so a value
                                    // read earlier is not replaced by a later row.
                                    relOp.FetchDictionaryValues(record, field);
                                }
                            }

                            // Adds possibly available relation so that it has not to be queried later on
                            var relevantRelations = depOf.Relations.Where(rt => !relOp.HasRelatedIds(rt));
                            // Only relations not yet recorded on relOp are handled. For each one,
                            // the related table's primary key is taken from the same row and
                            // stored as the related id, even when it is null or empty.
                            foreach (var rr in relevantRelations)
                            {
                                // The related table is looked up in q by table key, and its
                                // primary key column is then read from this record.
                                var relTable = q.FindObjectTable(rr.TableKey);
                                var relObjId = record.of[relTable, relTable.Table.PrimaryKeyFieldRef].FetchString();
                                relOp.AddRelatedId(rr, relObjId);

                                // Sets RealId for the operation of related object
                                if (!string.IsNullOrEmpty(relObjId))
                                {
                                    // Registers an operation for the related object with its
                                    // RealId, but only when the row actually holds an id for it.
                                    _transaction.AddObjectOp(relTable.Table.TableRef, relObjId).RealId = relObjId;
                                }
                            }
                        }
                    }
                }
            }

            #endregion Reading

            #region Writing

            /// <summary>
            /// Returns the table unchanged when it has no calculated rules. Otherwise it returns a
            /// cloned table whose calculated rules are cloned and whose expressions are prepared
            /// for the server. The caller must use the returned instance; the input table and its
            /// rules are not modified.
            /// </summary>
            private ITableMetaData PrepareCalculatedRuleExpressions(ITableMetaData table)
            {
                if (!table.CalculatedRules.Any()) // shortcut
                {
                    return table;
                }

                // The connection is used only by ExpressionPreparer and is disposed when
                // preparation ends, after the clone is built.
                using (var con = new Connection(_sessionContext))
                {
                    // Cloning needed because tables are cached and therefore shared in memory
                    var tableClone = (TableMetaData)((ICloneable)table).Clone();
                    ExpressionPreparer ep = new(con);

                    // Keeps the original rule keys. Each rule is cloned before its
                    // CalculatedExpression is replaced, so the shared rule objects keep their
                    // unprepared expressions.
                    tableClone.CalculatedRules = table.CalculatedRules.ToDictionary(p => p.Key, p => {
                        var rule = (FieldCalculateRule)((ICloneable)p.Value).Clone();
                        rule.CalculatedExpression = ep.PrepareExpressionForServer(rule.CalculatedExpression, _sessionContext);
                        return rule;
                    });

                    return tableClone;
                }
            }

            /// <summary>
            /// Marks fields that depend on changedFieldName as dirty. doDependentFields chooses
            /// which kinds are marked: calculated fields, auto-fill fields, or both. ruleEvalChain
            /// stops fields whose rule was already applied in this chain.
            /// conditionallyDirtyPredecessor is passed on to the auto-fill marking.
            /// </summary>
            private void SetDependentFieldsDirty(string changedFieldName, DependentFields doDependentFields = DependentFields.DoAll,
                RuleEvalChain ruleEvalChain = null,
                IDependencyField conditionallyDirtyPredecessor = null)
            {
                // In OpState.Read and any later state the operation is not editable. Nothing is
                // marked, including relationship push fields.
                if (State >= OpState.Read)
                {
                    // Prevent adding fields to dirty autofill/calculated fields set
                    return;
                }

                // Set calculated fields dirty
                HashSet<string> dependentFieldNames;
                // Calculated fields are marked only when the DoCalculated flag is set and
                // changedFieldName has a non-empty dependency set.
                if ((doDependentFields & DependentFields.DoCalculated) == DependentFields.DoCalculated &&
                    (CalculatedDependencies.TryGetValue(changedFieldName, out dependentFieldNames) && dependentFieldNames.Any()))
                {
                    // Protected fields are skipped, and so is the recursion from them. Fields
                    // reachable only through a protected field therefore stay clean.
                    foreach (var fieldName in dependentFieldNames.Where(f => !IsProtectedField(f)))
                    {
                        // Table.CalculatedRules is read by the dependent field's name, so every
                        // field in CalculatedDependencies is expected to have a calculated rule.
                        if (ruleEvalChain != null && ruleEvalChain.ContainsCalculatedField(fieldName, changedFieldName, Table.CalculatedRules[fieldName].Name))
                        {
                            _transaction.TraceProcessingMessage("Calculation rule for {0}.{1} has already been triggered by {2} &rarr; stopping cyclic dependency processing", TraceId, fieldName, changedFieldName);
                            continue;
                        }

                        // Add returns false for a field that is already dirty, which ends the
                        // recursion there. Example: A changes with dependents {B}, and B has
                        // dependents {A}. B is added and recursed, then A is added and recursed,
                        // then B is found already dirty and the walk stops.
                        if (_dirtyCalculatedFields.Add(fieldName))
                        {
                            _transaction.TraceSetCalculatedFieldDirty(this, changedFieldName, fieldName);
                            // The Increment and Decrement calls are paired around the recursive
                            // call, so every Increment is matched by a Decrement on return.
                            _transaction.RuleTracer.Increment();

                            SetDependentFieldsDirty(fieldName, doDependentFields, ruleEvalChain, conditionallyDirtyPredecessor);
                            _transaction.RuleTracer.Decrement();
                        }
                    }

                    // Resets execution order (against registration to hash set)
                    _dirtyOrderedCalculatedFields.Clear();
                }

                // Set auto-fill rule fields dirty
                HashSet<AutoFillField> autoFillDependencies;
                // The flags are not checked here; SetDependentAutoFillFieldsDirty checks
                // DoAutoFill itself.
                if (AutoFillDependencies.TryGetValue(changedFieldName, out autoFillDependencies))
                {
                    SetDependentAutoFillFieldsDirty(changedFieldName, doDependentFields, autoFillDependencies, ruleEvalChain, conditionallyDirtyPredecessor);
                }

                // If table is linked by push relationship and the field is part of the relationship
                // then mark link as pushed
                if (HasPushRelationshipLinkOps && RelationshipPushFieldMap.TryGetValue(changedFieldName, out HashSet<string> ruleNames) &&
                    TryGetMatchingLinkOps(ruleNames, out var linkOps))
                {
                    // Each link operation matched for the changed field's relationship rules gets
                    // one push entry, holding the trigger field, the relationship name and the
                    // target id.
                    foreach (var linkOp in linkOps)
                    {
                        _transaction.TraceSetPushRelationshipDirty(this, changedFieldName, linkOp);
                        _dirtyRelationshipPushFields.Add(new RelationshipPushField() { TriggerFieldName = changedFieldName, RuleName = linkOp.RelationshipName, TargetId = linkOp.TargetId });
                    }
                }
            }

            /// <summary>
            /// Marks the auto-fill fields from autoFillDependencies as dirty. It does nothing
            /// unless DoAutoFill is set, the set is non-empty, and changedFieldName is a field of
            /// Table.
            /// </summary>
            private void SetDependentAutoFillFieldsDirty(string changedFieldName, DependentFields doDependentFields,
                IEnumerable<AutoFillField> autoFillDependencies, RuleEvalChain ruleEvalChain,
                IDependencyField conditionallyDirtyPredecessor = null)
            {
                if ((doDependentFields & DependentFields.DoAutoFill) == DependentFields.DoAutoFill &&
                    (autoFillDependencies.Any() && Table.Fields.TryGetValue(changedFieldName, out var changedField)))
                {
                    // A field is taken when it is not protected and either changedFieldName
                    // triggers it or it was already triggered earlier in _triggeredAutoFillFields.
                    foreach (var autoFillField in autoFillDependencies.Where(a => !IsProtectedAutoFillField(a) &&
                            (IsAutoFillTriggerField(a, changedFieldName) || _triggeredAutoFillFields.Contains(a))))
                    {
                        // The rule is already in the chain for this field, so marking it again
                        // would repeat a cycle.
                        if (ruleEvalChain != null && ruleEvalChain.ContainsField(autoFillField))
                        {
                            _transaction.TraceProcessingMessage("Editing rule for {0}.{1} has already been triggered by {2} &rarr; stopping cyclic dependency processing", TraceId, autoFillField.FieldName, changedFieldName);
                            continue;
                        }

                        // HashSet does not eliminate duplicates correctly if multiple autoFillFields have same properties but are different instances
                        if (_dirtyAutoFillFields.Contains(autoFillField))
                        {
                            // Already dirty, so neither this field nor its dependents are walked
                            // again.
                            continue;
                        }

                        // Extend set of DependentFields if autoFillField does not belong to a dependency loop
                        // because otherwise we may not process auto-fill field dependencies of non-cascading rules
                        var localDependentFields = autoFillField.Rule.Cascade ? doDependentFields :
                            ((doDependentFields & DependentFields.DoAutoFill) == DependentFields.DoAutoFill) ? doDependentFields & ~DependentFields.DoAutoFill : doDependentFields;

                        // The predecessor passed in is stored on this field. The cast requires any
                        // predecessor given here to be an AutoFillField.
                        if (conditionallyDirtyPredecessor != null)
                        {
                            // This field becomes the latest link, from the chain, in the container of fields that have been marked dirty
                            autoFillField.ConditionallyDirtyPredecessor = (AutoFillField)conditionallyDirtyPredecessor;
                        }

                        // An OnlyEmpty cascading rule becomes the predecessor for the fields
                        // marked below it. Otherwise the incoming predecessor is passed on
                        // unchanged. ExecuteAutoFillRules later reads the predecessor's WasEmpty.
                        var afConditionallyDirtyPredecessor = (autoFillField.Rule.OnlyEmpty && autoFillField.Rule.Cascade)
                            ? autoFillField /* This field becomes a predecessor in the conditional dirting chain. */
                            : conditionallyDirtyPredecessor;

                        _dirtyAutoFillFields.Add(autoFillField);
                        _transaction.TraceSetAutoFillFieldDirty(this, autoFillField);
                        _transaction.RuleTracer.Increment();

                        // For a non-cascading rule, DoAutoFill is removed from the flags before
                        // the recursion. Example: with DoAll and Cascade false, the walk from this
                        // field still marks calculated fields and push links, but no further
                        // auto-fill fields.
                        SetDependentFieldsDirty(autoFillField.FieldName, localDependentFields, ruleEvalChain, afConditionallyDirtyPredecessor);
                        _transaction.RuleTracer.Decrement();
                    }

                    // Resets execution order (against registration to hash set)
                    _dirtyOrderedAutoFillFields.Clear();
                }
            }

            /// <summary>
            /// A null protected set means no field is protected.
            /// </summary>
            private bool IsProtectedField(string fieldName)
            {
                // Should set field be ignored
                return _protectedFieldSet != null && _protectedFieldSet.Contains(fieldName);
            }

            /// <summary>
            /// A field counts as protected when its name, or the id field of a complex link field,
            /// is in the protected set. For a cascading rule it also counts as protected when any
            /// auto-fill field depending on it is protected, checked recursively. visited holds the
            /// field names already checked.
            /// </summary>
            private bool IsProtectedAutoFillField(AutoFillField autoFillField, HashSet<string> visited = null)
            {
                if (_protectedFieldSet == null)
                {
                    return false;
                }

                HashSet<AutoFillField> autoFillDependencies;
                IFieldMetaData autoFillField_fieldMeta;
                string autoFillField_idField = null;
                // For a complex link field, its id field name is checked against the protected set
                // and is also used as the dependency key below.
                if (Table.Fields.TryGetValue(autoFillField.FieldName, out autoFillField_fieldMeta) && autoFillField_fieldMeta.IsComplexLinkField())
                {
                    autoFillField_idField = autoFillField_fieldMeta.IdFieldName();
                }

                // Autocomplete field on protected field list
                if (_protectedFieldSet.Contains(autoFillField.FieldName) ||
                    (autoFillField_idField != null && _protectedFieldSet.Contains(autoFillField_idField)))
                {
                    return true;
                }

                // Check whether edit operation is protected as well
                if (autoFillField.Rule.Cascade &&
                    AutoFillDependencies.TryGetValue(autoFillField_idField ?? autoFillField.FieldName, out autoFillDependencies))
                {
                    visited = visited ?? new HashSet<string>();
                    // Any stops at the first protected dependent. visited.Add returns false for a
                    // name seen before, so a revisited field counts as not protected and loops
                    // end.
                    return autoFillDependencies.Any(a => visited.Add(a.FieldName) && IsProtectedAutoFillField(a, visited));
                }

                return false;
            }

            /// <summary>
            /// Clears both the calculated and the auto-fill dirty marks for the field name.
            /// </summary>
            private void ClearDirtyFieldFlag(string fieldName)
            {
                ClearDirtyCalculatedFieldFlag(fieldName);
                ClearDirtyAutoFillFieldFlag(fieldName);
            }

            private void ClearDirtyCalculatedFieldFlag(string fieldName)
            {
                // The ordered list is trimmed only when the field was actually in the dirty set.
                if (_dirtyCalculatedFields.Remove(fieldName))
                {
                    _dirtyOrderedCalculatedFields.Remove(fieldName);
                }
            }

            private void ClearDirtyAutoFillFieldFlag(string fieldName)
            {
                // Removes every auto-fill entry whose target is fieldName, whichever rule it came
                // from. The ordered list is then emptied as a whole rather than trimmed.
                _dirtyAutoFillFields.RemoveWhere(a => a.FieldName == fieldName);
                _dirtyOrderedAutoFillFields.Clear(); // Forces recalculating the order the next time executing
            }

            /// <summary>
            /// Removes only this entry; other rules that target the same field stay dirty.
            /// </summary>
            private void ClearDirtyAutoFillFieldFlag(AutoFillField autoFillField)
            {
                _dirtyAutoFillFields.Remove(autoFillField);
                _dirtyOrderedAutoFillFields.Clear(); // Forces recalculating the order the next time executing
            }

            /// <summary>
            /// True only for a rule that is not field-reference triggered, where fieldName has
            /// active auto-fill rules and its dependency set holds an entry equal to autoFillField.
            /// </summary>
            private bool IsAutoFillTriggerField(AutoFillField autoFillField, string fieldName)
            {
                HashSet<AutoFillField> autoFillDependencies;

                return !autoFillField.IsFieldReferecenceTrigger &&
                    ActiveAutoFillRules.ContainsKey(fieldName) &&
                    AutoFillDependencies.TryGetValue(fieldName, out autoFillDependencies) && autoFillDependencies.Any(a => object.Equals(a, autoFillField));
            }

            /// <summary>
            /// Evaluates each calculated rule that depends on changedFieldName and writes the
            /// result. Read-type rules are skipped, and File-type rules are skipped during
            /// initialization. Each write through TrySetFieldValueInternal can trigger more
            /// recalculation with the same chain.
            /// </summary>
            private void RecalculateFields(string changedFieldName, IFieldMetaData fieldMeta, DependentFields doDependentFields, RuleEvalChain ruleEvalChain)
            {
                if (((doDependentFields & DependentFields.DoCalculated) != DependentFields.DoCalculated) || State >= OpState.Read)
                {
                    return;
                }

                // Check whether rule has been previously applied and whether validated field is not same
                // Do not check for fieldMeta.IsComplexLinkField because for new objects id may be valid while the object is not 
                if (ruleEvalChain != null)
                {
                    IValidatedFieldMetaData validated;

                    // Stops when a calculated rule was already recorded for the changed field. It
                    // also stops for the id field the changed field validates and, for a link id
                    // field, for its complex field.
                    if (ruleEvalChain.ContainsCalculatedField(changedFieldName) ||
                        (Table.ValidatedFields.TryGetValue(changedFieldName, out validated) && ruleEvalChain.ContainsCalculatedField(validated.ValidatedIdFieldRef))
                        || (fieldMeta.IsLinkIdField() && ruleEvalChain.ContainsCalculatedField(fieldMeta.ComplexFieldName())))
                    {
                        return;
                    }
                }

                // Validate
                HashSet<string> dependentCalculatedFields;
                // No calculated fields depend on the changed field, so there is nothing to
                // evaluate.
                if (!TryGetCalculationRuleDependencies(changedFieldName, out dependentCalculatedFields))
                {
                    return;
                }

                // Sets an empty rule eval chain
                if (ruleEvalChain == null)
                {
                    ruleEvalChain = new RuleEvalChain();
                }

                // Recalculates dependent fields
                ICalculatedRule calculatedRule = null;
                // The Where predicate assigns calculatedRule. Because foreach runs the predicate
                // just before each body, calculatedRule in the body is the rule of the current
                // dependentFieldName.
                foreach (var dependentFieldName in dependentCalculatedFields.Where(f =>
                    Table.CalculatedRules.TryGetValue(f, out calculatedRule) && calculatedRule.Calculated != CalculatedType.Read && (State != OpState.Initialization || calculatedRule.Calculated != CalculatedType.File))
                    .Select(f => f))
                {
                    // The chain records the changed (trigger) field under this rule's name, not
                    // the dependent field. A link id field also records its complex field, so a
                    // change arriving through either name is caught.
                    ruleEvalChain.AddField(new CalculatedField { FieldName = changedFieldName, RuleName = calculatedRule.Name });
                    if (fieldMeta.IsLinkIdField())
                    {
                        ruleEvalChain.AddField(new CalculatedField { FieldName = fieldMeta.ComplexFieldName(), RuleName = calculatedRule.Name });
                    }

                    // File-type rules add DoAutoFill, so writing their result can also start
                    // auto-fill rules.
                    var calcFieldDependentFields = (calculatedRule.Calculated == CalculatedType.File) ? doDependentFields | DependentFields.DoAutoFill : doDependentFields;
                    // The expression is evaluated for this object's Id against this table, and the
                    // result is traced before it is written.
                    object value = _transaction.EvalExpression(Id, calculatedRule.CalculatedExpression, tblRef: Table.TableRef, evalName: calculatedRule.Name);
                    _transaction.Trace(calculatedRule.Name, this, changedFieldName, dependentFieldName, value);

                    TrySetFieldValueInternal(dependentFieldName, value, null, calcFieldDependentFields, ruleEvalChain);
                }
            }

            /// <summary>
            /// Evaluates the calculated rule of fieldName, writes the result and returns it. The
            /// dirty flag is cleared first, so the field is no longer dirty even when an early
            /// return gives back the current value unchanged.
            /// </summary>
            private object GetCalculatedFieldValue(string fieldName, DependentFields doDependentFields = DependentFields.DoAll, RuleEvalChain ruleEvalChain = null,
                ExpressionEvals expressionEvals = null)
            {
                ClearDirtyCalculatedFieldFlag(fieldName);

                FieldValue val;
                // oldValue is the current value, or null when the field holds no value.
                object oldValue = Values.TryGetValue(fieldName, out val) ? val.Current : null;

                // Not editable, so the current value is returned without evaluating anything.
                if (State >= OpState.Read /* not editable */)
                {
                    return oldValue;
                }

                IFieldMetaData fieldMeta;
                if (!Table.Fields.TryGetValue(fieldName, out fieldMeta))
                {
                    return oldValue;
                }

                ICalculatedRule calculatedRule;
                // Fields without a calculated rule, or with a Read-type rule, keep and return
                // their current value.
                if (!Table.CalculatedRules.TryGetValue(fieldName, out calculatedRule) || calculatedRule.Calculated == CalculatedType.Read)
                {
                    return oldValue;
                }

                var value = _transaction.EvalExpression(Id, calculatedRule.CalculatedExpression, tblRef: Table.TableRef, evalName: calculatedRule.Name, expressionEvals: expressionEvals);

                // When the field is already in the chain and the result equals the old value, the
                // cycle stops without a write. A different result is written again.
                if (ruleEvalChain != null)
                {
                    if (ruleEvalChain.ContainsCalculatedField(fieldName) || (fieldMeta.IsLinkIdField() && ruleEvalChain.ContainsCalculatedField(fieldMeta.ComplexFieldName())))
                    {
                        if (object.Equals(value, oldValue))
                        {
                            _transaction.TraceProcessingMessage("Calculation rule has already been applied for {0}.{1} and the new value equals to previous value &rarr; stopping cyclic dependency processing", TraceId, fieldName);
                            return oldValue;
                        }
                    }
                }

                if (ruleEvalChain == null)
                {
                    ruleEvalChain = new RuleEvalChain();
                }
                // Unlike RecalculateFields, which records the trigger field, this records the
                // calculated field itself.
                ruleEvalChain.AddField(new CalculatedField { FieldName = fieldName, RuleName = calculatedRule.Name });

                _transaction.TraceCalculatedField(calculatedRule.Name, this, fieldName, value);

                // The write can cascade to dependent fields using the given flags and the extended
                // chain.
                TrySetFieldValueInternal(fieldName, value, null, doDependentFields, ruleEvalChain);
                return value;
            }

            /// <summary>
            /// Applies auto-fill rules right after triggerFieldName changes. When autoFillRules is
            /// null they are looked up from AutoFillDependencies. Nothing runs unless DoAutoFill is
            /// set, the state is editable, and the trigger field has active auto-fill rules.
            /// </summary>
            private void ExecuteGreedyAutoFillRules(DependentFields doDependentFields, string triggerFieldName, IFieldMetaData fieldMeta, HashSet<AutoFillField> autoFillRules,
                IFieldResolver otherResolver, RuleEvalChain ruleEvalChain)
            {
                if (((doDependentFields & DependentFields.DoAutoFill) != DependentFields.DoAutoFill) || State >= OpState.Read)
                {
                    return;
                }

                if (autoFillRules == null && !AutoFillDependencies.TryGetValue(triggerFieldName, out autoFillRules))
                {
                    return;
                }

                if (!ActiveAutoFillRules.ContainsKey(triggerFieldName))
                {
                    return;
                }

                ruleEvalChain = ruleEvalChain ?? new RuleEvalChain();

                // Skips rules already in the chain, and field-reference-triggered rules that have
                // not been triggered yet.
                foreach (var autoFillRule in autoFillRules.Where(a => !ruleEvalChain.ContainsField(a) && (!a.IsFieldReferecenceTrigger || _triggeredAutoFillFields.Contains(a))))
                {
                    if (autoFillRule.Rule.OnlyEmpty)
                    {
                        // Skipped when the current value is non-null and either the field is not a
                        // string or the text is not whitespace. Example: "  " in a string field
                        // counts as empty and the rule runs, while 0 in a numeric field counts as
                        // filled.
                        var currentValue = _transaction.GetCurrentValue(Id, autoFillRule.FieldName);
                        // Only empty - Not applied when current value is not empty : white space strings count as empty
                        bool isStringField = Table.Fields[autoFillRule.FieldName].DataType.IsStringType();
                        if (currentValue != null && (!isStringField || !string.IsNullOrWhiteSpace(currentValue.ToString())))
                        {
                            continue;
                        }
                    }

                    // Recorded in the chain before evaluation, so writes started by this rule see
                    // it. A link id field also records its complex field.
                    ruleEvalChain.AddField(autoFillRule);
                    if (fieldMeta.IsLinkIdField())
                    {
                        ruleEvalChain.AddField(new AutoFillField { TriggerFieldName = triggerFieldName, FieldName = fieldMeta.ComplexFieldName(), Rule = autoFillRule.Rule });
                    }

                    // Non-cascading rules remove DoAutoFill, so their write does not start further
                    // auto-fill rules.
                    var localDependentFields = autoFillRule.Rule.Cascade ? doDependentFields :
                        ((doDependentFields & DependentFields.DoAutoFill) == DependentFields.DoAutoFill) ? doDependentFields & ~DependentFields.DoAutoFill : doDependentFields;

                    var fieldResolver = GetAutoFillOtherFieldResolver(autoFillRule, otherResolver);

                    object value = _transaction.EvalExpression(Id, autoFillRule.Rule.AutoFillExpression, otherResolver: fieldResolver, evalName: autoFillRule.Rule.Name);
                    // Once in _triggeredAutoFillFields, a field-reference-triggered rule passes
                    // the filters here and in SetDependentAutoFillFieldsDirty.
                    _triggeredAutoFillFields.Add(autoFillRule);
                    _transaction.Trace(autoFillRule.Rule.Name, this, triggerFieldName, autoFillRule.FieldName, value);

                    TrySetFieldValueInternal(autoFillRule.FieldName, value, null, localDependentFields, ruleEvalChain);
                }
            }

            /// <summary>
            /// Applies the given auto-fill fields in the order the caller supplies. Each one's
            /// dirty flag is cleared before anything else is checked.
            /// </summary>
            private void ExecuteAutoFillRules(IEnumerable<AutoFillField> autoFillFields, DependentFields doDependentFields, RuleEvalChain ruleEvalChain = null)
            {
                ruleEvalChain = ruleEvalChain ?? new RuleEvalChain();

                foreach (var autoFillField in autoFillFields)
                {
                    ClearDirtyAutoFillFieldFlag(autoFillField);
                    // Not editable, so the dirty flag is cleared but the value is left as it is.
                    if (State >= OpState.Read)
                    {
                        continue;
                    }

                    object value;
                    TryGetValue(autoFillField.FieldName, out value);

                    if (autoFillField.Rule.OnlyEmpty)
                    {
                        // WasEmpty is kept on the field. Fields that have this one as their
                        // ConditionallyDirtyPredecessor read it when they are executed.
                        autoFillField.WasEmpty = ValueIsEmpty(value);

                        // Dont overwrite field value if not empty
                        if (!autoFillField.WasEmpty)
                        {
                            _transaction.TraceAutoFillField(autoFillField.Rule.Name, this, autoFillField, value);
                            continue;
                        }
                    }

                    // Dont overwrite field if any of the conditionally dirty predecessors changed the value from empty - This makes the value of the autofill field independent from the order of execution
                    if (autoFillField.IsConditionallyDirty && !autoFillField.ConditionallyDirtyPredecessor.WasEmpty)
                    {
                        // The predecessor found its field filled, so this field keeps its value
                        // whatever the execution order.
                        _transaction.TraceAutoFillField(autoFillField.Rule.Name, this, autoFillField, value);
                        continue;
                    }

                    // Non-cascading rules remove DoAutoFill before the write, so their result does
                    // not start further auto-fill rules.
                    var localDependentFields = autoFillField.Rule.Cascade ? doDependentFields :
                        ((doDependentFields & DependentFields.DoAutoFill) == DependentFields.DoAutoFill) ? doDependentFields & ~DependentFields.DoAutoFill : doDependentFields;

                    var fieldResolver = GetAutoFillOtherFieldResolver(autoFillField, autoFillField.OtherFieldResolver);

                    var newValue = _transaction.EvalExpression(Id, autoFillField.Rule.AutoFillExpression, otherResolver: fieldResolver, evalName: autoFillField.Rule.Name);
                    // When the rule is already in the chain and the new value equals the current
                    // one, the rule is skipped to end the cycle. A changed value is still written.
                    if (ruleEvalChain.ContainsField(autoFillField) && newValue.IsEqualValue(value))
                    {
                        _transaction.TraceProcessingMessage("Editing rule has already been applied for {0}.{1} and the new value equals to previous value &rarr; stopping cyclic dependency processing", TraceId, autoFillField.FieldName);
                        continue;
                    }

                    var fieldMeta = Table.Fields[autoFillField.FieldName];

                    // Registers the applied rule
                    ruleEvalChain.AddField(autoFillField);
                    if (fieldMeta.IsLinkIdField())
                    {
                        ruleEvalChain.AddField(new AutoFillField { TriggerFieldName = autoFillField.TriggerFieldName, FieldName = fieldMeta.ComplexFieldName(), Rule = autoFillField.Rule });
                    }

                    // Marks the rule as triggered, so field-reference-triggered filters accept it
                    // from now on.
                    _triggeredAutoFillFields.Add(autoFillField);
                    _transaction.Trace(autoFillField.Rule.Name, this, autoFillField.TriggerFieldName, autoFillField.FieldName, newValue);
                    TrySetFieldValueInternal(autoFillField.FieldName, newValue, null, localDependentFields, ruleEvalChain);
                }
            }
            #endregion Writing
        }
    }
}
