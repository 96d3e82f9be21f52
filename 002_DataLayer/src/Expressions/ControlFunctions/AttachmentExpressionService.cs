/*
 * Backs attachment-aware expression functions. ValidateContext checks at compile time that the
 * current business object's table has a relationship whose key starts with "Attachment#.".
 * GetAttachmentCount finds that relationship for the evaluated record and passes the count to
 * IAttachmentCountService with the relationship's Tag. Both read metadata from the injected
 * IMetaDataRegistry.
 */
using System.Linq;
using DataLayer.Revisions.R1;
using MetaDataDefinition;
using static MetaDataDefinition.Revisions.R1.ExpressionMetaData;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace DataLayer.Expressions.ControlFunctions
{
    /// <summary>
    /// This service allows us to control the context of calls which helps in unit testing.
    /// </summary>
    public class AttachmentExpressionService : IAttachmentExpressionService
    {
        private readonly IMetaDataRegistry _registry;
        private readonly IAttachmentCountService _attachmentCountService;

        public AttachmentExpressionService(IMetaDataRegistry registry, IAttachmentCountService attachmentCountService)
        {
            _registry = registry;
            _attachmentCountService = attachmentCountService;
        }

        public bool ValidateContext(ExpressionStatus.Status status, FunctionNode node)
        {
            // Uses the table ref, session context and connection carried on the check status,
            // since no record exists at check time.
            var attachmentRelationship = GetAttachmentRelationship(status.tableRef, status.context, status.outerConnection);

            if (attachmentRelationship != null)
                return true;

            // Reports the error on the node and returns false, naming the function from
            // node.FunctionName.
            status.AddError(node,
                S._S("{0} requires a Business Object association that has a relationship to {1}.", node.FunctionName, "Attachment"));

            return false;
        }

        public int GetAttachmentCount(ExpressionEvalContext evaluationContext)
        {
            var tableRef = GetCurrentTableRef(evaluationContext);
            var attachmentRelationship =  GetAttachmentRelationship(tableRef, evaluationContext.SessionContext, evaluationContext.Connection);

            // A table without an attachment relationship counts as zero attachments rather than
            // raising an error.
            if (attachmentRelationship == null)
                return 0;

            var parentRecId = evaluationContext.ThisRecord.Id;

            return _attachmentCountService.QueryAttachmentCount(tableRef, parentRecId, attachmentRelationship.Tag,
                evaluationContext.RecordResolver, evaluationContext.SessionContext, evaluationContext.Connection);
        }
        
        private static string GetCurrentTableRef(ExpressionEvalContext ec)
        {
            // Transaction-backed records give their table ref directly; otherwise the ref is
            // formed from TableKey, so "Incident" becomes "Incident#".
            return ec.ThisRecord is ObjectTransactionFieldResolver objectSourceWrapper
                ? objectSourceWrapper.ObjectReference.TableRef 
                : ec.ThisRecord.TableKey + "#";
        }

        private IRelationshipMetaData GetAttachmentRelationship(string tableRef, ISessionContext context, IConnection connection)
        {
            var table = _registry.Get<ITableMetaData>(tableRef, context, connection);
            // Relationship keys are matched by prefix, and when several match, the first in
            // Relationships order is used.
            const string relationshipKey = "Attachment#.";

            try
            {
                var attachmentRelationship = table.Relationships.First(r => r.Key.StartsWith(relationshipKey));
                return attachmentRelationship.Value;
            }
            catch (System.InvalidOperationException)
            {
                // First throws InvalidOperationException when no key matches, and that case is
                // turned into null for callers.
                return null;
            }
        }
    }
}
