/*
 * Log entry with a tenant id; its copying constructor takes all five SsoLogEntry properties from
 * an existing entry and adds the tenant.
 */
namespace HEAT.Legacy.Authentication.Sso.Logging
{
    public class TenantLogEntry : SsoLogEntry
    {
        public TenantLogEntry()
        {
        }

        public TenantLogEntry(SsoLogEntry entry, string tenantId)
        {
            Action = entry.Action;
            Details = entry.Details;
            DetailType = entry.DetailType;
            Exception = entry.Exception;
            Severity = entry.Severity;
            TenantId = tenantId;
        }

        public string TenantId { get; set; }
    }
}
