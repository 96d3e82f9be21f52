/*
 * Synchronisation state of a view part: 0 for no operation, 1 for synchronising.
 */
namespace DataLayer.MaterializedViews
{
    public enum ViewPartSyncStatus
    {
        Nop = 0,
        Synchronising = 1
    }
}
