/*
 * Forwards tenant, OpenID client, telemetry, FCM and encryption requests to the central
 * configuration service obtained from ServiceFactory. The constructor looks the service up once
 * for most calls, while encryption and decryption look it up again on each call. GetTenantHost
 * merges the main and alternate URLs of every active tenant into one list. A private helper maps a
 * tenant record to data layer connection parameters.
 */
using CentralConfig.Contract;
using ServiceManager.Logging;
using ServiceManager.Service.Common;
using ServiceManager.Service.Security.Contract;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace SaaS.WebUI.RestAPI.Helpers
{
    public class CentralConfigHelper : ICenternalConfig
    {
        private IConfigServiceAPI ConfigService;

        public CentralConfigHelper()
        {
            this.ConfigService = ServiceFactory.GetService<IConfigServiceAPI>();
        }

        public string[] GetOpenIDClientsForISMTenant(string tenantId)
        {

            return this.ConfigService.GetOpenIDClientsForISMTenant(tenantId);
        }

        public OpenIDClient GetOpenIDClient(string client)
        {
            return this.ConfigService.GetOpenIDClient(client);
        }

        public TelemetryConfig GetTelemetryConfig()
        {
            return this.ConfigService.GetTelemetryConfig();
        }

        public string GetFCMClientConfig(string platform)
        {
            return this.ConfigService.GetFCMClientConfig(platform);
        }

        public string EncryptData(string message, string tenantId)
        {
            // Looks the service up from ServiceFactory on each call rather than using
            // ConfigService; DecryptData does the same.
            return ServiceFactory.GetService<IConfigServiceAPI>().Encrypt(message, tenantId);
        }
        public List<string> GetTenantHost()
        {
            TenantConfig[] TenantDetail = this.ConfigService.GetActiveTenants();
            // TenantUrls stays a lazy query until the final ToList; with a null tenant array both
            // values are null and the method returns null.
            var TenantUrls = TenantDetail?.Select(x => x.TenantUrl);
            var AlterNateUrls = TenantDetail?.Select(x => x.AlternateUrls).ToList();
            if (AlterNateUrls != null)
            {
                // Each non-empty alternate list is unioned in, which also drops duplicates, e.g.
                // tenants (a, [b]) and (c, [a]) give a, c, b; if no tenant has alternates, no
                // Union runs and duplicate main URLs stay.
                foreach (var alternateTenant in AlterNateUrls)
                {
                    if (alternateTenant != null && alternateTenant.Count()>0)
                        TenantUrls = TenantUrls!=null ? TenantUrls.Union(alternateTenant) : null;
                }
            }
            return TenantUrls?.ToList();
        }
        public string DecryptData(string message, string tenantID)
        {
            return ServiceFactory.GetService<IConfigServiceAPI>().Decrypt(message, tenantID);
        }

        /// <summary>
        /// Method to get Connection parameters based on the tenant id's
        /// </summary>
        /// <param name="tenantID"></param>
        /// <returns></returns>
        private DataLayer.ConnectionParams GetConnectionParamsbyTenantID(string tenantID)
        {
            try
            {
                var configService = ServiceFactory.GetService<IConfigServiceAPI>();
                var tenantRecord = configService.GetTenantRecord(tenantID);
                // A null tenant record throws inside the try, so it ends in the logged null return
                // like any other failure.
                return new DataLayer.ConnectionParams()
                {
                    ConnectionString = tenantRecord.DBConnectionString,
                    Provider = tenantRecord.ProviderName,
                    UseServerTimeZone = tenantRecord.UseServerTimeZone,
                    TenantId = tenantRecord.TenantId
                };
            }
            catch(Exception ex)
            {
                LogAccess logAccess = new LogAccess();
                logAccess.LogError("Failed to get connection paramaters.", SubSystemID.CAS, LoggingContext.FromParameters(null, null, null, null), ex);
            }
            return null;
        }
    }
}
