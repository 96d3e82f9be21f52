/*
 * Model for the forgot password page, serialized to JSON by the view service; it adds form and
 * login URLs, status messages, the entered username and email, and the anti-forgery token.
 */
using IdentityServer3.Core.ViewModels;

namespace SaaS.WebUI.IdentityServer.ViewModels
{
    public class ForgotPasswordViewModel : CommonViewModel
    {
        public string FormUrl { get; set; }
        public string LoginUrl { get; set; }
        public string ErrorMessage { get; set; }
        public string SuccessMessage { get; set; }
        public string InfoMessage { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public AntiForgeryTokenViewModel AntiForgery { get; set; }
    }
}
