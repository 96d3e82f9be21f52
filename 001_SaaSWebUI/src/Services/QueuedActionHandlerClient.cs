/*
 * WCF client for IQueuedActionHandler. The parameterless constructor uses the default endpoint
 * configuration and the other constructor names one. ResolveDeviceLocations forwards its arguments
 * over the channel.
 */
using System.ServiceModel;

namespace SaaS.WebUI.Services
{
    public class QueuedActionHandlerClient : ClientBase<IQueuedActionHandler>, IQueuedActionHandler
    {
        public QueuedActionHandlerClient()
        {
        }

        public QueuedActionHandlerClient(string endpointConfigurationName) : base(endpointConfigurationName)
        {
        }

        public void ResolveDeviceLocations(string ipStart, string ipEnd, string deviceSubnetRecId)
        {
            Channel.ResolveDeviceLocations(ipStart, ipEnd, deviceSubnetRecId);
        }
    }
}
