/*
 * One advanced-search condition as four strings: field, condition, value and join rule.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class LinkFieldSelectAdvancedCondition
	{
		public string fieldName { get; set; }
		public string condition { get; set; }
		public string value { get; set; }
		public string joinRule { get; set; }
	}
}
