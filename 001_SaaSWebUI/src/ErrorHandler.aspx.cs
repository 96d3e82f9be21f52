/*
 * Code-behind for the error page. Page_Load is empty, so any output comes from the page's markup
 * alone.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using DataLayer;
using MetaDataDefinition.Resource;
using SaaS.Security;
using ServiceManager.Platform.Shared;
using SessionContext = SaaS.WebUI.SessionContext;

namespace SaaS.WebUI
{
    public partial class ErrorHandler : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
