/*
 * Read-only description of a table index: its name and description, flags such as unique,
 * clustered, disabled or primary key, where it came from, its fields and any filter conditions.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	public interface IIndexMetaData
	{
		string IndexName { get; }
		string Description { get; }
		bool Unique { get; }
		bool System { get; }
		bool IsClustered { get; }
		bool IsDisabled { get; }
		bool IsPrimaryKey { get; }
		IndexOrigin Origin { get; }
		IReadOnlyList<IIndexField> Fields { get; }
		IReadOnlyList<IIndexCondition> Conditions { get; }
		bool HasConditions();
	}
}
