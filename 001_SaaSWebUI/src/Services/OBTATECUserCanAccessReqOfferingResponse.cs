/*
 * Access check result with status, failure reason and a canAccess flag.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECUserCanAccessReqOfferingResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public bool canAccess { get; set; }
    }
}
