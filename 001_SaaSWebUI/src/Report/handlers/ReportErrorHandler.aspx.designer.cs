namespace SaaS.WebUI.Report.handlers
{
    public partial class ReportErrorHandler
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
