namespace DataLayer
{
    /// <summary>
    /// Caches nested object references.
    /// </summary>
    public interface ICachedObjectReferenceResolver
    {
        /// <summary>
        /// Adds the resolved object reference to the cache.
        /// </summary>
        /// <param name="reference">The object reference to resolve.</param>
        /// <param name="resolver">The resolver that performs actual resolution.</param>
        void AddReference(ObjectReference reference, IQualifiedFieldResolver resolver);
    }
}
