/*
 * Schedule-now result: status, failure reason, and the id of the queued integration entry.
 */
using ServiceManager.AppServer.Contract;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationScheduleNowResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public string integrationQueueId { get; set; }
    }
}
