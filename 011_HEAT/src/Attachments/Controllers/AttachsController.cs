/*
 * Counts attachment rows linked to a parent record, optionally narrowed by the parent's category.
 * It uses the caller's connection rather than opening one.
 */
using System;
using System.Linq;
using DataLayer;

namespace HEAT.Attachments.Controllers
{
    public static partial class AttachsController
    {
        /// <summary>
        /// Table queried here and by FileWithSameNameExists.
        /// </summary>
        private const string AttachmentTable = "Attachment";

        public static int GetAttachmentsCount(string parentId, string parentType, IConnection connection, ISessionContext context)
        {
            // No parent id means no attachments, and no query is run.
            if (string.IsNullOrEmpty(parentId))
            {
                return 0;
            }

            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddField("RecId");
                query.AddTable(AttachmentTable);
                query.AddWhere(r => r.tf["ParentLink_RecID"] == parentId);
                if (!string.IsNullOrEmpty(parentType))
                {
                    // Trailing '#' characters are removed before matching the category, e.g.
                    // "Incident#" matches "Incident".
                    var category = parentType.TrimEnd('#');
                    query.AddWhere(r => r.tf["ParentLink_Category"] == category);
                }

                return query.Select(r => r.tf["RecId"].FetchString()).Count();
            }
        }
    }
}
