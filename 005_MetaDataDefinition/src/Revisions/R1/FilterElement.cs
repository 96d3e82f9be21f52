/*
 * Named filter with an IsEnabled switch and a list of FilterRule entries.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class FilterElement : IFilterElement
	{
		public string Name { get; set; }
		public string Description { get; set; }
		public bool IsEnabled { get; set; }
		public List<FilterRule> FilterRules { get; set; }
	}
}
