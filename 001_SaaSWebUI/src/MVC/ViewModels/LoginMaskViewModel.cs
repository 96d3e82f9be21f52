/*
 * Extends the password login model with one Provider name string.
 */
namespace SaaS.WebUI.MVC.ViewModels
{
    public class LoginMaskViewModel : LoginViewModel
    {
        public string Provider { get; set; }
    }
}
