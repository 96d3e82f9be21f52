/*
 * Result of adding an attachment: only a status and failure reason.
 */
namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationAddAttachmentResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
    }
}
