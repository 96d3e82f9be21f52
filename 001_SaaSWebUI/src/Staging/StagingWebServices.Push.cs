using System;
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

            using (IConnection connection = new Connection(tenantSessionContext))
            {
                Update history = new Update(Table.HistoryTable.TableName);
                history.Connection = connection;
                history.SetValue(Column.TimeRestoreToProductionCompleted.FieldName, DateTime.UtcNow);
                history.SetValue(Column.PushToProductionUserId.FieldName, tenantSessionContext.LoginID());
                history.AddWhere(r => r.tf[Column.TimeRestoreToProductionCompleted.FieldName].IsNull());
                history.Execute();
            }
        }
    }
}
