using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using SaaS.Shared;
using DataLayer;
using SaaS.WebUI.Models.Modal;
using SaaS.WebUI.Services;
using HEAT.WebUI;
using SaaS.WebUI.ClientData;

using Ninject;
using SaaS.WebUI.Models.Modal.MenuExtensions;
using Newtonsoft.Json;
using SaaS.WebUI.Workspace;
using SaaS.WebUI.Theming;

namespace SaaS.WebUI
{
    public class WorkspaceLoader : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // this is a direct url page - direct browser call
            // not AJAX/fetch calls

            QueryString.AssertLength("Id", 1, 64);
            QueryString.AssertText("LayoutName", 0, 64);
            QueryString.AssertText("Profile", 1, 64);  // possible values are: Runtime or Design
            QueryString.AssertLength("TabId", 0, 128);

            Main master = (Main)Master;
            master.AddStringAssignmentScript("__WorkspaceId", Request.QueryString["Id"]);
            master.AddStringAssignmentScript("__LayoutName", Request.QueryString["LayoutName"]);

            // Determine if we should show UI customization menu options for this workspace
            if(Request.QueryString["NoUICustomization"] == "true") {
                master.DisableStyleCustomization = true;
            }
        }
    }
}
