/*
 * Sets field values on records inside the action's transaction. The target is the action's own
 * record or, when a relationship path is set, each child record reached through that path.
 * ParseExpressions parses every field value's text against the table being updated. SetFieldValues
 * evaluates the expressions per record, parses any text still unparsed at that point, and writes
 * each result through SetFieldValue. A prompt raised for one field goes to HandlePromptException,
 * and only that field is skipped.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class UpdateObjectActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            var meta = (UpdateObjectActionMetaData)ActionDef;
            var targets = new List<ActionObjectRef>();
            if (string.IsNullOrEmpty(meta.RelationshipPath))
            {
                targets.Add(new ActionObjectRef { RecId = recId, TableRef = ActionDef.TableRef });
            }
            else
            {
                // The action updates the records at the end of the relationship path instead of the record itself.
                string topRef = null, parentRef = null;
                foreach (var child in GetChildRecords(transaction, recId, meta.RelationshipPath, ref topRef, ref parentRef))
                {
                    // Only children with a PrecedingObjectRef are updated. Each one is registered
                    // with AddObjectOp first, because SetFieldValues reads transaction.Ops[recId]
                    // and needs that entry to exist.
                    if (child.PrecedingObjectRef != null)
                    {
                        transaction.AddObjectOp(child.TableRef, child.RecId);
                        targets.Add(child);
                    }
                }
            }

            foreach (var target in targets)
            {
                SetFieldValues(transaction, target.RecId, meta.FieldValues, response, relatedObject, compositeActionRecId);
            }
        }

        public override void ParseExpressions(string tableRef, string otherTableRef, bool doDetailedValidation, ISessionContext sessionContext)
        {
            // The field values are expressions over the updated records: the record itself, or the child records of the path.
            // (template items run through this class too: their values are a new record's and are parsed when they run)
            var meta = ActionDef as UpdateObjectActionMetaData;
            // Without a path, expressions are parsed against the action's table; with a path,
            // against ChildTableRef. Metadata of another type ends at the early return, because
            // meta?.FieldValues is then null.
            var targetTableRef = meta == null || string.IsNullOrEmpty(meta.RelationshipPath) ? tableRef : meta.ChildTableRef;
            if (meta?.FieldValues == null || string.IsNullOrEmpty(targetTableRef))
            {
                return;
            }

            foreach (FieldValue fieldValue in meta.FieldValues)
            {
                fieldValue.Expression = ParseExpressionText(fieldValue.ExpressionText, fieldValue.FieldType ?? "string", targetTableRef,
                    otherTableRef, doDetailedValidation, sessionContext);
            }
        }

        internal void SetFieldValues(ObjectTransaction transaction, string recId, List<FieldValue> fieldValues, SaveAndActionResponse response, RelatedObjectContext relatedObject, string compositeActionRecId)
        {
            if (fieldValues == null)
            {
                return;
            }

            // The record must already be in Ops: either the caller's record or a child added by
            // AddObjectOp. Its table ref is the parsing and evaluation context below.
            var op = transaction.Ops[recId];
            foreach (FieldValue fieldValue in fieldValues)
            {
                // Only the fields that the action sets (Overwrite) change.
                if (!fieldValue.Overwrite || string.IsNullOrEmpty(fieldValue.FieldName))
                {
                    continue;
                }

                FieldValue actual = fieldValue;
                if (actual.Expression == null && !string.IsNullOrEmpty(actual.ExpressionText))
                {
                    // The expression parsed at run time is set on the object returned by Clone,
                    // not on fieldValue itself.
                    actual = (FieldValue)fieldValue.Clone();
                    actual.Expression = ParseExpressionText(actual.ExpressionText, actual.FieldType ?? "string", op.Table.TableRef,
                        relatedObject?.TableRef, false, transaction.SessionContext);
                }
                if (relatedObject != null)
                {
                    // With a related object, its field references are preprocessed and evaluation
                    // resolves fields through relatedObject.Data. Otherwise
                    // NullFieldResolver.Instance is used.
                    actual = PreProcessRelatedFieldReferences(transaction, op, actual, relatedObject);
                }

                object value = null;
                try
                {
                    value = actual.Expression == null ? null : transaction.EvalExpression(recId, actual.Expression,
                        relatedObject?.Data ?? NullFieldResolver.Instance, ActionDef.Id, op.Table.TableRef,
                        compositeActionRecId: compositeActionRecId);
                }
                catch (PromptException ex)
                {
                    HandlePromptException(transaction, recId, response, ex);
                    continue;
                }

                // The value is written under the original FieldName. It is null when the field
                // value has neither an expression nor expression text.
                SetFieldValue(transaction, recId, fieldValue.FieldName, value, response.errors);
            }
        }
    }
}
