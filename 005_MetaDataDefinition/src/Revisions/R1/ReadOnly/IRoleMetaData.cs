/*
 * Read-only description of a role: its id, names and description, and who last changed it and
 * when.
 */
using System;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface IRoleMetaData : IReadOnlyMetaData
	{
		string RoleID { get; }
		string Name { get; }
		string DisplayName { get; }
		string Description { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
	}
}
