using System;
using System.Linq;
using System.Web;
using DataLayer;
using SaaS.WebUI.Handlers;

namespace SaaS.WebUI.handlers
{
    public partial class URLDataWorkspaceHandler : SaaSWebHandler
    {
        private const string WorkspaceDataTable = "Bradalin_data_workspace";

        /// <summary>
        /// Writes the data workspace (Bradalin_data_workspace record named by HtmlId) of the session role's "UrlWorkspace" whose ID is
        /// the workspaceId parameter, or an empty page when there is none.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            SessionAssert();

            string workspaceId = context.Request["workspaceId"];
            Layout.Workspace workspace = string.IsNullOrEmpty(workspaceId)
                ? null
                : Layout.Workspaces.WorkspaceList(AppRole, SessionContext).AllWorkspaces
                    .FirstOrDefault(w => w.Profile == "UrlWorkspace" && w.ID == workspaceId);
            object isUrl = null;
            object htmlId = null;
            string html = null;
            if (workspace?.Configuration == null
                || !workspace.Configuration.TryGetValue("IsUrl", out isUrl) || Convert.ToString(isUrl) != "False"
                || !workspace.Configuration.TryGetValue("HtmlId", out htmlId) || (html = WorkspaceData(Convert.ToString(htmlId))) == null)
            {
                ShowNoData(context);
                return;
            }

            context.Response.ContentType = "text/html";
            context.Response.Write(html);
        }

        // the Html field of the data workspace record, or null when there is none
        private string WorkspaceData(string recId)
        {
            if (string.IsNullOrEmpty(recId))
            {
                return null;
            }

            using (var connection = new Connection(SessionContext))
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(WorkspaceDataTable);
                query.AddField("Html");
                query.AddWhere(r => r.tf["RecId"] == recId);
                return query.Select(r => r.tf["Html"].GetString() ?? string.Empty).FirstOrDefault();
            }
        }
    }
}
