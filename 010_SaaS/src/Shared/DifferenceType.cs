/*
 * Classifies a compared item as unchanged, added, removed or changed.
 */
namespace SaaS.Shared
{
    public enum DifferenceType
    {
        None,
        Added,
        Removed,
        Changed
    }
}
