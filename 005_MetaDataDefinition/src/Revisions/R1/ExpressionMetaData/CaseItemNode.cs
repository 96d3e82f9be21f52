/*
 * Expression node holding a list of pattern-or-value nodes and a WhenAction node. The list starts
 * empty rather than null, the interface exposes the same objects, and the constructor sets Kind to
 * CaseItem.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class CaseItemNode : ExpressionNode, ICaseItemNode
		{
			public List<ExpressionNode> PatternsOrValues { get; set; } = new List<ExpressionNode>();
			public ExpressionNode WhenAction { get; set; }

			IReadOnlyList<IExpressionNode> ICaseItemNode.PatternsOrValues => PatternsOrValues;
			IExpressionNode ICaseItemNode.WhenAction => WhenAction;

			public CaseItemNode()
			{
				Kind = NodeKind.CaseItem;
			}
		}
	}
}
