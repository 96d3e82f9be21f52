/*
 * Extension methods that walk a relationship node's Context chain, where each node points to the
 * node that encloses it. ContainsRelationship and GetOutermostContext recurse along that chain.
 * AsStack collects the chain so its outermost node comes off first. AsFieldReferenceSpecifier uses
 * that outermost node to decide how to rewrite the leading bracketed specifier in the printed text
 * of the node.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions
{
    internal static class RelationshipNodeExtensions
    {
        /// <summary>
        /// Compares this node by reference to other, or checks whether other is in this nodes context chain, recursively.
        /// This is a deep compare, so if other is down the context chain, ContainsRelationship will return true.
        /// </summary>
        /// <param name="node">The caller.</param>
        /// <param name="other">The node to find</param>
        /// <returns></returns>
        public static bool ContainsRelationship(this IRelationshipNode node, IRelationshipNode other)
        {
            if (node != other)
            {
                // A null node, or a Context that is not a relationship node, ends the search with
                // false.
                return node?.Context is IRelationshipNode c && c.ContainsRelationship(other);
            }

            // Reached when both are the same reference, which includes both being null.
            return true;
        }

        public static T GetOutermostContext<T>(this T node) where T : class, IRelationshipNode
        {
            // A Start node never counts as an outermost context, so the chain stops just inside
            // it.
            if (node == null || node.RelationshipKind == RelationshipKind.Start)
            {
                return null;
            }

            // Example: for A -> B -> C(Start), the call on C returns null, so B keeps itself, and
            // A receives B.
            T result = node.Context as T != null ? GetOutermostContext(node.Context as T) : null;
            if (result == null)
            {
                result = node;
            }
            return result;
        }

        public static Stack<T> AsStack<T>(this T node) where T : class, IRelationshipNode
        {
            var s = new Stack<T>();
            T n = node;
            while (n != null)
            {
                // The node is pushed first and each enclosing context after it, so the top of the
                // stack is the outermost node, including a Start node.
                s.Push(n);
                n = n.Context as T;
            }

            return s;
        }

        public static string AsFieldReferenceSpecifier(this IRelationshipNode node)
        {
            var stack = node.AsStack();
            // The stack is empty only when node is null.
            if (!stack.Any())
            {
                return "";
            }
            var full = ExpressionPrinter.ExpressionNodeToString(node, null);
            // The outermost node decides which replacement is used.
            var root = stack.Pop();

            switch (root.RelationshipKind)
            {
                case RelationshipKind.Start:
                    return ReplaceFirstSpecifier(full, "");
                case RelationshipKind.Related:
                case RelationshipKind.Multi:
                case RelationshipKind.ManyToManyChange:
                    return ReplaceFirstSpecifier(full, "(other)");
                case RelationshipKind.Global:
                    return ReplaceFirstSpecifier(full, "(outer)");
                default:
                    return full;
            }
        }

        private static string ReplaceFirstSpecifier(string specifiers, string replacement)
        {
            // Matches only a bracketed word at the very start; for example, "[Abc].Name" with
            // "(other)" becomes "(other).Name", and text without that prefix comes back unchanged.
            var r = new Regex(@"^\[\w+\]");
            return r.Replace(specifiers, replacement);
        }
    }
}
