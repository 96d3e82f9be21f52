/*
 * Holds the reset-password form on top of LoginTmpViewModel: user id, new password and
 * confirmation with display labels, plus return URL, access token and the client's time offset and
 * timezone name.
 */
using System.ComponentModel.DataAnnotations;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class ResetPasswordViewModel : LoginTmpViewModel
    {
        
        [Display(Name = "User Id")]
        public string UserId { get; set; }

        [Display(Name = "New Password")]
        public string NewPassword { get; set; }

        [Display(Name = "Confirm Password")]
        public string ConfirmNewPassword { get; set; }

        public string ReturnUrl { get; set; }
	public string AccessToken { get; set; }
        public int ClientTimeOffset { get; set; }

        public string ClientTimezoneName { get; set; }
    }
}
