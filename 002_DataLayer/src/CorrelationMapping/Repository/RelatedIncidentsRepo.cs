using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.CorrelationMapping.Models;
using DataLayer.Extensions;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using ServiceManager.DataLayer;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using DataLayer.Mongo.Repository;
using ServiceManager.Shared;
using CentralConfig.Contract;
using static DataLayer.QuerySyntax;

namespace DataLayer.CorrelationMapping.Repository
{
    /// <summary>
    /// this class is used to get incidents which are related with using correlation mapping configuration of incident
    /// </summary>
    [ServiceManager.Service.Common.DefaultServiceImplementation(typeof(IRelatedIncidentsRepo))]
    public class RelatedIncidentsRepo : IRelatedIncidentsRepo
    {
        private readonly IMLClusterRepo _mLClusterRepo;
        private readonly IIncidentCorrMappingRepo _incidentCorrMappingRepo;
        private ISessionContext _sessionContext;
        private readonly IConfigServiceAPI _configServiceAPI;

        public RelatedIncidentsRepo()
        {
            _mLClusterRepo = ServiceFactory.GetService<IMLClusterRepo>();
            _incidentCorrMappingRepo = ServiceFactory.GetService<IIncidentCorrMappingRepo>();
            _configServiceAPI = ServiceFactory.GetService<IConfigServiceAPI>();
        }

        #region Public Method
        /// <summary>
        /// this method is used to get incidents which are related with using correlation mapping configuration of incident
        /// </summary>
        /// <param name="incidentRecId"></param>
        /// <param name="sessionContext"></param>
        /// <returns>List of Dictionary(Key is property name of IncidentCorMappingConfig and value is property value of IncidentCorMappingConfig) of incidents which are related</returns>
        public List<Dictionary<string, object>> GetRelatedIncidentsList(string incidentRecId,ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;

            var record = new List<Dictionary<string, object>>();

            try
            {
                var incidentCorMappingConfig = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);

                if (incidentCorMappingConfig.IsNullOrEmptyValue() || incidentCorMappingConfig.IncidentId.IsNullOrEmpty())
                    return null;

                int incidentNumber = GetIncidentIdByRecordId(incidentCorMappingConfig, incidentRecId);

                string appName = "IC_" + _sessionContext.ApplicationID().Split('.')[0];

                List<int> clusterIncidents = _mLClusterRepo.GetClusterIncidents(incidentNumber, appName);
                if (clusterIncidents.IsNotNull() && clusterIncidents.Any())
                {
                    foreach (var id in clusterIncidents)
                    {
                        record.Add(ExecuteAndGetRecord(incidentCorMappingConfig, id));
                    }
                }
                else
                {
                    new LogAccess().LogDebug("DAT-LYR", SubSystemID.DataAccessLayer, new LoggingContext("SystemLog"), $"No cluster has the incident {incidentNumber}");
                }
               
            }
            catch (Exception e)
            {
                new LogAccess().LogError("DAT-LYR", SubSystemID.DataAccessLayer, new LoggingContext("SystemLog"), e, e.Message);
            }

            return record;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// this method to create SQL select query and execute it to get records of incident which has id = incidentNumber
        /// </summary>
        /// <param name="mappingConfig"></param>
        /// <param name="incidentNumber"></param>
        /// <returns>returns Dictionary(Key is property name of IncidentCorMappingConfig and value is property value of IncidentCorMappingConfig) of incident which has id = incidentNumber</returns>
        private Dictionary<string,object> ExecuteAndGetRecord(IncidentCorMappingConfig mappingConfig, int incidentNumber)
        {
            Dictionary<string, object> record = new Dictionary<string, object>();

            ExecuteQuery<Query>(
                q =>
                {
                    q.AddTable("Incident");
                    q.AddField(mappingConfig.IncidentId);
                    q.AddField(mappingConfig.IncidentStatus);
                    q.AddField(mappingConfig.Description);
                    q.AddField(mappingConfig.Subject);
                    q.AddField(mappingConfig.Category);
                    q.AddField(mappingConfig.Service);
                    q.AddField(mappingConfig.CreatedDateTime);
                    q.AddField(mappingConfig.LastUpdatedDateTime);
                    q.AddField(mappingConfig.Priority);
                    q.AddField(mappingConfig.Urgency);
                    q.AddField(mappingConfig.Impact);
                    q.AddField(mappingConfig.Owner);
                    q.AddField(mappingConfig.CreatedBy);
                    q.AddField(mappingConfig.LastModifiedBy);
                    q.AddField("MasterIncidentLink_RecID");
                    q.AddField("RecId");
                    q.AddWhere(r => r.tf[mappingConfig.IncidentId] == (DataValue)incidentNumber);

                    foreach (var prap in typeof(IncidentCorMappingConfig).GetProperties())
                    {
                        string propertyValue = prap.GetValue(mappingConfig).ToString();
                        record.Add(prap.Name, new object[] { propertyValue, q.Select(r => r.tf[propertyValue]?.GetString()).FirstOrDefault()
                        });
                    }

                    record.Add("recId", new object[] { q.FirstOrDefault()?["RecId"]?.ToString() });
                    record.Add("MasterIncidentLink", new object[] { q.FirstOrDefault()?["MasterIncidentLink_RecID"]?.ToString() });
                });

            return record;
        }

        /// <summary>
        /// this method to get incident number on the basis of incident rec Id
        /// </summary>
        /// <param name="mappingConfig"></param>
        /// <param name="incidentRecId"></param>
        /// <returns>incident number</returns>
        private int GetIncidentIdByRecordId(IncidentCorMappingConfig mappingConfig,string incidentRecId)
        {
            int incidentNumber=0;
            ExecuteQuery<Query>(
                q =>
                {
                    q.AddTable("Incident");
                    q.AddField(mappingConfig.IncidentId);
                    q.AddWhere(r => r.tf[nameof(CorrelationMappingConfig.RecId)] == (DataValue)incidentRecId);

                    var row = q.FirstOrDefault();
                    if (row != null)
                        incidentNumber = int.Parse(row[mappingConfig.IncidentId].ToString());
                });
            return incidentNumber;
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
                cmdConstructionParams = new object[] { null };
            using (var connection = new Connection(_sessionContext))
            using (var dbCommand = (TCommand)Activator.CreateInstance(typeof(TCommand), cmdConstructionParams))
            {
                dbCommand.Connection = connection;

                if (!SchemaQuery.TableExists(connection,"Incident"))
                {
                    throw new ObjectQueryTableNotFoundException(new ExceptionMessage { InternalMessage = "Table Incident does not exist in the DB" });
                }

                queryAction(dbCommand);
                return dbCommand;
            }
        }
        #endregion
    }
}
