/*
 * Stores and runs the fulfilment plans of request offerings. A plan row in the
 * ServiceReqFulfillmentPlan table is linked to its offering by ServiceReqTemplateLink_RecID.
 * ReadPlan turns a row into the typed plan object that Factory.New builds from the stored type,
 * and WritePlan replaces the offering's rows with one new row and copies the plan type onto the
 * offering. CreateUpdateFulfillment calls WritePlan only when the designed plan differs from the
 * stored one. Fulfill reads a request's status and offering, then in one transaction marks the
 * request Active with its plan's type and, for a workflow plan, queues a workflow event row; its
 * outer overloads open the connection, and one can run it on a background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALSATIA.Email;
using DataLayer;
using HEAT.SelfService.Models.scObjects;
using HEAT.ServiceCatalog.Models.Fulfillment;
using HEAT.ServiceCatalog.Models.Publication;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.WebUI.ChangeLogger;
using SaaS.WebUI.MetadataServices;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class FulfillmentController
    {
        private const string FulfillmentInTenantDatabase = "Fulfillment plans are stored in the tenant database.";
        private const string PlanTable = "ServiceReqFulfillmentPlan";
        private const string WorkflowEventTable = "Bradalin_ops_workflow_event";
        private const int RequestSubmittedEvent = 8192;

        /// <summary>
        /// Reads a plan by its own RecId. When a type is asked for, a plan of another type raises
        /// ArgumentException, with the types compared ignoring case. A missing plan comes back as
        /// null, not as a none plan.
        /// </summary>
        public static FulfillmentDefinition GetFulfillmentById(string recId, string fulfillmentPlanType, IConnection connection, ISessionContext sessionContext)
        {
            var plan = ReadPlan(r => r.tf["RecId"] == recId, connection);
            if (plan != null && !string.IsNullOrEmpty(fulfillmentPlanType) && !string.Equals(plan.FulfillmentPlanType, fulfillmentPlanType, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Fulfillment plan " + recId + " is a " + plan.FulfillmentPlanType + " plan, not " + fulfillmentPlanType + ".", nameof(fulfillmentPlanType));
            return plan;
        }

        public static FulfillmentDefinition GetFulfillmentByTemplateId(string templateId, IConnection connection, ISessionContext sessionContext)
        {
            // Unlike GetFulfillmentById, a missing plan row becomes a none plan carrying the
            // template id, so callers always get a plan object.
            return ReadPlan(r => r.tf["ServiceReqTemplateLink_RecID"] == templateId, connection)
                ?? new FulfillmentNonePlan { strServiceReqTemplateId = templateId };
        }

        /// <summary>
        /// The filter is an expression tree so that it can be handed straight to AddWhere.
        /// </summary>
        private static FulfillmentDefinition ReadPlan(System.Linq.Expressions.Expression<Func<Record, bool>> where, IConnection connection)
        {
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                // Every type-specific column is read for each row, but only those that fit the
                // created plan's type are used below.
                query.AddFields("RecId", "ServiceReqTemplateLink_RecID", "FulfillmentPlanType", "WorkflowId", "QuickActionId", "EmailTo", "EmailSubject", "EmailBody");
                query.AddTable(PlanTable);
                query.AddWhere(where);
                return query.Select(r =>
                {
                    // A row with no stored type is built as a none plan.
                    var plan = Factory.New(r.tf["FulfillmentPlanType"].FetchString() ?? FulfillmentNonePlan.PlanType);
                    plan.strServiceReqTemplateId = r.tf["ServiceReqTemplateLink_RecID"].FetchString();
                    // Each cast succeeds only for its own plan class, so a row fills in just the
                    // fields of its type.
                    var workflow = plan as FulfillmentWorkflowPlan;
                    if (workflow != null)
                        workflow.strWorkflowId = r.tf["WorkflowId"].FetchString();
                    var quickAction = plan as FulfillmentQuickActionPlan;
                    if (quickAction != null)
                        quickAction.strQuickActionId = r.tf["QuickActionId"].FetchString();
                    var email = plan as FulfillmentEmailPlan;
                    if (email != null)
                    {
                        email.strTo = r.tf["EmailTo"].FetchString();
                        email.strSubject = r.tf["EmailSubject"].FetchString();
                        email.strBody = r.tf["EmailBody"].FetchString();
                    }
                    return plan;
                }).FirstOrDefault();
            }
        }

        /// <summary>
        /// Writes the fulfilment plan of the designed offering (the publication's record) when it differs from the stored one.
        /// </summary>
        public static void CreateUpdateFulfillment(ServiceReqTemplateData data, ServiceReqTemplateData existingData, PublicationBrief publication, scObjectTransaction transaction,
            IConnection connection, AttachmentsConfiguration attachmentsConfiguration, ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            // The publication's record id takes precedence over the data's own id, so the plan is
            // written against the published offering when there is one.
            var templateId = publication?.strRecId ?? data?.strRecId;
            var plan = data?.FulfillmentAction;
            // With no target id or no plan to write, nothing is stored and the existing plan
            // stays.
            if (string.IsNullOrEmpty(templateId) || plan == null)
                return;
            var existing = existingData?.FulfillmentAction;
            // An unchanged plan is not rewritten; when no plan is stored, the new one is always
            // written.
            if (existing != null && SamePlan(existing, plan))
                return;
            WritePlan(templateId, plan, connection);
        }

        /// <summary>
        /// Replaces the offering's fulfilment plan and notes its type on the offering.
        /// </summary>
        internal static void WritePlan(string templateId, FulfillmentDefinition plan, IConnection connection)
        {
            // Removing every row of the offering first leaves a single plan row for it after the
            // insert.
            using (var delete = new Delete(PlanTable) { Connection = connection })
            {
                delete.AddWhere(r => r.tf["ServiceReqTemplateLink_RecID"] == templateId);
                delete.Execute();
            }
            using (var insert = new Insert(PlanTable) { Connection = connection })
            {
                // A fresh RecId is made on each write, so the plan row's id changes every time the
                // plan is saved.
                insert.SetValue("RecId", ODB.NewGuid());
                insert.SetValue("ServiceReqTemplateLink_RecID", templateId);
                insert.SetValue("FulfillmentPlanType", plan.FulfillmentPlanType);
                // Fields that belong to other plan types are written as null, because the cast
                // gives null for them.
                insert.SetValue("WorkflowId", (plan as FulfillmentWorkflowPlan)?.strWorkflowId);
                insert.SetValue("QuickActionId", (plan as FulfillmentQuickActionPlan)?.strQuickActionId);
                insert.SetValue("EmailTo", (plan as FulfillmentEmailPlan)?.strTo);
                insert.SetValue("EmailSubject", (plan as FulfillmentEmailPlan)?.strSubject);
                insert.SetValue("EmailBody", (plan as FulfillmentEmailPlan)?.strBody);
                insert.Execute();
            }
            // The offering record keeps the plan type as well, and it is set to the same value as
            // the plan row.
            using (var update = new Update("ServiceReqTemplate") { Connection = connection })
            {
                update.SetValue("FulfillmentPlanType", plan.FulfillmentPlanType);
                update.AddWhere(r => r.tf["RecId"] == templateId);
                update.Execute();
            }
        }

        /// <summary>
        /// Plans are equal when their types match exactly (case counts) and every type-specific
        /// field matches. A field that neither plan has gives null on both sides, so it compares
        /// equal. For example, two workflow plans with ids "W1" and "W2" differ.
        /// </summary>
        private static bool SamePlan(FulfillmentDefinition a, FulfillmentDefinition b)
        {
            return a.FulfillmentPlanType == b.FulfillmentPlanType
                && (a as FulfillmentWorkflowPlan)?.strWorkflowId == (b as FulfillmentWorkflowPlan)?.strWorkflowId
                && (a as FulfillmentQuickActionPlan)?.strQuickActionId == (b as FulfillmentQuickActionPlan)?.strQuickActionId
                && (a as FulfillmentEmailPlan)?.strTo == (b as FulfillmentEmailPlan)?.strTo
                && (a as FulfillmentEmailPlan)?.strSubject == (b as FulfillmentEmailPlan)?.strSubject
                && (a as FulfillmentEmailPlan)?.strBody == (b as FulfillmentEmailPlan)?.strBody;
        }

        /// <summary>
        /// Opens its own connection for the call and passes null for the user and customer ids.
        /// </summary>
        public static void Fulfill(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction, Func<string, SmtpConfig> getSmtpConfig,
            Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            using (var connection = new Connection(sessionContext))
            {
                Fulfill(requestId, connection, null, null, sessionContext, createAction, getSmtpConfig, getAttachmentContent);
            }
        }

        public static void Fulfill(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction, Func<string, SmtpConfig> getSmtpConfig,
            Func<ISessionContext, string, string, string, byte[]> getAttachmentContent, bool isAsync)
        {
            // A synchronous call runs in place.
            if (!isAsync)
            {
                Fulfill(requestId, sessionContext, createAction, getSmtpConfig, getAttachmentContent);
                return;
            }
            // The task goes through the overload above, which opens its own connection, and this
            // method returns without waiting for the task or seeing its outcome.
            System.Threading.Tasks.Task.Run(() => Fulfill(requestId, sessionContext, createAction, getSmtpConfig, getAttachmentContent));
        }

        /// <summary>
        /// Starts the fulfilment of a submitted or approved request by its offering's plan: the request becomes Active with the plan's type, and a workflow plan
        /// queues the "request is submitted" workflow event for the request. A request that waits for approval is left as it is: its approval
        /// (ServiceReqController.ApproveRequest) starts its fulfilment.
        /// </summary>
        public static void Fulfill(string requestId, IConnection connection, string userId, string customerId, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            // Both values stay null when no request has this id, so a request counts as found only
            // when its status is non-null.
            string status = null, templateId = null;
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields("Status", "ServiceReqTemplateLink_RecID");
                query.AddTable(ServiceReqController.RequestTable);
                query.AddWhere(r => r.tf["RecId"] == requestId);
                foreach (Record r in query)
                {
                    status = r.tf["Status"].FetchString();
                    templateId = r.tf["ServiceReqTemplateLink_RecID"].FetchString();
                }
            }
            if (status == null)
                throw new ArgumentException("Service request " + requestId + " does not exist.", nameof(requestId));
            // A request waiting for approval returns here with nothing changed.
            if (string.Equals(status, ServiceReqController.StatusWaitingForApproval, StringComparison.OrdinalIgnoreCase))
                return;
            // Any other status, such as Active or Draft, is an error, so a request that is already
            // Active cannot be fulfilled a second time.
            if (status != ServiceReqController.StatusSubmitted && status != ServiceReqController.StatusApproved)
                throw new InvalidOperationException("Service request " + requestId + " is " + status + "; only a submitted or approved request is fulfilled.");

            // The plan is read before the transaction opens. An offering without a plan row yields
            // a none plan, so the request still becomes Active, with that plan's type.
            var plan = GetFulfillmentByTemplateId(templateId, connection, sessionContext);
            using (var transaction = connection.StartTransaction())
            {
                // The status change and the workflow event are written in one transaction, so the
                // event is never kept without the status change.
                using (var update = new Update(ServiceReqController.RequestTable) { Connection = connection })
                {
                    update.SetValue("Status", ServiceReqController.StatusActive);
                    update.SetValue("FulfillmentPlanType", plan.FulfillmentPlanType);
                    update.SetValue("LastModDateTime", DateTime.UtcNow);
                    update.AddWhere(r => r.tf["RecId"] == requestId);
                    update.Execute();
                }
                var workflow = plan as FulfillmentWorkflowPlan;
                // Only a workflow plan that names a workflow adds an event; every other plan only
                // changes the request's status and plan type.
                if (workflow != null && !string.IsNullOrEmpty(workflow.strWorkflowId))
                {
                    using (var insert = new Insert(WorkflowEventTable) { Connection = connection })
                    {
                        // The workflow id goes into subscription_id, and the request is identified
                        // by its table, its RecId and the session's tenant id.
                        insert.SetValue("subscription_id", workflow.strWorkflowId);
                        insert.SetValue("bo_type", ServiceReqController.RequestTable);
                        insert.SetValue("bo_recid", requestId);
                        insert.SetValue("bo_tenant_id", sessionContext.ApplicationID());
                        insert.SetValue("event_type", RequestSubmittedEvent);
                        insert.SetValue("bo_lastmoddatetime", DateTime.UtcNow);
                        insert.SetValue("esc_service_id", 2);
                        insert.Execute();
                    }
                }
                transaction.Commit();
            }
        }
    }
}
