using System;
using System.Collections.Generic;
using DataLayer;
using Microsoft.AspNetCore.Http;

namespace SaaS.WebUI.AdminUI.Controllers
{
    public static class MetadataProjectController
    {
        public const string ActiveProjectCookie = "OpsProject";

        public const string CookieActiveProjectProvider = "Cookie";

        public static void ApplyCurrentMetadataProject(HttpContext httpContext, ISessionContext sessionContext)
        {
            var sessionContextEx = sessionContext as ISessionContextEx;
            if (sessionContextEx == null)
            {
                return;
            }

            sessionContextEx.SetAdditionalData(ChangeLogger.ProjId, GetActiveProjectId(httpContext), true);
        }

        public static MetadataProjectInfo GetUserActiveMetadataProject(HttpContext httpContext, ISessionContext sessionContext)
        {
            var projectId = GetActiveProjectId(httpContext);
            return new MetadataProjectInfo
            {
                Id = projectId,
                Name = projectId,
                IsOpen = true
            };
        }

        public static IEnumerable<MetadataProjectInfo> GetUserProjectList(ISessionContext sessionContext)
        {
            throw new NotImplementedException();
        }

        public static void SetActiveProject(string projectId, string providerName, HttpContext httpContext, ISessionContext sessionContext)
        {
            if (!string.Equals(providerName, CookieActiveProjectProvider, StringComparison.Ordinal))
            {
                throw new ArgumentException("Unsupported active project provider: " + providerName, nameof(providerName));
            }

            httpContext?.Response.Cookies.Append(ActiveProjectCookie, projectId ?? ChangeLogger.DefaultProjId);
            if (httpContext != null)
            {
                httpContext.Items[ActiveProjectCookie] = projectId;
            }

            ApplyCurrentMetadataProject(httpContext, sessionContext);
        }

        private static string GetActiveProjectId(HttpContext httpContext)
        {
            object overridden = null;
            httpContext?.Items.TryGetValue(ActiveProjectCookie, out overridden);
            var projectId = overridden as string ?? httpContext?.Request.Cookies[ActiveProjectCookie];
            return string.IsNullOrEmpty(projectId) ? ChangeLogger.DefaultProjId : projectId;
        }
    }
}
