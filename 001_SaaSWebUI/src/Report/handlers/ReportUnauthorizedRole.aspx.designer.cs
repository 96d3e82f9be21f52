namespace SaaS.WebUI.Report.handlers
{
    public partial class ReportUnauthorizedRole
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
