using System;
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
            throw new NotImplementedException();
        }
    }
}
