/*
 * Exposes the bulk-load subsystem identifier as the constant used for generic bulk uploads.
 */
using ServiceManager.Logging;

namespace SaaS.Core
{
    public static class HeatSubSystem
    {
        public const SubSystemID GenericBulkUpload = SubSystemID.BulkLoad;
    }
}
