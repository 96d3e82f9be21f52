/*
 * Expression-tree node for a named call, holding FunctionName, its Arguments in order, and an
 * IsMethod flag.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public partial class ExpressionMetaData
	{
		public class FunctionNode : ExpressionNode, IFunctionNode
		{
			public string FunctionName { get; set; }
			/// <summary>
			/// Starts as an empty list, so a call with no arguments needs no null check;
			/// IFunctionNode returns this same list read-only.
			/// </summary>
			public List<ExpressionNode> Arguments { get; set; } = new List<ExpressionNode>();
			public bool IsMethod { get; set; }

			IReadOnlyList<IExpressionNode> IFunctionNode.Arguments => Arguments;

			public FunctionNode()
			{
				Kind = NodeKind.Function;
			}
		}
	}
}
