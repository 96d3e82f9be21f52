/*
 * Names one result field together with its field type and model name.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public class FieldMetadata
	{
		public string FieldName { get; set; }

		public string FieldType { get; set; }

		public string ModelName { get; set; }
	}
}
