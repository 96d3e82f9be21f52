using System;
using System.Linq;
using System.Linq.Expressions;

namespace DataLayer.Expressions.ControlFunctions
{
    public class AttachmentCountService : IAttachmentCountService
    {
        /// <summary>
        /// Queries the count of attachments on another record.
        /// </summary>
        /// <remarks>
        /// This is typically used when determining if an existing record has attachments.
        /// </remarks>
        /// <param name="parentTableRef">The table ref of the parent where attachments will be queried.</param>
        /// <param name="parentRecId">The record id of the parent where attachments will be queried.</param>
        /// <param name="relationshipTag">The tag within the parent's relationship containing Attachments.</param>
        /// <param name="recordResolver">The record cache.</param>
        /// <param name="context">The Session Context.</param>
        /// <param name="connection">The ootb requires connections. If null is provided a default connection will be used.</param>
        public int QueryAttachmentCount(string parentTableRef, string parentRecId, string relationshipTag, 
            ICachedRecordResolver recordResolver, ISessionContext context, IConnection connection)
        {
            var query = new ObjectQuery(context)
            {
                Connection = connection
            };

            var parentTable = query.AddTable(parentTableRef);
            var attachmentMetaData = query.AddRelatedTable(null, "Attachment#", parentTable, relationshipTag);
            var parentPrimaryKey = parentTable.Table.PrimaryKeyFieldRef;
            var childPrimaryKeyField = query.AddField(attachmentMetaData.TableKey, attachmentMetaData.Table.PrimaryKeyFieldRef);

            query.AddWhere(r => r.of[parentTable, parentPrimaryKey] == parentRecId);
            return query.Count(r => !recordResolver.IsDeleted(r.of[childPrimaryKeyField].GetString()) && !recordResolver.IsUnlinked(r.of[childPrimaryKeyField].GetString(), parentRecId));
        }
    }
}
