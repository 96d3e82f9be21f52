/*
 * Reads and removes attachments through the data layer, and each method opens its own connection
 * from the session context. One method looks up the attachment id that a business object record
 * holds in a named field. Another reads an attachment's name and content type from the Attachment
 * table, guesses the type from the file name when none is stored, and passes both to a
 * caller-supplied reader for the bytes. Deleting checks that the attachment belongs to the
 * request, removes it, and empties the request parameters that carried its name, all in one
 * transaction.
 */
using System;
using System.Linq;
using DataLayer;
using SaaS.WebUI.Extensions;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class AttachmentController
    {
        public static string GetAttachmentIdForBusinessObject(ISessionContext sessionContext, string businessObjectName, string recId, string attachmentIdField)
        {
            // Any empty argument gives null without touching the database.
            if (string.IsNullOrEmpty(businessObjectName) || string.IsNullOrEmpty(recId) || string.IsNullOrEmpty(attachmentIdField))
                return null;

            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields(attachmentIdField);
                // Trailing '#' characters are dropped from the table name, so "Incident#" queries
                // the table "Incident".
                query.AddTable(businessObjectName.TrimEnd('#'));
                query.AddWhere(r => r.tf["RecId"] == recId);
                // Null when no record has that RecId.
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
                // If several rows matched, the last one read would win; with no row both values
                // stay null.
                foreach (Record r in query)
                {
                    attachmentName = r.tf["AttachName"].FetchString();
                    mimeType = r.tf["ContentType"].FetchString();
                }
            }
            // With no attachment record, or one with no name, the result is null and the content
            // reader is never called.
            if (attachmentName == null)
            {
                return null;
            }
            if (string.IsNullOrEmpty(mimeType))
            {
                // The type comes from the name's extension, so "scan.pdf" gives "application/pdf".
                mimeType = System.Web.MimeMapping.GetMimeMapping(attachmentName);
            }
            return getAttachmentContent(sessionContext, attachmentId, attachmentName, mimeType);
        }

        public static void DeleteAtachmentFromRequest(string requestRecId, string attachmentId, string attachmentName, ISessionContext sessionContext,
            Func<IExecuteAction> createAction)
        {
            // the request's own attachment (record and body) goes, and the parameter that named it is emptied
            using (var connection = new Connection(sessionContext))
            using (var transaction = connection.StartTransaction())
            {
                using (var query = new DataLayer.Query() { Connection = connection })
                {
                    query.AddTable("Attachment");
                    query.AddFields("RecId");
                    // Matching on both RecId and ParentLink_RecID means an attachment that belongs
                    // to another record is refused rather than deleted.
                    query.AddWhere(r => r.tf["RecId"] == attachmentId && r.tf["ParentLink_RecID"] == requestRecId);
                    if (!query.Select(r => r.tf["RecId"].FetchString()).Any())
                        throw new ArgumentException("The request has no attachment " + attachmentName);
                }
                AttachmentsController.DeleteAttachment(connection, sessionContext.ApplicationID().GetDLAttachmentsConfiguration(), attachmentId);
                using (var update = new Update("ServiceReqParam") { Connection = connection })
                {
                    update.SetValue("ParameterValue", null);
                    update.SetValue("DisplayValue", null);
                    // Parameters are matched by the attachment's name, not its id, so every
                    // parameter of this request that holds the same name is cleared.
                    update.AddWhere(r => r.tf["ParentLink_RecID"] == requestRecId && r.tf["ParameterValue"] == attachmentName);
                    update.Execute();
                }
                // The deletion and the cleared parameters take effect together only here; an
                // exception in either step leaves the transaction uncommitted.
                transaction.Commit();
            }
        }
    }
}
