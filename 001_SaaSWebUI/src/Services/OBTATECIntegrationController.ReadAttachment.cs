/*
 * Returns an attachment's body to a caller identified by tenant and session key. A context status
 * other than "ValidContext" is copied into the response unchanged. Otherwise the method takes the
 * first attachment whose parent link is the object id and whose name matches the requested file
 * name, ignoring case. Failures after the context check are reported as status strings ("NotFound"
 * or "Error" with the message) instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using DataLayer;
using SaaS.WebUI.Extensions;

namespace SaaS.WebUI.Services
{
    public partial class OBTATECIntegrationController
    {
        public OBTATECIntegrationReadAttachmentResponse ReadAttachment(string sessionKey, string tenantId, ObjectAttachmentCommandData commandData)
        {
            var result = new OBTATECIntegrationReadAttachmentResponse();
            OBTATECIntegrationSessionContextResponse contextResponse = GetContext(tenantId, sessionKey);
            if (contextResponse.contextStatus != "ValidContext")
            {
                result.status = contextResponse.contextStatus;
                result.exceptionReason = contextResponse.exceptionReason;
                return result;
            }

            var context = contextResponse.context;
            try
            {
                // Path.GetFileName drops any directory part, so "docs/report.pdf" matches an
                // attachment named "report.pdf". An empty name accepts the first attachment found.
                string fileName = Path.GetFileName(commandData.fileName);
                // The attachments configuration is looked up per application and is needed to read
                // the stored body.
                var configuration = ConfigServiceAPIExtensions.GetDLAttachmentsConfiguration(context.ApplicationID());
                using (var connection = new Connection(context))
                {
                    AttachmentEntity attachment = AttachmentsController.GetAttachments(connection,
                            r => r.tf["ParentLink_RecID"] == (DataValue)commandData.ObjectId)
                        .FirstOrDefault(a => string.IsNullOrEmpty(fileName) || string.Equals(a.Name, fileName, StringComparison.OrdinalIgnoreCase));
                    if (attachment == null)
                    {
                        result.status = "NotFound";
                        result.exceptionReason = "The attachment was not found.";
                        return result;
                    }

                    result.attachmentData = AttachmentsController.ReadAttachmentBody(attachment, configuration, connection);
                    result.status = "Success";
                }
            }
            catch (Exception ex)
            {
                result.status = "Error";
                result.exceptionReason = ex.Message;
            }
            return result;
        }
    }
}
