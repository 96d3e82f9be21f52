/*
 * View part state with explicit values: 0 for inactive, 1 for active.
 */
namespace DataLayer.MaterializedViews
{
    public enum ViewPartStatus
    {
        Inactive = 0,
        Active = 1
    }
}
