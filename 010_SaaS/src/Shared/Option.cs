/*
 * Base of the optional-value types; HasValue tells which case an instance is.
 */
namespace SaaS.Shared
{
    public abstract class Option<T>
    {
        public abstract bool HasValue { get; }
    }
}
