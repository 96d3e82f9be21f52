/*
 * Expression-tree node for a named qualifier and its argument nodes; SelectionNode keeps a list of
 * these.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class QualifierNode : ExpressionNode, IQualifierNode
		{
			public string QualifierName { get; set; }
			/// <summary>
			/// Starts empty rather than null; the interface view returns this same list, not a
			/// copy.
			/// </summary>
			public List<ExpressionNode> Arguments { get; set; } = new List<ExpressionNode>();

			IReadOnlyList<IExpressionNode> IQualifierNode.Arguments => Arguments;

			public QualifierNode()
			{
				Kind = NodeKind.Qualifier;
			}
		}
	}
}
