namespace SaaS.WebUI.Maintenance
{
    public partial class LoggingDiagnostics
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
