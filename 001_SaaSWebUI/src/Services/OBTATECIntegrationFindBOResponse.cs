/*
 * Result of finding a business object: status, failure reason and the matched
 * WebServiceBusinessObject.
 */
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationFindBOResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public WebServiceBusinessObject obj { get; set; }
    }
}
