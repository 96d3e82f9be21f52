/*
 * Reads and saves the tenant's SAP integration settings. They come from two stores: identity data
 * through IConfigServiceAPI, and a single config row in a tenant table queried through
 * ObjectQuery. GetSAPIntegrationConfig gathers everything a settings screen needs, namely identity
 * data, configuration, API keys, incident template choices and three status lists, each as id/name
 * pairs sorted by name. SaveSAPConfig updates the config row if one exists and inserts it
 * otherwise, then executes and commits in its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using ServiceManager.Service.Common;
using SaaS.WebUI.Action;
using SaaS.WebUI.QuickActions;
using CentralConfig.Contract;
using DataLayer.Modularization;
using DataLayer.Security.APIKeys;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    /// <summary>
    /// Each list entry is a two-element array of id and display name.
    /// </summary>
    public class SAPIntegrationConfigResponse
    {
        public SAPIntegrationConfigResponse()
        {
            // Only these two lists are created here. The three status lists stay null until
            // assigned, as GetSAPIntegrationConfig does.
            APIKeyList = new List<string[]>();
            IncidentTemplateList = new List<string[]>();
        }

        public SAPIdentityData SapIdentityData { get; set; }
        public SAPConfiguration SapConfig { get; set; }
        public List<string[]> APIKeyList { get; set; }
        public List<string[]> IncidentTemplateList { get; set; }
        public List<string[]> VerifySolutionStatusList { get; set; }
        public List<string[]> RejectSolutionStatusList { get; set; }
        public List<string[]> ClosedIncidentStatusList { get; set; }
    }

    public static class SAPConfigController
    {
        /// <summary>
        /// Returns no templates when the Incident# table metadata is missing.
        /// </summary>
        private static List<string[]> GetIncidentTemplateList(ISessionContext sessionContext)
        {
            var templates = new List<string[]>();
            var incidentDef = Meta.Readonly.Get<ITableMetaData>("Incident#", sessionContext);
            if (incidentDef != null)
            {
                var templateList = WebUI.QuickActions.QuickActionsController.GetQuickActionsList("Incident#",
                    "onlyTemplates", false, sessionContext.LoginID(), true, false, sessionContext, "", null);
                foreach (var actionListItem in templateList)
                {
                    // Groups are flattened one level: each group's items are added, not the group
                    // itself.
                    if (actionListItem is ActionGroup)
                    {
                        foreach (var item in ((ActionGroup)actionListItem).Items)
                        {
                            templates.Add(new[] {item.ActionId.ToString(), item.Name});
                        }
                    }
                    else
                    {
                        templates.Add(new[] { actionListItem.ActionId.ToString(), actionListItem.Name });
                    }
                }
            }
            // Sorted by name, with a null name treated as empty, so unnamed templates sort first.
            return templates.OrderBy(arr => arr[1] ?? string.Empty).ToList();
        }

        private static List<string[]> GetIncidentStatus(string fieldName, ISessionContext sessionContext)
        {
            // Reads the validation list attached to the given field of the SAP config table,
            // without a condition.
            var status = ValidationListDataController.GetValidationListDataWithoutCondition("bradalin_def_integration_sap_config#", fieldName, string.Empty, string.Empty, sessionContext);

            // Each row's first two columns become the id/name pair, then the pairs are sorted by
            // the second.
            var statuses = (from object[] row in status.Data select new[] {row[0].ToString(), row[1].ToString()}).ToList();
            return statuses.OrderBy(arr => arr[1] ?? string.Empty).ToList();
        }
        
        /// <summary>
        /// Identity data and configuration fall back to new empty objects, so callers never receive
        /// null for either.
        /// </summary>
        public static SAPIntegrationConfigResponse GetSAPIntegrationConfig(ISessionContext sessionContext) 
        {
            return new SAPIntegrationConfigResponse
            {
                IncidentTemplateList = GetIncidentTemplateList(sessionContext),
                APIKeyList = APIKeysManagement.GetAPIKeysByGroup(sessionContext),
                SapIdentityData =
                    ServiceFactory.GetService<IConfigServiceAPI>().GetSAPIdentityDataForTenant(sessionContext.ApplicationID()) ?? new SAPIdentityData(),
                SapConfig = GetSAPConfiguration(sessionContext) ?? new SAPConfiguration(),
                VerifySolutionStatusList = GetIncidentStatus("VerifySolutionIncidentStatus", sessionContext),
                RejectSolutionStatusList = GetIncidentStatus("RejectSolutionIncidentStatus", sessionContext),
                ClosedIncidentStatusList= GetIncidentStatus("ClosedIncidentStatus", sessionContext)
            };
        }

        /// <summary>
        /// Returns null when the config table has no rows. Otherwise it returns only the first row
        /// returned, after calling Validate on it.
        /// </summary>
        public static SAPConfiguration GetSAPConfiguration(ISessionContext sessionContext)
        {
            using (var conn = new Connection(sessionContext))
            {
                var q = new ObjectQuery(sessionContext);
                q.Connection = conn;
                q.AddTable("Bradalin_def_integration_sap_config#");
                q.AddFields("Bradalin_def_integration_sap_config#", new []{
                    "RecId",
                    "SystemGuid", 
                    "ProcessIncidentTemplateId", 
                    "ReplicateIncidentTemplateId", 
                    "SAPGuid", 
                    "WSDLAddress", 
                    "SAPUserID", 
                    "SAPPassword", 
                    "SAPDefaultLanguage",
                    "VerifySolutionIncidentStatus",
                    "ClosedIncidentStatus",
                    "RejectSolutionIncidentStatus",
                    "DefaultEmployeeTeam"
                });

                SAPConfiguration config = null;

                foreach (Record record in q)
                {
                    config = new SAPConfiguration();

                    // Each column is cast directly to string, so a column holding any other type
                    // would throw here.
                    config.RecId = (string)record.of["Bradalin_def_integration_sap_config#", "RecId"];
                    config.SystemGuid = (string) record.of["Bradalin_def_integration_sap_config#", "SystemGuid"];
                    config.ProcessIncidentTemplateId = (string) record.of["Bradalin_def_integration_sap_config#", "ProcessIncidentTemplateId"];
                    config.ReplicateIncidentTemplateId = (string) record.of["Bradalin_def_integration_sap_config#", "ReplicateIncidentTemplateId"];
                    config.SAPGuid = (string) record.of["Bradalin_def_integration_sap_config#", "SAPGuid"];
                    // The WSDLAddress column maps to SAPWSDLAddress.
                    config.SAPWSDLAddress = (string) record.of["Bradalin_def_integration_sap_config#", "WSDLAddress"];
                    config.SAPUserID = (string) record.of["Bradalin_def_integration_sap_config#", "SAPUserID"];
                    config.SAPPassword = (string) record.of["Bradalin_def_integration_sap_config#", "SAPPassword"];
                    config.SAPDefaultLanguage = (string) record.of["Bradalin_def_integration_sap_config#", "SAPDefaultLanguage"];
                    config.VerifySolutionIncidentStatus = (string) record.of["Bradalin_def_integration_sap_config#", "VerifySolutionIncidentStatus"];
                    config.ClosedIncidentStatus = (string) record.of["Bradalin_def_integration_sap_config#", "ClosedIncidentStatus"];
                    config.RejectSolutionIncidentStatus = (string) record.of["Bradalin_def_integration_sap_config#", "RejectSolutionIncidentStatus"];
                    config.DefaultEmployeeTeam = (string) record.of["Bradalin_def_integration_sap_config#", "DefaultEmployeeTeam"];

                    config.Validate();
                    // Stops after the first record, so any extra rows are ignored.
                    break;
                }

                return config;
            }
        }
        /// <summary>
        /// Stamps the tenant id and LastModBy on every save. CreatedBy is set only when RecId is
        /// empty, meaning a new record.
        /// </summary>
        public static void SaveSAPIntegrationConfig(SAPIdentityData data, ISessionContext sessionContext)
        {
            data.TenantUrl = sessionContext.ApplicationID();
            if (string.IsNullOrEmpty(data.RecId))
            {
                data.CreatedBy = sessionContext.LoginID();
            }
            data.LastModBy = sessionContext.LoginID();
            ServiceFactory.GetService<IConfigServiceAPI>().SetSAPIdentityData(data);
        }

        /// <summary>
        /// RecId is not in the value set: it selects the row to update and is never written.
        /// </summary>
        public static void SaveSAPConfig(SAPConfiguration config, ISessionContext sessionContext)
        {
            var updates = new Dictionary<string, object>()
            {
                { "SystemGuid", config.SystemGuid },
                { "ProcessIncidentTemplateId", config.ProcessIncidentTemplateId },
                { "ReplicateIncidentTemplateId", config.ReplicateIncidentTemplateId },
                { "SAPGuid", config.SAPGuid },
                { "WSDLAddress", config.SAPWSDLAddress },
                { "SAPUserID", config.SAPUserID },
                { "SAPPassword", config.SAPPassword },
                { "SAPDefaultLanguage", config.SAPDefaultLanguage },
                { "VerifySolutionIncidentStatus", config.VerifySolutionIncidentStatus },
                { "ClosedIncidentStatus", config.ClosedIncidentStatus },
                { "RejectSolutionIncidentStatus", config.RejectSolutionIncidentStatus },
                { "DefaultEmployeeTeam", config.DefaultEmployeeTeam },
            };

            using (var conn = new Connection(sessionContext))
            using (var transaction = new ObjectTransaction(sessionContext, conn))
            {
                var errors = new SaveResponseErrors();
                var response = new SaveAndActionResponse();

                // The existing row is looked up over its own connection, outside this transaction,
                // before deciding between insert and update.
                var currentConfig = GetSAPConfiguration(sessionContext);
                if (currentConfig == null)
                {
                    // insert new (but there should only be one)
                    var newId = "NewSAPConfig";
                    // The first save creates the row under a temporary key.
                    transaction.AddInsert(true, "Bradalin_def_integration_sap_config#", newId, updates, errors);
                }
                else
                {
                    var configRec = currentConfig.RecId;
                    // Later saves overwrite every listed column on the row GetSAPConfiguration
                    // returned.
                    transaction.AddUpdate("Bradalin_def_integration_sap_config#", configRec, updates, errors);
                }

                transaction.Execute(response.errors, new global::DataLayer.ExecuteAction(), response);
                if (response.errors.HasErrors())
                {
                    // Execute errors are raised as a plain Exception with a localized prefix, so
                    // Commit is skipped.
                    throw new Exception(DataLayer.S._S("Error saving SAP Configuration. {0}", response.errors.GetMessageText()));
                }

                transaction.Commit();
            }
        }
    }

    /// <summary>
    /// Holds one value per column of the config row. The same shape is used for reading, saving and
    /// the settings response.
    /// </summary>
    public class SAPConfiguration
    {
        public string RecId { get; set; }
        public string SystemGuid { get; set; }
        public string ProcessIncidentTemplateId { get; set; }
        public string ReplicateIncidentTemplateId { get; set; }
        public string SAPGuid { get; set; }
        /// <summary>
        /// Read from and saved to the WSDLAddress column.
        /// </summary>
        public string SAPWSDLAddress { get; set; }
        public string SAPUserID { get; set; }
        public string SAPPassword { get; set; }
        public string SAPDefaultLanguage { get; set; }
        public string VerifySolutionIncidentStatus { get; set; }
        public string ClosedIncidentStatus { get; set; }
        public string RejectSolutionIncidentStatus { get; set; }
        public string DefaultEmployeeTeam { get; set; }

        public void Validate()
        {
            
        }
    }
}
