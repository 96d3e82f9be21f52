namespace DataLayer
{
    /// <summary>
    /// Types of something.
    /// </summary>
    public enum FieldType
    {
        Object = 0,
        Dictionary = 1,
        ValueList = 2,
        EntityList = 3,
        ValueSet = 4,
        EntitySet = 5
    }
}
