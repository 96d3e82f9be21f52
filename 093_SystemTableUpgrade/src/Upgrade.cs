using System;
using System.IO;
using DataLayer;

namespace SystemTableUpgrade
{
    public static class Upgrade
    {
        public static bool UpgradeDB(string appId, IConnection connection, TextWriter log, bool maintenanceTask, PatchLogHandler patchLog)
        {
            return UpgradeDB(appId, connection, log, maintenanceTask, null, patchLog);
        }

        // Applies the system-table patch packages from the database's revision up to the current one;
        // progress is reported as (fromRevision, toRevision, currentRevision).
        public static bool UpgradeDB(string appId, IConnection connection, TextWriter log, bool maintenanceTask, Action<int, int, int> progress, PatchLogHandler patchLog)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));
            throw new NotImplementedException();
        }
    }
}
