namespace DataLayer
{
    /// <summary>
    /// Event type for GAL catalog item.
    /// </summary>
    public enum GALEventType
    {
        Create = 1,
        View = 2,
        Update = 3,
        Delete = 4,
        LAYOUT = 5
    }
}
