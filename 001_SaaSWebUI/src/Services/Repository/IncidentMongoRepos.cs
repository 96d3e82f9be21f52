/*
 * Keeps incident documents in step with saved Incident records: each public method loads the
 * tenant's correlation mapping, builds a dictionary payload keyed by mapped field names, and
 * either adds a new incident document or updates the one stored under the same incident id and
 * tenant. Inserts copy values from the saved record, while updates and deletes read mapped columns
 * back from the Incident table through ExecuteQueryCommand and ExecuteQuery. Each public method
 * stores its session context in a shared field before querying, because ExecuteQuery opens its
 * connection from it. Public methods catch and log their errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DataLayer;
using DataLayer.CorrelationMapping.Models;
using DataLayer.CorrelationMapping.Repository;
using DataLayer.Extensions;
using DataLayer.Mongo.DataBaseModels;
using DataLayer.Mongo.Repository;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using SaaS.WebUI.Services.Helpers;
using Query = SaaS.WebUI.Services.Repository.SqlTextQuery;

namespace SaaS.WebUI.Services.Repository
{
    public class IncidentMongoRepos : IIncidentMongoRepos
    {
        private readonly IISMIncidentRepo _incidentRepo;
        private readonly IIncidentCorrMappingRepo _incidentCorrMappingRepo;
        private readonly LogAccess logger;
        private ISessionContext _sessionContext;

        public IncidentMongoRepos()
        {
            logger = new LogAccess();
            _incidentCorrMappingRepo = ServiceFactory.GetService<IIncidentCorrMappingRepo>();
            _incidentRepo = ServiceFactory.GetService<IISMIncidentRepo>();
        }

        /// <summary>
        /// creates and calls AddDocument of an incident from the saveDataItem  
        /// Depending on the mapping configuration inFom the Database CorrelationCIDbDefinition table from AppRelationRow
        /// </summary>
        /// <param name="saveDataItem"></param>
        public void CreateAndAddDocument(SaveDataItem saveDataItem, ISessionContext sessionContext)
        {
            try
            {
                _sessionContext = sessionContext;
                // The tenant key is "IC_" plus the application id up to its first dot, e.g.
                // "acme.prod" gives "IC_acme"; an id without a dot is used whole.
                var tenantId = "IC_" + _sessionContext.ApplicationID().Split('.')[0];

                var mappingConfig = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                // Without a mapping, or with no incident-id field named in it, no document can be
                // keyed, so the call only logs a warning.
                if (mappingConfig.IsNull() || mappingConfig.IncidentId.IsNullOrEmpty())
                {
                    logger.LogWarn(SubSystemID.AI, LoggingContext.FromSessionContext(sessionContext), @"Incident corerlation mapping definition is null", null);
                    return;
                }

                //this will control when a create call is passed to the Mongo Repository that all of the fields are valid
                var incidentValues = saveDataItem.values;
                if (!saveDataItem.IsNull() && incidentValues.Count > 0)
                {
                    var documentToInsert = CreatePayloadtoInsert(incidentValues, tenantId, mappingConfig);
                    if (!documentToInsert.IsNull() && documentToInsert.Count != 0)
                    {
                        // The incident id is unboxed straight from the record value, so it must be
                        // present and stored as an int; a missing key or any other type throws and
                        // is logged by the catch below.
                        _incidentRepo.AddIncident(documentToInsert, mappingConfig, (int) documentToInsert[mappingConfig.IncidentId]);
                    }
                    else
                    {
                        logger.LogDebug("APPSERVER", SubSystemID.AI, new LoggingContext("SystemLog"), "document to insert is null", null);
                    }
                }
                
            }
            catch (System.Exception e)
            {
                logger.LogError("APPSERVER", SubSystemID.AI, new LoggingContext("SystemLog"), e, e.Message, null);
            }
        }

        public void CreateAndUpdateDocument(SaveDataItem saveDataItem, ISessionContext sessionContext)
        {
            try
            {
                _sessionContext = sessionContext;
                var tenantId = "IC_" + _sessionContext.ApplicationID().Split('.')[0];
                var mappingConfig = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                if (mappingConfig.IsNull() || mappingConfig.IncidentId.IsNullOrEmpty())
                {
                    logger.LogWarn(SubSystemID.AI, LoggingContext.FromSessionContext(sessionContext), @"Incident corerlation mapping definition is null", null);
                    return;
                }

                var documentToUpdate = CreatePayloadToUpdate(saveDataItem, mappingConfig, tenantId);
                // Writes only when the read-back payload carries the incident id and shares at
                // least one key with the saved values; otherwise only a debug entry is logged.
                if (documentToUpdate.ContainsKey(mappingConfig.IncidentId) && documentToUpdate.Count != 0 && saveDataItem.values.Keys.Intersect(documentToUpdate.Keys).Any())
                {
                    // Parsing goes through ToString, so the stored value may be any type whose
                    // text is an integer, e.g. 42 or "42"; other text throws and is logged.
                    var incidentId = int.Parse(documentToUpdate[mappingConfig.IncidentId].ToString());
                    var existingIncident = _incidentRepo.GetIncidentById(incidentId,  tenantId);
                    // An existing document with details is updated, with its store _id added so
                    // the update targets it; otherwise the payload is added as a new incident.
                    if (existingIncident.IsNotNull() && !existingIncident.IncidentDetails.IsNullOrEmptyValue())
                    {
                        documentToUpdate.Add(@"_id", existingIncident._id);
                        _incidentRepo.UpdateIncident(documentToUpdate, mappingConfig, incidentId, tenantId);
                    }
                    else
                    {
                        _incidentRepo.AddIncident(documentToUpdate, mappingConfig, incidentId);
                    }
                }
                else
                {
                    logger.LogDebug("APPSERVER", SubSystemID.AI, new LoggingContext("SystemLog"), "document to update  is null", null);
                }
            }
            catch (System.Exception e)
            {
                logger.LogError("APPSERVER", SubSystemID.AI, new LoggingContext("SystemLog"), e, e.Message, null);
            }
        }

        /// <summary>
        /// Reads the record's current mapped columns into the dictionary that DeleteDocument takes
        /// as input; on a missing mapping or any error it returns an empty dictionary.
        /// </summary>
        public Dictionary<string, object> GetDocumentToBeDeleted(SaveDataItem saveDataItem, ISessionContext sessionContext)
        {
            _sessionContext = sessionContext;
            var documentToBeDeleted = new Dictionary<string, object>();
            try
            {
                var mappingConfig = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                if (mappingConfig.IsNotNull() && mappingConfig.IncidentId.IsNotNullOrEmpty())
                {
                    documentToBeDeleted = ExecuteQueryCommand(saveDataItem, mappingConfig);
                }
                else
                {
                    logger.LogDebug("APPSERVER", SubSystemID.AI, new LoggingContext("SystemLog"), "MappignConfig to insert is null", null);
                }
            }
            catch (System.Exception e)
            {
                logger.LogError("APPSERVER", SubSystemID.AI, new LoggingContext("SystemLog"), e, e.Message, null);
            }

            return documentToBeDeleted;
        }

        /// <summary>
        /// deletes a document from which is sent from the core
        /// </summary>
        /// <param name="saveDataItem"></param>
        /// <param name="documentToBeDeleted"></param>
        public void DeleteDocument(SaveDataItem saveDataItem, Dictionary<string, object> documentToBeDeleted, ISessionContext sessionContext)
        {
            try
            {
                _sessionContext = sessionContext;
                var mappingConfig = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                var tenantId = "IC_" + _sessionContext.ApplicationID().Split('.')[0];
                if (mappingConfig.IsNotNull() && mappingConfig.IncidentId.IsNotNullOrEmpty())
                {
                    // CreatePayloadToDelete adds its keys to the passed dictionary and returns
                    // that same object, so deleteDocument and documentToBeDeleted are one
                    // dictionary and the later calls may use either.
                    var deleteDocument = CreatePayloadToDelete(documentToBeDeleted, mappingConfig, tenantId);
                    // An empty dictionary, as GetDocumentToBeDeleted returns on failure, has no
                    // incident id, so this lookup throws and the catch logs it.
                    var incidentId = int.Parse(deleteDocument[mappingConfig.IncidentId].ToString());
                    var existingIncident = _incidentRepo.GetIncidentById(incidentId, tenantId);

                    // With no stored document the closed payload is added as new; otherwise it
                    // updates the stored one under that document's own incident id and _id.
                    if (existingIncident.IsNull() || existingIncident.IncidentDetails.IsNullOrEmptyValue())
                    {
                        _incidentRepo.AddIncident(documentToBeDeleted, mappingConfig, incidentId);
                    }
                    else
                    {
                        documentToBeDeleted.Add(@"_id", existingIncident._id);
                        _incidentRepo.UpdateIncident(documentToBeDeleted, mappingConfig, existingIncident.IncidentId, tenantId);
                    }
                }
                else
                {
                    logger.LogWarn("APPSERVER", SubSystemID.DataStorage, new LoggingContext("SystemLog"), "Mapping config was null", null);
                }
            }
            catch (System.Exception e)
            {
                logger.LogError("APPSERVER", SubSystemID.DataStorage, new LoggingContext("SystemLog"), e, e.Message, null);
            }
        }

        /// <summary>
        /// Starts from the fixed keys of a new record, then for every public property of the
        /// mapping whose value names a field present in the record copies that field, e.g. a
        /// property holding "IncidentNumber" copies values["IncidentNumber"]; null or unmatched
        /// properties are skipped, and two properties naming one field make Add throw.
        /// </summary>
        private Dictionary<string, object> CreatePayloadtoInsert(SerializableDictionary<string, object> recordValues, string tenantId, IncidentCorMappingConfig mappingConfig)
        {
            
            var documentToInsert = new Dictionary<string, object>
            {
                { "tenantId", tenantId},
                { "RecordStatus", "New"},
                { "TextUpdate", false},
            };
       
            foreach (var propertyInfo in typeof(IncidentCorMappingConfig).GetProperties())
            {
                var mappedField = propertyInfo.GetValue(mappingConfig)?.ToString();
                if (mappedField != null && recordValues.ContainsKey(mappedField))
                {
                    documentToInsert.Add(mappedField, recordValues[mappedField]);
                }
            }
            return documentToInsert;
        }

        /// <summary>
        /// If the saved values are null the result stays empty, which makes CreateAndUpdateDocument
        /// skip the write; otherwise the mapped columns are read back and the status keys are
        /// added.
        /// </summary>
        private Dictionary<string, object> CreatePayloadToUpdate(SaveDataItem saveDataItem, IncidentCorMappingConfig mappingConfig, string tenantId)
        {
            var documentToUpdate = new Dictionary<string, object>();
            if (saveDataItem.values.IsNotNull() && saveDataItem.values.Keys.IsNotNull())
            {
                documentToUpdate = ExecuteQueryCommand(saveDataItem, mappingConfig);
                documentToUpdate.Add("tenantId", tenantId);

                // RecordStatus is Closed whenever the mapped status field is among the read-back
                // keys, and Updated otherwise.
                if (documentToUpdate.Keys.Contains(mappingConfig.IncidentStatus))
                {
                    documentToUpdate.Add("RecordStatus", "Closed");
                }
                else
                {
                    documentToUpdate.Add("RecordStatus", "Updated");
                }


                //this is a case where we want to process any changes made to the subject and description fields, 
                // these are the properties that will be passed from the front end 
                // we check to see if these are present in the values sent from the core if they are pressent add textUpdate with true
                var containSubjctAndDescription = saveDataItem.values.ContainsAnyKeys(mappingConfig.Subject, mappingConfig.Description);
                documentToUpdate.Add("TextUpdate", containSubjctAndDescription);
            }
            return documentToUpdate;
        }

        /// <summary>
        /// Mutates and returns the caller's dictionary; Add throws if tenantId, RecordStatus or
        /// TextUpdate is already present, so a dictionary can pass through here only once.
        /// </summary>
        private Dictionary<string, object> CreatePayloadToDelete(Dictionary<string, object> documentToBeDeleted, IncidentCorMappingConfig mappingConfig, string tenantId)
        {
            documentToBeDeleted.Add("tenantId", tenantId);
            documentToBeDeleted.Add("RecordStatus", "Closed");
            documentToBeDeleted.Add("TextUpdate", false);

            return documentToBeDeleted;
        }

        //this takes in a savedataitem and the property that you want to GET from it and returns the value
        private Dictionary<string,object> ExecuteQueryCommand(SaveDataItem saveDataItem, IncidentCorMappingConfig mappingConfig)
        {
            // Selects RecId and each mapped column of the Incident row whose RecId is the saved
            // item's objectId, returning the values keyed by field name; with no mapping it logs a
            // warning and returns an empty dictionary.
            var documentToUpdate = new Dictionary<string, object>();
            if (mappingConfig.IsNotNull() && mappingConfig.IncidentId.IsNotNull())
            {
                 ExecuteQuery<Query>(query =>
                 {
                    query.Select.Add("RecId");
                    // Indexes run from 0 to the mapping's property count minus two and look up
                    // properties named Mapping0, Mapping1 and so on, e.g. with 6 properties
                    // Mapping0 to Mapping4 are read; null mappings stay out of the select.
                    for (int i = 0; i < mappingConfig.GetType().GetProperties().Length - 1; i++)
                    {
                        PropertyInfo propertyInfo = mappingConfig.GetType().GetProperty($"Mapping{i}");
                        if (!propertyInfo.GetValue(mappingConfig).IsNull())
                        {
                            query.Select.Add(propertyInfo.GetValue(mappingConfig).ToString());
                        }
                    }

                    query.From = "Incident";
                    // Single quotes in the object id are doubled inside the SQL literal, e.g.
                    // O'Neil becomes O''Neil.
                    query.Where = ($"[RecId] = '{saveDataItem.objectId?.Replace("'", "''")}'");
                    using (var queryReader = query.Execute())
                    {
                        while (queryReader.Read())
                        {
                            for (int i = 0; i < mappingConfig.GetType().GetProperties().Length - 1; i++)
                            {
                                PropertyInfo propertyInfo = mappingConfig.GetType().GetProperty($"Mapping{i}");
                                if (!propertyInfo.GetValue(mappingConfig).IsNull())
                                {
                                    // For a row whose RecId equals objectId the database value is
                                    // taken, otherwise the saved item's own value for that field;
                                    // more than one row, or two mappings naming one field, makes
                                    // Add throw on the repeated key.
                                    documentToUpdate.Add(propertyInfo.GetValue(mappingConfig).ToString(), ((string) queryReader["RecId"] == saveDataItem.objectId) ?
                                        queryReader[propertyInfo.GetValue(mappingConfig).ToString()] : saveDataItem.values[propertyInfo.GetValue(mappingConfig).ToString()]);
                                }
                            }
                        }
                    }
                });
            }
            else
            {
                logger.LogWarn("APPSERVER", SubSystemID.AI, new LoggingContext("SystemLog"), "Mapping was null", null);
            }

            return documentToUpdate;
        }

        /// <summary>
        /// Opens a connection from the stored session context, creates the command by reflection,
        /// attaches the connection and checks that the Incident table exists before running the
        /// caller's action, so the query runs while the connection is open.
        /// </summary>
        protected virtual TCommand ExecuteQuery<TCommand>(System.Action<TCommand> queryAction, object[] cmdConstructionParams = null) where TCommand : Command
        {
            if (typeof(TCommand) == typeof(Query) && cmdConstructionParams == null)
            {
                // A Query with no arguments gets one null constructor argument, so CreateInstance
                // picks a one-parameter constructor.
                cmdConstructionParams = new object[1];
            }

            using (var connection = new Connection(_sessionContext))
            {
                using (var command = (TCommand) System.Activator.CreateInstance(typeof(TCommand), cmdConstructionParams))
                {
                    command.Connection = connection;
                    if (!SchemaQuery.TableExists(connection, "Incident", false, null))
                    {
                        throw new System.Exception("Table Incident# does not exist in the DB");
                    }

                    queryAction(command);
                    return command;
                }
            }
        }
    }
}
