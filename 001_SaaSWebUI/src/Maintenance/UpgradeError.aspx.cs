/*
 * Code-behind for an upgrade error page with one server form and no load logic.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace SaaS.WebUI.Maintenance
{
    public class UpgradeError : System.Web.UI.Page
    {
        protected HtmlForm form1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
