/*
 * Expression-tree node for a placeholder that wraps one Argument node, which IPlaceHolderNode
 * exposes as a read-only IExpressionNode.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class PlaceHolderNode : ExpressionNode, IPlaceHolderNode
		{
			public ExpressionNode Argument { get; set; }

			IExpressionNode IPlaceHolderNode.Argument => Argument;

			public PlaceHolderNode()
			{
				Kind = NodeKind.PlaceHolder;
			}
		}
	}
}
