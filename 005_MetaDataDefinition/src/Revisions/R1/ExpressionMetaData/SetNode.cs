/*
 * Expression-tree node for a set of values, each one an expression node, kept in order in
 * SetValues.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class SetNode : ExpressionNode, ISetNode
		{
			/// <summary>
			/// Starts empty; ISetNode returns this same list as read-only.
			/// </summary>
			public List<ExpressionNode> SetValues { get; set; } = new List<ExpressionNode>();

			IReadOnlyList<IExpressionNode> ISetNode.SetValues => SetValues;

			public SetNode()
			{
				Kind = NodeKind.Set;
			}
		}
	}
}
