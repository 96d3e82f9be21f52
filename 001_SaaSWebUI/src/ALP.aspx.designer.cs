namespace SaaS.WebUI
{
    public partial class ALP
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead head1;
    }
}
