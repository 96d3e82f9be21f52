/*
 * Loads one attachment record by id and returns its id, name and bytes. The body is read with the
 * save type and directory recorded on that record.
 */
using DataLayer;
using HEAT.Attachments.Models;

namespace HEAT.Attachments.Controllers
{
    public static partial class AttachsController
    {
        /// <summary>
        /// The name and stored bytes of an attachment record.
        /// </summary>
        public static AttachmentContent GetContent(ISessionContext sessionContext, string attachmentId)
        {
            using (var connection = new Connection(sessionContext))
            {
                var attachment = DataLayer.AttachmentsController.GetAttachmentById(connection, attachmentId);
                // An unknown id yields null rather than an exception.
                if (attachment == null)
                {
                    return null;
                }

                // The body is read inside the using block, so the connection is still open while
                // ReadAttachmentBody runs.
                var configuration = new AttachmentsConfiguration { SaveType = attachment.SaveType, SaveDirectory = attachment.SaveDirectory };
                return new AttachmentContent
                {
                    RecId = attachment.ID,
                    ATTACHNAME = attachment.Name,
                    Binary = DataLayer.AttachmentsController.ReadAttachmentBody(attachment, configuration, connection)
                };
            }
        }
    }
}
