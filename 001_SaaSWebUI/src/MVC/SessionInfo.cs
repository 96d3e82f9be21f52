/*
 * Holder of per-session data returned together: session status, user data, role window options and
 * branding options, all settable.
 */
using HEAT.WebUI.Security.Session;
using MetaDataDefinition.Revisions.R1.ReadOnly;

namespace SaaS.WebUI.MVC
{
    public class SessionInfo
    {
        public SessionStatus SessionStatus { get; set; }

        public UserData UserData { get; set; }

        public IRoleWindowOptions RoleWindowOptions { get; set; }

        public IBrandingOptions BrandingOptions { get; set; }
    }
}
