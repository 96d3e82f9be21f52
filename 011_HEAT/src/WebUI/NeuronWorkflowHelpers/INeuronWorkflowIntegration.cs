/*
 * Workflow service calls for a record's workflow status, the active workflows, and creating an
 * integration event, each made with the caller's session context.
 */
using DataLayer;
using HEAT.WebUI.Models;

namespace HEAT.WebUI.NeuronWorkflowHelpers
{
    public interface INeuronWorkflowIntegration
    {
        NeuronResponse GetNeuronWorkflowStatus(ISessionContext sessionContext, string businessObjectName, string recId);

        NeuronResponse GetActiveNeuronWorkflow(ISessionContext sessionContext);

        NeuronResponse CreateNeuronIntegrationEvent(ISessionContext sessionContext, NeuronIntegraionEventModel eventModel);
    }
}
