/*
 * Authorization result: a status, the session key it yields, and a failure reason.
 */
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationAuthorizationResponse
    {
        public string authorizationStatus { get; set; }
        public string authorizationSessionKey { get; set; }
        public string exceptionReason { get; set; }

    }
}
