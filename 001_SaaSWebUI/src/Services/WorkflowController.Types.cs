/*
 * Reads, renames and deletes workflow types, soft-deletes their definitions and reads a runbook's
 * parameters. getworkflow, getObjectWorkflows and GetAllWorkflows all go through
 * QueryWorkflowTypes, which fetches the WorkflowTypeFields columns and turns each row into a
 * WorkflowBrief sorted by name. Each public method opens and disposes its own Connection.
 * deleteWorkFlow wraps its writes in one transaction, and updateWorkflowType re-reads the type
 * afterwards on a new connection to fill its response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.Services
{
    public partial class WorkflowController
    {
        /// <summary>
        /// Object name with a '#' suffix, used with ObjectQuery; the plain table names below are
        /// used with Query, Update and Delete.
        /// </summary>
        private const string WorkflowTypeObject = "Frs_def_workflow_type#";
        private const string WorkflowTypeTableName = "Frs_def_workflow_type";
        private const string WorkflowDefinitionTableName = "Frs_def_workflow_definition";

        /// <summary>
        /// Columns fetched for every workflow type read, here and in getWorkflowType;
        /// CreateWorkflowEntityFromRecord reads them from the record.
        /// </summary>
        private static readonly string[] WorkflowTypeFields =
        {
            "RecId", "Name", "DisplayName", "LastModDateTime", "LastModBy", "CreatedDateTime", "CreatedBy", "ObjectType", "Description", "Category"
        };

        /// <summary>
        /// A null or empty strRef adds no RecId filter, so the call then returns every workflow
        /// type rather than an empty list.
        /// </summary>
        public static List<WorkflowBrief> getworkflow(string strRef, ISessionContext context)
        {
            return QueryWorkflowTypes(context, strRef, null);
        }

        /// <summary>
        /// Each entry is a three-element array in the order id, name, display name; an empty
        /// objectType returns all types.
        /// </summary>
        public static List<string[]> getObjectWorkflows(string objectType, ISessionContext context)
        {
            return QueryWorkflowTypes(context, null, objectType)
                .Select(w => new[] { w.strId, w.strName, w.strDisplayName })
                .ToList();
        }

        public static object GetAllWorkflows(ISessionContext context)
        {
            return QueryWorkflowTypes(context, null, null);
        }

        /// <summary>
        /// Returns the Parameters string of the first matching runbook row, or null when no row has
        /// that RecId; the loop exits on its first record.
        /// </summary>
        public static object GetRunBookParameters(string runbookId, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(new QuerySyntax.Table(QuameniaAutomationRunbooks, "r"));
                query.AddFields("r.RecId", "r.Parameters");
                query.AddWhere(r => r.tf["r.RecId"] == (DataValue)runbookId);
                foreach (Record record in query)
                {
                    return record.tf["r.Parameters"].GetString();
                }
            }

            return null;
        }

        /// <summary>
        /// Success is decided by the affected row count: zero rows, meaning no type with that
        /// RecId, gives the 'Workflow type missing' response.
        /// </summary>
        public static updateWorkflowdefResponse updateWorkflowType(string wfTypeRecId, string workflowName, string workflowDisplayName,
            string workflowDescription, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var update = new Update(WorkflowTypeTableName) { Connection = connection };
                update.SetValue("Name", workflowName);
                update.SetValue("DisplayName", workflowDisplayName);
                update.SetValue("Description", workflowDescription);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)wfTypeRecId);
                if (update.Execute() != 1)
                {
                    return new updateWorkflowdefResponse { ok = false, message = "Workflow type missing", strTypeRecId = wfTypeRecId };
                }
            }

            // Runs after the using block, so getworkflow reads the refreshed type on its own new
            // connection.
            return new updateWorkflowdefResponse { ok = true, data = getworkflow(wfTypeRecId, context), strTypeRecId = wfTypeRecId };
        }

        /// <summary>
        /// Soft-deletes every definition of the type and, only when deleteAction is true, removes
        /// the type row itself. Both writes share one transaction so they commit together, and the
        /// response is ok even when nothing matched.
        /// </summary>
        public static updateWorkflowdefResponse deleteWorkFlow(string wfTypeRecId, bool deleteAction, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var transaction = connection.StartTransaction();
                // Flags definitions instead of removing them, which makes QueryDefinitions skip
                // them; IsActive is cleared too, so no deleted definition stays active.
                var markDeleted = new Update(WorkflowDefinitionTableName) { Connection = connection };
                markDeleted.SetValue("IsDeleted", true);
                markDeleted.SetValue("IsActive", false);
                markDeleted.SetValue("LastModBy", context.LoginID());
                markDeleted.SetValue("LastModDateTime", DateTime.UtcNow);
                markDeleted.AddWhere(r => r.tf["WorkflowTypeLink_RecID"] == (DataValue)wfTypeRecId);
                markDeleted.Execute();

                if (deleteAction)
                {
                    var deleteType = new Delete(WorkflowTypeTableName) { Connection = connection };
                    deleteType.AddWhere(r => r.tf["RecId"] == (DataValue)wfTypeRecId);
                    deleteType.Execute();
                }

                transaction.Commit();
            }

            return new updateWorkflowdefResponse { ok = true, strTypeRecId = wfTypeRecId, data = new List<WorkflowBrief>() };
        }

        /// <summary>
        /// lastModified acts as an optimistic-concurrency token and must equal the stored
        /// LastModDateTime exactly. Every write here sets LastModDateTime to UtcNow, so a client
        /// holding an older value gets the conflict message instead of overwriting.
        /// </summary>
        public static updateWorkflowdefResponse deleteWorkFlowVersion(string wfDefRecId, string wfTypeRecId, DateTime lastModified, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var current = getWorkflowDefinition(wfDefRecId, wfTypeRecId, context, connection);
                if (current == null)
                {
                    return new updateWorkflowdefResponse { ok = false, message = "Workflow definition missing", strTypeRecId = wfTypeRecId };
                }

                if (current.lastModifiedDateTime != lastModified)
                {
                    return new updateWorkflowdefResponse { ok = false, message = "Data conflict please reload the page.", strTypeRecId = wfTypeRecId };
                }

                var update = new Update(WorkflowDefinitionTableName) { Connection = connection };
                update.SetValue("IsDeleted", true);
                update.SetValue("IsActive", false);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)wfDefRecId);
                update.Execute();
            }

            return new updateWorkflowdefResponse { ok = true, strTypeRecId = wfTypeRecId, data = new List<WorkflowBrief>() };
        }

        /// <summary>
        /// Each non-empty filter adds one where clause, and with both null every type is returned.
        /// Names sort ordinally ignoring case, so 'alpha' precedes 'Beta'.
        /// </summary>
        private static List<WorkflowBrief> QueryWorkflowTypes(ISessionContext context, string recId, string objectType)
        {
            using (var connection = new Connection(context))
            {
                var query = new ObjectQuery(context, false, PasswordFieldBehavior.NoPassword) { Connection = connection };
                var typeTable = query.AddTable(WorkflowTypeObject);
                foreach (var field in WorkflowTypeFields)
                {
                    query.AddField(typeTable.TableKey, field, null);
                }

                if (!string.IsNullOrEmpty(recId))
                {
                    query.AddWhere(r => r.of[typeTable.TableKey, "RecId"] == (DataValue)recId, false);
                }

                if (!string.IsNullOrEmpty(objectType))
                {
                    query.AddWhere(r => r.of[typeTable.TableKey, "ObjectType"] == (DataValue)objectType, false);
                }

                // ToList runs inside the using block, so all rows are read before the connection
                // is disposed.
                return query.Select(r => CreateWorkflowEntityFromRecord(r, typeTable))
                    .OrderBy(w => w.strName, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
    }
}
