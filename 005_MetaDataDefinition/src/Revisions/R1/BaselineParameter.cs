/*
 * Data holder for one baseline parameter with its name, type and expression.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class BaselineParameter
	{
		public string Parameter { get; set; }
		public string ParameterType { get; set; }
		public string ExpressionText { get; set; }
		public ExpressionMetaData Expression { get; set; }
	}
}
