/*
 * A named list type of SearchDefinition items that adds no members of its own.
 */
namespace MetaDataDefinition.Revisions.R1
{
	public class SearchList : System.Collections.Generic.List<global::HEAT.ObjectMatching.Models.SearchDefinition>
	{
	}
}
