/*
 * Yields exactly one node per parent. Its text comes from the display name expression evaluated
 * against the parent's values alone, since there is no record.
 */
using System;
using System.Collections.Generic;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ClientTreeNode = HEAT.WebUI.ClientObjectQuery.TreeNode;

namespace SaaS.WebUI.ClientData.Tree
{
    /// <summary>
    /// The query of a literal container: a single node with the container's fixed text.
    /// </summary>
    public class TreeConstantQuery : ITreeQuery
    {
        private readonly ITreeNode nodeMeta;

        public TreeConstantQuery(ITreeNode nodeMeta)
        {
            this.nodeMeta = nodeMeta ?? throw new ArgumentNullException(nameof(nodeMeta));
        }

        public IEnumerable<ClientTreeNode> GetChildNodes(ClientTreeNode parent, ISessionContext sessionContext)
        {
            var parentResolver = TreeQueryValues.ParentResolver(parent);
            // The parent resolver serves as both record and parent, so fetch fields without a
            // source expression or literal get null rather than a record value.
            string text = TreeQueryValues.DisplayText(nodeMeta, parentResolver, parentResolver, sessionContext);
            // The id is the parent id plus "/" plus the text. For example, parent "42" and text
            // "Open" give "42/Open", and no parent gives "/Open". Siblings with equal text share
            // an id.
            yield return new ClientTreeNode
            {
                Id = (parent?.Id ?? string.Empty) + "/" + text,
                Text = text,
                Leaf = TreeQueryValues.IsLeaf(nodeMeta),
                FieldValues = TreeQueryValues.FetchFieldValues(nodeMeta, parentResolver, parentResolver, parent, sessionContext)
            };
        }
    }
}
