/*
 * Static helpers that work on the tenant database through a staging session context. One inserts a
 * row into the staging history table. The other two read RecIds, one of mailboxes whose email
 * listener is on and one of users not marked disabled. Each helper opens its own Connection in a
 * using block, so the connection is disposed when the helper ends, and every exception is passed
 * on to the caller.
 */
using System;
using System.Collections.Generic;
using System.Web;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using MetaDataDefinition.Revisions.R1.Staging;
using System.Data.SqlClient;
using SaaS.WebUI.StagingTableLogic;

namespace SaaS.WebUI.Staging
{
    public partial class tenantDBAccess
    {
        /// <summary>
        /// This method puts a record in the staging history table of the tenant database.
        /// </summary>
        /// <param name="creatorUserId">The userId of the person who chose to create the staging branch.</param>
        /// <param name="stagingSessionContext">The staging session context of the running Web UI.</param>
        internal static void createStagingHistory(string creatorUserId, ISessionContext stagingSessionContext, DateTime backupCreationTime)
        {
            SaveAndActionResponse recordingStagingHistoryOperation = new SaveAndActionResponse();

            Dictionary<string, object> recordId = new Dictionary<string, object>();

            try
            {
                using (IConnection conn = new Connection(stagingSessionContext))
                {
                    conn.Open();

                    // A new RecId is made on each call, so every call adds a new history row
                    // rather than updating an existing one.
                    string newHistoryGuid = ODB.NewGuid(conn.ApplicationID);

                    Insert historyInsert = new Insert("Frs_ops_staging_history");
                    historyInsert.Connection = conn;
                    historyInsert.Values.Add("RecId", newHistoryGuid);
                    historyInsert.Values.Add("TimeBackupTaken", backupCreationTime);
                    historyInsert.Values.Add("CreateStagingUserId", creatorUserId);

                    // When the session id is null or empty, a fixed text is stored in its place,
                    // so CreateStagingSessionId never receives an empty value.
                    if (String.IsNullOrEmpty(stagingSessionContext.SessionId()))
                    {
                        historyInsert.Values.Add("CreateStagingSessionId", "need_a_real_session_id_here");
                    }
                    else
                    {
                        historyInsert.Values.Add("CreateStagingSessionId", stagingSessionContext.SessionId());
                    }

                    // Runs the insert while conn is still open inside the using block.
                    historyInsert.Execute();
                }

                return;
            }
            catch (Exception er)
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the RecIds of TenantEmailMailbox# rows whose EnableEmailListener is true. If the
        /// table's metadata cannot be found, no query runs and an empty list is returned.
        /// </summary>
        internal static List<string> getTenantEmailConfigRecIds(ISessionContext stagingSessionContext)
        {
            List<string> returnList = new List<string>();
            ITableMetaData teTableMetaData = Meta.Readonly.Get<ITableMetaData>("TenantEmailMailbox#", stagingSessionContext);

            if (teTableMetaData != null)
            {
                string resultCountMessage = string.Empty, resultMessage = string.Empty, keyVALUE = string.Empty;

                try
                {
                    ObjectQuery teQuery = new ObjectQuery(stagingSessionContext);
                    teQuery.AddTable("TenantEmailMailbox#");
                    teQuery.AddField("TenantEmailMailbox#", "RecId");
                    teQuery.AddField("TenantEmailMailbox#", "UserName");
                    teQuery.AddField("TenantEmailMailbox#", "EnableEmailListener");
                    using (Connection conn = new Connection(stagingSessionContext))
                    {
                        teQuery.Connection = conn;
                        foreach (Record teRec in teQuery)
                        {
                            // Fields come back under the table name without "#", as
                            // "TenantEmailMailbox.RecId". A null listener flag counts as not
                            // enabled, so a row with null or false is skipped.
                            if (!teRec.tf["TenantEmailMailbox.EnableEmailListener"].IsNull() && (bool)teRec.tf["TenantEmailMailbox.EnableEmailListener"] == true)
                            {
                                returnList.Add((string)teRec.tf["TenantEmailMailbox.RecId"]);
                            }
                        }  
                    }

                }
                catch (Exception ex)
                {
                    throw;
                }
            }

            return returnList;
        }

        /// <summary>
        /// Returns the RecIds of rows in the caller-named user table whose Disabled flag is not
        /// true.
        /// </summary>
        internal static List<string> getAllUsers(ISessionContext stagingSessionContext, string currentUserTableName)
        {
            List<string> returnList = new List<string>();
            string resultCountMessage = string.Empty, resultMessage = string.Empty;

            try
            {
                Query teQuery = new Query();
                teQuery.AddTable(new Query.Table(currentUserTableName));
                teQuery.AddFields("Disabled", "RecId");

                using (Connection conn = new Connection(stagingSessionContext))
                {
                    teQuery.Connection = conn;

                    foreach (Record teRec in teQuery)
                    {
                        bool Disabled = false;
                        // A null Disabled counts as enabled, so that user is included. For
                        // example, rows with null, false and true give two RecIds.
                        if (teRec.tf["Disabled"].IsNull())
                        {
                            Disabled = false;
                        }
                        else
                        {
                            Disabled = (bool)teRec.tf["Disabled"];
                        }

                        if (Disabled == false)
                        {
                            returnList.Add((string)teRec.tf["RecId"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return returnList;
        }
    }
}
