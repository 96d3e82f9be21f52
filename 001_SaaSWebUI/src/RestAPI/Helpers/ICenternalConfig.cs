/*
 * Contract for central configuration lookups: OpenID clients for a tenant, telemetry settings, the
 * FCM client config per platform, per-tenant encryption and decryption of strings, and the tenant
 * host list.
 */
using System.Collections.Generic;
using CentralConfig.Contract;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public interface ICenternalConfig
    {
        string[] GetOpenIDClientsForISMTenant(string tenantId);

        OpenIDClient GetOpenIDClient(string client);

        TelemetryConfig GetTelemetryConfig();

        string GetFCMClientConfig(string platform);

        string EncryptData(string message, string tenantId);

        string DecryptData(string message, string tenantID);

        List<string> GetTenantHost();
    }
}
