namespace SaaS.WebUI
{
    public partial class ErrorHandler
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    }
}
