/*
 * A pluggable module with a display name and an enabled flag, string lists for authorization and
 * CSRF settings, an initialization hook that receives the application, and a per-tenant data
 * domain create-or-upgrade step.
 */
namespace SaaS.Shared
{
    public interface IPlatformModule
    {
        string DisplayName { get; }

        bool Enabled { get; set; }

        string[] EnableSecurityAuthorization { get; }

        string[] AuthorizeAllowPathAuthorization { get; }

        string[] DisableCSRFValidation { get; }

        void Initialize(IPlatformApplication application);

        string[] CreateOrUpgradeDataDomains(string connectionString, string tenantId);
    }
}
