/*
 * Connection result holding a status, a session key and a failure reason.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationConnectionResponse
    {
        public string connectionStatus { get; set; }
        public string sessionKey { get; set; }
        public string exceptionReason { get; set; }

    }
}
