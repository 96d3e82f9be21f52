/*
 * An SSO log entry that also names the tenant concerned.
 */
namespace Uno.Authentication.Logging
{
    public class TenantLogEntry : SsoLogEntry
    {
        public string TenantId { get; set; }
    }
}
