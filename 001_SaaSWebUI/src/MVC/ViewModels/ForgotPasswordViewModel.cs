/*
 * Form model for the password reset page, carrying user name, e-mail, tenant selection, a message,
 * frame and background values, a reason, a return URL and OpenID values.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class ForgotPasswordViewModel: LoginTmpViewModel
    {
        [Display(Name = "User name")]
        public string UserName { get; set; }

        [Display(Name = "E-mail")]
        public string EMail { get; set; }

        /// <summary>
        /// This redeclares Tenant and hides the inherited LoginTmpViewModel.Tenant, so code that
        /// treats the object as the base type reads a different property.
        /// </summary>
        [Display(Name = "Application")]
        public string Tenant { get; set; }
        
        public string Message { get; set; }

        public bool IsUrlSharedByTenants { get; set; }

        public bool IsTenantEditable { get; set; }

        public IEnumerable<SelectListItem> Tenants { get; set; }

        public string Frame { get; set; }
        public string Background { get; set; }
        public string Reason { get; set; }
        public string ReturnUrl { get; set; }
        
        //Open ID
        public string OpenIDSignIn { get; set; }
        public string OpenIDTenant { get; set; }
    }
}
