/*
 * One grid column as sent to the client: the field shown, header, width, grouping, sorting,
 * wrapping and hidden flags, renderer, type, format, validation flag and style expression.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public class ColumnMetadata
	{
		public int Index { get; set; }

		public string FieldNameRef { get; set; }

		public string Header { get; set; }

		public int Width { get; set; }

		public bool Groupable { get; set; }

		public bool Sortable { get; set; }

		public bool WordWrap { get; set; }

		public bool Hidden { get; set; }

		public string Renderer { get; set; }

		public string Type { get; set; }

		public string Format { get; set; }

		public bool IsValidated { get; set; }

		public string StyleExpression { get; set; }
	}
}
