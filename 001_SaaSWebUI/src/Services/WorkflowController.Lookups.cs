/*
 * Workflow and quick-action lookups that run on a caller's connection or a new one.
 * updateWorkflowVersion merges new XML parts into a loaded definition. It then either inserts it
 * as a new version or updates the row in place, and may afterwards point its trigger schedule link
 * at a given schedule. getWorkflowNameRevision finds the highest revision number among workflow
 * type names. The remaining methods test for records by RecId or read quick actions by table and
 * name or type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DataLayer;
using SaaS.WebUI.Action;

namespace SaaS.WebUI.Services
{
    public partial class WorkflowController
    {
        private const string QuickActionsTable = "Frs_def_quick_actions";

        /// <summary>
        /// A null XML part keeps the stored value, while an empty string replaces it because only
        /// null falls back. A definition that cannot be loaded throws an ApplicationException.
        /// </summary>
        public static string updateWorkflowVersion(string id, string xmlConfig, string xmlTriggerConfig, string triggerScheduleRecId,
            string xmlExceptionHandling, ISessionContext context, IConnection conn, bool createNewVersion)
        {
            var current = getWorkflowDefinition(id, null, context, conn);
            if (current == null)
            {
                throw new ApplicationException(S._S("Workflow definition {0} was not found.", id));
            }

            current.strDetails = xmlConfig ?? current.strDetails;
            current.triggerDetails = xmlTriggerConfig ?? current.triggerDetails;
            current.exceptionHandling = xmlExceptionHandling ?? current.exceptionHandling;
            // id is replaced by the inserted version's id, so the schedule link below and the
            // returned id refer to the new row.
            if (createNewVersion || current.IsPublished)
            {
                // a published version is never changed: the change becomes the type's next version
                id = insertWorkflowDefinition(current, current.strTypeRecId, context, conn);
            }
            else
            {
                // An in-place save writes empty text for null details, and null for blank
                // exception handling.
                var update = new Update("Frs_def_workflow_definition") { Connection = conn };
                update.SetValue("Details", current.strDetails ?? string.Empty);
                update.SetValue("TriggerDetails", current.triggerDetails ?? string.Empty);
                update.SetValue("ExceptionHandling", string.IsNullOrWhiteSpace(current.exceptionHandling) ? null : current.exceptionHandling);
                update.SetValue("LastModBy", context.LoginID());
                update.SetValue("LastModDateTime", DateTime.UtcNow);
                update.AddWhere(r => r.tf["RecId"] == (DataValue)id);
                update.Execute();
            }

            // The link is set by its own update on whichever row id now names. An empty or null
            // schedule id leaves the link as it was, so it is never cleared here.
            if (!string.IsNullOrEmpty(triggerScheduleRecId))
            {
                var schedule = new Update("Frs_def_workflow_definition") { Connection = conn };
                schedule.SetValue("TriggerScheduleLink_RecID", triggerScheduleRecId);
                schedule.AddWhere(r => r.tf["RecId"] == (DataValue)id);
                schedule.Execute();
            }
            return id;
        }

        /// <summary>
        /// Every workflow type name is read, with no filter in the query. An exact name counts as
        /// revision 1 and "Name (n)" counts as n, both ignoring case. For "Approve" with "Approve",
        /// "Approve (3)" and "approve (7)" stored, the result is 7. No match gives 0, and a number
        /// too large for int is ignored.
        /// </summary>
        public static int getWorkflowNameRevision(string workflowName, ISessionContext context, IConnection connection)
        {
            var pattern = new Regex("^" + Regex.Escape(workflowName ?? string.Empty) + @" \((\d+)\)$", RegexOptions.IgnoreCase);
            var revision = 0;
            var query = new Query { Connection = connection };
            query.AddTable("Frs_def_workflow_type");
            query.AddFields("Name");
            foreach (var record in query)
            {
                var name = record.tf["Name"].FetchString() ?? string.Empty;
                if (string.Equals(name, workflowName, StringComparison.OrdinalIgnoreCase))
                {
                    revision = Math.Max(revision, 1);
                    continue;
                }

                var match = pattern.Match(name);
                int number;
                if (match.Success && int.TryParse(match.Groups[1].Value, out number))
                {
                    revision = Math.Max(revision, number);
                }
            }
            return revision;
        }

        public static List<string> getWorkFlowDefinitionIds(string workflowTypeId, ISessionContext context, IConnection connection)
        {
            // The single type id is wrapped in a list to reuse the multi-type lookup.
            return GetworkflowIds(new List<string> { workflowTypeId }, context, connection);
        }

        public static bool IsWorkflowTypeExists(ISessionContext context, IConnection connection, string workflowTypeId)
        {
            // True when a workflow type row has this RecId; an empty id is false.
            return RecordExists(connection, "Frs_def_workflow_type", workflowTypeId);
        }

        public static bool IsWorkflowDefinitionExists(ISessionContext context, IConnection connection, string workflowDefinitionId)
        {
            return RecordExists(connection, "Frs_def_workflow_definition", workflowDefinitionId);
        }

        /// <summary>
        /// Returns the Id of each action matching the name and table ref, which can be none or
        /// several. ToList runs inside the using, so the rows are read before the connection is
        /// disposed.
        /// </summary>
        public static List<string> FindQuickActionByName(string BOType, string quickActionName, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(QuickActionsTable);
                query.AddFields("Id", "Name", "TableRef");
                query.AddWhere(r => r.tf["Name"] == quickActionName);
                query.AddWhere(r => r.tf["TableRef"] == BOType);
                return query.Select(r => r.tf["Id"].GetString()).ToList();
            }
        }

        public static List<AllActionListItem> GetAllQuickActionsByType(string BOType, string actionType, ISessionContext context)
        {
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(QuickActionsTable);
                query.AddFields("Id", "Name", "ActionType", "GroupName", "TableRef", "CreatedBy", "ModifiedBy", "LastModified");
                query.AddWhere(r => r.tf["TableRef"] == BOType);
                query.AddWhere(r => r.tf["ActionType"] == actionType);

                var result = new List<AllActionListItem>();
                foreach (var record in query)
                {
                    Guid actionId;
                    // An id that is not a GUID leaves Guid.Empty.
                    Guid.TryParse(record.tf["Id"].GetString(), out actionId);
                    var groupName = record.tf["GroupName"].FetchString();
                    // the table keeps neither the creation time nor, for an action made through the program, its maker: the definition does
                    var definition = Meta.Readonly.Get<MetaDataDefinition.Revisions.R1.ReadOnly.IQuickActionMetaData>(record.tf["Id"].GetString(), context);
                    result.Add(new AllActionListItem
                    {
                        ActionId = actionId,
                        Name = record.tf["Name"].FetchString(),
                        Original = record.tf["Name"].FetchString(),
                        Type = record.tf["ActionType"].FetchString(),
                        GroupName = groupName,
                        PureGroupName = groupName,
                        CreatedBy = definition?.CreatedBy ?? record.tf["CreatedBy"].FetchString(),
                        CreatedDateTime = definition?.CreatedDateTime,
                        ModifiedBy = record.tf["ModifiedBy"].FetchString(),
                        ModifiedDateTime = record.tf["LastModified"].FetchDateTime()
                    });
                }
                return result;
            }
        }

        /// <summary>
        /// An empty id returns false without a query. Otherwise Any stops at the first row with
        /// that RecId.
        /// </summary>
        private static bool RecordExists(IConnection connection, string table, string recId)
        {
            if (string.IsNullOrEmpty(recId))
            {
                return false;
            }

            var query = new Query { Connection = connection };
            query.AddTable(table);
            query.AddFields("RecId");
            query.AddWhere(r => r.tf["RecId"] == recId);
            return query.Select(r => r.tf["RecId"].GetString()).Any();
        }
    }
}
