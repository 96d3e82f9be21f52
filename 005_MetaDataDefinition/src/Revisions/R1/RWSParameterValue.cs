/*
 * A named, typed parameter given both as expression text and as a parsed expression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class RWSParameterValue
	{
		public string Name { get; set; }
		public string DataType { get; set; }
		public string ExpressionText { get; set; }
		public ExpressionMetaData Expression { get; set; }
	}
}
