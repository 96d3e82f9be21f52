/*
 * Web Forms code-behind with an empty load handler; it only exposes two server controls to the
 * page markup.
 */
using System;
using System.Web.UI;

namespace SaaS.WebUI
{
    public class DownloadClient : Page
    {
        protected System.Web.UI.HtmlControls.HtmlImage AjaxIndicator;
        protected System.Web.UI.WebControls.Literal LoaderProduct;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
