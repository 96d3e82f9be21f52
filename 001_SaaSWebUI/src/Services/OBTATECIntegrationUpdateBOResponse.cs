/*
 * Result of updating a business object: status, failure reason, record id and the
 * WebServiceBusinessObject.
 */
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationUpdateBOResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public string recId { get; set; }
        public WebServiceBusinessObject obj { get; set; }
    }
}
