using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.CorrelationMapping.Models;
using DataLayer.CorrelationMapping.Repository;
using DataLayer.Mongo.DataBaseModels;
using System.Reflection;
using ServiceManager.Service.Common;
using SaaS.Shared.Extensions;
using DataLayer.Seedwork;
using static DataLayer.ObjectTransaction.ObjectOp;
using DataLayer.Extensions;

namespace DataLayer.Mongo.Repository
{
    [ServiceManager.Service.Common.DefaultServiceImplementation(typeof(IIncidentCorrelationRepo))]
    public class IncidentCorrelationRepo : IIncidentCorrelationRepo
    {

        private readonly IISMIncidentRepo _incidentRepo;
        private readonly IIncidentCorrMappingRepo _incidentCorrMappingRepo;
        private readonly LogAccess logger;
        private ISessionContext _sessionContext;

        public IncidentCorrelationRepo()
        {
            logger = new LogAccess();
            _incidentCorrMappingRepo = ServiceFactory.GetService<IIncidentCorrMappingRepo>();
            _incidentRepo = ServiceFactory.GetService<IISMIncidentRepo>();
        }

        /// <summary>
        /// event implemented  ObjectTransaction.ObjectOp.Create
        /// </summary>
        /// <param name="op"></param>
        public void CreateAndInsertDocument(ObjectTransaction.ObjectOp op, ISessionContext sessionContext)
        {
            try
            {
                _sessionContext = sessionContext;
                string tenantId = "IC_" + _sessionContext.ApplicationID().Split('.')[0];
                IncidentCorMappingConfig mapping = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);

                if (mapping.IsNull() || mapping.IncidentId.IsNullOrEmpty())
                {
                    logger.LogWarn(SubSystemID.DAT_LAYER_INC_CORR, LoggingContext.FromSessionContext(sessionContext), "Incident corerlation mapping definition is null");
                }
                else
                {
                    if (op.Values is not null && op.Values.Any())
                    {
                        Dictionary<string, object> documentToInsert = CreateDocumenttoInsert(op.Values, tenantId, mapping);
                        if (documentToInsert.IsNotNull() && documentToInsert.Any())
                        {
                            _incidentRepo.AddIncident(documentToInsert, mapping, int.Parse(documentToInsert[mapping.IncidentId].ToString()));
                        }
                        else
                        {
                            logger.LogWarn("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), "document to insert is null");
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                logger.LogError("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), ex, ex.Message);
            }
        }


        /// <summary>
        /// event implemented ObjectTransaction.ObjectOp.Update
        /// </summary>
        /// <param name="op"></param>
        public void CreateAndUpdateDocument(ObjectTransaction.ObjectOp op, ISessionContext sessionContext)
        {
            try
            {
                _sessionContext = sessionContext;
                string tenantId = "IC_" + _sessionContext.ApplicationID().Split('.')[0];
                IncidentCorMappingConfig mapping = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                if (op.Values is not null && op.Values.Any())
                {
                    if (op.Values[mapping.Subject].Current.Equals(op.Values[mapping.Subject].Database) && op.Values[mapping.Description].Current.Equals(op.Values[mapping.Description].Database) &&
                        op.Values[mapping.Category].Current.Equals(op.Values[mapping.Category].Database) && (op.Values[mapping.IncidentStatus].Current.Equals(op.Values[mapping.IncidentStatus].Database) ||
                        op.Values[mapping.IncidentStatus].Current.Equals("Closed")))
                    { return; }

                    Dictionary<string, object> documentToUpdate = CreatDocumentToUpdate(op, mapping, tenantId);
                    int incidentId = int.Parse(documentToUpdate[mapping.IncidentId].ToString());
                    ISMIncident incidentDocument = _incidentRepo.GetIncidentById(incidentId, tenantId, default);
                    if (documentToUpdate.Count != 0 && op.Values.Keys.Intersect(documentToUpdate.Keys).Any())
                    {
                        if (!incidentDocument.IsNull() && !incidentDocument.IncidentDetails.IsNullOrEmptyValue())
                        {
                            documentToUpdate.Add("_id", incidentDocument._id);
                            _incidentRepo.UpdateIncident(documentToUpdate, mapping, incidentId, tenantId, default);
                        }
                        else
                        {
                            _incidentRepo.AddIncident(documentToUpdate, mapping, incidentId);
                        }
                    }
                    else
                    {
                        logger.LogWarn("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), "document to update  is null");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), ex, ex.Message);
            }
        }

        /// <summary>
        /// event implemented ObjectTransaction.ObjectOp.Delete
        /// </summary>
        /// <param name="op"></param>
        /// <returns> documentToBeDeleted</returns>
        public Dictionary<string, object> GetDocumentToBeDeleted(ObjectTransaction.ObjectOp op, ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;
            Dictionary<string, object> documentToBeDeleted = new Dictionary<string, object>();
            try
            {
                IncidentCorMappingConfig mapping = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                if (mapping.IsNotNull() && mapping.IncidentId.IsNotNullOrEmpty())
                {
                    documentToBeDeleted = ExecuteQueryCommand(op, mapping);
                }
                else
                {
                    logger.LogWarn("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), "MappignConfig to insert is null");
                }
            }
            catch (Exception ex)
            {
                logger.LogError("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), ex, ex.Message);
            }
            return documentToBeDeleted;
        }
        /// <summary>
        /// event implemented ObjectTransaction.ObjectOp.Delete
        /// </summary>
        /// <param name="op"></param>
        /// <param name="documentIdsToBeDeleted"></param> documetId to be closed
        public void DeleteDocument(object op, Dictionary<string, object> documentIdsToBeDeleted, ISessionContext sessionContext)
        {
            try
            {
                _sessionContext = sessionContext;
                IncidentCorMappingConfig mapping = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                string tenantId = "IC_" + _sessionContext.ApplicationID().Split('.')[0];
                if (mapping.IsNotNull() && mapping.IncidentId.IsNotNullOrEmpty())
                {
                    Dictionary<string, object> documentToBeDeleted = CreatePayloadToDelete(documentIdsToBeDeleted, mapping, tenantId);
                    int incidentId = int.Parse(documentToBeDeleted[mapping.IncidentId].ToString());
                    ISMIncident incidentDocument = _incidentRepo.GetIncidentById(incidentId, tenantId, default);
                    if (incidentDocument.IsNull() || incidentDocument.IncidentDetails.IsNullOrEmptyValue())
                    {
                        _incidentRepo.AddIncident(documentToBeDeleted, mapping, incidentId);
                    }
                    else {
                        documentToBeDeleted.Add("_id", incidentDocument._id);
                        _incidentRepo.UpdateIncident(documentToBeDeleted, mapping, incidentDocument.IncidentId, tenantId, default); }

                }
                else { logger.LogWarn("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), "Mapping config was null"); }
            }
            catch (Exception ex)
            {
                logger.LogError("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), ex, ex.Message);
            }
        }

        private Dictionary<string, object> CreateDocumenttoInsert(Dictionary<string, ObjectTransaction.ObjectOp.FieldValue> values, string tenantId, IncidentCorMappingConfig mappingConfig)
        {
            Dictionary<string, object> documentToInsert = new(){{ "tenantId", tenantId},
                                                                                { "RecordStatus", "New"},
                                                                                {"TextUpdate", false },
                                                                                { "CategoryOld", "No Change"} };
            foreach (PropertyInfo prop in typeof(IncidentCorMappingConfig).GetProperties())
            {
                if (values.ContainsKey(prop.GetValue(mappingConfig).ToString()))
                {
                    documentToInsert.Add(prop.GetValue(mappingConfig).ToString(), values[prop.GetValue(mappingConfig).ToString()].Current);
                }
            }
            return documentToInsert;
        }

        private Dictionary<string, object> CreatDocumentToUpdate(ObjectTransaction.ObjectOp op, IncidentCorMappingConfig mappingConfig, string tenantId)
        {
            Dictionary<string, object> documentToUpdate = new Dictionary<string, object>(){{ mappingConfig.IncidentId, op.Values[mappingConfig.IncidentId].Current},
                                                                                     { mappingConfig.Subject, op.Values[mappingConfig.Subject].Current },
                                                                                     {mappingConfig.Description, op.Values[mappingConfig.Description].Current },
                                                                                     { mappingConfig.LastUpdatedDateTime,  op.Values[mappingConfig.LastUpdatedDateTime].Current},
                                                                                     {mappingConfig.Category,op.Values[mappingConfig.Category].Current },
                                                                                     { "CategoryOld",  op.Values[mappingConfig.Category]?.Database},
                                                                                    {"tenantId" , tenantId } };
            if (op.Values[mappingConfig.IncidentStatus].Current.ToString().IsNotNullOrEmpty() && op.Values[mappingConfig.IncidentStatus].Current.Equals("Closed"))
            {
                documentToUpdate.Add("RecordStatus", "Closed");
            }
            else
            {
                documentToUpdate.Add("RecordStatus", "Updated");
            }
            if (!op.Values[mappingConfig.Subject].Current.Equals(op.Values[mappingConfig.Subject].Database) || 
                !op.Values[mappingConfig.Description].Current.Equals(op.Values[mappingConfig.Description].Database))
            {
                documentToUpdate.Add("TextUpdate", true);
            }
            else
            {
                documentToUpdate.Add("TextUpdate", false);
            }

            return documentToUpdate;
        }
        private Dictionary<string, object> CreatePayloadToDelete(Dictionary<string, object> documentToBeDeleted, IncidentCorMappingConfig mappingConfig, string tenantId)
        {
            documentToBeDeleted.Add("tenantId", tenantId);
            documentToBeDeleted.Add("RecordStatus", "Closed");
            documentToBeDeleted.Add("TextUpdate", false);
            documentToBeDeleted.Add("CategoryOld", "No Change");
            return documentToBeDeleted;
        }

        private Dictionary<string, object> ExecuteQueryCommand(ObjectTransaction.ObjectOp op, IncidentCorMappingConfig mappingConfig)
        {

            Dictionary<string, object> documentToUpdate = new Dictionary<string, object>();
            if (mappingConfig.IsNotNull() && mappingConfig.IncidentId.IsNotNull())
            {
                ExecuteQuery<Query>(q =>
                {
                    q.AddTable(((MetaDataDefinition.Revisions.R1.ReadOnly.ITableMetaDataBrief)op.Table).TableRef.Trim('#'));
                    q.AddField(mappingConfig.IncidentId);
                    q.AddField(mappingConfig.IncidentStatus);
                    q.AddField(mappingConfig.Subject);
                    q.AddField(mappingConfig.Service);
                    q.AddField(mappingConfig.Description);
                    q.AddField(mappingConfig.Category);
                    q.AddField(mappingConfig.LastUpdatedDateTime);
                    q.AddField(mappingConfig.CreatedDateTime);
                    q.AddWhere(r => r.tf["RecId"] == op.Id);
                    documentToUpdate.Add(mappingConfig.IncidentId, int.Parse(q.FirstOrDefault()?[mappingConfig.IncidentId].ToString()));
                    documentToUpdate.Add(mappingConfig.Subject, q.FirstOrDefault()?[mappingConfig.Subject].ToString());
                    documentToUpdate.Add(mappingConfig.Description, q.FirstOrDefault()?[mappingConfig.Description].ToString());
                    documentToUpdate.Add(mappingConfig.Category, q.FirstOrDefault()?[mappingConfig.Category].ToString());
                    documentToUpdate.Add(mappingConfig.LastUpdatedDateTime, q.FirstOrDefault()?[mappingConfig.LastUpdatedDateTime].ToString());
                    if ((op.Values.Keys).Contains(mappingConfig.IncidentStatus) && op.Values[mappingConfig.IncidentStatus].Current.Equals("Closed"))
                    {
                        documentToUpdate.Add(mappingConfig.IncidentStatus, q.FirstOrDefault()?[mappingConfig.IncidentStatus].ToString());
                    }
                });
            }
            else
            {
                logger.LogWarn("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), "Mapping was null");
            }
            return documentToUpdate;
        }
        protected virtual TCommand ExecuteQuery<TCommand>(Action<TCommand> queryAction, object[] cmdConstructionParams = null)
            where TCommand : Command
        {
            if (typeof(TCommand) == typeof(Query) && cmdConstructionParams == null)
            {
                cmdConstructionParams = new object[] { null };
            }

            using (Connection connection = new Connection(_sessionContext))
            {
                TCommand command = (TCommand)Activator.CreateInstance(typeof(TCommand), cmdConstructionParams);
                try
                {
                    command.Connection = connection;
                    if (!SchemaQuery.TableExists(connection, "Incident", false, null))
                    {
                        throw new Exception("Table " + "Incident" + "# does not exist in the DB");
                    }
                    queryAction(command);

                    return command;
                }
                finally
                {
                    (command as IDisposable)?.Dispose();
                }
            }
        }
    }
}
