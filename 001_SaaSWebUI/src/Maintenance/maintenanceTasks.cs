/*
 * Runs long database maintenance jobs for one application on a background thread and lets callers
 * poll their progress. A MaintenanceTask subclass does its work in RunInternal and writes progress
 * to LogWriter. Run registers the task in a static table under a new id and starts the thread.
 * TryRun records the final state and error. CheckProgress looks up the id and returns a TaskStatus
 * with the state, the error and only the log text written since the previous poll. The three
 * subclasses check metadata definitions, sync the database schema with metadata and upgrade system
 * tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DataLayer;
using SaaS.WebUI.Management;
using SystemTableUpgrade;
using SaaS.WebUI.Context;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.Maintenance
{
    /// <summary>
    /// Snapshot returned to a poller; Log holds only text written since the last CheckProgress for
    /// the same task.
    /// </summary>
    public class TaskStatus
    {
        public string AppId;
        public string Status;
        public string Log;
        public TaskType TaskType;
        public string ErrorMessage;
    }

    abstract class MaintenanceTask
    {

        /// <summary>
        /// Shared by all tasks and guarded by locking on itself; nothing in this class removes an
        /// entry, so every started task stays reachable by its id.
        /// </summary>
        static Dictionary<string, MaintenanceTask> _Tasks = new Dictionary<string, MaintenanceTask>();
        string _ErrorMessage;
        MemoryStream _MemoryStream;
        public StreamWriter LogWriter;
        internal Stream LogStream;
        /// <summary>
        /// Character offset into the decoded log up to which CheckProgress has already reported.
        /// </summary>
        internal int LogPosition;
        /// <summary>
        /// Defaults to Running, the first enum member, so a poll that arrives before TryRun begins
        /// already reports Running.
        /// </summary>
        StateEnum _State;
        internal string AppId;
        internal TaskType TaskType;

        public enum StateEnum
        {
            Running, Ok, Failed
        }

        internal abstract void RunInternal();

        public StateEnum State
        {
            get
            {
                // Locks on the task instance because the worker thread writes the state while
                // poller threads read it.
                lock (this)
                {
                    return _State;
                }
            }
            set
            {
                lock (this)
                {
                    _State = value;
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                lock (this)
                {
                    return _ErrorMessage;
                }
            }
            set
            {
                lock (this)
                {
                    _ErrorMessage = value;
                }
            }
        }

        internal ConnectionParams connectionParams;
        internal ISessionContext context;

        /// <summary>
        /// Authenticates for appId and prepares connection parameters and a session context before
        /// anything runs, so an unauthorized caller gets the exception from the constructor rather
        /// than a failed task.
        /// </summary>
        internal MaintenanceTask(string appId)
        {
            _MemoryStream = new MemoryStream();
            LogStream = Stream.Synchronized(_MemoryStream);
            LogPosition = 0;
            LogWriter = new StreamWriter(LogStream);
            // Pushes each write through to the memory stream at once, so AllLog sees progress
            // without the writer being flushed or closed.
            LogWriter.AutoFlush = true;
            AppId = appId;
            var sessionInfo = ManagementInstance.AuthenticateAPI(appId, false);
            if (sessionInfo == null || string.IsNullOrEmpty(sessionInfo.LoginId))
            {
                throw new Exception("Client IP is not authorized");
            }
            connectionParams = ODB.GetConnectionParams(sessionInfo.TenantId, sessionInfo.SessionId);
            connectionParams.TenantId = sessionInfo.TenantId;
            context = new SaaS.WebUI.SessionContext(sessionInfo);

        }

        internal string AllLog()
        {
            lock (_MemoryStream)
            {
                // GetBuffer returns the whole internal array, which may be longer than the data,
                // so decoding stops at Position; UTF-8 matches the StreamWriter's default
                // encoding.
                return Encoding.UTF8.GetString(_MemoryStream.GetBuffer(), 0, (int)_MemoryStream.Position);
            }
        }

        public string Run()
        {
            string taskId = ODB.NewGuid(AppId);
            lock (_Tasks)
            {
                // A duplicate id would make Dictionary.Add throw here, before the thread is
                // started.
                _Tasks.Add(taskId, this);
            }
            // The task is registered before its thread starts; a thread created this way is a
            // foreground thread by default.
            Thread thread = new Thread(ThreadProc);
            thread.Start(this);
            return taskId;
        }

        public static void ThreadProc(object o)
        {
            ((MaintenanceTask)o).TryRun();
        }

        public void TryRun()
        {
            State = StateEnum.Running;
            try
            {
                RunInternal();
                State = StateEnum.Ok;
            }
            catch (Exception e)
            {
                // Builds the message innermost first: an outer "Load failed" wrapping an inner
                // "Timeout" becomes "Timeout\r\nLoad failed".
                string msg = e.Message;
                while (e.InnerException != null)
                {
                    e = e.InnerException;
                    msg = e.Message + "\r\n" + msg;
                }
                // Set before State becomes Failed, so a poller that reads Failed also sees the
                // message.
                ErrorMessage = msg;
                State = StateEnum.Failed;
            }
        }

        /// <summary>
        /// Returns null for an unknown id. Each poll decodes the full log, returns the part after
        /// LogPosition, then moves LogPosition to the end. If the log is 40 characters at the first
        /// poll and 55 at the next, the polls return characters 0 to 39 and then 40 to 54.
        /// </summary>
        public static TaskStatus CheckProgress(string taskId)
        {
            MaintenanceTask task;
            TaskStatus status = null;
            bool found;
            lock (_Tasks)
            {
                found = _Tasks.TryGetValue(taskId, out task);
            }
            if (found)
            {
                string log = task.AllLog();
                status = new TaskStatus
                {
                    AppId = task.AppId,
                    Status = task.State.ToString(),
                    ErrorMessage = task.ErrorMessage,
                    TaskType = task.TaskType,
                    Log = log.Substring(task.LogPosition),
                };
                task.LogPosition = log.Length;
            }
            return status;
        }
    }

    class CheckAppMetadataIntegirtyTask : MaintenanceTask
    {
        internal CheckAppMetadataIntegirtyTask(string appId)
            : base(appId)
        {
            TaskType = TaskType.CheckIntegrity;
        }

        /// <summary>
        /// Validates each row of Frs_def_tables in turn. A row writes its "Check" text without a
        /// newline, then OK, or Failed with the message. A bad definition, including JSON that
        /// fails to deserialize, is logged and the loop continues. Only errors from the query or
        /// connection end the task as Failed.
        /// </summary>
        internal override void RunInternal()
        {
            using (IConnection connection = new Connection(connectionParams))
            {
                Query metadataQuery = new Query(null) { Connection = connection };
                metadataQuery.AddTable("Frs_def_tables");
                metadataQuery.AddFields("DesignerName", "TableRef", "Definition");
                foreach (Record r in metadataQuery)
                {
                    var designerName = (string)r.tf["DesignerName"];
                    LogWriter.Write(string.Format("Check {0} business object", designerName));
                    try
                    {
                        var tableRef = (string)r.tf["TableRef"];
                        SaaS.WebUI.AdminUI.Controllers.BusinessObjectValidator.Validate(JsonReadWrite.JsonObject.JsonToObject<MetaDataDefinition.Revisions.R1.TableMetaData>((string)r.tf["Definition"]), context, connection);
                        LogWriter.WriteLine(".................................... OK");
                    }
                    catch (Exception e)
                    {
                        LogWriter.WriteLine(".................................... Failed :");
                        LogWriter.WriteLine(e.Message);
                    }
                }
                LogWriter.WriteLine("Checking is finished");
            
            }
        }
    }

    class SyncDBWithMetaDataTask : MaintenanceTask
    {
        internal SyncDBWithMetaDataTask(string appId)
            : base(appId)
        {
            TaskType = TaskType.SyncDBWithMetadata;
        }

        internal override void RunInternal()
        {
            using (Connection connection = new Connection(connectionParams))
            {
                SyncDbWithMetadata(connection, LogWriter);
            }
        }

        private void SyncDbWithMetadata(IConnection connection, TextWriter logWriter)
        {
            logWriter.WriteLine("syncing DB with metadata. this may require a few minutes.");
            // Errors are listed before warnings.
            DataLayer.DbMaintenance.DBMaintain.SyncResult result = DataLayer.DbMaintenance.DBMaintain.SyncDbSctructure(context, connection);
            if (result.Errors.Count() != 0)
            {
                logWriter.WriteLine("Error list:");
                foreach (var error in result.Errors)
                {
                    logWriter.WriteLine(error);
                }
            }

            if (result.Warnings.Count() != 0)
            {
                logWriter.WriteLine("Warnings:");
                foreach (var warning in result.Warnings)
                {
                    logWriter.WriteLine(warning);
                }
            }
            
            // Nothing is thrown on sync errors, so the task still ends as Ok; the errors appear
            // only in the log.
            if (result.Errors.Count() != 0)
            {
                return;
            }
            else
            {
                logWriter.WriteLine("DB synced with metadata");
            }
        }
    }
    class SystemTableUpgradeTask : MaintenanceTask
    {
        internal SystemTableUpgradeTask(string appId)
            : base(appId)
        {
            TaskType = TaskType.Upgrade;
        }

        internal override void RunInternal()
        {
            using (Connection connection = new Connection(connectionParams))
            {
                // CreatePatchLog is handed to the upgrade as a callback.
                Upgrade.UpgradeDB(AppId, connection, LogWriter, true, CreatePatchLog);
            }
        }

        /// <summary>
        /// Builds one patch-log record with null record ids, PatchTime equal to endTime and UTC
        /// creation and modification stamps, then sends it to the configuration service for
        /// tenantId. A failed call is logged as an error, and a failure of that logging is
        /// swallowed, so exceptions from the service call never escape to the upgrade.
        /// </summary>
        public static void CreatePatchLog(string tenantId, string loginId, string packageName, string patchName, int patchIndex, string[] warnings, string[] errors, DateTime startTime, DateTime endTime)
        {
            var patchLog = new CentralConfig.Contract.PatchLog()
            {
                RecId = null,
                TenantRecId = null,
                PackageName = packageName,
                PatchName = patchName,
                PatchIndex = patchIndex,
                PatchTime = endTime,
                PatchStartTime = startTime,
                PatchFinishTime = endTime,
                WarningMessage = warnings,
                ErrorMessage = errors,
                CreatedBy = loginId,
                CreatedDateTime = DateTime.UtcNow,
                LastModBy = loginId,
                LastModDateTime = DateTime.UtcNow,
                ReadOnly = false,
            };
            try
            {
                ServiceManager.Service.Common.ServiceFactory.GetService<CentralConfig.Contract.IConfigServiceAPI>().PatchLog(tenantId, new[] { patchLog });
            }
            catch(Exception exc)
            {
                try {
                    new ServiceManager.Logging.LogAccess().LogError(ServiceManager.Logging.SubSystemID.DATALAYER, ServiceManager.Logging.LoggingContext.FromParameters(null, loginId, "Admin", null), exc,
                    "Failed to log metadata patch event to Central Config's patch log", null);
                } catch { }
            }
        }

    }
}
