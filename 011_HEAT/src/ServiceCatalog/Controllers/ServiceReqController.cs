using System;
using System.Collections.Generic;
using System.Linq;
using DALSATIA.Email;
using DataLayer;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqController
    {
        private const string RequestsInTenantDatabase = "Service requests are stored in the tenant database (ServiceReq).";

        public static Dictionary<string, object> GetBOFieldValues(string validationListRecId, string recId, List<string> fields, ISessionContext sessionContext)
        {
            var result = new Dictionary<string, object>();
            var validationList = Meta.Readonly.Get<IValidationListDefinition>(validationListRecId, sessionContext);
            if (validationList == null || string.IsNullOrEmpty(validationList.TableRef) || fields == null || fields.Count == 0)
                return result;

            var table = Meta.Readonly.Get<ITableMetaData>(validationList.TableRef, sessionContext);
            var knownFields = fields.Where(f => table != null && table.Fields.ContainsKey(f)).Distinct().ToList();
            if (knownFields.Count == 0)
                return result;

            using (var connection = new Connection(sessionContext))
            using (var query = new DataLayer.Query() { Connection = connection })
            {
                query.AddFields(knownFields.ToArray());
                query.AddTable(validationList.TableRef.TrimEnd('#'));
                query.AddWhere(r => r.tf["RecId"] == recId);
                var values = query.Select(r => knownFields.ToDictionary(f => f, f => r.tf[f].GetValue())).FirstOrDefault();
                return values ?? result;
            }
        }

        public static scServiceReqRequest GetServiceRequest(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static scServiceReqRequest GetServiceRequestData(string requestId, IConnection connection, string userId, string loginId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static RequestStatusBrief GetRequestStatus(string requestId, IConnection connection, string userId, string loginId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static List<ServiceReqStatus> GetServiceReqStatuses(ISessionContext sessionContext)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static bool IsRequestEditable(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static bool IsRequestEditableSda(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static bool IsRequestCancellable(string requestId, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static RequestBrief ApproveRequest(string requestId, bool approve, string details, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static bool CancelRequestByQuickAction(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static void RemoveRequestById(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static ServiceRequestResult SaveRequest(string requestId, string subscriptionId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, bool addToCart, ISessionContext sessionContext, Func<AttachmentsConfiguration> getAttachmentsConfiguration,
            Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static ServiceRequestResult SubmitRequest(string subscriptionId, string draftId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, ISessionContext sessionContext, Func<IExecuteAction> createAction, Func<AttachmentsConfiguration> getAttachmentsConfiguration,
            Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static ServiceRequestResult SubmitBundleRequest(List<string> draftIds, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        public static ServiceRequestResult SubmitRequestForUser(string subscriptionId, string draftId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, string userId, string orgUnitId, string customerLocation, string formName, Dictionary<string, object> serviceReqData,
            bool delayedFulfill, bool saveRequestState, IConnection connection, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            throw new NotImplementedException(RequestsInTenantDatabase);
        }

        /// <summary>
        /// The REST form of the call: the form name comes before the customer location; <paramref name="state"/> is not used.
        /// </summary>
        public static ServiceRequestResult SubmitRequestForUser(string subscriptionId, string draftId, Dictionary<string, object> parameters, List<string[]> attachmentsToDelete,
            List<string[]> attachmentsToUpload, string userId, string orgUnitId, string formName, string customerLocation, Dictionary<string, object> serviceReqData,
            bool delayedFulfill, bool saveRequestState, IConnection connection, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent,
            object state)
        {
            return SubmitRequestForUser(subscriptionId, draftId, parameters, attachmentsToDelete, attachmentsToUpload, userId, orgUnitId, customerLocation, formName,
                serviceReqData, delayedFulfill, saveRequestState, connection, sessionContext, createAction, getAttachmentsConfiguration, getSmtpConfig, getAttachmentContent);
        }
    }
}
