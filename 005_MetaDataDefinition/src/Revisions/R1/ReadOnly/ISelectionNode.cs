/*
 * An expression node that selects from a container node by selector and sub-selector, refined by
 * qualifier nodes.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ISelectionNode : IExpressionNode
	{
		IExpressionNode Container { get; }
		string Selector { get; }
		string SubSelector { get; }
		IReadOnlyList<IQualifierNode> Qualifiers { get; }
		bool IsObjectSelector { get; }
	}
}
