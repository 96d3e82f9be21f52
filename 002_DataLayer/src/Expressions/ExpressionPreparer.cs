using System;
using System.Collections.Generic;
using System.Linq;

using DataLayer.Contract;
using DataLayer.Exceptions;
using DataLayer.Relationships;
using DataLayer.Revisions.R1;
using DataLayer.Security;

using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

using SaaS.Shared.Extensions;

namespace DataLayer.Expressions
{
    public class ExpressionPreparer
        : IExpressionPreparer
    {
        private readonly IMetaDataRegistry _registry;
        private readonly IConnection _connection;
        private readonly IConnectionFactory _connectionFactory;

        public ExpressionPreparer()
            : this(Meta.Readonly, new ConnectionFactory())
        {
        }

        public ExpressionPreparer(IConnection connection)
            : this(Meta.Readonly, connection)
        {
        }

        public ExpressionPreparer(IMetaDataRegistry registry, IConnection connection)
        {
            _registry = registry;
            _connection = connection;
            _connectionFactory = new ConnectionFactory();
        }

        public ExpressionPreparer(IMetaDataRegistry registry, IConnectionFactory connectionFactory)
        {
            _registry = registry;
            _connectionFactory = connectionFactory;
        }

        public ExpressionMetaData PrepareExpression(IExpressionMetaData expression, ISessionContext context)
        {
            return PrepareExpression(expression, context, true);
        }

        public ExpressionMetaData PrepareExpressionForServer(IExpressionMetaData expression, ISessionContext context)
        {
            return PrepareExpression(expression, context, false);
        }

        public ExpressionMetaData PrepareExpressionForSQL(IExpressionMetaData expression, ISessionContext context)
        {
            return PrepareExpression(expression, context, false);
        }

        private ExpressionMetaData PrepareExpression(IExpressionMetaData expression, ISessionContext context, bool transformFunctionNodes)
        {
            if (expression == null)
                return null;

            // Never transform the provided expression; recreate it instead.
            var newExpr = (ExpressionMetaData)((ExpressionMetaData)expression).Clone();
            var connection = new Lazy<IConnection>(() => _connection ?? _connectionFactory.CreateConnection(context));

            var newFieldRefs = new List<string>(newExpr.FieldRefs);

            // Represents the current hostObject path in the tree.
            var hostPath = new Stack<HostObjectStep>();

            try
            {
                newExpr.Tree = ExpressionUtils.ProcessExpression(newExpr.Tree, (node, depth) =>
                {
                    // Sub-expressions are prepared recursively on their own.
                    if (node as ExpressionMetaData.SubExpressionNode is ExpressionMetaData.SubExpressionNode subExpressionNode)
                    {
                        return TransformSubExpressionNode(subExpressionNode, context, transformFunctionNodes);
                    }

                    // Drop every step we are back at or above the depth of.
                    while (hostPath.Any() && depth <= hostPath.Peek().TreeDepth)
                    {
                        hostPath.Pop();
                    }

                    var currentStep = GetCurrentStep(hostPath);
                    HostObjectStep? pendingStep = null;

                    // Resolve StoredExpressionNode to the actual expression.
                    while (node is IStoredExpressionNode storedExpressionNode)
                    {
                        var resolvedExpression = ResolveExpression(storedExpressionNode, context, connection);
                        var relationship = (ExpressionMetaData.RelationshipNode)storedExpressionNode.Relationship;
                        pendingStep = new HostObjectStep(depth, fieldIndexOffset: newFieldRefs.Count, relationship, pendingStep ?? currentStep);

                        // Add the field references of the resolved expression relative to the host object.
                        resolvedExpression.FieldRefs.ForEach(fieldRef =>
                        {
                            newFieldRefs.Add(TransformFieldRefName(pendingStep.Value, fieldRef));
                        });

                        // Will likely result in node being set to a node that's not StoredExpressionNode.
                        node = resolvedExpression.Tree;
                    }

                    // Push a pending step, or pop the current one once we are back at or above its depth,
                    // and recompute the current step.
                    if (pendingStep.HasValue)
                    {
                        hostPath.Push(pendingStep.Value);
                        currentStep = pendingStep;
                    }
                    else if (currentStep.HasValue && depth <= currentStep.Value.TreeDepth)
                    {
                        hostPath.Pop();
                        currentStep = GetCurrentStep(hostPath);
                    }

                    if (node is IFunctionNode functionNode && transformFunctionNodes)
                    {
                        return TransformFunctionNode(functionNode, context);
                    }

                    // If we have a currentStep on the way down, mutate the value.
                    if (currentStep.HasValue)
                    {
                        if (node is ExpressionMetaData.FieldNode fieldNode)
                        {
                            return TransformFieldNode(fieldNode, currentStep.Value);
                        }
                        else if (node is ExpressionMetaData.RelationshipNode relationshipNode)
                        {
                            return TransformRelationshipNode(relationshipNode, currentStep.Value);
                        }
                        else if (node is ExpressionMetaData.SelectionNode selectionNode)
                        {
                            return TransformSelectionNode(selectionNode, currentStep.Value);
                        }
                    }

                    return node;
                });

                newExpr.FieldRefs = newFieldRefs;

                return newExpr;
            }
            finally
            {
                if (connection.IsValueCreated && _connection == null)
                {
                    connection.Value.Dispose();
                }
            }
        }

        private ExpressionMetaData ResolveExpression(
            IStoredExpressionNode node,
            ISessionContext context,
            Lazy<IConnection> connection)
        {
            var storedExpression = Meta.Get<IStoredExpressionMetaData>(_registry, node.ExpressionName, node.TableRef, context, connection.Value);

            if (storedExpression == null)
            {
                throw new ExpressionException(node.TableRef.IsNotNullOrEmpty()
                    ? S._E("Unknown stored expression {0} associated with {1}.", node.ExpressionName, node.TableRef)
                    : S._E("Unknown unassociated stored expression {0}.", node.ExpressionName));
            }

            return (ExpressionMetaData)storedExpression.Expression.Clone();
        }

        private ExpressionMetaData.SubExpressionNode TransformSubExpressionNode(ExpressionMetaData.SubExpressionNode node, ISessionContext context, bool transformFunctionNodes)
        {
            node.Expr = PrepareExpression(node.Expr, context, transformFunctionNodes);
            return node;
        }

        private static string TransformFieldRefName(HostObjectStep hostObjectStep, string fieldRef)
        {
            // if we are referencing this with a prefix then remove [this] to avoid
            // redundancy and confusion.
            if (!string.IsNullOrEmpty(hostObjectStep.RelationshipSpecifier) &&
                fieldRef.StartsWith("[this]"))
            {
                fieldRef = fieldRef.Substring("[this]".Length);
            }

            return hostObjectStep.RelationshipSpecifier + fieldRef;
        }

        private IFieldNode TransformFieldNode(ExpressionMetaData.FieldNode node, HostObjectStep hostObjectStep)
        {
            // Shift fieldIndex over by the number of fields already in the expression when processing
            // sub-expression or stored expressions.
            if (node.FieldIndex != int.MaxValue)
                node.FieldIndex += hostObjectStep.FieldIndexOffset;
            return node;
        }

        private IRelationshipNode TransformRelationshipNode(ExpressionMetaData.RelationshipNode node, HostObjectStep hostObjectStep)
        {
            // Things to check here:
            // - Transform self-referential relationship into the context relationship into a
            //   this.<context-relationship-path>
            //
            // - If node.Context is null and there is a relationship present, then replace the context with relationship.

            // Unchanged if the relationship is already present
            if (hostObjectStep.Relationship == null || hostObjectStep.Relationship.ContainsRelationship(node))
                return node;

            // Cheeky way of detecting self reference nodes. [this] at [this] has nowhere to replace
            // so we just insert the hostObject reference directly.
            if (node.RelationshipKind == ExpressionMetaData.RelationshipKind.HostObject)
            {
                // Just return the hostObjectStep relationship directly.
                return hostObjectStep.Relationship;
            }

            if (node.Context != null)
                return node;

            if (node.RelationshipKind != ExpressionMetaData.RelationshipKind.OneToOne && node.RelationshipKind != ExpressionMetaData.RelationshipKind.OneToMany)
            {
                node.Context = (ExpressionMetaData.ExpressionNode) hostObjectStep.Relationship;
            }

            return node;
        }

        private ISelectionNode TransformSelectionNode(ExpressionMetaData.SelectionNode node, HostObjectStep hostObjectStep)
        {
            // Don't clobber a selection's container unless it is a host object relationship.
            if (node.Container != null && !(node.Container is IRelationshipNode relationship && relationship.RelationshipKind == ExpressionMetaData.RelationshipKind.HostObject))
            {
                return node;
            }

            node.Container = (ExpressionMetaData.ExpressionNode) hostObjectStep.Relationship;

            return node;
        }

        private IExpressionNode TransformFunctionNode(IFunctionNode node, ISessionContext context)
        {
            var impl = ExpressionFunctionImpl.FindFunctionImpl(node.FunctionName, true);
            if (impl == null)
                return node;

            // It doesn't get any simpler than this.
            if (impl.IsStatic && impl.PreEval != null)
            {
                return new ExpressionMetaData.LiteralNode
                {
                    Kind = ExpressionMetaData.NodeKind.Literal,
                    Value = impl.PreEval(node.Arguments, context)
                };
            }

            return node;
        }

        private HostObjectStep? GetCurrentStep(Stack<HostObjectStep> hostPath)
        {
            return hostPath.Any() ? new HostObjectStep?(hostPath.Peek()) : null;
        }

        // Represents a step in the current host object
        // sub-expression hierarchy.
        [System.Diagnostics.DebuggerDisplay("{DebuggerDisplay,nq}")]
        private struct HostObjectStep
        {
            // This mechanism exists to handle the [this] relationship case in sub
            // expressions. Since RelationshipSpecifier is null the
            // sub-expressions must be adjusted when passed on. When this is the case
            // hold on to the parent relationship Part with the previous
            // step's relationship specifier. Having this flag set means the Relationship
            // property does not contain the relationship part (otherwise an empty relationship
            // specifier would be ambiguous).
            private bool _isHostObjectSpecifier;

            public int TreeDepth;
            public int FieldIndexOffset;
            public ExpressionMetaData.RelationshipNode Relationship;
            public string RelationshipSpecifier;

            public HostObjectStep(int treeDepth, int fieldIndexOffset, ExpressionMetaData.RelationshipNode relationship, HostObjectStep? previousStep)
            {
                TreeDepth = treeDepth;
                FieldIndexOffset = fieldIndexOffset;
                Relationship = relationship;
                _isHostObjectSpecifier = false;

                if (relationship == null)
                {
                    RelationshipSpecifier = "";
                    return;
                }

                // if RelationshipSpecifier is nothing, then we simply...do not add any specifier -
                // the relationshipSpecifier is set to blank
                if (relationship != null && relationship.RelationshipKind == ExpressionMetaData.RelationshipKind.HostObject)
                {
                    // The relationship part is set up this way to allow the relationshipSpecifier
                    // to only be updated on the next HostObjectStep.
                    _isHostObjectSpecifier = true;
                    Relationship = previousStep?.Relationship;
                    RelationshipSpecifier = previousStep?.RelationshipSpecifier ?? "";

                    return;
                }

                RelationshipSpecifier = relationship.AsFieldReferenceSpecifier();

                // Tack on the rest of the specifier and chain the relationship nodes.
                var parentRelationship = previousStep?.Relationship;
                if (parentRelationship != null)
                {
                    relationship.GetOutermostContext().Context = parentRelationship;
                    RelationshipSpecifier = previousStep.Value.RelationshipSpecifier + RelationshipSpecifier;
                }
            }

            private string DebuggerDisplay
            {
                get
                {
                    var stepName = Relationship != null ? RelationshipSpecifier : _isHostObjectSpecifier ? "[this] specifier" : "Global step";
                    return $"{stepName} at tree depth {TreeDepth}";
                }
            }
        }
    }
}
