namespace SaaS.WebUI
{
    public partial class SaaSLogin
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;
        protected global::System.Web.UI.ScriptManager ScriptManager1;
        protected global::System.Web.UI.UpdatePanel UpdatePanel1;
        protected global::System.Web.UI.WebControls.HiddenField SelectedRoleId;
        protected global::System.Web.UI.WebControls.HiddenField ClientTimeOffset;
        protected global::System.Web.UI.WebControls.HiddenField HiddenBackground;
        protected global::System.Web.UI.WebControls.HiddenField HiddenFontColor;
        protected global::System.Web.UI.WebControls.HiddenField TimezoneName;
        protected global::System.Web.UI.WebControls.HiddenField HiddenFontFamily;
        protected global::System.Web.UI.WebControls.HiddenField HiddenFontPX;
        protected global::System.Web.UI.WebControls.HiddenField HiddenUserSuppliedFromUrl;
        protected global::System.Web.UI.WebControls.HiddenField hdnSessionKey;
        protected global::System.Web.UI.WebControls.Panel wrapperPanel;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl userNameLbl;
        protected global::System.Web.UI.WebControls.TextBox userNameTxt;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl orLbl;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl emailLbl;
        protected global::System.Web.UI.WebControls.TextBox emailTxt;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl tempPwdLbl;
        protected global::System.Web.UI.WebControls.TextBox tempPwdText;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl oldPwdLbl;
        protected global::System.Web.UI.WebControls.TextBox oldPwdText;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl newPwdLbl;
        protected global::System.Web.UI.WebControls.TextBox newPwdText;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl pwdLbl;
        protected global::System.Web.UI.WebControls.TextBox pwdTxt;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl confirmPwdLbl;
        protected global::System.Web.UI.WebControls.TextBox ConfrimPwdTxt;
        protected global::System.Web.UI.HtmlControls.HtmlGenericControl applicationIdLbl;
        protected global::System.Web.UI.WebControls.DropDownList applicationListCmb;
        protected global::System.Web.UI.WebControls.Button SaaSLoginBtn;
        protected global::System.Web.UI.WebControls.Panel ExternalProvidersPanel;
        protected global::System.Web.UI.WebControls.LinkButton lnkForget;
        protected global::System.Web.UI.WebControls.Repeater RoleGrid;
        protected global::System.Web.UI.WebControls.Button SaaSContinueBtn;
        protected global::System.Web.UI.WebControls.Button SaaSSubmitBtn;
        protected global::System.Web.UI.WebControls.LinkButton lnkBack;
        protected global::System.Web.UI.WebControls.Button SaaSChangeForgottenPassword;
        protected global::System.Web.UI.WebControls.Button SaaSChangeExpiredPassword;
        protected global::System.Web.UI.WebControls.HiddenField hfShowMsgAndReload;
    }
}
