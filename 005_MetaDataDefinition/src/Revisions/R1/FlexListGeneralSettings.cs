/*
 * Flags for what a flex list allows (create, delete, edit, link, unlink), plus the names of the
 * related object and the relation.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class FlexListGeneralSettings
	{
		public bool AllowCreate { get; set; }
		public bool AllowDelete { get; set; }
		public bool AllowEdit { get; set; }
		public bool AllowLink { get; set; }
		public bool AllowUnLink { get; set; }
		public string RelatedObject { get; set; }
		public string RelationName { get; set; }
	}
}
