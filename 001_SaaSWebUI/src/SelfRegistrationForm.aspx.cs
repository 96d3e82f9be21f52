/*
 * Code-behind for the self-registration form. It gathers the text boxes into a SelfRegisterData
 * object and registers a guest user for the tenant named by the appId query-string value.
 * Page_Load sends a user whose authentication requires a password change to the login page and
 * clears the error label. On postbacks it also registers a script calling top.HideProgress().
 * Autocomplete is turned off on every input before UpdatePanel1 renders.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using ServiceManager.Logging;
using SaaS.WebUI.Services;

namespace SaaS.WebUI
{
    public partial class SelfRegistrationForm : System.Web.UI.Page
    {
        /// <summary>
        /// Static, so one logger is shared by every page instance.
        /// </summary>
        private static readonly LogAccess _logger = new LogAccess();

        protected void Page_Load(object sender, EventArgs e)
        {
            // redirect to the login page when a password change is required
            if (SecurityController.DoAuth(Context, false).ExceptionReason == DataLayer.Security.AuthenticationStatus.PasswordChangeRequired)
            {
                DataLayer.Security.Sso.SamlUtils.RedirectToLoginPage(SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current), "~/login.aspx", true);
            }

            // Label text survives postbacks in view state, so clearing it here stops an earlier
            // failure message from lingering.
            lblError.Text = "";
            
            if (IsPostBack)
                ScriptManager.RegisterStartupScript(this, GetType(), "HideProgress", "top.HideProgress();", true);
        }

        protected void btnRegister_Click(object sender, ImageClickEventArgs e)
        {
            // IsValid reflects the page validators, such as the required fields and the e-mail
            // pattern; when false, the click does nothing.
            if (IsValid)
            {
                try {
                    var registerData = new CentralConfig.Contract.SelfRegisterData { Address = addressTxt.Text, City = cityTxt.Text, Country = countryTxt.Text, FirstName = firstNameTxt.Text, LastName = lastNameTxt.Text, LoginId = loginIdTxt.Text, MiddleName = middleNameTxt.Text, PrimaryEmail = primaryEmailTxt.Text, PrimaryPhone = primaryPhoneTxt.Text, State = stateTxt.Text, Zip = zipTxt.Text };
                    // With no appId in the query string, tenantId is the empty string and is
                    // passed on as it is.
                    if (!SelfRegistrationController.RegisterGuestUser(tenantId, registerData))
                    {
                        lblError.Text = S._S("Registration failed");
                        return;
                    }

                    // Reached only on success: SayThankYou() runs after the partial update, and
                    // hiding the button blocks a repeat registration from this page.
                    ScriptManager.RegisterStartupScript(this, GetType(), "ThankYou", "SayThankYou();", true);
                    btnRegister.Visible = false;
                }
                catch (Exception ex) {
                    // The user sees the same message as for a false result; the exception details
                    // go only to the warning log.
                    lblError.Text = S._S("Registration failed");
                    var context = SaaS.WebUI.Context.ContextConverter.Convert(System.Web.HttpContext.Current);
                    _logger.LogWarn(SubSystemID.WA, LoggingContext.FromHttpContext(context), ex, S._S("Registration failed"));
                }
            }
        }


        public string tenantId
        {
            get {
                // Unlike SelfRegistration, there is no context fallback and no check against known
                // tenants: the raw appId is returned, or empty when it is absent.
                if (Request.QueryString.Count > 0)
                {
                    if (Request.QueryString["appId"] != null)
                    {
                        return Request.QueryString["appId"].ToString();
                    }
                }
                
                return String.Empty;
            }
        }


        protected void UpdatePanel1_PreRender(object sender, EventArgs e)
        {
            // disable the auto-complete for each UI component
            firstNameTxt.Attributes.Add("autocomplete", "off");
            lastNameTxt.Attributes.Add("autocomplete", "off");
            loginIdTxt.Attributes.Add("autocomplete", "off");
            middleNameTxt.Attributes.Add("autocomplete", "off");
            primaryEmailTxt.Attributes.Add("autocomplete", "off");
            primaryPhoneTxt.Attributes.Add("autocomplete", "off");
            addressTxt.Attributes.Add("autocomplete", "off");
            cityTxt.Attributes.Add("autocomplete", "off");
            stateTxt.Attributes.Add("autocomplete", "off");
            zipTxt.Attributes.Add("autocomplete", "off");
            countryTxt.Attributes.Add("autocomplete", "off");
        }

    }
}
