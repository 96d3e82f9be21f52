using System;
using System.Collections.Generic;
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

        public static FulfillmentDefinition GetFulfillmentById(string recId, string fulfillmentPlanType, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException(FulfillmentInTenantDatabase);
        }

        public static FulfillmentDefinition GetFulfillmentByTemplateId(string templateId, IConnection connection, ISessionContext sessionContext)
        {
            throw new NotImplementedException(FulfillmentInTenantDatabase);
        }

        public static void CreateUpdateFulfillment(ServiceReqTemplateData data, ServiceReqTemplateData existingData, PublicationBrief publication, scObjectTransaction transaction,
            IConnection connection, AttachmentsConfiguration attachmentsConfiguration, ChangeLogHelper changeLogHelper, List<ChangeLoggerRecord> changeLogRecords)
        {
            throw new NotImplementedException(FulfillmentInTenantDatabase);
        }

        public static void Fulfill(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction, Func<string, SmtpConfig> getSmtpConfig,
            Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            throw new NotImplementedException(FulfillmentInTenantDatabase);
        }

        public static void Fulfill(string requestId, ISessionContext sessionContext, Func<IExecuteAction> createAction, Func<string, SmtpConfig> getSmtpConfig,
            Func<ISessionContext, string, string, string, byte[]> getAttachmentContent, bool isAsync)
        {
            throw new NotImplementedException(FulfillmentInTenantDatabase);
        }

        public static void Fulfill(string requestId, IConnection connection, string userId, string customerId, ISessionContext sessionContext, Func<IExecuteAction> createAction,
            Func<string, SmtpConfig> getSmtpConfig, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            throw new NotImplementedException(FulfillmentInTenantDatabase);
        }
    }
}
