namespace SaaS.WebUI
{
    public partial class SelfRegistrationForm
    {
        protected global::System.Web.UI.HtmlControls.HtmlHead Head1;

        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.ScriptManager ScriptManager1;

        protected global::System.Web.UI.UpdatePanel UpdatePanel1;

        protected global::System.Web.UI.WebControls.Panel wrapperPanel;

        protected global::System.Web.UI.WebControls.Label TitleLabel;

        protected global::System.Web.UI.WebControls.Label firstNameLabel;

        protected global::System.Web.UI.WebControls.TextBox firstNameTxt;

        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFirstNameValidator;

        protected global::System.Web.UI.WebControls.Label lastNameLabel;

        protected global::System.Web.UI.WebControls.TextBox lastNameTxt;

        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredLastNameValidator;

        protected global::System.Web.UI.WebControls.Label middleNameLabel;

        protected global::System.Web.UI.WebControls.TextBox middleNameTxt;

        protected global::System.Web.UI.WebControls.Label loginIdLabel;

        protected global::System.Web.UI.WebControls.TextBox loginIdTxt;

        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredLoginValidator;

        protected global::System.Web.UI.WebControls.Label primaryEmailLabel;

        protected global::System.Web.UI.WebControls.TextBox primaryEmailTxt;

        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredEmailValidator1;

        protected global::System.Web.UI.WebControls.RegularExpressionValidator RegularExpressionValidator1;

        protected global::System.Web.UI.WebControls.Label primaryPhoneLabel;

        protected global::System.Web.UI.WebControls.TextBox primaryPhoneTxt;

        protected global::System.Web.UI.WebControls.Label addressLabel;

        protected global::System.Web.UI.WebControls.TextBox addressTxt;

        protected global::System.Web.UI.WebControls.Label cityLabel;

        protected global::System.Web.UI.WebControls.TextBox cityTxt;

        protected global::System.Web.UI.WebControls.Label stateLabel;

        protected global::System.Web.UI.WebControls.TextBox stateTxt;

        protected global::System.Web.UI.WebControls.Label zipLabel;

        protected global::System.Web.UI.WebControls.TextBox zipTxt;

        protected global::System.Web.UI.WebControls.Label countryLabel;

        protected global::System.Web.UI.WebControls.TextBox countryTxt;

        protected global::System.Web.UI.WebControls.Label lblError;

        protected global::System.Web.UI.WebControls.ValidationSummary ValidationSummary1;

        protected global::System.Web.UI.WebControls.ImageButton btnRegister;
    }
}
