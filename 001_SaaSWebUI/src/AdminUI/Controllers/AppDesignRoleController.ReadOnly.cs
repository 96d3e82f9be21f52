/*
 * Builds a read-only role from the writable role by copying its id, display name, record id,
 * window options, branding options and access policy. It returns null when no role with that id is
 * found.
 */
using DataLayer;

namespace SaaS.WebUI.AdminUI.Controllers
{
    internal sealed partial class AppDesignRoleController
    {
        public RoleDataReadOnly GetRoleReadOnly(string roleId, ISessionContext session, IConnection connection = null)
        {
            var role = GetRoleWritable(roleId, session);
            if (role == null)
                return null;

            return new RoleDataReadOnly
            {
                RoleID = role.RoleID,
                DisplayName = role.DisplayName,
                RecID = role.RecID,
                WindowOptions = role.WindowOptions,
                BrandingOptions = role.BrandingOptions,
                AccessPolicy = role.AccessPolicy
            };
        }
    }
}
