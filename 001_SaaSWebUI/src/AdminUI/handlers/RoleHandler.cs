/*
 * Thin wrapper around AppDesignRoleController: each method creates a new controller and passes the
 * call and session context straight to it, so no state is kept between calls.
 */
using System.Collections.Generic;
using System.Web;
using DataLayer;
using SaaS.WebUI.AdminUI.Controllers;
using SaaS.WebUI.Context;


namespace SaaS.WebUI.AdminUI.handlers
{
    /// <summary>
    /// Summary description for RoleHandler
    /// </summary>
    public class RoleHandler
    {
        public RoleData AddRole(SaveRoleData data, ISessionContext sessionContext)
        {
            AppDesignRoleController roleController = new AppDesignRoleController();
            return roleController.AddEditorRoleData(data, sessionContext);
        }
        public EditorRoleData GetNewRole(ISessionContext sessionContext)
        {
            AppDesignRoleController roleController = new AppDesignRoleController();
            return roleController.GetNewEditorRoleData(sessionContext);
        }

        public IEnumerable<string[]> GetRoles(ISessionContext sessionContext)
        {
            AppDesignRoleController roleController = new AppDesignRoleController();
            // The false first argument is passed as it stands, and the role rows come back as
            // string arrays.
            return roleController.GetRoles(false, sessionContext);
        }

        /// <summary>
        /// Nothing is returned, so success or failure shows only through what the controller itself
        /// throws.
        /// </summary>
        public void DeleteRole(string roleId, ISessionContext sessionContext)
        {
            AppDesignRoleController roleController = new AppDesignRoleController();
            roleController.DeleteRole(roleId, sessionContext);
        }

        public EditorRoleData GetRoleDetails(string roleId, ISessionContext sessionContext)
        {
            AppDesignRoleController roleController = new AppDesignRoleController();
            return roleController.GetEditorRoleData(roleId, sessionContext);
        }
    }
}
