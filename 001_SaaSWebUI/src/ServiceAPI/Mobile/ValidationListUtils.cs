/*
 * Builds client-side filter rules for validated fields in the mobile metadata. The entry overload
 * looks up a field's validation list, converts its metadata, and registers a MobileValidationList
 * with the collector once per list name, returning a reference that names the field and the list.
 * The list's condition is cloned and walked: each comparison between a local field and an
 * '(other)' field becomes a FilteredFieldCondition, and that comparison is replaced with a literal
 * true inside an AND, or the whole expression is dropped when it is the only condition. Any other
 * shape throws NotSupportedException, which clears the collected filters, makes the walk report
 * failure, and makes the caller throw.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.Mobile.Model.Metadata;
using DataLayer.Expressions;
using JsonReadWrite;

namespace SaaS.WebUI.ServiceAPI.Mobile
{
    public class ValidationListUtils
    {
        public static MobileValidatedField GetValidationListDefinitionData(string tableRef, string fieldRef, Dictionary<string, KeyValuePair<string, bool>> queryMap, bool allowSelectMultipleValues, ISessionContext sessionContext, MobileMetadataCollector metaCollector)
        {
            // The list definition is fetched through the field's validator reference only for its
            // name, which becomes the collector key.
            IValidatedFieldMetaData validatedField = DataLayer.Meta.Readonly.Get<ITableMetaData>(tableRef, sessionContext, null).ValidatedFields[fieldRef];
            // Converts the validated field metadata to a FieldValidationTable, whose Condition is
            // the expression walked below.
            FieldValidationTable fv = MetadataUtils.ValidatedFieldMetaData2FieldValidationTable(validatedField, sessionContext);
            var defId = ((IValidationListDefinitionBrief)DataLayer.Meta.Readonly.Get<IValidationListDefinition>(validatedField.ValidatorRef, sessionContext, null)).Name;
            if (String.IsNullOrEmpty(defId))
            {
                throw new InvalidOperationException("Empty validation list name.");
            }

            // Lists already gathered by this collector are reused, so a list shared by several
            // fields is converted and added only once.
            var valList = metaCollector.GetValidationList(defId);
            if ( valList == null )
            {
                List<FilteredFieldCondition> filteredFields = GetValidationListDefinitionData(fv, allowSelectMultipleValues, sessionContext);
                valList = new MobileValidationList()
                {
                    Name = defId,
                    FilterFields = filteredFields
                };
                metaCollector.AddValidationList(valList);
            }
                        
            // The field refers to the list by name only; the filter definitions live on the
            // collected list.
            return new MobileValidatedField()
            {
                Name = fieldRef,
                ValidationList = defId
            };

        }

        /// <summary>
        /// Public overload that works straight from a FieldValidationTable; an unsupported
        /// condition throws NotSupportedException rather than returning partial filters.
        /// </summary>
        public static List<FilteredFieldCondition> GetValidationListDefinitionData(FieldValidationTable fv, bool allowSelectMultipleValues, ISessionContext sessionContext)
        {
            List<FilteredFieldCondition> filterFields = new List<FilteredFieldCondition>();

            // A missing condition or field list yields an empty filter list rather than an error.
            if (fv.Condition != null && fv.Condition.FieldRefs != null)
            {                
                // Only local references are treated as variables; '(other)' references are
                // accepted later as the opposite operand.
                List<String> processFieldRefs = new List<String>();
                foreach ( var fieldRef in fv.Condition.FieldRefs )
                {
                    // Only select fields for optimization
                    if ( !fieldRef.StartsWith("(other)"))
                    {
                        processFieldRefs.Add(fieldRef);
                    }
                }

                // The reduced expression returned through constExpression is not used here; a
                // false result, meaning an unsupported shape, becomes an exception.
                if (!GetConditionPartWithoutFieldRefs(fv.Condition, processFieldRefs, filterFields, allowSelectMultipleValues, out ExpressionMetaData constExpression))
                {
                    throw new NotSupportedException("Validation list condition is not supported.");
                }
            }

            return filterFields;
        }

        /// <summary>
        /// Parses the validation condition, goes through each of the field nodes in the tree and check if they are client variable or not
        /// Uses the allowSelectMultipleValues to see how we should deal with client variables, like EQUALS vs IN, based on user input
        /// </summary>
        /// <returns>true if we were able to parse the condition.</returns>
        public static bool GetConditionPartWithoutFieldRefs(IExpressionMetaData sourceExpression, List<String> variableFields,
            List<FilteredFieldCondition> filteredFields, bool allowSelectMultipleValues, out ExpressionMetaData constExpression)
        {
            try
            {
                // Works on a JSON round-trip copy, so replacing nodes with a literal true never
                // alters the source metadata.
                var expression = CloneExpression(sourceExpression);
                // Get only one condition (for non-constant) on other field and assume that only one table is referenced.
                // E.g. "(other)category1=category1 AND (other)category2=category2" is not supported.
                ExpressionUtils.TraverseWithParents(
                    expression.Tree,
                    new List<IExpressionNode>(), // Do not use List<BinaryNode> to include BinaryOp.IN
                    (node, parentNodes) =>
                    {
                        // After the single-condition case sets expression to null, this check
                        // makes the remaining visits do nothing.
                        if (node != null && expression != null && node.Kind == ExpressionMetaData.NodeKind.Field)
                        {
                            int fieldIndex = ((ExpressionMetaData.FieldNode)node).FieldIndex;
                            string fieldName = expression.FieldRefs[fieldIndex];

                            // Example: for Subcategory=(other)Category alone, Subcategory is a
                            // variable field whose only parent is the equality node, so one filter
                            // (Subcategory, Category) is added and the whole expression becomes
                            // null.
                            if (variableFields.Contains(fieldName))
                            {
                                if (parentNodes.Count > 0)
                                {
                                    // The nearest ancestor must be the comparison itself; a field
                                    // wrapped in a unary or other non-binary node is rejected.
                                    IExpressionNode lastParentNode = parentNodes.Last();
                                    if ( lastParentNode.Kind != ExpressionMetaData.NodeKind.Binary )
                                    {
                                        throw new NotSupportedException("Enclosed operators for field node are not supported.");
                                    }
                                    ExpressionMetaData.BinaryNode valedNode = (ExpressionMetaData.BinaryNode)lastParentNode;

                                    // "variable_field=client_var", "client_var=variable_field", "variable_field IN client_var" or "client_var IN variable_field".
                                    ExpressionMetaData.ExpressionNode conditionPart = valedNode.Left == node ? valedNode.Right : valedNode.Left;
                                    // The opposite operand must itself be a field, so a comparison
                                    // of a local field with a literal or any other non-field node
                                    // is rejected.
                                    if (conditionPart.Kind != ExpressionMetaData.NodeKind.Field)
                                    {
                                        throw new NotSupportedException("Only field nodes are supported for operators with field variables.");
                                    }
                                    string variableFieldName = expression.FieldRefs[((ExpressionMetaData.FieldNode)conditionPart).FieldIndex];
                                    // remove "(other)" prefix
                                    string targetFieldRef;
                                    if (variableFieldName.StartsWith("(other)"))
                                    {
                                        // Strips the prefix, e.g. (other)Category gives the target
                                        // field Category.
                                        targetFieldRef = variableFieldName.Substring("(other)".Length);                                        
                                    }
                                    else
                                    {
                                        throw new NotSupportedException("(other) field expected as a target field");
                                    }
                                    // With multi-select enabled the operator is always
                                    // ContainsString; otherwise the binary operator's value is
                                    // cast directly to FilterOperator.
                                    filteredFields.Add(new FilteredFieldCondition(fieldName, targetFieldRef, allowSelectMultipleValues ? FilterOperator.ContainsString : (FilterOperator)valedNode.Op));

                                    ExpressionMetaData.BinaryNode upToBeRemovedNode = null;
                                    // If there are two or more parentNodes.
                                    if (parentNodes.Count >= 2)
                                    {
                                        // parentNodes[Count-2] is the node above the comparison;
                                        // it must be a binary AND, otherwise the whole condition
                                        // is rejected, for example under OR or a unary node.
                                        IExpressionNode upTo3ParentNodes_1 = parentNodes[parentNodes.Count - 2];
                                        if (upTo3ParentNodes_1.Kind == ExpressionMetaData.NodeKind.Binary)
                                        {
                                            if (((ExpressionMetaData.BinaryNode)upTo3ParentNodes_1).Op == ExpressionMetaData.BinaryOp.AND)
                                            {
                                                upToBeRemovedNode = (ExpressionMetaData.BinaryNode)upTo3ParentNodes_1;
                                            }
                                        }
                                        else
                                        {
                                            throw new NotSupportedException("Enclosed operators for field node are not supported.");
                                        }

                                        if (upToBeRemovedNode == null)
                                        {
                                            throw new NotSupportedException("Only AND conditions are supported for client-side filtering");
                                        }

                                        // Replace the client variable condition with a constant true
                                        ExpressionMetaData.LiteralNode trueNode = new ExpressionMetaData.LiteralNode() { Value = true };
                                        trueNode.Kind = ExpressionMetaData.NodeKind.Literal;

                                        // The literal true replaces whichever side of the AND held
                                        // the comparison, so the remaining conjunct keeps its
                                        // meaning.
                                        if (upToBeRemovedNode.Left == valedNode)
                                        {
                                            upToBeRemovedNode.Left = trueNode;
                                        }
                                        else
                                        {
                                            upToBeRemovedNode.Right = trueNode;
                                        }
                                    }
                                    else
                                    {
                                        // Single validation condition case, client variable only
                                        expression = null;
                                    }
                                }
                                else
                                {
                                    // A variable field with no parent is the whole tree, a bare
                                    // field, which cannot be turned into a filter.
                                    throw new NotSupportedException("Single field node condition is not supported.");
                                }
                            }
                        }
                        return true;
                    });
                // May be null when the only condition was a client variable comparison; the method
                // still reports success.
                constExpression = expression;
                return true;
            }
            catch (NotSupportedException)
            {
                // Throw away server+client conditions                
                filteredFields.Clear();
            }

            // Failure leaves the filter list empty even if earlier nodes had added entries, so a
            // false result never comes with a partial set.
            constExpression = null;
            return false;
        }

        private static void RemoveFieldRef(ExpressionMetaData expression, string fieldName)
        {
            int deletedIndex = expression.FieldRefs.IndexOf(fieldName);
            ExpressionUtils.Traverse(expression.Tree, node =>
            {
                if (node != null && node.Kind == ExpressionMetaData.NodeKind.Field)
                {
                    ExpressionMetaData.FieldNode fieldNode = (ExpressionMetaData.FieldNode)node;
                    if (fieldNode.FieldIndex > deletedIndex)
                    {
                        fieldNode.FieldIndex--;
                    }
                }
            });
            expression.FieldRefs.RemoveAt(deletedIndex);
        }

        private static ExpressionMetaData CloneExpression(ExpressionMetaData sourceExpression)
        {
            return JsonReadWrite.JsonObject.JsonToObject<ExpressionMetaData>(JsonObject.ObjectToJson(sourceExpression));
        }

        /// <summary>
        /// The JSON round trip yields an independent ExpressionMetaData instance from the
        /// interface-typed source.
        /// </summary>
        private static ExpressionMetaData CloneExpression(IExpressionMetaData sourceExpression)
        {
            return JsonReadWrite.JsonObject.JsonToObject<ExpressionMetaData>(JsonObject.ObjectToJson(sourceExpression));
        }

    }
}
