/*
 * Lists the three kinds of maintenance task a caller can choose between.
 */
namespace SaaS.WebUI.Maintenance
{
    public enum TaskType
    {
        CheckIntegrity,
        SyncDBWithMetadata,
        Upgrade
    }
}
