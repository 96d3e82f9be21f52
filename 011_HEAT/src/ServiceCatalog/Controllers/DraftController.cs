using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models;
using HEAT.ServiceCatalog.Models.ServiceReq;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using HEAT.ServiceCatalog.Models.Subscription;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class DraftController
    {
        private const string DraftsInTenantDatabase = "Drafts are stored in the tenant database.";

        public static scServiceReqSubscription ApplyDraftData(scServiceReqRequest draft, scServiceReqSubscription subscription)
        {
            if (draft == null || subscription == null)
                return subscription;
            var draftParameters = draft.lstParamCategories
                .SelectMany(c => c.lstParameters)
                .Where(p => !string.IsNullOrEmpty(p.strName))
                .GroupBy(p => p.strName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in subscription.lstParamCategories.SelectMany(c => c.lstParameters))
            {
                if (parameter.strName == null || !draftParameters.TryGetValue(parameter.strName, out var saved))
                    continue;
                parameter.strDefaultValue = saved.strDefaultValue;
                parameter.strDefaultDisplayValue = saved.strDefaultDisplayValue;
                parameter.strDefaultPureDisplayValue = saved.strDefaultPureDisplayValue;
            }
            return subscription;
        }

        public static List<scServiceReqRequest> GetServiceRequestDrafts(ISessionContext sessionContext, bool inCart = false)
        {
            throw new NotImplementedException(DraftsInTenantDatabase);
        }

        public static string GetDraftIdByTemplateId(string templateId, ISessionContext sessionContext)
        {
            throw new NotImplementedException(DraftsInTenantDatabase);
        }

        public static scServiceReqDraft GetPublicationDraft(ISessionContext sessionContext, HttpContext httpContext, string originalRecId,
            ILocalizationController localization, Func<IExecuteAction> createAction)
        {
            throw new NotImplementedException(DraftsInTenantDatabase);
        }

        public static bool RemoveDraftReqTemplate(string recId, string loginId, ServiceReqTemplateType templateType, ISessionContext sessionContext, IConnection connection, bool isAdmin)
        {
            throw new NotImplementedException(DraftsInTenantDatabase);
        }
    }
}
