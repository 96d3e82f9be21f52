/*
 * Factory contract that builds a qualified field resolver from an object reference and a selector
 * qualifier.
 */
namespace DataLayer.AbsoluteReferences
{
    public interface IQualifiedFieldResolverProvider
    {
        IQualifiedFieldResolver CreateFieldResolver(ObjectReference objectReference, ISelectorQualifier referencedQualifier);
    }
}
