/*
 * Model for the reset password page: form target, error message, return URL and anti-forgery
 * token.
 */
using IdentityServer3.Core.ViewModels;

namespace SaaS.WebUI.IdentityServer.ViewModels
{
    public class ResetPasswordViewModel : CommonViewModel
    {
        public string FormUrl { get; set; }
        public string ErrorMessage { get; set; }
        public string ReturnUrl { get; set; }
        public AntiForgeryTokenViewModel AntiForgery { get; set; }
    }
}
