/*
 * Model for the license agreement page: heading, license text, the acceptance flag and its label,
 * plus the return URL, selected role and cached-user flag carried through the form.
 */
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class EULAViewModel  : LoginTmpViewModel
    {
        public string EULAheading { get; set; }
        public string EULALicenseContent { get; set; }
        
        public bool EULAacceptance { get; set; }
        public string EULAacceptanceText { get; set; }
        public string ReturnUrl { get; set; }
        public string SelectedRole { get; set; }
        public bool IsUserCached { get; set; }
        
    }
}
