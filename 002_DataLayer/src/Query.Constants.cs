/*
 * Holds two string constants of Query: a side indicator and the ascending sort keyword.
 */
namespace DataLayer
{
    public partial class Query
    {
        public const string SideIndicatorTarget = "(other)";
        public const string SortOrderAsc = "ASC";
    }
}
