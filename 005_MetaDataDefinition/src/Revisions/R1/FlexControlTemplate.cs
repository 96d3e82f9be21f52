/*
 * Per-template settings used in FlexListSettings: name, template type, view form, new or edit
 * form, and BOAlias.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FlexControlTemplate
	{
		public string Name { get; set; }
		public string TemplateType { get; set; }
		public string ViewForm { get; set; }
		public string NewEditForm { get; set; }
		public string BOAlias { get; set; }
	}
}
