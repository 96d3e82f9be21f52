/*
 * Expression node with a case value, a list of case items and an else node. WhenItems starts as an
 * empty list, the interface views return the same objects, and the constructor sets Kind to Case.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class CaseNode : ExpressionNode, ICaseNode
		{
			public ExpressionNode CaseValue { get; set; }
			public List<CaseItemNode> WhenItems { get; set; } = new List<CaseItemNode>();
			public ExpressionNode ElseAction { get; set; }

			IExpressionNode ICaseNode.CaseValue => CaseValue;
			IReadOnlyList<ICaseItemNode> ICaseNode.WhenItems => WhenItems;
			IExpressionNode ICaseNode.ElseAction => ElseAction;

			public CaseNode()
			{
				Kind = NodeKind.Case;
			}
		}
	}
}
