namespace DataLayer
{
    /// <summary>
    /// Auditing event type
    /// </summary>
    public enum AuditEventType
    {
        Insert = 1,
        Update = 2,
        Link = 3,
        Unlink = 4,
    }
}
