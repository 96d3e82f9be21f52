/*
 * Result of deleting a business object: only status and failure reason.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationDeleteBOResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
    }
}
