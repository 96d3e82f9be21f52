/*
 * Declares a WCF service contract with a single one-way operation, so callers do not wait for any
 * reply.
 */
using System.ServiceModel;

namespace SaaS.WebUI.Services
{
    [ServiceContract(Name = "IQueuedActionHandler")]
    public interface IQueuedActionHandler
    {
        [OperationContract(IsOneWay = true)]
        void ResolveDeviceLocations(string ipStart, string ipEnd, string deviceSubnetRecId);
    }
}
