/*
 * Form model for password sign-in, with user name and password required. It adds client time,
 * return URL, preferred role, tenant, frame and OpenID values, a list of external providers, a
 * biometric opt-in and a logout-page flag. PreviewLoginPage fills it in to render the login view.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using HEAT.BrandingSettings.Models;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class LoginViewModel : LoginTmpViewModel
    {
        [Required, Display(Name = "User name")]
        public string UserName { get; set; }

        /// <summary>
        /// AllowHtml keeps request validation from rejecting passwords that contain markup-like
        /// characters, and DataType.Password makes the editor render a password input.
        /// </summary>
        [Required, DataType(DataType.Password), AllowHtml, Display(Name = "Password")]
        public string Password { get; set; }

        [Display(Name = "Logout of all other devices")]
        public bool IsTerminateAllSessions { get; set; }

        public int ClientTimeOffset { get; set; }

        public string ClientTimezoneName { get; set; }

        public string ReturnUrl { get; set; }

        public string PrefferedRole { get; set; }

        public bool IsUrlSharedByTenants { get; set; }

        public bool IsTenantEditable { get; set; }

        public bool IsForgotPasswordAllowed { get; set; }

        public IEnumerable<SelectListItem> Tenants { get; set; }

        /// <summary>
        /// PreviewLoginPage sets this to an empty list.
        /// </summary>
        public IEnumerable<string> ExternalProviders { get; set; }

        public bool IsFrame { get; set; }

        //Open ID
        public string OpenIDSignIn { get; set; }

        public string SsoReturnUrl { get; set; }

        [Display(Name = "Enable Biometric Authentication")]
        public bool EnableBiometric { get; set; }

        public bool ShowLoginLinkOnLogoutPage { get; set; }
    }
}
