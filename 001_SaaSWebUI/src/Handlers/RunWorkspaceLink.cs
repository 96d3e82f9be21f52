/*
 * Redirects the browser to the Link of a workspace chosen by query string: ProcessRequest looks up
 * the link among the workspaces listed for the chosen role, fills a session-key placeholder, turns
 * a "../" link into an absolute URL and forwards the remaining query parameters. A missing id and
 * an unknown or empty link get a plain-text message instead of a redirect.
 */
using System;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Web;
using DataLayer;
using System.Linq;
using System.Text;
using System.Net;
using SaaS.WebUI.Context;

namespace SaaS.WebUI.Handlers
{
    /// <summary>
    /// Handler entry point for Workspaces links.
    /// URL syntax: RunWorkspaceLink.go?rwlWorkspaceId={x}&amp;rwlRole={y}&amp;rwlSubdirectory={s}&amp;otherParam={z}
    ///  rwlWorkspaceId -- ID of workspace to render
    ///  rwlRole -- optional query string param to simulate another of the user's roles to check setting in workspace metadata
    ///  rwlSubdirectory -- optional subdirectory used to resolve relative workspace links
    ///  otherParams -- optional params that are passed to Workspace link
    /// </summary>
    public class RunWorkspaceLink : IHttpHandler
    {
        private const string WorkspaceIdParamName = "rwlWorkspaceId";
        private const string RoleParamName = "rwlRole";
        private const string SubdirectoryParamName = "rwlSubdirectory";

        public void ProcessRequest(HttpContext context)
        {

            var httpContext = ContextConverter.Convert(context);
            ISessionContext sessionContext = new SessionContext(httpContext);

            NameValueCollection urlParams = context.Request.QueryString;
            string workspaceId = urlParams[WorkspaceIdParamName];

            if (string.IsNullOrEmpty(workspaceId))
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write("Query string parameter 'workspaceId' is required.");
                return;
            }

            // Without rwlRole the session's current role is used; an explicit role is first passed
            // to SessionController.EnsureRoleIsAvailable.
            string role = urlParams[RoleParamName];
            if (string.IsNullOrEmpty(role))
            {
                role = sessionContext.CurrentRole();
            }
            else
            {
                Services.SessionController.EnsureRoleIsAvailable(role, sessionContext);
            }

            string workspaceLink = GetWorkspaceLink(workspaceId, role, sessionContext);
            if (!string.IsNullOrEmpty(workspaceLink))
            {
                // A single-digit placeholder such as {0} receives the URL-encoded session key;
                // only index 0 can be filled, since string.Format gets one argument and {1} would
                // throw FormatException.
                if (Regex.Match(workspaceLink, @"{\d}").Success)
                {
                    string token = sessionContext.SessionKey();
                    workspaceLink = string.Format(workspaceLink, WebUtility.UrlEncode(token));
                }

                if (workspaceLink.StartsWith(@"../", StringComparison.Ordinal))
                {
                    // workspace folder relative to app root
                    string subdir = urlParams[SubdirectoryParamName];
                    // The base URL is the application root plus the optional rwlSubdirectory, and
                    // the link's "../" steps are resolved against it.
                    var jumpToUrl = UrlResolver.ResolveServerUrl(httpContext.Request, "~/" + subdir);

                    workspaceLink = CreateAbsolutePath(jumpToUrl, workspaceLink);
                }

                // ParseQueryString builds an editable copy because Request.QueryString is
                // read-only; the handler's own parameters and the _csrfToken and _authToken values
                // are stripped so they are not forwarded to the workspace.
                NameValueCollection jumpToParams = System.Web.HttpUtility.ParseQueryString(urlParams.ToString());
                jumpToParams.Remove(WorkspaceIdParamName);
                jumpToParams.Remove(RoleParamName);
                jumpToParams.Remove(SubdirectoryParamName);

                jumpToParams.Remove("_csrfToken");

                jumpToParams.Remove("_authToken");

                if (jumpToParams.Count > 0)
                {
                    // Parameters are appended with '&' when the link already contains a '?',
                    // otherwise with '?'.
                    char sep = (workspaceLink.Contains('?')) ? '&' : '?';
                    workspaceLink += sep + jumpToParams.ToString();
                }

                context.Response.Redirect(workspaceLink);
            }
            else
            {
                context.Response.ContentType = "text/plain";
                context.Response.Write(
                string.Format("Workspace {0} is either not found or has empty Link property.", workspaceId));
            }

        }

        /// <summary>
        /// Linear search by exact, case-sensitive ID; returns null when no workspace for the role
        /// matches, which the caller reports as not found.
        /// </summary>
        private static string GetWorkspaceLink(string workspaceId, string role, ISessionContext sessionContext)
        {
            var workspaceList = Layout.Workspaces.WorkspaceList(role, sessionContext);
            foreach (Layout.Workspace workspace in workspaceList.AllWorkspaces)
            {
                if (workspace.ID == workspaceId)
                {
                    return workspace.Link;
                }
            }

            return null;
        }

        private string CreateAbsolutePath(string rootPath, string relPath)
        {
            Uri rootUrl = new Uri(rootPath);

            string[] pathSegments = rootUrl.AbsolutePath.Trim('/').Split('/');

            int foundAt = -1;
            int startFrom = 0;
            int count = 0;

            // Counts only consecutive "../" at the very start, because the loop stops as soon as
            // the next match is not at startFrom.
            while ((foundAt = relPath.IndexOf("../", startFrom, StringComparison.Ordinal)) == startFrom)
            {
                startFrom = foundAt + ("../").Length;
                count++;
            }

            if (count > 0)
            {
                int numSegments2Remove = Math.Min(count, pathSegments.Length);
                int numNewSegments = pathSegments.Length - numSegments2Remove;

                string restPath = relPath.Substring(startFrom);

                StringBuilder b = new StringBuilder(100);
                b.Append(rootUrl.Scheme);
                b.Append("://");
                b.Append(rootUrl.Authority);
                b.Append(@"/");
                for (int i = 0; i < numNewSegments; i++)
                {
                    b.Append(pathSegments[i]);
                    b.Append('/');
                }
                b.Append(restPath);

                return b.ToString();
            }

            // Reached only when relPath has no leading "../"; the two strings are simply joined.
            return rootPath.TrimEnd('/') + relPath;
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }
}
