/*
 * Code-behind for the thumbnail generator manager page: Page_Load is empty and Version exposes a
 * build version string.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using SaaS.WebUI.Management;

namespace SaaS.WebUI.ThumbnailGenerator
{
    public  class Manager : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
         
        }


        public  string Version()
        {
            // Appends the letter p to the build version from ManagementUtils.
            return ManagementUtils.GetBuildVersion() + "p";
        }

    }
}
