/*
 * Keyword search options, with a switch that turns the search into a like search on one field.
 */
namespace HEAT.WebUI.ClientObjectQuery
{
	public class FullTextQuery
	{
		public string SearchKeyword { get; set; }

		public bool DoNotSortSearch { get; set; }

		public bool ReplaceWithLikeSearch { get; set; }

		public string LikeSearchField { get; set; }
	}
}
