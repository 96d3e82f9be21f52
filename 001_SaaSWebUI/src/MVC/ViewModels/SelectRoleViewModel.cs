/*
 * Holds the role-selection form: the roles offered, the role picked and the URL to return to.
 */
using System.Collections.Generic;
using DataLayer;

namespace SaaS.WebUI.MVC.ViewModels
{
    public class SelectRoleViewModel : LoginTmpViewModel
    { 
        public string ReturnUrl { get; set; }

        public string SelectedRole { get; set; }

        public IEnumerable<RoleDataNameDisplayPair> AvailableRoles { get; set; }
    }
}
