/*
 * Names the kinds of cache change: add, update, remove, update all and deleted.
 */
namespace HEAT.Cache
{
    public enum CacheUpdateKind
    {
        Add,
        Update,
        Remove,
        UpdateAll,
        Deleted
    }
}
