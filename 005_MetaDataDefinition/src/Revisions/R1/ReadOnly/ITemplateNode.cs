/*
 * An expression node built from an ordered list of template item nodes.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ITemplateNode : IExpressionNode
	{
		IReadOnlyList<IExpressionNode> TemplateItems { get; }
	}
}
