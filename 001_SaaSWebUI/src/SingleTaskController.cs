/*
 * Gives named tasks a single-holder lock backed by rows in a database table, either per tenant
 * application or across all applications. A lock call builds the task key, takes an in-process
 * monitor for it and checks the stored key status. It then removes an orphaned row, inserts a new
 * one and returns the new row's id with the caller's key, or null when the key is held or the
 * insert fails. Release rebuilds the task key from the stored caller key, checks the id against it
 * and deletes the row under the same monitor. Each public method has an overload that opens and
 * disposes its own connection.
 */
using DataLayer;
using ServiceManager.Logging;
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Web;

namespace SaaS.WebUI
{
    public partial class SingleTaskController
    {
        /// <summary>
        /// Result of checking a task key's stored row: Exist blocks a new lock, and Orphaned leads
        /// to deleting the old row before inserting.
        /// </summary>
        private enum TaskKeyEnum
        {
            NotExist,
            Exist,
            Orphaned
        }
        /// <summary>
        /// Handle from a successful lock: Id is the inserted row's id and Key is the caller's key
        /// without any application suffix, which the release methods need to rebuild the task key.
        /// </summary>
        public class SingleTaskLock
        {
            public string Id { get; set; }
            public string Key { get; set; }
        }

        public static DateTime PoolStartDateTime { get; set; }

        /// <summary>
        /// Holds one monitor object per task key, used for both tenant and global keys, so the
        /// check-then-insert and delete steps are serialized among threads of this process; a
        /// monitor has no effect across processes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Object> TenantSyncObject = new ConcurrentDictionary<string, Object>();
        private static readonly LogAccess _logger = new LogAccess();


        public static SingleTaskLock TenantLockKey(string key, ISessionContext session, IConnection connection)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new Exception("Provide a valid key to create a lock on task");
            }
            // Tenant keys get the application id appended, e.g. key Nightly for application A1
            // becomes Nightly.A1.
            string taskKey = GetTaskKey(key, false, session);

            Object sObj = GetSyncObject(taskKey);

            SingleTaskLock oldLock;
            TaskKeyEnum taskKeyStatus;

            SingleTaskLock singleTaskLock;
            lock (sObj)
            {
                // The status check, orphan removal and insert all run under the monitor, so two
                // threads here cannot both see the key free and both insert.
                taskKeyStatus = GetKeyStatus(taskKey, connection, out oldLock);

                if (taskKeyStatus == TaskKeyEnum.Exist)
                {
                    // Null means the key is already held, and callers must treat it as not
                    // acquired.
                    return null;
                }

                if (taskKeyStatus == TaskKeyEnum.Orphaned)
                {
                    // The delete uses the old row's own id and key, as returned by the status
                    // check.
                    DeleteKey(oldLock.Id, oldLock.Key, session, connection);
                }

                singleTaskLock = new SingleTaskLock()
                {
                    Key = key,
                    Id = InsertKey(taskKey, session, connection)
                };
                // InsertKey returns an empty id on failure, which also surfaces as null.
                if (string.IsNullOrEmpty(singleTaskLock.Id))
                {
                    return null;
                }
            }

