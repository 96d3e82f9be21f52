/*
 * Persists rolled-up service graphs inside one database transaction and logs failures. SaveRollup
 * flattens each group's node through dependent links, saves only nodes still marked dirty, and
 * commits once after every group. Any exception rolls back the whole transaction, logs which
 * services were affected and returns false. SaveServiceNode routes each transaction of a node to
 * the rollup or the plain update path, and Log records a message both in the application log and
 * as a row in the rollup log table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.src.CostItem
{
    public partial class CostItemRollupWriter
    {
        /// <summary>
        /// One logger instance is shared by all calls to Log.
        /// </summary>
        static readonly ServiceManager.Logging.LogAccess _logger = new ServiceManager.Logging.LogAccess();

        /// <summary>
        /// Save result of processing
        /// </summary>
        /// <param name="groupedServices"></param>
        /// <param name="sessionContext"></param>
        /// <param name="connection"></param>
        public static bool SaveRollup(List<ServiceNode> groupedServices, DataLayer.ISessionContext sessionContext, DataLayer.IConnection connection)
        {
            ITransaction transaction = null;
            // Tracks the group being saved so the catch block can name its services.
            ServiceNode currentService = null;
            try
            {
                transaction = connection.StartTransaction();
          
                foreach (var group in groupedServices)
                {
                    currentService = group;
                    var list = new List<ServiceNode>();
                    // Each group gets its own visited set, so a node shared by two groups is
                    // listed for both; the IsDirty filter decides whether it is written again.
                    CostItemRollupProcessor.FillCostItemNodeList(group, list, new HashSet<string>());
                    foreach (var item in list.Where(item => item.IsDirty))
                    {
                        SaveServiceNode(item, sessionContext, connection);
                    }                    
                }                

                transaction.Commit();
            }
            catch (Exception ex)
            {
                if (transaction != null)
                {
                    // Rollback undoes every group saved so far, not just the failing one, and runs
                    // before Log so the log insert is issued after it.
                    transaction.Rollback();
                }

                if (currentService != null)
                {
                    // Lists the names of all nodes reachable from the failing group except the
                    // group node itself, which is passed to Log and recorded in the service link
                    // columns instead.
                    string unprocessedServices = 
                        string.Join(", ", currentService.FlatList().Where(item => item.ID != currentService.ID)
                                                                   .Select(item => item.Name));
                    Log(
                        "EXCEPTION: Service(s): " 
                        + unprocessedServices
                        + " are not rolled up."
                        + Environment.NewLine
                        + ex.Message 
                        + Environment.NewLine 
                        + ex.StackTrace,
                        currentService, 
                        sessionContext, 
                        connection);
                }
                else
                {
                    Log("EXCEPTION: " + ex.Message + Environment.NewLine + ex.StackTrace, null, sessionContext, connection);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// If an update throws, SetDirty(false) is not reached and the node stays dirty; a node
        /// with no transactions is simply marked clean. The result is always true.
        /// </summary>
        private static bool SaveServiceNode(ServiceNode node, DataLayer.ISessionContext sessionContext, DataLayer.IConnection connection)
        {
            if (node.Transactions.Any())
            {
                foreach(var transaction in node.Transactions)
                {
                    if (transaction.IsRollupTransaction)
                    {
                        UpdateRollupTransaction(sessionContext, connection, node, transaction);
                    }
                    else
                    {
                        UpdateTransaction(sessionContext, connection, node, transaction);
                    }
                } // end foreach
            }
            node.SetDirty(false);
            return true;
        } // end SaveServiceNode

        /// <summary>
        /// The message is wrapped in a new Exception only to pass it to the application logger; it
        /// is not thrown. The row insert uses the caller's connection, and service and transaction
        /// columns are filled only when those arguments are non-null.
        /// </summary>
        public static void Log(string message, ServiceNode serviceNode, DataLayer.ISessionContext sessionContext, DataLayer.IConnection connection, TransactionEntry transactionEntry = null)
        {
            _logger.LogInfo(ServiceManager.Logging.SubSystemID.ITBUDGET, new ServiceManager.Logging.LoggingContext(sessionContext.ApplicationID()), new Exception(message));
            var logger = new ObjectInsert(sessionContext);
            logger.Connection = connection;
            logger.AddTable("Bradalin_ITFM_RollupLog#");
            // The record ID is a new GUID scoped to the session's application.
            var newId = ODB.NewGuid(sessionContext.ApplicationID());

            logger.SetValue("RecId", newId);
            logger.SetValue("CreatedBy", sessionContext.LoginID());
            logger.SetValue("CreatedDateTime", DateTime.Now);
            logger.SetValue("LastModBy", sessionContext.LoginID());
            logger.SetValue("LastModDateTime", DateTime.UtcNow);
            logger.SetValue("LogEntry", message);

            if (serviceNode != null)
            {
                logger.SetValue("ServiceLink_RecID", serviceNode.ID);
                logger.SetValue("ServiceLink_Category", "CI.Service");
                logger.SetValue("ServiceName", serviceNode.Name);
            }

            if (transactionEntry != null)
            {
                logger.SetValue("RollupServiceName", transactionEntry.ServiceName);
                logger.SetValue("AllocationPercent", transactionEntry.RollupAllocation);
                logger.SetValue("Value", transactionEntry.Value);
            }
            logger.Execute();
        } // end log
    }
}
