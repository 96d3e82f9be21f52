/*
 * Short view of a layout with id, name, table and last change time, without the MetaDataInterface
 * attribute.
 */
using System;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ILayoutMetaDataBrief : IReadOnlyMetaDataBrief
	{
		string Id { get; }
		string Name { get; }
		string TableRef { get; }
		DateTime LastModified { get; }
	}
}
