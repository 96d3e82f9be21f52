/*
 * Sign-in form model for biometric login, in which a device id and a biometric token are required
 * in place of a password. It also carries the same client time, return URL, role, tenant, frame
 * and OpenID fields as the password login model, and it inherits template and branding selection
 * from LoginTmpViewModel.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class BioMetricLoginViewModel : LoginTmpViewModel
    {
        [Display(Name = "User name")]
        public string UserName { get; set; }

        [Required, Display(Name = "Device ID")]
        public string DeviceID { get; set; }

        /// <summary>
        /// AllowHtml lets the token through request validation even when it contains characters
        /// that look like markup.
        /// </summary>
        [Required, AllowHtml, Display(Name = "BioMetricToken")]
        public string BioMetricToken { get; set; }

        [Display(Name = "Logout of all other devices")]
        public bool IsTerminateAllSessions { get; set; }

        public int ClientTimeOffset { get; set; }

        public string ClientTimezoneName { get; set; }

        public string ReturnUrl { get; set; }

        public string PrefferedRole { get; set; }

        /// <summary>
        /// Together with IsTenantEditable and Tenants, this controls how the tenant choice is shown
        /// on the form.
        /// </summary>
        public bool IsUrlSharedByTenants { get; set; }

        public bool IsTenantEditable { get; set; }

        public bool IsForgotPasswordAllowed { get; set; }

        public IEnumerable<SelectListItem> Tenants { get; set; }

        public bool IsFrame { get; set; }

        //Open ID
        public string OpenIDSignIn { get; set; }

        public string SsoReturnUrl { get; set; }


    }
}
