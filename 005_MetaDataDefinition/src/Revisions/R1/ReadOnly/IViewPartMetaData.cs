/*
 * A view part that points at a view and a table, with a tenant URL and view mappings keyed by
 * string.
 */
using System.Collections.Generic;
using MetaDataDefinition.Attributes;
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IViewPartMetaData : IReadOnlyMetaData
	{
		string Name { get; }
		string ViewRef { get; }
		string TableRef { get; }
		string TenantUrl { get; }
		IReadOnlyDictionary<string, ViewMapping> Mappings { get; }
	}
}
