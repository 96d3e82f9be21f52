namespace DataLayer
{
    /// <summary>
    /// An enumeration of the status of an import conflict.
    /// </summary>
    public enum ConflictResolutionStatus
    {
        Conflict = 0,
        TakeSource = 1,
        TakeTarget = 2,
        Merge = 3,
        Conflicting,
        Unresolved,
        UseSource,
        UseSourceChange,
        UseSourceDeletion,
        UseTarget,
        UseTargetChange,
    }
}
