using System;
using DataLayer;
using HEAT.WebUI.Models;

namespace HEAT.WebUI.NeuronWorkflowHelpers
{
    /// <summary>
    /// Calls the Neurons workflow service of the landscape.
    /// </summary>
    public class NeuronWorkflowIntegration : INeuronWorkflowIntegration
    {
        private readonly string _serviceUrl;

        public NeuronWorkflowIntegration(string serviceUrl)
        {
            _serviceUrl = serviceUrl;
        }

        public NeuronResponse GetNeuronWorkflowStatus(ISessionContext sessionContext, string businessObjectName, string recId)
        {
            throw new NotImplementedException();
        }

        public NeuronResponse GetActiveNeuronWorkflow(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public NeuronResponse CreateNeuronIntegrationEvent(ISessionContext sessionContext, NeuronIntegraionEventModel eventModel)
        {
            throw new NotImplementedException();
        }
    }
}
