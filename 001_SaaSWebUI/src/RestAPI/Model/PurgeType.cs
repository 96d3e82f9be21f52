/*
 * Purge modes; None is zero, so an unset PurgeType equals None.
 */
namespace SaaS.WebUI.RestAPI.Model
{
    public enum PurgeType
    {
        None,
        Full,
        Increamental
    }
}
