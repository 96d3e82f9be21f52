/*
 * Advanced-search input for a link field: free text plus per-field conditions.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class LinkFieldAdvancedSearchValue
	{
		public string fullTextSearch { get; set; }
		public List<LinkFieldSelectAdvancedCondition> conditions { get; set; }
	}
}
