/*
 * Brief form of a business-object filter: name and table reference.
 */
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IBusinessObjectFilterMetaDataBrief : IReadOnlyMetaDataBrief
	{
		string Name { get; }
		string TableRef { get; }
	}
}
