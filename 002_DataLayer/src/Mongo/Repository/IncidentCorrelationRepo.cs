/*
 * Keeps a tenant's Mongo incident documents in step with saves to a record table, turning create,
 * update and delete events into field dictionaries for IISMIncidentRepo. Each handler loads the
 * field mapping for the session and derives the tenant id from the application id. It builds its
 * dictionary in ExecuteQueryCommand, which reads the saved record by RecId and lays the save's
 * values over it. Deletion takes two steps: GetDocumentToBeDeleted reads the record while it still
 * exists, and DeleteDocument later stores that data with RecordStatus Closed. ExecuteQuery
 * connects through _sessionContext, so each public method sets it before querying.
 */
using ServiceManager.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.CorrelationMapping.Models;
using DataLayer.CorrelationMapping.Repository;
using DataLayer.Mongo.DataBaseModels;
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
        /// <summary>
        /// Set at the start of every public handler and read by ExecuteQuery to open its
        /// connection; each call overwrites it, so it reflects only the latest session.
        /// </summary>
        private ISessionContext _sessionContext;

        /// <summary>
        /// Dependencies come from ServiceFactory; no constructor takes them directly.
        /// </summary>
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
                // The tenant id is "IC_" plus the application id up to its first dot, so "abc.def"
                // gives "IC_abc". ISMIncidentRepo passes it to ChangeDatabase and stores it as
                // TenantId.
                string tenantId = "IC_" + _sessionContext.ApplicationID().Split('.')[0];
                IncidentCorMappingConfig mapping = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);

                // Without a mapping or a mapped incident id field nothing can be keyed, so the
                // insert is skipped with only a warning.
                if (mapping.IsNull() || mapping.IncidentId.IsNullOrEmpty())
                {
                    logger.LogWarn(SubSystemID.DAT_LAYER_INC_CORR, LoggingContext.FromSessionContext(sessionContext), "Incident corerlation mapping definition is null");
                }
                else
                {
                    // An op with no values is ignored without logging.
                    if (op.Values is not null && op.Values.Any())
                    {
                        Dictionary<string, object> documentToInsert = CreateDocumenttoInsert(op, tenantId, mapping);
                        if (documentToInsert.IsNotNull() && documentToInsert.Any())
                        {
                            // The incident id is read back as text; a null id value makes this
                            // line throw, and the catch below logs it.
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
                // A null mapping throws at its first use below and is logged by the catch.
                IncidentCorMappingConfig mapping = _incidentCorrMappingRepo.GetMappingDefinition(sessionContext);
                if (op.Values is not null && op.Values.Any())
                {
                    // Returns early when subject, description and category are unchanged and the
                    // status is either unchanged or now Closed. Status is indexed only after
                    // Changed confirms the op holds it. So closing an incident with no other
                    // change writes nothing. Any text or category change, or a status change to
                    // another value, continues.
                    if (!Changed(op, mapping.Subject) && !Changed(op, mapping.Description) &&
                        !Changed(op, mapping.Category) && (!Changed(op, mapping.IncidentStatus) ||
                        op.Values[mapping.IncidentStatus].Current.Equals("Closed")))
                    { return; }

                    Dictionary<string, object> documentToUpdate = CreatDocumentToUpdate(op, mapping, tenantId);
                    // Parsing the id first means a dictionary without the mapped id key throws
                    // KeyNotFoundException here, before the count check.
                    int incidentId = int.Parse(documentToUpdate[mapping.IncidentId].ToString());
                    // Looking up the stored document lets the method choose between replacing it
                    // and adding a new one.
                    ISMIncident incidentDocument = _incidentRepo.GetIncidentById(incidentId, tenantId, default);
                    // Proceeds only when at least one key of the built document is among the
                    // fields the op carries values for.
                    if (documentToUpdate.Count != 0 && op.Values.Keys.Intersect(documentToUpdate.Keys).Any())
                    {
                        // An existing document with details is replaced and keeps its _id. A
                        // missing one, or one with empty details, is added as new, so an update to
                        // a record that was never mirrored still creates its document.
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
            // Must run while the record still exists, since ExecuteQueryCommand reads it by RecId;
            // on a missing mapping or any error the empty dictionary is returned.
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
                    // CreatePayloadToDelete adds keys to the caller's dictionary itself, so
                    // passing the same dictionary twice throws on the duplicate tenantId key.
                    Dictionary<string, object> documentToBeDeleted = CreatePayloadToDelete(documentIdsToBeDeleted, mapping, tenantId);
                    int incidentId = int.Parse(documentToBeDeleted[mapping.IncidentId].ToString());
                    ISMIncident incidentDocument = _incidentRepo.GetIncidentById(incidentId, tenantId, default);
                    // The closed state is written either way: as a new document when none with
                    // details is stored, otherwise as a replacement carrying the stored _id.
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

        /// <summary>
        /// Adds the fixed keys CreateIncidentPayload requires, marking a new record as New with no
        /// text update and no category change.
        /// </summary>
        private Dictionary<string, object> CreateDocumenttoInsert(ObjectTransaction.ObjectOp op, string tenantId, IncidentCorMappingConfig mappingConfig)
        {
            Dictionary<string, object> documentToInsert = ExecuteQueryCommand(op, mappingConfig);
            documentToInsert.Add("tenantId", tenantId);
            documentToInsert.Add("RecordStatus", "New");
            documentToInsert.Add("TextUpdate", false);
            documentToInsert.Add("CategoryOld", "No Change");
            return documentToInsert;
        }

        private Dictionary<string, object> CreatDocumentToUpdate(ObjectTransaction.ObjectOp op, IncidentCorMappingConfig mappingConfig, string tenantId)
        {
            Dictionary<string, object> documentToUpdate = ExecuteQueryCommand(op, mappingConfig);
            // CategoryOld holds the category from before this save when the op carries it:
            // Database "Network" with Current "Printer" stores "Network", while Category holds
            // "Printer". Otherwise it falls back to the queried category.
            documentToUpdate.Add("CategoryOld", op.Values.TryGetValue(mappingConfig.Category, out ObjectTransaction.ObjectOp.FieldValue category) ? category.Database : documentToUpdate[mappingConfig.Category]);
            documentToUpdate.Add("tenantId", tenantId);
            // The status key is present only when ExecuteQueryCommand saw the op set status to
            // Closed, so that case is recorded as Closed and every other update as Updated.
            if (documentToUpdate.ContainsKey(mappingConfig.IncidentStatus))
            {
                documentToUpdate.Add("RecordStatus", "Closed");
            }
            else
            {
                documentToUpdate.Add("RecordStatus", "Updated");
            }
            // TextUpdate flags a change to subject or description; a change to category alone
            // leaves it false.
            if (Changed(op, mappingConfig.Subject) || Changed(op, mappingConfig.Description))
            {
                documentToUpdate.Add("TextUpdate", true);
            }
            else
            {
                documentToUpdate.Add("TextUpdate", false);
            }

            return documentToUpdate;
        }

        /// <summary>
        /// A field counts as changed only if the op has a current value for it that differs from
        /// the database value under object.Equals, so two nulls or equal boxed values count as
        /// unchanged.
        /// </summary>
        private static bool Changed(ObjectTransaction.ObjectOp op, string field)
        {
            return op.HasCurrentValue(field) && !Equals(op.Values[field].Current, op.Values[field].Database);
        }

        /// <summary>
        /// Mutates and returns the given dictionary, adding the same fixed keys an insert uses but
        /// with RecordStatus Closed.
        /// </summary>
        private Dictionary<string, object> CreatePayloadToDelete(Dictionary<string, object> documentToBeDeleted, IncidentCorMappingConfig mappingConfig, string tenantId)
        {
            documentToBeDeleted.Add("tenantId", tenantId);
            documentToBeDeleted.Add("RecordStatus", "Closed");
            documentToBeDeleted.Add("TextUpdate", false);
            documentToBeDeleted.Add("CategoryOld", "No Change");
            return documentToBeDeleted;
        }

        /// <summary>
        /// Returns the mapped fields of the record whose RecId equals op.Id, with any values the op
        /// carries replacing the queried ones. The result is empty when the mapping or its id field
        /// is null. Keys are mapped field names, so two mapping entries with the same name make Add
        /// throw.
        /// </summary>
        private Dictionary<string, object> ExecuteQueryCommand(ObjectTransaction.ObjectOp op, IncidentCorMappingConfig mappingConfig)
        {

            Dictionary<string, object> documentToUpdate = new Dictionary<string, object>();
            if (mappingConfig.IsNotNull() && mappingConfig.IncidentId.IsNotNull())
            {
                ExecuteQuery<Query>(q =>
                {
                    // The op's table reference has '#' trimmed from both ends, so "Incident#"
                    // becomes "Incident".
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
                    // Values are read inside the lambda because ExecuteQuery disposes the command
                    // before returning it. The id keeps its raw type while the text fields become
                    // strings, and a record that is not found leaves every entry null.
                    documentToUpdate.Add(mappingConfig.IncidentId, q.FirstOrDefault()?[mappingConfig.IncidentId]);
                    documentToUpdate.Add(mappingConfig.Subject, q.FirstOrDefault()?[mappingConfig.Subject]?.ToString());
                    documentToUpdate.Add(mappingConfig.Description, q.FirstOrDefault()?[mappingConfig.Description]?.ToString());
                    documentToUpdate.Add(mappingConfig.Category, q.FirstOrDefault()?[mappingConfig.Category]?.ToString());
                    documentToUpdate.Add(mappingConfig.LastUpdatedDateTime, q.FirstOrDefault()?[mappingConfig.LastUpdatedDateTime]?.ToString());
                    // The status field is included only when the op sets it to Closed; its
                    // presence is what CreatDocumentToUpdate checks.
                    if ((op.Values.Keys).Contains(mappingConfig.IncidentStatus) && op.Values[mappingConfig.IncidentStatus].Current.Equals("Closed"))
                    {
                        documentToUpdate.Add(mappingConfig.IncidentStatus, q.FirstOrDefault()?[mappingConfig.IncidentStatus]?.ToString());
                    }
                });
                // the query reads the record as committed: what this save set (an insert's every value) is laid over it
                foreach (string field in documentToUpdate.Keys.ToList())
                {
                    // Only keys the op holds a current value for are overwritten. The loop runs
                    // over a copied key list, since changing the dictionary while enumerating its
                    // live keys would throw.
                    if (op.TryGetCurrentValue(field, out object value))
                    {
                        documentToUpdate[field] = value;
                    }
                }
            }
            else
            {
                logger.LogWarn("DAT-LYR", SubSystemID.DAT_LAYER_EXE, new LoggingContext("SystemLog"), "Mapping was null");
            }
            return documentToUpdate;
        }
        /// <summary>
        /// Opens a connection from _sessionContext, builds the command, runs queryAction on it and
        /// disposes both; being protected virtual lets a subclass supply its own execution.
        /// </summary>
        protected virtual TCommand ExecuteQuery<TCommand>(Action<TCommand> queryAction, object[] cmdConstructionParams = null)
            where TCommand : Command
        {
            // A Query is created with one null constructor argument when no arguments are
            // supplied.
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
                    // The check always looks for the table named Incident, whatever table
                    // queryAction uses; when it is absent an exception is thrown and queryAction
                    // never runs.
                    if (!SchemaQuery.TableExists(connection, "Incident", false, null))
                    {
                        throw new Exception("Table " + "Incident" + "# does not exist in the DB");
                    }
                    queryAction(command);

                    // The returned command has already been disposed by the finally block, so its
                    // results are usable only inside queryAction.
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
