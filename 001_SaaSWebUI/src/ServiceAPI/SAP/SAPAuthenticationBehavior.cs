/*
 * Defines a WCF endpoint behavior that attaches a new SAPAuthenticationMessageInspector to an
 * endpoint. On the service side it uses the dispatch runtime, and on the client side the client
 * runtime. This lets the inspector see the messages that pass through that endpoint. The
 * constructor's two flags are supplied by SchemaValidationBehaviorExtensionElement.
 */
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml.Schema;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;

namespace SaaS.WebUI.ServiceAPI.SAP
{
    public class SAPAuthenticationBehavior : IEndpointBehavior
    {
        private XmlSchemaSet schemaSet;

        private bool validateRequest;
        private bool validateReply;
        public SAPAuthenticationBehavior(bool inspectRequest, bool inspectReply)
        {
            this.validateReply = inspectReply;
            this.validateRequest = inspectRequest;
        }

        /// <summary>
        /// Adds nothing to the binding.
        /// </summary>
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            SAPAuthenticationMessageInspector sMessageInspector = new SAPAuthenticationMessageInspector();

            // One inspector instance is created per endpoint dispatcher and serves every message
            // on it.
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(sMessageInspector);
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            SAPAuthenticationMessageInspector addInsp2 = new SAPAuthenticationMessageInspector();

            // The same inspector type is added for client proxies built on an endpoint with this
            // behavior.
            clientRuntime.MessageInspectors.Add(addInsp2);
        }


        /// <summary>
        /// Raises no error for any endpoint description.
        /// </summary>
        public void Validate(ServiceEndpoint endpoint)
        {
            
        }

    }
}
