/*
 * Builds the same relationship as seen from the table at its other end. It clones the
 * relationship, swaps every here/there cardinality and required pair, and flips the direction.
 * Each field name in the foreign key, the condition's field references and the update fields goes
 * through MirrorField, which adds or removes the "(other)" prefix. The condition's expression tree
 * is cloned, and its selection containers are rewritten so that a MyOwn context is removed where
 * it exists and added where it is missing.
 */
using System;
using MetaDataDefinition.Revisions.R1;
using DataLayer.Expressions;

namespace DataLayer
{
    public static class MetaDataExtensions
    {
        /// <summary>
        /// Clone supplies every property that is not set explicitly below, so only side-dependent
        /// values need overriding here.
        /// </summary>
        public static RelationshipMetaData MirrorRelation(this RelationshipMetaData relation, TableMetaData otherTableMeta)
        {
            var clone = (RelationshipMetaData)relation.Clone();
            clone.HereCardinality = relation.ThereCardinality;
            clone.ThereCardinality = relation.HereCardinality;
            clone.HereRequired = relation.ThereRequired;
            clone.ThereRequired = relation.HereRequired;

            if (relation.Implementation == RelationshipImplementation.ForeignKey && relation.ForeignKey != null)
            {
                // Throws when exactly one of PKField and FKField is set, because a half-defined
                // constraint has no meaningful mirror.
                if (!BothDefinedOrUndefined(relation.ForeignKey.PKField, relation.ForeignKey.FKField))
                    throw new Exception(S._S("Relationship {0}: both constraint fields must be either defined or not defined",
                        relation.DesignerName));

                clone.ForeignKey = new ForeignKeyFields
                {
                    PKField = MirrorField(relation.ForeignKey.PKField),
                    FKField = MirrorField(relation.ForeignKey.FKField),
                    FKCategoryField = MirrorField(relation.ForeignKey.FKCategoryField),
                };
            }

            // Only Reverse maps to Forward; Forward and any other value become Reverse.
            clone.Direction = relation.Direction == RelationshipDirection.Reverse
                ? RelationshipDirection.Forward
                : RelationshipDirection.Reverse;

            if (relation.Condition != null)
            {
                clone.Condition = new ExpressionMetaData
                {
                    Tree = (ExpressionMetaData.ExpressionNode)relation.Condition.Tree.Clone(),
                    FieldRefs = new System.Collections.Generic.List<string>()
                };
                // Example: "Amount" becomes "(other)Amount", "(other)Id" becomes "Id", and a
                // reference starting with "[^" is kept unchanged.
                foreach (var fieldRef in relation.Condition.FieldRefs)
                    clone.Condition.FieldRefs.Add(MirrorField(fieldRef));

                // The cloned tree is rewritten only when there were field references; a condition
                // without references keeps its cloned tree as is.
                if (relation.Condition.FieldRefs.Count > 0)
                {
                    // Fix selection node containers.
                    DataLayer.Expressions.ExpressionUtils.Traverse(clone.Condition.Tree, node =>
                    {
                        if (node == null || node.Kind != ExpressionMetaData.NodeKind.Selection)
                            return;

                        var selection = (ExpressionMetaData.SelectionNode)node;
                        var relationNode = selection.Container as ExpressionMetaData.RelationshipNode;
                        // A selection with no relationship container belonged to this side, so in
                        // the mirror it is placed under an explicit MyOwn container.
                        if (relationNode == null)
                        {
                            selection.Container = new ExpressionMetaData.RelationshipNode
                            {
                                RelationshipKind = ExpressionMetaData.RelationshipKind.MyOwn
                            };
                            return;
                        }

                        ExpressionMetaData.RelationshipNode prev = null;
                        // Walks to the innermost relationship context; prev ends as its parent, or
                        // null if the container itself is innermost.
                        while (relationNode.Context != null)
                        {
                            prev = relationNode;
                            relationNode = relationNode.Context as ExpressionMetaData.RelationshipNode;
                        }

                        // An innermost MyOwn is dropped, either by clearing the selection's
                        // container or by cutting it off prev. Any other kind except WasDeleted
                        // gets a MyOwn appended, so the mirroring toggles MyOwn on each selection.
                        if (relationNode.RelationshipKind == ExpressionMetaData.RelationshipKind.MyOwn)
                        {
                            if (prev == null)
                                selection.Container = null;
                            else
                                prev.Context = null;
                        }
                        else if (relationNode.RelationshipKind != ExpressionMetaData.RelationshipKind.WasDeleted)
                        {
                            // Add MyOwn context to be consistent.
                            relationNode.Context = new ExpressionMetaData.RelationshipNode
                            {
                                RelationshipKind = ExpressionMetaData.RelationshipKind.MyOwn
                            };
                        }
                    });
                }
            }

            if (relation.UpdateFields != null)
            {
                clone.UpdateFields = new System.Collections.Generic.List<RelationshipUpdateFields>();
                foreach (var uf in relation.UpdateFields)
                {
                    clone.UpdateFields.Add(new RelationshipUpdateFields
                    {
                        LeftField = MirrorField(uf.LeftField),
                        RightField = MirrorField(uf.RightField),
                        RightValue = uf.RightValue,
                        PreserveUserEdits = uf.PreserveUserEdits,
                        PushValueOnlyWhenTargetEmpty = uf.PushValueOnlyWhenTargetEmpty,
                    });
                }
            }

            return clone;
        }

        /// <summary>
        /// Null stays null. Names starting with "[^" pass through unchanged, so applying this twice
        /// restores the original name.
        /// </summary>
        static string MirrorField(string field)
        {
            if (field == null)
                return null;
            
            if (field.StartsWith("(other)"))
                return field.Substring("(other)".Length);

            if (field.StartsWith("[^"))
                return field;

            return "(other)" + field;
        }

        /// <summary>
        /// Returns true when both names are set or both are missing.
        /// </summary>
        static bool BothDefinedOrUndefined(string o1, string o2)
        {
            // Assume null/empty names are equal
            return string.IsNullOrEmpty(o1) == string.IsNullOrEmpty(o2);
        }
    }
}
