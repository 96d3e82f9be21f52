/*
 * Ties one field reference to a list of search conditions.
 */
using System.Collections.Generic;

namespace MetaDataDefinition.Revisions.R1
{
	public class FilterRule
	{
		public string FieldRef { get; set; }
		public List<SearchCondition> SearchConditions { get; set; }
	}
}
