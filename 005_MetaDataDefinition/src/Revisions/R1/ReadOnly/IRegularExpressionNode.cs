/*
 * An expression node for a regular-expression literal: its pattern text and its flags.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IRegularExpressionNode : IExpressionNode
	{
		string Value { get; }
		string Flags { get; }
	}
}
