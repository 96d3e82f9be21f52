/*
 * Settings for a search-and-link action: the child table, the relationship tag and the search
 * conditions. It has the same shape as SearchAndUnlinkActionMetaData and shares its read-only
 * interface.
 */
using System.Collections.Generic;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace MetaDataDefinition.Revisions.R1
{
	public class SearchAndLinkActionMetaData : QuickActionMetaData, ISearchAndLinkActionMetaDataBase, IChildTableRefMetaData
	{
		public string ChildTableRef { get; set; }
		public string RelationshipTag { get; set; }
		public List<SearchCondition> SearchQuery { get; set; }

		IReadOnlyList<ISearchCondition> ISearchAndLinkActionMetaDataBase.SearchQuery => SearchQuery;
	}
}
