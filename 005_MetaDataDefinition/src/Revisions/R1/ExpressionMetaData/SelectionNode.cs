/*
 * Expression-tree node that applies Selector, and optionally SubSelector, to a Container node,
 * with a list of QualifierNode entries.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class SelectionNode : ExpressionNode, ISelectionNode
		{
			public ExpressionNode Container { get; set; }
			public string Selector { get; set; }
			public string SubSelector { get; set; }
			/// <summary>
			/// Starts as an empty list, and is typed as QualifierNode so it holds only qualifiers;
			/// ISelectionNode returns this same list.
			/// </summary>
			public List<QualifierNode> Qualifiers { get; set; } = new List<QualifierNode>();
			public bool IsObjectSelector { get; set; }

			IExpressionNode ISelectionNode.Container => Container;
			IReadOnlyList<IQualifierNode> ISelectionNode.Qualifiers => Qualifiers;

			public SelectionNode()
			{
				Kind = NodeKind.Selection;
			}
		}
	}
}
