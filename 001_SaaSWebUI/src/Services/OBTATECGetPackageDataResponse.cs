/*
 * Response shape wrapping one service request subscription with status and failure reason.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECGetPackageDataResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public OBTATECServiceReqSubscription srSubscription { get; set; }
    }
}
