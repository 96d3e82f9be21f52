/*
 * Authentication result: a status, the session key it yields, and a failure reason.
 */
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationAuthenticationResponse
    {
        public string authenticationStatus { get; set; }
        public string authenticationSessionKey { get; set; }
        public string exceptionReason { get; set; }
    }
}
