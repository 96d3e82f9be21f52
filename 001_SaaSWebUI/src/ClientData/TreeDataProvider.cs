/*
 * For a container, GetChildNodes first adds a self-relationship container's own nested records. It
 * then adds the nodes of each child definition whose ShouldApplyContainer condition is absent or
 * true on the parent's values, in definition order. Each child's query comes from a factory looked
 * up by the child's exact runtime type, and literal containers fall back to TreeConstantQuery.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.WebUI.ClientObjectQuery;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using SaaS.WebUI.ClientData.Tree;

namespace SaaS.WebUI.ClientData
{
    /// <summary>
    /// Evaluates a tree definition: the child nodes of a node are the results of the queries of the node's container,
    /// the query of a container being made by the factory registered for the container's type.
    /// </summary>
    public class TreeDataProvider
    {
        /// <summary>
        /// Keyed by exact runtime type, so subclasses of a registered type are not matched.
        /// </summary>
        private readonly Dictionary<Type, Func<ITreeNode, ITreeQuery>> queryFactories;

        /// <summary>
        /// With no factories only literal containers work; every other child type throws
        /// NotSupportedException.
        /// </summary>
        public TreeDataProvider()
            : this(new Dictionary<Type, Func<ITreeNode, ITreeQuery>>())
        {
        }

        public TreeDataProvider(Dictionary<Type, Func<ITreeNode, ITreeQuery>> queryFactories)
        {
            this.queryFactories = queryFactories ?? throw new ArgumentNullException(nameof(queryFactories));
        }

        /// <summary>
        /// Shared instance that maps the four record-based container types to
        /// BusinessObjectTreeQuery.
        /// </summary>
        public static TreeDataProvider Default { get; } = new TreeDataProvider(new Dictionary<Type, Func<ITreeNode, ITreeQuery>>
        {
            { typeof(MetaDataDefinition.Revisions.R1.TreeSelectBOContainer), n => new BusinessObjectTreeQuery(n) },
            { typeof(MetaDataDefinition.Revisions.R1.TreeRelationshipContainer), n => new BusinessObjectTreeQuery(n) },
            { typeof(MetaDataDefinition.Revisions.R1.TreeSelfRelationshipContainer), n => new BusinessObjectTreeQuery(n) },
            { typeof(MetaDataDefinition.Revisions.R1.TreeGroupByContainer), n => new BusinessObjectTreeQuery(n) }
        });

        public TreeResponse GetChildNodes(TreeNode parent, ITreeContainer container, ISessionContext sessionContext)
        {
            var response = new TreeResponse();
            // Children are read only when the container is an R1 TreeNode.
            var children = (container as MetaDataDefinition.Revisions.R1.TreeNode)?.Children;
            var parentValues = TreeQueryValues.ParentResolver(parent);
            if (container is MetaDataDefinition.Revisions.R1.TreeSelfRelationshipContainer)
            {
                response.Nodes.AddRange(new BusinessObjectTreeQuery((ITreeNode)container, true).GetChildNodes(parent, sessionContext));
            }
            // Without children, only the self-relationship nodes, if any, are returned.
            if (children == null)
            {
                return response;
            }
            foreach (var child in children)
            {
                // Null definitions are skipped. A condition that evaluates to null converts to
                // false and hides that child.
                if (child == null || child.ShouldApplyContainer != null && !Convert.ToBoolean(TreeQueryValues.Evaluate(child.ShouldApplyContainer, parentValues, parentValues, sessionContext)))
                {
                    continue;
                }
                response.Nodes.AddRange(CreateQuery(child).GetChildNodes(parent, sessionContext));
            }
            return response;
        }

        private ITreeQuery CreateQuery(ITreeNode node)
        {
            Func<ITreeNode, ITreeQuery> factory;
            if (queryFactories.TryGetValue(node.GetType(), out factory))
            {
                return factory(node);
            }
            if (node is MetaDataDefinition.Revisions.R1.TreeLiteralContainer)
            {
                return new TreeConstantQuery(node);
            }
            // Reached only for unregistered, non-literal node types.
            throw new NotSupportedException("No tree query is registered for " + node.GetType().Name + ".");
        }
    }
}
