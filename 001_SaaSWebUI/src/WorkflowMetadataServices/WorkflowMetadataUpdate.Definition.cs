/*
 * Inserts, updates and deletes workflow definition rows and records each change in the change log.
 * Create and update share two helpers: ReadDefinitionValues pulls values out of the workflow XML,
 * and SetDefinitionValues copies them onto an insert or update; update also rewrites the linked
 * type row. Each write runs in a transaction on the caller's connection (Delete opens its own),
 * and exceptions raised inside it are rolled back and turned into TransactionalResult entries. In
 * InMemoryValidator mode, change log work is skipped, and Delete brackets its work with
 * DdlController tracking whose outcome is stored in ValidatorSqlSchemaState.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using DataLayer;
using SaaS.Shared;
using SaaS.Shared.Extensions;
using SaaS.StandardizedMetadata;

namespace SaaS.WebUI.WorkflowMetadataServices
{
    public partial class WorkflowMetadataUpdate
    {
        /// <summary>
        /// Table names used here; SetDefinitionValues also stores the type table name as the
        /// definition's link category.
        /// </summary>
        private const string WorkflowTypeTable = "Bradalin_def_workflow_type";
        private const string WorkflowDefinitionTable = "Bradalin_def_workflow_definition";

        /// <summary>
        /// Returns an empty list on success; each failure adds one error result.
        /// </summary>
        public IEnumerable<TransactionalResult> Delete(MetadataType metadataType, string id)
        {
            var result = new List<TransactionalResult>();
            // the provider's WorkflowType and the definitions' ActionAwarenessTerm both name a workflow definition by its RecId
            if ((metadataType != MetadataType.ActionAwarenessTerm && metadataType != MetadataType.WorkflowType) || string.IsNullOrEmpty(id))
            {
                // Any other metadata type, or an empty id, is a no-op: an empty result and no
                // connection opened.
                return result;
            }

            using (var connection = new Connection(SessionContext))
            {
                // In validator mode DdlController tracking spans the whole transaction; it ends
                // with true after commit or false after rollback.
                if (InMemoryValidator)
                {
                    DataLayer.DdlController.BeginTracking(connection, ValidatorSqlSchemaState);
                }
                ITransaction transaction = connection.StartTransaction();
                try
                {
                    XElement oldXmlDefinition = null;
                    // The old XML is read before the delete, while the row still exists; in
                    // validator mode it stays null, so no change log entry is written.
                    if (!InMemoryValidator)
                    {
                        var workflowAccess = new WorkflowMetadataAccess(SessionContext) { InMemoryValidator = InMemoryValidator, ValidatorSqlSchemaState = ValidatorSqlSchemaState };
                        oldXmlDefinition = workflowAccess.GetXmlDefinition(connection, metadataType, id);
                    }

                    // Only the definition row is deleted; its type row is left in place.
                    var delete = new Delete(WorkflowDefinitionTable);
                    delete.Connection = connection;
                    delete.AddWhere(r => r.tf["RecId"] == id);
                    // Zero rows affected means no such definition. This is reported as an error,
                    // but the transaction is still committed.
                    if (delete.Execute() < 1)
                    {
                        result.Add(new TransactionalResult(TransactionalResult.TransactionalError, string.Format("Could not delete workflow definition: Definition RecId {0}", id)));
                    }
                    else if (oldXmlDefinition != null)
                    {
                        // A "D" entry carries only the old XML, and the business object is read
                        // from it.
                        var logState = new ChangeLogState
                        {
                            ToLog = true,
                            OpType = "D",
                            ObjectId = id,
                            ObjectType = metadataType.ToString(),
                            OldXml = oldXmlDefinition,
                            NewXml = null,
                            OnBusinessObject = oldXmlDefinition.ReadBusinessObjectB4Pluralized()
                        };
                        ChangeLogger.LogChangeLog(SessionContext, connection, logState);
                    }
                    transaction.Commit();
                    if (InMemoryValidator)
                    {
                        // The tracked schema state is written back to the property after a
                        // successful commit.
                        ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, true);
                    }
                }
                catch (Exception ex)
                {
                    // A failure anywhere, including in the change log, rolls back the delete as
                    // well.
                    transaction.Rollback();
                    if (InMemoryValidator)
                    {
                        ValidatorSqlSchemaState = DataLayer.DdlController.EndTracking(connection, false);
                    }
                    // The exception is attached to the result rather than rethrown.
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, "Could not delete workflow definition", ex));
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts a new definition row with the given RecId, linked to typeRecId; the type row
        /// itself is not inserted or changed.
        /// </summary>
        private IEnumerable<TransactionalResult> CreateWorkflowDefinition(string name, string objectType, string defRecId, string typeRecId,
            XElement workflow, IConnection connection)
        {
            var result = new List<TransactionalResult>();
            // Read before the transaction starts and outside the try, so an exception from the XML
            // is not turned into a result.
            var values = ReadDefinitionValues(workflow);

            ITransaction transaction = connection.StartTransaction();
            try
            {
                // One UTC timestamp serves both the created and the last-modified columns.
                var now = DateTime.UtcNow;
                var insWorkflow = new Insert(WorkflowDefinitionTable);
                insWorkflow.Connection = connection;
                insWorkflow.SetValue("RecId", defRecId);
                insWorkflow.SetValue("CreatedBy", SessionContext.LoginID());
                insWorkflow.SetValue("CreatedDateTime", now);
                SetDefinitionValues(insWorkflow, values, typeRecId, now);
                // Zero rows inserted is recorded as an error, but logging and commit still follow.
                if (insWorkflow.Execute() < 1)
                {
                    var message = string.Format("Could not insert workflow definition: Name:{0}, ObjectType:{1}, Definition RecId {2}", name, objectType, defRecId);
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, message));
                }
                // A "C" entry has no old XML; the new XML is read back through the same connection
                // before commit.
                LogDefinitionChange(connection, "C", defRecId, null);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                // Validator mode keeps only the message; otherwise the whole exception is
                // attached.
                result.Add(InMemoryValidator ? new TransactionalResult(TransactionalResult.TransactionalError, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));
            }
            return result;
        }

        /// <summary>
        /// Updates the type row identified by typeRecId and the definition row identified by
        /// defRecId in one transaction.
        /// </summary>
        private IEnumerable<TransactionalResult> UpdateWorkflowDefinition(string name, string objectType, string defRecId, string typeRecId,
            XElement workflow, IConnection connection)
        {
            var result = new List<TransactionalResult>();
            var values = ReadDefinitionValues(workflow);

            XElement oldXmlDefinition = null;
            // The prior XML is read before any update so the log entry can hold old and new;
            // skipped in validator mode.
            if (!InMemoryValidator)
            {
                var workflowAccess = new WorkflowMetadataAccess(SessionContext) { InMemoryValidator = InMemoryValidator, ValidatorSqlSchemaState = ValidatorSqlSchemaState };
                oldXmlDefinition = workflowAccess.GetXmlDefinition(connection, MetadataType.ActionAwarenessTerm, defRecId);
            }

            ITransaction transaction = connection.StartTransaction();
            try
            {
                var now = DateTime.UtcNow;
                // The type row is rewritten from the same XML values as the definition, plus the
                // given name and object type.
                var updWorkflowType = new Update(WorkflowTypeTable);
                updWorkflowType.Connection = connection;
                updWorkflowType.SetValue("LastModBy", SessionContext.LoginID());
                updWorkflowType.SetValue("LastModDateTime", now);
                updWorkflowType.SetValue("Name", name);
                updWorkflowType.SetValue("DisplayName", values.DisplayName);
                updWorkflowType.SetValue("Description", values.Description);
                updWorkflowType.SetValue("ObjectType", objectType);
                updWorkflowType.SetValue("Category", values.Category);
                updWorkflowType.SetValue("IsInternal", values.IsInternal);
                updWorkflowType.AddWhere(r => r.tf["RecId"] == typeRecId);
                // Its affected-row count is not checked; only the definition update below can add
                // an error.
                updWorkflowType.Execute();

                var updWorkflow = new Update(WorkflowDefinitionTable);
                updWorkflow.Connection = connection;
                SetDefinitionValues(updWorkflow, values, typeRecId, now);
                updWorkflow.AddWhere(r => r.tf["RecId"] == defRecId);
                // Zero rows updated is recorded as an error, but logging and commit still follow.
                if (updWorkflow.Execute() < 1)
                {
                    var message = string.Format("Could not update workflow definition: Name:{0}, ObjectType:{1}, Definition RecId {2}", name, objectType, defRecId);
                    result.Add(new TransactionalResult(TransactionalResult.TransactionalError, message));
                }
                // A "U" entry carries the old XML read above and the new XML read after the
                // updates.
                LogDefinitionChange(connection, "U", defRecId, oldXmlDefinition);
                transaction.Commit();
            }
            catch (Exception ex)
            {
                transaction.Rollback();
                result.Add(InMemoryValidator ? new TransactionalResult(TransactionalResult.TransactionalError, ex.Message) : new TransactionalResult(TransactionalResult.TransactionalError, ex));
            }
            return result;
        }

        /// <summary>
        /// Writes one change log entry for a definition and does nothing in validator mode. The new
        /// XML is read with the caller's connection, before the caller commits.
        /// </summary>
        private void LogDefinitionChange(IConnection connection, string opType, string defRecId, XElement oldXmlDefinition)
        {
            if (InMemoryValidator)
            {
                return;
            }
            var workflowAccess = new WorkflowMetadataAccess(SessionContext) { InMemoryValidator = InMemoryValidator, ValidatorSqlSchemaState = ValidatorSqlSchemaState };
            var newXmlDefinition = workflowAccess.GetXmlDefinition(connection, MetadataType.ActionAwarenessTerm, defRecId);
            // The business object comes from the new XML, or from the old one when the new read
            // gave null.
            var logState = new ChangeLogState
            {
                ToLog = true,
                OpType = opType,
                ObjectId = defRecId,
                ObjectType = MetadataType.ActionAwarenessTerm.ToString(),
                OldXml = oldXmlDefinition,
                NewXml = newXmlDefinition,
                OnBusinessObject = (newXmlDefinition ?? oldXmlDefinition)?.ReadBusinessObjectB4Pluralized()
            };
            ChangeLogger.LogChangeLog(SessionContext, connection, logState);
        }

        /// <summary>
        /// Fills the columns shared by insert and update; RecId and the Created columns are set
        /// only by the insert.
        /// </summary>
        private void SetDefinitionValues(InsertUpdate statement, WorkflowDefinitionValues values, string typeRecId, DateTime now)
        {
            statement.SetValue("LastModBy", SessionContext.LoginID());
            statement.SetValue("LastModDateTime", now);
            statement.SetValue("IsPublished", values.IsPublished);
            statement.SetValue("IsActive", values.IsActive);
            statement.SetValue("IsDeleted", values.IsDeleted);
            statement.SetValue("MajorDefVersion", values.MajorDefVersion);
            statement.SetValue("DefVersion", values.DefVersion);
            statement.SetValue("TriggerDetails", values.TriggerDetails);
            statement.SetValue("ExceptionHandling", values.ExceptionHandling);
            statement.SetValue("Details", values.Details);
            // The link stores the type's RecId, with the type table name as its category.
            statement.SetValue("WorkflowTypeLink_RecID", typeRecId);
            statement.SetValue("WorkflowTypeLink_Category", WorkflowTypeTable);
        }

        /// <summary>
        /// Maps the workflow element's children onto WorkflowDefinitionValues. Plain fields take
        /// the element's text; the three content fields pass through ReadContent.
        /// </summary>
        private WorkflowDefinitionValues ReadDefinitionValues(XElement workflow)
        {
            short defVersionValue = 1;
            // DefVersion falls back to 1 when the text is not a short; e.g. "3" gives 3, while ""
            // or "70000" give 1.
            if (!short.TryParse(GetElement(workflow, "DefVersion").Value, out defVersionValue))
            {
                defVersionValue = 1;
            }
            return new WorkflowDefinitionValues
            {
                DisplayName = GetElement(workflow, "DisplayName").Value,
                Category = GetElement(workflow, "Category").Value,
                IsInternal = GetElement(workflow, "IsInternal").Value,
                Description = GetElement(workflow, "Description").Value,
                IsPublished = GetElement(workflow, "IsPublished").Value,
                IsActive = GetElement(workflow, "IsActive").Value,
                IsDeleted = GetElement(workflow, "IsDeleted").Value,
                MajorDefVersion = GetElement(workflow, "MajorDefVersion").Value,
                DefVersion = defVersionValue,
                TriggerDetails = ReadContent(GetElement(workflow, "TriggerDetails")),
                ExceptionHandling = ReadContent(GetElement(workflow, "ExceptionHandling")),
                Details = ReadContent(GetElement(workflow, "Details"))
            };
        }

        /// <summary>
        /// A null element gives an empty string, an element with children is serialized as XML
        /// text, and a text-only one gives its value; e.g. &lt;Details&gt;abc&lt;/Details&gt; gives
        /// "abc".
        /// </summary>
        private static string ReadContent(XElement element)
        {
            if (element == null)
            {
                return string.Empty;
            }
            return element.HasElements ? element.ConvertXElementToString() : element.Value;
        }

        /// <summary>
        /// Holder for the values read from one workflow element; every field is a string except
        /// DefVersion.
        /// </summary>
        private class WorkflowDefinitionValues
        {
            public string DisplayName;
            public string Category;
            public string IsInternal;
            public string Description;
            public string IsPublished;
            public string IsActive;
            public string IsDeleted;
            public string MajorDefVersion;
            public short DefVersion;
            public string TriggerDetails;
            public string ExceptionHandling;
            public string Details;
        }
    }
}
