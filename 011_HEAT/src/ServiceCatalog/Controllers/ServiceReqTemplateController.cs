using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqLayoutDefinition;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using MetaDataDefinition.Revisions.R1;
using MetaDataDefinition.Revisions.R1.ReadOnly;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServiceReqTemplateController
    {
        public const string TemplateTableRef = "ServiceReqTemplate#";

        private const string TemplatesInTenantDatabase = "Request offerings are stored in the tenant database (ServiceReqTemplate).";

        public static List<ServiceReqTemplateListItem> GetSubscriptionsList(string categoryId, string searchText, int top, ISessionContext sessionContext,
            string orgUnitId = null, string userRecId = null, List<string> userLocations = null, bool sortByAlphabet = false, List<SearchCondition> searchConditions = null)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static ServiceReqTemplateListItem GetSubscriptionByTemplateId(string templateId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static string GetSubscriptionIdForTemplate(string templateId, ISessionContext sessionContext)
        {
            return GetSubscriptionByTemplateId(templateId, sessionContext)?.strSubscriptionId;
        }

        public static List<scServiceReqTemplateParamCategory> GetTemplateParamCategoriesByTemplateId(string templateId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static List<ServiceReqTemplateExt> GetRequestTemplatesWithOverridesByPackageId(string packageId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static int GetNameFieldSize(ISessionContext sessionContext)
        {
            var table = Meta.Readonly.Get<ITableMetaData>(TemplateTableRef, sessionContext);
            IFieldMetaData field = null;
            if (table == null || !table.Fields.TryGetValue("Name", out field))
                return 0;
            return field.Length;
        }

        public static ServiceReqTemplateData GetRequestTemplate(string recId, string originalRecId, IConnection connection, ServiceReqTemplateType templateType,
            ISessionContext sessionContext, ILocalizationController localization)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static ServiceReqTemplateExt GetRequestTemplateExt(string templateId, IConnection connection, ServiceReqTemplateType templateType, ISessionContext sessionContext,
            string host, string currencySymbol, Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static void FillRequestTemplateWithImage(ServiceReqTemplateExt template, string host, ISessionContext sessionContext,
            Func<ISessionContext, string, string, string, byte[]> getAttachmentContent)
        {
            throw new NotImplementedException("Offering images are read from the tenant's attachments.");
        }

        public static ServiceReqTemplateSubscriptionData GetServiceReqTemplateData(string offeringId, IConnection connection, string userId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static ServiceReqTemplateData GetExistingTemplateById(string recId, IConnection connection, string loginId, out string notifyAssignTeam, out string notifyAssignOwner,
            List<string[]> parameters, List<string> categories, string languagePack)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static ServiceReqLayoutDefiniton GetDefaultLayoutDef(ISessionContext sessionContext)
        {
            return new ServiceReqLayoutDefiniton();
        }

        public static bool RemoveDesignReqTemplate(string recId, string loginId, ISessionContext sessionContext, HttpContext httpContext, IConnection connection,
            ILocalizationController localization)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static Dictionary<string, Tuple<bool, bool, bool, bool, bool>> GetAccessRightsNew(ISessionContext sessionContext, IConnection connection, string templateId,
            string userId, string loginId, bool hasObjectLevelRightForAllOfferings)
        {
            throw new NotImplementedException("Offering access rights are read from the tenant database (Frs_ServiceCatalog_Access).");
        }

        public static string GetEnglishNameByTemplateId(string templateId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }

        public static bool IsTemplateNameUnique(string name, ISessionContext sessionContext)
        {
            throw new NotImplementedException(TemplatesInTenantDatabase);
        }
    }
}
