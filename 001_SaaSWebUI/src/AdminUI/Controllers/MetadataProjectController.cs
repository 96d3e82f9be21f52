/*
 * Tracks which metadata project the current user records changes under. The active project id is
 * read first from the request's Items, then from the project cookie, and falls back to
 * ChangeLogger.DefaultProjId when both are empty. SetActiveProject writes both the response cookie
 * and the Items entry, then applies the id to the session's additional data under
 * ChangeLogger.ProjId. The Items entry matters because a cookie appended to the response does not
 * appear in the same request's Request.Cookies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
            // A session that does not implement ISessionContextEx cannot hold additional data, so
            // no project is applied to it.
            var sessionContextEx = sessionContext as ISessionContextEx;
            if (sessionContextEx == null)
            {
                return;
            }

            sessionContextEx.SetAdditionalData(ChangeLogger.ProjId, GetActiveProjectId(httpContext), true);
        }

        /// <summary>
        /// No lookup is made: Name repeats the id, and IsOpen is always true, even for the default
        /// project.
        /// </summary>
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

        /// <summary>
        /// The open metadata projects (Bradalin_ops_project) that changes can be recorded under, by name.
        /// </summary>
        public static IEnumerable<MetadataProjectInfo> GetUserProjectList(ISessionContext sessionContext)
        {
            using (var connection = new Connection(sessionContext))
            using (var query = new Query { Connection = connection })
            {
                query.AddTable("Bradalin_ops_project");
                query.AddFields("RecId", "Name", "IsOpen");
                query.AddWhere(r => r.tf["IsOpen"] == (DataValue)true);
                query.AddOrderBy(r => r.tf["Name"]);
                // ToList runs the query while the connection is still open, before both usings
                // dispose it.
                return query.Select(r => new MetadataProjectInfo
                {
                    Id = r.tf["RecId"].GetString(),
                    Name = r.tf["Name"].GetString(),
                    IsOpen = true
                }).ToList();
            }
        }

        public static void SetActiveProject(string projectId, string providerName, HttpContext httpContext, ISessionContext sessionContext)
        {
            // Only the Cookie provider is accepted, and the name comparison is case-sensitive.
            if (!string.Equals(providerName, CookieActiveProjectProvider, StringComparison.Ordinal))
            {
                throw new ArgumentException("Unsupported active project provider: " + providerName, nameof(providerName));
            }

            // A null projectId writes the default id into the cookie.
            httpContext?.Response.Cookies.Append(ActiveProjectCookie, projectId ?? ChangeLogger.DefaultProjId);
            if (httpContext != null)
            {
                httpContext.Items[ActiveProjectCookie] = projectId;
            }

            // This runs last so the session picks up the id just stored in Items.
            ApplyCurrentMetadataProject(httpContext, sessionContext);
        }

        private static string GetActiveProjectId(HttpContext httpContext)
        {
            object overridden = null;
            httpContext?.Items.TryGetValue(ActiveProjectCookie, out overridden);
            // An Items entry set earlier in this request takes priority over the request cookie.
            // An empty result from either source falls back to the default id.
            var projectId = overridden as string ?? httpContext?.Request.Cookies[ActiveProjectCookie];
            return string.IsNullOrEmpty(projectId) ? ChangeLogger.DefaultProjId : projectId;
        }
    }
}
