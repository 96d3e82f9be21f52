/*
 * Role selection settings: a relative role selection URL and the role-secured URL lists.
 */
namespace Uno.Authentication.Middleware.RoleSelection
{
    public class RoleSelectionOptions
    {
        public string RoleSelectionUrlRelative { get; set; }

        public RoleSecureUrlDetectionOptions RoleSecuredUrls { get; set; }
    }
}
