/*
 * Helpers for expression trees: turning a named SQL function call into a LINQ method-call
 * expression, rebuilding, walking and merging trees, and pulling $(...) expressions out of text.
 * ProcessExpression and the traversal methods all share one rule: a handler sees a node first, and
 * then that node's children are visited or rebuilt. GetExpressionChildNodes defines the children
 * and their order for traversal, and the Traverse overloads and GetReferencedStoredExpressionNodes
 * build on it. Combine joins two trees and renumbers field indexes so that they stay valid against
 * the merged FieldRefs list.
 */
using DataLayer.Exceptions;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ExpressionMetaData = MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace DataLayer.Expressions
{
    public static class ExpressionUtils
    {
        /// <summary>
        /// Builds a static call to the first registered overload whose first parameter is Record
        /// and which takes exactly one more parameter than args has. For example, with args
        /// (string, long) an overload (Record, string, int) is picked, and the long argument is
        /// wrapped in a Convert to int. lambdaParam is always passed as the first argument.
        /// Expression.Call throws if any final argument type cannot be assigned to its parameter.
        /// </summary>
        public static System.Linq.Expressions.Expression BuildFunctionCallBody(ParameterExpression lambdaParam, string functionName, ICollection<System.Linq.Expressions.Expression> args)
        {
            MethodInfo funcInfo = null;
            ParameterInfo[] funcParams = null;
            // A name that is not registered fails here before any overload is examined, so the two
            // error messages tell an unknown name apart from a known name with no matching arity.
            if (!ExpressionLegacy.SupportedSqlFunctions.TryGetValue(functionName, out var funcInfos))
            {
                throw new DataLayerException($"Function {functionName} is not supported in a database query.");
            }
            else
            {
                foreach (var func in funcInfos)
                {
                    var p = func.GetParameters();
                    // Overloads are tried in the collection's order and the first match wins, so
                    // matching goes by parameter count alone; argument types do not affect the
                    // choice.
                    if (p.Length > 0 && p[0].ParameterType == typeof(Record) && p.Length == args.Count + 1)
                    {
                        funcInfo = func;
                        funcParams = p;
                        break;
                    }
                }
            }
            if (funcParams == null)
            {
                throw new DataLayerException($"Unable to find SQL function {functionName} with matching signature.");
            }
            // i starts at 1 because slot 0 of funcParams belongs to the Record parameter, which
            // lambdaParam already fills.
            var funcCallParams = new List<System.Linq.Expressions.Expression>() { lambdaParam };
            var i = 1;
            foreach (var arg in args)
            {
                var t = funcParams[i].ParameterType;
                if (arg.Type != t)
                {
                    // An enum parameter cannot take a Convert from a string argument, so the
                    // argument is evaluated to a value now and embedded as a constant. This means
                    // the argument must be something ExpressionConversion can evaluate outside the
                    // query.
                    if (t.IsEnum)
                    {
                        var val = ExpressionConversion.GetExpressionValue(arg);
                        object val2;
                        if (val.GetType() == t)
                        {
                            val2 = val;
                        }
                        else if (val is string)
                        {
                            // The parse ignores case, so "Ascending" and "ascending" both give the
                            // same member. A name that is not defined makes Enum.Parse throw.
                            val2 = Enum.Parse(t, (string)val, true);
                        }
                        else
                        {
                            // Values that are neither the enum type already nor a string, such as
                            // an integer, are rejected rather than converted numerically.
                            throw new Exception($"Unable to parse enum {t.FullName} from value {val}.");
                        }
                        funcCallParams.Add(System.Linq.Expressions.Expression.Constant(val2));
                    }
                    else
                    {
                        // Every other type mismatch is left to Expression.Convert, which throws at
                        // build time if no conversion exists between the two types.
                        funcCallParams.Add(System.Linq.Expressions.Expression.Convert(arg, t));
                    }
                }
                else
                {
                    funcCallParams.Add(arg);
                }
                i++;
            }
            return System.Linq.Expressions.Expression.Call(null, funcInfo, funcCallParams);
        }

        /// <summary>
        /// Extension form for handlers that do not need the depth. It wraps the handler in a lambda
        /// that ignores depth and starts at depth 0.
        /// </summary>
        public static ExpressionNode ProcessExpression(this IExpressionNode expressionNode, Func<IExpressionNode, IExpressionNode> recreateHandler)
        {
            return ProcessExpression(expressionNode, (n, _) => recreateHandler.Invoke(n), 0);
        }

        public static ExpressionNode ProcessExpression(IExpressionNode expressionNode, Func<IExpressionNode, int, IExpressionNode> recreateHandler)
        {
            return ProcessExpression(expressionNode, recreateHandler, 0);
        }

        /// <summary>
        /// Rebuilds the tree in pre-order. The handler sees each node first and may return a
        /// replacement; the children of the returned node, not of the original, are then processed.
        /// Composite kinds are rebuilt as fresh node instances. Literal, regular-expression and
        /// stored-expression nodes, and null, are returned as the handler gave them. The handler
        /// must return an ExpressionNode or null, because the result is cast.
        /// </summary>
        static ExpressionNode ProcessExpression(IExpressionNode expressionNode, Func<IExpressionNode, int, IExpressionNode> recreateHandler, int depth)
        {
            // Post-increment passes the current depth to the handler and leaves depth one higher
            // for the children. The root gets 0, its children 1, and so on.
            var recreatedExpressionNode = recreateHandler.Invoke(expressionNode, depth++);
            ExpressionNode ret = (ExpressionNode)recreatedExpressionNode;
            if (recreatedExpressionNode is IBinaryNode)
            {
                var expr = (IBinaryNode)recreatedExpressionNode;
                ret = new BinaryNode()
                {
                    Kind = expr.Kind,
                    Op = expr.Op,
                    Left = ProcessExpression(expr.Left, recreateHandler, depth),
                    Right = ProcessExpression(expr.Right, recreateHandler, depth)
                };
            }
            else if (recreatedExpressionNode is IConditionNode)
            {
                var expr = (IConditionNode)recreatedExpressionNode;
                ret = new ConditionNode()
                {
                    Kind = expr.Kind,
                    Condition = ProcessExpression(expr.Condition, recreateHandler, depth),
                    WhenTrue = ProcessExpression(expr.WhenTrue, recreateHandler, depth),
                    WhenFalse = ProcessExpression(expr.WhenFalse, recreateHandler, depth)
                };
            }
            else if (recreatedExpressionNode is IFunctionNode)
            {
                var expr = (IFunctionNode)recreatedExpressionNode;
                ret = new FunctionNode()
                {
                    Kind = expr.Kind,
                    FunctionName = expr.FunctionName,
                    IsMethod = expr.IsMethod,
                    Arguments = expr.Arguments.Select(a => ProcessExpression(a, recreateHandler, depth)).ToList()
                };
            }
            else if (recreatedExpressionNode is IPlaceHolderNode)
            {
                var expr = (IPlaceHolderNode)recreatedExpressionNode;
                ret = new PlaceHolderNode()
                {
                    Kind = expr.Kind,
                    Argument = ProcessExpression(expr.Argument, recreateHandler, depth)
                };
            }
            else if (recreatedExpressionNode is IUnaryNode)
            {
                var expr = (IUnaryNode)recreatedExpressionNode;
                ret = new UnaryNode()
                {
                    Kind = expr.Kind,
                    Op = expr.Op,
                    Arg = ProcessExpression(expr.Arg, recreateHandler, depth)
                };
            }
            else if (recreatedExpressionNode is ISelectionNode)
            {
                var expr = (ISelectionNode)recreatedExpressionNode;
                // Only Container and the qualifiers are recursed into. Selector, SubSelector and
                // IsObjectSelector are copied as they are.
                ret = new SelectionNode()
                {
                    Kind = expr.Kind,
                    Container = ProcessExpression(expr.Container, recreateHandler, depth),
                    Selector = expr.Selector,
                    SubSelector = expr.SubSelector,
                    Qualifiers = expr.Qualifiers.Select(q => (QualifierNode)ProcessExpression(q, recreateHandler, depth)).ToList(),
                    IsObjectSelector = expr.IsObjectSelector
                };
            }
            else if (recreatedExpressionNode is SubExpressionNode)
            {
                var expr = (ISubExpressionNode)recreatedExpressionNode;
                var node = new SubExpressionNode()
                {
                    Expr = (ExpressionMetaData)expr.Expr.Clone(),
                };
                node.Expr.Tree = ProcessExpression(node.Expr.Tree, recreateHandler, depth);
                ret = node;
            }
            else if (recreatedExpressionNode is IQualifierNode)
            {
                var expr = (IQualifierNode)recreatedExpressionNode;
                ret = new QualifierNode()
                {
                    Kind = expr.Kind,
                    QualifierName = expr.QualifierName,
                    Arguments = expr.Arguments.Select(a => ProcessExpression(a, recreateHandler, depth)).ToList()
                };
            }
            else if (recreatedExpressionNode is IRelationshipNode)
            {
                var expr = (IRelationshipNode)recreatedExpressionNode;
                ret = new RelationshipNode()
                {
                    Kind = expr.Kind,
                    Context = expr.Context == null ? null : ProcessExpression(expr.Context, recreateHandler, depth),
                    Constraint = expr.Constraint == null ? null : ProcessExpression(expr.Constraint, recreateHandler, depth),
                    ConstraintType = expr.ConstraintType,
                    Field = expr.Field,
                    RelationshipKind = expr.RelationshipKind,
                    SubtypeName = expr.SubtypeName,
                    Tag = expr.Tag,
                    TypeName = expr.TypeName,
                };
            }
            else if (recreatedExpressionNode is IFieldNode)
            {
                var expr = (IFieldNode)recreatedExpressionNode;
                ret = new FieldNode()
                {
                    Kind = expr.Kind,
                    Details = ProcessExpression(expr.Details, recreateHandler, depth),
                    FieldIndex = expr.FieldIndex
                };
            }
            else if (recreatedExpressionNode is ICaseNode)
            {
                var expr = (ICaseNode)recreatedExpressionNode;
                ret = new CaseNode()
                {
                    Kind = expr.Kind,
                    CaseValue = ProcessExpression(expr.CaseValue, recreateHandler, depth),
                    WhenItems = expr.WhenItems.Select(w => (CaseItemNode)ProcessExpression(w, recreateHandler, depth)).ToList(),
                    ElseAction = ProcessExpression(expr.ElseAction, recreateHandler, depth),
                };
            }
            else if (recreatedExpressionNode is ICaseItemNode)
            {
                var expr = (ICaseItemNode)recreatedExpressionNode;
                ret = new CaseItemNode()
                {
                    Kind = expr.Kind,
                    PatternsOrValues = expr.PatternsOrValues.Select(p => ProcessExpression(p, recreateHandler, depth)).ToList(),
                    WhenAction = ProcessExpression(expr.WhenAction, recreateHandler, depth)
                };
            }
            else if (recreatedExpressionNode is ISetNode)
            {
                var expr = (ISetNode)recreatedExpressionNode;
                ret = new SetNode()
                {
                    Kind = expr.Kind,
                    SetValues = expr.SetValues.Select(s => ProcessExpression(s, recreateHandler, depth)).ToList()
                };
            }
            else if (recreatedExpressionNode is ITemplateNode)
            {
                var expr = (ITemplateNode)recreatedExpressionNode;
                ret = new TemplateNode()
                {
                    Kind = expr.Kind,
                    TemplateItems = expr.TemplateItems.Select(t => ProcessExpression(t, recreateHandler, depth)).ToList()
                };
            }
            else if (recreatedExpressionNode != null && !(recreatedExpressionNode is ILiteralNode) && !(recreatedExpressionNode is IRegularExpressionNode) && !(recreatedExpressionNode is IStoredExpressionNode))
            {
                throw new Exception($"ExpressionNode {recreatedExpressionNode.Kind} was not processed");
            }
            return ret;
        }

        /// <summary>
        /// Returns a node's direct children in a fixed order, for example Left then Right, or
        /// CaseValue, the when-items, then ElseAction. Kinds with no branch here, such as literals,
        /// return an empty list, so the traversals treat them as leaves. Binary, condition,
        /// placeholder, unary, case and case-item branches add their slots without null checks, so
        /// entries may be null.
        /// </summary>
        public static IEnumerable<IExpressionNode> GetExpressionChildNodes(IExpressionNode expressionNode)
        {
            // Capacity 2 fits the binary case, which is the common one; the list grows for larger
            // nodes.
            var ret = new List<IExpressionNode>(2);
            if (expressionNode is IBinaryNode)
            {
                var expr = (IBinaryNode)expressionNode;
                ret.Add(expr.Left);
                ret.Add(expr.Right);
            }
            else if (expressionNode is ISelectionNode)
            {
                var expr = (ISelectionNode)expressionNode;
                if (expr.Container != null)
                {
                    ret.Add(expr.Container);
                }
                if (expr.Qualifiers != null)
                {
                    ret.AddRange(expr.Qualifiers);
                }
            }
            else if (expressionNode is IConditionNode)
            {
                var expr = (IConditionNode)expressionNode;
                ret.Add(expr.Condition);
                ret.Add(expr.WhenTrue);
                ret.Add(expr.WhenFalse);
            }
            else if (expressionNode is IFunctionNode)
            {
                var expr = (IFunctionNode)expressionNode;
                foreach (var arg in expr.Arguments)
                {
                    ret.Add(arg);
                }
            }
            else if (expressionNode is IPlaceHolderNode)
            {
                var expr = (IPlaceHolderNode)expressionNode;
                ret.Add(expr.Argument);
            }
            else if (expressionNode is IUnaryNode)
            {
                var expr = (IUnaryNode)expressionNode;
                ret.Add(expr.Arg);
            }
            else if (expressionNode is ISubExpressionNode)
            {
                var expr = (ISubExpressionNode)expressionNode;
                ret.Add(expr.Expr.Tree);
            }
            else if (expressionNode is IQualifierNode)
            {
                var expr = (IQualifierNode)expressionNode;
                if (expr.Arguments != null)
                {
                    ret.AddRange(expr.Arguments);
                }
            }
            else if (expressionNode is IRelationshipNode)
            {
                var expr = (IRelationshipNode)expressionNode;
                if (expr.Context != null)
                {
                    ret.Add(expr.Context);
                }
                if (expr.Constraint != null)
                {
                    ret.Add(expr.Constraint);
                }
            }
            else if (expressionNode is IFieldNode)
            {
                var expr = (IFieldNode)expressionNode;
                if (expr.Details != null)
                {
                    ret.Add(expr.Details);
                }
            }
            else if (expressionNode is ICaseNode)
            {
                var expr = (ICaseNode)expressionNode;
                ret.Add(expr.CaseValue);
                ret.AddRange(expr.WhenItems);
                ret.Add(expr.ElseAction);
            }
            else if (expressionNode is ICaseItemNode)
            {
                var expr = (ICaseItemNode)expressionNode;
                ret.AddRange(expr.PatternsOrValues);
                ret.Add(expr.WhenAction);
            }
            else if (expressionNode is ISetNode)
            {
                var expr = (ISetNode)expressionNode;
                ret.AddRange(expr.SetValues);
            }
            return ret;
        }

        /// <summary>
        /// Pre-order walk that gives the handler each node with its ancestors, root first. A false
        /// from the handler stops the whole walk, not just that subtree, and TraverseWithParents
        /// then returns false to its caller.
        /// </summary>
        public static bool TraverseWithParents(IExpressionNode expressionNode, List<IExpressionNode> parentNodes, Func<IExpressionNode, List<IExpressionNode>, bool> handler)
        {
            var continue1 = handler.Invoke(expressionNode, parentNodes);
            if (!continue1)
            {
                return false;
            }
            // A fresh list is made at each level so that ancestors are not shared upward. That
            // copy is shared by all children of this node, however, so a handler that changes the
            // list it receives affects what later siblings see.
            var parents = new List<IExpressionNode>(parentNodes);
            parents.Add(expressionNode);
            foreach (var node in GetExpressionChildNodes(expressionNode))
            {
                // Null slots from GetExpressionChildNodes are skipped here, so this handler never
                // receives null.
                if (node != null)
                {
                    var continue2 = TraverseWithParents(node, parents, handler);
                    if (!continue2)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Visits every node in pre-order with no way to stop early. Null children are passed on
        /// too: the handler is called with null, and GetExpressionChildNodes(null) returns no
        /// children. Handlers must therefore tolerate null.
        /// </summary>
        public static void Traverse(IExpressionNode expressionNode, Action<IExpressionNode> handler)
        {
            handler.Invoke(expressionNode);
            foreach (var node in GetExpressionChildNodes(expressionNode))
            {
                Traverse(node, handler);
            }
        }

        /// <summary>
        /// Unlike TraverseWithParents, false here only prunes the current node's subtree; sibling
        /// subtrees are still visited.
        /// </summary>
        public static void Traverse(IExpressionNode expressionNode, Func<IExpressionNode, bool> handler)
        {
            var continue1 = handler.Invoke(expressionNode);
            if (!continue1)
            {
                return;
            }
            foreach (var node in GetExpressionChildNodes(expressionNode))
            {
                Traverse(node, handler);
            }
        }

        /// <summary>
        /// Joins two expressions under a BinaryNode with binaryOp. If op1 has no tree, op2 is
        /// returned as is, even if null. If only op2 lacks a tree, op1 is returned as the same
        /// instance. The result's Left is op1's tree instance itself, not a copy.
        /// </summary>
        public static IExpressionMetaData Combine(IExpressionMetaData op1, IExpressionMetaData op2, BinaryOp binaryOp)
        {
            if (op1 != null && op1.Tree != null)
            {
                if (op2 != null && op2.Tree != null)
                {
                    var ret = new ExpressionMetaData();
                    // FieldRefs are concatenated op1 first, and this order is why only the right
                    // side's indexes move: they now come after op1's entries.
                    ret.FieldRefs.AddRange(op1.FieldRefs);
                    ret.FieldRefs.AddRange(op2.FieldRefs);
                    var tree = new BinaryNode()
                    {
                        Op = binaryOp,
                        Left = (ExpressionNode)op1.Tree,
                        Right = op2.FieldRefs.Count > 0 && op1.FieldRefs.Count > 0 ?
                            (ExpressionNode)((ICloneable)op2.Tree).Clone() : (ExpressionNode)op2.Tree
                    };
                    ret.Tree = tree;
                    if (op2.FieldRefs.Count > 0 && op1.FieldRefs.Count > 0)
                    {
                        // Fix relative references
                        Traverse(tree.Right, node =>
                        {
                            if (node is FieldNode field)
                            {
                                // Example: op1 has 2 field refs, so a FieldNode in op2 with
                                // FieldIndex 0 becomes 2, which points to op2's first entry in the
                                // merged list.
                                field.FieldIndex += (op1.FieldRefs.Count);
                            }
                        });
                    }
                    return ret;
                }
                return op1;
            }
            return op2;
        }

        /// <summary>
        /// Extracts all matching brace expressions, including content within nested ()'s, ignoring any within a sentence (text surrounded by quotes)
        /// </summary>
        /// <param name="inputString">The string to search for brace expressions.</param>
        /// <returns>array of matching strings</returns>
        public static List<string> ExtractExpressions(string inputString)
        {
            List<string> expressions = new List<string>();
            int openCount = -1;
            int exprStart = -1;
            char inSentenceEndChar = '\0';
            bool skipChar = false;
            for (int i = 0; i < inputString.Length; i++)
            {
                char ch = inputString[i];
                if (ch == '$')
                {
                    // if we see a $(....) skip
                    if (exprStart < 0 && i + 1 < inputString.Length && inputString[i + 1] == '(')
                    {
                        exprStart = i;
                    }
                    skipChar = false;
                    continue;
                }

                if (ch == '(')
                {
                    // skip any opening brackets found in an sentence
                    if (exprStart >= 0 && inSentenceEndChar == '\0')
                        ++openCount;
                    skipChar = false;
                    continue;
                }
                if (ch == ')')
                {
                    // skip any closing brackets found in an sentence
                    if (exprStart >= 0 && inSentenceEndChar == '\0')
                    {
                        // The post-decrement compares the count before decrementing, so only the
                        // ")" that matches the opening "(" finishes the match. It also leaves
                        // openCount at -1, ready for the next expression.
                        if (openCount-- == 0)
                        {
                            expressions.Add(inputString.Substring(exprStart, i - exprStart + 1));
                            exprStart = -1;
                        }
                    }
                    skipChar = false;
                    continue;
                }
                // Closing curly quotes only count once a sentence is open, so a stray ’ or ”
                // outside one is ignored. A different quote inside a sentence, such as ' within
                // "...", neither opens nor closes anything.
                if (ch == '"' || ch == '\'' || ch == '‘' || ch == '“' || (inSentenceEndChar != '\0' && (ch == '’' || ch == '”')))
                {
                    if (exprStart >= 0)
                    {
                        // A quote right after a backslash counts as escaped and does not change
                        // sentence state.
                        if (skipChar) { skipChar = false; }
                        else if (inSentenceEndChar == '\0')
                        {
                            switch (ch)
                            {
                                // Curly openers wait for their matching closer; straight quotes
                                // close on the same character.
                                case '‘': inSentenceEndChar = '’'; break;
                                case '“': inSentenceEndChar = '”'; break;
                                default: inSentenceEndChar = ch; break;
                            }
                        }
                        else
                        {
                            if (ch == inSentenceEndChar) { inSentenceEndChar = '\0'; }
                        }
                    }
                }
                else if (ch == '\\')
                {
                    // Backslashes toggle, so "\\" leaves the escape off and the quote that follows
                    // still counts.
                    if (exprStart >= 0) { skipChar = !skipChar; }
                }
                else
                {
                    skipChar = false;
                }
            }
            if (exprStart >= 0)
            {
                // Reaching the end inside a "$(" match, including inside an open quote, throws
                // rather than returning a partial result.
                throw new Exception("Unterminated expression.");
            }
            return expressions;
        }

        /// <summary>
        /// Accepts what bool.TryParse accepts plus "yes" and "no", in any letter case because the
        /// input is lowercased first. image must not be null, because ToLower is called on it. On
        /// failure, value is left false by bool.TryParse.
        /// </summary>
        public static bool TryParseBoolean(string image, out bool value)
        {
            var val = image.ToLower();
            if (bool.TryParse(val, out value))
            {
                return true;
            }
            switch (val)
            {
                case "yes":
                    value = true;
                    return true;
                case "no":
                    value = false;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Two nulls are equal. A null first argument with a non-null second is unequal. Otherwise
        /// the comparison is the first argument's own ExpressionEquals, which may receive a null
        /// second argument.
        /// </summary>
        public static bool ExpressionEquals(IExpressionMetaData expressionMetaA, IExpressionMetaData expressionMetaB)
        {
            if (expressionMetaA == null && expressionMetaB == null)
            {
                return true;
            }
            return expressionMetaA != null &&
                expressionMetaA.ExpressionEquals(expressionMetaB);
        }

        /// <summary>
        /// Collects stored-expression nodes in pre-order, including the root if it is one. The null
        /// check is needed because the Action overload of Traverse passes null children to the
        /// handler.
        /// </summary>
        public static List<IStoredExpressionNode> GetReferencedStoredExpressionNodes(IExpressionNode node)
        {
            var ret = new List<IStoredExpressionNode>();
            Traverse(node, x =>
            {
                if (x != null && x.Kind == NodeKind.StoredExpression)
                {
                    ret.Add((IStoredExpressionNode)x);
                }
            });
            return ret;
        }
    }
}
