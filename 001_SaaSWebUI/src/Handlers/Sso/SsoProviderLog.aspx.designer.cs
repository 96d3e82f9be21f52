namespace SaaS.WebUI.Handlers.Sso
{
	public partial class SsoProviderLog
	{
		protected global::System.Web.UI.HtmlControls.HtmlForm postForm;

		protected global::System.Web.UI.WebControls.HiddenField logData;

		protected global::System.Web.UI.WebControls.HiddenField isResponseMode;

		protected global::System.Web.UI.WebControls.Button RedirectButton;
	}
}
