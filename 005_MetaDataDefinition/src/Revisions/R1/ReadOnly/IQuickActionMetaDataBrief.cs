/*
 * The short form of a quick action: only its id, name, table and action type.
 */
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IQuickActionMetaDataBrief : IReadOnlyMetaDataBrief
	{
		string Id { get; }
		string Name { get; }
		string TableRef { get; }
		string ActionType { get; }
	}
}
