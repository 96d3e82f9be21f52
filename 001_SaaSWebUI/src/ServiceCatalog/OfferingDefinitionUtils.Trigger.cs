/*
 * Saves the service catalog trigger of a workflow type onto the service request table, using the
 * caller's connection. This happens only when the type has an active workflow definition;
 * otherwise nothing is saved.
 */
using DataLayer;

namespace SaaS.WebUI.ServiceCatalog
{
    public static partial class OfferingDefinitionUtils
    {
        public static void UpdateWorkflowTrigger(string workflowTypeId, IConnection conn, ISessionContext context)
        {
            var definitionId = BPE.WorkflowController.getActiveWorkflowDefinitionId(workflowTypeId, context);
            if (!string.IsNullOrEmpty(definitionId))
            {
                BPE.WorkflowController.SaveTrigger(null, definitionId, BPE.WorkflowController.ServiceReqTable, BPE.WorkflowController.GetServiceCatalogTrigger(workflowTypeId), context, conn);
            }
        }
    }
}
