/*
 * Sends each workflow call as a REST request built from a configured base URL. Every call goes
 * through one shared Send step, which adds the session key header and returns the status and body.
 * The two GET calls put escaped path segments in the URL, and the event call posts the model
 * serialized as JSON.
 */
using System;
using DataLayer;
using HEAT.WebUI.Models;
using Newtonsoft.Json;
using RestSharp;

namespace HEAT.WebUI.NeuronWorkflowHelpers
{
    /// <summary>
    /// Calls the Neurons workflow service of the landscape.
    /// </summary>
    public class NeuronWorkflowIntegration : INeuronWorkflowIntegration
    {
        private readonly string _serviceUrl;
        /// <summary>
        /// One client serves every call; each request carries its full URL.
        /// </summary>
        private readonly RestClient _client = new RestClient();

        public NeuronWorkflowIntegration(string serviceUrl)
        {
            // Trailing slashes are cut, so a base of "svc/" gives "svc/api/..." rather than
            // "svc//api/...".
            _serviceUrl = serviceUrl == null ? null : serviceUrl.TrimEnd('/');
        }

        public NeuronResponse GetNeuronWorkflowStatus(ISessionContext sessionContext, string businessObjectName, string recId)
        {
            // EscapeDataString encodes '/' and spaces inside a segment, and throws on a null name
            // or id.
            return Send(sessionContext, new RestRequest(_serviceUrl + "/api/NeuronWorkflow/GetWorkflowStatus/" + Uri.EscapeDataString(businessObjectName) + "/" + Uri.EscapeDataString(recId), Method.Get));
        }

        public NeuronResponse GetActiveNeuronWorkflow(ISessionContext sessionContext)
        {
            return Send(sessionContext, new RestRequest(_serviceUrl + "/api/NeuronWorkflow/GetActiveWorkflows", Method.Get));
        }

        public NeuronResponse CreateNeuronIntegrationEvent(ISessionContext sessionContext, NeuronIntegraionEventModel eventModel)
        {
            var request = new RestRequest(_serviceUrl + "/api/NeuronWorkflow/CreateEvent", Method.Post)
                .AddParameter("application/json", JsonConvert.SerializeObject(eventModel), ParameterType.RequestBody);
            return Send(sessionContext, request);
        }

        // The service knows the caller by the session key; a call that fails to go through answers null (the callers' "unable to" answer).
        private NeuronResponse Send(ISessionContext sessionContext, RestRequest request)
        {
            // With no base URL set, nothing is sent and null comes back.
            if (string.IsNullOrEmpty(_serviceUrl))
            {
                return null;
            }
            request.AddHeader("Authorization", sessionContext.SessionKey());
            var response = _client.Execute(request);
            // A status of zero means no HTTP status arrived.
            if (response.StatusCode == 0)
            {
                return null;
            }
            return new NeuronResponse { status = response.StatusCode, content = response.Content };
        }
    }
}
