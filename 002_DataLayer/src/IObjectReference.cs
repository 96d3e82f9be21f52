namespace DataLayer
{
    /// <summary>
    /// A complete description of object reference. Such entities serialize in form
    /// $TableRef.$ObjId$. In order to be used as full-blown core objects they may
    /// support IFieldResolver.
    /// </summary>
    public interface IObjectReference
    {
        string Id { get; }
        string TableRef { get; }
    }
}
