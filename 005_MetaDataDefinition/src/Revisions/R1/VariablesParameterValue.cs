/*
 * One variable assignment: its name, data type, variable kind, and expression as both text and
 * parsed metadata.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class VariablesParameterValue : IVariablesParameterValue
	{
		public string Name { get; set; }
		public string DataType { get; set; }
		public VariableType Type { get; set; }
		public string ExpressionText { get; set; }
		public ExpressionMetaData Expression { get; set; }

		IExpressionMetaData IVariablesParameterValue.Expression => Expression;
	}
}
