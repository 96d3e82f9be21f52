using System;
using System.Collections.Generic;
using System.Reflection;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.ClientData.Tree
{
    /// <summary>
    /// Evaluation of the expressions of a tree definition node against a record and the field values of the parent node.
    /// </summary>
    internal static class TreeQueryValues
    {
        public static IFieldResolver ParentResolver(HEAT.WebUI.ClientObjectQuery.TreeNode parent)
        {
            var values = new Dictionary<string, object>(parent?.FieldValues ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
            if (parent?.Id != null && !values.ContainsKey("Id"))
            {
                values["Id"] = parent.Id;
            }
            return new DictionaryFieldResolver(values, "TreeParent");
        }

        public static object Evaluate(IExpressionMetaData expression, IFieldResolver record, IFieldResolver parent, ISessionContext sessionContext)
        {
            return expression == null ? null : ExpressionEvalContext.GetValue(expression, record, parent, sessionContext, null);
        }

        /// <summary>
        /// The parent's field values plus the node's fetch fields (a literal value, the value of the source expression, else the
        /// record's field of the target's name).
        /// </summary>
        public static Dictionary<string, object> FetchFieldValues(ITreeNode nodeMeta, IFieldResolver record, IFieldResolver parent, HEAT.WebUI.ClientObjectQuery.TreeNode parentNode, ISessionContext sessionContext)
        {
            var values = new Dictionary<string, object>(parentNode?.FieldValues ?? new Dictionary<string, object>());
            var fetchFields = (nodeMeta as ITreeContainer)?.FetchFields;
            if (fetchFields == null)
            {
                return values;
            }
            foreach (var field in fetchFields)
            {
                if (field == null || string.IsNullOrEmpty(field.TargetField))
                {
                    continue;
                }
                values[field.TargetField] = field.SourceExpression != null
                    ? Evaluate(field.SourceExpression, record, parent, sessionContext)
                    : field.LiteralValue ?? (record == parent ? null : record.GetValue(field.TargetField));
            }
            return values;
        }

        /// <summary>
        /// The text of the node's display name expression, when the node type has one.
        /// </summary>
        public static string DisplayText(ITreeNode nodeMeta, IFieldResolver record, IFieldResolver parent, ISessionContext sessionContext)
        {
            var property = nodeMeta?.GetType().GetProperty("DisplayName", BindingFlags.Public | BindingFlags.Instance);
            var expression = property?.GetValue(nodeMeta) as IExpressionMetaData;
            return Convert.ToString(Evaluate(expression, record, parent, sessionContext));
        }

        public static bool IsLeaf(ITreeNode nodeMeta)
        {
            var children = (nodeMeta as MetaDataDefinition.Revisions.R1.TreeNode)?.Children;
            return !(nodeMeta is TreeSelfRelationshipContainer) && (children == null || children.Count == 0);
        }
    }
}
