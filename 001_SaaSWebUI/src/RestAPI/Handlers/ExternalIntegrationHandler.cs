/*
 * Updates an existing external integration configuration record from a DTO. The record is looked
 * up by the DTO's RecID on a background task through a short-lived connection. Six fields are then
 * copied onto it and it is saved. If no record is found, the method returns without changing
 * anything or logging.
 */
using DataLayer;
using SaaS.WebUI.RestAPI.Interfaces;
using SaaS.WebUI.RestAPI.Model;
using ServiceManager.Data.DataTypes;
using ServiceManager.Logging;
using ServiceManager.MetaDataDefinition.Revisions.R1.ReadWrite;
using System;
using System.Threading.Tasks;

namespace SaaS.WebUI.RestAPI.Handlers
{
    public partial class ExternalIntegrationHandler : IExternalIntegrationHandler
    {
        #region Constants
        private const string ExternalConfigBO = "dallelix_ExternalIntegrationConfiguration";
        #endregion

        public async Task UpdateExternalConfigData(ISessionContext context, ExternalIntegrationDTO integrationDTO, LogAccess logger)
        {
            ISystemBusinessEntity _systemBusinessEntity;
            using (IConnection iConnection = new Connection(context))
            {
                // The using block disposes the connection as soon as this lookup finishes, so the
                // entity is edited and saved after the connection block has closed.
                _systemBusinessEntity = await Task.Factory.StartNew(() => iConnection.TryGetBusinessEntity(ExternalConfigBO, integrationDTO.RecID));
            }

            #region update External Ticket Configuration
            // A missing record is not an error here: the caller gets a completed task and nothing
            // is written.
            if (_systemBusinessEntity != null)
            {
                try
                {
                    // TenantPAT is written under a literal field name, while the other fields use
                    // nameof, so those DTO property names must stay equal to the business object
                    // field names.
                    _systemBusinessEntity.SetFieldValueByFieldName("TenantPAT", integrationDTO.TenantPAT);
                    _systemBusinessEntity.SetFieldValueByFieldName(nameof(integrationDTO.ExternalId), integrationDTO.ExternalId);
                    _systemBusinessEntity.SetFieldValueByFieldName(nameof(integrationDTO.ObjectDefinitionId), integrationDTO.ObjectDefinitionId);
                    _systemBusinessEntity.SetFieldValueByFieldName(nameof(integrationDTO.SharedObjectId), integrationDTO.SharedObjectId);
                    _systemBusinessEntity.SetFieldValueByFieldName(nameof(integrationDTO.Name), integrationDTO.Name);
                    _systemBusinessEntity.SetFieldValueByFieldName(nameof(integrationDTO.Configuration_Applications), integrationDTO.Configuration_Applications);

                    logger.LogInformation(ErrorCodes.DallelixExtConfigError, "Saving External Ticket Configuration..");
                    var response = await _systemBusinessEntity.TrySaveAsync(true);
                    logger.LogInformation(ErrorCodes.DallelixExtConfigError, "External Ticket Configuration saved successfully!");
                }
                catch (System.Exception ex)
                {
                    // Failures while setting fields or saving are logged and then rethrown, so the
                    // caller still sees the original exception.
                    logger.LogError(ErrorCodes.DallelixExtConfigError, ex, $"External Ticket Configuration creation failed");
                    throw;
                }
            }
            #endregion update External Ticket Configuration
        }
    }
}
