/*
 * Writes Workflow XElements, in the shape WorkflowMetadataAccess builds, back to the workflow type
 * and definition tables. Insert and Update act only on ActionAwarenessTerm. Update falls back to
 * inserting when the definition RecId is not found, and the insert path either reuses a type
 * matched by WorkflowTypeExist or creates the type and the definition together in one transaction.
 * With InMemoryValidator set, each public call brackets its work in one DdlController tracking
 * session, ends it with success only when no TransactionalError result was produced, and stores
 * the returned state in ValidatorSqlSchemaState. Errors inside the connection work come back as
 * TransactionalError results, while reading a missing attribute or element before that work
 * throws, as does Update for other metadata types.
 */
using SaaS.Shared;
using SaaS.StandardizedMetadata;
using DataLayer;
using SaaS.Shared.Extensions;

using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.WebUI.WorkflowMetadataServices
{
    public partial class WorkflowMetadataUpdate : IMetadataUpdate
    {
        private ISessionContext SessionContext { get; set; }
        /// <summary>
        /// Selects the validator variants of the Helper queries and turns on tracking around each
        /// public call.
        /// </summary>
        public bool InMemoryValidator { get; set; }
        /// <summary>
        /// Opaque state handed to DdlController.BeginTracking and replaced by whatever EndTracking
        /// returns.
        /// </summary>
        public object ValidatorSqlSchemaState { get; set; }

        public WorkflowMetadataUpdate(ISessionContext sessionContext)
        {
            SessionContext = sessionContext;
        }

        /// <summary>
        /// Copies InsertInternal's results into a list for the caller; any metadata type other than
        /// ActionAwarenessTerm yields an empty list.
        /// </summary>
        public IEnumerable<TransactionalResult> Insert(MetadataType metadataType, XElement workflow)
        {
            var result = new List<TransactionalResult>();
            result.AddRange(InsertInternal(metadataType, workflow, null));
            return result;
        }

        /// <summary>
        /// outerConnection is non-null only when Update calls in. In that case the caller owns
        /// tracking and closing, so this method neither begins nor ends tracking and does not close
        /// the connection.
        /// </summary>
        private IEnumerable<TransactionalResult> InsertInternal(MetadataType metadataType, XElement workflow, IConnection outerConnection = null)
        {
            var result = new List<TransactionalResult>();

            // Other metadata types skip all work and return an empty result list.
            if (metadataType == MetadataType.ActionAwarenessTerm)
            {
                var defRecId = GetAttribute(workflow, "BRADALIN_ID");
                var workflowTypeRecId = GetElement(workflow, "TypeRecId").Value;
                var workflowTypeName = GetElement(workflow, "Name").Value;
                var workflowTypeObjectType = GetElement(workflow, "ObjectType").Value;

                // A connection created here is closed in the finally block, while an outer
                // connection is left open for its caller.
                var connection = outerConnection ?? new Connection(SessionContext); 
                try
                {
                    //Start tracking only on Insert
                    if (InMemoryValidator && outerConnection == null)
                    {
                        DataLayer.DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
                    }

                    string foundTypeRecId = null;
                    // The definition is linked to the RecId read from the matching type record
                    // rather than to TypeRecId from the XML.
                    if (WorkflowTypeExist(workflowTypeName, workflowTypeObjectType, workflowTypeRecId, out foundTypeRecId, connection))
                    {
                       result.AddRange(CreateWorkflowDefinition(workflowTypeName, workflowTypeObjectType, defRecId, foundTypeRecId, workflow, connection));
                    }
                    else
                    {
                       result.AddRange(CreateWorkflowTypeAndDefinition(workflowTypeName, workflowTypeObjectType, defRecId, workflow, connection));
                    }
                    if (InMemoryValidator && outerConnection == null)
                    {
                        // A single TransactionalError among the results, for example one error in
                        // three entries, ends tracking with false.
                        var hasErrors = result.Any(a => a.TransactionalResultType == TransactionalResult.TransactionalError);
                        ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, !hasErrors);
                    }               
                }
                catch (Exception ex)
                {
                    if (InMemoryValidator && outerConnection == null)
                    {
                        ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, false);
                    }
                    var message = string.Format("Could not create workflow definition");  
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, message, ex));
                }    
                finally
                {
                    // Close only if connction is created locally
                    if (outerConnection == null)
                    {
                        connection.Close();
                    }
                }
               
            }
            return result;
        }

        /// <summary>
        /// Updates the definition named by the BRADALIN_ID attribute, or inserts it when no
        /// definition with that RecId exists. Any other metadata type throws
        /// NotImplementedException.
        /// </summary>
        public IEnumerable<TransactionalResult> Update(MetadataType metadataType, XElement workflow)
        {
            var result = new List<TransactionalResult>();

            if (metadataType == MetadataType.ActionAwarenessTerm)
            {
                var defRecId = GetAttribute(workflow, "BRADALIN_ID");
                var workflowTypeName = GetElement(workflow, "Name").Value;
                var workflowTypeObjectType = GetElement(workflow, "ObjectType").Value;
                var workflowTypeRecId = GetElement(workflow, "TypeRecId").Value;
               
                using (var connection = new Connection(SessionContext))
                {
                    try
                    {
                        if (InMemoryValidator)
                        {
                            DataLayer.DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
                        }                        
                        // Check if def record exist else insert
                        if (!WorkflowDefinitionExist(defRecId, connection))
                        {
                            // The insert runs on this connection, so InsertInternal skips its own
                            // tracking and this method ends the session itself before returning
                            // early.
                            result.AddRange(InsertInternal(metadataType,workflow,connection));       
                            if (InMemoryValidator)
                            {
                                var hasErrors = result.Any(a => a.TransactionalResultType == TransactionalResult.TransactionalError);
                                ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, !hasErrors);
                            }
                            return result;
                        }
                        else
                        {
                            // An existing definition goes to UpdateWorkflowDefinition together
                            // with the TypeRecId taken from the XML.
                            result.AddRange(UpdateWorkflowDefinition(workflowTypeName, workflowTypeObjectType, defRecId, workflowTypeRecId, workflow, connection));
                        }
                        if (InMemoryValidator)
                        {
                            var hasErrors = result.Any(a => a.TransactionalResultType == TransactionalResult.TransactionalError);
                            ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, !hasErrors);
                        }
                        
                    }                    
                    catch (Exception ex)
                    {
                        // Exceptions, including those rethrown by WorkflowDefinitionExist, end
                        // tracking with false and become one TransactionalError result.
                        if (InMemoryValidator)
                        {
                            ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, false);
                        }
                        var message = string.Format("Could not update workflow definition");
                        result.Add(new TransactionalResult(TransactionalResult.TransactionalError, message, ex));
                    }                   
                }
            }
            else
            {
                throw new NotImplementedException();
            }

            return result;
        }


        /// <summary>
        /// Throws when the attribute is absent, because Attribute returns null and Value is then
        /// read from null.
        /// </summary>
        private string GetAttribute(XElement workflow, string name)
        {
            return workflow.Attribute(XName.Get(name)).Value.ToString();
        }

        /// <summary>
        /// Returns the first child element with that name; First() throws InvalidOperationException
        /// when there is none.
        /// </summary>
        private XElement GetElement(XElement workflow, string name)
        {
            return workflow.Elements(XName.Get(name)).First();
        }

        /// <summary>
        /// Returns true with typeRecId set to the type.RecId of the first matching record. No
        /// match, or any exception, returns false with typeRecId null, which sends InsertInternal
        /// down the path that creates a new type.
        /// </summary>
        private bool WorkflowTypeExist(string name, string objectType, string orgTypeRecId, out string typeRecId, DataLayer.IConnection connection )
        {
            typeRecId = null;
            try
            {
                var query = !InMemoryValidator ? Helper.CreateWorkflowTypeExistQuery(connection, name, objectType, orgTypeRecId) : 
                    Helper.CreateWorkflowTypeExistQueryOverload(connection, name, objectType, orgTypeRecId);
                
                // Any() and the loop each enumerate the query, and the loop stops after the first
                // record.
                if (query.Any())
                {
                    foreach (var rec in query)
                    {
                        typeRecId = rec.tf["type.RecId"].GetString();
                        break;
                    }                                       
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when a definition with this RecId exists; exceptions pass through to the
        /// caller.
        /// </summary>
        private bool WorkflowDefinitionExist(string defRecId, IConnection connection)
        {
            try
            {
                  Query query = !InMemoryValidator ? Helper.CreateWorkflowQueryById(connection, defRecId) : 
                      Helper.CreateWorkflowQueryDefinitionById(connection, defRecId);             
                  
                  if(query.Any())
                  {
                     return true;
                  }
            }
            catch(Exception e)
            {
                throw;
            }
            return false;
        }

        /// <summary>
        /// Creates the type row and the definition row inside one transaction on the given
        /// connection. Outside validator mode it also writes a create entry to the change log
        /// before committing.
        /// </summary>
        private IEnumerable<TransactionalResult> CreateWorkflowTypeAndDefinition(string name, string objectType,
            string defRecId, XElement workflow, IConnection connection)
        {
            var result = new List<TransactionalResult>();

            var typeRecId = GetElement(workflow, "TypeRecId").Value;
            var displayName = GetElement(workflow, "DisplayName").Value;
            var category = GetElement(workflow, "Category").Value;
            var isInternal = GetElement(workflow, "IsInternal").Value;
            var description = GetElement(workflow, "Description").Value;
            var isPublished = GetElement(workflow, "IsPublished").Value;
            var isActive = GetElement(workflow, "IsActive").Value;
            var isDeleted = GetElement(workflow, "IsDeleted").Value;
            var majorDefVersion = GetElement(workflow, "MajorDefVersion").Value;
            var defVersion = GetElement(workflow, "DefVersion").Value;
            // An element that holds child elements is serialised with ConvertXElementToString. An
            // element that holds only text or CDATA, as WorkflowMetadataAccess builds them, gives
            // that text through Value.
            var triggerDetailsElement = GetElement(workflow, "TriggerDetails");
            string triggerDetails = "";
            if (triggerDetailsElement != null && triggerDetailsElement.HasElements)
            {
                triggerDetails = triggerDetailsElement.ConvertXElementToString();
            }
            else if (triggerDetailsElement != null)
            {
                triggerDetails = triggerDetailsElement.Value;
            }
            var exceptionHandlingElement = GetElement(workflow, "ExceptionHandling");
            string exceptionHandling = "";
            if (exceptionHandlingElement != null && exceptionHandlingElement.HasElements)
            {
                exceptionHandling = exceptionHandlingElement.ConvertXElementToString();
            }
            else if (exceptionHandlingElement != null)
            {
                exceptionHandling = exceptionHandlingElement.Value;
            }
            var Details = GetElement(workflow, "Details");
            string details = "";
            if (Details != null && Details.HasElements)
            {
                details = Details.ConvertXElementToString();
            }
            else if (Details != null)
            {
                details = Details.Value;
            }

            // DefVersion falls back to 1 whenever it does not parse as a short: "3" gives 3, while
            // "", "abc" or "40000" (above 32767) give 1.
            short defVersionValue = 1;
            if (!short.TryParse(defVersion, out defVersionValue))
            {
                defVersionValue = 1;
            }

            // The transaction is started on the caller's connection, so the change log write below
            // is part of it.
            ITransaction transaction = connection.StartTransaction();
            try
            {
                // A single timestamp is taken, so the created and last-modified values on both
                // rows are identical.
                var now = DateTime.UtcNow;
                // Insert Workflow Type
                var insWorkflowType = new Insert("Bradalin_def_workflow_type");
                insWorkflowType.Connection = connection;
                insWorkflowType.SetValue("RecId", typeRecId);
                insWorkflowType.SetValue("CreatedBy", SessionContext.LoginID());
                insWorkflowType.SetValue("CreatedDateTime", now);
                insWorkflowType.SetValue("LastModBy", SessionContext.LoginID());
                insWorkflowType.SetValue("LastModDateTime", now);
                insWorkflowType.SetValue("Name", name);
                insWorkflowType.SetValue("DisplayName", displayName);
                insWorkflowType.SetValue("Description", description);
                insWorkflowType.SetValue("ObjectType", objectType);
                insWorkflowType.SetValue("Category", category);
                insWorkflowType.SetValue("IsInternal", isInternal);
                // A zero row count rolls back and returns the error before the definition insert
                // is attempted.
                if (insWorkflowType.Execute() < 1)
                {
                    var message = string.Format("Could not insert workflow type: Name:{0}, ObjectType:{1}", name, objectType);
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, message));
                    transaction.Rollback();
                    return result;
                }
                // Insert  Workflow Definition          
                var insWorkflow = new Insert("Bradalin_def_workflow_definition");
                insWorkflow.Connection = connection;
                insWorkflow.SetValue("RecId", defRecId);
                insWorkflow.SetValue("CreatedBy", SessionContext.LoginID());
                insWorkflow.SetValue("CreatedDateTime", now);
                insWorkflow.SetValue("LastModBy", SessionContext.LoginID());
                insWorkflow.SetValue("LastModDateTime", now);
                insWorkflow.SetValue("IsPublished", isPublished);
                insWorkflow.SetValue("IsActive", isActive);
                insWorkflow.SetValue("IsDeleted", isDeleted);
                insWorkflow.SetValue("MajorDefVersion", majorDefVersion);
                insWorkflow.SetValue("DefVersion", defVersionValue);
                insWorkflow.SetValue("TriggerDetails", triggerDetails);
                insWorkflow.SetValue("ExceptionHandling", exceptionHandling);
                insWorkflow.SetValue("Details", details);
                // The definition is linked to its type through the type RecId and the type table
                // name.
                insWorkflow.SetValue("WorkflowTypeLink_RecID", typeRecId);
                insWorkflow.SetValue("WorkflowTypeLink_Category", "Bradalin_def_workflow_type");
                if (insWorkflow.Execute() < 1)
                {
                    var message = string.Format("Could not insert workflow definition: Name:{0}, ObjectType:{1}, Definition RecId {2}", name, objectType, defRecId);
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, message));
                }
                // In validator mode no change log entry is written.
                if (!InMemoryValidator)
                {
                    // Get workflow definition
                    var workflowAccess = new WorkflowMetadataAccess(SessionContext) { InMemoryValidator = InMemoryValidator, ValidatorSqlSchemaState = ValidatorSqlSchemaState };

                    // Re-reads the definition on the same connection inside the open transaction,
                    // so the logged XML reflects the row just inserted.
                    var newXmlDefinition = workflowAccess.GetXmlDefinition(connection, MetadataType.ActionAwarenessTerm, defRecId);

                    // Log new definition as create
                    var logState = new ChangeLogState
                    {
                        ToLog = true,
                        OpType = "C",
                        ObjectId = defRecId,
                        ObjectType = MetadataType.ActionAwarenessTerm.ToString(),
                        OldXml = null,
                        NewXml = newXmlDefinition,
                        OnBusinessObject = newXmlDefinition.ReadBusinessObjectB4Pluralized()
                    };
                    // The entry uses OpType "C" with no OldXml, which records a creation.
                    ChangeLogger.LogChangeLog(SessionContext, connection, logState);
                }
                  

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any exception rolls back both inserts. The validator-mode result keeps only the
                // message, while the normal result keeps the whole exception.
                transaction.Rollback();
                result.Add(InMemoryValidator ? new TransactionalResult(TransactionalResult.TransactionalError, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));              
            }
            return result;
        }
    }
}
