/*
 * Two service request helpers. One collects the published workflow definitions that have a trigger
 * and belong to a workflow type of ServiceReq objects, parsing each trigger. The other writes the
 * chosen values of a list parameter into the request's single ServiceReqParam row for that
 * parameter. It either replaces the stored values or, for a later page, appends to them. Values
 * and their display texts are kept as two parallel comma-joined strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HEAT.ValidationList.Controllers;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class ServiceRequestController
    {
        // the values of a list parameter stand in its one ServiceReqParam row, separated by this
        private const char ListValueSeparator = ',';

        /// <summary>
        /// The active workflows with a service request trigger that apply to the request.
        /// </summary>
        private static List<WorkFlowItem> GetSRWorkFlows(string requestRecId, ISessionContext sessionContext)
        {
            // the active workflow definitions of the service request's workflow types, each with its parsed trigger
            var serviceReqTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // First pass collects the RecIds of workflow types whose ObjectType is ServiceReq;
            // definitions are checked against this set ignoring case.
            using (var connection = new Connection(sessionContext))
            using (var query = new Query { Connection = connection })
            {
                query.AddTable(BPE.WorkflowController.WorkflowTypeTable);
                query.AddFields("RecId");
                query.AddWhere(r => r.tf["ObjectType"] == "ServiceReq");
                foreach (Record r in query)
                {
                    serviceReqTypes.Add(r.tf["RecId"].GetString());
                }
            }

            var workflows = new List<WorkFlowItem>();
            foreach (var definition in BPE.WorkflowController.GetScenarios(null, true, sessionContext))
            {
                // A definition with no TypeId is compared as an empty string; unpublished or
                // triggerless definitions are skipped.
                if (definition.isPublished && serviceReqTypes.Contains(definition.TypeId ?? string.Empty) && !string.IsNullOrEmpty(definition.Trigger))
                {
                    workflows.Add(new WorkFlowItem { name = definition.Name, RecId = definition.RecId, trigger = parseTrigger(definition.Trigger) });
                }
            }
            return workflows;
        }

        /// <summary>
        /// Stores the selected values of an enhanced list parameter of a submitted request.
        /// </summary>
        private static void updateList(string requestRecId, string customerLocation, string subscriptionRecId, string listParameterRecId,
            List<string> values, bool selectAll, bool isDraft, int page, ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            {
                // the offering's list parameter: its name and validation list
                string name = null, validationRecId = null, displayType = null;
                var sequence = 0;
                // Top = 1 reads at most one template parameter row.
                using (var query = new Query { Connection = connection, Top = 1 })
                {
                    query.AddTable("ServiceReqTemplateParam");
                    query.AddFields("Name", "ValidationList_RecID", "DisplayType", "SequenceNum");
                    query.AddWhere(r => r.tf["RecId"] == listParameterRecId);
                    foreach (Record r in query)
                    {
                        name = r.tf["Name"].GetString();
                        validationRecId = r.tf["ValidationList_RecID"].GetString();
                        displayType = r.tf["DisplayType"].GetString();
                        sequence = r.tf["SequenceNum"].FetchInt() ?? 0;
                    }
                }
                // An unknown parameter, or one without a validation list, stops the update before
                // anything is written.
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(validationRecId))
                    throw new ArgumentException("No list parameter " + listParameterRecId);

                // the chosen rows of the list (every row when all are selected); a later page adds to the earlier pages' values
                var rows = selectAll || (values != null && values.Count > 0)
                    ? SCValidationListController.QueryValidParameterValues(requestRecId, validationRecId, null, string.Empty, customerLocation, null, null,
                        selectAll ? LIST_MAX : values.Count, selectAll ? null : values, sessionContext)
                    : new List<List<object>>();
                // stored and displayed stay index-aligned: entry i of each describes the same
                // value. With neither selectAll nor any values, rows is empty, so page 0 writes
                // empty strings.
                var stored = new List<string>();
                var displayed = new List<string>();
                string existingId = null;
                using (var query = new Query { Connection = connection, Top = 1 })
                {
                    query.AddTable("ServiceReqParam");
                    query.AddFields("RecId", "ParameterValue", "DisplayValue");
                    query.AddWhere(r => r.tf["ParentLink_RecID"] == requestRecId && r.tf["ParameterName"] == name);
                    foreach (Record r in query)
                    {
                        existingId = r.tf["RecId"].GetString();
                        // Page 0 starts afresh and overwrites the row; a later page keeps the
                        // values already stored.
                        if (page > 0 && !string.IsNullOrEmpty(r.tf["ParameterValue"].GetString()))
                        {
                            stored.AddRange(r.tf["ParameterValue"].GetString().Split(ListValueSeparator));
                            displayed.AddRange(r.tf["DisplayValue"].GetString().Split(ListValueSeparator));
                        }
                    }
                }
                // Column 1 of a row is the value and column 2 its display text; values already
                // stored are skipped, so page 1 with stored a,b and new rows b,c writes a,b,c.
                foreach (var row in rows.Where(row => !stored.Contains(Convert.ToString(row[1]))))
                {
                    stored.Add(Convert.ToString(row[1]));
                    displayed.Add(Convert.ToString(row[2]));
                }

                // No existing row means an insert; the cast gives the conditional's two branches
                // their common InsertUpdate type.
                using (InsertUpdate command = existingId == null ? (InsertUpdate)new Insert("ServiceReqParam") : new Update("ServiceReqParam"))
                {
                    command.Connection = connection;
                    if (existingId == null)
                    {
                        // A new row is linked to the request through ParentLink and takes the
                        // parameter's name, display type and sequence from the template.
                        command.SetValue("RecId", ODB.NewGuid());
                        command.SetValue("ParentLink_RecID", requestRecId);
                        command.SetValue("ParentLink_Category", "ServiceReq");
                        command.SetValue("ParameterName", name);
                        command.SetValue("DisplayType", displayType);
                        command.SetValue("SequenceNum", sequence);
                    }
                    else
                    {
                        ((Update)command).AddWhere(r => r.tf["RecId"] == existingId);
                    }
                    // New and existing rows alike get the joined strings; an update sets only
                    // these two columns.
                    command.SetValue("ParameterValue", string.Join(ListValueSeparator.ToString(), stored));
                    command.SetValue("DisplayValue", string.Join(ListValueSeparator.ToString(), displayed));
                    command.Execute();
                }
            }
        }
    }
}
