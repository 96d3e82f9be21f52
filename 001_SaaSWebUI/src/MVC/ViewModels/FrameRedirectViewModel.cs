/*
 * Adds a single Url property to the branded login template model.
 */
using System.Web.UI;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class FrameRedirectViewModel : LoginTmpViewModel
    {
        public string Url { get; set; }
    }
}
