/*
 * Row condition contract holding an expression both as a string and as IExpressionMetaData.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IExpressionRowCondition : IRowConditionDefinition
	{
		string ExpressionString { get; }
		IExpressionMetaData Expression { get; }
	}
}
