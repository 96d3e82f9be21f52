using MetaDataDefinition.Revisions.R1.ReadOnly;
using System;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.Logic;

namespace DataLayer.StoredExpressions
{
    /// <summary>
    /// Extensions for stored expression meta data.
    /// </summary>
    public static class StoredExpressionMetaDataExtensions
    {
        /// <summary>
        /// Converts stored expression metadata to expression reference.
        /// </summary>
        /// <param name="expression">Stored expression.</param>
        /// <returns>Expression reference.</returns>
        public static string ToExpressionReference(this IStoredExpressionMetaData expression)
        {
            return FormatExpressionReference(expression.Name, expression.TableRef);
        }

        /// <summary>
        /// Converts stored expression node to expression reference.
        /// </summary>
        /// <param name="node">Stored expression node.</param>
        /// <returns>Expression reference.</returns>
        public static string ToExpressionReference(this IStoredExpressionNode node)
        {
            return FormatExpressionReference(node.ExpressionName, node.TableRef);
        }

        private static string FormatExpressionReference(string name, string tableRef)
        {
            if (!string.IsNullOrEmpty(tableRef))
            {
                return $"${tableRef}.{name}()";
            }

            return $"${name}()";
        }

        /// <summary>
        /// Returns a MetaDataDefinition definition point for the expression's Name converted to a string for use in Relationship metadata.
        /// </summary>
        /// <param name="expression">Stored expression.</param>
        /// <returns>MetaDataDefinition definition point.</returns>
        public static string ToMetaDataDefPoint(this IStoredExpressionMetaData expression)
        {
            return FormatDefPoint(expression.Name, expression.TableRef);
        }

        /// <summary>
        /// Returns a MetaDataDefinition definition point for the stored expression nodes's ExpressionName converted to a string for use in
        /// Relationship metadata.
        /// </summary>
        /// <param name="node">Stored expression node.</param>
        /// <returns>MetaDataDefinition definition point.</returns>
        public static string ToMetaDataDefPoint(this IStoredExpressionNode node)
        {
            return FormatDefPoint(node.ExpressionName, node.TableRef);
        }

        private static string FormatDefPoint(string name, string tableRef)
        {
            return $"TableMetaData[{tableRef}].StoredExpressions[{name}].ExpressionName";
        }

        /// <summary>
        /// Sets the Table Ref of a Stored Expression Node to the correct Sdef based on the relationship type and
        /// the window table refs
        /// </summary>
        /// <param name="node">Stored expression node to modify Table Ref from.</param>
        /// <param name="status">The Expression Status that describes the references to the three tables used in a window.</param>
        public static void SetTableRefFromStatus(this StoredExpressionNode node, ExpressionStatus.Status status)
        {
            node.TableRef = GetTableRefFromRelationship(node.Relationship, status);
        }

        private static string GetTableRefFromRelationship(RelationshipNode relationshipNode, ExpressionStatus.Status status)
        {
            if (relationshipNode == null)
            {
                return null;
            }

            switch (relationshipNode.RelationshipKind)
            {
                case RelationshipKind.This:
                    return status.thisTableRef;
                case RelationshipKind.Record:
                    return status.otherTableRef;
                case RelationshipKind.Outer:
                    return status.outerTableRef;
                case RelationshipKind.Primary:
                case RelationshipKind.Contextual:
                    return relationshipNode.TypeName + '#' + relationshipNode.SubtypeName;
                default:
                    throw new InvalidOperationException("Unsupported relationship kind used for stored expression.");
            }
        }
    }
}
