/*
 * Builds a staging copy of a tenant's production SQL Server database and records it in the
 * tenant's configuration. The constructor captures connection details, a backup folder and the
 * caller's session identity. GetServerInfo must run next, because every SQL step reads the
 * SourceServer and TargetServer it fills. Through SMO, CleanOutStaging drops the old staging
 * database, BackupProduction writes a full backup file, and RestoreBackupIntoStaging restores that
 * file under the staging name. The remaining methods pass the captured session values to the
 * configuration service or tenantDBAccess to mark, lock and prepare the staging tenant and its
 * reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using System.Security.Principal;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Sdk.Sfc;
using Microsoft.SqlServer.Management.Smo;
using System.Data.SqlClient;
using System.Data.Sql;
using SaaS.WebUI.Management;
using SaaS.WebUI.Staging.src;
using ServiceManager.Logging;
using CentralConfig.Contract;
using DataLayer;

namespace SaaS.WebUI.Staging
{
    /// <summary>
    /// One instance serves one staging run in order: BackupProduction sets backupCreationTime for
    /// UpdateStagingHistoryRecord, and RestoreBackupIntoStaging sets stagingSessionContext for the
    /// email and user steps.
    /// </summary>
    public class CreateStagingInstance
    {
        string sourceServerName = String.Empty;
        string sourceDBName = String.Empty;
        string sourceDBUserName = String.Empty;
        string sourceDBPassword = String.Empty;
        string targetServerName = String.Empty;
        string targetDBName = String.Empty;
        /// <summary>
        /// Starts as the backup location passed in; GetServerInfo replaces it with the result of
        /// setBackupFileName, and that path is then used by both the backup and the restore.
        /// </summary>
        string tempBackupFilename = String.Empty;

        ISessionContext tenantSessionContext;
        IConfigServiceAPI configApi;
        ISessionContext stagingSessionContext;
        /// <summary>
        /// The same constructor value as tempBackupFilename, but with a trailing backslash;
        /// restored data files, log files and snapshots are all placed under it.
        /// </summary>
        string backupDirectory;
        string tenantRecordId;
        DateTime backupCreationTime;

        Dictionary<string, object> tenantRecordValues = new Dictionary<string, object>();
        Dictionary<string, object> stagingColumnValues = new Dictionary<string, object>();

        public CreateStagingInstance() { }

        public CreateStagingInstance(string sourceServerName, string sourceDBName, string sourceUserName, string sourcePassword,
            string targetServerName, string targetDBName, string tempBackupFilename,
            ISessionContext tenantSessionContext, ISessionContext stagingSessionContext, IConfigServiceAPI configApi)
        {
            this.sourceServerName = sourceServerName;
            this.sourceDBName = sourceDBName;
            this.sourceDBUserName = sourceUserName;
            this.sourceDBPassword = sourcePassword;
            this.targetServerName = targetServerName;
            this.targetDBName = targetDBName;
            this.tempBackupFilename = tempBackupFilename;
            // Plain string concatenation builds file names from this folder, so the separator is
            // added when missing: a value of D:\Backups becomes D:\Backups\. The value must be
            // non-null, or EndsWith throws.
            this.backupDirectory = tempBackupFilename;
            if (!this.backupDirectory.EndsWith("\\"))
            {
                this.backupDirectory += "\\";
            }
            this.tenantSessionContext = tenantSessionContext;
            this.stagingSessionContext = stagingSessionContext;
            // The tenant's ApplicationID is the record key passed to every configuration-service
            // call below.
            this.tenantRecordId = tenantSessionContext.ApplicationID();
            this.configApi = configApi;

            // These session values are read once here and then sent unchanged with each
            // configuration call, so they reflect the session that built the instance.
            this.SessionId = tenantSessionContext.SessionId();
            this.CurrentRole = tenantSessionContext.CurrentRole();
            this.LoginId = tenantSessionContext.LoginID();
            this.BuildVersion = ManagementUtils.GetBuildVersion();
        }

        /* Must be set via constructor */
        string SessionId { get; set; }
        string CurrentRole { get; set; }
        string LoginId { get; set; }
        string BuildVersion { get; set; }

        public ServerInfo SourceServer { get; set; }
        public ServerInfo TargetServer { get; set; }
        public string BackupFileName { get; set; }

        /// <summary>
        /// With a backupDirectory of D:\Backups\ and a database named Tenant_Stg, this returns
        /// D:\Backups\Tenant_Stg.mdf; the log name below follows the same rule with .ldf.
        /// </summary>
        public string GetNewStagingDBFileName(ServerInfo stagingInfo)
        {
            return backupDirectory + stagingInfo.DatabaseName + ".mdf";
        }
        public string GetNewStagingLogFileName(ServerInfo stagingInfo)
        {
            return backupDirectory + stagingInfo.DatabaseName + ".ldf";
        }

        /// <summary>
        /// The source comes straight from the constructor fields. StagingUtilities derives the
        /// target server and database names from the target values, which may be empty, and the
        /// source values. The target reuses the source credentials.
        /// </summary>
        public void GetServerInfo()
        {
            try
            {
                ServerInfo sourceServerInfo = new ServerInfo(sourceServerName, sourceDBName, sourceDBUserName, sourceDBPassword);

                ServerInfo stagingServerInfo = new ServerInfo(StagingUtilities.setTargetServerName(this.targetServerName, this.sourceServerName),
                    StagingUtilities.setTargetDBName(this.targetDBName, this.sourceDBName), sourceDBUserName, sourceDBPassword);

                tempBackupFilename = StagingUtilities.setBackupFileName(this.tempBackupFilename, this.sourceDBName);

                this.SourceServer = sourceServerInfo;
                this.TargetServer = stagingServerInfo;

                WindowsIdentity identity = System.Security.Principal.WindowsIdentity.GetCurrent();
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Snapshots are removed first because SQL Server refuses to drop a database that still has
        /// snapshots. If the staging database is absent, only the snapshot cleanup happens and no
        /// error is raised.
        /// </summary>
        public void CleanOutStaging()
        {
            string targetDBName = this.TargetServer.DatabaseName;
            try
            {
                ServerConnection conn = new ServerConnection(TargetServer.ServerName, TargetServer.UserName, TargetServer.Password);
                Server targetServer = new Server(conn);
                SnapshotManagement sManagement = new SnapshotManagement(conn);
                sManagement.deleteAllSnapshotsOfDB(targetDBName);
                if (targetServer.Databases.Contains(targetDBName))
                {
                    // Killing open sessions first keeps Drop from failing on connections to the
                    // database.
                    targetServer.KillAllProcesses(targetDBName);
                    targetServer.Databases[targetDBName].Drop();
                }
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        public void BackupProduction()
        {
            try
            {
                // The source server is reached with TargetServer's credentials; GetServerInfo
                // copies the source credentials into TargetServer, so both pairs hold the same
                // values.
                ServerConnection serverConnection = new ServerConnection(this.SourceServer.ServerName, TargetServer.UserName, TargetServer.Password);
                Server sourceServer = new Server(serverConnection);

                Microsoft.SqlServer.Management.Smo.RecoveryModel model = sourceServer.Databases[this.SourceServer.DatabaseName].RecoveryModel;

                Backup backup = new Backup
                {
                    Action = BackupActionType.Database,
                    BackupSetDescription = "Full backup of source database",
                    BackupSetName = "source database Backup"
                };

                backup.Database = this.SourceServer.DatabaseName;
                this.BackupFileName = tempBackupFilename;
                BackupDeviceItem backupDeviceItem = new BackupDeviceItem(this.tempBackupFilename, DeviceType.File);

                backup.Devices.Add(backupDeviceItem);
                // Initialize overwrites any backup sets already in the file, so the later restore
                // reads only this backup.
                backup.Initialize = true;
                backup.Incremental = false;
                backup.ExpirationDate = new DateTime(2006, 10, 5);
                backup.LogTruncation = BackupTruncateLogType.NoTruncate;
                backup.SqlBackup(sourceServer);

                // Taken in UTC after SqlBackup returns. UpdateStagingHistoryRecord records it, and
                // it keeps its default value if no backup has run.
                this.backupCreationTime = DateTime.UtcNow;
                backup.Devices.Remove(backupDeviceItem);
            }
            catch (Exception exp)
            {
                string message = exp.Message;
                throw exp;
            }
        }

        /// <summary>
        /// The backup's recorded physical paths belong to the source, so each file is mapped to a
        /// new path under backupDirectory before the restore. The staging copy then gets its own
        /// files.
        /// </summary>
        public void RestoreBackupIntoStaging()
        {
            Restore SQLRestore = new Microsoft.SqlServer.Management.Smo.Restore();
            string errorMessage = string.Empty;
            try
            {
                ServerConnection conn = new ServerConnection(TargetServer.ServerName, TargetServer.UserName, TargetServer.Password);
                Server targetServer = new Server(conn);

                // With NoRecovery false, the restored database is recovered and left online.
                SQLRestore.NoRecovery = false;

                BackupDeviceItem backDeviceItem = new BackupDeviceItem(tempBackupFilename, DeviceType.File);

                SQLRestore.Devices.Add(backDeviceItem);
                // Each row describes one file in the backup; LogicalName, PhysicalName and Type
                // drive the relocation below.
                DataTable DataTable = SQLRestore.ReadFileList(targetServer);
                bool primaryDataFileRelocated = false;

                foreach (DataRow dr in DataTable.Rows)
                {   //relocate data and log files for target server
                    string backUplogicalName = dr["LogicalName"].ToString();
                    string backupPhysicalName = dr["PhysicalName"].ToString();
                    string backupFileType = dr["Type"].ToString();
                    string localPhysicalName = "";

                    // Type codes follow SQL Server's backup file list: L log, D data, F full-text
                    // catalog, S FILESTREAM-style container.
                    if (backupFileType == "L")
                    {
                        localPhysicalName = GetNewStagingLogFileName(this.TargetServer);
                    }
                    else if (backupFileType == "D")
                    {
                        // The first data row gets the .mdf name, and later ones get .ndf names.
                        // For example, a logical name of Archive with database Tenant_Stg gives
                        // D:\Backups\Tenant_Stg_Archive.ndf.
                        if (!primaryDataFileRelocated)
                        {
                            localPhysicalName = GetNewStagingDBFileName(TargetServer);
                            primaryDataFileRelocated = true;
                        }
                        else
                        {
                            localPhysicalName = backupDirectory + TargetServer.DatabaseName + "_" + backUplogicalName + ".ndf";
                        }
                    }
                    else if (backupFileType == "F" || backupFileType == "S")
                    {
                        localPhysicalName = backupDirectory + TargetServer.DatabaseName + "_" + backUplogicalName;
                    }
                    else
                    {
                        // An unknown file type stops the method before SqlRestore runs, so nothing
                        // is restored.
                        throw new Exception("Can't determine data file type");
                    }

                    SQLRestore.RelocateFiles.Add(new Microsoft.SqlServer.Management.Smo.RelocateFile(backUplogicalName, localPhysicalName));
                }
                SQLRestore.Database = TargetServer.DatabaseName;
                SQLRestore.SqlRestore(targetServer);
                // Pooled connections opened to the dropped database are discarded, so later
                // connections start fresh against the restored copy.
                SqlConnection.ClearAllPools();

                // Replaces whatever staging context the constructor received (the web service
                // passes null). TurnOffInboundEmailForUsers and DisableNonAdminUsers depend on
                // this assignment, so they must run after the restore.
                stagingSessionContext = new AttachedSessionContext(tenantSessionContext);
            }
            catch (Microsoft.SqlServer.Management.Smo.SmoException exp)
            {
                errorMessage = exp.Message;
                throw exp;
            }
            catch (Exception exp)
            {
                errorMessage = exp.Message;
                throw exp;
            }
            finally
            {
                if (errorMessage.CompareTo(String.Empty) == 0)
                {
                    errorMessage = "success";
                }
            }
        }

        public void UpdateStagingHistoryRecord()
        {
            SaveAndActionResponse rec = new SaveAndActionResponse();
            try
            {
                // Writes a history entry for the current user with backupCreationTime, so
                // BackupProduction must run first for a real timestamp.
                tenantDBAccess.createStagingHistory(StagingUtilities.getCurrentUser(tenantSessionContext), tenantSessionContext, this.backupCreationTime);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        //Set Tenant Record Columns
        public void UpdateTenantRecord()
        {
            SaveAndActionResponse rec = new SaveAndActionResponse();
            try
            {
                // The configuration service sets the staging columns on the tenant record;
                // ClearTenantRecord below calls the matching clear with the same arguments.
                configApi.SetStagingInstanceColumnsInTenantRecord(tenantRecordId, LoginId, CurrentRole, SessionId, BuildVersion);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        public void ClearTenantRecord()
        {
            SaveAndActionResponse rec = new SaveAndActionResponse();
            try
            {
                configApi.ClearStagingInstanceColumnsInTenantRecord(tenantRecordId, LoginId, CurrentRole, SessionId, BuildVersion);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        //Set StagingInMaintenanceMode False
        public void SetLockoutModeFalse()
        {
            try
            {
                // Sets the staging maintenance flag to false; SetLockoutModeTrue is the same call
                // with true.
                configApi.SetStagingIsInMaintenanceMode(tenantRecordId, LoginId, CurrentRole, SessionId, BuildVersion, false);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
        //Turn on offline mode
        public void SetLockoutModeTrue()
        {
            try
            {
                configApi.SetStagingIsInMaintenanceMode(tenantRecordId, LoginId, CurrentRole, SessionId, BuildVersion, true);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        private void DisableOutboundEmail_ExecuteCode(object sender, EventArgs e)
        {
        }

        //Turn off inbound email 
        public void TurnOffInboundEmailForUsers()
        {
            try
            {
                // Reads the email configuration record ids from the staging database, not
                // production, and then switches off inbound email for exactly those ids.
                List<string> tenantEmailConfigRecIds = tenantDBAccess.getTenantEmailConfigRecIds(stagingSessionContext);
                tenantDBAccess.turnOffInboundEmailForUsers(stagingSessionContext, tenantEmailConfigRecIds);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        //Disable all non-admin users in Staging
        internal void DisableNonAdminUsers()
        {
            try
            {
                // The user table name comes from IdentityStore for the staging context. Every
                // record id returned by getAllUsers for that table is then passed to
                // disableAllUsers.
                string sysUserTableName = new IdentityStore(stagingSessionContext).CurrentUserTableName;
                List<string> recIds = tenantDBAccess.getAllUsers(stagingSessionContext, sysUserTableName);
                tenantDBAccess.disableAllUsers(stagingSessionContext, recIds, sysUserTableName);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
 
        private void SetGlobalStagingVariable_ExecuteCode(object sender, EventArgs e)
        {
        }

        private void DisableWebServiceCalls_ExecuteCode(object sender, EventArgs e)
        {
        }

        public void CreateProductionSnapshot()
        {
            string snapshotName = "OnStagingCreation";
            try
            {
                ServerConnection SQLConnection = new ServerConnection(SourceServer.ServerName, TargetServer.UserName, TargetServer.Password);
                SnapshotManagement sshotManagement = new SnapshotManagement(SQLConnection);
                // The old snapshot is removed by its composed name (for example,
                // Sales_snapshot_OnStagingCreation for database Sales) before a new one is
                // created, so rerunning the step replaces it instead of colliding.
                sshotManagement.deleteSnapshot(sourceDBName + "_snapshot_" + snapshotName);
                sshotManagement.createSnapshot(sourceDBName, backupDirectory, snapshotName);
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        //Create Staging Snapshot (snapshot of Staging database is updated as each milestone is completed in the Staging instance)
        public void CreateStagingSnapshot()
        {
            try
            {
                ServerConnection SQLConnection = new ServerConnection(TargetServer.ServerName, TargetServer.UserName, TargetServer.Password);
                SnapshotManagement SQLSnapshot = new SnapshotManagement(SQLConnection);
                // The snapshot is created on the staging database with the fixed name argument
                // "datetime".
                SQLSnapshot.createSnapshot(TargetServer.DatabaseName, backupDirectory, "datetime");
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        public void ProvisionReports()
        {
            // The report details and staging tenant id both come from the configuration service.
            // StagingReportProvision does the work, and DeprovisionReports uses the same inputs.
            var reportProvisionInfo = configApi.GetReportProvisionInfo(tenantRecordId, LoginId, CurrentRole, SessionId, BuildVersion);
            var stagingTenantId = configApi.StagingTenantApplicationId(tenantRecordId);
            var provision = new StagingReportProvision(reportProvisionInfo, stagingTenantId);
            provision.provisionReport();
        }
        
        public void DeprovisionReports()
        {
            var reportProvisionInfo = configApi.GetReportProvisionInfo(tenantRecordId, LoginId, CurrentRole, SessionId, BuildVersion);
            var stagingTenantId = configApi.StagingTenantApplicationId(tenantRecordId);
            var provision = new StagingReportProvision(reportProvisionInfo, stagingTenantId);
            provision.DeprovisionReport();
        }
    }
    /// <summary>
    /// Holds the connection details for one server and database. The password is kept as a plain
    /// string property.
    /// </summary>
    public class ServerInfo
    {
        public ServerInfo(string serverName, string dbName, string userName, string password)
        {
            ServerName = serverName;
            DatabaseName = dbName;
            UserName = userName;
            Password = password;
        }

        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Holds a staging status snapshot. The push time is nullable, so it can be left unset when no
    /// push to production has been recorded.
    /// </summary>
    public class StagingInfo
    {
        public bool IsErrorMessage { get; set; }
        public string Status { get; set; }
        public DateTime TimeStagingCreated { get; set; }
        public string StagingCreatedBy { get; set; }
        public DateTime? TimeStagingPushedToProduction { get; set; }
        public string StagingPushedBy { get; set; }
        public string StagingInstanceName { get; set; }
        public bool IsStagingEnvironment { get; set; }
        public StagingInfo()
        {
        }
    }
}
