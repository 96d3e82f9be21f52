/*
 * Reads and removes rows of the single-task table, where each row records a task key, the host
 * that wrote it and when it last changed. The status lookup takes the first row matching a key and
 * classifies it as absent, present or orphaned, handing that row back as a SingleTaskLock. The
 * other helpers check that a given row id still holds a key, delete a row by id and key, and fetch
 * the id stored for a key. All of them run on a connection supplied by the caller.
 */
using System;
using System.Net;
using DataLayer;
using ServiceManager.Logging;

namespace SaaS.WebUI
{
    public partial class SingleTaskController
    {
        private const string SingleTaskTable = "Bradalin_SingleTask";

        /// <summary>
        /// A key is orphaned when this host wrote it before the current application pool started.
        /// </summary>
        private static TaskKeyEnum GetKeyStatus(string taskKey, IConnection connection, out SingleTaskLock oldLock)
        {
            oldLock = null;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("RecId", "TaskKey", "HostName", "LastModDateTime");
                query.AddTable(SingleTaskTable);
                query.AddWhere(r => r.tf["TaskKey"] == taskKey);
                // Only the first matching row is examined, because the loop returns on it.
                foreach (Record r in query)
                {
                    oldLock = new SingleTaskLock { Id = r.tf["RecId"].FetchString(), Key = r.tf["TaskKey"].FetchString() };
                    string hostName = r.tf["HostName"].FetchString();
                    DateTime? lastMod = r.tf["LastModDateTime"].FetchDateTime();
                    bool sameHost = string.Equals(hostName, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
                    // Host names compare without case, and a row with no LastModDateTime is never
                    // orphaned, only Exist. Example: same host, row written at 09:00 and pool
                    // started at 10:00 gives Orphaned.
                    if (sameHost && lastMod.HasValue && lastMod.Value < PoolStartDateTime)
                    {
                        return TaskKeyEnum.Orphaned;
                    }
                    return TaskKeyEnum.Exist;
                }
            }
            return TaskKeyEnum.NotExist;
        }

        private static bool GetKeyStatus(string id, string taskKey, IConnection connection)
        {
            // An empty id can't match, so it returns false without running a query.
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddField("RecId");
                query.AddTable(SingleTaskTable);
                query.AddWhere(r => r.tf["RecId"] == id);
                query.AddWhere(r => r.tf["TaskKey"] == taskKey);
                foreach (Record r in query)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool DeleteKey(string id, string taskKey, ISessionContext session, IConnection connection)
        {
            try
            {
                using (var delete = new Delete(SingleTaskTable) { Connection = connection })
                {
                    delete.AddWhere(r => r.tf["RecId"] == id);
                    delete.AddWhere(r => r.tf["TaskKey"] == taskKey);
                    return delete.Execute() > 0;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed delete returns false, the same as a
                // missing row.
                _logger.LogError(SubSystemID.EXECUTE_ACTION, LoggingContext.FromSessionContext(session), ex, $"Error deleting single task key '{taskKey}':");
            }
            return false;
        }

        private static string GetIdentity(string taskKey, IConnection connection)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddField("RecId");
                query.AddTable(SingleTaskTable);
                query.AddWhere(r => r.tf["TaskKey"] == taskKey);
                foreach (Record r in query)
                {
                    return r.tf["RecId"].FetchString();
                }
            }
            // An empty string, not null, signals that no row holds the key.
            return "";
        }
    }
}
