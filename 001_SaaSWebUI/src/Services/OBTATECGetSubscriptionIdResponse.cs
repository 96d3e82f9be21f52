/*
 * Response shape returning a subscription id string with status and failure reason.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECGetSubscriptionIdResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public string subscriptionId { get; set; }
    }
}
