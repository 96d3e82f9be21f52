using System;
using System.Collections.Generic;
using DataLayer;
using HEAT.ObjectMatching.Localization;
using HEAT.ServiceCatalog.Models.Access;
using HEAT.ServiceCatalog.Models.Publication;
using HEAT.ServiceCatalog.Models.ServiceReqTemplate;
using MetaDataDefinition.Revisions.R1;
using SaaS.Shared;
using HttpContext = Microsoft.AspNetCore.Http.HttpContext;

namespace HEAT.ServiceCatalog.Controllers
{
    public static class ServicePublicationController
    {
        private const string PublicationsInTenantDatabase = "Request offering publications are stored in the tenant database (ServiceReqTemplate).";

        public static PublicationBrief SaveAsPublication(ISessionContext sessionContext, HttpContext httpContext, string originalRecId, string newServiceName,
            ILocalizationController localization, Func<IExecuteAction> createAction, Func<SessionKey, string> getCsrfToken, Action<ExceptionMessage> throwUserException)
        {
            throw new NotImplementedException(PublicationsInTenantDatabase);
        }

        public static PublicationBrief UpdatePublication(ISessionContext sessionContext, HttpContext httpContext, ServiceReqTemplateData data, bool isDraft, bool isNew,
            List<AccessItem> accessItems, bool autoSubscribe, ILocalizationController localization, Func<IExecuteAction> createAction,
            Func<AttachmentsConfiguration> getAttachmentsConfiguration, Func<string, ISessionContext, ExpressionMetaData> parseExpression,
            Action<ExceptionMessage> throwUserException)
        {
            throw new NotImplementedException(PublicationsInTenantDatabase);
        }

        public static PubParameterTemplateBrief SaveTemplate(ISessionContext sessionContext, HttpContext httpContext, PubParameterTemplate data, bool overrideExisting,
            bool isPrivate, Func<IExecuteAction> createAction, ILocalizationController localization)
        {
            throw new NotImplementedException(PublicationsInTenantDatabase);
        }
    }
}
