using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using System.Data.SqlClient;
using MetaDataDefinition.Revisions;
using MetaDataDefinition.Revisions.Structure.ModelResults;
using SaaS.WebUI.Staging;

namespace SaaS.WebUI.Staging.src
{
    /// <summary>
    /// This class handles all the snapshot related functionality
    /// </summary>
    public class SnapshotManagement
    {
        private Microsoft.SqlServer.Management.Smo.Server server;
        public Microsoft.SqlServer.Management.Smo.Server Server
        {
            get { return server; }
            set { server = value; }
        }

        private ServerConnection serverConnection;
        public ServerConnection ServerConnection
        {
            get { return serverConnection; }
            set { serverConnection = value; }
        }

        private SqlConnection sqlConnection;
        public SqlConnection SqlConnection
        {
            get { return sqlConnection; }
            set { sqlConnection = value; }
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverCxn">Connection to the server containing the database</param>
        public SnapshotManagement(ServerConnection serverCxn)
        {
            Server = new Microsoft.SqlServer.Management.Smo.Server(serverCxn);
            ServerConnection = serverCxn;
            SqlConnection = new SqlConnection(serverCxn.ConnectionString);
        }

        public SnapshotManagement(SqlConnection sqlConnection)
        {
            SqlConnection = sqlConnection;
            ServerConnection = new ServerConnection(new Microsoft.Data.SqlClient.SqlConnection(SqlConnection.ConnectionString));
            Server = new Microsoft.SqlServer.Management.Smo.Server(ServerConnection);
        }

        /// <summary>
        /// Returns a list of all the Snapshots for a specific database server
        /// Note: this returns all of the snapshots related to the server, not just those related to a specific database
        /// </summary>
        /// <returns>A list of the database snapshot names</returns>
        public List<string> getSnapshotsList()
        {
            List<string> snapshotsList = new List<string>();

            try
            {
                foreach (Database db in server.Databases)
                {
                    if (db.IsDatabaseSnapshot)
                    {
                        snapshotsList.Add(db.Name);
                    }
                }

                return snapshotsList;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Finds the database that the snapshot belongs to
        /// </summary>
        /// <param name="ssName">The snapshot name</param>
        /// <returns>The name of the database</returns>
        public string FindBaseDBNameFromSnapshot(string ssName)
        {
            string baseDBName = string.Empty;

            try
            {
                foreach (Database database in Server.Databases)
                {
                    if (database.Name == ssName)
                    {
                        baseDBName = database.DatabaseSnapshotBaseName;
                        break;
                    }
                }

                return baseDBName;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This returns a list of all of the snapshot names that match the passed database name
        /// </summary>
        /// <param name="dbName">The name of the database</param>
        /// <returns>List of the snapshots associated with the database name</returns>
        public List<string> FindSnapshotsFromDBName(string dbName)
        {
            List<string> snapshots = new List<string>();

            foreach (Database d in Server.Databases)
            {
                if (d.Name.StartsWith(dbName))
                {
                    if (d.IsDatabaseSnapshot && d.DatabaseSnapshotBaseName == dbName)
                    {
                        snapshots.Add(d.Name);
                    }
                }
                else if (d.IsDatabaseSnapshot)
                {
                    if (d.DatabaseSnapshotBaseName == dbName)
                    {
                        snapshots.Add(d.Name);
                    }
                }
            }

            return snapshots;
        }
        
        /// <summary>
        /// Returns the latest snapshot for a specific database
        /// </summary>
        /// <param name="dbName">The name of the database</param>
        /// <returns>The name of the latest database snapshot</returns>
        public string FindLatestSnapshotFromDBName(string dbName)
        {
            string latestSnapshot = string.Empty;
            DateTime previousDate = DateTime.MinValue;

            foreach (Database d in Server.Databases)
            {
                if ((d.IsDatabaseSnapshot) && (d.DatabaseSnapshotBaseName == dbName))
                {
                    if (d.CreateDate > previousDate)
                    {
                        latestSnapshot = d.Name;
                        previousDate = d.CreateDate;
                    }
                }
            }

            return latestSnapshot;
        }

        /// <summary>
        /// Create a database snapshot 
        /// </summary>
        /// <param name="dbName">The name of the database to take a snapshot of</param>
        /// <param name="backupDirectory">The directory to place the backup in</param>
        /// <param name="suffix">This parameter determines how the snapshot will be named depending on the user's preference</param>
        public void createSnapshot(string dbName, string backupDirectory, string suffix)
        {
            try
            {
                Database db = new Database(Server, dbName);
                string snapshotName = dbName + "_snapshot_";

                // The user wants a time and date snapshot
                if (suffix == "datetime")
                {
                    snapshotName += String.Format("{0:MMddyyyy_hhmmsstt}", DateTime.Now);
                }
                else // The user wants a custom name snapshot
                {
                    snapshotName += suffix;
                }

                Database new_db = new Database(Server, snapshotName);
                db.Refresh();

                new_db.DatabaseSnapshotBaseName = db.Name;

                foreach (FileGroup fileGroup in db.FileGroups)
                {
                    new_db.FileGroups.Add(new FileGroup(new_db, fileGroup.Name));
                }

                foreach (FileGroup fileGroup in db.FileGroups)
                {
                    foreach (DataFile df in fileGroup.Files)
                    {
                        new_db.FileGroups[fileGroup.Name].Files.Add(new DataFile(new_db.FileGroups[fileGroup.Name],
                                    df.Name, backupDirectory + "\\" + snapshotName + "_" + df.Name + ".ss"));
                    }
                }

                new_db.Create();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This function drops the database snapshot
        /// </summary>
        /// <param name="snapshotName">The name of the snapshot to be deleted</param>
        internal void deleteSnapshot(string snapshotName)
        {
            try
            {
                foreach (Database db in Server.Databases)
                {
                    if (db.Name == snapshotName && db.IsDatabaseSnapshot == true)
                    {
                        Server.KillAllProcesses(snapshotName);
                        SqlConnection.ClearAllPools();

                        db.Drop();
                        break;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Delete all the associated snapshots for a specific database
        /// </summary>
        /// <param name="dbName">Database snapshot related to a specified database name</param>
        public void deleteAllSnapshotsOfDB(string dbName)
        {
            try
            {
                List<string> list = FindSnapshotsFromDBName(dbName);

                foreach (string snapshot in list)
                {
                    deleteSnapshot(snapshot);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// This function uses T-SQL script to restore a snapshot (Microsoft dosen't provide this 
        /// feature yet in SQL Operation Studio).
        /// </summary>
        /// <param name="snapshotName">The name of the snapshot to restore to</param>
        public void restoreSnapshot(string snapshotName)
        {
            try
            {
                string recoverOnDB = FindBaseDBNameFromSnapshot(snapshotName);

                Server.KillAllProcesses(recoverOnDB);
                SqlConnection.ClearAllPools();

                SqlCommand rSnapshot = new SqlCommand();
                rSnapshot.Connection = SqlConnection;
                rSnapshot.CommandText = String.Format("USE master;" + 
                    "RESTORE DATABASE [{0}] FROM DATABASE_SNAPSHOT = '{1}';", 
                    (recoverOnDB ?? string.Empty).Replace("]", "]]"), (snapshotName ?? string.Empty).Replace("'", "''"));

                if (SqlConnection.State != System.Data.ConnectionState.Open)
                {
                    SqlConnection.Open();
                }

                rSnapshot.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
