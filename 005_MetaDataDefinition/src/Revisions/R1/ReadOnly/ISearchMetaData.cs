/*
 * Read-only view of a saved search on one object: its conditions, sort fields, role scopes, a hide
 * expression and permissions. SearchConditions is exposed as a mutable List, unlike the read-only
 * lists beside it.
 */
using System;
using System.Collections.Generic;
using MetaDataDefinition.Attributes;

namespace MetaDataDefinition.Revisions.R1.ReadOnly
{
	[MetaDataInterface]
	public interface ISearchMetaData : IReadOnlyMetaDataBrief, IReadOnlyMetaData
	{
		string Id { get; }
		string Name { get; }
		string ObjectId { get; }
		List<SearchCondition> SearchConditions { get; }
		IReadOnlyList<ISearchSortField> SearchSortFields { get; }
		IReadOnlyList<string> RoleScopes { get; }
		IExpressionMetaData HiddenExpression { get; }
		Permissions? Permissions { get; }
		DateTime LastModified { get; }
		string ModifiedBy { get; }
		object Clone();
	}
}
