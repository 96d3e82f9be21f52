/*
 * An expression node holding an ordered list of value nodes as a set.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ISetNode : IExpressionNode
	{
		IReadOnlyList<IExpressionNode> SetValues { get; }
	}
}
