/*
 * Describes a field's link: the linked table, its id and category field refs, and the target kind.
 */
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class LinkMetaData : ILinkMetaData
	{
		public string LinkTableRef { get; set; }
		public string LinkIdFieldRef { get; set; }
		public string LinkCategoryFieldRef { get; set; }
		public LinkFieldTargetType TargetType { get; set; }
	}
}
