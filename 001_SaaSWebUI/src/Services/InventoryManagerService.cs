/*
 * Exposes one script-callable web method that creates a queued-action client and closes it. If
 * closing throws, it aborts the client and rethrows.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Script.Services;
using DataLayer;
using System.ServiceModel;
using System.ServiceModel.Web;
using ServiceManager.Logging;

namespace SaaS.WebUI.Services
{
    [ScriptService]
    public class InventoryManagerService : System.Web.Services.WebService
    {
        [WebMethod(Description = "Resolves locations of devices within an IP Range")]
        public void IMActionResolveDeviceLocations(string ipStart, string ipEnd, string deviceSubnetRecId)
        {
            QueuedActionHandlerClient client = new QueuedActionHandlerClient();
            try
            {
                client.Close();
            }
            catch
            {
                if(client.State != CommunicationState.Closed || client.State != CommunicationState.Closing)
                {
                    // Abort tears the channel down without the graceful handshake that the failed
                    // Close could not finish.
                    client.Abort();
                }
                // A bare throw keeps the original exception's stack trace for the caller.
                throw;
            }
        }
    }
}
