/*
 * Carries a data type, a delimiter and a record id type.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class ConditionParameters
	{
		public string DataType { get; set; }
		public FieldParser.EnumeratedDelimiter Delimiter { get; set; }
		public string RecIDType { get; set; }
	}
}
