/*
 * Code-behind of the inner intro page. It declares the form, script manager, update panel and
 * hidden fields for the selected role index, the client time offset and a session key, and its
 * Page_Load does nothing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

using SaaS.WebUI.Context;
using SaaS.WebUI.Services;
using SaaS.Shared;
using SaaS.Shared.Controllers;
using SaaS.Shared.Services.Workspace;
using SaaS.WebUI.Workspace;
using DataLayer;
using DataLayer.Security.Sso;
using SaaS.WebUI.Controllers;

namespace SaaS.WebUI
{
    public class SaaSIntroInner : System.Web.UI.Page
    {
        protected HtmlForm form1;
        protected ScriptManager ScriptManager1;
        protected UpdatePanel UpdatePanel1;
        protected HiddenField RoleSelectedIdx;
        protected HiddenField ClientTimeOffset;
        protected HiddenField hdnSessionKey;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
