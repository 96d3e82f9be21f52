/*
 * ASP.NET code-behind page whose load handler adds no server-side logic.
 */
using System;
using System.Web;

namespace SaaS.WebUI
{
    public partial class LicenseError : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {

        }
    }
}
