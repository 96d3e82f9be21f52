/*
 * Describes a link: the link table, its id and category fields, and the kind of target.
 */
namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface ILinkMetaData
	{
		string LinkTableRef { get; }
		string LinkIdFieldRef { get; }
		string LinkCategoryFieldRef { get; }
		LinkFieldTargetType TargetType { get; }
	}
}
