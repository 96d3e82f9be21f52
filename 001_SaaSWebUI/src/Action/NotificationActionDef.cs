using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using MetaDataDefinition.Revisions.R1;
using SaaS.ComponentConfigDefinition;

namespace SaaS.WebUI.Action
{
    public class NotificationActionDef : SystemActionDef
    {
        protected override void Execute(ObjectTransaction transaction, bool gridCtx, string recId, SaveAndActionResponse response, List<object[]> postActions, RelatedObjectContext relatedObject, string compositeActionRecId = null)
        {
            // The business rule of an event subscription (EventSubscriptionController.CreateBusinessRule) queues an event of
            // the record for the subscriber's service, which reads it with GetNotifications and confirms it.
            var meta = (NotificationActionMetaData)ActionDef;
            var op = transaction.Ops[recId];
            short eventType = op.OpKind == ObjectTransaction.ObjectOp.Kind.Create ? (short)1 : op.OpKind == ObjectTransaction.ObjectOp.Kind.Delete ? (short)2 : (short)4;
            // the subscription's filter: an update counts only when it changed one of the filter's fields
            if (op.OpKind == ObjectTransaction.ObjectOp.Kind.Update && meta.Filter != null && meta.Filter.Count > 0 && !meta.Filter.Any(op.PreservedModifiedFields.Contains))
                return;
            using (var insert = new Insert("Bradalin_ops_workflow_event") { Connection = transaction.GetConnection() })
            {
                insert.SetValue("subscription_id", meta.SubscriptionId);
                insert.SetValue("bo_type", op.Table.TableRef.TrimEnd('#'));
                insert.SetValue("bo_recid", op.RealId ?? recId);
                insert.SetValue("bo_tenant_id", transaction.SessionContext.ApplicationID());
                insert.SetValue("event_type", eventType);
                insert.SetValue("bo_lastmoddatetime", DateTime.UtcNow);
                insert.SetValue("esc_service_id", meta.ESCServiceId);
                insert.Execute();
            }
        }
    }
}
