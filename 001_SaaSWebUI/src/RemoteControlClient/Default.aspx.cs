using SaaS.WebUI.RemoteControl.Forms.Helpers;
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace SaaS.WebUI.RemoteControlClient
{
    public class Default : System.Web.UI.Page
    {
        private const string REMOTE_CONTROL_STARTER_URL_TEMPLATE = "~\\modules\\remotecontrol\\?sessionId={0}&mode=enduser";
        private const string FIREFOX = "Firefox";
        private const string CHROME = "Chrome";

        protected void Page_Load(object sender, EventArgs e)
        {
            string sessionid = Request.QueryString["sessionId"];
            string tenantid = Request.QueryString["TenantId"];
            string supportsplugin = Request.QueryString["Plugin"] ?? Request.QueryString["plugin"];
            bool supportsPluginInBrowser = !string.IsNullOrEmpty(supportsplugin) && supportsplugin.Equals("true", StringComparison.OrdinalIgnoreCase);
            //For Chrome, Plugin is not supported for version due to removal of Support for NPAPI.
            //For firefox, Plugin is not supported for version due to removal of Support for XPI.
            //Both the browsers support HTML5 starting from version 42 and 38 each.

            bool supportsHtml5 = (!(Request.Browser.Browser.Contains(CHROME) || Request.Browser.Browser.Contains(FIREFOX)) || (Request.Browser.Browser.Contains(CHROME) && Request.Browser.MajorVersion < 42) || (Request.Browser.Browser.Contains(FIREFOX) && (Request.Browser.MajorVersion < 38)));
            bool pluginSupported = ((Request.Browser.Browser.Contains(CHROME) && Request.Browser.MajorVersion >= 42) || (Request.Browser.Browser.Contains(FIREFOX) && (Request.Browser.MajorVersion >= 38)));
            if (!supportsPluginInBrowser)
                return;
            if (pluginSupported)
            {
                Response.Redirect(string.Format(REMOTE_CONTROL_STARTER_URL_TEMPLATE, sessionid));
            }
            else if (supportsHtml5)
            {
                Server.TransferRequest("DownloadClient.aspx");
            }

        }
    }
}
