/*
 * Login view model extended with the signin request id and the tenant's forgot-password flag; the
 * view service serializes it to JSON for the login page.
 */
using IdentityServer3.Core.Configuration;
using IdentityServer3.Core.ViewModels;

namespace SaaS.WebUI.IdentityServer.ViewModels
{
    public class LoginViewModelEx : LoginViewModel
    {
        /// <summary>
        /// Holds the signin id from the request query, which the login page can use in links it
        /// builds.
        /// </summary>
        public string SignIn { get; set; }
        public bool ForgotPasswordAllowed { get; set; }

        public LoginViewModelEx()
        {
        }

        /// <summary>
        /// Copies the base model's values property by property, so the view service can add its own
        /// fields without losing the values IdentityServer prepared.
        /// </summary>
        public LoginViewModelEx(LoginViewModel model)
        {
            this.LoginUrl = model.LoginUrl;
            this.AntiForgery = model.AntiForgery;
            this.AllowRememberMe = model.AllowRememberMe;
            this.RememberMe = model.RememberMe;
            this.Username = model.Username;
            this.ExternalProviders = model.ExternalProviders;
            this.AdditionalLinks = model.AdditionalLinks;
            this.ClientName = model.ClientName;
            this.ClientUrl = model.ClientUrl;
            this.ClientLogoUrl = model.ClientLogoUrl;
            this.ErrorMessage = model.ErrorMessage;
            this.RequestId = model.RequestId;
            this.SiteUrl = model.SiteUrl;
            this.SiteName = model.SiteName;
            this.CurrentUser = model.CurrentUser;
            this.LogoutUrl = model.LogoutUrl;
            this.Custom = model.Custom;
        }
    }
}