            return singleTaskLock;
        }

        /// <summary>
        /// Same as the three-argument form, using a connection that is disposed on return.
        /// </summary>
        public static SingleTaskLock TenantLockKey(string key, ISessionContext session)
        {
            using (DataLayer.Connection connection = new DataLayer.Connection(session))
            {
                return TenantLockKey(key, session, connection);
            }
        }

        /// <summary>
        /// A tenant lock must be released here, from a session with the same application id,
        /// because the task key is rebuilt from the stored key and that id.
        /// </summary>
        public static bool TenantReleaseKey(SingleTaskLock singleTaskLock, ISessionContext session, IConnection connection)
        {
            if (singleTaskLock == null)
            {
                throw new Exception("Invalid object. Please provide an object returned from TenantLockKey to release a lock on task");
            }

            bool ret = false;

            string taskKey = GetTaskKey(singleTaskLock.Key, false, session);

            // Throws rather than returning false when the stored id does not match the task key,
            // e.g. a handle from GlobalLockKey passed to this method.
            if (!GetKeyStatus(singleTaskLock.Id, taskKey, connection))
            {
                throw new Exception("Invalid object state. Please provide an object returned from TenantLockKey to release a lock on task");
            }

            lock (GetSyncObject(taskKey))
            {
                ret = DeleteKey(singleTaskLock.Id, taskKey, session, connection);

            }
            return ret;
        }

        public static bool TenantReleaseKey(SingleTaskLock singleTaskLock, ISessionContext session)
        {
            using (DataLayer.Connection connection = new DataLayer.Connection(session))
            {
                return TenantReleaseKey(singleTaskLock, session, connection);
            }
        }

        /// <summary>
        /// Same steps as TenantLockKey, except the key is used unchanged, so there is one holder
        /// for all applications using the table.
        /// </summary>
        public static SingleTaskLock GlobalLockKey(string key, ISessionContext session, IConnection connection)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new Exception("Provide a valid key to create a global lock on task");
            }

            string taskKey = GetTaskKey(key, true, session);

            Object sObj = GetSyncObject(taskKey);

            SingleTaskLock oldLock;
            TaskKeyEnum taskKeyStatus;

            SingleTaskLock singleTaskLock;
            lock (sObj)
            {
                taskKeyStatus = GetKeyStatus(taskKey, connection, out oldLock);

                if (taskKeyStatus == TaskKeyEnum.Exist)
                {
                    return null;
                }

                if (taskKeyStatus == TaskKeyEnum.Orphaned)
                {
                    DeleteKey(oldLock.Id, oldLock.Key, session, connection);
                }

                singleTaskLock = new SingleTaskLock()
                {
                    Key = key,
                    Id = InsertKey(taskKey, session, connection)
                };
                if (string.IsNullOrEmpty(singleTaskLock.Id))
                {
                    return null;
                }
            }

            return singleTaskLock;
        }

        public static SingleTaskLock GlobalLockKey(string key, ISessionContext session)
        {
            using (DataLayer.Connection connection = new DataLayer.Connection(session))
            {
                return GlobalLockKey(key, session, connection);
            }
        }

        /// <summary>
        /// Counterpart of GlobalLockKey, where the task key is the stored key unchanged.
        /// </summary>
        public static bool GlobalReleaseKey(SingleTaskLock singleTaskLock, ISessionContext session, IConnection connection)
        {
            if (singleTaskLock == null)
            {
                throw new Exception("Invalid object. Please provide an object returned from TenantLockKey to release a lock on task");
            }

            bool ret = false;

            string taskKey = GetTaskKey(singleTaskLock.Key, true, session);

            if (!GetKeyStatus(singleTaskLock.Id, taskKey, connection))
            {
                throw new Exception("Invalid object state to release a lock. Please provide an object returned from TenantLockKey to release a lock on task");
            }

            lock (GetSyncObject(taskKey))
            {
                ret = DeleteKey(singleTaskLock.Id, taskKey, session, connection);

            }
            return ret;
        }

        public static bool GlobalReleaseKey(SingleTaskLock singleTaskLock, ISessionContext session)
        {
            using (DataLayer.Connection connection = new DataLayer.Connection(session))
            {
                return GlobalReleaseKey(singleTaskLock, session, connection);
            }
        }

        private static string GetTaskKey(string key, bool globalLock, ISessionContext session)
        {
            if (globalLock)
            {
                return key;
            }
            else
            {
                return key + "." + session.ApplicationID();
            }
        }

        private static Object GetSyncObject(string taskKey)
        {
            // GetOrAdd hands every caller the same object for a key; if several threads race, only
            // one object is stored and that one is returned to all of them.
            return TenantSyncObject.GetOrAdd(taskKey, (k) => { return new Object(); });
        }

        private static string InsertKey(string taskKey, ISessionContext session, IConnection connection)
        {
            try
            {
                // The row records the task key, this machine's host name and the UTC time of
                // insertion.
                DateTime currentUTCTime = DateTime.UtcNow;
                DataLayer.Insert insert = new DataLayer.Insert("Bradalin_SingleTask", "", null);
                insert.SetValue("TaskKey", taskKey);
                insert.SetValue("HostName", Dns.GetHostName());
                insert.SetValue("LastModDateTime", currentUTCTime);
                insert.Connection = connection;
                insert.Execute();
                // After the insert, the row id is read back by its task key.
                return GetIdentity(taskKey, connection);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, and the empty string returned below tells the
                // lock methods that the insert failed.
                _logger.LogError(SubSystemID.EXECUTE_ACTION, LoggingContext.FromSessionContext(session), ex, $"Error Inserting single task key '{taskKey}':");
            }

            return "";
        }
    }
}
