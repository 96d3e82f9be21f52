/*
 * One filter on a field: field name, operator string and value.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public class QueryFieldFilter
	{
		public string FieldName { get; set; }

		public string Op { get; set; }

		public string Value { get; set; }
	}
}
