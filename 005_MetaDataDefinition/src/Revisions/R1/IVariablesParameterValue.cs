/*
 * One variable: name, data type string, VariableType, and its expression as text and as metadata.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface IVariablesParameterValue
	{
		string Name { get; }
		string DataType { get; }
		VariableType Type { get; }
		string ExpressionText { get; }
		IExpressionMetaData Expression { get; }
	}
}
