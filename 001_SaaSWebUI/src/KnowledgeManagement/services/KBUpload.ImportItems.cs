/*
 * Tracks knowledge import items in KnowledgeImportItemsTable for KBUpload. Each row ties an item
 * hash key to an import session, an operation status, the resulting article id, and the source
 * path and file name. The static lookups open their own connection from a session context.
 * GetArticlesThatWereImportedBefore returns an empty list when the table does not exist, so a
 * missing table means nothing was imported. IsArticleWasImportedBefore builds on that lookup, and
 * GetAttachmentsIdsForArticle lists the attachment rows linked to an article.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;

namespace SaaS.WebUI.KnowledgeManagement.services
{
    public partial class KBUpload
    {
        private const string AttachmentTable = "Attachment";

        private static bool IsArticleWasImportedBefore(ISessionContext context, string hashKey)
        {
            // True only if some row for the hash carries a non-empty article id; rows with a blank
            // id do not count.
            return GetArticlesThatWereImportedBefore(context, hashKey).Any(id => !string.IsNullOrEmpty(id));
        }

        private static List<string> GetArticlesThatWereImportedBefore(ISessionContext context, string hashKey)
        {
            using (var connection = new Connection(context))
            {
                if (!SchemaQuery.TableExists(connection, KnowledgeImportItemsTable))
                {
                    return new List<string>();
                }

                var query = new Query { Connection = connection };
                query.AddTable(KnowledgeImportItemsTable);
                query.AddFields("ArticleID");
                query.AddWhere(r => r.tf["ItemID"] == hashKey);
                // Ids are trimmed and then de-duplicated, so rows with null ids collapse into one
                // null entry, which the check above ignores.
                return query.Select(r => r.tf["ArticleID"].FetchString())
                    .Select(id => id == null ? null : id.Trim())
                    .Distinct()
                    .ToList();
            }
        }

        private static List<string> GetAttachmentsIdsForArticle(ISessionContext context, string articleId)
        {
            using (var connection = new Connection(context))
            {
                var query = new Query { Connection = connection };
                query.AddTable(AttachmentTable);
                query.AddFields("RecId");
                query.AddWhere(r => r.tf["ParentLink_RecID"] == articleId);
                // Attachments are matched on their parent link, and blank record ids are dropped.
                return query.Select(r => r.tf["RecId"].FetchString()).Where(id => !string.IsNullOrEmpty(id)).ToList();
            }
        }

        private void CreateImportItemRecord(string sessionKey, string hashKey, string importSessionId, KnowledgeImportOperationStatus status,
            string statusInfo, string articleId, string path, string fileName)
        {
            // Unlike the static lookups, the insert gets its context from the session key through
            // GetContext.
            var context = GetContext(sessionKey);
            using (var connection = new Connection(context))
            {
                var insert = new Insert(KnowledgeImportItemsTable);
                insert.Connection = connection;
                insert.SetValue("ID", ODB.NewGuid(context.ApplicationID()));
                insert.SetValue("ItemID", hashKey);
                insert.SetValue(sessionIDFieldname, importSessionId);
                insert.SetValue("OperationStatus", status.ToString());
                insert.SetValue("OperationStatusInfo", statusInfo);
                insert.SetValue("ArticleID", articleId);
                insert.SetValue(pathFieldname, path);
                insert.SetValue(fileFieldname, fileName);
                // One timestamp and one login fill both the created and last-modified fields, so
                // they match on a new row.
                var now = DateTime.UtcNow;
                var login = context.LoginID();
                insert.SetValue("LastModDateTime", now);
                insert.SetValue("CreatedDateTime", now);
                insert.SetValue("LastModBy", login);
                insert.SetValue("CreatedBy", login);
                insert.Execute();
            }
        }
    }
}
