namespace DataLayer
{
    /// <summary>
    /// Specifies what batch export or import operation covers.
    /// </summary>
    public enum BatchModeEnum
    {
        All = 0,
        MetaData = 1,
        SqlSchema = 2,
        Settings = 3,
        Expressions = 4,
        AlwaysWrite,
        BatchOnly,
        CreateOnly,
        DBSettings,
        Deploy,
        Full,
        IISRestart,
        Locking,
        Metadata,
        MetadataValidator,
        Test,
    }
}
