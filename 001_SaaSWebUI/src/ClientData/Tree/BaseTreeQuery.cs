/*
 * Base of record-driven tree queries. GetChildNodes asks the subclass for a DataQuery and adds the
 * id field, then lets the subclass add filters built from the node's filter expression and the
 * parent's values. It then turns each record into a client node with an id, a display text, a leaf
 * flag and fetched field values. Subclasses must supply CreateQuery. AddWhere may be overridden
 * and by default filters nothing.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ClientTreeNode = HEAT.WebUI.ClientObjectQuery.TreeNode;

namespace SaaS.WebUI.ClientData.Tree
{
    /// <summary>
    /// A tree query over a data query: the records of the query, limited by the node's filter, become the child nodes.
    /// </summary>
    public abstract class BaseTreeQuery : ITreeQuery
    {
        /// <summary>
        /// The tree definition node. It is never null, because the constructor throws for null.
        /// </summary>
        protected readonly ITreeNode nodeMeta;

        protected BaseTreeQuery(ITreeNode nodeMeta)
        {
            this.nodeMeta = nodeMeta ?? throw new ArgumentNullException(nameof(nodeMeta));
        }

        /// <summary>
        /// The container is null when the node does not implement ITreeContainer.
        /// </summary>
        protected abstract DataQuery CreateQuery(ITreeContainer container, ISessionContext sessionContext);

        protected virtual void AddWhere(DataQuery query, IExpressionMetaData whereExpr, IFieldResolver otherWhereResolver, ISessionContext sessionContext)
        {
        }

        public virtual IEnumerable<ClientTreeNode> GetChildNodes(ClientTreeNode parent, ISessionContext sessionContext)
        {
            var container = nodeMeta as ITreeContainer;
            var query = CreateQuery(container, sessionContext);
            // The id field is added before AddWhere, so overrides can rely on the query's table
            // and fields being set up.
            var idMapping = query.AddIdField();
            var parentResolver = TreeQueryValues.ParentResolver(parent);
            // Only nodes of the R1 TreeNode type pass a filter expression; others pass null.
            AddWhere(query, (nodeMeta as MetaDataDefinition.Revisions.R1.TreeNode)?.FilterExpression, parentResolver, sessionContext);

            var result = new List<ClientTreeNode>();
            foreach (var record in query.GetRecords(sessionContext))
            {
                // With no id mapping, Evaluate returns null and the id becomes an empty string.
                string id = Convert.ToString(TreeQueryValues.Evaluate(idMapping?.Expression, record, parentResolver, sessionContext));
                string text = TreeQueryValues.DisplayText(nodeMeta, record, parentResolver, sessionContext);
                result.Add(new ClientTreeNode
                {
                    Id = id,
                    Text = string.IsNullOrEmpty(text) ? id : text,
                    Leaf = TreeQueryValues.IsLeaf(nodeMeta),
                    FieldValues = TreeQueryValues.FetchFieldValues(nodeMeta, record, parentResolver, parent, sessionContext)
                });
            }
            // The list is built eagerly, so the query runs in full during this call.
            return result;
        }
    }
}
