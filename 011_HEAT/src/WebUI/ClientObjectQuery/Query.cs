/*
 * A client's request for object rows: object and grid, fields, sorters, and optional full-text,
 * dependent, rollup and field filters. Only Fields and Sorters start as empty lists.
 */
using System.Collections.Generic;

namespace HEAT.WebUI.ClientObjectQuery
{
	public class Query
	{
		public string ObjectName { get; set; }

		public string GridName { get; set; }

		public string SearchId { get; set; }

		public List<string> Fields { get; set; } = new List<string>();

		public List<Sorter> Sorters { get; set; } = new List<Sorter>();

		public FullTextQuery FullTextQuery { get; set; }

		public QueryDependentInfo DependentInfo { get; set; }

		public List<QueryRollupRelationship> RollupRels { get; set; }

		public List<QueryFieldFilter> FieldFilters { get; set; }
	}
}
