using System;
using System.Linq;
using DataLayer;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class AttachmentController
    {
        public static string GetAttachmentIdForBusinessObject(ISessionContext sessionContext, string businessObjectName, string recId, string attachmentIdField)
        {
            if (string.IsNullOrEmpty(businessObjectName) || string.IsNullOrEmpty(recId) || string.IsNullOrEmpty(attachmentIdField))
                return null;

            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields(attachmentIdField);
                query.AddTable(businessObjectName.TrimEnd('#'));
                query.AddWhere(r => r.tf["RecId"] == recId);
                return query.Select(r => r.tf[attachmentIdField].FetchString()).FirstOrDefault();
            }
        }

        public static byte[] GetImageBytesById(string attachmentId, out string mimeType, ISessionContext sessionContext,
            Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            // the attachment's name and type from the tenant's Attachment table, its content through the caller's reader
            mimeType = null;
            string attachmentName = null;
            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddTable("Attachment");
                query.AddFields("AttachName", "ContentType");
                query.AddWhere(r => r.tf["RecId"] == attachmentId);
                foreach (Record r in query)
                {
                    attachmentName = r.tf["AttachName"].FetchString();
                    mimeType = r.tf["ContentType"].FetchString();
                }
            }
            if (attachmentName == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(mimeType))
            {
                mimeType = System.Web.MimeMapping.GetMimeMapping(attachmentName);
            }
            return getAttachmentContent(sessionContext, attachmentId, attachmentName, mimeType);
        }

        public static void DeleteAtachmentFromRequest(string requestRecId, string attachmentId, string attachmentName, ISessionContext sessionContext,
            Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException("Request attachments are stored in the tenant database.");
        }
    }
}
