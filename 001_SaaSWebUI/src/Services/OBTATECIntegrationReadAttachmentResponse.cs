/*
 * Attachment read result: status, failure reason, and the content as a raw byte array.
 */
using ServiceManager.Shared;
using ServiceManager.Shared.FileManager;

namespace SaaS.WebUI.Services
{
    public class OBTATECIntegrationReadAttachmentResponse
    {
        public string status { get; set; }
        public string exceptionReason { get; set; }
        public byte[] attachmentData { get; set; }
    }
}
