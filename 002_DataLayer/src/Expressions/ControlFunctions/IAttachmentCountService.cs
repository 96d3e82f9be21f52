/*
 * Contract that counts attachments linked to a parent record through a relationship tag, using the
 * given record resolver, session and connection.
 */
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions.ControlFunctions
{
    public interface IAttachmentCountService
    {
        int QueryAttachmentCount(string parentTableRef, string parentRecId, string relationshipTag, ICachedRecordResolver recordResolver, ISessionContext context, IConnection connection);
    }
}
