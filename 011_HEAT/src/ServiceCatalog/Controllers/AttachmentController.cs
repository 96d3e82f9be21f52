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
            throw new NotImplementedException("Attachment names and types are read from the tenant's Attachment table.");
        }

        public static void DeleteAtachmentFromRequest(string requestRecId, string attachmentId, string attachmentName, ISessionContext sessionContext,
            Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException("Request attachments are stored in the tenant database.");
        }
    }
}
