/*
 * Brings a database's system tables to the revision the application expects and reports the run.
 * UpgradeDB compares the stored and expected revisions, rewrites the metatypes table and stores
 * the new revision, then logs the outcome, calls patchLog and resets the cached version check.
 * Failures come back as false, or as an exception for maintenance tasks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataLayer;
using HEAT.Cache;

namespace SystemTableUpgrade
{
    public static class Upgrade
    {
        private const string PackageName = "SystemTableUpgrade";

        public static bool UpgradeDB(string appId, IConnection connection, TextWriter log, bool maintenanceTask, PatchLogHandler patchLog)
        {
            // This overload reports no progress.
            return UpgradeDB(appId, connection, log, maintenanceTask, null, patchLog);
        }

        // Applies the system-table patch packages from the database's revision up to the current one;
        // progress is reported as (fromRevision, toRevision, currentRevision).
        public static bool UpgradeDB(string appId, IConnection connection, TextWriter log, bool maintenanceTask, Action<int, int, int> progress, PatchLogHandler patchLog)
        {
            if (connection == null)
                throw new ArgumentNullException(nameof(connection));

            var from = MetaDBMaintain.GetDBRevision(connection);
            var to = MetaDBMaintain.ExpectedDBRevision();
            log?.WriteLine("System tables of {0}: revision {1}, expected {2}.", appId, from, to);
            progress?.Invoke(from, to, from);

            var errors = new List<string>();
            var start = DateTime.UtcNow;
            // A stored revision above the expected one is an error, and nothing is written.
            if (from > to)
            {
                errors.Add(string.Format("The database revision {0} is newer than the application's {1}.", from, to));
            }
            else
            {
                try
                {
                    log?.WriteLine("Writing Frs_def_metatypes.");
                    MetaDBMaintain.WriteMetaTypesTable(connection);
                    // The metatypes table is rewritten even at an unchanged revision, but the
                    // stored revision changes only when it differs: from 5 to 7 it becomes 7 and
                    // progress reports (5, 7, 7).
                    if (from != to)
                    {
                        log?.WriteLine("Setting the database revision to {0}.", to);
                        var update = new Update("Frs_def_metarevision") { Connection = connection };
                        update.SetValue(MetaDBMaintain.metaRevisionTableDBRevisionColumn, to.ToString());
                        update.Execute();
                    }
                    progress?.Invoke(from, to, to);
                }
                catch (Exception ex)
                {
                    // A failure while writing is kept as a message, so the logging, patchLog and
                    // cache reset below still run.
                    errors.Add(ex.Message);
                }
            }

            foreach (var error in errors)
                log?.WriteLine(error);
            // patchLog gets the expected revision as patch index, no warnings and the collected
            // errors, with UTC start and end times.
            patchLog?.Invoke(appId, connection.LoginID, PackageName, "Frs_def_metatypes", to, new string[0], errors.ToArray(), start, DateTime.UtcNow);
            // The cached version check for this application is reset after success and failure
            // alike.
            MetaDBMaintain.ResetCache(new HeatCacheKey(HeatCacheItemType.CheckDatabaseVersion, appId));

            if (errors.Count != 0)
            {
                // Maintenance tasks get an exception carrying all errors, one per line; other
                // callers get false.
                if (maintenanceTask)
                    throw new InvalidOperationException(string.Join(Environment.NewLine, errors));
                return false;
            }
            log?.WriteLine("System tables upgraded to revision {0}.", to);
            return true;
        }
    }
}
