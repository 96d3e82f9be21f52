/*
 * Expression-tree node holding an ordered list of TemplateItems, each of them an expression node.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class TemplateNode : ExpressionNode, ITemplateNode
		{
			/// <summary>
			/// Starts empty; ITemplateNode returns this same list, not a copy.
			/// </summary>
			public List<ExpressionNode> TemplateItems { get; set; } = new List<ExpressionNode>();

			IReadOnlyList<IExpressionNode> ITemplateNode.TemplateItems => TemplateItems;

			public TemplateNode()
			{
				Kind = NodeKind.Literal;
			}
		}
	}
}
