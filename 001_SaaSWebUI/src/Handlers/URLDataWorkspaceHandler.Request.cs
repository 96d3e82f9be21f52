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
            if (workspace?.Configuration == null
                || !workspace.Configuration.TryGetValue("IsUrl", out isUrl) || Convert.ToString(isUrl) != "False"
                || !workspace.Configuration.TryGetValue("HtmlId", out htmlId) || !WorkspaceDataExists(Convert.ToString(htmlId)))
            {
                ShowNoData(context);
                return;
            }

            throw new NotImplementedException("The field of " + WorkspaceDataTable + " that holds the workspace content and the way it is written are not known.");
        }

        private bool WorkspaceDataExists(string recId)
        {
            if (string.IsNullOrEmpty(recId))
            {
                return false;
            }

            using (var connection = new Connection(SessionContext))
            using (var query = new Query())
            {
                query.Connection = connection;
                query.AddTable(WorkspaceDataTable);
                query.AddField("RecId");
                query.AddWhere(r => r.tf["RecId"] == recId);
                return query.Select(r => r.tf["RecId"].GetString()).Any();
            }
        }
    }
}
