namespace DataLayer
{
    /// <summary>
    /// Object class for sub-object (action) for GAL catalog item.
    /// </summary>
    public enum GALSubObjectClass
    {
        None = 0,
        Form = 1,
        FormView = 2,
        LAYOUT = 3
    }
}
