/*
 * Function-call node: a name, argument nodes and whether it is a method call.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IFunctionNode : IExpressionNode
	{
		string FunctionName { get; }
		IReadOnlyList<IExpressionNode> Arguments { get; }
		bool IsMethod { get; }
	}
}
