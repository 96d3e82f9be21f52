namespace DataLayer
{
    /// <summary>
    /// Determines how inconsistent foreign keys are handled in object dump.
    /// </summary>
    public enum ForeignDataInconsistencyMode
    {
        SetNull = 0,
        ThrowException = 1,
        ReportInsteadDump = 2,
    }
}
