/*
 * Contract that returns a field resolver for a referenced record and exposes a caching strategy
 * keyed by object reference.
 */
namespace DataLayer.AbsoluteReferences
{
    public interface IRecordLocator
    {
        IQualifiedFieldResolver GetRecord(ObjectReference objectReference, ISelectorQualifier referencedQualifier);

        CachingStrategy<ObjectReference, IQualifiedFieldResolver> CachingStrategy { get; }
    }
}
