using System;
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.RestAPI.Controllers
{
    public partial class ServiceRequestController
    {
        /// <summary>
        /// The active workflows with a service request trigger that apply to the request.
        /// </summary>
        private static List<WorkFlowItem> GetSRWorkFlows(string requestRecId, ISessionContext sessionContext)
        {
            // the active workflow definitions of the service request's workflow types, each with its parsed trigger
            var serviceReqTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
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
            throw new NotImplementedException();
        }
    }
}
