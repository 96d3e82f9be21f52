/*
 * Base for every tree node: child nodes, a filter expression, a ShouldApplyContainer expression
 * and a lazy-load flag.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public abstract class TreeNode : ReadOnly.ITreeNode
	{
		public List<TreeNode> Children { get; set; }
		public ExpressionMetaData FilterExpression { get; set; }
		public ExpressionMetaData ShouldApplyContainer { get; set; }
		public bool LazyLoad { get; set; }
	}
}
