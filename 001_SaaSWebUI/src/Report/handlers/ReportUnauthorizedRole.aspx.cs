/*
 * Code-behind for a page whose load handler does nothing, so only its markup renders.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SaaS.WebUI.Report.handlers
{
    public partial class ReportUnauthorizedRole : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
    
        }
    }
}
