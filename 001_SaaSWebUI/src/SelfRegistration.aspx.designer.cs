namespace SaaS.WebUI
{
    public partial class SelfRegistration
    {
        protected global::System.Web.UI.HtmlControls.HtmlImage AjaxIndicator;

        protected global::System.Web.UI.WebControls.Literal LoaderProduct;
    }
}
