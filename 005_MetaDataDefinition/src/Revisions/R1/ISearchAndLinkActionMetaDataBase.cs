/*
 * Quick action contract with child table, relationship tag and search query, implemented by
 * GscSearchAndLinkActionMetaData.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public interface ISearchAndLinkActionMetaDataBase : IQuickActionMetaData
	{
		string ChildTableRef { get; }
		string RelationshipTag { get; }
		IReadOnlyList<ISearchCondition> SearchQuery { get; }
	}
}
