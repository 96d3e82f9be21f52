using System;
using System.Collections.Generic;
using System.Linq;
using SaaS.Shared.Extensions;
using ServiceManager.Logging;
using ServiceManager.DataLayer;
using System.Text.Json;
using DataLayer.CorrelationMapping.Models;

namespace DataLayer.CorrelationMapping.Repository
{
    /// <summary>
    /// this class is used to get correlation mapping configuration of incident
    /// </summary>
    [ServiceManager.Service.Common.DefaultServiceImplementation(typeof(IIncidentCorrMappingRepo))]
    public class IncidentCorrMappingRepo:IIncidentCorrMappingRepo
    {
        private const string CorMappingTableRef = "AIITSMCorrelationMapping#";

        private readonly LogAccess _logger;
        private ISessionContext _sessionContext;

        public IncidentCorrMappingRepo()
        {

        }
        #region Public Method
        /// <summary>
        /// this method gets correlation mapping configuration of incident
        /// </summary>
        /// <param name="sessionContext"></param>
        /// <returns>Correlation mapping configuration of incident</returns>
        public IncidentCorMappingConfig GetMappingDefinition(ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;
            var correlationMappingIncidentConfig = new IncidentCorMappingConfig();
            var correlationMappingconfig = new CorrelationMappingConfig();
            try
            {
                correlationMappingIncidentConfig = ExecuteQueryCommand(correlationMappingconfig);
            }
            catch (NullReferenceException ex)
            {
                new LogAccess().LogError("DAT-LYR", SubSystemID.DataAccessLayer, new LoggingContext("SystemLog"), ex, $"{ex.Message} Please add new mapping");

            }
            catch (Exception e)
            {
                new LogAccess().LogError("DAT-LYR", SubSystemID.DataAccessLayer, new LoggingContext("SystemLog"), e, e.Message);

            }
            return correlationMappingIncidentConfig;
        }
        /// <summary>
        /// this method to save correlation mapping configuration of incident
        /// </summary>
        /// <param name="config"></param>
        /// <param name="sessionContext"></param>
        /// <returns>Mapping id</returns>
        public string SaveMappingDefinition(IncidentCorMappingConfig config, ISessionContext sessionContext)
        {
            if(config.IncidentId.IsNullOrEmpty())
            {
                throw new NullReferenceException("Mapping config's IncidentId is null or empty");
            }

            _sessionContext = sessionContext;
            string mappingId = string.Empty; 
            var correlationMappingconfig = new CorrelationMappingConfig();

            try
            {
                var jsonString = CreateJSONMapping(config);
                string existingMappingConfigRecId = GetExistingMappingConfigRecId();

                if (string.IsNullOrEmpty(existingMappingConfigRecId))
                {
                    int result = ExecuteInsertCommand(correlationMappingconfig, jsonString, sessionContext);
                    if (result == 1)
                    {
                        mappingId = config.IncidentId;
                    }
                }
                else//Update
                {
                    int result = ExecuteUpdateCommand(correlationMappingconfig, existingMappingConfigRecId, jsonString);
                    if (result == 1)
                    {
                        mappingId = config.IncidentId;
                    }
                }
               
            }
            catch (Exception e)
            {
                new LogAccess().LogError("DAT-LYR", SubSystemID.DataAccessLayer, new LoggingContext("SystemLog"), e, e.Message);
            }
            return mappingId;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// this method to create SQL insert query and execute to save correlation mapping configuration
        /// </summary>
        /// <param name="correlationMappingconfig"></param>
        /// <param name="jsonString"></param>
        /// <param name="sessionContext"></param>
        /// <returns>1 if record is saved successfully nad int.MinValue if there is any error while saving the record</returns>
        private int ExecuteInsertCommand(CorrelationMappingConfig correlationMappingconfig, string jsonString, ISessionContext sessionContext)
        {
            int result = int.MinValue;
            ExecuteQuery<Insert>(
                q =>
                {
                    q.SetTable(CorMappingTableRef.Trim('#'));
                    q.SetValue(nameof(CorrelationMappingConfig.RecId), Guid.NewGuid().ToString());
                    q.SetValue(nameof(CorrelationMappingConfig.IncidentCorrelationMapping), jsonString);
                    q.SetValue(nameof(CorrelationMappingConfig.CreatedDateTime), DateTime.UtcNow);
                    q.SetValue(nameof(CorrelationMappingConfig.LastModDateTime), DateTime.UtcNow);
                    q.SetValue(nameof(CorrelationMappingConfig.CreatedBy), sessionContext.LoginID());
                    q.SetValue(nameof(CorrelationMappingConfig.LastModBy), sessionContext.LoginID());
                    result = q.Execute();
                });
            return result;
        }

        /// <summary>
        /// this method to create SQL update query and execute to edit correlation mapping configuration
        /// </summary>
        /// <param name="correlationMappingconfig"></param>
        /// <param name="existingMappingId"></param>
        /// <param name="jsonString"></param>
        /// <returns>1 if record is editted successfully nad int.MinValue if there is any error while editting the record</returns>
        private int ExecuteUpdateCommand(CorrelationMappingConfig correlationMappingconfig, string existingMappingId,string jsonString)
        {
            int result = int.MinValue;
            ExecuteQuery<Update>(
                q =>
                {
                    q.SetTable(CorMappingTableRef.Trim('#'));
                    q.SetValue(nameof(CorrelationMappingConfig.IncidentCorrelationMapping), jsonString);
                    q.SetValue(nameof(CorrelationMappingConfig.LastModDateTime), DateTime.UtcNow);
                    q.SetValue(nameof(CorrelationMappingConfig.LastModBy), _sessionContext.LoginID());
                    q.AddWhere(r => r.tf[nameof(CorrelationMappingConfig.RecId)] == (DataValue)existingMappingId);
                    result = q.Execute();
                   
                });
            return result;
        }

        /// <summary>
        /// this method to create SQL query and execute to get configured correlation mapping configuration of incident
        /// </summary>
        /// <param name="correlationMappingconfig"></param>
        /// <returns>configured correlation mapping configuration of incident; throws NullReferenceException if mapping configuration doesn't exist</returns>
        private IncidentCorMappingConfig ExecuteQueryCommand(CorrelationMappingConfig correlationMappingconfig)
        {
            var incidentCorMappingConfig = new IncidentCorMappingConfig();

            ExecuteQuery<Query>(
                q =>
                {
                    q.AddTable(CorMappingTableRef.Trim('#'));
                    q.AddField(nameof(CorrelationMappingConfig.IncidentCorrelationMapping));
                    incidentCorMappingConfig= q.Select(r => JsonSerializer.Deserialize<IncidentCorMappingConfig>(r.tf[nameof(CorrelationMappingConfig.IncidentCorrelationMapping)])).FirstOrDefault();
                    if (incidentCorMappingConfig.IncidentId.IsNullOrEmpty())
                        throw new NullReferenceException();
                });
            return incidentCorMappingConfig;
        }

        /// <summary>
        /// this method to create Json string of IncidentCorMappingConfig properties
        /// </summary>
        /// <param name="config"></param>
        /// <returns>Json string of IncidentCorMappingConfig properties</returns>
        private string CreateJSONMapping(IncidentCorMappingConfig config)
        {
            return JsonSerializer.Serialize<Dictionary<string,Object>>(new Dictionary<string, object>
            {
                { nameof(config.IncidentId), config.IncidentId},
                { nameof(config.IncidentStatus), config.IncidentStatus },
                { nameof(config.Subject),  config.Subject},
                { nameof(config.Description),  config.Description},
                { nameof(config.Category),  config.Category},
                { nameof(config.Service),  config.Service},
                { nameof(config.CreatedDateTime),  config.CreatedDateTime},
                { nameof(config.LastUpdatedDateTime),  config.LastUpdatedDateTime},
                { nameof(config.Priority),  config.Priority},
                { nameof(config.Urgency),  config.Urgency},
                { nameof(config.Impact),  config.Impact},
                { nameof(config.Owner),  config.Owner},
                { nameof(config.CreatedBy),  config.CreatedBy},
                { nameof(config.LastModifiedBy),  config.LastModifiedBy}
            });
        }

        /// <summary>
        /// this method to get existing correlation mapping configuration RecId
        /// </summary>
        /// <returns>existing correlation mapping configuration RecId</returns>
        private string GetExistingMappingConfigRecId()
        {
            string RecId = string.Empty;
            ExecuteQuery<Query>(
                q =>
                {
                    q.AddTable(CorMappingTableRef.Trim('#'));
                    q.AddField(nameof(CorrelationMappingConfig.IncidentCorrelationMapping));
                    q.AddField(nameof(CorrelationMappingConfig.RecId));
                    RecId = q.Select(r => r.tf[nameof(CorrelationMappingConfig.RecId)].GetValue().ToString()).FirstOrDefault();
                });
            return RecId;
        }

        /// <summary>
        /// this method is used to exceute SQL queries like insert and select
        /// </summary>
        /// <typeparam name="TCommand"></typeparam>
        /// <param name="queryAction"></param>
        /// <param name="cmdConstructionParams"></param>
        /// <returns>SQL query</returns>
        protected virtual TCommand ExecuteQuery<TCommand>(Action<TCommand> queryAction, object[] cmdConstructionParams = null) where TCommand : Command
        {
            if (typeof(TCommand) == typeof(Query) && cmdConstructionParams == null)
                cmdConstructionParams = new object[] { null } ;
            using (var connection = new Connection(_sessionContext))
            using (var dbCommand = (TCommand)Activator.CreateInstance(typeof(TCommand), cmdConstructionParams))
            {
                dbCommand.Connection = connection;

                if (!SchemaQuery.TableExists(connection, CorMappingTableRef.Trim('#')))
                {
                    throw new Exception($"Table {CorMappingTableRef.Trim('#')} does not exist in the DB");
                }

                queryAction(dbCommand);
                return dbCommand;
            }
        }
        #endregion
    }
}
