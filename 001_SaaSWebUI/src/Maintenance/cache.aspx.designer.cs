namespace SaaS.WebUI.Maintenance
{
    public partial class cache
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.Label PathLabel;

        protected global::System.Web.UI.WebControls.Label CurrentVersion;

        protected global::System.Web.UI.WebControls.Label VersionsLabel;

        protected global::System.Web.UI.WebControls.Button Button1;
    }
}
