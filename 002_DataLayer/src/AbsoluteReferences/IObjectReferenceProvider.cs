/*
 * Contract that exposes an object reference and looks up validated field information by a field
 * reference string.
 */
namespace DataLayer.AbsoluteReferences
{
    public interface IObjectReferenceProvider
    {
        ObjectReference ObjectReference { get; }

        ValidatedFieldInfo GetValidatedField(string fieldRef);
    }
}
