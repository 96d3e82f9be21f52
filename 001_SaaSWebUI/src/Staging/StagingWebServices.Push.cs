using System;
using System.Linq;
using DataLayer;
using SaaS.Administration.Manager;

namespace SaaS.WebUI.Staging
{
    public partial class StagingWebServices
    {
        /// <summary>
        /// Pushes the definitions of the tenant's staging instance to the tenant (production): the staging database is
        /// attached to the tenant's session, its definitions are read and applied to the tenant, overwriting what differs,
        /// and the staging history records the push.
        /// </summary>
        /// <param name="tenantSessionContext">Authenticated session of the tenant</param>
        public void PushStagingToProduction(ISessionContext tenantSessionContext)
        {
            StagingMgr.UpdateStagingStatus(tenantSessionContext, "Reading staging definitions", 10);
            DataRecord[] stagingDefinitions;
            using (var stagingSessionContext = new AttachedSessionContext(tenantSessionContext))
            {
                stagingDefinitions = DefinitionsUpdateManager.GetDefinitions(stagingSessionContext);
            }

            StagingMgr.UpdateStagingStatus(tenantSessionContext, "Applying staging definitions to production", 30);
            DefinitionsUpdateManager.ApplyDefinitionsToTarget(stagingDefinitions, tenantSessionContext, null, null);

            // the push completes the most recent staging instance's history record
            using (IConnection connection = new Connection(tenantSessionContext))
            {
                Query latest = new Query(null, connection);
                latest.AddTable(Table.HistoryTable.TableName);
                latest.AddField(Column.HistoryRecId.FieldName);
                latest.AddOrderBy(r => r.tf[Column.TimeBackupTaken.FieldName], MetaDataDefinition.OrderByDirection.Desc);
                string historyRecId = latest.Select(r => r.tf[Column.HistoryRecId.FieldName].GetString()).FirstOrDefault();

                Update history = new Update(Table.HistoryTable.TableName);
                history.Connection = connection;
                history.SetValue(Column.TimeRestoreToProductionCompleted.FieldName, DateTime.UtcNow);
                history.SetValue(Column.PushToProductionUserId.FieldName, tenantSessionContext.LoginID());
                history.AddWhere(r => r.tf[Column.HistoryRecId.FieldName] == historyRecId);
                history.Execute();
            }
        }
    }
}
