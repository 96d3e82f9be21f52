/*
 * Session context result: a status, failure reason, and the SaaS.WebUI.SessionContext it returns.
 */
using SaaS.WebUI;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationSessionContextResponse
    {
        public string contextStatus { get; set; }
        public string exceptionReason { get; set; }
        public SaaS.WebUI.SessionContext context { get; set; }
    }
}
