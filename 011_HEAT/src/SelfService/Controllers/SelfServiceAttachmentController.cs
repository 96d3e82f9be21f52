/*
 * Reads the icon attachment id stored on a service request template row, and deletes an attachment
 * by id through AttachmentsController, so a caller can fetch the current icon id and later remove
 * that attachment.
 */
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace HEAT.SelfService.Controllers
{
    public static class SelfServiceAttachmentController
    {
        private const string TemplateTable = "ServiceReqTemplate";
        private const string IconField = "IconName";

        public static string GetIconId(IConnection connection, string templateRecId)
        {
            if (string.IsNullOrEmpty(templateRecId))
            {
                return null;
            }

            using (var query = new Query { Connection = connection })
            {
                query.AddTable(TemplateTable);
                query.AddField(IconField);
                query.AddWhere(r => r.tf["RecId"] == (DataValue)templateRecId);
                // A null field and a missing row both give null; otherwise the stored id is
                // trimmed.
                return query.Select(r => r.tf[IconField].IsNull() ? null : r.tf[IconField].GetString().Trim()).FirstOrDefault();
            }
        }

        public static void RemoveOldIcon(IConnection connection, ISessionContext sessionContext, string iconId, AttachmentsConfiguration configuration)
        {
            // Null or empty ids are ignored, so a caller can pass the result of GetIconId straight
            // in.
            if (string.IsNullOrEmpty(iconId))
            {
                return;
            }

            AttachmentsController.DeleteAttachments(connection, configuration, new List<AttachmentEntity> { new AttachmentEntity { ID = iconId, SessionContext = sessionContext } });
        }
    }
}
