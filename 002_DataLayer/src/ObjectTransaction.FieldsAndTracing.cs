/*
 * Sets field values on the ObjectOp entries held in Ops, keyed by record id, and assigns
 * constraint fields along parent and link relations. It also builds validation-table lookups over
 * the objects in this transaction, loads referred values, relationships and original values, and
 * writes HTML-formatted lines to RuleTracer. The public setters find the op by id and report
 * failures by adding op.Errors to the SaveResponseErrors they are given. A missing default-culture
 * translation or a missing related object throws instead. SetUpdateFields and AssignSystemFields
 * (when something changed) end with ProcessChanges; the other setters leave that to the caller.
 * Each trace helper returns early unless tenant rule tracing is enabled, so no message is
 * formatted when tracing is off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using ConfigDef.PathExpression;
using DataLayer.Extensions;
using DataLayer.MetaExtensions;
using DataLayer.ObjectPropertyReferences;
using DataLayer.Transaction;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using Mindbox.Data.Linq;

namespace DataLayer
{
	public partial class ObjectTransaction : IObjectTransaction, IDisposable
	{
        /// <summary>
        /// Returns the category name for a link field's related record, or null when no target
        /// table can be found. The table comes from the related op if that record is in this
        /// transaction, otherwise from the link's LinkTableRef in metadata.
        /// </summary>
        public string GetLinkFieldCategoryById(IFieldMetaData linkFieldMeta, string relatedId)
        {
            ObjectOp relatedOp = FindOpById(relatedId);
            // The in-transaction op takes precedence over metadata; with no op and no Link
            // definition, targetTable stays null.
            var targetTable = relatedOp != null ? relatedOp.Table : linkFieldMeta.Link != null ? Meta.Readonly.Get<ITableMetaData>(linkFieldMeta.Link.LinkTableRef, SessionContext) : null;
            if (targetTable == null) return null;

            var targetTableDesignerName = targetTable.DesignerName;

            // Composite links to a composite-type table report the record's own composite type.
            // They fall back to the table's designer name when GetCompositeTypeByRecId yields
            // null.
            if (linkFieldMeta.Link != null && linkFieldMeta.Link.TargetType == LinkFieldTargetType.Composite && targetTable.ObjectType == ObjectType.CompositeType)
            {
                var typedEnumId = targetTable.GetCompositeTypeByRecId(relatedId, SessionContext);
                string typedInterfaceName = typedEnumId??targetTableDesignerName;
                return typedInterfaceName;
            }

            return targetTableDesignerName;
        }

        /// <summary>
        /// Returns true if any constraint field was assigned. It walks every op: first a created
        /// child is filled from its parent, then each of the op's link targets is filled with the
        /// op as parent.
        /// </summary>
        public bool AssignSystemFields(bool isForSave, SaveResponseErrors errors)
        {
            bool anyChanges = false;

            // This list is built only for the trace message. It names ops whose constraint fields
            // are not yet assigned and that either have a Link op or are creates with a parent.
            var constraintFieldAssignmentCandidates = Ops.Values.Where(o => !o.IsConstraintFieldsAssigned && (o.LinkOps.Any(l => l.OpKind == LinkOp.Kind.Link) || o.OpKind == ObjectOp.Kind.Create && o.ParentId != null)).Select(o => o.TraceId).ToList();
            if (constraintFieldAssignmentCandidates.Any())
            {
                TraceProcessingMessage("--Assign constraint fields for: {0}", string.Join(", ", constraintFieldAssignmentCandidates));
            }

            // A copy of Ops.Values is enumerated, so changes to Ops made by the calls inside the
            // loop do not disturb the iteration.
            foreach (var op in new List<ObjectOp>(Ops.Values))
            {
                // The first op that fails to initialize ends the whole pass. Its errors are
                // recorded and ProcessChanges is skipped, even if earlier ops already changed.
                if (!op.TryInitialize())
                {
                    errors.AddErrors(op.Errors);
                    return anyChanges;
                }

                // A created object with a parent receives its constraint fields from that parent
                // as a Link.
                if (op.OpKind == ObjectOp.Kind.Create && op.ParentId != null)
                {
                    var parentOp = Ops[op.ParentId];
                    if (AssignConstraintFields(isForSave, LinkOp.Kind.Link, op, parentOp, errors))
                    {
                        anyChanges = true;
                        // When the relationship defines update fields, an explicit link op from
                        // child to parent is added as well, carrying the relationship tag.
                        if (op.Relationship?.UpdateFields != null && op.Relationship.UpdateFields.Any())
                        {
                            AddLinkOp(false, LinkOp.Kind.Link, op.Table.TableRef, op.Id, parentOp.Table.TableRef, parentOp.Id, op.Relationship.Tag);
                        }
                    }
                }

                // LinkOps is copied before the loop so that links added while assigning fields do
                // not break enumeration.
                var linkOps = new List<LinkOp>(op.LinkOps);
                foreach (var linkOp in linkOps)
                {
                    var childOp = Ops[linkOp.TargetId];
                    // The |= keeps anyChanges true once any link has changed something.
                    anyChanges |= AssignConstraintFields(isForSave, linkOp, childOp, op, errors);
                }
            }

            if (anyChanges)
            {
                // Dependent processing runs only after at least one assignment. A pass with no
                // changes leaves the transaction untouched.
                ProcessChanges(errors);
            }

            return anyChanges;
        }

        /// <summary>
        /// Initializes a single op's field values. A failure only adds errors; nothing throws and
        /// ProcessChanges is not run.
        /// </summary>
        public void InitializeObjectFieldValues(string recId, SaveResponseErrors errors)
        {
            var op = Ops[recId];
            if (!op.TryInitialize())
            {
                errors.AddErrors(op.Errors);
            }
        }

        /// <summary>
        /// Writes one localized field. The neutral value is taken from the empty culture, or
        /// failing that from the session's default language pack, and goes through
        /// TrySetExternalFieldValue.
        /// </summary>
        public void SetUpdateLocalizedField(bool doDependentFields, string objectId, FieldTranslation fieldTranslation, SaveResponseErrors errors)
        {
            var op = Ops[objectId];
            // At least one of the two neutral cultures must be present, otherwise the else branch
            // throws.
            if(fieldTranslation.ContainsKey(String.Empty) || fieldTranslation.ContainsKey(SessionContext.DefaultLanguagePack())) {
                // For example, translations {"": "A", "de": "B"} set the field to "A" through the
                // rule pipeline. "B" is then written for "de" below.
                var neutralTranslation = fieldTranslation.GetTranslationByCulture(String.Empty) ?? fieldTranslation.GetTranslationByCulture(SessionContext.DefaultLanguagePack());
                // A failure here is recorded, but the method still goes on to write the other
                // translations.
                if (!op.TrySetExternalFieldValue(fieldTranslation.FieldName, neutralTranslation.Value, null, doDependentFields ? DependentFields.DoAll : DependentFields.DoNone))
                {
                    errors.AddErrors(op.Errors);
                }

                // Only localizable fields keep the non-neutral translations; for other fields they
                // are ignored.
                if (op.Table.Fields.TryGetValue(fieldTranslation.FieldName, out IFieldMetaData field) && field.IsLocalizable)
                {
                    // This is a localizable field. Save only the translated values. The neutral field has already been saved.
                    foreach (var nonNeutralTranslation in fieldTranslation.Translations.Where(t => t.Culture != neutralTranslation.Culture))
                    {
                        // Other cultures are written straight to the op's statement, bypassing
                        // TrySetExternalFieldValue and its dependent-field handling.
                        op.Statement.SetValue(fieldTranslation.FieldName, nonNeutralTranslation.Value, nonNeutralTranslation.Culture, false);
                    }
                }
            } else {
                throw new ObjectTransactionException(S._E($"Value for default culture was not provided for localized field {fieldTranslation.FieldName} in {op}."));
            }
        }

        /// <summary>
        /// Public entry point. It applies the values and then runs ProcessChanges, which happens
        /// even if the internal step stopped on an error.
        /// </summary>
        public void SetUpdateFields(string objectId, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors, IDictionary<string, object> neutralValues = null, IList<string> textFields = null, HashSet<string> fieldSet = null, bool doDependentFields = true)
        {
            SetUpdateFieldsInternal(objectId, values, errors, neutralValues, textFields, fieldSet, doDependentFields);
            ProcessChanges(errors);
        }

        /// <summary>
        /// Sets several external values without running ProcessChanges, so callers can batch
        /// changes. When fieldSet is given, only keys in it are applied.
        /// </summary>
        internal void SetUpdateFieldsInternal(string objectId, IEnumerable<KeyValuePair<string, object>> values, SaveResponseErrors errors, IDictionary<string, object> neutralValues = null, IList<string> textFields = null, HashSet<string> fieldSet = null, bool doDependentFields = true)
        {
            var op = Ops[objectId];
            var dependentFields = doDependentFields ? DependentFields.DoAll : DependentFields.DoNone;
            foreach (var pair in values.Where(p => fieldSet == null || fieldSet.Contains(p.Key)))
            {
                object neutralValue = null;
                // A missing neutral value leaves neutralValue as null.
                neutralValues?.TryGetValue(pair.Key, out neutralValue);
                // The first field that fails stops the loop, so later values in the sequence are
                // not applied.
                if (!op.TrySetExternalFieldValue(pair.Key, pair.Value, neutralValue, dependentFields, textFields, fieldSet))
                {
                    errors.AddErrors(op.Errors);
                    return;
                }
            }
        }

        /// <summary>
        /// Sets one external value. doDependentFields chooses between running all dependent-field
        /// updates and none.
        /// </summary>
        public void SetUpdateField(bool doDependentFields, string objectId, string fieldName, object value, SaveResponseErrors errors, IList<string> textFields = null, HashSet<string> fieldSet = null)
        {
            var op = Ops[objectId];
            var dependentFields = doDependentFields ? DependentFields.DoAll : DependentFields.DoNone;
            if (!op.TrySetExternalFieldValue(fieldName, value, null, dependentFields, textFields, fieldSet))
            {
                errors.AddErrors(op.Errors);
            }
        }

        /// <summary>
        /// Sets a value with TrySetFieldValue rather than the external-value path. Dependent fields
        /// are always run, and the set is traced as an ordered value.
        /// </summary>
        public void SetUpdateFieldOrdered(string objectId, string fieldName, object value, SaveResponseErrors errors)
        {
            var op = Ops[objectId];
            TraceSetOrderedValue(op, fieldName, value);
            if (!op.TrySetFieldValue(fieldName, value, valueCulture: null, DependentFields.DoAll))
            {
                errors.AddErrors(op.Errors);
            }
        }

        /// <summary>
        /// Applies each field translation in turn. Because SetUpdateLocalizedField throws on a
        /// missing default culture, fields after that one are not set.
        /// </summary>
        private void SetUpdateLocalizedFields(bool doDependentFields, string objectId, TranslationTable values, SaveResponseErrors errors)
        {
            foreach (var fieldTranslation in values.FieldTranslations)
            {
                SetUpdateLocalizedField(doDependentFields, objectId, fieldTranslation, errors);
            }
        }

        /// <summary>
        /// The arguments are formatted only when tracing is on, which avoids string work in the
        /// common case.
        /// </summary>
        private void TraceProcessingMessage(string format, params object[] args)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem("{0}{1}<br>", RuleTracer.Indentation, string.Format(format, args));
            }
        }

        /// <summary>
        /// Traces a link or unlink between two ops, naming the relationship.
        /// </summary>
        internal void TraceLinkOp(LinkOp.Kind linkKind, ObjectOp parentOp, ObjectOp childOp, string relationshipName)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}{1} {2} and {3} via {4}<br>", RuleTracer.Indentation, linkKind, parentOp.TraceId, childOp.TraceId, relationshipName));
            }
        }

        /// <summary>
        /// Traces a rule that copied a changed field into a target field, shown with an HTML arrow
        /// between them.
        /// </summary>
        private void Trace(string ruleName, ObjectOp op, string changedField, string targetField, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}{1}: {2}.{3} &rarr; {4} = '{5}'<br>", RuleTracer.Indentation, ruleName, op.TraceId, changedField, targetField, value));
            }
        }

        /// <summary>
        /// Traces an auto-fill result in one of three forms. It notes when an only-empty rule was
        /// skipped because the field had a value, and when a conditionally dirty field was skipped
        /// because its predecessor had a value. Otherwise it logs trigger → field = value.
        /// </summary>
        private void TraceAutoFillField(string ruleName, ObjectOp op, ObjectOp.AutoFillField autoFillField, object value)
        {
            if (!RuleTracer.IsTenantRuleTraceEnabled())
                return;

            if (autoFillField.Rule.OnlyEmpty && !autoFillField.WasEmpty)
            {
                RuleTracer.AddItem(string.Format("{0}{1}: conditional auto-fill field {2}.{3} value was not empty, rule was not executed: {3} = {4}<br>", RuleTracer.Indentation, ruleName, op.TraceId, autoFillField.FieldName, value));
            }
            else if (autoFillField.IsConditionallyDirty && !autoFillField.ConditionallyDirtyPredecessor.WasEmpty)
            {
                // The skipped case here names the predecessor field, since that field's non-empty
                // value is what blocked the rule.
                RuleTracer.AddItem(string.Format("{0}{1}: conditional auto-fill field {2}.{3} value was not empty, rule was not executed: {4} = {5}<br>", RuleTracer.Indentation, ruleName, op.TraceId, autoFillField.ConditionallyDirtyPredecessor.FieldName, autoFillField.FieldName, value));
            }
            else
            {
                RuleTracer.AddItem(string.Format("{0}{1}: {2}.{3} &rarr; {4} = '{5}'<br>", RuleTracer.Indentation, ruleName, op.TraceId, autoFillField.TriggerFieldName, autoFillField.FieldName, value));
            }
        }

        /// <summary>
        /// Traces a calculated field's result.
        /// </summary>
        private void TraceCalculatedField(string ruleName, ObjectOp op, string calculatedField, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}{1}: {2}.{3} = '{4}'<br>", RuleTracer.Indentation, ruleName, op.TraceId, calculatedField, value));
            }
        }

        /// <summary>
        /// Overload without a target field, for a rule that set the changed field itself.
        /// </summary>
        private void Trace(string ruleName, ObjectOp op, string changedField, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}{1}: {2}.{3} = '{4}'<br>", RuleTracer.Indentation, ruleName, op.TraceId, changedField, value));
            }
        }

        /// <summary>
        /// A null rule name becomes "Required Rule for &lt;tableRef&gt;.&lt;field&gt;". The suffix
        /// " but value is empty" appears only when the field is required and empty.
        /// </summary>
        private void TraceRequiredRule(string ruleName, ObjectOp op, string fieldName, bool isRequired, bool isEmpty = false)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                ruleName = ruleName ?? string.Format("Required Rule for {0}.{1}", op.Table.TableRef, fieldName);
                RuleTracer.AddItem(string.Format("{0}{1}: {2}.{3} {4} required{5}<br>", RuleTracer.Indentation, ruleName, op.TraceId, fieldName, isRequired ? "is" : "is not", isRequired && isEmpty ? " but value is empty" : null));
            }
        }

        /// <summary>
        /// Works like TraceRequiredRule for read-only rules. The suffix appears only when the field
        /// is read-only and was modified.
        /// </summary>
        private void TraceReadOnlyRule(string ruleName, ObjectOp op, string fieldName, bool isReadOnly, bool isModified = false)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                ruleName = ruleName ?? string.Format("ReadOnly Rule for {0}.{1}", op.Table.TableRef, fieldName);
                RuleTracer.AddItem(string.Format("{0}{1}: {2}.{3} {4} readonly{5}<br>", RuleTracer.Indentation, ruleName, op.TraceId, fieldName, isReadOnly ? "is" : "is not", isReadOnly && isModified ? " but value is modified" : null));
            }
        }

        /// <summary>
        /// The validation message is appended only for an invalid result with a non-empty message.
        /// </summary>
        private void TraceValidationRule(string ruleName, ObjectOp op, bool isValid, string validationMessage = null)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}{1}: {2} {3} valid{4}<br>", RuleTracer.Indentation, ruleName, op.TraceId, isValid ? "is" : "is not", !isValid && !string.IsNullOrEmpty(validationMessage) ? ": " + validationMessage : null));
            }
        }

        /// <summary>
        /// The next five helpers log plain value assignments, each with its own prefix so the
        /// source of the value shows in the trace.
        /// </summary>
        private void TraceSetValue(ObjectOp op, string fieldName, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Set {1}.{2} = '{3}'<br>", RuleTracer.Indentation, op.TraceId, fieldName, value));
            }
        }

        private void TraceSetValidatedFieldValueFailed(ObjectOp op, string fieldName, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Invalid validated field value {1}.{2} = '{3}'<br>", RuleTracer.Indentation, op.TraceId, fieldName, value));
            }
        }

        private void TraceInitializeWithExternalValue(ObjectOp op, string changedField, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Initialize with external value {1}.{2} = '{3}'<br>", RuleTracer.Indentation, op.TraceId, changedField, value));
            }
        }

        private void TraceSetExternalValue(ObjectOp op, string fieldName, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Set external value {1}.{2} = '{3}'<br>", RuleTracer.Indentation, op.TraceId, fieldName, value));
            }
        }

        private void TraceSetOrderedValue(ObjectOp op, string fieldName, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Set ordered value {1}.{2} = '{3}'<br>", RuleTracer.Indentation, op.TraceId, fieldName, value));
            }
        }

        private void TraceRelationshipPushValue(ObjectOp op, string changedField, string relationshipName, object value)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Set relationship '{1}' push-value {2}.{3} = '{4}'<br>", RuleTracer.Indentation, relationshipName, op.TraceId, changedField, value));
            }
        }

        /// <summary>
        /// Nothing is traced when fieldName is null, even with tracing enabled.
        /// </summary>
        public void TracePromptData(ObjectOp op, string fieldName)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled() && fieldName != null)
            {
                RuleTracer.AddItem(string.Format("{0}PromptData for {1}.{2}<br>", RuleTracer.Indentation, op.TraceId, fieldName));
            }
        }

        /// <summary>
        /// Traces that a change in one field marked a calculated target field dirty.
        /// </summary>
        private void TraceSetCalculatedFieldDirty(ObjectOp op, string changedField, string targetField)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Set calculated fields dirty {1}.{2} &rarr; {3}<br>", RuleTracer.Indentation, op.TraceId, changedField, targetField));
            }
        }

        /// <summary>
        /// Traces how an auto-fill field was marked dirty. An only-empty rule and a conditionally
        /// dirty field each get a conditional message; any other field gets a plain one.
        /// </summary>
        private void TraceSetAutoFillFieldDirty(ObjectOp op, ObjectOp.AutoFillField autoFillField)
        {
            if (!RuleTracer.IsTenantRuleTraceEnabled())
                return;

            if (autoFillField.Rule.OnlyEmpty)
            {
                RuleTracer.AddItem(string.Format("{0}Set dependent auto-fill field conditionally dirty when {1}.{2} is empty, then {3} &rarr; {2}<br>", RuleTracer.Indentation, op.TraceId, autoFillField.FieldName, autoFillField.TriggerFieldName));
            }
            else if (autoFillField.IsConditionallyDirty)
            {
                RuleTracer.AddItem(string.Format("{0}Set dependent auto-fill field conditionally dirty when {1}.{2} is empty, then {3} &rarr; {4}<br>", RuleTracer.Indentation, op.TraceId, autoFillField.ConditionallyDirtyPredecessor.FieldName, autoFillField.TriggerFieldName, autoFillField.FieldName));
            }
            else
            {
                RuleTracer.AddItem(string.Format("{0}Set dependent auto-fill field dirty {1}.{2} &rarr; {3}<br>", RuleTracer.Indentation, op.TraceId, autoFillField.TriggerFieldName, autoFillField.FieldName));
            }
        }

        private void TraceSetPushRelationshipDirty(ObjectOp op, string changedField, LinkOp linkOp)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                // The link's target op is looked up in Ops to show its trace id, so the target is
                // expected to be in this transaction.
                RuleTracer.AddItem(string.Format("{0}Set push-relationship dirty {1}.{2} &rarr; {3} via {4}<br>", RuleTracer.Indentation, op.TraceId, changedField, Ops[linkOp.TargetId].TraceId, linkOp.RelationshipName));
            }
        }

        /// <summary>
        /// Traces a triggered action. A trigger condition makes it a field event; otherwise a
        /// relationship name makes it a relationship event; otherwise it is an object event naming
        /// this op.
        /// </summary>
        private void Trace(TriggeredAction action)
        {
            if (!RuleTracer.IsTenantRuleTraceEnabled())
                return;

            string traceRule = null;

            var thisOp = Ops[action.ObjectId];
            if (action.TriggerCondition != null)
            {
                traceRule = string.Format("{0}Trigger '{1}' field event 'On {2}' when '{3}' &rarr; {4}: '{5}'<br>", RuleTracer.Indentation, action.Name, action.TriggerEvent, action.TriggerCondition, action.ActionDef.ActionType, action.ActionDef.Name);
            }
            else if (action.RelationshipName != null)
            {
                traceRule = string.Format("{0}Trigger '{1}' relationship event 'On {2}' {3} &rarr; {4}: '{5}'<br>", RuleTracer.Indentation, action.Name, action.TriggerEvent, action.RelationshipName, action.ActionDef.ActionType, action.ActionDef.Name);
            }
            else
            {
                traceRule = string.Format("{0}Trigger '{1}' object event 'On {2}' {3} &rarr; {4}: '{5}'<br>", RuleTracer.Indentation, action.Name, action.TriggerEvent, thisOp.TraceId, action.ActionDef.ActionType, action.ActionDef.Name);
            }

            RuleTracer.AddItem(traceRule);
        }

        /// <summary>
        /// Traces a system action. The op is found by ObjectOpKey, then recId, then an empty key;
        /// its trace id is shown only when its table matches the action's table, otherwise the
        /// table ref is shown.
        /// </summary>
        public void Trace(SaaS.ComponentConfigDefinition.SystemActionDef action, string recId)
        {
            if (!RuleTracer.IsTenantRuleTraceEnabled())
                return;

            Ops.TryGetValue(action.ObjectOpKey ?? recId ?? "", out ObjectOp op);

            string traceRule = string.Format("{0}Execute {1} {2}action '{3}' on '{4}'<br>", RuleTracer.Indentation, action.ActionDef.ActionType, action.IsComponentAction ? "component " : null, action.ActionDef.Name, op != null && op.Table.TableRef == action.ActionDef.TableRef ? op.TraceId : action.ActionDef.TableRef);

            RuleTracer.AddItem(traceRule);
        }

        /// <summary>
        /// Step0 calls are never traced. That check comes before the tracing check.
        /// </summary>
        private void Trace(QuickActionCall action)
        {
            if (action.ExecutionStep == QuickActionExecutionStep.Step0)
                return;
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                RuleTracer.AddItem(string.Format("{0}Add {1} action {2}: '{3}'<br>", RuleTracer.Indentation, action.ExecutionStep, action.Action.ActionDef.ActionType, action.Action.ActionDef.Name));
            }
        }

        /// <summary>
        /// Traces an automatic link. The relationship's designer name is used when it can be found,
        /// otherwise "tableRef.tag". The related op is shown by ToString when present, otherwise as
        /// "designerName (id)".
        /// </summary>
        private void TraceAutoLink(ObjectOp op, string relOpId, RelationshipRef relationshipRef)
        {
            if (RuleTracer.IsTenantRuleTraceEnabled())
            {
                ITableMetaData relTable = Meta.Readonly.Get<ITableMetaData>(relationshipRef.TableRef, SessionContext);
                var rel = op.Table.FindRelationship(SessionContext, relTable, relationshipRef.RelationshipTag);
                string relName = rel?.DesignerName ?? relationshipRef.TableRef + "." + relationshipRef.RelationshipTag;

                string relOpTraceId = Ops.TryGetValue(relOpId, out ObjectOp relOp) ? relOp.ToString() : string.Format("{0} ({1})", relTable.DesignerName, relOpId);
                RuleTracer.AddItem(string.Format("{0}Auto-link {1} to {2} via relationship {3}<br>", RuleTracer.Indentation, relOpTraceId, op,
                    relName));
            }
        }

        #region Query and Evaluate

        /// <summary>
        /// Finds records of the validation table among this transaction's ops whose OpKind passes
        /// kindCondition. Each is paired with its primary-key field ref and a resolver, filtered by
        /// the table's condition, then matched by id or by the stored field value.
        /// </summary>
        internal IQueryable<KeyValuePair<string, IFieldResolver>> BuildValidationTableQueryAgainstTransaction(ObjectOp op, FieldValidationTable fvt, bool byId, string id, object value, Func<ObjectOp.Kind, bool> kindCondition)
        {
            var storeFieldRef = fvt.StoreFieldRef.ToThisRecord();

            var validationTransactionTableLookup = Ops.Values.Where(o => kindCondition(o.OpKind) && o.Table.TableRef == fvt.ValidationTableRef).Select(o => new KeyValuePair<string, IFieldResolver>(o.Table.PrimaryKeyFieldRef, new ObjectTransactionFieldResolver(this, o.Id))).ToArray();

            // With no candidate ops, the empty array is returned as the empty result.
            if (!validationTransactionTableLookup.Any())
                return validationTransactionTableLookup.AsQueryable(); // empty queryable

            var currentOpFieldResolver = new ObjectTransactionFieldResolver(this, op.Id);

            var query = validationTransactionTableLookup.AsQueryable();
            if (fvt.Condition != null)
            {
                // The condition is evaluated with the current op's resolver and the candidate's
                // resolver, so it can compare the two records.
                query = query.Where(o => (bool)fvt.Condition.GetValueInternal(currentOpFieldResolver, o.Value, SessionContext));
            }
            if (byId)
            {
                var checkId = id;
                // By-id matching compares the candidate's primary-key value with id. object.Equals
                // needs equal types as well as equal values.
                query = query.Where(o => object.Equals(o.Value.GetValue(o.Key, null), checkId));
            }
            else
            {
                var checkValue = value;
                // Otherwise the candidate's store field is compared with value. A boxed int 5 and
                // a boxed long 5 do not match here.
                query = query.Where(o => object.Equals(o.Value.GetValue(storeFieldRef, null), checkValue));
            }

            // ToArray runs the filters immediately over the in-memory array, so the result no
            // longer depends on later changes to Ops.
            return query.ToArray().AsQueryable();
        }

        #endregion

        /// <summary>
        /// Loads values referred to by expressions into the op for this record, obtained through
        /// AddObjectOp. Null record ids are ignored.
        /// </summary>
        public void SetExpressionReferredValues(string tableRef, string objectId, Dictionary<string, object> values, IDictionary<string, object> neutralValues)
        {
            if (DataModel.IsNullRecordId(objectId))
                return;

            var op = AddObjectOp(tableRef, objectId);

            op.SetExpressionReferredValues(values, neutralValues);
        }
        /// <summary>
        /// Records related ids on an op that must already be in Ops. Entries whose related id is a
        /// null record id are skipped.
        /// </summary>
        public void SetReferredRelationships(string objectId, Dictionary<string, string> relationships)
        {
            if (DataModel.IsNullRecordId(objectId))
                return;

            var op = Ops[objectId];

            foreach (var pair in relationships.Where(p => !DataModel.IsNullRecordId(p.Value)))
            {
                op.AddRelatedId(pair.Key, pair.Value);

                // For keys that parse as a relationship key, the reverse link is also stored on
                // the related op. Its key is this op's table ref plus "." plus the same tag, and
                // its value is objectId.
                if (RelatedTableSpecifier.ParseRelationshipKey(pair.Key, out string relatedTableRef, out string relationshipTag))
                {
                    // The related object must already be in the transaction; otherwise the reverse
                    // link cannot be stored and this throws.
                    if (!Ops.ContainsKey(pair.Value))
                        throw new ObjectTransactionException(S._E($"Object {pair.Value} referred via relationship {pair.Key} from {op} is missing from client data model."));
                    Ops[pair.Value].AddRelatedId(op.Table.TableRef + "." + relationshipTag, objectId);
                }
            }
        }

        /// <summary>
        /// Loads a record's original values into its op, obtained through AddObjectOp. Null record
        /// ids are ignored.
        /// </summary>
        internal void SetOriginalValues(string tableRef, string objectId, Dictionary<string, object> values)
        {
            if (DataModel.IsNullRecordId(objectId))
                return;

            var op = AddObjectOp(tableRef, objectId);

            op.SetOriginalValues(values);
        }

        /// <summary>
        /// Makes sure the value behind a field reference is loaded. A related reference is first
        /// resolved to the op that owns the field.
        /// </summary>
        public void EnsureReferredValueForField(string objectId, string fieldReference, string refObjectId = null, bool logSeverityErrorForRels = true)
        {
            ObjectOp refObjectOp = null;
            if (FieldExtension.IsRelatedFieldReference(fieldReference))
            {
                // ResolveFieldReference rewrites fieldReference by ref to the field on the
                // resolved op. If it returns null, the code falls through to the last line, which
                // then does nothing.
                refObjectOp = ResolveFieldReference(Ops[objectId], ref fieldReference, refObjectId, false, logSeverityErrorForRels);
                if (refObjectOp != null)
                {
                    // A value the resolved op already holds needs no further loading.
                    if (refObjectOp.HasCurrentValue(fieldReference))
                        return; // the value is already referred from the object
                    refObjectOp.EnsureReferredValueForField(fieldReference);
                    return;
                }
            }
            else
            {
                // A plain reference is loaded on the object itself, and refObjectId is passed
                // along only in this case.
                refObjectOp = Ops[objectId];
            }

            refObjectOp?.EnsureReferredValueForField(fieldReference, refObjectId);

        }
    }
}
